/*
 * Wraps native volume queries and holds disk data structures. DriveBasicInfos fills every field in
 * its constructor from a drive letter using three native calls: one for volume name, serial,
 * features and file system, one for sector and cluster counts, and one for 64-bit byte counts.
 * ExtentPub records one run of clusters as a start cluster, a following virtual cluster number and
 * a cluster count. MftPub carries figures about the master file table; its setters are internal,
 * so only code in the same assembly fills it, while other code can only read it.
 */
using System;
using System.IO;
using System.Text;
using FENSAVEX.Core;
using FENSAVEX.Base;

namespace FENSAVEX.Public
{
    /// <summary>
    /// 磁盘卷基本信息结构
    /// </summary>
    public struct DriveBasicInfos
    {
        /// <summary>
        /// 磁盘卷符
        /// </summary>
        public string Name;

        /// <summary>
        /// 磁盘驱动器类型
        /// </summary>
        public DriveType Type;

        /// <summary>
        /// 磁盘卷标名称
        /// </summary>
        public string VolumeName;

        /// <summary>
        /// 磁盘卷序列号
        /// </summary>
        public UInt32 Serial;

        /// <summary>
        /// 文件系统功能选项            
        /// </summary>
        public FileSystemFeature Feature;

        /// <summary>
        /// 文件系统名称          
        /// </summary>
        public string FSName;

        /// <summary>
        /// 每簇扇区数量         
        /// </summary>
        public UInt32 SectorsPerCluster;

        /// <summary>
        /// 每个扇区字节数量           
        /// </summary>
        public UInt32 BytesPerSector;

        /// <summary>
        /// 空闲簇数量             
        /// </summary>
        public UInt32 NumberOfFreeClusters;

        /// <summary>
        /// 总簇数量             
        /// </summary>
        public UInt32 TotalNumberOfClusters;

        /// <summary>
        /// 可用字节总数  ->注意有权限消除          
        /// </summary>
        public UInt64 FreeBytesAvailable;
        
        /// <summary>
        /// 总字节数                
        /// </summary>
        public UInt64 TotalNumberOfBytes;

        /// <summary>
        /// 空闲字节数      
        /// </summary>
        public UInt64 TotalNumberOfFreeBytes;

        /// <summary>
        /// 根据磁盘驱动器盘符获取磁盘卷信息
        /// </summary>
        /// <param name="volumeLetter">磁盘驱动器盘符</param>
        public DriveBasicInfos(string volumeLetter)
        {
            // Both buffers are created with capacity 261, and that capacity is passed as their
            // length, so the native call knows how many characters it may write.
            StringBuilder volumeNameBuf = new StringBuilder(261);
            StringBuilder fsNameBuf = new StringBuilder(261);

            // C: -> C:\
            Name = volumeLetter.EndsWith("\\") ? volumeLetter : volumeLetter + "\\";

            // 获取磁盘类型
            Type = NativeMethods.GetDriveType(Name);

            // 获取磁盘信息
            UInt32 snBuf; UInt32 mLenBuf; FileSystemFeature feaBuf = 0;
            // Out arguments let the native call hand back the serial, the maximum name length and
            // the feature flags; the strings arrive in the two buffers.
            NativeMethods.GetVolumeInformation(Name, volumeNameBuf, volumeNameBuf.Capacity, out snBuf, out mLenBuf,
                out feaBuf, fsNameBuf, fsNameBuf.Capacity);

            Feature = feaBuf;
            FSName = fsNameBuf.ToString();
            Serial = snBuf;
            VolumeName = volumeNameBuf.ToString();

            // 获取磁盘扇区与簇大小信息
            UInt32 secpercByte; UInt32 byteperSecBuf; UInt32 freeClusterBuf; UInt32 totalclusBuf;
            // This call reports disk geometry as 32-bit counts; the byte totals come from the next
            // call, which uses 64-bit values.
            NativeMethods.GetDiskFreeSpace(Name, out secpercByte, out byteperSecBuf, out freeClusterBuf, out totalclusBuf);

            SectorsPerCluster = secpercByte;
            BytesPerSector = byteperSecBuf;
            NumberOfFreeClusters = freeClusterBuf;
            TotalNumberOfClusters = totalclusBuf;

            // 获取磁盘容量信息
            UInt64 availBuf; UInt64 totalBuf; UInt64 freeBuf;
            NativeMethods.GetDiskFreeSpaceEx(Name, out availBuf, out totalBuf, out freeBuf);

            // FreeBytesAvailable is what the calling user may use, and it can be lower than
            // TotalNumberOfFreeBytes when quotas apply.
            FreeBytesAvailable = availBuf;
            TotalNumberOfBytes = totalBuf;
            TotalNumberOfFreeBytes = freeBuf;
        }
    }

