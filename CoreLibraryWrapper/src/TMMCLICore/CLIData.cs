using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TMMCLICore
{
    public enum CLIDataType
    {
        None,
        Integer,
        Boolean,
        String,
        DateTime,
        Vector,
        Array
    }


    /// <summary>
    /// The part that every native value begins with, so a pointer to any of them reads as a
    /// CLIData*. A plain CLIData holds no value. Packed to four bytes so each type fits the block
    /// that its wrapper allocates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CLIData
    {
        public CLIDataType type;


        public CLIData* DefaultConstructor()
        {
            return Construct(CLIDataType.None);
        }


        public CLIData* Construct(CLIDataType dataType)
        {
            this = default;
            type = dataType;
            return (CLIData*)Unsafe.AsPointer(ref this);
        }


        /// <summary>
        /// Releases what the value owns (its text, or its items with theirs), not its own block.
        /// </summary>
        public void Destructor()
        {
            CLIData* self = (CLIData*)Unsafe.AsPointer(ref this);
            switch (type)
            {
                case CLIDataType.String:
                    NativeHeap.Free(((CLIDataString*)self)->text);
                    break;
                case CLIDataType.Vector:
                    ((CLIDataVector*)self)->Destructor();
                    break;
                case CLIDataType.Array:
                    ((CLIDataArray*)self)->Destructor();
                    break;
            }
            type = CLIDataType.None;
        }


        /// <summary>
        /// Destroys the value and frees its block; null does nothing.
        /// </summary>
        public static void Delete(CLIData* data)
        {
            if (data != null)
            {
                data->Destructor();
                NativeHeap.Free(data);
            }
        }


        /// <summary>
        /// Allocates a block for T; the caller builds the value in it with a constructor.
        /// </summary>
        public static T* New<T>() where T : unmanaged
        {
            return (T*)NativeHeap.Allocate((uint)sizeof(T));
        }
    }


    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CLIDataInteger
    {
        public CLIData data;
        public int value;


        public CLIDataInteger* DefaultConstructor()
        {
            return ValueConstructor(0);
        }


        public CLIDataInteger* ValueConstructor(int val)
        {
            data.Construct(CLIDataType.Integer);
            value = val;
            return (CLIDataInteger*)Unsafe.AsPointer(ref this);
        }
    }


    /// <summary>
    /// Holds its value as an int, as the wrapper passes it; any value other than 0 is true.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CLIDataBoolean
    {
        public CLIData data;
        public int value;


        public CLIDataBoolean* DefaultConstructor()
        {
            return ValueConstructor(0);
        }


        public CLIDataBoolean* ValueConstructor(int val)
        {
            data.Construct(CLIDataType.Boolean);
            value = val;
            return (CLIDataBoolean*)Unsafe.AsPointer(ref this);
        }
    }


    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CLIDataString
    {
        public CLIData data;
        public char* text;


        public CLIDataString* DefaultConstructor()
        {
            data.Construct(CLIDataType.String);
            return (CLIDataString*)Unsafe.AsPointer(ref this);
        }


        public CLIDataString* ValueConstructor(string val)
        {
            DefaultConstructor();
            text = NativeHeap.CopyString(val);
            return (CLIDataString*)Unsafe.AsPointer(ref this);
        }


        public string getValue()
        {
            return new string(text);
        }
    }


    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CLIDataDateTime
    {
        public CLIData data;
        public long ticks;


        public CLIDataDateTime* DefaultConstructor()
        {
            return ValueConstructor(default);
        }


        public CLIDataDateTime* ValueConstructor(DateTime val)
        {
            data.Construct(CLIDataType.DateTime);
            ticks = val.Ticks;
            return (CLIDataDateTime*)Unsafe.AsPointer(ref this);
        }


        public DateTime getValue()
        {
            return new DateTime(ticks);
        }
    }


    /// <summary>
    /// An ordered list that owns its items: they are destroyed with it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CLIDataVector
    {
        public CLIData data;
        public CLIData** items;
        public int count;
        public int capacity;


        public CLIDataVector* DefaultConstructor()
        {
            data.Construct(CLIDataType.Vector);
            return (CLIDataVector*)Unsafe.AsPointer(ref this);
        }


        public void push_back(CLIData* item)
        {
            items = NativeHeap.Grow(items, count, ref capacity);
            items[count++] = item;
        }


        public void Destructor()
        {
            for (int i = 0; i < count; i++)
            {
                CLIData.Delete(items[i]);
            }
            NativeHeap.Free(items);
            this = default;
        }
    }


    /// <summary>
    /// Named items in the order pushed (a record); it owns the names and the items.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public unsafe struct CLIDataArray
    {
        public CLIData data;
        public char** names;
        public CLIData** items;
        public int count;
        public int capacity;


        public CLIDataArray* DefaultConstructor()
        {
            data.Construct(CLIDataType.Array);
            return (CLIDataArray*)Unsafe.AsPointer(ref this);
        }


        public void push_back(string name, CLIData* item)
        {
            int namesCapacity = capacity;
            names = NativeHeap.Grow(names, count, ref namesCapacity);
            items = NativeHeap.Grow(items, count, ref capacity);
            names[count] = NativeHeap.CopyString(name);
            items[count++] = item;
        }


        public void Destructor()
        {
            for (int i = 0; i < count; i++)
            {
                NativeHeap.Free(names[i]);
                CLIData.Delete(items[i]);
            }
            NativeHeap.Free(names);
            NativeHeap.Free(items);
            this = default;
        }
    }
}
