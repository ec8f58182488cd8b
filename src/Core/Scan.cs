/*
 * Walks a directory tree, or an NTFS volume's master file table, and writes rows for files and
 * folders into the folder table inside one database transaction, then runs duplicate grouping.
 * StartScan drives the path scan. ScanFolder calls RecurseDirectory, which lists entries through
 * FindFirstFile/FindNextFile, recurses into subfolders and queues insert text in strBuilder; the
 * remainder is flushed before commit. StartScanNTFSDrive opens the volume, hands the read to
 * Ntfs.MftRead and keeps the same flush, commit, then duplicates order. Both walkers poll
 * cancelFlag between entries, and CancelScan also passes cancellation on to the duplicate search.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Diagnostics;

using FENSAVEX.Public;
using FENSAVEX.Core.Db;

namespace FENSAVEX.Core
{
    public class Scan
    {
        /// <summary>
        /// The two 32-bit halves of a Win32 FILETIME; RecurseDirectory joins them as (high &lt;&lt;
        /// 32) | low before converting.
        /// </summary>
        public struct FILETIME
        {
            public uint dwLowDateTime;

            public uint dwHighDateTime;
        }

        /// <summary>
        /// Mirrors the native record that FindFirstFile/FindNextFile fill. Field order, types and
        /// the sequential Unicode layout must stay as they are, or marshalling no longer lines up.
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

            /// <summary>
            /// For reparse points the Win32 find data carries the reparse tag here;
            /// RecurseDirectory tests it against a bit mask.
            /// </summary>
            public int dwReserved0;

            public int dwReserved1;

            /// <summary>
            /// Inline fixed-size buffers of 260 and 14 UTF-16 characters; marshalling ends each
            /// string at its first null character.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string cFileName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ALTERNATE)]
            public string cAlternate;
        }

        /// <summary>
        /// Current depth for the DirectoryInfo-based ScanFolder overload, raised and lowered around
        /// each recursive call.
        /// </summary>
        private int level;
        /// <summary>
        /// Serves both as the depth budget passed to RecurseDirectory and as the character count
        /// that triggers a flush of queued insert text.
        /// </summary>
        private const int batchSqlLineCount = 100;
        /// <summary>
        /// When this scanner raises the event, scanFileSize is the running byte total of the files
        /// seen so far, not the size of the named entry.
        /// </summary>
        public delegate void ScanFolderProgressEvent(long scanFileSize, string fileName);

        public delegate void ScanDuplicateFilesEvent(float scanFileNum, string fileName);

        public delegate void PostScanFileEvent(long scanFileSize, string info);

        public SummaryInfo summary;

        public bool IsOver;

        /// <summary>
        /// Polled between entries by both walkers. Setting it from another thread stops the walk,
        /// and the start methods then roll back.
        /// </summary>
        public volatile bool cancelFlag;

        /// <summary>
        /// While it is true, RecurseDirectory waits at the entry of each directory until it is
        /// cleared.
        /// </summary>
        public volatile bool pauseFlag;

        private string sql = "";

        /// <summary>
        /// Insert statements not yet sent to the database; a new builder replaces it after each
        /// flush.
        /// </summary>
        private StringBuilder strBuilder = new StringBuilder();

        /// <summary>
        /// Last Id handed out by RecurseDirectory. It starts at 1, the Id ScanFolder gives the root
        /// row, so the first entry found gets 2.
        /// </summary>
        private int counter = 1;

        public const int MAX_PATH = 260;

        public const int MAX_ALTERNATE = 14;

        /// <summary>
        /// Scratch value for the Level column in RecurseDirectory, recomputed from the depth budget
        /// before each insert.
        /// </summary>
        private int fileLevel;

        /// <summary>
        /// Parameterised insert used only by the two-argument InsertFileInfo.
        /// </summary>
        private SQLiteCommand insertCmd;

        /// <summary>
        /// Kept in a field so CancelScan can reach the duplicate search while it runs.
        /// </summary>
        private SameFiles duplicateFiles;

        // NTFS info
        private Disk disk;

        public Ntfs ntfs;

        private MftPub mft;

        /// <summary>
        /// Running byte total of the files counted so far, reported through OnScanFolderProgress.
        /// </summary>
        public long currentSize;

        /// <summary>
        /// Running count of folders and files; the DirectoryInfo walker also takes row Ids from it.
        /// </summary>
        private int scanFolderCount;

        /// <summary>
        /// Folders and files the DirectoryInfo walker could not read.
        /// </summary>
        public long inAccessibleCount;

        public Scan()
        {
            // Placeholder command with no connection or parameters; PrepareInsertCmd replaces it
            // with one bound to the shared connection.
            this.insertCmd = new SQLiteCommand();
        }

        /// <summary>
        /// Builds the ten-column insert. The ten empty parameters let InsertFileInfo(tableItem,
        /// cmd) fill them by position, in the column order of the statement.
        /// </summary>
        private void PrepareInsertCmd()
        {
            this.insertCmd = new SQLiteCommand();
            this.insertCmd.Connection = FENSAVEXNode.DBAccess.conn;
            this.insertCmd.CommandText = "insert into folder(folderId,folderName,path,folderSize,parentId,level,isFile,fileExtension,modifyTime,createTime) values(?,?,?,?,?,?,?,?,?,?)";
            for (int i = 0; i < 10; i++)
            {
                this.insertCmd.Parameters.Add(new SQLiteParameter());
            }
        }

        /// <summary>
        /// The scan writes, commits and rolls back through this shared database object.
        /// </summary>
        public DatabaseAccess DBAccess
        {
            get { return FENSAVEXNode.DBAccess; }
        }

        /// <summary>
        /// Each handle from FindFirstFile needs one FindClose; RecurseDirectory calls it in its
        /// finally block.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1) when nothing matches or the directory cannot be
        /// opened.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// Returns false once no entries remain, or on error.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        public event ScanFolderProgressEvent OnScanFolderProgress;

        public event ScanDuplicateFilesEvent OnScanDuplicateFiles;

        public event PostScanFileEvent OnPostScanFile;

        /// <summary>
        /// Lists one directory, queues a row for each file and subfolder under parentId, and
        /// returns the byte total of its files plus that of each subfolder it enters. The files and
        /// folders outputs include nested counts. The root call passes level 100 and each step down
        /// passes level - 1, so subfolders found at level 0 are recorded but not entered. A cancel
        /// returns 0. summary must be assigned beforehand, because failures are counted on it.
        /// </summary>
        private long RecurseDirectory(string directory, int parentId, int level, out int files, out int folders)
        {
            IntPtr invalidHandle = new IntPtr(-1);
            IntPtr hFind = invalidHandle;
            long folderSize = 0;
            long subFolderSize = 0;
            int subFolderId = 0;
            files = 0;
            folders = 0;
            if (this.cancelFlag)
            {
                return 0;
            }

            // pauseFlag is volatile, so this empty loop sees a change made on another thread; the
            // scanning thread keeps running while it waits.
            while (this.pauseFlag)
            {
                // paused here
            }

            try
            {
                // https://learn.microsoft.com/tr-tr/windows/win32/api/fileapi/nf-fileapi-findfirstfilea
                WIN32_FIND_DATA fileInfo;
                // The pattern "\*" lists every entry, including "." and "..", which are filtered
                // out below.
                hFind = FindFirstFile(directory + "\\*", out fileInfo);
                // A directory that cannot be listed counts as one denied item and adds 0 bytes.
                if (hFind == invalidHandle)
                {
                    summary.QuantityOfDenied += 1;
                    return 0;
                }

                // One record is reused for every entry in this directory; InsertFolderInfo ignores
                // the type and time fields that a file row leaves in it.
                TableInfom tableItem = new TableInfom();

                do
                {
                    if (this.cancelFlag)
                    {
                        return 0;
                    }
                    // An entry that is not a reparse point always passes. A reparse point passes
                    // only when its tag shares no bit with the mask. Skipped entries are neither
                    // counted nor recorded, and their size is left out.
                    if (((fileInfo.dwFileAttributes & FileAttributes.ReparsePoint) == 0) || ((fileInfo.dwReserved0 & 0xA000000C) == 0))// Symbolic link check!!
                    {
                        int subFiles;
                        int subFolders;
                        string subDirectory;
                        if ((fileInfo.dwFileAttributes & FileAttributes.Directory) != 0)
                        {
                            // it's a folder
                            if ((fileInfo.cFileName != ".") && (fileInfo.cFileName != ".."))
                            {
                                folders++;
                                this.counter++;
                                // The folder's Id is taken before recursion, so every row beneath
                                // it gets a larger Id.
                                subFolderId = this.counter;
                                this.scanFolderCount += 1;
                                if (this.cancelFlag)
                                {
                                    return 0;
                                }
                                // Adds a separator only when one is missing: "C:\" + "Users" gives
                                // "C:\Users", and "D:\Data" + "X" gives "D:\Data\X".
                                subDirectory = directory + ((directory.EndsWith(@"\") ? "" : @"\")) + fileInfo.cFileName;
                                if (level > 0)
                                {
                                    this.fileLevel++;
                                    subFolderSize = RecurseDirectory(subDirectory, subFolderId, level - 1, out subFiles, out subFolders);
                                    folderSize += subFolderSize;
                                    this.fileLevel--;
                                    folders += subFolders;
                                    files += subFiles;
                                    this.scanFolderCount += subFiles;
                                }
                                // The Level column equals depth below the root. The root call has
                                // level 100, giving 100 - 100 + 1 = 1 for its children; one step
                                // down, level 99 gives 2. This overwrites the ++/-- made around
                                // the recursive call.
                                this.fileLevel = batchSqlLineCount - level + 1;
                                tableItem.Id = subFolderId;
                                tableItem.Path = subDirectory;
                                tableItem.Name = fileInfo.cFileName;
                                tableItem.Size = subFolderSize;
                                tableItem.ParentId = parentId;
                                tableItem.Level = this.fileLevel;
                                InsertFolderInfo(tableItem);

                                if (this.OnScanFolderProgress != null)
                                {
                                    this.OnScanFolderProgress(this.currentSize, subDirectory);
                                }
                                if (this.cancelFlag)
                                {
                                    return 0;
                                }
                            }
                        }
                        else
                        {
                            if (this.cancelFlag)
                            {
                                return 0;
                            }
                            this.counter++;
                            files++;
                            int subFileId = this.counter;
                            // Joins the halves without sign extension; for example, high 1 and low
                            // 5 give 4294967301 bytes.
                            long subFileSize = (((long)((ulong)fileInfo.nFileSizeHigh) << 32) | ((long)((ulong)fileInfo.nFileSizeLow)));
                            folderSize += subFileSize;
                            // currentSize spans the whole scan, while folderSize covers only this
                            // directory.
                            this.currentSize += subFileSize;
                            string subFilePath = directory + ((directory.EndsWith(@"\") ? "" : @"\")) + fileInfo.cFileName;
                            this.fileLevel = batchSqlLineCount - level + 1;
                            tableItem.Id = subFileId;
                            tableItem.Path = subFilePath;
                            tableItem.Name = fileInfo.cFileName;
                            tableItem.Size = subFileSize;
                            tableItem.ParentId = parentId;
                            // Keeps the leading dot in lower case: "Report.PDF" gives ".pdf", and
                            // a name with no extension gives "". GetTempSize matches this form
                            // with ".tmp".
                            tableItem.Type = Path.GetExtension(fileInfo.cFileName).ToLower();
                            tableItem.Level = this.fileLevel;
                            // A FILETIME counts 100-nanosecond intervals since 1601 UTC.
                            // FromFileTime converts it to local time, and ToString formats it in
                            // the current culture.
                            DateTime ctime = DateTime.FromFileTime(((long)fileInfo.ftCreationTime.dwHighDateTime << 32) | fileInfo.ftCreationTime.dwLowDateTime);
                            tableItem.CreateTime = ctime.ToString();
                            ctime = DateTime.FromFileTime(((long)fileInfo.ftLastWriteTime.dwHighDateTime << 32) | fileInfo.ftLastWriteTime.dwLowDateTime);
                            tableItem.ModifyTime = ctime.ToString();
                            InsertFileInfo(tableItem);
                        }
                    }
                }
                while (FindNextFile(hFind, out fileInfo) == true); // loop
            }
            catch
            {
                // Any exception while listing counts one denied item; the bytes totalled before it
                // are still returned once the handle is closed.
                this.summary.QuantityOfDenied += 1;
            }
            finally
            {
                // Also closes the search when a cancel or an exception leaves the loop early.
                if (hFind != invalidHandle)
                {
                    FindClose(hFind);
                }
            }
            return folderSize;
        }

        /// <summary>
        /// Only sets flags; the walkers and the duplicate search stop at their next check. A cancel
        /// during a walk makes the start method roll back instead of committing.
        /// </summary>
        public void CancelScan()
        {
            this.cancelFlag = true;
            if (this.duplicateFiles != null)
            {
                this.duplicateFiles.cancelFlag = true;
                if (this.duplicateFiles.hashCodeCompare != null)
                {
                    this.duplicateFiles.hashCodeCompare.cancelFlag = true;
                }
            }
        }

        /// <summary>
        /// Runs one insert immediately. cmd must carry ten parameters in the order PrepareInsertCmd
        /// adds them, and the value 1 marks the row as a file.
        /// </summary>
        private void InsertFileInfo(TableInfom tableItem, SQLiteCommand cmd)
        {
            cmd.Parameters[0].Value = tableItem.Id;
            cmd.Parameters[1].Value = tableItem.Name;
            cmd.Parameters[2].Value = tableItem.Path;
            cmd.Parameters[3].Value = tableItem.Size;
            cmd.Parameters[4].Value = tableItem.ParentId;
            cmd.Parameters[5].Value = tableItem.Level;
            cmd.Parameters[6].Value = 1;
            cmd.Parameters[7].Value = tableItem.Type;
            cmd.Parameters[8].Value = tableItem.ModifyTime;
            cmd.Parameters[9].Value = tableItem.CreateTime;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Doubles each double quote so a value fits inside a double-quoted SQL literal: a"b
        /// becomes a""b. Null stays null, which AppendFormat writes as nothing.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Appends a positional insert with a value for every column of folder, with 1 marking a
        /// file and a trailing -1. The text reaches the database only when the builder passes 100
        /// characters, or when the start method flushes the rest.
        /// </summary>
        public void InsertFileInfo(TableInfom tableItem)
        {
            sql = "insert into folder values(";
            strBuilder.Append(sql);
            strBuilder.AppendFormat("{0},\"{1}\",\"{2}\",{3},{4},{5},1,\"{6}\",'', '', '', \"{7}\",\"{8}\",'','', -1);", tableItem.Id, EscapeSqlText(tableItem.Path), EscapeSqlText(tableItem.Name), tableItem.Size, tableItem.ParentId, tableItem.Level, EscapeSqlText(tableItem.Type), tableItem.ModifyTime, tableItem.CreateTime);
            // Compares characters, not statements, so any insert longer than 100 characters is
            // sent at once; a 130-character statement, for example, is flushed right after it is
            // appended.
            if (strBuilder.Length > batchSqlLineCount)
            {
                DBAccess.ExecuteSql(strBuilder.ToString());
                strBuilder = new StringBuilder();
            }
        }

        /// <summary>
        /// Same as InsertFileInfo, but with 0 marking a folder and empty values for type and times.
        /// </summary>
        public void InsertFolderInfo(TableInfom tableItem)
        {
            sql = "insert into folder values(";
            strBuilder.Append(sql);
            strBuilder.AppendFormat("{0},\"{1}\",\"{2}\",{3},{4},{5}, 0, '','', '', '', '','','','', -1);", tableItem.Id, EscapeSqlText(tableItem.Path), EscapeSqlText(tableItem.Name), tableItem.Size, tableItem.ParentId, tableItem.Level);
            
                if (strBuilder.Length > batchSqlLineCount)
                {

                    DBAccess.ExecuteSql(strBuilder.ToString());
                    strBuilder = new StringBuilder();
                }
            
        }

        public void ClearFolderInfo()
        {
        }

        /// <summary>
        /// Scans the path inside one transaction, flushes the queued inserts and commits. A cancel
        /// rolls back and returns before duplicate grouping. An exception is logged and rolled
        /// back, but the method still goes on to duplicate grouping when cancelFlag is unset.
        /// </summary>
        public void StartScan(string path)
        {

            strBuilder.Capacity = 1024;
            DateTime time = DateTime.Now;

            if (!this.cancelFlag)
            {
                DBAccess.BeginTransaction();
                try
                {

                    this.scanFolderCount = 0;
                    ScanFolder(path);


                    // Sends the statements still below the flush threshold; without this step the
                    // last rows would be missing at commit.
                    DBAccess.ExecuteSql(strBuilder.ToString());


                if (this.cancelFlag)
                {
                    DBAccess.RollBackTransaction();
                        return;
                }
                    TimeSpan span = (DateTime.Now - time);
                    // Add Log
                    LogWriter.Instance.WriteToLog("before commit ,scan takes {0}", span);
                    DBAccess.CommitTransaction();
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog("StartScan exception {0} {1}", ex.Message, ex.StackTrace);
                    DBAccess.RollBackTransaction();
                }
            }
            TimeSpan s3 = DateTime.Now - time;
            // Add Log
            LogWriter.Instance.WriteToLog("scan takes {0}", s3);

            if (Integrate.IsPro == true)
            {
                if (this.OnScanFolderProgress != null)
                {
                    // Reports 1% past the scanned total, together with the localized
                    // duplicate-scan text; 1,000,000 bytes scanned is reported as 1,010,000.
                    this.OnScanFolderProgress(this.currentSize + this.currentSize / 100, Localize.GetStr("ScanningDF"));
                }
            }

            DateTime start2 = DateTime.Now;
            if (this.cancelFlag)
            {
                return;
            }
            // Stored in the field so CancelScan can stop it; its progress is relayed through
            // ScanDuplicateFiles.
            this.duplicateFiles = new SameFiles();
            this.duplicateFiles.OnScanDuplicateFiles += new SameFiles.ScanDuplicateFilesEvent(this.ScanDuplicateFiles);
            this.duplicateFiles.CaculateAddSetGroupId();
            TimeSpan span3 = DateTime.Now - start2;
            // scan duplicate files
            // Add Log
            LogWriter.Instance.WriteToLog("scan duplicate files takes {0}", span3);
        }

        /// <summary>Perform Ntfs Scan</summary>
        /// <returns>True when success, false when fail</returns>
        private bool DoScanNTFS()
        {
            // Reads only when both the volume and its MFT info are loaded and the cursor is before
            // the last record. The cursor is rewound to record 0 before this scanner is passed to
            // Ntfs.MftRead.
            bool success = false;

            if ((this.ntfs != null) && (this.mft != null))
            {
                if (this.ntfs.GetMftCursorPosition() < this.mft.NumberOfRecord)
                {
                    uint readmftStatus = this.ntfs.SetMftCursorPosition(0);
                    // Status codes other than those listed leave success false and show no
                    // message.
                    switch (readmftStatus)
                    {
                        case Ntfs.ERROR_SUCCESS:
                            success = this.ntfs.MftRead(this); // Updated success's value!
                            break;
                        case Ntfs.ERROR_MFT_IS_NULL:
                        case Ntfs.ERROR_MFT_NOT_INIT:
                            MessageBox.Show("The MFT information object is null or not initialized !. " + "Call the method 'RetrievesMftInfos()' before read the MFT zone.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            break;
                        case Ntfs.ERROR_MFT_CURSOR_READING_OUT_OF_RANGE:
                            MessageBox.Show("The reading cursor in the MFT zone is over the last mft index record !.\r\n" + "Or we reach the end of the MFT zone.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            break;
                        case Ntfs.ERROR_MFT_EOF:
                            MessageBox.Show("The end of MFT is reached !.", "Message", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            break;
                    }
                }
            }
            return success;
        }

        /// <summary>Start Ntfs Scan on given path</summary>
        /// <returns>True when success, false when fail</returns>
        public bool StartScanNTFSDrive(string path)
        {
            // Returns false when the volume cannot be opened, its MFT info cannot be read, the
            // read fails or an exception occurs. A cancel returns true without duplicate grouping.
            // Every path that opened the volume closes it.
            bool success = true;

            IntPtr invalidHandle = new IntPtr(-1);
            this.disk = new Disk();
            // Keeps only the drive letter and colon: "D:\Data" becomes "D:".
            IntPtr handle = this.disk.Open(path.Remove(2));
            if ((handle != IntPtr.Zero) && (handle != invalidHandle))
            {
                this.ntfs = new Ntfs(path.Remove(2), handle);
            }
            else
            {
                return false;
            }

            // Check NTFS policies
            if (this.ntfs != null)
            {
                this.mft = this.ntfs.RetrievesMftInfos();
                if (this.mft == null)
                {
                    this.disk.Close();
                    return false;
                }
                // Adds the handlers subscribed to this scanner at this moment. A delegate value is
                // copied here, so handlers added to this scanner later are not passed to the Ntfs
                // object.
                this.ntfs.OnScanFolderProgress += OnScanFolderProgress;
                this.ntfs.OnPostScanFile += OnPostScanFile;
            }

            strBuilder.Capacity = 1024;
            DateTime startTime = DateTime.Now;

            if (!this.cancelFlag)
            {
                DBAccess.BeginTransaction();
                try
                {
                    this.scanFolderCount = 0;
                    success = DoScanNTFS();
                    if (success == false)
                    {
                        LogWriter.Instance.WriteToLog("DoscanNTFS return false");
                        this.disk.Close();
                        this.DBAccess.RollBackTransaction();
                        return success;
                    }

                    // Flushes the queued inserts before the cancel check and the commit.
                    DBAccess.ExecuteSql(strBuilder.ToString());

                    if (this.cancelFlag)
            {
                        this.DBAccess.RollBackTransaction();
                        LogWriter.Instance.WriteToLog("Dbaccess rollback trans");
                        this.disk.Close();
                        // A cancel counts as success for the caller.
                        return true;
            }
                    this.DBAccess.CommitTransaction();
                    LogWriter.Instance.WriteToLog("Dbaccess commit trans");
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog("StartScanNTFSDrive Exception:{0} {1}", ex.Message, ex.StackTrace);
                    this.DBAccess.RollBackTransaction();
                    this.disk.Close();
                    return false;
                }
            }
            TimeSpan span = (DateTime.Now - startTime);
            LogWriter.Instance.WriteToLog("scan takes {0}", span);
            this.disk.Close();

            if (Integrate.IsPro == true)
            {
                if (this.OnScanFolderProgress != null)
                {
                    this.OnScanFolderProgress(this.currentSize + this.currentSize / 100, Localize.GetStr("ScanningDF"));
                }
            }

            if (this.cancelFlag == true)
            {
                return true;
            }
            this.duplicateFiles = new SameFiles();
            this.duplicateFiles.OnScanDuplicateFiles += new SameFiles.ScanDuplicateFilesEvent(this.ScanDuplicateFiles);
            this.duplicateFiles.CaculateAddSetGroupId();
            return success;
        }

        /// <summary>
        /// Relays progress from SameFiles to this scanner's OnScanDuplicateFiles subscribers; with
        /// no subscribers the report is dropped.
        /// </summary>
        private void ScanDuplicateFiles(float scanFileNum, string fileName)
        {
            if (this.OnScanDuplicateFiles != null)
            {
                this.OnScanDuplicateFiles(scanFileNum, fileName);
            }
        }

        /// <summary>
        /// Walks the tree under pathName, then inserts the root row last, because its size is known
        /// only after recursion. The root gets Id 1, ParentId 0 and Level 0, which makes it the row
        /// GetFolderSize reads by parentId = 0.
        /// </summary>
        private long ScanFolder(string pathName)
        {
            int files;
            int folders;
            long subFolderSize = RecurseDirectory(pathName, 1, batchSqlLineCount, out files, out folders);
            this.level = 0;
            // For a drive root GetFileName returns "", so "C:\" is named "C:\"; "D:\Data" is named
            // "Data".
            string rootPath = Path.GetFileName(pathName);
            if (rootPath == "")
            {
                rootPath = pathName;
            }
            TableInfom tableItem = new TableInfom();
            tableItem.Id = 1;
            tableItem.Path = pathName;
            tableItem.Name = rootPath;
            tableItem.Size = subFolderSize;
            tableItem.ParentId = 0;
            tableItem.Level = 0;
            InsertFolderInfo(tableItem);
            return subFolderSize;
        }

        /// <summary>
        /// Walks with DirectoryInfo. File rows go in through the parameterised command, and each
        /// folder's row is inserted after its children, carrying their summed size. Ids come from
        /// scanFolderCount: with the count at 0, a folder gets 1, its two files 2 and 3, and its
        /// first subfolder 4. A failure at the top (parentID 0) sets cancelFlag, which stops the
        /// whole scan.
        /// </summary>
        private long ScanFolder(string pathName, int parentID)
        {
            DirectoryInfo[] diaArr;
            long folderSize = 0;
            int folderId = 0;

            if (this.cancelFlag)
            {
                return 0;
            }
            DirectoryInfo di = new DirectoryInfo(pathName);

            if (this.cancelFlag)
            {
                return 0;
            }
            try
            {
                diaArr = di.GetDirectories();
            }
            catch
            {
                if (parentID == 0)
                {
                    this.cancelFlag = true;
                }
                this.inAccessibleCount++;
                this.summary.QuantityOfDenied++;
                return 0;
            }
            if (this.cancelFlag)
            {
                return 0;
            }
            this.scanFolderCount += 1;
            folderId = this.scanFolderCount;
            FileInfo[] fiArr = di.GetFiles();
            int fileToBeInsertedCount = this.scanFolderCount + 1;
            foreach (FileInfo fi in fiArr)
            {
                TableInfom tableItem = new TableInfom();
                if (this.cancelFlag)
                {
                    return 0;
                }
                try
                {
                    folderSize += fi.Length;
                }
                catch
                {
                    if (parentID == 0)
                    {
                        this.cancelFlag = true;
                    }
                    this.inAccessibleCount++;
                    // A file whose length cannot be read ends this folder's walk, and the folder
                    // reports 1 as its size.
                    return 1;
                }
                this.currentSize += fi.Length;
                // Only files over 100,000,000 bytes raise a progress report.
                if ((this.OnScanFolderProgress != null) && (fi.Length > 100000000))
                {
                    this.OnScanFolderProgress(this.currentSize, fi.FullName);
                }
                tableItem.Id = fileToBeInsertedCount;
                tableItem.Path = fi.FullName;
                tableItem.Name = fi.Name;
                tableItem.Size = fi.Length;
                tableItem.ParentId = folderId;
                // Files sit one level below their folder, whose depth is tracked in level.
                tableItem.Level = this.level + 1;
                tableItem.Type = fi.Extension.ToLower();
                tableItem.ModifyTime = fi.LastWriteTime.ToString();
                tableItem.CreateTime = fi.CreationTime.ToString();
                InsertFileInfo(tableItem, insertCmd);
                fileToBeInsertedCount++;
                this.scanFolderCount += 1;
            }
            foreach (DirectoryInfo subDi in diaArr)
            {
                this.level++;
                if (this.cancelFlag)
                {
                    return 0;
                }
                long subFolderSize = ScanFolder(subDi.FullName, folderId);
                this.level--;
                folderSize += subFolderSize;
            }
            TableInfom t = new TableInfom();
            t.Id = folderId;
            t.Path = di.FullName;
            t.Name = di.Name;
            t.Size = folderSize;
            t.ParentId = parentID;
            t.Level = this.level;
            InsertFolderInfo(t);
            return folderSize;
        }

    }
}
