using System;
using System.Runtime.InteropServices;
using System.Security;

namespace FENSAVEX.Core
{
    /// <summary>
    /// kernel32 heap calls behind Memory, and the pointer check used while walking attributes.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static unsafe class UnsafeNativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern void* HeapAlloc(IntPtr hHeap, int flags, int size);

        [DllImport("kernel32.dll")]
        public static extern bool HeapFree(IntPtr hHeap, int flags, void* block);

        [DllImport("kernel32.dll")]
        public static extern void* HeapReAlloc(IntPtr hHeap, int flags, void* block, int size);

        /// <summary>
        /// Reports failure as -1.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int HeapSize(IntPtr hHeap, int flags, void* block);

        [DllImport("kernel32.dll")]
        public static extern bool IsBadReadPtr(void* lp, uint ucb);
    }
}
