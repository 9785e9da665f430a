/*
 * Wraps native core data values in disposable managed objects, one class for each kind of value:
 * integer, string, boolean, date-time, vector and array. Each wrapper holds one native pointer in
 * the inherited cliData field. That pointer is either adopted from the caller or built by
 * allocating a raw block from the native heap and running a native constructor inside it. Every
 * derived constructor first chains to the base pointer constructor with null, so cliData stays
 * empty until the native object exists. Disposing runs DisposeNative through the virtual Dispose
 * chain, derived class first and then the base.
 */
using System;
using System.Runtime.InteropServices;
using TMMCLICore;

namespace CoreLibraryWrapper
{
    public partial class CLIDataWrapper : IDisposable
    {
        /// <summary>
        /// The native value this wrapper stands for; it is null when a native allocation returned
        /// null, and before a derived constructor has filled it.
        /// </summary>
        public unsafe CLIData* cliData;


        /// <summary>
        /// Stores the given pointer as is, with no copy and no check, so disposing this wrapper
        /// later runs DisposeNative on that same pointer; passing null gives an empty wrapper.
        /// </summary>
        unsafe public CLIDataWrapper(CLIData* data)
        {
            cliData = data;
        }


        unsafe public CLIDataWrapper()
        {
            // Cleared before allocating, so the field is null rather than stale if the allocation
            // or the native constructor below throws.
            cliData = null;
            // Reserves a raw 32-byte block and then runs the native default constructor in place;
            // each Allocate call in this file passes the block size for its own native type.
            CLIData* allocated = (CLIData*)NativeHeap.Allocate(32u);
            try
            {
                // If Allocate returns null, no constructor runs and the wrapper is left empty
                // instead of throwing.
                cliData = (allocated != null) ? allocated->DefaultConstructor() : null;
            }
            catch (Exception)
            {
                // If the native constructor throws, the raw block goes back to the heap before the
                // exception continues, because no wrapper holds it yet.
                NativeHeap.Free(allocated);
                throw;
            }
        }


