/*
 * Holds the figures shown for one scan and fills most of them by querying the folder table through
 * the shared FENSAVEXNode database. SetSummaryInfo reads the table as it stands when called. It
 * leaves ScanPath, ScanTime and QuantityOfDenied untouched; the scanner counts the last one
 * itself. An empty query result becomes 0, or "Nofile" for the largest type.
 */
using FENSAVEX.Core.Db;
using System;

namespace FENSAVEX.Core
{
    public class SummaryInfo
    {
        /// <summary>
        /// The -1 defaults never show, because the constructor resets every value to 0 or "".
        /// </summary>
        private string scanPath = "";
        private string scanTime = "";
        private int quantityOfFiles = -1;
        private long folderSize = -1;
        private int quantityOfDenied = -1;
        private int quantityOfDuplicates = -1;
        private long totalSize = -1;
        private string maxType = "";
        private long maxSize = -1;
        private long tempSize = -1;

        #region get set 方法
        public string ScanPath
        {
            get { return this.scanPath; }
            set { this.scanPath = value; }
        }

        public string ScanTime
        {
            get { return this.scanTime; }
            set { this.scanTime = value; }
        }

        public int QuantityOfFiles
        {
            get { return this.quantityOfFiles; }
            set { this.quantityOfFiles = value; }
        }

        public long FolderSize
        {
            get { return this.folderSize; }
            set { this.folderSize = value; }
        }

        public int QuantityOfDenied
        {
            get { return this.quantityOfDenied; }
            set { this.quantityOfDenied = value; }
        }

        public int QuantityOfDuplicates
        {
            get { return this.quantityOfDuplicates; }
            set { this.quantityOfDuplicates = value; }
        }

        public long TotalSize
        {
            get { return totalSize; }
            set { this.totalSize = value; }
        }

        public string MaxType
        {
            get { return this.maxType; }
            set { this.maxType = value; }
        }

        public long MaxSize
        {
            get { return this.maxSize; }
            set { this.maxSize = value; }
        }

        public long TempSize
        {
            get { return this.tempSize; }
            set { this.tempSize = value; }
        }

        #endregion

        public SummaryInfo()
        {
            ResetSummaryInfo();
        }

        public void ResetSummaryInfo()
        {
            this.ScanPath = "";

            this.ScanTime = "";

            this.QuantityOfFiles = 0;

            this.FolderSize = 0;

            this.QuantityOfDenied = 0;

            this.QuantityOfDuplicates = 0;

            this.TotalSize = 0;

            this.MaxType = "";

            this.MaxSize = 0;


            this.TempSize = 0;
        }

        public void SetSummaryInfo()
        {
            quantityOfFiles = GetQuantityOfFiles();
            folderSize = GetFolderSize();
            quantityOfDuplicates = GetQuantityOfDuplicates();
            totalSize = GetTotalSize();
            maxType = GetMaxType();
            maxSize = GetMaxSize();
            tempSize = GetTempSize(".tmp");
        }

        /// <summary>
        /// Counts rows with isFile = 1 across the whole table, whichever scan wrote them.
        /// </summary>
        private int GetQuantityOfFiles()
        {
            DatabaseAccess dba = FENSAVEXNode.DBAccess;
            string sql = "SELECT count(*) FROM folder WHERE isFile = 1";
            object result = dba.GetScalar(sql);
            if (result == null)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        /// <summary>
        /// Reads the root row, the one ScanFolder inserts with parentId 0. The value is converted
        /// through double and then truncated to long.
        /// </summary>
        private long GetFolderSize()
        {
            DatabaseAccess dba = FENSAVEXNode.DBAccess;
            string sql = "SELECT folderSize FROM folder WHERE parentId = 0";
            object result = dba.GetScalar(sql);
            if (result == null)
            {
                return 0;
            }

            return (long)Convert.ToDouble(result);
        }

        /// <summary>
        /// Counts rows of either kind, files or folders, whose groupId is not -1.
        /// </summary>
        private int GetQuantityOfDuplicates()
        {
            DatabaseAccess dba = FENSAVEXNode.DBAccess;
            string sql = "SELECT count(*) FROM folder WHERE groupId <> -1";
            object result = dba.GetScalar(sql);
            if (result == null)
            {
                return 0;
            }
            return Convert.ToInt32(result);
        }

        private long GetTotalSize()
        {
            DatabaseAccess dba = FENSAVEXNode.DBAccess;
            string sql = "SELECT sum(folderSize) FROM folder WHERE  groupId <> -1";
            System.Data.SQLite.SQLiteDataReader dr = dba.GetData(sql);
            // SUM over no matching rows still returns one NULL row, so the IsDBNull test is what
            // yields 0 here.
            if (!dr.Read() || dr.IsDBNull(0))
            {
                dr.Dispose();
                return 0;
            }
            long size = (long)Convert.ToDouble(dr[0]);
            dr.Dispose();
            return size;
        }

        /// <summary>
        /// Groups files by extension and takes the group with the most total bytes. The dot is
        /// trimmed, so ".mp4" gives "mp4", and files without an extension give "".
        /// </summary>
        private string GetMaxType()
        {
            DatabaseAccess dba = FENSAVEXNode.DBAccess;
            string sql = "SELECT fileExtension FROM folder WHERE isFile = 1 GROUP BY fileExtension ORDER BY sum(folderSize) DESC";
            System.Data.SQLite.SQLiteDataReader dr = dba.GetData(sql);
            if (!dr.Read() || dr.IsDBNull(0))
            {
                dr.Dispose();
                return "Nofile";
            }
            string maxType = dr["fileExtension"].ToString().TrimStart(new Char[] { '.' });
            dr.Dispose();
            return maxType;
        }

        private long GetMaxSize()
        {
            DatabaseAccess dba = FENSAVEXNode.DBAccess;
            // Uses the same grouping as GetMaxType and returns the largest group's byte total. The
            // column is read by its expression text "sum(folderSize)", which SQLite uses as the
            // column name.
            string sql = "SELECT sum(folderSize) FROM folder WHERE isFile = 1 GROUP BY fileExtension ORDER BY sum(folderSize) DESC";
            System.Data.SQLite.SQLiteDataReader dr = dba.GetData(sql);
            if (!dr.Read() || dr.IsDBNull(0))
            {
                dr.Dispose();
                return 0;
            }
            long maxSize = (long)Convert.ToDouble(dr["sum(folderSize)"]);
            dr.Dispose();
            return maxSize;
        }

        private long GetTempSize(string type)
        {
            DatabaseAccess dba = FENSAVEXNode.DBAccess;
            // Single quotes are doubled for the SQL literal, and null becomes "". ".tmp" matches
            // only because stored extensions keep their dot, as RecurseDirectory writes them.
            string sql = "SELECT sum(folderSize) FROM folder WHERE fileExtension = '" + (type ?? "").Replace("'", "''") + "' AND isFile = 1";
            System.Data.SQLite.SQLiteDataReader dr = dba.GetData(sql);
            if (!dr.Read() || dr.IsDBNull(0))
            {
                dr.Dispose();
                return 0;
            }
            long size = (long)Convert.ToDouble(dr["sum(folderSize)"]);
            dr.Dispose();
            return size;
        }
    }
}
