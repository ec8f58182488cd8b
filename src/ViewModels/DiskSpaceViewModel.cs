/*
 * Runs a drive-space scan for the UI and ties it to saved scan history. Setting Driver or MyDriver
 * records the target and calls SetHistory, which looks up the last history entry to fill
 * ScanedLastTime and HasHistory. ScanStartCmd opens a fresh database for the drive and runs the
 * Scan on a BackgroundWorker. The scan's progress callback updates Percent, FolderCount and
 * ScanedFolderPath, and the pause and stop commands reach the scan through its pauseFlag and
 * cancelFlag. A finished run raises OnDriveScanFinished and saves history, and ViewResultCmd later
 * reopens a saved history database and raises OnHistoryLinkClicked.
 */
#region

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using FENSAVEX.Core;
using FENSAVEX.Models;
using FENSAVEX.ViewModels.Base;
using TestDrive.Core;
using ICommand = System.Windows.Input.ICommand;

#endregion

// ReSharper disable once CheckNamespace

namespace FENSAVEX.ViewModels {
    internal class DiskSpaceViewModel : ViewModelBase {
        /// <summary>
        /// Runs backWorker_DoWork off the calling thread; BackgroundWorker.RunWorkerAsync throws
        /// InvalidOperationException if called while a run is still busy.
        /// </summary>
        private readonly BackgroundWorker backWorker = new BackgroundWorker();
        /// <summary>
        /// These events are raised with null arguments, except OnDeviceUnAvailable, which passes
        /// the DriveInfo as sender, and OnHistoryLinkClicked, which passes the history's drive name
        /// as sender.
        /// </summary>
        public EventHandler OnDriveScanFinished;
        public EventHandler OnDriveScanStarted;
        public EventHandler OnDriveScanCanceled;
        public EventHandler OnHistoryLinkClicked;
        public EventHandler OnSpacePanelClicked;
        public EventHandler OnDeviceUnAvailable;
        /// <summary>
        /// Handed to each Scan as scan.summary and reset at the start of every run; history entries
        /// are built from it in SetCurrentHistory and loaded into it in SetHistory.
        /// </summary>
        public SummaryInfo summary = new SummaryInfo();

        private Scan scan;
        private bool withHash;
        private string scanPath;
        private DriveInfo driver;
        /// <summary>
        /// Upper end of the progress the folder walk may report: DoWork sets it to 80 when
        /// GetHashType is true and to 100 otherwise, before each scan.
        /// </summary>
        private int percentage = 100;
        private int folderCount;
        /// <summary>
        /// App data folder with a trailing backslash, used as the prefix for history database paths
        /// in ViewResult.
        /// </summary>
        private string appPath = DatabaseAccess.GetAppDataPath() + "\\";
        private bool hasHistory;
        /// <summary>
        /// When true, history is looked up under "DropboxFolder" and MyDriver is used in place of
        /// Driver.
        /// </summary>
        public bool SelectMyDrive = false;
        private MyDriveInfo myDriver;
        private int percent;
        private string scanedFolderPath = "";
        private string scanedFolderCount = string.Format(Localize.GetStr("DiskSpacePage_ScannedFolderCount"), 0);
        private string scanedLastTime = string.Format(Localize.GetStr("DiskSpacePage_LastScanTime"), Localize.GetStr("DiskSpacePage_LastScanUnknown"));
        private bool isScanedPause;

        public DiskSpaceViewModel() {
            backWorker.WorkerReportsProgress = true;
            backWorker.DoWork += backWorker_DoWork;
            backWorker.RunWorkerCompleted += backWorker_RunWorkerCompleted;

            scanStartCmd = new RelayCommand(ScanStart_ExecuteCommand);
            scanPauseCmd = new RelayCommand(ScanPause_ExecuteCommand);
            scanStopCmd = new RelayCommand(ScanStop_ExecuteCommand);
            viewResultCmd = new RelayCommand(ViewResult_ExecuteCommand, ViewResult_CanExecuteCommand);
        }