        /// <summary>
        /// Native memory is released only on the explicit Dispose path; when disposing is false
        /// this method does nothing.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeNative();
            }
        }


        public void Dispose()
        {
            // Calls the virtual overload, so a derived wrapper's release step runs before the base
            // one; SuppressFinalize then skips any finalizer for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }


    public partial class CLIDataIntegerWrapper : CLIDataWrapper
    {
        /// <summary>
        /// Builds a new native integer holding val: base(null) leaves cliData empty, a 36-byte
        /// block is constructed in place, and only then is its pointer stored, cast to the base
        /// native type.
        /// </summary>
        unsafe public CLIDataIntegerWrapper(int val)
            : base(null)
        {
            try
            {
                CLIDataInteger* allocated = (CLIDataInteger*)NativeHeap.Allocate(36u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->ValueConstructor(val) : null);
                }
                catch (Exception)
                {
                    // The inner catch frees the raw block when the value constructor throws; the
                    // outer catch then disposes the wrapper before rethrowing.
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                // This constructor has not set cliData by this point, so base disposal sees the
                // null left by base(null).
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Adopts an existing native integer without copying it; the cast to the base pointer type
        /// lets the shared base code dispose it like any other value.
        /// </summary>
        unsafe public CLIDataIntegerWrapper(CLIDataInteger* data)
            : base(null)
        {
            try
            {
                cliData = (CLIData*)data;
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Same steps as the value constructor, but the native integer is built with its default
        /// constructor instead of a given value.
        /// </summary>
        unsafe public CLIDataIntegerWrapper()
            : base(null)
        {
            try
            {
                CLIDataInteger* allocated = (CLIDataInteger*)NativeHeap.Allocate(36u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->DefaultConstructor() : null);
                }
                catch (Exception)
                {
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Releases through DisposeNative first, then calls base.Dispose(true) in a finally block,
        /// so the base step still runs if DisposeNative throws; when disposing is false the call
        /// goes straight to the base, which does nothing.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeNative();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }


    public partial class CLIDataStringWrapper : CLIDataWrapper
    {
        /// <summary>
        /// Adopts an existing native string value as is, with no copy.
        /// </summary>
        unsafe public CLIDataStringWrapper(CLIDataString* data)
            : base(null)
        {
            try
            {
                cliData = (CLIData*)data;
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        unsafe public CLIDataStringWrapper()
            : base(null)
        {
            try
            {
                // A 60-byte block receives the native string's default constructor; a null
                // allocation leaves the wrapper empty.
                CLIDataString* allocated = (CLIDataString*)NativeHeap.Allocate(60u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->DefaultConstructor() : null);
                }
                catch (Exception)
                {
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Same release order as the integer wrapper: own step first, then base.Dispose(true) even
        /// on failure.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeNative();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }


    public partial class CLIDataBooleanWrapper : CLIDataWrapper
    {
        /// <summary>
        /// The boolean arrives as an int and is passed unchanged to the native value constructor of
        /// a 36-byte block.
        /// </summary>
        unsafe public CLIDataBooleanWrapper(int val)
            : base(null)
        {
            try
            {
                CLIDataBoolean* allocated = (CLIDataBoolean*)NativeHeap.Allocate(36u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->ValueConstructor(val) : null);
                }
                catch (Exception)
                {
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Adopts an existing native boolean without copying it.
        /// </summary>
        unsafe public CLIDataBooleanWrapper(CLIDataBoolean* data)
            : base(null)
        {
            try
            {
                cliData = (CLIData*)data;
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Default-constructs a native boolean in a 36-byte block, freeing the block if the
        /// constructor throws.
        /// </summary>
        unsafe public CLIDataBooleanWrapper()
            : base(null)
        {
            try
            {
                CLIDataBoolean* allocated = (CLIDataBoolean*)NativeHeap.Allocate(36u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->DefaultConstructor() : null);
                }
                catch (Exception)
                {
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Release order matches the other wrappers, with the base step in a finally block.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeNative();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }


    public partial class CLIDataDateTimeWrapper : CLIDataWrapper
    {
        /// <summary>
        /// Adopts an existing native date-time value as is.
        /// </summary>
        unsafe public CLIDataDateTimeWrapper(CLIDataDateTime* data)
            : base(null)
        {
            try
            {
                cliData = (CLIData*)data;
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        unsafe public CLIDataDateTimeWrapper()
            : base(null)
        {
            try
            {
                // Date-time values use a 60-byte block and are built only through the native
                // default constructor.
                CLIDataDateTime* allocated = (CLIDataDateTime*)NativeHeap.Allocate(60u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->DefaultConstructor() : null);
                }
                catch (Exception)
                {
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// DisposeNative runs first, then the base step in a finally block.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeNative();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }


    public partial class CLIDataVectorWrapper : CLIDataWrapper
    {
        /// <summary>
        /// Adopts an existing native vector; disposing this wrapper later runs DisposeNative on the
        /// same pointer.
        /// </summary>
        unsafe public CLIDataVectorWrapper(CLIDataVector* data)
            : base(null)
        {
            try
            {
                cliData = (CLIData*)data;
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        unsafe public CLIDataVectorWrapper()
            : base(null)
        {
            try
            {
                // A 56-byte block is default-constructed as an empty native vector.
                CLIDataVector* allocated = (CLIDataVector*)NativeHeap.Allocate(56u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->DefaultConstructor() : null);
                }
                catch (Exception)
                {
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// Same two-step release as the other wrappers.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeNative();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }


    public partial class CLIDataArrayWrapper : CLIDataWrapper
    {
        /// <summary>
        /// Adopts an existing native array without copying it.
        /// </summary>
        unsafe public CLIDataArrayWrapper(CLIDataArray* data)
            : base(null)
        {
            try
            {
                cliData = (CLIData*)data;
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        unsafe public CLIDataArrayWrapper()
            : base(null)
        {
            try
            {
                // A 56-byte block receives the native array's default constructor; the raw block
                // is freed if that constructor throws.
                CLIDataArray* allocated = (CLIDataArray*)NativeHeap.Allocate(56u);
                try
                {
                    cliData = (CLIData*)((allocated != null) ? allocated->DefaultConstructor() : null);
                }
                catch (Exception)
                {
                    NativeHeap.Free(allocated);
                    throw;
                }
            }
            catch (Exception)
            {
                base.Dispose(true);
                throw;
            }
        }


        /// <summary>
        /// The base Dispose(true) runs in a finally block, so it still runs when DisposeNative
        /// throws.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeNative();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
