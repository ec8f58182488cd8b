using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using FENSAVEX.GUI;
using System.Windows.Forms;
using System.Threading;

namespace FENSAVEX.Core
{
    /// <summary>
    /// Holds the scan database connection. When IsUseMemDB is true, work happens in an in-memory
    /// database that is copied to databasePath with the SQLite backup API. Otherwise a file
    /// database is used directly.
    /// </summary>
    public class DatabaseAccess
    {
        
		public SQLiteConnection conn;
		private SQLiteTransaction trans;
		private SQLiteConnection connDisk;
        private SQLiteCommand command;
		private bool isChanged;
		private Thread syncThread;
		private Thread syncQThread;
		private bool syncAbort;
		public static bool isHistoryDB;
        private IniFile iniFile = new IniFile(GetIniPath());
        public string databasePath;

		/// <summary>
		/// The constructors repeat this schema text inline, so a schema change has to be made in
		/// every copy.
		/// </summary>
		private const string dbSchema = "CREATE TABLE 'folder' ('folderId' INTEGER PRIMARY KEY  NOT NULL  DEFAULT 0 ,'path' VARCHAR,'folderName' VARCHAR,'folderSize' INTEGER,'parentId' INTEGER NOT NULL ,'level' INTEGER,'isFile' INTEGER DEFAULT 0 ,'fileExtension' VARCHAR,'selectFlag' INTEGER, 'preCode' INTEGER, 'hashCode' VARCHAR, 'modifyTime' VARCHAR, 'createTime' VARCHAR, 'tempFolderSize' INTEGER, 'saveFolderSize' INTEGER, 'groupId' INTEGER DEFAULT -1);CREATE TABLE 'tempFolder' ('folderId' INTEGER, 'folderSize' INTEGER, 'counter' INTEGER);CREATE INDEX 'idx_fileExtension' ON 'folder' ('fileExtension' ASC);CREATE INDEX 'idx_folderSize' ON 'folder' ('folderSize' ASC);CREATE INDEX 'idx_groupid' ON 'folder' ('groupId' ASC);CREATE INDEX 'idx_isFile' ON 'folder' ('isFile' ASC);CREATE INDEX 'idx_parentId' ON 'folder' ('parentId' ASC);CREATE INDEX 'idx_path' ON 'folder' ('path' ASC);";

		private bool isUseMemDB = true;

		public bool IsUseMemDB
        {
			get
			{
				// The ini file is read again on every get with a default of true. SyncMemDB uses the
				// isUseMemDB field, so it keeps the mode the constructor read.
				isUseMemDB = iniFile.ReadBool("general", "IsUseMemDB", true);
				return isUseMemDB;
			}
        }

        #region Public Properties
        public string DatabasePath
        {
            set { databasePath = value; }
            get { return databasePath; }
        }

		public bool IsChanged
		{
			set { isChanged = value; }
			get { return isChanged; }
		}

		public bool IsSyncing;

        #endregion

        #region Public Method