        /// <summary>
        /// The command is enabled only after SetHistory found a history entry. The compressed copy,
        /// named like the database file without ".sqlite", is expanded to the .sqlite path first;
        /// any exception there is swallowed and the method goes on to open that path.
        /// </summary>
        private void ViewResult_ExecuteCommand(object obj) {
            ScanHistory sh;
            if (SelectMyDrive) {
                sh = FENSAVEXNode.HistoryManager.LoadHistory(appPath, "DropboxFolder", summary);
            } else {
                sh = FENSAVEXNode.HistoryManager.LoadHistory(appPath, Driver.Name, summary);
            }
            try {
                Compress.DecompressFile((DatabaseAccess.GetAppDataPath() + "\\" + sh.DatabaseTableName).Replace(".sqlite", ""),
                    DatabaseAccess.GetAppDataPath() + "\\" + sh.DatabaseTableName);
            } catch { }

            // An open database is kept only when its LastScanPath already names this target;
            // otherwise, or when none is open, a new DatabaseAccess is opened on the history file.
            if (FENSAVEXNode.DBAccess != null)
            {
                if (SelectMyDrive) {
                    if (FENSAVEXNode.DBAccess.LastScanPath != myDriver.Path) {
                        FENSAVEXNode.DBAccess = new DatabaseAccess(appPath + sh.DatabaseTableName);
                    }
                } else if (FENSAVEXNode.DBAccess.LastScanPath != Driver.Name) {
                    FENSAVEXNode.DBAccess = new DatabaseAccess(appPath + sh.DatabaseTableName);
                }
            } else {
                if (SelectMyDrive) {
                    // With no database open, the Dropbox case opens the fixed
                    // history_dropbox.sqlite name rather than the entry's table name.
                    FENSAVEXNode.DBAccess = new DatabaseAccess(appPath + "history_dropbox.sqlite");
                } else {
                    FENSAVEXNode.DBAccess = new DatabaseAccess(appPath + sh.DatabaseTableName);
                }
            }
            if (SelectMyDrive) {
                FENSAVEXNode.DBAccess.LastScanPath = myDriver.Name;
            } else {
                FENSAVEXNode.DBAccess.LastScanPath = Driver.Name;
            }

            // Set through the type name, so this is a static flag that applies to DatabaseAccess
            // as a whole, not only to the instance just opened.
            DatabaseAccess.isHistoryDB = true;

            if (OnHistoryLinkClicked != null) {
                OnHistoryLinkClicked(sh.DriveName, null);
            }
        }

        /// <summary>
        /// Each query with a Driver set runs SetHistory again, which rebuilds the history manager
        /// and rereads the ini file; with Driver null the last hasHistory value is returned
        /// unchanged.
        /// </summary>
        private bool ViewResult_CanExecuteCommand(object obj) {
            if (Driver != null)
                SetHistory();
            return hasHistory;
        }

        /// <summary>
        /// The database file name is scanPath with ":\" removed, so "C:\" gives history_C.sqlite.
        /// LastScanPath is cleared, so a later ViewResult finds it differs from the target's name
        /// and opens the history file instead of this database.
        /// </summary>
        private void ScanStart_ExecuteCommand(object obj) {
            scan = new Scan();
            folderCount = 0;
            FENSAVEXNode.DBAccess = new DatabaseAccess(DatabaseAccess.GetAppDataPath() + "\\history_" + scanPath.Replace(":\\", "") + ".sqlite", false);
            FENSAVEXNode.DBAccess.LastScanPath = "";
            if (OnDriveScanStarted != null) {
                OnDriveScanStarted(this, null);
            }
            // The scan, folderCount and the database must be set before this call, because DoWork
            // reads them on the worker thread.
            backWorker.RunWorkerAsync();
        }

        private void ScanPause_ExecuteCommand(object obj) {
            if (scan != null) {
                // Flips IsScanedPause, which also writes scan.pauseFlag, so Stop can clear it.
                IsScanedPause = !IsScanedPause;
            }
        }

        /// <summary>
        /// Clearing pause also writes scan.pauseFlag = false, and cancelFlag is set afterwards;
        /// DoWork turns cancelFlag into a cancelled result once the scan returns.
        /// </summary>
        private void ScanStop_ExecuteCommand(object obj) {
            if (scan != null) {
                IsScanedPause = false;
                scan.cancelFlag = true;
            }
        }

