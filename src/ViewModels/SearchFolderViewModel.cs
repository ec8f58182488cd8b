/*
 * Scans a folder or drive path on a BackgroundWorker, shows progress, and records the result as
 * scan history. Start saves the path to the ini file, creates a new Scan and runs DoWork; pressing
 * start while busy cancels instead. DoWork opens a new DatabaseAccess on
 * history_customer_folder.sqlite and uses an NTFS scan for local NTFS root drives, falling back to
 * the normal scan. Completion raises the canceled or finished event, and a finished scan saves
 * history. The methods share and replace static state on FENSAVEXNode (DBAccess, HistoryManager,
 * RootPath).
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.IO;
using System.ComponentModel;
using FENSAVEX.Core;
using FENSAVEX.ViewModels.Base;
using FENSAVEX.Models;
using TestDrive.Core;

namespace FENSAVEX.ViewModels
{
    class SearchFolderViewModel : ViewModelBase
    {       

        /// <summary>
        /// Null until the first start and replaced by a new Scan on each start; the pause and stop
        /// commands do nothing while it is null.
        /// </summary>
        private Scan scan = null;
        private BackgroundWorker backWorker = new BackgroundWorker();        
        /// <summary>
        /// Checked only for non-root paths in SetCurrentHistory, where it selects a separate
        /// history database file and a different AddHistory overload.
        /// </summary>
        public bool SelectMyDrive = false;
        /// <summary>
        /// Handed to each Scan and reset in DoWork, then read by SetCurrentHistory for the path and
        /// time; ViewResult also passes it to LoadHistory.
        /// </summary>
        public SummaryInfo summary = new SummaryInfo();

        public EventHandler OnDriveScanFinished = null;
        public EventHandler OnDriveScanStarted = null;
        public EventHandler OnDriveScanCanceled = null;
        public EventHandler OnHistoryLinkClicked = null;
        public SearchFolderViewModel()
        {
            // Runs before the commands are built. Each call replaces FENSAVEXNode.HistoryManager with a
            // new instance and reloads the saved history.
            SetHistory();
            backWorker.WorkerReportsProgress = true;
            backWorker.WorkerSupportsCancellation = true;
            backWorker.DoWork += new DoWorkEventHandler(backWorker_DoWork);
            backWorker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(backWorker_RunWorkerCompleted);

            scanStartCmd = new RelayCommand(ScanStart_ExecuteCommand);
            scanPauseCmd = new RelayCommand(ScanPause_ExecuteCommand);
            scanStopCmd = new RelayCommand(ScanStop_ExecuteCommand);

            // Restores the last scanned path from the ini file, defaulting to c:\\ when none is
            // stored.
            IniFile ini = new IniFile(DatabaseAccess.GetIniPath());
            this.ScanPath = ini.ReadString("general", "lastscanpath", "c:\\");
            // The CanExecute handler reloads history every time the command is queried.
            viewResultCmd = new RelayCommand(ViewResult_ExecuteCommand, ViewResult_CanExecuteCommand);                      
        }

        /// <summary>
        /// This initial text is overwritten by SetHistory in the constructor whenever a saved
        /// history exists.
        /// </summary>
        private string scanedLastTime = "LAST SCAN: 2001/1/1/ 19:42:51";
        public string ScanedLastTime
        {
            get
            {
                return scanedLastTime;
            }
            set
            {
                if (scanedLastTime != value)
                {
                    scanedLastTime = value;
                    OnPropertyChanged("ScanedLastTime");
                }
            }
        }
        private int folderCount = 0;        
        /// <summary>
        /// The setter rebuilds the localized counter label; for example, 5 becomes the
        /// SearchFolder_ScannedFolderCount text formatted with 5. It is set from OnScanProgress
        /// during a scan.
        /// </summary>
        int FolderCount
        {
            get
            {
                return folderCount;
            }
            set
            {
                folderCount = value;                
                ScanedFolderCount = string.Format( Localize.GetStr("SearchFolder_ScannedFolderCount") , folderCount);
            }
        }
      

        private string scanPath = "C:\\";
        public string ScanPath
        {
            get
            {
                return scanPath;
            }
            set
            {
                scanPath = value;
                OnPropertyChanged("ScanPath");
            }
        }

        private string scanedFolderPath = "C:\\";
        public string ScanedFolderPath
        { 
            get
            {
                return scanedFolderPath;
            }
            set
            {
                if (scanedFolderPath != value)
                {
                    scanedFolderPath = value;
                    OnPropertyChanged("ScanedFolderPath");
                }
            }
        }

        /// <summary>
        /// Starts as the counter label formatted with 0, matching the reset done on each start.
        /// </summary>
        private string scanedFolderCount = string.Format(Localize.GetStr("SearchFolder_ScannedFolderCount"), 0);
        public string ScanedFolderCount
        {
            get
            {
                return scanedFolderCount;
            }
            set
            {
                if (scanedFolderCount != value)
                {
                    scanedFolderCount = value;
                    OnPropertyChanged("ScanedFolderCount");
                }
            }
        }

        private bool isScanedPause = false;      
        
        public bool IsScanedPause
        {
            get
            {
                return isScanedPause;
            }
            // A change is copied to scan.pauseFlag so a running scan sees it.
            set
            {
                if (isScanedPause != value)
                {
                    isScanedPause = value;
                    if (scan != null)
                        scan.pauseFlag = isScanedPause;
                    OnPropertyChanged("IsScanedPause");
                }
            }
        } 
 

        private readonly ICommand scanStartCmd;
        private readonly ICommand scanPauseCmd;
        private readonly ICommand scanStopCmd;

        public ICommand ScanStartCmd
        {
            get
            {
                return scanStartCmd;
            }
        }

        public ICommand ScanStopCmd
        {
            get
            {
                return scanStopCmd;
            }
        }

        public ICommand ScanPauseCmd
        {
            get
            {
                return scanPauseCmd;
            }
        }   

        private string lastScanFolder;
        public string LastScanFolder
        {
            get 
            {
                return lastScanFolder;
            }
            set
            {
                lastScanFolder = value;
            }
        }

        private readonly ICommand viewResultCmd;
        public ICommand ViewResultCmd
        {
            get
            {
                return viewResultCmd;
            }
        }

        private void ViewResult_ExecuteCommand(object obj)
        {
            ScanHistory history;           

            // The saved CustomerFolder history is loaded, and this object's shared summary is
            // passed in.
            history = FENSAVEXNode.HistoryManager.LoadHistory(DatabaseAccess.GetAppDataPath() + "\\", "CustomerFolder",summary);

            try
            {
                // The stored file, whose name is the table name without .sqlite, is decompressed
                // to the .sqlite path; any failure is swallowed and that path is opened anyway.
                Compress.DecompressFile((DatabaseAccess.GetAppDataPath() + "\\" + history.DatabaseTableName).Replace(".sqlite", ""), DatabaseAccess.GetAppDataPath() + "\\" + history.DatabaseTableName);
            }
            catch { }

            // Switches the shared database to the history file and sets isHistoryDB before handing
            // the drive name to listeners as the event sender.
            FENSAVEXNode.DBAccess = new DatabaseAccess(DatabaseAccess.GetAppDataPath() + "\\" + history.DatabaseTableName);                                  
            DatabaseAccess.isHistoryDB = true;
            if (OnHistoryLinkClicked != null)
            {
                OnHistoryLinkClicked(history.DriveName, null);
            }
        }

        private bool hasHistory = false;
        public bool HasHistory
        {
            get
            {
                return hasHistory;
            }
            set
            {
                hasHistory = value;
            }
        }
        
        private bool ViewResult_CanExecuteCommand(object obj)
        {
            // Every CanExecute query runs SetHistory, which builds a new HistoryManager and
            // rereads the ini file and saved history before hasHistory is returned.
            if (ScanPath != null)
            {
                SetHistory();
            }
            return hasHistory;
        } 
        
        private void ScanStart_ExecuteCommand(object obj)
        {
            DirectoryInfo info = null;
            try
            {
                // The DirectoryInfo constructor throws on a malformed path, which is shown as an
                // error. The ini write happens before the Exists check, so a missing folder is
                // still remembered while the start does nothing.
                info = new DirectoryInfo(scanPath);
                IniFile ini = new IniFile(DatabaseAccess.GetIniPath());
                ini.WriteString("general", "lastscanpath", ScanPath);
            }
            catch (Exception e)
            {
                FENSAVEXDrawing.ErrMsg(e.Message);
                return;                 
            }
            if (!info.Exists)
                return;
            string pathOrg = null;            
            // A trailing backslash is trimmed except on a root. For example, "D:\\" becomes "D:"
            // and then "D:\\" again, while "C:\\Data\\" becomes "C:\\Data".
            if (info.FullName.EndsWith("\\"))
            {
                pathOrg = info.FullName.TrimEnd('\\');                
                if (pathOrg.EndsWith(":")) pathOrg += "\\";
                info = new DirectoryInfo(pathOrg);                
            }                  
            // The same command toggles. When idle it starts a scan; when busy it cancels both the
            // worker and the current Scan.
            if (!backWorker.IsBusy)
            {                
                scan = new Scan();                
                // Resetting the count also resets the counter label before listeners hear the scan
                // started.
                FolderCount = 0;                
                if (OnDriveScanStarted != null)
                {                    
                    OnDriveScanStarted(this, null);
                }                
                backWorker.RunWorkerAsync();
                
            }
            else
            {
                backWorker.CancelAsync();
                if (scan != null)
                {
                    scan.CancelScan();
                }
            }           
        }

        private void ScanPause_ExecuteCommand(object obj)
        {            
            // Toggles only when a scan exists; the IsScanedPause setter passes the new state to
            // the scan.
            if (scan != null)
                IsScanedPause = !IsScanedPause;
        }
        private void ScanStop_ExecuteCommand(object obj)
        { 
            if (scan != null)
            {
                // Clears the pause and sets cancelFlag. DoWork marks the run cancelled when it
                // sees that flag after the scan returns.
                IsScanedPause = false;
                scan.cancelFlag = true;
            }
        }

        private void backWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Refresh is switched on here and switched off again on every return path below.
            XEventHandler.ShouldRefresh(true);

            // A Scan that is already over ends the run as cancelled without touching the database.
            if (scan.IsOver)
            {
                XEventHandler.ShouldRefresh(false);
                e.Cancel = true;                
                return;
            }                        
            // Each run replaces the shared database with a new one on the customer-folder history
            // file and records the scanned path on it.
            FENSAVEXNode.DBAccess = new DatabaseAccess(DatabaseAccess.GetAppDataPath() + "\\history_customer_folder.sqlite", false );
            FENSAVEXNode.DBAccess.LastScanPath = scanPath;           
            scan.summary = summary;
            scan.summary.ResetSummaryInfo();
            // Each start creates a new Scan, so these handlers are attached once per Scan
            // instance.
            scan.OnScanFolderProgress += new Scan.ScanFolderProgressEvent(OnScanProgress);            
            scan.OnScanDuplicateFiles += new Scan.ScanDuplicateFilesEvent(OnScanDuplicates); 
            scan.OnPostScanFile += new Scan.PostScanFileEvent(OnPostScan);            
            summary.ScanPath = scanPath;            
            summary.ScanTime = DateTime.Now.ToString();                                                    
            DriveInfo scanDrive = null;            
            // Only three-character paths such as "C:\\" are tried as drives. An exception from
            // DriveInfo is swallowed, and the run then continues as a normal scan unless scanDrive
            // was already assigned.
            if (isDrive(scanPath))            
            {
                try
                {
                    scanDrive = new DriveInfo(summary.ScanPath);
                    // A drive that is not ready is reported as cancelled, so completion skips
                    // the finished path and SaveHistory.
                    if (scanDrive == null || !scanDrive.IsReady) 
                    {
                        XEventHandler.ShouldRefresh(false);
                        e.Cancel = true;
                        return;
                    }
                    LogWriter.Instance.WriteToLog("Scan drive {0}", scanDrive.Name);
                }
                catch { }
            }
            // The NTFS scan is used only for a non-network drive whose format compares equal to
            // "ntfs", ignoring case. If it returns false, the count is reset and the normal scan
            // runs on the drive name.
            if (scanDrive != null && scanDrive.DriveType.ToString() != "Network" && string.Compare(scanDrive.DriveFormat, "ntfs", true) == 0)
            {                
                LogWriter.Instance.WriteToLog("NTFS scan, driver letter {0}", scanDrive.Name);                
                if (!scan.StartScanNTFSDrive(scanDrive.Name))
                {                    
                    FolderCount = 0;
                    LogWriter.Instance.WriteToLog("NTFS scan failed, start normal scan, driver letter {0}", scanDrive.Name);                    
                    scan.StartScan(scanDrive.Name);
                }
            }
            else
            {
                LogWriter.Instance.WriteToLog("Normal scan folder, scan path {0}", scanPath);                
                scan.StartScan(scanPath);
            }
           
            // A stop request sets cancelFlag, so the completed handler takes its cancelled branch.
            if (scan.cancelFlag)
            {
                e.Cancel = true;
            }
            XEventHandler.ShouldRefresh(false); 
        }

        private void OnScanProgress(long fileSize, string fileName)
        {
            // Each progress callback counts as one folder, and its name becomes the displayed
            // current path.
            FolderCount = folderCount + 1;            
            ScanedFolderPath = fileName;
        }

        private void OnPostScan(long scanFileSize, string info)
        {
        }
        private void OnScanDuplicates(float scanFileNum, string fileName)
        {
        }

        /// <summary>
        /// An error shows a message box and raises nothing. A cancellation raises
        /// OnDriveScanCanceled with the worker as sender. Otherwise listeners hear the scan
        /// finished before SaveHistory runs.
        /// </summary>
        private void backWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
            }
            else if (e.Cancelled)
            {
                if (OnDriveScanCanceled != null)
                {
                    OnDriveScanCanceled(sender, null);
                    
                }
            }
            else
            {
                if (OnDriveScanFinished != null)
                {
                    OnDriveScanFinished(this, null);
                }
                SaveHistory();
            }
        }

        public void SaveHistory()
        {
            // Saves only when the database changed, the ini setting asks for saved results, and
            // the Pro flag is set. The in-memory database is synced first, then the history
            // entries are recorded.
            if (FENSAVEXNode.DBAccess != null &&
                (FENSAVEXNode.DBAccess.IsChanged && IniFile.Instance.NeedSaveResults() && Integrate.IsPro))
            {
                 LogWriter.Instance.WriteToLog("save mem db"); 
                FENSAVEXNode.DBAccess.SyncMemDB(); 
                SetCurrentHistory(true);
            }
        }

        
        private void SetCurrentHistory(bool folder)
        {
            ScanHistory history;           
            string path = summary.ScanPath;
            // A scan with an empty path records no history and leaves RootPath unchanged.
            if (path == "") return;

            FENSAVEXNode.RootPath = path;            
            string dataPath = DatabaseAccess.GetAppDataPath() + "\\";            
            // A three-character path is treated as a drive root. For example, "D:\\" gives
            // history_D.sqlite, and with folder set a customer-folder entry is added as well.
            if (path.Length == 3)
            {                                
                history = new ScanHistory(path, "history_" + path.Replace(":\\", "") + ".sqlite", summary);
                FENSAVEXNode.HistoryManager.AddHistory(history, dataPath);                
                if (folder)
                {
                    history = new ScanHistory(path, "history_customer_folder.sqlite", summary);
                    FENSAVEXNode.HistoryManager.AddHistory(history, dataPath, true);                                     
                }
            }
            else
            {
                // Other paths get a single entry in one of two history files, chosen by
                // SelectMyDrive.
                if (SelectMyDrive)
                {
                    history = new ScanHistory(path, "history_Dropbox.sqlite", summary);
                    FENSAVEXNode.HistoryManager.AddHistory(true, history, dataPath);
                }
                else
                {
                    history = new ScanHistory(path, "history_customer_folder.sqlite", summary);
                    FENSAVEXNode.HistoryManager.AddHistory(history, dataPath, true);                    
                }
            }
        }

        

        private void SetHistory()
        {
            IniFile ini = new IniFile(DatabaseAccess.GetIniPath());    
            // Replaces the shared history manager every time, discarding any history it had
            // already loaded.
            FENSAVEXNode.HistoryManager = new ScanHistoryManager();
            bool isSave = ini.ReadBool("general", "saveResults", true);
            // A fresh SummaryInfo is passed here, so loading for this check leaves the shared
            // summary alone.
            ScanHistory history = FENSAVEXNode.HistoryManager.LoadHistory(DatabaseAccess.GetAppDataPath() + "\\", "CustomerFolder", new SummaryInfo());            
            // With saving off or the Pro flag unset, HasHistory is false even when a history file
            // exists.
            if (!isSave || !Integrate.IsPro)
            {                
                hasHistory = false;
                this.OnPropertyChanged("HasHistory");
                return;                
            }
            if (history == null)
            {                                
                hasHistory = false;
                this.OnPropertyChanged("HasHistory");
                return;
            }
            else
            {
                // The last-scan text is taken from the loaded history's ScanTime.
                ScanedLastTime = string.Format("LAST SCAN: {0}", history.ScanTime);
                hasHistory = true;
                this.OnPropertyChanged("HasHistory");
            }
        }

      private bool isDrive(string path)
        {
            bool isDrive = false;

            // Length alone decides: "C:\\" counts as a drive, "C:" does not.
            if (path.Length == 3)
            {
                isDrive = true;
            }

            return isDrive;
        }

    }
}
