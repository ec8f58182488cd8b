/*
 * Finds duplicate files among rows already collected in the SQLite "folder" table and marks each
 * duplicate set with a shared groupId. Exclusion folders, excluded extensions and a minimum size
 * are read from the configuration file when the object is built. CaculateAddSetGroupId picks a
 * mode: either rows that share name, modify time and size are grouped directly, or a three-stage
 * pipeline runs. That pipeline narrows same-size files to matching preCode values, then to
 * matching full hashCode values, and numbers the groups. GetDuplicateFiles and
 * GetDuplicateByGroupId read the grouped rows back. The public cancelFlag is polled between steps,
 * and loops that write inside a transaction roll it back when the flag is set.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Text;

namespace FENSAVEX.Core
{
    /// <summary>
    /// Scan for duplicate files.
    /// </summary>
    
    public class SameFiles
    {

        /// <summary>
        /// Directory of scanning duplicate files.
        /// </summary>
        public string folder;

        public List<string> extensions;

        /// <summary>
        /// '|'-separated folder prefixes; SetPath turns each into a NOT LIKE filter. Like the next
        /// two settings, it is read once per instance.
        /// </summary>
        private string excludeFolder = new IniFile(DatabaseAccess.GetAppDataPath() + "\\configurationFile.ini").ReadString("duplicates", "excludeFolder", "");

        /// <summary>
        /// ','-separated extensions matched exactly, so ".dll, .bat" leaves " .bat" with a leading
        /// space that matches nothing; the default yields three exclusions.
        /// </summary>
        private string excludeType = new IniFile(DatabaseAccess.GetAppDataPath() + "\\configurationFile.ini").ReadString("duplicates", "excludeType", ".dll,.bat,.temp");

        /// <summary>
        /// Minimum file size in KB; the queries compare folderSize with size * 1024, so the default
        /// 1 gives "&gt;= 1024". The cast truncates, so 1.5 becomes 1.
        /// </summary>
        private long size = (long)new IniFile(DatabaseAccess.GetAppDataPath() + "\\configurationFile.ini").ReadDouble("duplicates", "size", 1);

        /// <summary>
        /// Captured from the shared static at construction; every query and transaction in this
        /// class goes through it.
        /// </summary>
        private DatabaseAccess databaseAccess = FENSAVEXNode.DBAccess;

        /// <summary>
        /// scanFileNum runs 0–10 while preCodes are computed and 10–20 while hashCodes are
        /// computed; fileName is the localized label followed by the file path.
        /// </summary>
        public delegate void ScanDuplicateFilesEvent(float scanFileNum, string fileName);

        public event ScanDuplicateFilesEvent OnScanDuplicateFiles;

        /// <summary>
        /// Polled throughout the scan; setting it makes the current method dispose its reader, roll
        /// back any open transaction and return.
        /// </summary>
        public bool cancelFlag = false;

        /// <summary>
        /// Created anew by each hash-mode scan before preCodes are computed.
        /// </summary>
        public HashCodeCompare hashCodeCompare;

        /// <summary>
        /// Row count from the most recent count query, used as the progress divisor; each count
        /// query mirrors its data query, so it equals the number of rows the loop reads.
        /// </summary>
        private long totalNumber;

        public int HasDuplicate()
        {
            return 0;
        }

        /// <summary>
        /// Finds the duplicate files among the collected files and sets their group ids in the database.
        /// </summary>
        public void CaculateAddSetGroupId()
        {
            IniFile ini = new IniFile(DatabaseAccess.GetAppDataPath() + "\\configurationFile.ini");
            
            if(this.cancelFlag)
            {

                return;
            }
            // A value of 1 selects the hash pipeline; 0 and any other value group by name, modify
            // time and size.
            int typeOfScan = ini.ReadInt("duplicates", "typeOfScan", 0);
            switch (typeOfScan)
            {
                
                case 0:
                    if (this.cancelFlag)
                    {

                        return;
                    }
                    this.FindDuplicateFilesWithNohash();
                    if (this.cancelFlag)
                    {
                        
                        return;
                    }
                    break;
                case 1:
                    if (this.cancelFlag)
                    {
                        
                        return;
                    }
                    this.FindDuplicateFilesWithHash();
                    if (this.cancelFlag)
                    {
                       
                        return;
                    }
                    break;
                default:
                    if (this.cancelFlag)
                    {
                      
                        return;
                    }
                    this.FindDuplicateFilesWithNohash();
                    if (this.cancelFlag)
                    {
                       
                        return;
                    }
                   
                    break;
            }
           
        }

        /// <summary>
        /// Get the file informations from the database.
        /// </summary>
        /// <returns>The duplicate file informations.</returns>
        public FileInfomLst GetDuplicateFiles()
        {
            SQLiteDataReader dataStore = this.GetDuplicatesFromDataBase();

            // Returns null rather than an empty list when no grouped rows match.
            if (!dataStore.HasRows)
            {
                dataStore.Dispose();
                return null;
            }

            return this.GetfileInfomLst(dataStore);
        }

        private SQLiteDataReader GetDuplicatesFromDataBase()
        {
            StringBuilder includeType = new StringBuilder();
            StringBuilder folderPath = new StringBuilder();
            this.AddIncludeExtension(includeType);
            this.AddIncludePath(folderPath);

            // The subquery collects groupIds (excluding -1) that have a row under the chosen
            // folder with an allowed extension. The outer query then returns every row of those
            // groups that has an allowed extension, wherever it lives, so a set with one member
            // inside the folder comes back complete. Larger files come first, and members of a
            // group stay adjacent.
            string sqlComm = "SELECT * FROM folder WHERE groupId IN (SELECT groupId FROM folder WHERE groupId <> -1 " + folderPath + includeType + " ) " + includeType + " ORDER BY folderSize DESC, groupId ASC, folderName ASC, modifyTime ASC";
            return this.databaseAccess.GetData(sqlComm);
        }

        private void AddIncludePath(StringBuilder folderPath)
        {
            if (this.folder != null)
            {
                // Prefix match: "%" lets any path that starts with the folder match, and embedded
                // double quotes are doubled by EscapeText.
                folderPath.Append("AND path LIKE \"" + EscapeText(this.folder) + "%\" ");
            }
        }

        /// <summary>
        /// Mutates the caller's extensions list: List.Remove drops only the first empty, "." or
        /// placeholder entry. When the duplicates filter is active no extension clause is added.
        /// Example: [".txt", ".jpg"] gives ` AND (fileExtension = ".txt" OR fileExtension = ".jpg"
        /// )`.
        /// </summary>
        private void AddIncludeExtension(StringBuilder Types)
        {
            this.extensions.Remove("");
            this.extensions.Remove(".");
            this.extensions.Remove(Localize.GetStr("Filter_SelectFilter"));

            if (FENSAVEXNode.currentFilter.filterName == Localize.GetStr("Filter_Duplicates"))
            {
                return;
            }
            if (this.extensions.Count > 0)
            { 
                Types.Append(" AND (");
                foreach (string extension in extensions)
                {
                    { 
                        Types.Append("fileExtension = \"" + EscapeText(extension) + "\" OR ");
                    }
                }
                // Cuts the trailing "OR " left after the last extension, keeping the space before
                // the closing parenthesis.
                Types.Remove(Types.Length - 3, 3);
                Types.Append(")");
            }
        }

        /// <summary>
        /// Doubles every double quote so a value can sit inside a double-quoted SQL literal; null
        /// is returned unchanged.
        /// </summary>
        private static string EscapeText(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\"", "\"\"");
        }

        private FileInfomLst GetfileInfomLst(SQLiteDataReader dataReader)
        {
            FileInfomLst filesInfom = new FileInfomLst();
            while (dataReader.Read())
            {
                FileInfom fileInfom = new FileInfom();

                fileInfom.Filename = dataReader["folderName"].ToString();
                fileInfom.Path = dataReader["path"].ToString();
                // Size passes through double so a value stored as "2048.0" still converts,
                // becoming 2048.
                fileInfom.Size = (long)(Convert.ToDouble(dataReader["folderSize"].ToString()));
                fileInfom.Modified = dataReader["modifyTime"].ToString();
                fileInfom.Created = dataReader["createTime"].ToString();
                fileInfom.GroupId = Convert.ToInt32(dataReader["groupId"]);
                fileInfom.ParentId = Convert.ToInt32(dataReader["parentId"]);

                filesInfom.Add(fileInfom);
            }

            // The reader is disposed here, so callers must not read from it again.
            dataReader.Dispose();

            return filesInfom;
        }

        private void FindDuplicateFilesWithNohash()
        {
            // The reader is null when the scan is cancelled during query building, which the
            // cancel check below handles before HasRows is touched.
            SQLiteDataReader dataReader = this.GetDataFromDataBaseWithNohash();
            if (this.cancelFlag)
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                return;
            }

            if (!dataReader.HasRows)
            {
                dataReader.Dispose();
                return;
            }

            this.UpdateDataBaseWithNohash(dataReader);
            if(dataReader != null)
            { 
                dataReader.Dispose();
            }
  
            if (this.cancelFlag)
            {
               
                return;
            }
            
        }

        private SQLiteDataReader GetDataFromDataBaseWithNohash()
        {
            StringBuilder extension = new StringBuilder();
            StringBuilder path = new StringBuilder();
            if (this.cancelFlag)
            {
                
                return null;
            }
            path.Append(this.SetPath(this.excludeFolder));
            if (this.cancelFlag)
            {
               
                return null;
            }
            extension.Append(this.SetExtension(this.excludeType));
            if (this.cancelFlag)
            {
               
                return null;
            }

            StringBuilder sqlComm = new StringBuilder();
            if (this.cancelFlag)
            {
                
                return null;
            }
            // The key is name, modify time and size joined as one string. The subquery keeps keys
            // shared by more than one non-excluded file of at least the minimum size, and the
            // outer query re-applies only the folder exclusions. Ordering by the key first puts
            // equal keys next to each other, which the group-numbering loop depends on.
            sqlComm.Append("SELECT folderId,path,folderName,folderSize,modifyTime,groupId,(folderName || modifyTime || folderSize) " +
            "FROM folder WHERE (folderName || modifyTime || folderSize) " +
            "IN (SELECT (folderName || modifyTime || folderSize) " +
            "FROM folder WHERE isFile = 1 " +
            extension.ToString() +
            path +
            "AND folderSize >= " + (this.size * 1024).ToString() + "  " +
            "GROUP BY (folderName || modifyTime || folderSize) " +
            "HAVING count((folderName || modifyTime || folderSize))>1) " +
            path +
            "ORDER BY (folderName || modifyTime || folderSize) ASC, folderSize DESC, folderName ASC, modifyTime ASC");
            if (this.cancelFlag)
            {
               
                return null;
            }

            return this.databaseAccess.GetData(sqlComm.ToString());
        }

        private void UpdateDataBaseWithNohash(SQLiteDataReader dataReader)
        {
            if (this.cancelFlag)
            {
                dataReader.Dispose();
                return;
            }
            this.UpdateDataBaseWithSameNameSizeModifyTime(dataReader);
            if (this.cancelFlag)
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                
                return;
            }
        }
  
        private void UpdateDataBaseWithSameNameSizeModifyTime(SQLiteDataReader dataReader)
        {
            // The first row starts group 0.
            string name = null;
            int groupId = -1;
            // All group updates go in one transaction, so a cancel rolls back the whole batch
            // instead of leaving a partial grouping. Rows not returned by the query keep whatever
            // groupId they already had.
            this.databaseAccess.BeginTransaction();
            while (dataReader.Read())
            {
                if (this.cancelFlag)
                {
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                // Rows arrive sorted by the key, so each change of key starts the next group: keys
                // A, A, B, B, B get groupIds 0, 0, 1, 1, 1.
                if (dataReader["(folderName || modifyTime || folderSize)"].ToString() != name)
                {
                    name = dataReader["(folderName || modifyTime || folderSize)"].ToString();
                    groupId++;
                }
                if (this.cancelFlag)
                {
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                StringBuilder sqlComm = new StringBuilder("UPDATE folder SET ");
                sqlComm.AppendFormat("groupId = {0} WHERE folderId= {1}", groupId, dataReader["folderId"].ToString());
                if (this.cancelFlag)
                {
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                this.databaseAccess.ExecuteSql(sqlComm.ToString());
            }
            this.databaseAccess.CommitTransaction();
        }

        private void FindDuplicateFilesWithHash()
        {
            // The stages run in order because each query reads the column the previous stage
            // wrote. preCodes are computed only for files sharing a size, full hashes only for
            // files sharing a preCode, and grouping uses the full hash.
            this.hashCodeCompare = new HashCodeCompare();
            if (this.cancelFlag)
            {
               
                return;
            }

            this.CalculatePreCode();
            if (this.cancelFlag)
            {
              
                return;
            }
            
            this.CalculateHashCode();
            if (this.cancelFlag)
            {
               
                return;
            }

            this.FindSameHashCode();
        }

        private void CalculatePreCode()
        {
            if (this.cancelFlag)
            {
                
                return;
            }
            SQLiteDataReader dataReader = this.GetSameSizeFilesFromDataBase();
            if (this.cancelFlag)
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                return;
            }

            // No file sizes repeat, so no preCodes are computed and later stages find nothing new.
            if (!dataReader.HasRows)
            {
                dataReader.Dispose();
                return;
            }

            this.UpdateDataBaseWithPrecode(dataReader);
            if (dataReader != null)
            {
                dataReader.Dispose();
            }

            if (this.cancelFlag)
            {
               
                return;
            }
        }

        private SQLiteDataReader GetSameSizeFilesFromDataBase()
        {
            StringBuilder extension = new StringBuilder();
            StringBuilder path = new StringBuilder();
            if (this.cancelFlag) 
            {

                return null;
            }
            path.Append(this.SetPath(this.excludeFolder));
            extension.Append(this.SetExtension(this.excludeType));

            StringBuilder sqlComm = new StringBuilder();

            StringBuilder sqlCount = new StringBuilder();
            if (this.cancelFlag)
            {
                
                return null;
            }
            // The subquery keeps sizes shared by more than one non-excluded file above the minimum
            // size. The outer query re-applies both exclusions, so only files that pass the
            // filters get a preCode.
            sqlComm.Append("SELECT * FROM folder WHERE folderSize " +
            "IN (SELECT folderSize FROM folder WHERE isFile = 1 " +
            extension.ToString() +
            path +
            "AND folderSize >= " + (this.size * 1024).ToString() + "  " +
            "GROUP BY folderSize " +
            "HAVING count(*)>1) " +
            path +
            extension.ToString() +
            "ORDER BY folderSize DESC, folderName ASC");
            if (this.cancelFlag)
            {
                
                return null;
            }
            // Same filters as the data query, so the count matches the rows read and the progress
            // reaches 10 at the last row.
            sqlCount.Append("SELECT count(*) FROM folder WHERE folderSize " +
            "IN (SELECT folderSize FROM folder WHERE isFile = 1 " +
            extension.ToString() +
            path +
            "AND folderSize >= " + (this.size * 1024).ToString() + "  " +
            "GROUP BY folderSize " +
            "HAVING count(*)>1) " +
            path +
            extension.ToString() +
            "ORDER BY folderSize DESC, folderName ASC");
            if (this.cancelFlag)
            {
                
                return null;
            }
            Object count = this.databaseAccess.GetScalar(sqlCount.ToString());
            if (this.cancelFlag)
            {
               
                return null;
            }
            this.totalNumber = Convert.ToInt64(count);
            return this.databaseAccess.GetData(sqlComm.ToString());
        }

        private void UpdateDataBaseWithPrecode(SQLiteDataReader dataReader)
        {
            // An empty count returns before any transaction starts and also avoids dividing by
            // zero in the progress formula.
            if (this.totalNumber == 0)
            {
                return;
            }

            long scanNum = 0;
            float scanFileNum = 0.0f;

            this.databaseAccess.BeginTransaction();

            while (dataReader.Read())
            {
                scanNum++;
                // scanNum * 10 / totalNumber is long division done before conversion to float, so
                // progress moves in whole steps: 15 of 40 rows gives 150 / 40 = 3.
                scanFileNum = scanNum * 10 / this.totalNumber;
                if (this.OnScanDuplicateFiles != null)
                {
                    OnScanDuplicateFiles(scanFileNum, Localize.GetStr("ScanningDF") + dataReader["path"].ToString());
                }
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                // The two numeric arguments are passed through unchanged to HashCodeCompare; the
                // result is stored as text in the preCode column.
                string preCode = this.hashCodeCompare.GetPreCode(dataReader["path"].ToString(), 5, 2048);

                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }

                StringBuilder sqlComm = new StringBuilder("UPDATE folder SET ");
                sqlComm.AppendFormat("preCode = \"{0}\" WHERE folderId= {1} ", EscapeText(preCode), dataReader["folderId"].ToString());
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                this.databaseAccess.ExecuteSql(sqlComm.ToString());
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
            }
            if (this.cancelFlag)
            {
                dataReader.Dispose();
                this.databaseAccess.RollBackTransaction();
                return;
            }
            this.databaseAccess.CommitTransaction();
        }

        private void CalculateHashCode()
        {
            if (this.cancelFlag)
            {
              
                return;
            }
            SQLiteDataReader dataReader = this.GetSamePrecodeFromDataBase();
            if (this.cancelFlag)
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                return;
            }

            // No preCodes repeat, so no full hashes are computed.
            if (!dataReader.HasRows)
            {
                dataReader.Dispose();
                return;
            }

            this.UpdateDataBaseWithHashCode(dataReader);
            if (dataReader != null)
            {
                dataReader.Dispose();
            }

            if (this.cancelFlag)
            {
                
                return;
            }
        }

        private SQLiteDataReader GetSamePrecodeFromDataBase()
        {
            StringBuilder extension = new StringBuilder();
            StringBuilder path = new StringBuilder();
            path.Append(this.SetPath(this.excludeFolder));
            extension.Append(this.SetExtension(this.excludeType));

            StringBuilder sqlComm = new StringBuilder();

            StringBuilder sqlCount = new StringBuilder();
            if (this.cancelFlag)
            {
               
                return null;
            }
            // Empty preCodes are left out so files with no stored preCode are not treated as equal
            // to each other.
            sqlComm.Append("SELECT * FROM folder WHERE preCode " +
            "IN (SELECT preCode FROM folder WHERE isFile = 1 " +
            extension.ToString() +
            path +
            "AND folderSize >= " + (this.size * 1024).ToString() + " " +
            "AND preCode <> \"\" " +
            "GROUP BY preCode " +
            "HAVING count(*)>1)" +
            path +
            extension.ToString() +
            "ORDER BY folderSize DESC, folderName ASC");
            if (this.cancelFlag)
            {
               
                return null;
            }
            sqlCount.Append("SELECT count(*) FROM folder WHERE preCode " +
            "IN (SELECT preCode FROM folder WHERE isFile = 1 " +
            extension.ToString() +
            path +
            "AND folderSize >= " + (this.size * 1024).ToString() + " " +
            "AND preCode <> \"\" " +
            "GROUP BY preCode " +
            "HAVING count(*)>1)" +
            path +
            extension.ToString() +
            "ORDER BY folderSize DESC, folderName ASC");
            if (this.cancelFlag)
            {
               
                return null;
            }
            Object count = this.databaseAccess.GetScalar(sqlCount.ToString());
            if (this.cancelFlag)
            {
                
                return null;
            }
            this.totalNumber = Convert.ToInt64(count);
            return this.databaseAccess.GetData(sqlComm.ToString());
        }

        private void UpdateDataBaseWithHashCode(SQLiteDataReader dataReader)
        {
            if (this.totalNumber == 0)
            {
                return;
            }

            long scanNum = 0;
            float scanFileNum = 0.0f;

            this.databaseAccess.BeginTransaction();

            while (dataReader.Read())
            {
                scanNum++;
                // Offsets progress into the second half of the range: 15 of 40 rows gives 10 + 3 =
                // 13, and the last row gives 20.
                scanFileNum = 10 + scanNum * 10 / this.totalNumber;
                if (this.OnScanDuplicateFiles != null)
                {
                    this.OnScanDuplicateFiles(scanFileNum, Localize.GetStr("ScanningDF") + dataReader["path"].ToString());
                }
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                // Each file's hash is written back as text with quotes escaped, and the grouping
                // query below compares these stored strings.
                string hashCode = this.hashCodeCompare.GetHashCode(dataReader["path"].ToString());
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                StringBuilder sqlComm = new StringBuilder("UPDATE folder SET ");
                sqlComm.AppendFormat("hashCode = \"{0}\" WHERE folderId= {1}", EscapeText(hashCode), dataReader["folderId"].ToString());
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                this.databaseAccess.ExecuteSql(sqlComm.ToString());
            }
            if (this.cancelFlag)
            {
                dataReader.Dispose();
                this.databaseAccess.RollBackTransaction();
                return;
            }
            this.databaseAccess.CommitTransaction();
        }

        private void FindSameHashCode()
        {
            SQLiteDataReader dataReader = this.GetDataFromDataBaseWithHash();
            if (this.cancelFlag)
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                return;
            }

            if (!dataReader.HasRows)
            {
                dataReader.Dispose();
                return;
            }

            this.UpdateDataBaseWithHash(dataReader);
            if (dataReader != null)
            {
                dataReader.Dispose();
            }

            if (this.cancelFlag)
            {
               
                return;
            }
            
        }

        private SQLiteDataReader GetDataFromDataBaseWithHash()
        {
            StringBuilder extension = new StringBuilder();
            StringBuilder path = new StringBuilder();
            path.Append(this.SetPath(this.excludeFolder));
            extension.Append(this.SetExtension(this.excludeType));
            if (this.cancelFlag)
            {
                
                return null;
            }

            StringBuilder sqlComm = new StringBuilder();
            if (this.cancelFlag)
            {
                
                return null;
            }
            // Only non-empty hashCodes that occur more than once qualify. Ordering by hashCode
            // first keeps identical hashes adjacent for the numbering loop.
            sqlComm.Append("SELECT * FROM folder WHERE hashCode " +
            "IN (SELECT hashCode FROM folder WHERE isFile = 1 " +
            extension.ToString() +
            path +
            "AND folderSize >= " + (this.size * 1024).ToString() + " " +
            "AND hashCode <> \"\" " +
            "GROUP BY hashCode " +
            "HAVING count(*)>1) " +
            extension.ToString() +
            path +
            "ORDER BY hashCode ASC, folderSize DESC, folderName ASC, modifyTime ASC");
            if (this.cancelFlag)
            {
               
                return null;
            }
            return this.databaseAccess.GetData(sqlComm.ToString());
        }

        private void UpdateDataBaseWithHash(SQLiteDataReader dataReader)
        {
            if (this.cancelFlag)
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                return;
            }
            this.UpdateDataBaseWithSameHash(dataReader);
            if (this.cancelFlag)
            {
                if (dataReader != null)
                {
                    dataReader.Dispose();
                }
                
                return;
            }
        }

        /// <summary>
        /// Same numbering scheme as the name, time and size mode: groups start at 0 and increase by
        /// one each time the sorted hashCode changes, inside one transaction that a cancel rolls
        /// back.
        /// </summary>
        private void UpdateDataBaseWithSameHash(SQLiteDataReader dataReader)
        {
            string hashCode = null;
            int groupId = -1;
            if (this.cancelFlag)
            {
                dataReader.Dispose();
               
                return;
            }
            this.databaseAccess.BeginTransaction();
            while (dataReader.Read())
            {
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                if (dataReader["hashCode"].ToString() != hashCode)
                {
                    if (this.cancelFlag)
                    {
                        dataReader.Dispose();
                        this.databaseAccess.RollBackTransaction();
                        return;
                    }
                    hashCode = dataReader["hashCode"].ToString();
                    groupId++;
                }
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                StringBuilder sqlComm = new StringBuilder("UPDATE folder SET ");
                sqlComm.AppendFormat("groupId = {0} WHERE folderId= {1}", groupId, dataReader["folderId"].ToString());
                if (this.cancelFlag)
                {
                    dataReader.Dispose();
                    this.databaseAccess.RollBackTransaction();
                    return;
                }
                this.databaseAccess.ExecuteSql(sqlComm.ToString());
            }
            this.databaseAccess.CommitTransaction();
        }

        /// <summary>
        /// Builds one NOT LIKE prefix clause per non-empty entry. Example: "C:\a|D:\b" gives `AND
        /// path NOT LIKE "C:\a%" AND path NOT LIKE "D:\b%" `. It returns null on cancel, which
        /// StringBuilder.Append treats as nothing.
        /// </summary>
        private string SetPath(string excludeFolder)
        {
            StringBuilder path = new StringBuilder();
            if (this.cancelFlag)
            {
               
                return null;
            }
            foreach (string toBeRemovedFolder in excludeFolder.Split('|'))
            {
                if (toBeRemovedFolder != "")
                {
                    if (this.cancelFlag)
                    {
                      
                        return null;
                    }
                    path.Append("AND path NOT LIKE \"" + EscapeText(toBeRemovedFolder) + "%\" ");
                }
            }
            return path.ToString();
        }

        /// <summary>
        /// Builds one inequality clause per non-empty comma-separated entry. The entries are not
        /// trimmed, so they must match the stored fileExtension text exactly.
        /// </summary>
        private string SetExtension(string excludeType)
        {
            StringBuilder extension = new StringBuilder();
            if (this.cancelFlag)
            {
                
                return null;
            }
            foreach (string toBeRemovedType in excludeType.Split(','))
            {
                if (toBeRemovedType != "")
                {
                    if (this.cancelFlag)
                    {
                        
                        return null;
                    }
                    extension.Append("AND fileExtension <> \"" + EscapeText(toBeRemovedType) + "\" ");
                }
            }
            return extension.ToString();
        }

        public FileInfomLst GetDuplicateByGroupId(int groupId)
        {
            // Returns all rows sharing the groupId regardless of folder or extension filters.
            // Unlike GetfileInfomLst, ParentId is not filled in.
            string sqlComm = "SELECT * FROM folder WHERE groupId = " + groupId + " ORDER BY folderName DESC, modifyTime ASC, path ASC";

            SQLiteDataReader dataReader = this.databaseAccess.GetData(sqlComm);
            FileInfomLst duplicates = new FileInfomLst();
            while (dataReader.Read())
            {
                FileInfom fileInfo = new FileInfom();
                fileInfo.Created = dataReader["createTime"].ToString();
                fileInfo.Filename = dataReader["folderName"].ToString();
                fileInfo.GroupId = Convert.ToInt32(dataReader["groupId"]);
                fileInfo.Modified = dataReader["modifyTime"].ToString();
                fileInfo.Path = dataReader["path"].ToString();
                fileInfo.Size = (long)(Convert.ToDouble(dataReader["folderSize"].ToString()));
                duplicates.Add(fileInfo);
            }

            dataReader.Dispose();
            return duplicates;
        }
    }
}