        // get true for hash scan ,get false for normal scan without hash
        private bool GetHashType() {
            IniFile inifile = new IniFile(DatabaseAccess.GetAppDataPath() + "\\configurationFile.ini");
            // A missing key reads as 0, so a normal scan is the default; any non-zero value
            // selects hashing.
            if (inifile.ReadInt("duplicates", "typeOfScan", 0) == 0) {
                return false;
            } else {
                return true;
            }
        }

        /// <summary>
        /// Runs on the worker thread with the Scan created in ScanStart. The assignment inside the
        /// if stores withHash and picks the progress ceiling in one step. driver is replaced
        /// through the field and not the Driver setter, so no readiness check or history reload
        /// happens here.
        /// </summary>
        private void backWorker_DoWork(object sender, DoWorkEventArgs e) {
            XEventHandler.ShouldRefresh(true);
            scan.OnScanFolderProgress += OnScanProgress;
            scan.OnScanDuplicateFiles += OnScanDuplicates;
            scan.OnPostScanFile += OnPostScan;
            if (withHash = GetHashType()) {
                percentage = 80;
            } else {
                percentage = 100;
            }
            if (summary == null) {
                summary = new SummaryInfo();
            }
            scan.summary = summary;
            scan.summary.ResetSummaryInfo();
            summary.ScanPath = scanPath;
            driver = new DriveInfo(scanPath);
            summary.ScanTime = DateTime.Now.ToString();
            // ShouldRefresh(false) must pair with the true set at the top on every exit, including
            // this early return.
            if (backWorker.CancellationPending) {
                XEventHandler.ShouldRefresh(false);
                return;
            }
		    Stopwatch stopWatch = new Stopwatch();
		    stopWatch.Start();
            // Local NTFS drives use the NTFS-specific scan. If it returns false, the folder count
            // is zeroed so the fallback StartScan counts from 0 again. Network drives and other
            // formats such as FAT32 go straight to StartScan.
            if (driver.DriveType.ToString() != "Network" && String.Compare(driver.DriveFormat, "ntfs", true) == 0) {
                LogWriter.Instance.WriteToLog("NTFS scan, driver letter {0}", driver.Name);
                if (!scan.StartScanNTFSDrive(driver.Name)) {
                    FolderCount = 0;
                    LogWriter.Instance.WriteToLog("NTFS scan failed, start normal scan, driver letter {0}", driver.Name);
                    scan.StartScan(driver.Name);
                }
            } else {
                LogWriter.Instance.WriteToLog("Normal scan drive, scan path {0} format {1}", driver.Name, driver.DriveFormat);
                scan.StartScan(driver.Name);
            }

            // e.Cancel makes RunWorkerCompleted see Cancelled, so no history is saved for the run.
            if (scan.cancelFlag) {
                e.Cancel = true;
            }

            XEventHandler.ShouldRefresh(false);
        }

        /// <summary>
        /// Called by the Scan on the worker thread. Progress is fileSize times the ceiling divided
        /// by used space (TotalSize minus AvailableFreeSpace). With 200 GB used, fileSize 50 GB and
        /// ceiling 80, that gives 50*80/200 = 20. When no space is used, 100 is taken so there is
        /// no division by zero. Non-Pro builds scale to 100 whatever the ceiling.
        /// </summary>
        private void OnScanProgress(long fileSize, string fileName) {
            if (!driver.IsReady) return;
            // This local hides the percent field; the test below compares it with the Percent
            // property.
            int percent = 0;
            if (driver.TotalSize != driver.AvailableFreeSpace) {
                if (Integrate.IsPro)
                    percent = (int)(fileSize * percentage / (driver.TotalSize - driver.AvailableFreeSpace));
                else
                    percent = (int)(fileSize * 100 / (driver.TotalSize - driver.AvailableFreeSpace));
            } else {
                percent = 100;
            }

            // Every callback adds one to the count, even when the percent does not change.
            FolderCount = folderCount + 1;

            // During a Pro hash scan, values above 80 are dropped, so the walk never moves the bar
            // past its ceiling.
            if (Integrate.IsPro && withHash && percent > 80)
                return;
            // The path is shown only when the percent changes, which keeps UI updates to about one
            // per percent step.
            if (percent != Percent) {
                Percent = percent;
                ScanedFolderPath = fileName;
            }
        }

