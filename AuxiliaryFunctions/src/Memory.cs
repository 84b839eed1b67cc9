using System;
using System.Runtime.InteropServices;

namespace AuxiliaryFunctions
{
    /// <summary>
    /// Large buffers that are allocated once and must not page-fault later while in use.
    /// </summary>
    public static class Memory
    {
        private const int PageSize = 4096;

        /// <summary>
        /// Creates an array of the given element type and lengths and writes to every memory page
        /// of it, so the operating system commits the whole buffer now instead of on first use.
        /// </summary>
        public static Array CreateArrayAndForceMemoryAllocation(Type elementType, int[] lengths)
        {
            Array array = Array.CreateInstance(elementType, lengths);
            // Only arrays of plain values can be pinned; arrays of references need no touching.
            if (array.Length == 0 || !(elementType.IsPrimitive || elementType.IsEnum))
                return array;
            long byteCount = (long)array.Length * Marshal.SizeOf(elementType.IsEnum ? Enum.GetUnderlyingType(elementType) : elementType);
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                IntPtr start = handle.AddrOfPinnedObject();
                for (long offset = 0; offset < byteCount; offset += PageSize)
                    Marshal.WriteByte(new IntPtr(start.ToInt64() + offset), 0);
            }
            finally
            {
                handle.Free();
            }
            return array;
        }
    }
}
