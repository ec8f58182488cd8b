using System;
using System.Runtime.InteropServices;

namespace FENSAVEX.Base
{
    /// <summary>
    /// Input of FSCTL_GET_VOLUME_BITMAP: the first cluster to report.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STARTING_VCN_INPUT_BUFFER
    {
        public long StartingVcn;
    }

    /// <summary>
    /// File system flags returned by GetVolumeInformation.
    /// </summary>
    [Flags]
    public enum FileSystemFeature : uint
    {
        FILE_CASE_SENSITIVE_SEARCH = 0x00000001,
        FILE_CASE_PRESERVED_NAMES = 0x00000002,
        FILE_UNICODE_ON_DISK = 0x00000004,
        FILE_PERSISTENT_ACLS = 0x00000008,
        FILE_FILE_COMPRESSION = 0x00000010,
        FILE_VOLUME_QUOTAS = 0x00000020,
        FILE_SUPPORTS_SPARSE_FILES = 0x00000040,
        FILE_SUPPORTS_REPARSE_POINTS = 0x00000080,
        FILE_SUPPORTS_REMOTE_STORAGE = 0x00000100,
        FILE_VOLUME_IS_COMPRESSED = 0x00008000,
        FILE_SUPPORTS_OBJECT_IDS = 0x00010000,
        FILE_SUPPORTS_ENCRYPTION = 0x00020000,
        FILE_NAMED_STREAMS = 0x00040000,
        FILE_READ_ONLY_VOLUME = 0x00080000,
        FILE_SEQUENTIAL_WRITE_ONCE = 0x00100000,
        FILE_SUPPORTS_TRANSACTIONS = 0x00200000,
        FILE_SUPPORTS_HARD_LINKS = 0x00400000,
        FILE_SUPPORTS_EXTENDED_ATTRIBUTES = 0x00800000,
        FILE_SUPPORTS_OPEN_BY_FILE_ID = 0x01000000,
        FILE_SUPPORTS_USN_JOURNAL = 0x02000000
    }
}