        private void OnPostScan(long scanFileSize, string info) {
        }

        private void OnScanDuplicates(float scanFileNum, String fileName) {
        }
        
        /// <summary>
        /// An exception thrown in DoWork arrives as e.Error and is shown in a message box. A
        /// cancelled run raises OnDriveScanCanceled. Only a finished run sets 100%, raises
        /// OnDriveScanFinished and then saves history.
        /// </summary>
        private void backWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            if (e.Error != null) {
                MessageBox.Show(e.Error.Message);
            } else if (e.Cancelled) {
                if (OnDriveScanCanceled != null) {
                    OnDriveScanCanceled(sender, null);
                }
            } else {
                Percent = 100;
                if (OnDriveScanFinished != null) {
                    OnDriveScanFinished(this, null);
                }
                SaveHistory();
            }
        }

        /// <summary>
        /// Saves only when a database is open with unsaved changes, the ini allows saving results
        /// and the build is Pro. The in-memory database is synced to disk before the history entry
        /// is written.
        /// </summary>
        public void SaveHistory() {
            if (
                FENSAVEXNode.DBAccess != null && FENSAVEXNode.DBAccess.IsChanged && IniFile.Instance.NeedSaveResults() && Integrate.IsPro) {
                LogWriter.Instance.WriteToLog("save mem db");
                FENSAVEXNode.DBAccess.SyncMemDB();
                SetCurrentHistory(false);
            }
        }

        /// <summary>
        /// A 3-character path is a drive root such as "C:\", stored as history_C.sqlite; with
        /// folder true, a custom-folder entry is added too. Longer paths go to the Dropbox file
        /// when SelectMyDrive is set, else to the custom-folder file. An empty ScanPath records
        /// nothing and leaves RootPath unchanged.
        /// </summary>
        private void SetCurrentHistory(bool folder) {
            // ReSharper disable once InconsistentNaming
            string DriveName = summary.ScanPath;
            if (DriveName == "")
                return;

            FENSAVEXNode.RootPath = DriveName;

            string appPath = DatabaseAccess.GetAppDataPath() + "\\";
            ScanHistory sh;
            if (DriveName.Length == 3) {
                sh = new ScanHistory(DriveName, "history_" + DriveName.Replace(":\\", "") + ".sqlite", summary);
                FENSAVEXNode.HistoryManager.AddHistory(sh, appPath);
                if (folder) {
                    sh = new ScanHistory(DriveName, "history_customer_folder.sqlite", summary);
                    FENSAVEXNode.HistoryManager.AddHistory(sh, appPath, true);
                }
            } else {
                if (SelectMyDrive){
                    sh = new ScanHistory(DriveName, "history_Dropbox.sqlite", summary);
                    FENSAVEXNode.HistoryManager.AddHistory(true, sh, appPath);
                } else {
                    sh = new ScanHistory(DriveName, "history_customer_folder.sqlite", summary);
                    FENSAVEXNode.HistoryManager.AddHistory(sh, appPath, true);
                }
            }
        }

        public string ScanPath {
            get { return scanPath; }
        }

        /// <summary>
        /// A drive that is not ready raises OnDeviceUnAvailable and skips the history lookup, which
        /// leaves HasHistory as it was.
        /// </summary>
        public DriveInfo Driver {
            get { return driver; }
            set {
                driver = value;
                scanPath = driver != null ? driver.Name : null;
                ScanedFolderPath = scanPath;
                if (driver != null) {
                    if (!driver.IsReady) {
                        if (OnDeviceUnAvailable != null) {
                            OnDeviceUnAvailable(driver, new EventArgs());
                        }
                        return;
                    }
                    SetHistory();
                }
            }
        }

        /// <summary>
        /// Each write reformats the localized count text, which raises the ScanedFolderCount
        /// change.
        /// </summary>
        private int FolderCount {
            get { return folderCount; }
            set {
                folderCount = value;
                ScanedFolderCount = string.Format(Localize.GetStr("DiskSpacePage_ScannedFolderCount"), folderCount);
            }
        }

