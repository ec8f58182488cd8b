using System.Runtime.InteropServices;

namespace FENSAVEX.Types
{
    /// <summary>
    /// typedef union _LARGE_INTEGER {
    /// struct {
    ///     DWORD LowPart; 
    ///     LONG HighPart;
    /// }; 
    /// struct {
    ///     DWORD LowPart;
    ///     LONG HighPart;
    /// } u; 
    /// LONGLONG QuadPart;
    /// } LARGE_INTEGER;
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    internal struct LARGE_INTEGER
    {
        /// <summary>
        /// QuadPart shares its 8 bytes with LowPart (bytes 0–3) and HighPart (bytes 4–7), as in the
        /// Win32 union.
        /// </summary>
        [FieldOffset(0)]
        public long QuadPart;

        [FieldOffset(0)]
        public uint LowPart;

        [FieldOffset(4)]
        public int HighPart;

        /// <summary>
        /// 将值(64位整数)转换为共用体对象
        /// </summary>
        /// <param name="value">64位整数</param>
        public LARGE_INTEGER(long value)
        {
            // A struct constructor must assign every field, so QuadPart is set and then
            // overwritten through the two halves. For 0x100000002, LowPart is 2 and HighPart is 1.
            QuadPart = 0;
            LowPart = (uint)(value & 0xffffffff);
            HighPart = System.Convert.ToInt32(value >> 32);
        }

        /// <summary>
        /// 将值(64位无符号整数)转换为共用体对象
        /// </summary>
        /// <param name="value">64位无符号整数</param>
        public LARGE_INTEGER(ulong value)
        {
            QuadPart = 0;
            LowPart = (uint)(value & 0xffffffff);
            // Convert.ToInt32 throws OverflowException for values of 2^63 and above, whose upper
            // half exceeds int.MaxValue.
            HighPart = System.Convert.ToInt32(value >> 32);
        }
    }

}