    /// <summary>
    /// Mft的extent数据结构
    /// </summary>
    public struct ExtentPub
    {
        /// <summary>
        /// Ldn起始簇号
        /// </summary>
        public UInt64 Lcn;

        /// <summary>
        /// 下面簇号
        /// </summary>
        public UInt64 NextVcn;

        /// <summary>
        /// extent所占簇数
        /// </summary>
        public UInt32 NumberOfRecords;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="lcn">起始簇号</param>
        /// <param name="vcn">下面簇号</param>
        /// <param name="nRecords">簇数量</param>
        internal ExtentPub(UInt64 lcn, UInt64 vcn, UInt32 nRecords)
        {
            // A struct constructor must assign every field, so all three are set here.
            this.Lcn = lcn;
            this.NextVcn = vcn;
            this.NumberOfRecords = nRecords;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="lcn">起始簇号</param>
        /// <param name="vcn">下面簇号</param>
        internal ExtentPub(UInt64 lcn, UInt64 vcn)
        {
            this.Lcn = lcn;
            this.NextVcn = vcn;
            // Without a record count, NumberOfRecords is set to 0.
            this.NumberOfRecords = 0;
        }
    }

    /// <summary>
    /// Mft的公共数据类型
    /// </summary>
    public class MftPub
    {
        #region << 属性成员 >>

        /// <summary>
        /// Mft[已使用]所占百分比
        /// </summary>
        public UInt32 PercentUsed
        {
            get { return _percentUsed; }
            // Internal setters leave the object read-only outside this assembly.
            internal set { _percentUsed = value; }
        }

        /// <summary>
        /// Mft的Extend数组
        /// </summary>
        public ExtentPub[] Extent
        {
            // Returns the stored array itself, so changes made through it affect this object.
            get { return _extents; }
            internal set { _extents = value; }
        }

        /// <summary>
        /// Mft的Extent数量
        /// </summary>
        public UInt32 NumberOfExtent
        {
            // Kept apart from Extent; nothing here checks that it matches Extent.Length.
            get { return _numberOfExtent; }
            internal set { _numberOfExtent = value; }
        }

        /// <summary>
        /// Mft的总大小[Bytes]
        /// </summary>
        public UInt32 Size
        {
            get { return _size; }
            // A 32-bit byte count, so at most 4294967295 bytes can be stored.
            internal set { _size = value; }
        }

        /// <summary>
        /// Mft的文件记录总数
        /// </summary>
        public UInt32 NumberOfRecord
        {
            get { return _numberOfRecord; }
            internal set { _numberOfRecord = value; }
        }

        /// <summary>
        /// Mft 的文件数
        /// </summary>
        public uint NumberOfFiles
        {
            get { return _numberOfFiles; }
            internal set { _numberOfFiles = value; }
        }



        /// <summary>
        /// The empty constructor leaves these at 0 and _extents at null until internal code sets
        /// them.
        /// </summary>
        uint _numberOfRecord, _size, _numberOfExtent, _percentUsed,_numberOfFiles;
        ExtentPub[] _extents;

        #endregion

        /// <summary>
        /// 默认构造
        /// </summary>
        internal MftPub() { }
    }           
}