        /// <summary>
        /// The setter raises no change; SetHistory raises HasHistory itself.
        /// </summary>
        public bool HasHistory {
            get { return hasHistory; }
            set { hasHistory = value; }
        }

        public MyDriveInfo MyDriver {
            get { return myDriver; }
            set {
                myDriver = value;
                if (myDriver != null) {
                    SetHistory();
                }
            }
        }

        /// <summary>
        /// Values over 100 are stored as 100, so 130 becomes 100. The inequality test uses the raw
        /// value, so setting 130 while at 100 still raises a change.
        /// </summary>
        public int Percent {
            get { return percent; }
            set {
                if (percent != value) {
                    percent = value > 100 ? 100 : value;
                    OnPropertyChanged("Percent");
                }
            }
        }

        public string ScanedFolderPath {
            get { return scanedFolderPath; }
            set {
                if (scanedFolderPath != value) {
                    scanedFolderPath = value;
                    OnPropertyChanged("ScanedFolderPath");
                }
            }
        }

        public string ScanedFolderCount {
            get { return scanedFolderCount; }
            set {
                if (scanedFolderCount != value) {
                    scanedFolderCount = value;
                    OnPropertyChanged("ScanedFolderCount");
                }
            }
        }

        public string ScanedLastTime {
            get { return scanedLastTime; }
            set {
                if (scanedLastTime != value) {
                    scanedLastTime = value;
                    OnPropertyChanged("ScanedLastTime");
                }
            }
        }

        /// <summary>
        /// When a scan exists, the new value is also copied to scan.pauseFlag, so the running scan
        /// sees pause and resume.
        /// </summary>
        public bool IsScanedPause {
            get { return isScanedPause; }
            set {
                if (isScanedPause != value) {
                    isScanedPause = value;
                    if (scan != null) {
                        scan.pauseFlag = isScanedPause;
                    }
                    OnPropertyChanged("IsScanedPause");
                }
            }
        }

        private readonly ICommand scanStartCmd;
        public ICommand ScanStartCmd {
            get { return scanStartCmd; }
        }

        private readonly ICommand scanStopCmd;
        public ICommand ScanStopCmd {
            get { return scanStopCmd; }
        }

        private readonly ICommand scanPauseCmd;
        public ICommand ScanPauseCmd {
            get { return scanPauseCmd; }
        }

        private readonly ICommand viewResultCmd;
        public ICommand ViewResultCmd {
            get { return viewResultCmd; }
        }

        /// <summary>
        /// FENSAVEXNode.HistoryManager is recreated on each call. History is reported only when
        /// saveResults is on (default true) and the build is Pro. The lookup key is "DropboxFolder"
        /// when SelectMyDrive is set, else the drive's root name. A found entry supplies the last
        /// scan time; without one the text falls back to the unknown string.
        /// </summary>
        private void SetHistory() {
            IniFile ini = new IniFile(DatabaseAccess.GetIniPath());
            FENSAVEXNode.HistoryManager = new ScanHistoryManager();
            if (ini.ReadBool("general", "saveResults", true) == false ||
                !Integrate.IsPro) {
                hasHistory = false;
                OnPropertyChanged("HasHistory");
                return;
            }
            string appPath = DatabaseAccess.GetAppDataPath() + "\\";
            ScanHistory sh;
            if (SelectMyDrive) {
                sh = FENSAVEXNode.HistoryManager.LoadHistory(appPath, "DropboxFolder", summary);
            } else {
                sh = FENSAVEXNode.HistoryManager.LoadHistory(appPath, driver.Name, summary);
            }
            if (sh == null) {
                ScanedLastTime = string.Format(Localize.GetStr("DiskSpacePage_LastScanTime"), Localize.GetStr("DiskSpacePage_LastScanUnknown"));
                hasHistory = false;
                OnPropertyChanged("HasHistory");
                return;
            }
            ScanedLastTime = string.Format(Localize.GetStr("DiskSpacePage_LastScanTime"), sh.ScanTime);
            hasHistory = true;
            OnPropertyChanged("HasHistory");
        }
    }
}
