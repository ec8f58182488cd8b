/*
 * Reads a raw NTFS volume through a caller-supplied handle and turns its Master File Table into a
 * path tree that a Scan object stores. The constructor reads the boot sector first, because record
 * size, cluster size and every disk address depend on it. RetrievesMftInfos then fills mftInfos
 * with the MFT's extents and per-extent record counts. MftRead reads those extents cluster by
 * cluster and hands each record to GetRecordInfo. buildPath walks the parent-to-children map in
 * hashByPid from a synthesized root to assign paths, depths and folder sizes, and the results are
 * inserted into the scan.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using FENSAVEX.Core.Db;
#endregion

namespace FENSAVEX.Core
{
	/// <summary>
	/// This class will scan a NTFS volume and retrieve all information about it.
	/// The constructor need the volume name and a VolumeHandle.
	/// </summary>
	public partial class Ntfs
	{

        /// <summary>
        /// Copied from the boot sector in the constructor and fixed for the life of the instance.
        /// </summary>
        private readonly ushort BYTES_PER_SECTOR;

		#region Variables


        /// <summary>
        /// Every read (boot sector, MFT extents, single records) seeks this one handle before
        /// reading, so reads share its file pointer.
        /// </summary>
        private IntPtr hVolume;
        /// <summary>
        /// Per instance, so each Ntfs keeps its own volume's geometry for addresses and record
        /// size.
        /// </summary>
        private Base.BOOT_BLOCK boot;
        private const int FILE_RECORD_HEADER_FLAG_FILE = 0x0001;
        /// <summary>
        /// Bit in FILE_RECORD.Flags that GetFileRecordRunsCount tests; records with it set report
        /// zero data runs.
        /// </summary>
        private const int FILE_RECORD_HEADER_FLAG_DIR = 0x0002;
        /// <summary>
        /// Bits tested against STANDARD_INFORMATION.FileAttributes in GetStdInfosFromRa to set
        /// isSystemFile and isCompressed.
        /// </summary>
        private const int FILE_ATTRIBUTE_SYSTEM = 0x00000004;
        private const int FILE_ATTRIBUTE_COMPRESSED = 0x800;
        private const int PARENT_VOLUME_NUMBER = 5;

        private const string EndSymbol = "\\";

        /// <summary>
        /// Bytes per cluster, BytesPerSector × SectorsPerCluster; for example 512 × 8 = 4096.
        /// </summary>
        private int iClusterSize;
        /// <summary>
        /// File records per cluster, not a byte count. 4096-byte clusters with 1024-byte records
        /// give 4; clusters smaller than a record give 0, so extent record counts are taken from
        /// iClusterSize and the record size instead.
        /// </summary>
        private int iRecordsPerCluster;

        /// <summary>
        /// Status codes returned by SetMftCursorPosition and ParamUserRecIsValid; zero means every
        /// check passed.
        /// </summary>
        public const UInt32 ERROR_SUCCESS = 0x0;
        /// <summary>
        /// mftInfos is null
        /// </summary>
        public const UInt32 ERROR_MFT_IS_NULL = 1;
        /// <summary>
        /// Extent MFT and Number of Record is 0, need to call RetrieveMftPub before calling function FindOptimizeChildMfts
        /// </summary>
        public const UInt32 ERROR_MFT_NOT_INIT = 2;
        /// <summary>
        /// record is null
        /// </summary>
        public const UInt32 ERROR_RECORD_IS_NULL = 3;
        /// <summary>
        /// record->index > MFT->NumberOfRecord
        /// </summary>
        public const UInt32 ERROR_RECORD_INVALID = 4;
        /// <summary>
        /// Can't fix UsaArray
        /// </summary>
        public const UInt32 ERROR_FIX_USA_FAILED = 5;
        /// <summary>
        /// Signature of record doesn't match "FILE"
        /// </summary>
        public const UInt32 ERROR_RECORD_NOT_FILE_TAG = 6;
        /// <summary>
        /// Can't get Filename for a record
        /// </summary>
        public const UInt32 ERROR_FILENAME_ATTRIBUTE_NOT_FOUND = 7;
        /// <summary>
        /// Can't get StdInfos for a record
        /// </summary>
        public const UInt32 ERROR_STD_INFOS_ATTRIBUTE_NOT_FOUND = 8;
        /// <summary>
        /// MFT Cursor position invalid
        /// </summary>
        public const UInt32 ERROR_MFT_CURSOR_READING_OUT_OF_RANGE = 9;
        /// <summary>
        /// MFT Cursor end of file
        /// </summary>
        public const UInt32 ERROR_MFT_EOF = 10;

        /// <summary>
        /// Assigned only by a successful RetrievesMftInfos; MftRead, the cursor methods,
        /// GetStartLcnForIndex and ParamUserRecIsValid all depend on it.
        /// </summary>
        private FENSAVEX.Public.MftPub mftInfos;
        /// <summary>
        /// Global record index at which MftRead starts; MftRead maps it back to the start of the
        /// extent holding it.
        /// </summary>
        private UInt32 uiCurrentPos;
        /// <summary>
        /// MftRead(Scan) writes this field directly with the total record count, so that value
        /// skips the Step setter's clamp.
        /// </summary>
        private uint _step = 1024;

        /// <summary>
        /// Held by MftRead while it walks the extents, so two reads on one instance don't
        /// interleave their seeks on hVolume.
        /// </summary>
        private object thisLock = new object();

		/// <summary>
		/// Gets or sets the step.
		/// </summary>
		/// <value>
		/// The step.
		/// </value>
		public UInt32 Step
		{
			get { return this._step; }
			set
			{
				// Zero and anything above 1024 both become 1024; for example 2000 gives 1024 and
				// 512 stays 512.
				if ((value == 0) || (value > 1024)) { this._step = 1024; }
				else
				{
					this._step = value;
				}
			}
		}

		/// <summary>
		/// Volume Name
		/// </summary>
		private string szVolume = string.Empty;

        TableInfom rootFileRec;
        
        /// <summary>
        /// Depth used by the recursive buildPath: 1 for entries directly under the volume root,
        /// raised before descending into a folder and lowered after.
        /// </summary>
        private int level = 1;
        /// <summary>
        /// Maps a parent record id to its children in the order addData received them; cleared at
        /// the start of each MftRead pass and read by buildPath.
        /// </summary>
        private Dictionary<long, List<TableInfom>> hashByPid = new Dictionary<long,List<TableInfom>>();

        #endregion
		#region ctor
		/// <summary>
		/// Private, so callers can't create an instance without a volume and a handle.
		/// </summary>
		private Ntfs() { }
		/// <summary>
		/// Create a new Ntfs object
		/// </summary>
		/// <param name="volume">Drive letter ex: "C:"</param>
		/// <param name="volumeHandle">Handle of the drive</param>
		public Ntfs(string volume, IntPtr volumeHandle)
		{
			
			// Zero and -1, the value Win32 returns for a failed open, are both rejected before any
			// read is attempted.
			if (volumeHandle == IntPtr.Zero || volumeHandle.ToInt32() == -1)
			{
                throw new ArgumentNullException("volumeHandle", "The handle of the drive is invalid.");
            }
			hVolume = volumeHandle;

			// Must run first: GetBytesPerFileRecord and every address below read the boot block.
			boot = ReadBootSector();
	        iClusterSize = (boot.BytesPerSector * boot.SectorsPerCluster);
            // Integer division; 4096-byte clusters with 1024-byte records give 4.
            iRecordsPerCluster = iClusterSize / (int)GetBytesPerFileRecord();
	        this.szVolume = volume;
            BYTES_PER_SECTOR = boot.BytesPerSector;
		}
		#endregion

        #region handle
        /// <summary>
        /// Closes the search handle that reparsePointHasNoTag opens with FindFirstFile.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FindClose(IntPtr hFindFile);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);


        #endregion

        /// <summary>
        /// Calls GetMFTInfos twice: the first call reports ExtentsCount, the array is then
        /// allocated to that size, and the second call fills it. The unmanaged extents are copied
        /// into MftPub objects, freed, and the result is kept in mftInfos. Returns null when the
        /// first call fails, leaving mftInfos as it was.
        /// </summary>
        public unsafe FENSAVEX.Public.MftPub RetrievesMftInfos()
        {
            FENSAVEX.Public.MftPub mftPub = new FENSAVEX.Public.MftPub();
            Base.MFT pMFT = new Base.MFT();


            bool res = GetMFTInfos(&pMFT);
            LogWriter.Instance.WriteToLog("GetMFTInfos return {0} ", res);
            if (res)
            {
                // Unmanaged array of ExtentsCount EXTENT entries, released below once the values
                // have been copied into ExtentPub objects.
                pMFT.Clusters.Extents = (Base.EXTENT*)Core.Memory.Alloc(Marshal.SizeOf(typeof(Base.EXTENT)) * (int)pMFT.Clusters.ExtentsCount);
                
                res = GetMFTInfos(&pMFT);

                mftPub.NumberOfRecord = pMFT.NumberOfRecord;
                // The file count is set to the total record count, not to a count of file records.
                mftPub.NumberOfFiles = pMFT.NumberOfRecord;
                mftPub.PercentUsed = pMFT.PercentUse;
                mftPub.Size = (uint)pMFT.Size;
                mftPub.NumberOfExtent = pMFT.Clusters.ExtentsCount;
                FENSAVEX.Public.ExtentPub[] extentPubs = new FENSAVEX.Public.ExtentPub[mftPub.NumberOfExtent];
                uint numberOfRecord = 0;
                for (int i = 0; i < extentPubs.Length; i++)
                {

                    // Records in an extent are the run's bytes over the record size, e.g.
                    // 100 × 4096 / 1024 = 400. Convert.ToUInt32 throws OverflowException above
                    // uint.MaxValue.
                    uint num = Convert.ToUInt32(pMFT.Clusters.Extents[i].NextVcn * (ulong)iClusterSize / GetBytesPerFileRecord());
                    // The last extent takes the remainder, so the per-extent counts add up to
                    // NumberOfRecord; for example 1000 records with 400 + 300 before it leaves
                    // 300.
                    if (i+1 == extentPubs.Length)
                    {
                        num = pMFT.NumberOfRecord - numberOfRecord;
                    }
                    else
                    {
                        numberOfRecord += num;
                    }
                    // NextVcn is used here as the extent's length in clusters, as the record count
                    // computed above shows.
                    extentPubs[i] = new FENSAVEX.Public.ExtentPub(pMFT.Clusters.Extents[i].LCN, pMFT.Clusters.Extents[i].NextVcn, num);
                }

                mftPub.Extent = extentPubs;
                if (pMFT.Clusters.Extents != null)
                {
                    Core.Memory.Free(pMFT.Clusters.Extents);
                    pMFT.Clusters.Extents = null;
                }

                mftInfos = mftPub;
                return mftPub;
            }
            return null;
        }

        public void ZeroMftCursorPosition()
        {
            this.uiCurrentPos = 0;
        }

        public UInt32 GetMftCursorPosition()
        {
            return uiCurrentPos;
        }

        /// <summary>
        /// Checks run in order and the first failure's code is returned. The end-of-file check
        /// looks at the current position before the new offset is stored; with 1000 records, a
        /// cursor at 1000 returns ERROR_MFT_EOF even for offset 10.
        /// </summary>
        public UInt32 SetMftCursorPosition(UInt32 offset)
        {
            if (mftInfos == null)
            {
                return ERROR_MFT_IS_NULL;
            }
            if ((mftInfos.NumberOfExtent == 0) || (mftInfos.NumberOfRecord == 0))
            {
                return ERROR_MFT_NOT_INIT;
            }
            if (offset >= mftInfos.NumberOfRecord)
            {
                return ERROR_MFT_CURSOR_READING_OUT_OF_RANGE;
            }
            if (uiCurrentPos >= mftInfos.NumberOfRecord)
            {
                return ERROR_MFT_EOF;
            }
            uiCurrentPos = offset;
            return ERROR_SUCCESS;
        }

        /// <summary>
		/// Read all the infos in MataDatas zones into files/folders objects
		/// </summary>
		/// <returns></returns>
		public bool MftRead(Scan scan)
		{
            // mftInfos must already be set by RetrievesMftInfos; a null value returns false.
            if (mftInfos == null)
                return false;
            // Sets the step to the whole MFT so a single call covers every record.
            this._step = mftInfos.NumberOfRecord;
            return MftRead(true, true, scan);
		}

        public event Scan.ScanFolderProgressEvent OnScanFolderProgress;

        /// <summary>
        /// Raised before and after path building with the scan's current size and a localized
        /// message.
        /// </summary>
        public event Scan.PostScanFileEvent OnPostScanFile;

        /// <summary>
        /// Make full paths for all items.
        /// </summary>
        /// <returns></returns>
        private long buildPath(long key, Dictionary<long, TableInfom> hashPaths)
        {
            string curPath = null;

            long curTotalSize = 0;
            long subTotalSize = 0;
            
            if (!hashByPid.ContainsKey(key))
                return 0;
            
            List<TableInfom> childs = hashByPid[key];
            
            if (childs == null || childs.Count <=0)
                return 0;

            // hashPaths[key] has to exist: the root is added by the caller and each folder is
            // added just before its own recursion.
            if (hashByPid.ContainsKey(key))
                curPath = hashPaths[key].Path; 

            foreach (TableInfom rec in childs)
            {
                // Directory self and parent entries are skipped so they don't become children or
                // loop the recursion.
                if (rec.Name == "." || rec.Name == "..")
                    continue;
                if (level == 1)
                {
                    // At depth 1 only the first two characters of the root path are kept, so "C:\"
                    // becomes "C:" and a child becomes "C:\Windows" without a doubled separator.
                    rec.ParentParth = curPath.Remove(2);
                }
                else
                {
                    rec.ParentParth = curPath;
                }

                rec.Path = rec.ParentParth + @"\" + rec.Name;
                rec.Level = level;
                
                if (rec.IsFile == 0)
                {
                    level++;

                    // Added before the recursive call, because that call reads this folder's Path
                    // from hashPaths.
                    hashPaths.Add(rec.Id, rec);

                    subTotalSize = buildPath(rec.Id, hashPaths);
                    
                    rec.Size = subTotalSize;
                    curTotalSize += subTotalSize;

                    level--;
                }
                else
                {
                    // Files whose size couldn't be read from the MFT are measured on the live
                    // path; any exception leaves the earlier size in place.
                    if (rec.IsFailToGetSize)
                    {
                        System.IO.FileInfo fileInfo = null;
                        try
                        {
                            fileInfo = new System.IO.FileInfo(rec.Path);
                            if (fileInfo != null)
                                rec.Size = fileInfo.Length;
                        }
                        catch { }
                    }
                    curTotalSize += rec.Size;
                    hashPaths.Add(rec.Id, rec);
                }
            }

            return curTotalSize;
        }

        /// <summary>
        /// Checks whether the record carries no reparse point tag.
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        private static bool reparsePointHasNoTag(TableInfom record)
        {
            // FindFirstFile returns the reparse tag in dwReserved0. hasNoTag starts true, so a path
            // that can't be found yields true. The find handle is closed only when it was opened.
            WIN32_FIND_DATA wf;
            // Initialized to the same -1 value that the check below treats as a failed search.
            IntPtr hDir = new IntPtr(-1);
            bool hasNoTag = true;
            hDir = FindFirstFile(record.Path, out wf);
            if (hDir != new IntPtr(-1))
            {
                // Mask out the tag
                if ((wf.dwReserved0 & 0xA000000C) != 0)
                {
                    hasNoTag = false;
                }
                FindClose(hDir);
            }
            return hasNoTag;
        }

        /// <summary>
        /// Clears hashPaths, puts a synthesized root with Id 1 and path szVolume + "\" (for example
        /// "C:\") under rootKey, and stores the recursive total as its Size. MftRead passes 1 as
        /// rootKey, so top-level entries are the records whose parent id is 1.
        /// </summary>
        private void buildPath(long rootKey, TableInfom rootFileRec, Dictionary<long, TableInfom> hashPaths, Scan scan)
        {
            if (OnPostScanFile != null)
                OnPostScanFile(scan.currentSize, Localize.GetStr("NTFS_BuildIndexMsg"));

            hashPaths.Clear();

            TableInfom rootRec = new TableInfom();
            rootRec.Id = 1;
            rootRec.Name = szVolume + "\\";
            rootRec.Size = 0;
            rootRec.ParentId = 0;
            rootRec.IsFile = 0;
            rootRec.Path = szVolume + "\\";
                        

            hashPaths.Add(rootKey, rootRec);
            hashPaths[rootKey].Size = buildPath(rootKey, hashPaths);


            if (OnPostScanFile != null)
                OnPostScanFile(scan.currentSize, Localize.GetStr(this, "NTFS_BuildDatabaseMsg"));
        }

        

        /// <summary>
        /// Gets the hash by pid.
        /// </summary>
        /// <value>
        /// The hash by pid.
        /// </value>
        private Dictionary<long, List<TableInfom>> HashByPid
        {
            get
            {
                return this.hashByPid;
            }
        }

        /// <summary>
        /// Adds the data.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="pid">The pid.</param>
        /// <param name="isFile">if set to <c>true</c> [is file].</param>
        private void addData(long id, long size, string fileName, long pid, bool isFile, string extention, 
            string cTime, string mTime, bool failToGetSize, bool isSparsePoint)
        {
            List<TableInfom> childs = null;
            if (hashByPid.ContainsKey(pid))
            {
                childs = hashByPid[pid];
            }

            TableInfom rec = new TableInfom();
            rec.Id = id;
            rec.Name = fileName;
            rec.Size = size;
            rec.ParentId = pid;
            rec.IsFile = isFile ? 1 : 0;
            rec.CreateTime = cTime;
            rec.ModifyTime = mTime;
            rec.Type = extention;
            rec.IsSparsePoint = isSparsePoint;
            if (isFile)
                rec.IsFailToGetSize = failToGetSize;

            if (childs == null)
            {
                childs = new List<TableInfom>();
                childs.Add(rec);
                hashByPid.Add(pid, childs);
            }
            else
                childs.Add(rec);
        }

        #region ReadMFT


        /// <summary>
        /// Load entire or limited range of MFTs.
        /// </summary>
        /// <param name="lcn"></param>
        /// <param name="count"></param>
        /// <param name="irec"></param>
        /// <returns></returns>
        public bool ReadMFTLCN(ulong lcn, ulong count, ref int irec, Scan scan)
        {
            uint cRead = 1024;
        
            UInt32 dwRead = 0;

            uint chunks = 0;
            uint clustersRead = 0; 

            // Byte offset of the extent; for example LCN 786432 × 8 sectors × 512 bytes =
            // 3221225472.
            ulong curAddr = lcn * boot.SectorsPerCluster * boot.BytesPerSector;
            bool retVal = false;

            // Seek, 
            FileIO.SetFilePointer(hVolume, (long) curAddr, SeekOrigin.Begin);


            // Integer division, so an extent under 1024 clusters has no full blocks and is read
            // entirely by the final read.
            chunks = (uint)count / cRead;

            byte[] recs = null;
            // One unmanaged 1024-byte buffer is reused for every record, so each record is
            // overwritten by the next copy.
            IntPtr pRecs = Marshal.AllocHGlobal(1024);

            // Read the extent of clusters record by record
            for (int r = 1; r <= chunks; r++)
            {
                retVal = FileIO.ReadFile(hVolume, out recs, cRead * boot.BytesPerSector * boot.SectorsPerCluster, ref dwRead);
                if (!retVal)
                    return retVal;

                clustersRead += cRead;
                
                
                uint pos = 0;
                for (pos = 0; pos < recs.Length; pos += 1024)
                {
                    // Cancellation frees the buffer and reports true, so MftRead sees it as a
                    // normal return.
                    if (scan.cancelFlag)
                    {
                        Marshal.FreeHGlobal(pRecs);
                        return true;
                    }
                    // Spins on this thread for as long as pauseFlag stays set.
                    if (scan.pauseFlag)
                        while (scan.pauseFlag) ;

                    Marshal.Copy(recs, (int)pos, pRecs, 1024);
                    
                    // Post-increment passes the current index, then advances it for the next
                    // record.
                    GetRecordInfo(ref pRecs, (uint)irec++, true, true, scan);
                }
            }

            // Reads the clusters left after the full blocks; when count is a multiple of 1024 this
            // asks for zero bytes.
            retVal = FileIO.ReadFile(hVolume, out recs, (uint)((count - clustersRead)) * boot.BytesPerSector * boot.SectorsPerCluster, ref dwRead);
            if (!retVal)
                return retVal;


            for (int pos = 0; pos < recs.Length; pos += 1024)
            {
                if (scan.cancelFlag)
                {
                    Marshal.FreeHGlobal(pRecs);
                    return true;
                }
                Marshal.Copy(recs, pos, pRecs, 1024);

                
                GetRecordInfo(ref pRecs, (uint)irec++, true, true, scan);
            }


            Marshal.FreeHGlobal(pRecs);

            return retVal;
        }

        /// <summary>
        /// Read all the infos in MataDatas zones into files/folders objects
        /// </summary>
        /// <returns></returns>
        public bool MftRead(bool stdInfos, bool filename, Scan scan)
        {
            hashByPid.Clear();

            // Begin global index to file record
            int irec = 0;
            bool retVal = false;

            // Nothin' to read
            if (mftInfos != null && uiCurrentPos >= mftInfos.NumberOfRecord)
                return false;

            

            if (mftInfos != null)
            {
			    lock (this.thisLock)
                {
                    int nIndex = 0;
                    UInt32 sum = 0;
                    UInt32 r_to_end = 0;


                    // Finds the extent holding uiCurrentPos. With extents of 400, 300 and 300
                    // records and a position of 500, the loop stops at i = 1 with sum 700;
                    // r_to_end becomes 700 − 500 = 200, then 300 − 200 = 100, so irec = 500 − 100
                    // = 400.
                    for (int i = 0; i < mftInfos.Extent.Length; i++)
                    {
                        sum += mftInfos.Extent[i].NumberOfRecords;
                        if (uiCurrentPos < sum)
                        {
                            nIndex = i;
                            r_to_end = sum - uiCurrentPos;
                            r_to_end = mftInfos.Extent[nIndex].NumberOfRecords - r_to_end;
                            // Reading starts at the extent's first record, so the index does too.
                            irec = (int)(uiCurrentPos - r_to_end);
                            break;
                        }
                    }

                    // Read clusters one after the another
                    for (int i = nIndex; i < mftInfos.Extent.Length; i++)
                    {
                        nIndex = i;
                        if (scan.cancelFlag)
                            return true;
                        {
                            // Read the cluster
                            retVal = ReadMFTLCN(mftInfos.Extent[i].Lcn, mftInfos.Extent[i].NextVcn, ref irec, scan);
                        }
                        if (!retVal)
                            return retVal;

                    }
                }
            }
            else
                return false;
            

            // A fresh id-to-record map for this pass; buildPath fills it with the root and every
            // entry below it.
            Dictionary<long, TableInfom> hashPaths = new Dictionary<long, TableInfom>();
            buildPath(1, rootFileRec, hashPaths, scan);

            // The synthesized root has IsFile 0 and is in hashPaths, so it is inserted as a folder
            // along with the others.
            foreach (long key in hashPaths.Keys)
            {
                if (hashPaths[key].IsFile == 1)
                    scan.InsertFileInfo(hashPaths[key]);
                else
                    scan.InsertFolderInfo(hashPaths[key]);
            }

            return retVal;
        }
        #endregion

        #region Attribute Operations
        
        /// <summary>
        /// Walks the attribute list from the header's AttributesOffset, stepping by each
        /// attribute's length. It stops when a header would not fit in the record or a length is
        /// zero. The first attribute of the requested type is returned only if it lies wholly
        /// inside the record; otherwise the result is null.
        /// </summary>
        private unsafe Base.RECORD_ATTRIBUTE* FindUnnamedAttribute(Base.FILE_RECORD* lpFileRecord, Base.AttributeType AttributeNumber)
        {
            
            Base.RECORD_ATTRIBUTE* pAttribute = null;
            if (lpFileRecord != null)
            {
                uint recordSize = GetBytesPerFileRecord();
                uint offset = lpFileRecord->AttributesOffset;

                while (offset + (uint)sizeof(Base.RECORD_ATTRIBUTE) <= recordSize)
                {
                    pAttribute = (Base.RECORD_ATTRIBUTE*)((byte*)lpFileRecord + offset);
                    // Only the low 16 bits are used as the length; for example 0x00010048 steps
                    // 0x48 bytes.
                    uint length = pAttribute->Length & 0xFFFF;
                    if (pAttribute->AttributeType == AttributeNumber)
                        return (offset + length <= recordSize) ? pAttribute : null;
                    if (length == 0)
                        break;
                    offset += length;
                }
                return null;
            }
            else
                return null;
        }


        /// <summary>
        /// Same walk as FindUnnamedAttribute, but it also stops at a type of -1 and returns
        /// IntPtr.Zero rather than a null pointer.
        /// </summary>
        private unsafe IntPtr FindUnnamedAttribute2(Base.FILE_RECORD* lpFileRecord, Base.AttributeType AttributeNumber)
        {

            Base.RECORD_ATTRIBUTE* pAttribute = null;
            if (lpFileRecord != null)
            {
                uint recordSize = GetBytesPerFileRecord();
                uint offset = lpFileRecord->AttributesOffset;

                while (offset + (uint)sizeof(Base.RECORD_ATTRIBUTE) <= recordSize)
                {
                    pAttribute = (Base.RECORD_ATTRIBUTE*)((byte*)lpFileRecord + offset);
                    uint length = pAttribute->Length & 0xFFFF;
                    if (pAttribute->AttributeType == AttributeNumber)
                        return (offset + length <= recordSize) ? new IntPtr(pAttribute) : IntPtr.Zero;
                    if ((int)pAttribute->AttributeType == -1 || length == 0)
                        break;
                    offset += length;
                }
                return IntPtr.Zero;
            }
            else
                return IntPtr.Zero;
        }

        private unsafe IntPtr FindUnnamedAttribute3(Base.FILE_RECORD* lpFileRecord, Base.AttributeType AttributeNumber, bool resetOff)
        {

            Base.RECORD_ATTRIBUTE* pAttribute = null;
            if (lpFileRecord != null)
            {
                uint recordSize = GetBytesPerFileRecord();
                // With resetOff the walk starts at the fixed offset 48 instead of the header's
                // AttributesOffset.
                uint offset = resetOff ? 48u : lpFileRecord->AttributesOffset;

                while (offset + (uint)sizeof(Base.RECORD_ATTRIBUTE) <= recordSize)
                {
                    pAttribute = (Base.RECORD_ATTRIBUTE*)((byte*)lpFileRecord + offset);
                    uint length = pAttribute->Length & 0xFFFF;
                    if (pAttribute->AttributeType == AttributeNumber)
                        return (offset + length <= recordSize) ? new IntPtr(pAttribute) : IntPtr.Zero;
                    if ((int)pAttribute->AttributeType == -1 || length == 0)
                        break;
                    offset += length;
                }
                return IntPtr.Zero;
            }
            else
                return IntPtr.Zero;
        }
        #endregion

        #region File IO
        /// <summary>
        /// Returns true only when the path can be opened for reading with read and write sharing;
        /// the handle is closed at once.
        /// </summary>
        public bool IsFileMoveable(string path)
        {
            IntPtr handleFile = NativeMethods.CreateFile(path, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
            if (handleFile != IntPtr.Zero && handleFile.ToInt32() != -1)
            {
                NativeMethods.CloseHandle(handleFile);
                return true;
            }
            return false;
        }
        #endregion

        #region File Record
        /// <summary>
        /// Return the file record information as an array of BYTE
        /// </summary>
        /// <param name="startLcn">Start cluster</param>
        /// <param name="index">Record index</param>
        /// <param name="lpFileRecord">output record</param>
        /// <returns></returns>
        private bool GetFileRecord(ulong startLcn, uint index, out IntPtr lpFileRecord)
        {
            lpFileRecord = IntPtr.Zero;
            ulong startAddress = startLcn * boot.SectorsPerCluster;

            
            uint bytesPerFileRncord = GetBytesPerFileRecord();
            byte[] vClusters = null;
            uint iNumByte = 0;

            uint sectorForFileRecord = (bytesPerFileRncord / boot.BytesPerSector);

            // For example, with 1024-byte records on 512-byte sectors, index 5 lies 10 sectors
            // into the extent; at LCN 786432 with 8 sectors per cluster that is sector 6291466.
            uint sectorIndex = index * sectorForFileRecord;

            startAddress = (startLcn * boot.SectorsPerCluster) + sectorIndex;


            FileIO.SetFilePointer(hVolume, (long)startAddress * boot.BytesPerSector, SeekOrigin.Begin);

            // Read FILE_RECORD
            // Read in correct FileRecord size, default is 1024 Bytes
            FileIO.ReadFile(hVolume, out vClusters, bytesPerFileRncord, ref iNumByte);
            IntPtr pClusters = Marshal.AllocHGlobal((int)iNumByte);
            Marshal.Copy(vClusters, 0, pClusters, (int)iNumByte);

            lpFileRecord = pClusters;
            return true;

        }
        #endregion


        /// <summary>
        /// Walks attributes from pRa until the end marker, a zero length or an unreadable address.
        /// From each STANDARD_INFORMATION found it takes creation and change times as local times,
        /// plus the system, compressed and 0x400 attribute bits. If none is found, the flags stay
        /// false and both times stay at the call's current time.
        /// </summary>
        private unsafe void GetStdInfosFromRa(IntPtr pRa, out bool isSystemFile, out bool isCompressed, 
            out DateTime cTime, out DateTime mTime, out bool isSparsePoint)
        {
            isSystemFile = false;
            isCompressed = false;
            cTime = DateTime.Now;
            mTime = DateTime.Now;
            isSparsePoint = false;

            if (pRa != IntPtr.Zero)
            {
                Base.RECORD_ATTRIBUTE* rt = (Base.RECORD_ATTRIBUTE*)pRa.ToPointer();

                while (!UnsafeNativeMethods.IsBadReadPtr(rt, 4) && (int)rt->AttributeType != -1 && rt->Length > 0)
                {
                    // Standard information
                    if (rt->AttributeType == Base.AttributeType.AttributeStandardInformation)
                    {
                        Base.STANDARD_INFORMATION p = (Base.STANDARD_INFORMATION)Marshal.PtrToStructure(new IntPtr(rt), typeof(Base.STANDARD_INFORMATION));
                        cTime = DateTime.FromFileTime((Int64)p.CreationTime);
                        mTime = DateTime.FromFileTime((Int64)p.ChangeTime);

                        isSystemFile = ((p.FileAttributes & FILE_ATTRIBUTE_SYSTEM) == FILE_ATTRIBUTE_SYSTEM);
                        isCompressed = ((p.FileAttributes & FILE_ATTRIBUTE_COMPRESSED) == FILE_ATTRIBUTE_COMPRESSED);
                        isSparsePoint = ((p.FileAttributes & 0x400) == 0x400);
                    }

                    // Advances by the low 16 bits of Length, the same step the attribute finders
                    // use.
                    rt = (Base.RECORD_ATTRIBUTE*)((byte*)rt + (rt->Length & 0xFFFF));
                }
            }
        }

        #region Boot

        /// <summary>Reads some disk information and drive geometry.
        /// This method allocates memory for the disk geometry and(optionally)
        /// for some partitions. To free the allocated memory call the ReleaseDisk method.</summary>
        private Base.BOOT_BLOCK ReadBootSector()
        {
            
            Base.BOOT_BLOCK BootBlock = new Base.BOOT_BLOCK();
            if (hVolume == IntPtr.Zero || (hVolume).ToInt32() == -1)
            {
                return BootBlock;
            }
            byte[] vClusters = null;
            uint iNumByte = 0;

            FileIO.SetFilePointer(hVolume, 0L, SeekOrigin.Begin);
            
            FileIO.ReadFile(hVolume, out vClusters, (uint)Marshal.SizeOf(typeof(Base.BOOT_BLOCK)), ref iNumByte);
            // The bytes pass through an unmanaged buffer because PtrToStructure needs a pointer;
            // the buffer is freed right after.
            IntPtr pClusters = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Base.BOOT_BLOCK)));
            Marshal.Copy(vClusters, 0, pClusters, Marshal.SizeOf(typeof(Base.BOOT_BLOCK)));
        
            
            BootBlock = (Base.BOOT_BLOCK)Marshal.PtrToStructure(pClusters, typeof(Base.BOOT_BLOCK));

            Marshal.FreeHGlobal(pClusters);
            return BootBlock;
        }

        
        #endregion

        #region Fixup Update Sequence Array
        /// <summary>
        /// Applies the NTFS update sequence array. pUsa[j] is written to the last two bytes of the
        /// j-th 512-byte sector, which is word 256 × (j − 1) + 255. For a 1024-byte record with
        /// UsaCount 3, j = 2 writes bytes 1022–1023. UsaCount 4 would reach 1536 bytes, more than
        /// 1024, so the bounds check returns false before anything is written.
        /// </summary>
        private unsafe bool FixupUpdateSequenceArray(Base.FILE_RECORD* lpFileRecord)
        {
            if (lpFileRecord != null)
            {
                uint recordSize = GetBytesPerFileRecord();
                uint usaOffset = lpFileRecord->Ntfs.UsaOffset;
                uint usaCount = lpFileRecord->Ntfs.UsaCount;
                if (usaCount > 0 && (usaOffset + usaCount * 2 > recordSize || (usaCount - 1) * 512 > recordSize))
                    return false;
                ushort* pUsa = (ushort*)((byte*)lpFileRecord + lpFileRecord->Ntfs.UsaOffset);
                for (int j = 1; j < lpFileRecord->Ntfs.UsaCount; j++)
                {
                    *(UInt16*)((short*)lpFileRecord + (256 * (j - 1) + 255)) = pUsa[j];
                }
                return true;
            }
            return false;
        }
        #endregion

        #region Run Operations
        /// <summary>
        /// Counts data runs only for records without the directory flag; directories, records
        /// without a data attribute and resident data all yield 0.
        /// </summary>
        private unsafe uint GetFileRecordRunsCount(IntPtr lpFileRecord, Base.FILE_RECORD fileRecord)
        {
            
            if ((fileRecord.Flags & FILE_RECORD_HEADER_FLAG_DIR) == 0)
            {
                IntPtr pRa = FindUnnamedAttribute2((Base.FILE_RECORD*)lpFileRecord.ToPointer(), Base.AttributeType.AttributeData);
                if (pRa != IntPtr.Zero)
                    return RunCount((Base.NONRESIDENT_ATTRIBUTE*)pRa.ToPointer());
                else
                    return 0;
            }
            else
                return 0;
        }

        /// <summary>
        /// Counts run headers until a zero header byte or the attribute's end. A run that would
        /// cross the end stops the count. Resident attributes give 0, and a null pointer gives
        /// uint.MaxValue.
        /// </summary>
        private unsafe uint RunCount(Base.NONRESIDENT_ATTRIBUTE* lpNra)
        {
            if (lpNra != null)
            {

                if (lpNra->Attribute.NonResident == 0)
                    return 0;
                uint nr = 0;
                uint attrLength = lpNra->Attribute.Length & 0xFFFF;
                uint pos = lpNra->RunArrayOffset;
                while (pos < attrLength && ((byte*)lpNra)[pos] != 0)
                {
                    uint len = RunLength(((byte*)lpNra) + pos);
                    if (pos + len > attrLength)
                        break;
                    pos += len;
                    nr++;
                }
                return nr;
            }
            else
                return uint.MaxValue;
        }

        /// <summary>
        /// Fills RunsCount extents; lpClusters-&gt;Extents must already hold that many entries.
        /// Each run's LCN offset is relative to the previous run, so LCN accumulates. NextVcn ends
        /// up holding each run's length in clusters.
        /// </summary>
        private unsafe void FindRuns(Base.NONRESIDENT_ATTRIBUTE* lpNra, Base._FileClusters* lpClusters, uint RunsCount)
        {
            ulong LCN = 0;
            ulong NextVcn = lpNra->LowVCN;
            byte* rptr = ((byte*)lpNra) + lpNra->RunArrayOffset;

            lpClusters->ExtentsCount = RunsCount;
            for (int j = 0; j < lpClusters->ExtentsCount; j++)
            {
                bool oversigned;
                ulong lcnOffset = RunDataLCN(rptr, out oversigned);
                // A negative offset arrives as its magnitude minus one, so subtracting lcnOffset + 1
                // applies it. An offset of −16 arrives as 15.
                if (oversigned)
                    LCN -= (lcnOffset + 1);
                else
                    LCN += lcnOffset;

                NextVcn = RunDataLength(rptr);
                lpClusters->Extents[j].LCN = LCN;
                lpClusters->Extents[j].NextVcn = NextVcn;
                rptr = rptr + RunLength(rptr);
            }
        }

        /// <summary>
        /// The header's low nibble is the size of the length field and its high nibble the size of
        /// the offset field; header 0x21 gives 1 + 1 + 2 = 4 bytes.
        /// </summary>
        private unsafe uint RunLength(byte* lpRun)
        {
            byte c = *lpRun;
            return (Convert.ToUInt32((1 + (c & 0x0f) + ((c >> 4) & 0x0f))));
        }

        /// <summary>
        /// Builds the little-endian length from bytes 1 through the low nibble, starting with the
        /// highest byte; header 0x22 followed by 0x00 0x01 gives 256.
        /// </summary>
        private unsafe ulong RunDataLength(byte* lpRun)
        {
            byte c = *lpRun;
            ulong ml = 0;
            for (byte cl = Convert.ToByte(c & 0x0f); cl > 0; cl--)
            {
                ml = (ml << 8) + lpRun[cl];
            }
            return ml;
        }

        /// <summary>
        /// Returns the LCN offset as a magnitude. A top byte above 127 marks it negative and sets
        /// bOverSigned; the value then returned is the magnitude minus one, taken from the ones'
        /// complement of the bytes. For example, offset bytes 0x00 0x80 give 0x7F then 0x7FFF =
        /// 32767, and FindRuns subtracts 32768. A zero offset-field size returns 0.
        /// </summary>
        private unsafe ulong RunDataLCN(byte* lpRun, out bool bOverSigned)
        {
            byte FB = Convert.ToByte(*lpRun & 0x0f);
            byte OB = Convert.ToByte((*lpRun >> 4) & 0x0f);

            ulong result;
            if (OB == 0)
                result = 0UL;
            else
                result = lpRun[(FB + OB)];

            bOverSigned = (result > 127UL);
            bool FullOverSigned = result == 0xFFUL;
            if (bOverSigned && FullOverSigned)
            {
                result = 0UL;
            }
            else
                if (bOverSigned)
                {
                    result = 0UL;
                    // A top byte that is not 0xFF still carries magnitude bits, so the loop is
                    // widened to include it; a 0xFF top byte complements to zero and is skipped.
                    OB += 1;
                }

            for (int l = FB + OB - 1; l > FB; l--)
            {
                if (bOverSigned)
                    result = (result << 8) + (ulong)(0xFF - lpRun[l]);
                else
                    result = (result << 8) + lpRun[l];
            }
            return result;
        }
        #endregion

        #region MFT
        /// <summary>
        /// Return the File Record size in MFT.
        /// </summary>
        /// <returns></returns>
        uint GetBytesPerFileRecord()
        {
            uint bytesPerFileRecord = 0;
            if (boot.ClustersPerFileRecord < 0x80)
                bytesPerFileRecord = boot.ClustersPerFileRecord * boot.SectorsPerCluster * boot.BytesPerSector;
            else
                bytesPerFileRecord = (UInt32)(1 << (256 - (int)boot.ClustersPerFileRecord));
            return bytesPerFileRecord;
        }

        /// <summary>
        /// True only for this exact signature value.
        /// </summary>
        bool RecordIsFILE(uint recordType)
        {
            if (recordType != 0x454C4946)
                return false;
            return true;
        }


        /// <summary>
        /// Returns the LCN of the extent containing index and rewrites index relative to that
        /// extent's first record. Per-extent counts come from cluster lengths and record size: with
        /// extents of 400 and 300 records, index 500 returns the second extent's LCN and leaves
        /// index = 100. If no extent matches or mftInfos is null, it returns ulong.MaxValue and
        /// index is unchanged.
        /// </summary>
        ulong GetStartLcnForIndex(ref uint index)
        {
            uint nIndex = index;
            if (mftInfos != null)
            {
                ulong size = 0;
                for (int i = 0; i < mftInfos.Extent.Length; i++)
                {
                    ulong c = mftInfos.Extent[i].NextVcn * (ulong)iClusterSize / GetBytesPerFileRecord();
                    size += c;
                    if (index < (long)size)
                    {
                        index = nIndex;
                        return mftInfos.Extent[i].Lcn;
                    }
                    else
                        nIndex -= (uint)c;

                }
            }
            return ulong.MaxValue;
        }
        #endregion

        #region Err
        /// <summary>
        /// Checks run in order (null record, missing MFT, uninitialized MFT, index past the record
        /// count) and the first failure's code is returned.
        /// </summary>
        uint ParamUserRecIsValid(NtfsRecord record)
        {
            if (record == null)
                return ERROR_RECORD_IS_NULL;
            if (mftInfos == null)
                return ERROR_MFT_IS_NULL;
           if (mftInfos != null)
                if ((mftInfos.NumberOfRecord == 0) || (mftInfos.NumberOfExtent == 0))
                    return ERROR_MFT_NOT_INIT;
            if (record.Index >= mftInfos.NumberOfRecord)
                return ERROR_RECORD_INVALID;

            return ERROR_SUCCESS;
        }
        #endregion

        #region Structures
        private struct PIDToName
        {
            public uint parentID;
            public string Longname;

            public PIDToName(uint pID, string longn)
            {
                Longname = longn;
                parentID = pID;
            }
        }

        /// <summary>
        /// The two 32-bit halves of a Windows file time, laid out as the Win32 FILETIME structure.
        /// </summary>
        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        /// <summary>
        /// Unicode layout of the Win32 find-data structure, with fixed 260- and 14-character name
        /// buffers, so FindFirstFile and FindNextFile can marshal into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public FileAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public int dwReserved0;
            public int dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternate;
        }
        #endregion
    }
}