        public static string GetAppPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase).Substring(6);
        }

        public static string GetIniPath()
        {
            return GetAppDataPath() + "\\configurationFile.ini";
        }

        public static string GetFilterPath()
        {
            return GetAppDataPath() + "\\customFilter.ini";
        }

        public static string GetColorPath()
        {
            return GetAppDataPath() + "\\color.ini";
        }

        public static string GetFilterTemplatePath()
        {
            string language = Register.GetLanguage();
            return GetAppPath() + "\\filter_" + language + ".ini";
        }

        public string LastScanPath { get; set; }

        public static string GetDatabasePath()
        {
            return GetAppDataPath() + "\\myDatabaseFile.sqlite";
        }

        public static string GetAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\DiskSpaceFan";
        }

        public static void CopyDataBase()
        {
            string fromPath = GetAppPath() + "\\myDatabaseFile.sqlite";
            string toPath = GetAppDataPath() + "\\my.sqlite";
            File.Copy(fromPath, toPath, true);
        }

        public static string QuoteString(string para)
        {
            // Doubles single quotes for SQL string literals, so it's becomes it''s.
            return para.Replace("'", "''");
        }

        public static string[] QuoteStrings(string[] para)
        {
            for (int i = 0; i < para.Length; i++)
            {
                // The array passed in is changed in place, and the same array is returned.
                para[i] = QuoteString(para[i]);
            }
            return para;
        }

		public void Dispose()
		{
			// A sync still running uses conn, so it is waited for first.
			if (syncQThread != null)
			{
				syncQThread.Join();
			}

			if (syncThread != null)
			{
				syncThread.Join();
			}

			if (command != null)
			{
				command.Dispose();
			}

			if (conn != null)
			{
				conn.Dispose();
			}

			if (connDisk != null)
			{
				connDisk.Dispose();
			}
		}
        #endregion

        #region Constructors

		/// <summary>
		/// The in-memory mode creates an empty schema in a single transaction. File mode opens
		/// my.sqlite in the application data folder.
		/// </summary>
		public DatabaseAccess(bool isCopyFile)
		{
            databasePath = GetAppDataPath() + "\\my.sqlite";
            if (IsUseMemDB)
            {
                conn = new SQLiteConnection("Data Source=:memory:;Version=3;New=true");
                conn.Open();
                command = new SQLiteCommand(conn);
				command.CommandText = "BEGIN TRANSACTION;CREATE TABLE 'folder' ('folderId' INTEGER PRIMARY KEY  NOT NULL  DEFAULT 0 ,'path' VARCHAR,'folderName' VARCHAR,'folderSize' INTEGER,'parentId' INTEGER NOT NULL ,'level' INTEGER,'isFile' INTEGER DEFAULT 0 ,'fileExtension' VARCHAR,'selectFlag' INTEGER, 'preCode' INTEGER, 'hashCode' VARCHAR, 'modifyTime' VARCHAR, 'createTime' VARCHAR, 'tempFolderSize' INTEGER, 'saveFolderSize' INTEGER, 'groupId' INTEGER DEFAULT -1);CREATE TABLE 'tempFolder' ('folderId' INTEGER, 'folderSize' INTEGER, 'counter' INTEGER);CREATE INDEX 'idx_fileExtension' ON 'folder' ('fileExtension' ASC);CREATE INDEX 'idx_folderSize' ON 'folder' ('folderSize' ASC);CREATE INDEX 'idx_groupid' ON 'folder' ('groupId' ASC);CREATE INDEX 'idx_isFile' ON 'folder' ('isFile' ASC);CREATE INDEX 'idx_parentId' ON 'folder' ('parentId' ASC);CREATE INDEX 'idx_path' ON 'folder' ('path' ASC);COMMIT;";
                command.ExecuteNonQuery();
            }
			else
			{
				SQLiteConnectionStringBuilder conn_builder = new SQLiteConnectionStringBuilder();
				conn = new SQLiteConnection(databasePath + ";synchronous = OFF;temp_store = MEMORY;cache_size = 8000;auto_vacuum = 1;page_size=8192;");
				conn_builder.DataSource = databasePath;
				conn.ConnectionString = conn_builder.ToString();
				conn.Open();
				command = new SQLiteCommand(conn);
			}
		}

		/// <summary>
		/// With isHistory true, the file at dataPath is loaded into memory; otherwise a fresh empty
		/// schema is built. In both cases databasePath stays the target that later syncs write to.
		/// </summary>
		public DatabaseAccess(string dataPath, bool isHistory)
        {
			Console.WriteLine("database filepath: " + dataPath);
            databasePath = dataPath;
            
            if (IsUseMemDB)
            {
				conn = new SQLiteConnection("Data Source=:memory:;Version=3;New=true");
				conn.Open();
                command = new SQLiteCommand(conn);
                if (isHistory)
                {
					SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
					connString.DataSource = databasePath;
					connDisk = new SQLiteConnection();
					connDisk.ConnectionString = connString.ToString();
					connDisk.Open();
					this.Backup(connDisk, conn);
					connDisk.Close();
                }
                else
                {
                    command.CommandText = "BEGIN TRANSACTION;CREATE TABLE 'folder' ('folderId' INTEGER PRIMARY KEY  NOT NULL  DEFAULT 0 ,'path' VARCHAR,'folderName' VARCHAR,'folderSize' INTEGER,'parentId' INTEGER NOT NULL ,'level' INTEGER,'isFile' INTEGER DEFAULT 0 ,'fileExtension' VARCHAR,'selectFlag' INTEGER, 'preCode' INTEGER, 'hashCode' VARCHAR, 'modifyTime' VARCHAR, 'createTime' VARCHAR, 'tempFolderSize' INTEGER, 'saveFolderSize' INTEGER, 'groupId' INTEGER DEFAULT -1);CREATE TABLE 'tempFolder' ('folderId' INTEGER, 'folderSize' INTEGER, 'counter' INTEGER);CREATE INDEX 'idx_fileExtension' ON 'folder' ('fileExtension' ASC);CREATE INDEX 'idx_folderSize' ON 'folder' ('folderSize' ASC);CREATE INDEX 'idx_groupid' ON 'folder' ('groupId' ASC);CREATE INDEX 'idx_isFile' ON 'folder' ('isFile' ASC);CREATE INDEX 'idx_parentId' ON 'folder' ('parentId' ASC);CREATE INDEX 'idx_path' ON 'folder' ('path' ASC);COMMIT;";
                    command.ExecuteNonQuery();
                }
            }
			else
			{
				databasePath = dataPath;

				string myPath = GetAppDataPath() + "\\my.sqlite";
				// File mode works on a copy placed in my.sqlite: of the history file at dataPath when
				// isHistory is true, else of the template from the application folder. dataPath is
				// written only later, when SyncMemDB copies my.sqlite over it.
				if (isHistory)
					File.Copy(dataPath, myPath, true);
				else
					CopyDataBase();


				SQLiteConnectionStringBuilder conn_builder = new SQLiteConnectionStringBuilder();
				conn = new SQLiteConnection(myPath + ";synchronous = OFF;temp_store = MEMORY;cache_size = 8000;auto_vacuum = 1;page_size=8192;");
				conn_builder.DataSource = myPath;
				conn.ConnectionString = conn_builder.ToString();
				conn.Open();
				command = new SQLiteCommand(conn);
			}
			
        }

        /// <summary>
        /// Opens an existing database. In memory mode the whole file at dataPath is copied into
        /// memory before use.
        /// </summary>
        public DatabaseAccess(string dataPath)
        {
            databasePath = dataPath;

            if (IsUseMemDB)
            {
				conn = new SQLiteConnection("Data Source=:memory:;Version=3;New=true");
				conn.Open();
                SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
                connString.DataSource = databasePath;
                connDisk = new SQLiteConnection();
                connDisk.ConnectionString = connString.ToString();
                connDisk.Open();
				this.Backup(connDisk, conn);
                connDisk.Close();
				command = new SQLiteCommand(conn);
            }
			else
			{
				databasePath = dataPath;

				SQLiteConnectionStringBuilder conn_builder = new SQLiteConnectionStringBuilder();
				conn = new SQLiteConnection(databasePath + ";synchronous = OFF;temp_store = MEMORY;cache_size = 8000;auto_vacuum = 1;page_size=8192;");
				conn_builder.DataSource = databasePath;
				conn.ConnectionString = conn_builder.ToString();
				conn.Open();
				command = new SQLiteCommand(conn);
			}
                        
        }

		/// <summary>
		/// Waits for a pending sync thread to finish before the object is collected.
		/// </summary>
		~DatabaseAccess()
		{
			if (syncThread != null)
			{
				syncThread.Join();
			}
		}
        #endregion

		#region flush DB
		/// <summary>
		/// Runs on syncThread and copies the in-memory database over the file at databasePath. If
		/// it throws, a bug report is shown, and the application exits when that dialog returns
		/// false.
		/// </summary>
		private void flushDB()
		{
			try
			{
                LogWriter.Instance.WriteToLog("syncing"); 
                IsSyncing = true;
                SQLiteConnectionStringBuilder connString = new SQLiteConnectionStringBuilder();
                connString.DataSource = databasePath;
                connDisk = new SQLiteConnection();
                connDisk.ConnectionString = connString.ToString();
                connDisk.Open();
				// A failed step, such as an I/O error or a full disk, must not be reported as a sync.
				int rc = this.Backup(conn, connDisk);
				if (rc != (int)SQLiteErrorCode.Ok)
					throw new SQLiteException((SQLiteErrorCode)rc, "backup failed");
				connDisk.Close(); 
                isChanged = false;
                IsSyncing = false;
                LogWriter.Instance.WriteToLog("sync complete"); 
			}
			catch (Exception ex)
			{
                IsSyncing = false;

                // A window needs the UI thread, so the report is shown there.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var bugReport = new BugReportWindow();
                    bugReport.InitBugReport(ex);
                    bool? dialogResult = bugReport.ShowDialog();
                    if (dialogResult == false)
                        Application.Exit();
                }));
			}
		}

		/// <summary>
		/// Runs on its own thread so that waiting for an earlier sync does not block the caller of
		/// SyncMemDB.
		/// </summary>
		private void SyncQ()
		{
			try
			{
				LogWriter.Instance.WriteToLog("checking a sync, state " );
				if (syncThread != null)
				{
                    LogWriter.Instance.WriteToLog("checking a sync, state " + syncThread.ThreadState);
				}

				// if there is a thread already running we'll abort it
				if (syncThread != null)
				{
					if (syncThread.ThreadState == ThreadState.Running || syncThread.ThreadState == ThreadState.WaitSleepJoin)
					{
						LogWriter.Instance.WriteToLog("aborting a sync");
						// The lock keeps overlapping SyncQ threads from interleaving their abort
						// requests.
						lock (this)
						{
							syncAbort = true;

							// Waits until the running flush has ended; a flush already past Backup
							// never sees the flag, so it is cleared here for the next flush.
							while (syncThread.IsAlive)
							{
								Thread.Sleep(5);
							}
							syncAbort = false;
						}
					}
				}

				// now run FlushDB again
                LogWriter.Instance.WriteToLog("starting a sync");
				syncThread = new Thread(new ThreadStart(flushDB));
				syncThread.Start();
			}
			catch (Exception ex)
			{
                // A window needs the UI thread, so the report is shown there.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var bugReport = new BugReportWindow();
                    bugReport.InitBugReport(ex);
                    bool? dialogResult = bugReport.ShowDialog();
                    if (dialogResult == false)
                        Application.Exit();
                }));
			}
		}

		/// <summary>
		/// Returns at once if no transaction has committed since the last sync. In file mode the
		/// copy to databasePath runs synchronously on the calling thread.
		/// </summary>
		public void SyncMemDB()
		{
            if (isUseMemDB)
            {
                LogWriter.Instance.WriteToLog("sync request");

                // check if anything has changed
                if (!isChanged)
                {
                    return;
                }
                // Set before the thread starts so that callers see the flag immediately.
                IsSyncing = true;
                LogWriter.Instance.WriteToLog("sync start");

                // flush to disk
                syncQThread = new Thread(new ThreadStart(SyncQ));
                syncQThread.Start();
            }
            else if (String.Compare(Path.GetFullPath(conn.FileName), Path.GetFullPath(databasePath), true) != 0)
            {
                // conn works on its own file; when that is databasePath there is nothing to copy.
                File.Copy(conn.FileName, databasePath, true);
            }
		}
		#endregion

		#region sql handling
		/// <summary>
		/// Executes a sql query.
		/// </summary>
		/// <param name="sql">The sql query to execute.</param>
		/// <returns>The first column of the first row of the result</returns>
		public object GetScalar(string sql)
		{
			// Uses a new command on every call, unlike ExecuteSql, which reuses the shared
			// command.
			SQLiteCommand command = new SQLiteCommand(conn);
			command.CommandText = sql;
			return command.ExecuteScalar();
		}

		public SQLiteDataReader GetData(string sql)
		{
			SQLiteCommand command = new SQLiteCommand(conn);
			command.CommandText = sql;
			// The reader is left open, and the caller has to dispose it.
			return command.ExecuteReader();
        }

		/// <summary>
		/// Executes a sql query without expected return data.
		/// </summary>
		/// <param name="sql">The sql query to execute.</param>
		public int ExecuteSql(string sql)
		{
			// Reuses the single shared command, so each call replaces its CommandText.
			command.CommandText = sql;
			return command.ExecuteNonQuery();
		}

		public bool TestData(string sql)
		{
			SQLiteDataReader reader = FENSAVEXNode.DBAccess.GetData("select * from folder where " + FENSAVEXNode.currentFilter.FormExtensionSql(FENSAVEXNode.currentFilter, true));

			if (reader == null)
				return false;

			reader.Dispose();
			return true;
		}


		/// <summary>
		/// Begins a db transaction.
		/// </summary>
		public void BeginTransaction()
		{
			trans = conn.BeginTransaction();
		}

		/// <summary>
		/// Commits a db transaction.
		/// </summary>
		public void CommitTransaction()
		{
			// Commit requires a prior BeginTransaction. Marking the data as changed is what lets
			// the next SyncMemDB write it to disk.
			trans.Commit();
			this.isChanged = true;
		}

		/// <summary>
		/// Rollbacks a db transaction.
		/// </summary>
		public void RollBackTransaction()
		{
			if (trans != null)
				trans.Rollback();
		}

		/// <summary>
		/// Binds the native SQLite backup functions exported from SQLite.Interop.dll. The entry
		/// point names and the Cdecl convention must match those exports.
		/// </summary>
		[DllImport("SQLite.Interop.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern System.IntPtr sqlite3_backup_init(System.IntPtr destDb, byte[] destname, System.IntPtr srcDB, byte[] srcname);
		[DllImport("SQLite.Interop.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int sqlite3_backup_step(System.IntPtr backup, int pages);
		[DllImport("SQLite.Interop.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int sqlite3_backup_finish(System.IntPtr backup);
		[DllImport("SQLite.Interop.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int sqlite3_backup_pagecount(System.IntPtr backup);
		[DllImport("SQLite.Interop.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int sqlite3_backup_remaining(System.IntPtr backup);
		[DllImport("SQLite.Interop.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern int sqlite3_sleep(int microsecond);

		/// <summary>
		/// Copies the "main" database 100 pages per step. Ok pauses 1 ms before the next step, and
		/// Busy or Locked pauses 250 ms and retries. Any other code, including Done, ends the loop,
		/// as does syncAbort. Returns the code of sqlite3_backup_finish, or Ok for an aborted copy.
		/// </summary>
		private int Backup(SQLiteConnection source, SQLiteConnection destination)
		{
			IntPtr srcHandle = GetConnectionHandle(source);
			IntPtr dstHandle = GetConnectionHandle(destination);

			int rc;
			int PagesToDo = 100;

            LogWriter.Instance.WriteToLog("backup init"); 
			IntPtr backup = sqlite3_backup_init(dstHandle, SQLiteConvert.ToUTF8("main"), srcHandle, SQLiteConvert.ToUTF8("main"));

            LogWriter.Instance.WriteToLog("backup step, count: " + sqlite3_backup_pagecount(backup)); 
			int Pages = sqlite3_backup_pagecount(backup);

			while (true)
			{
				if (syncAbort == true)
				{
                    LogWriter.Instance.WriteToLog("sync abort inside"); 
					break;
				}

				rc = sqlite3_backup_step(backup, PagesToDo);
				if (rc == (int)SQLiteErrorCode.Ok)
					sqlite3_sleep(1);

				if ((rc == (int)SQLiteErrorCode.Busy) || (rc == (int)SQLiteErrorCode.Locked))
					sqlite3_sleep(250);

				if ((rc != (int)SQLiteErrorCode.Ok) && (rc != (int)SQLiteErrorCode.Busy) && (rc != (int)SQLiteErrorCode.Locked))
					break;

			}

            LogWriter.Instance.WriteToLog("backup finish"); 
			// finish returns the error of a failed step, such as an I/O error or a full disk.
			rc = sqlite3_backup_finish(backup);
            LogWriter.Instance.WriteToLog("backup done"); 
			// An aborted copy returns Ok, since a new flush follows it.
			if (syncAbort)
				rc = (int)SQLiteErrorCode.Ok;
			// Clearing the flag here ends the abort; SyncQ clears it too once the flush has ended.
			syncAbort = false;
			return rc;
		}
		#endregion

		// These routines were added in order to show the backup functions. pointers to the conn
		// objects aren't available to the SQLiteConnection object so we'll get using reflection.

		static private IntPtr GetConnectionHandle(SQLiteConnection source)
		{
			// Follows the private fields _sql._sql.handle inside System.Data.SQLite. If any of
			// those fields has a different name, GetField returns null and GetValue throws.
			return (IntPtr)GetPrivateFieldValue(GetPrivateFieldValue(GetPrivateFieldValue(source, "_sql"), "_sql"), "handle");
		}

		static private object GetPrivateFieldValue(object instance, string fieldName)
		{
			Type Ty = instance.GetType();
			FieldInfo pi = Ty.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
			return pi.GetValue(instance);
		}


		/// <summary>
		/// Deletes every *.sqlite file in the application data folder whose name does not contain
		/// "my.sqlite", then deletes History.ini.
		/// </summary>
		public static void DeleteHistoryFiles()
		{
			string[] fileList = Directory.GetFiles(DatabaseAccess.GetAppDataPath(), "*.sqlite");

			for (int i = 0; i < fileList.Length; i++)
			{
				// This is a substring match, so dummy.sqlite is kept as well, while
				// myDatabaseFile.sqlite does not match and is deleted.
				if (!fileList[i].Contains("my.sqlite"))
				{
					bool isDeleted = false;
					// Each file gets up to 3 attempts, 300 ms apart. A file that still fails after
					// that is left in place without an error.
					for (int j = 0; j < 3; j++)
					{
						if (isDeleted == false)
						{
							try
							{
								File.Delete(fileList[i]);
								isDeleted = true;
							}
							catch (Exception)
							{
								isDeleted = false;
								Thread.Sleep(300);
								continue;
							}
							break;
						}
					}
				}
			}

			File.Delete(DatabaseAccess.GetAppDataPath() + "\\History.ini");
		}
		
    }
}
