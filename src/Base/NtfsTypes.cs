using System.Runtime.InteropServices;

namespace FENSAVEX.Base
{
    /// <summary>
    /// The NTFS boot sector, read from offset 0 of the volume. Its size (512 bytes) is the length
    /// of that read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct BOOT_BLOCK
    {
        public fixed byte Jump[3];
        /// <summary>
        /// "NTFS    "
        /// </summary>
        public fixed byte Format[8];
        public ushort BytesPerSector;           // 0x0B
        public byte SectorsPerCluster;          // 0x0D
        public ushort BootSectors;              // 0x0E
        public byte Mbz1;                       // 0x10
        public ushort Mbz2;                     // 0x11
        public ushort Reserved1;                // 0x13
        public byte MediaType;                  // 0x15
        public ushort Mbz3;                     // 0x16
        public ushort SectorsPerTrack;          // 0x18
        public ushort NumberOfHeads;            // 0x1A
        public uint PartitionOffset;            // 0x1C
        public fixed uint Reserved2[2];         // 0x20
        public ulong TotalSectors;              // 0x28
        public ulong MftStartLcn;               // 0x30
        public ulong Mft2StartLcn;              // 0x38
        /// <summary>
        /// Below 0x80 a count of clusters; otherwise the record size is 2 to the power of
        /// (256 − value) bytes, e.g. 0xF6 gives 1024.
        /// </summary>
        public uint ClustersPerFileRecord;      // 0x40
        public uint ClustersPerIndexBlock;      // 0x44
        public ulong VolumeSerialNumber;        // 0x48
        public uint Checksum;                   // 0x50
        public fixed byte Code[0x1AA];          // 0x54
        public ushort BootSignature;            // 0x1FE
    }

    /// <summary>
    /// Header shared by MFT records and index blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NTFS_RECORD_HEADER
    {
        /// <summary>
        /// Signature, "FILE" (0x454C4946) for a file record.
        /// </summary>
        public uint Type;
        public ushort UsaOffset;
        public ushort UsaCount;
        public ulong Usn;
    }

    /// <summary>
    /// Header of one MFT record (48 bytes); the attributes follow at AttributesOffset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FILE_RECORD
    {
        public NTFS_RECORD_HEADER Ntfs;
        public ushort SequenceNumber;           // 0x10
        public ushort LinkCount;                // 0x12
        public ushort AttributesOffset;         // 0x14
        /// <summary>
        /// 0x0001 in use, 0x0002 directory.
        /// </summary>
        public ushort Flags;                    // 0x16
        public uint BytesInUse;                 // 0x18
        public uint BytesAllocated;             // 0x1C
        /// <summary>
        /// Reference to the base record; 0 unless this record is an extension of another.
        /// </summary>
        public ulong BaseFileRecord;            // 0x20
        public ushort NextAttributeNumber;      // 0x28
        public ushort Padding;                  // 0x2A
        public uint MFTRecordNumber;            // 0x2C
    }

    public enum AttributeType : uint
    {
        AttributeStandardInformation = 0x10,
        AttributeAttributeList = 0x20,
        AttributeFileName = 0x30,
        AttributeObjectId = 0x40,
        AttributeSecurityDescriptor = 0x50,
        AttributeVolumeName = 0x60,
        AttributeVolumeInformation = 0x70,
        AttributeData = 0x80,
        AttributeIndexRoot = 0x90,
        AttributeIndexAllocation = 0xA0,
        AttributeBitmap = 0xB0,
        AttributeReparsePoint = 0xC0,
        AttributeEAInformation = 0xD0,
        AttributeEA = 0xE0,
        AttributePropertySet = 0xF0,
        AttributeLoggedUtilityStream = 0x100
    }

    /// <summary>
    /// Header common to every attribute (16 bytes). Type 0xFFFFFFFF marks the end of the list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RECORD_ATTRIBUTE
    {
        public AttributeType AttributeType;
        public uint Length;
        public byte NonResident;
        public byte NameLength;
        public ushort NameOffset;
        public ushort Flags;
        public ushort AttributeNumber;
    }

    /// <summary>
    /// Header of a resident attribute (24 bytes); the value lies at ValueOffset from its start.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RESIDENT_ATTRIBUTE
    {
        public RECORD_ATTRIBUTE Attribute;
        public uint ValueLength;
        public ushort ValueOffset;
        public ushort Flags;
    }

    /// <summary>
    /// Header of a non-resident attribute; its data runs start at RunArrayOffset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct NONRESIDENT_ATTRIBUTE
    {
        public RECORD_ATTRIBUTE Attribute;
        public ulong LowVCN;                    // 0x10
        public ulong HighVCN;                   // 0x18
        public ushort RunArrayOffset;           // 0x20
        public byte CompressionUnit;            // 0x22
        public fixed byte AlignmentOrReserved[5];
        public ulong AllocatedSize;             // 0x28
        public ulong DataSize;                  // 0x30
        public ulong InitializedSize;           // 0x38
        public ulong CompressedSize;            // 0x40
    }

    /// <summary>
    /// The standard information attribute read from its header, so the resident header comes
    /// first. Times are FILETIME values in on-disk order: ChangeTime holds the last write of the
    /// file's data, LastWriteTime the last change of the record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct STANDARD_INFORMATION
    {
        public RESIDENT_ATTRIBUTE Attribute;
        public ulong CreationTime;
        public ulong ChangeTime;
        public ulong LastWriteTime;
        public ulong LastAccessTime;
        public uint FileAttributes;
    }

    /// <summary>
    /// Value of a file name attribute, followed by NameLength UTF-16 characters of Name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct FILENAME_ATTRIBUTE
    {
        /// <summary>
        /// Parent directory reference: record number in the low 48 bits, sequence number above.
        /// </summary>
        public ulong DirectoryFileReferenceNumber;
        public ulong CreationTime;
        public ulong ChangeTime;
        public ulong LastWriteTime;
        public ulong LastAccessTime;
        public ulong AllocatedSize;
        public ulong DataSize;
        public uint FileAttributes;
        public uint AlignmentOrReserved;
        public byte NameLength;
        /// <summary>
        /// 0 POSIX, 1 Win32, 2 DOS (8.3 only), 3 Win32 and DOS.
        /// </summary>
        public byte NameType;
        public fixed char Name[1];
    }

    /// <summary>
    /// One data run: its first cluster and, as FindRuns fills it, its length in clusters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EXTENT
    {
        public ulong LCN;
        public ulong NextVcn;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct _FileClusters
    {
        public uint ExtentsCount;
        public EXTENT* Extents;
    }

    /// <summary>
    /// The MFT's own size, record count and extents.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MFT
    {
        public uint NumberOfRecord;
        public uint PercentUse;
        public ulong Size;
        public _FileClusters Clusters;
    }
}
