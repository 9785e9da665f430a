using System;
using System.Runtime.InteropServices;

namespace TMMCLICore
{
    /// <summary>
    /// Blocks on the native heap, outside the garbage collector, so the core's objects never move.
    /// </summary>
    public static unsafe class NativeHeap
    {
        public static void* Allocate(uint byteCount)
        {
            return NativeMemory.AllocZeroed(byteCount);
        }


        public static void* Reallocate(void* block, uint byteCount)
        {
            return NativeMemory.Realloc(block, byteCount);
        }


        /// <summary>
        /// Freeing null does nothing.
        /// </summary>
        public static void Free(void* block)
        {
            NativeMemory.Free(block);
        }


        /// <summary>
        /// Copies text into a new null-terminated block; null gives null, which reads back as "".
        /// </summary>
        public static char* CopyString(string text)
        {
            if (text == null)
            {
                return null;
            }
            char* copy = (char*)Allocate((uint)(text.Length + 1) * sizeof(char));
            text.AsSpan().CopyTo(new Span<char>(copy, text.Length));
            return copy;
        }


        /// <summary>
        /// Grows a block of pointers to hold one more, doubling its capacity when it is full.
        /// </summary>
        public static T** Grow<T>(T** items, int count, ref int capacity) where T : unmanaged
        {
            if (count == capacity)
            {
                capacity = (capacity == 0) ? 4 : capacity * 2;
                items = (T**)Reallocate(items, (uint)(capacity * sizeof(T*)));
            }
            return items;
        }
    }
}
