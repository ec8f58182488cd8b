using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace FENSAVEX.Core
{

	class FENSAVEXScan
	{



		// member variables visible only within this class
		private int folder_id;
		private int parent_id;
		private long folder_size;
		private long direcotry_size;
		private string sql = "";
		private StringBuilder strBuilder;

		private string scanPath = "c:\\";
		private DatabaseAccess dbAccess;

		public string ScanPath
		{
			get
			{
				return scanPath;
			}
			set
			{
				scanPath = value;
			}
		}

		public FENSAVEXScan()
		{
			dbAccess = new DatabaseAccess(false);
		}
		//存储当前目录下的文件信息
		private void InsertFileInfo(string fileName, long fileSize)
		{
			sql = "insert into files values(";
			strBuilder = new StringBuilder(sql);
			strBuilder.AppendFormat("{0},'{1}',{2})", folder_id, DatabaseAccess.QuoteString(fileName), fileSize);//存储所在文件夹的 id
			dbAccess.ExecuteSql(strBuilder.ToString());

		}

		//存储文件夹信息
		private void InsertFolderInfo(string path, string dirName, long folderSize, int folderId)
		{
			sql = "insert into folder values(";
			strBuilder = new StringBuilder(sql);
			strBuilder.AppendFormat("{0},'{1}','{2}',{3},{4})", folderId, DatabaseAccess.QuoteString(path), DatabaseAccess.QuoteString(dirName), folderSize, parent_id);
			dbAccess.ExecuteSql(strBuilder.ToString()); //存储子目录信息
		}


		// Scan all directories
		public void ScanDirectories()
		{
			// Initializing
			dbAccess.BeginTransaction();
			// Check root is accessible or not

			try
			{
				// ScanFolder handles unreadable folders itself, so only other failures reach this
				// catch, and they undo every row written so far.
				ScanFolder(scanPath);
			}
			catch 
			{
				dbAccess.RollBackTransaction();
				throw;
			}
			dbAccess.CommitTransaction();
		}


		private void ScanFolder(string pathName)
		{
			DirectoryInfo folderMother = new DirectoryInfo(pathName);
			DirectoryInfo[] folderInfo;
			// Probing here lets an unreadable folder be skipped instead of ending the whole scan.
			// Such a folder adds 0 to its parent, gets no row and consumes no id.
			try
			{
				folderInfo = folderMother.GetDirectories();
				folderMother.GetFiles();
			}
			catch (Exception e)
			{
				MessageBox.Show("Error in ScanFolder: " + e.Message);
				
				//遇到了异常，跳过错误目录继续扫描
				direcotry_size = 0;
				return;
			}
			folderInfo = folderMother.GetDirectories();
			FileInfo[] theFileInf = folderMother.GetFiles();

			// The folder takes its id before its subfolders, so its files and its own row carry the same id
			int folderId = ++folder_id;
			int parentId = parent_id;
			// folder_size is shared and is overwritten by the recursion below, so its value is
			// copied into folderTotal before any child is scanned.
			folder_size = 0;
			// Deal with the files
			foreach (FileInfo file in theFileInf)
			{
				folder_size += file.Length;
				InsertFileInfo(file.Name, file.Length);
			}

			// Deal with the folder
			long folderTotal = folder_size;




			// Every file is inserted under folder_id before any child takes a new id.
			if (folderInfo.Length != 0)
			{

				// Scan the child folder recursively
				foreach (DirectoryInfo folder in folderInfo)
				{

					// parent_id is shared, so it is set for each child and restored afterwards,
					// because the child's own recursion changes it.
					parent_id = folderId;

					ScanFolder(folder.FullName);
					parent_id = parentId;
					folderTotal += direcotry_size;

				}
			}

			// The folder's row is written after its whole subtree, with the total including all
			// descendants; ids, by contrast, were given out parent first.
			InsertFolderInfo(folderMother.FullName, folderMother.Name, folderTotal, folderId);
			// Hands this folder's total to the caller
			direcotry_size = folderTotal;
		}


	}
}
