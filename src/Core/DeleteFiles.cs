/*
 * Deletes the selected files and keeps the SQLite folder table in step with what was actually
 * removed. The batch DeleteSelectedFiles sends each selected file to the recycle bin, records the
 * successes in filePathDeleted and reports progress through OnProcess. It can also leave a
 * shortcut to a kept file of the same group. It then calls UpdateOthers, which applies every
 * database change in one transaction. The single-file overload instead deletes through a Win32
 * operation and updates the database right away. pauseThread is polled by busy-wait loops
 * throughout, so another thread can hold a run in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;

namespace FENSAVEX.Core
{
	public class DeleteFiles
	{
		/// <summary>
		/// The argument is a percentage of selected files handled so far, from just above 0 up to
		/// 100.
		/// </summary>
		public delegate void DeleteFilesEvent(float handleFileNum);

		private DatabaseAccess databaseAccess;
		/// <summary>
		/// Holds the files whose deletion succeeded; the batch overload clears it at the start, and
		/// UpdateOthers walks it to update the database.
		/// </summary>
		public List<FileInfom> filePathDeleted;

		public DeleteFiles() {
			// Takes the shared static database access object, so every instance works on the same
			// connection.
			databaseAccess = FENSAVEXNode.DBAccess;
			filePathDeleted = new List<FileInfom>();
		}

		/// <summary>
		/// Optional; when null, no progress is reported.
		/// </summary>
		public DeleteFilesEvent OnProcess;

		/// <summary>
		/// Both counters are floats so the percentage division below is not truncated.
		/// </summary>
		private float selectedCount;
		private float handled;

		/// <summary>
		/// While true, every `while (pauseThread) ;` loop spins until another thread sets it back
		/// to false.
		/// </summary>
		public bool pauseThread;

		/// <summary>
		/// Receives the localized failure summary only when some deletion fails; it is not reset at
		/// the start of a batch.
		/// </summary>
		public string info = "";

		/// <summary>
		/// Returns every file left on disk: the unselected ones plus the selected ones that failed.
		/// Example: 5 files, 3 selected, 1 failure gives a list of 3.
		/// </summary>
		public FileInfomLst DeleteSelectedFiles(FileInfomLst theFiles, bool leftAShortcut) {
			while (pauseThread) ;
			FileInfomLst deniedFileInfoms = new FileInfomLst();
			List<string> deniedFilePath = new List<string>();
			// The header is entry 0, which is why the failure count below is Count - 1.
			deniedFilePath.Add(Localize.GetStr("FileDeletedError") + "\n");
			bool errorFlag = false;
			filePathDeleted.Clear();
			this.selectedCount = 0;
			this.handled = 0;

			if (leftAShortcut) {
				// Maps each group id to the path of its first unselected file; Hashtable.Add
				// throws on a repeated key, and the empty catch keeps the first path.
				Hashtable groupId_pathTable = new Hashtable();
				foreach (FileInfom fileInfom in theFiles) {
					while (pauseThread) ;
					if (!fileInfom.Select)
						try {
							groupId_pathTable.Add(fileInfom.GroupId, fileInfom.Path);
						} catch {
						}
					else
						this.selectedCount++;
				}

				foreach (FileInfom fileInfom in theFiles) {
					while (pauseThread) ;
					if (fileInfom.Select) {
						this.filePathDeleted.Add(fileInfom);
						// A shortcut is tried only after the delete succeeds; a failed shortcut is
						// swallowed and does not turn the file into a failure.
						try {
							DeleteTheFileEx(fileInfom);
							if (groupId_pathTable.Contains(fileInfom.GroupId)) {
								try {
									CreateShortcut(fileInfom, (string)groupId_pathTable[fileInfom.GroupId]);
								} catch {
								}
							}
						} catch {
							deniedFileInfoms.Add(fileInfom);
							// Taken back out so UpdateOthers will not subtract sizes or delete
							// rows for a file still on disk.
							this.filePathDeleted.Remove(fileInfom);
							errorFlag = true;
							deniedFilePath.Add(fileInfom.Filename + "\n");
						}
						this.handled += 1;
						if (this.OnProcess != null) {
							if (selectedCount == 0) {
								return deniedFileInfoms;
							}
							// Example: after the 3rd of 4 selected files this reports 3 * 100 / 4
							// = 75.
							this.OnProcess(this.handled * 100 / this.selectedCount);
						}
					} else {
						deniedFileInfoms.Add(fileInfom);
					}
				}
			} else {
				foreach (FileInfom fileInfom in theFiles) {
					while (pauseThread) ;
					if (fileInfom.Select)
						this.selectedCount++;
				}

				foreach (FileInfom fileInfom in theFiles) {
					while (pauseThread) ;
					if (fileInfom.Select) {
						this.filePathDeleted.Add(fileInfom);
						try {
							DeleteTheFileEx(fileInfom);
						} catch {
							deniedFileInfoms.Add(fileInfom);
							this.filePathDeleted.Remove(fileInfom);
							errorFlag = true;
							deniedFilePath.Add("  " + fileInfom.Filename + "\n");
						}
						this.handled += 1;
						if (this.OnProcess != null) {
							if (selectedCount == 0) {
								return deniedFileInfoms;
							}
							this.OnProcess(this.handled * 100 / this.selectedCount);
						}
					} else {
						deniedFileInfoms.Add(fileInfom);
					}
				}
			}
			if (errorFlag) {
				while (pauseThread) ;
				StringBuilder deniedFilePath_ex = new StringBuilder();
				// Caps the message at the header plus 10 names. Example: 15 failures make 16
				// entries; the first 11 are shown, then DeniedInfo is formatted with 15.
				if (deniedFilePath.Count > 11) {
					for (int i = 0; i < 11; ++i) {
						deniedFilePath_ex.Append(deniedFilePath[i]);
					}
					deniedFilePath_ex.AppendFormat(Localize.GetStr("DeniedInfo"), deniedFilePath.Count - 1);
				} else {
					foreach (string deniedPath in deniedFilePath) {
						deniedFilePath_ex.Append(deniedPath);
					}
				}
				while (pauseThread) ;
				this.info = deniedFilePath_ex.ToString();
			}

			// Runs after all file operations so the database changes for the whole batch commit or
			// roll back together.
			this.UpdateOthers();

			return deniedFileInfoms;
		}


		/// <summary>
		/// On success the file is removed from theFiles and the same list is returned; a failure
		/// shows a message box instead of setting info.
		/// </summary>
		public FileInfomLst DeleteSelectedFiles(FileInfomLst theFiles, FileInfom deleteFile) {
			StringBuilder deniedFilePath = new StringBuilder(Localize.GetStr("FileDeletedError"));
			bool errorFlag = false;
			try {
				this.filePathDeleted.Add(deleteFile);
				DeleteTheFile(deleteFile);
				theFiles.Remove(deleteFile);
			} catch {
				this.filePathDeleted.Remove(deleteFile);
				errorFlag = true;
				deniedFilePath.Append(deleteFile.Filename + "\n");
			}

			if (errorFlag) {
				MessageBox.Show(deniedFilePath.ToString(), Localize.GetStr("Msg"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}

			return theFiles;
		}

		/// <summary>
		/// Places the .lnk beside the deleted file's former path, with the same name plus ".lnk",
		/// pointing at the kept file.
		/// </summary>
		public void CreateShortcut(FileInfom fileInfom, string targetPath) {
			ShellLink link = new ShellLink();
			link.ShortCutFile = fileInfom.Path + ".lnk";
			link.WorkingDirectory = Path.GetDirectoryName(fileInfom.Path);
			link.Target = targetPath;
			link.Save();
		}

		/// <summary>
		/// Refuses any path containing the application or app-data folder, then treats a nonzero
		/// Win32 result as failure. The database updates run immediately without a transaction, and
		/// CheckDuplicate comes after the row delete so its count excludes this file.
		/// </summary>
		public void DeleteTheFile(FileInfom file) {
			if (file.Path.Contains(DatabaseAccess.GetAppPath() + @"\") || file.Path.Contains(DatabaseAccess.GetAppDataPath() + @"\")) {
				throw (new Exception(file.Path + "can not be deleted!"));
			} else {
				int result = Win32.DeleteFileOperationEx(file.Path);
				if (result != 0) {
					throw (new Exception(file.Path + "can not be deleted!"));
				} else {
					this.UpdateParentFolder(file);
					this.DeleteFileFromDatabase(file);
					this.CheckDuplicate(file);
				}
			}
		}

		/// <summary>
		/// Only touches the disk; any exception from the recycle-bin move is rethrown as a plain
		/// Exception, and the database is left for UpdateOthers.
		/// </summary>
		public void DeleteTheFileEx(FileInfom file) {
			if (file.Path.Contains(DatabaseAccess.GetAppPath() + @"\") || file.Path.Contains(DatabaseAccess.GetAppDataPath() + @"\")) {
				throw (new Exception(file.Path + "can not be deleted!"));
			} else {
				try {
					FileSystem.DeleteFile(file.Path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
				} catch {
					throw (new Exception(file.Path + "can not be deleted!"));
				}
			}
		}

		/// <summary>
		/// Climbs the parentId chain, subtracting the file's size from each ancestor, and stops at
		/// id 0 or a missing row. Example: a 100-byte file under folder 7 (500, parent 3), then
		/// folder 3 (900, parent 0), leaves them at 400 and 800.
		/// </summary>
		public void UpdateParentFolder(FileInfom file) {
			StringBuilder sql;
			SQLiteDataReader dr;
			int id = file.ParentId;

			while (id != 0) {
				sql = new StringBuilder("SELECT folderId,folderSize,parentId FROM folder WHERE folderId = " + id);
				dr = this.databaseAccess.GetData(sql.ToString());
				if (dr == null)
					return;
				if (!dr.Read() || dr.IsDBNull(0)) {
					dr.Dispose();
					return;
				}
				int tempId = Convert.ToInt32(dr["folderId"]);
				long tempSize = (long)Convert.ToDouble(dr["folderSize"]);
				// Captured before the UPDATE so the next pass moves to the parent.
				id = Convert.ToInt32(dr["parentId"]);

				sql = new StringBuilder("UPDATE folder SET folderSize = " + (tempSize - file.Size) + " WHERE folderId = " + tempId);

				this.databaseAccess.ExecuteSql(sql.ToString());

				dr.Dispose();

			}
		}

		/// <summary>
		/// If exactly one row of the group remains, its groupId becomes -1. Example: a group of 2
		/// with one file deleted leaves 1 and is reset, while a group of 3 drops to 2 and is left
		/// alone.
		/// </summary>
		public void CheckDuplicate(FileInfom file) {
			StringBuilder sql = new StringBuilder("SELECT count(*) FROM folder WHERE groupId = " + file.GroupId);
			if (Convert.ToInt32(this.databaseAccess.GetScalar(sql.ToString())) == 1) {
				StringBuilder sql2 = new StringBuilder("UPDATE folder SET groupId = -1 WHERE groupId = " + file.GroupId);
				this.databaseAccess.ExecuteSql(sql2.ToString());
			}
		}

		/// <summary>
		/// Parameterized, so any characters in the path are safe in the query; every row with that
		/// exact path is removed.
		/// </summary>
		public void DeleteFileFromDatabase(FileInfom file) {
			SQLiteCommand cmd = new SQLiteCommand("DELETE FROM folder WHERE path = @path", this.databaseAccess.conn);
			cmd.Parameters.AddWithValue("@path", file.Path);
			cmd.ExecuteNonQuery();
			cmd.Dispose();
		}

		/// <summary>
		/// Any exception rolls back the database changes for the whole list and is rethrown; the
		/// commit happens only if every file succeeds.
		/// </summary>
		public void UpdateOthers() {
			this.databaseAccess.BeginTransaction();
			try {
				foreach (FileInfom file in this.filePathDeleted) {
					while (pauseThread) ;
					this.UpdateParentFolder(file);
					this.DeleteFileFromDatabase(file);
					this.CheckDuplicate(file);
				}
			} catch {
				this.databaseAccess.RollBackTransaction();
				throw;
			}
			this.databaseAccess.CommitTransaction();
		}

	}
}
