/*
 * Sets up and drives the application's main window. The constructor checks that the roaming
 * application-data folder can be read, prepares the per-user data folder (seed files plus a
 * default config on first run), checks registration and trial state, and subscribes to scan-state
 * changes. Window_Loaded then adjusts the trial UI, shows DiskSpacePage in the frame, loads
 * filters, checks for updates and starts a scan if a path was passed on the command line. Pages
 * are created by reflection, toolbar buttons are looked up by name in the window template, and
 * closing the window saves the in-memory database when it has changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using FENSAVEX.Core;
using FENSAVEX.GUI;
using FENSAVEX.ViewModels;
using FENSAVEX.Views;
using TestDrive.Core;

namespace FENSAVEX
{
    public partial class MainWindow : Window
    {
        public static IntPtr MainWindowHandler = new IntPtr(0);
        bool m_IsPurchased = false;
        /// <summary>
        /// Seed files that CopyDataToDataPath copies from the application folder into the per-user
        /// data folder; a copy that already exists in the data folder is kept as it is.
        /// </summary>
        private String[] needCopiedFiles = {"configurationFile.ini","customFilter.ini","color.ini","myDatabaseFile.sqlite"};
        /// <summary>
        /// Holds at most the first command-line argument; an empty string means no path was given,
        /// which Window_Loaded tests before it starts a scan.
        /// </summary>
        public String[] param = { "" };
        private string ProductNameStr;
        private string downloadNewVesionURL;
        SummaryInfo summary;

        public SummaryInfo Summary
        {
            get
            {
                return summary;
            }
            set
            {
                summary = value;
            }
        }
        /// <summary>
        /// Parallel lists indexed by IndexAD; RefreshAD advances the index and wraps it back to 0
        /// at the end.
        /// </summary>
        private List<Image> arrayAD = new List<Image>();
        private List<int> arrayDuration = new List<int>();
        private List<String> arrayUrl = new List<String>();
        int IndexAD = 0;

        /// <summary>
        /// Returns false if reading the folder's access-control list throws for any reason, such as
        /// a missing folder or denied access, and true otherwise.
        /// </summary>
        private bool CheckAccessControl(string path)
        {
            try
            {
                Directory.GetAccessControl(path);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Looks for the language file in the application folder; for example, language "en" gives
        /// "&lt;app&gt;\localize_en.ini". If it is missing, an error is shown and the application
        /// shuts down.
        /// </summary>
        private void CheckCoreFile()
        {
            String language = Register.GetLanguage();
            if (!File.Exists(DatabaseAccess.GetAppPath() + "\\localize_" + language + ".ini"))
            {
                MessageBox.Show("Data lost, recover data after re-install.","Error",MessageBoxButton.OK,MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// The config file is tested before copying, so ModifyConfigFile writes defaults only when
        /// no config existed beforehand. Testing after CopyDataToDataPath could find a freshly
        /// copied file and skip the defaults.
        /// </summary>
        private void SetDataPath()
        {
            if (!Directory.Exists(DatabaseAccess.GetAppDataPath()))
            {
                Directory.CreateDirectory(DatabaseAccess.GetAppDataPath());
            }
            bool noConfigfile = false;
            if (!File.Exists(DatabaseAccess.GetIniPath()))
            {
                noConfigfile = true;
            }
            CopyDataToDataPath(DatabaseAccess.GetAppDataPath());
            if (noConfigfile)
            {
                ModifyConfigFile(DatabaseAccess.GetIniPath());
            }
        }

        /// <summary>
        /// Copies each file only when the source exists and the destination does not, with
        /// overwrite off. Each copy has its own try, so a failure on one file does not stop the
        /// others.
        /// </summary>
        private void CopyDataToDataPath(string copyDestPath)
        {
            for (int i = 0; i < needCopiedFiles.Length; ++i)
            {//skip exception
                try
                {
                    if (File.Exists(DatabaseAccess.GetAppPath() + @"\" + needCopiedFiles[i]) && !(File.Exists(copyDestPath +@"\"+ needCopiedFiles[i])))
                    {
                        File.Copy(DatabaseAccess.GetAppPath() + @"\" + needCopiedFiles[i], copyDestPath + @"\" + needCopiedFiles[i], false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds a '|'-separated list of folders to exclude from duplicate scans, then writes it
        /// with the default scan type, update check and in-memory database settings.
        /// </summary>
        private void ModifyConfigFile(string conFilePath)
        {
            IniFile file = new IniFile(conFilePath);
            //exclude
            string excludeFolders = "";
            excludeFolders = excludeFolders + "|" + Environment.GetEnvironmentVariable("WINDIR");
            string programPath = Environment.GetEnvironmentVariable("PROGRAMFILES");
            excludeFolders = excludeFolders + "|" + programPath;
            // Adds the other Program Files variant: "C:\Program Files (x86)" also adds "C:\Program
            // Files", and "C:\Program Files" also adds "C:\Program Files (x86)".
            if (programPath.EndsWith(" (x86)"))
            {
                excludeFolders = excludeFolders + "|" + programPath.Replace(" (x86)", "");
            }
            else
            {
                excludeFolders = excludeFolders + "|" + programPath + " (x86)";
            }
            excludeFolders = GetExcludePath(excludeFolders);
            // Every piece starts with '|', so trimming removes only the leading one:
            // "|C:\Windows|C:\Program Files" becomes "C:\Windows|C:\Program Files".
            excludeFolders = excludeFolders.Trim(new char[1] { '|' });
            file.WriteString("duplicates", "excludeFolder", excludeFolders);
            file.WriteInt("duplicates", "typeOfScan", 0);
            file.WriteBool("general", "checkversion", true);
            file.WriteBool("general", "IsUseMemDB", true);
        }

        /// <summary>
        /// Appends per-drive system folders chosen by OS version. NT 5.1 uses the RECYCLER form,
        /// 6.0 and 6.1 use the $Recycle.Bin form, and any other major version, such as 10, falls to
        /// the default RECYCLER form. NT 5.0, 5.2, 6.2 and 6.3 add nothing, and non-NT platforms
        /// use the RECYCLER form.
        /// </summary>
        private string GetExcludePath(string result)
        {
            OperatingSystem os = Environment.OSVersion;
            PlatformID pid = os.Platform;
            if (pid == PlatformID.Win32NT)
            {
                int major = os.Version.Major;
                switch (major)
                {
                    case 5:
                        {
                            major = os.Version.Minor;
                            if (major == 1)
                            {
                                result += GetRecyclePathOfXP();
                            }
                            break;
                        }
                    case 6:
                        {
                            major = os.Version.Minor;
                            switch (major)
                            {
                                case 0:
                                    {
                                        result += GetRecyclePathOfVista();
                                        break;
                                    }
                                case 1:
                                    {
                                        result += GetRecyclePathOfWin7();
                                        break;
                                    }
                            }
                            break;
                        }
                    default:
                        {
                            result += GetRecyclePathOfXP();
                            break;
                        }
                }
            }
            else
            {
                result += GetRecyclePathOfXP();
            }
            return result;
        }

        /// <summary>
        /// Only ready drives that are not CD-ROM, removable or unknown are included. drive.Name
        /// already ends in a backslash, so "C:\" gives "|C:\System Volume Information|C:\RECYCLER".
        /// </summary>
        private string GetRecyclePathOfXP()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();

            string excludePath = "";

            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady)
                {
                    if (drive.DriveType != DriveType.CDRom && drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.Unknown)
                    {
                        excludePath = excludePath + "|" + drive.Name + "System Volume Information";
                        excludePath = excludePath + "|" + drive.Name + "RECYCLER";
                    }
                }
            }
            return excludePath;
        }
        /// <summary>
        /// Same drive filter as the RECYCLER form, but the recycle folder is "$Recycle.Bin", for
        /// example "|C:\$Recycle.Bin".
        /// </summary>
        private string GetRecyclePathOfVista()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();

            String excludePath = "";

            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady)
                {
                    if (drive.DriveType != DriveType.CDRom && drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.Unknown)
                    {
                        excludePath = excludePath + "|" + drive.Name + "System Volume Information";
                        excludePath = excludePath + "|" + drive.Name + "$Recycle.Bin";
                    }
                }
            }
            return excludePath;
        }
        /// <summary>
        /// Builds the same string as GetRecyclePathOfVista.
        /// </summary>
        private string GetRecyclePathOfWin7()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();

            String excludePath = "";

            foreach (DriveInfo drive in drives)
            {
                if (drive.IsReady)
                {
                    if (drive.DriveType != DriveType.CDRom && drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.Unknown)
                    {
                        excludePath = excludePath + "|" + drive.Name + "System Volume Information";
                        excludePath = excludePath + "|" + drive.Name + "$Recycle.Bin";
                    }
                }
            }
            return excludePath;
        }
        private void SetPro()
        {
        }
        /// <summary>
        /// On first run (no saved date), a failed permission check shows a warning and ends the
        /// process; otherwise the date is saved. A stored email and serial that validate return at
        /// once. A stored but invalid serial, or a run period of 15 or more, opens a modal
        /// RegisterDialog with IsExit preset to true, and the process exits unless the dialog
        /// clears it. Example: 9 days used with no serial returns with no dialog, while 15 days
        /// opens it.
        /// </summary>
        public void CheckValidate()
        {
            Register RegisterManager = new Register();
            if (!RegisterManager.IsDateExist())
            {
                Integrate integrate = new Integrate(" ", " ");
                if (!integrate.CheckPermission())
                {
                    // On a major version above 5 with UAC reported as disabled, the UAC message is
                    // shown; in every other case the plain no-permission message is used.
                    if (!Register.IsUACEnabledOS() && Environment.OSVersion.Version.Major > 5)
                    {
                        MessageBox.Show(Localize.GetStr("UACMsg"), "Warnning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        MessageBox.Show(Localize.GetStr("NoPermissionMsg"), "Warnning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    Environment.Exit(0);
                }
                RegisterManager.SaveDate();
            }
            // A negative period is treated as the full 15 days, so it counts as an expired trial.
            int used = (int)RegisterManager.GetRunPeriod();
            if (used < 0)
            {
                used = 15;
            }
            String email = RegisterManager.GetEmail(false);
            String localSerial = RegisterManager.GetLocalSerial();
            if (email != null && localSerial != null && RegisterManager.ValidateSerial(email, localSerial))
            {
                return;
            }
            // When email and serial are both present, the first clause is true here because
            // ValidateSerial already failed above.
            if ((email != null && localSerial != null && !RegisterManager.ValidateSerial(email, localSerial)) || used >= 15)
            {
                RegisterDialog dialog = new RegisterDialog();
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.IsExit = true;
                dialog.ShowDialog();
                if (dialog.IsExit)
                {
                    Environment.Exit(0);
                }
            }
        }
        private void SetUI()
        {
        }
        /// <summary>
        /// Order matters: the access check runs before anything writes to the data folder, and
        /// registry and data-folder setup run before InitializeComponent. GetHaveTry runs before
        /// IsPro is read, so the registration check and the product name follow its result.
        /// </summary>
        public MainWindow(String[] args)
        {
            DesktopBridge.Helpers objHelpers = new DesktopBridge.Helpers();

            if (!CheckAccessControl(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)))
            {
                MessageBox.Show(string.Format(Localize.GetStr("MainWindow_DenyMessage"), DatabaseAccess.GetAppDataPath()), Localize.GetStr("War"), MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // Exits with code -1 right after the warning, so nothing later in the constructor
                // runs when the folder is unreadable.
                Environment.Exit(-1);
            }
            Integrate.InitRegistry();
            SetDataPath();
            InitializeComponent();

            SetPro();
            Integrate.GetHaveTry();
            if (Integrate.IsPro)
            {
                CheckValidate();
                ProductNameStr = "Disk Space Fan 5";
            }
            else
            {
                ProductNameStr = "Disk Space Fan 5 Free";
            }

            summary = new SummaryInfo();
            downloadNewVesionURL = "http://www.vendor.example";

            if (args.Length != 0)
            {
                // Copies at most param.Length elements, which is one, so only the first argument
                // is kept.
                Array.Copy(args, param, Math.Min(args.Length, param.Length));
            }

            SetUI();

            // Marshals each scan-state change onto this window's UI thread. Dispatcher.Invoke
            // blocks the raising thread until Refresh finishes, and any exception from the call is
            // swallowed.
            TestDrive.Core.XEventHandler.ScanningChanged += (scanning) =>
            {
                try
                {
                    Dispatcher.Invoke(
                        new System.Action(
                            () =>
                            {
                                Refresh(scanning);
                            }));
                }
                catch (System.Exception)
                {
                }
            };
        }
        private void Refresh(bool scanning)
        {
            DisableMenuButtons(scanning);
        }
        /// <summary>
        /// Enables the five toolbar buttons when no scan is running and disables them during a
        /// scan. A name that is not found in the template, or is not a Button, is skipped.
        /// </summary>
        private void DisableMenuButtons(bool scanning)
        {
            Object uiObj;
            uiObj = this.Template.FindName("RootDiskButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).IsEnabled = !scanning;
            }

            uiObj = this.Template.FindName("SettingsButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).IsEnabled = !scanning;
            }

            uiObj = this.Template.FindName("PurchaseButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).IsEnabled = !scanning;
            }

            uiObj = this.Template.FindName("RegisterButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).IsEnabled = !scanning;
            }
            uiObj = this.Template.FindName("helpMenuButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).IsEnabled = !scanning;
            }
        }
        /// <summary>
        /// Depth-first, pre-order search. Each child is tested before its own subtree, and a whole
        /// subtree is searched before the next sibling, so the first match in that order is
        /// returned. Returns null when there is no match.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }
        private void InitControlsText()
        {
            Object uiObj;
            uiObj = this.Template.FindName("BackButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).Content = "bb";
            }
        }
        private void InitToolbar()
        {
        }

        private void ShowDriveList()
        {
            DriveInfo[] drives = DriveInfo.GetDrives();

            foreach (DriveInfo drive in drives)
            {
                if (drive.Name == "A:\\")
                    continue;
            }
        }

        /// <summary>
        /// The argument says whether to disable, so IsEnabled gets its negation: true disables the
        /// button.
        /// </summary>
        public void DisableBackButton(bool disable)
        {
            Object uiObj;
            uiObj = this.Template.FindName("BackButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).IsEnabled = !disable;
            }
        }
        public void DisableForwardButton(bool disable)
        {
            Object uiObj;
            uiObj = this.Template.FindName("ForwardButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).IsEnabled = !disable;
            }
        }
        private void SetDefaultSpacePanel()
        {
        }
        /// <summary>
        /// Loads the filter names. If the filter file is missing, it is first replaced by the
        /// template (overwrite on). If the first name is "None", it is renamed to the localized
        /// select-filter label, and the names list and a section of that name are written back to
        /// the file.
        /// </summary>
        private void AutoLoadFilter()
        {
            String filterAddString = Localize.GetStr("AddFilter");
            String filterEditString = Localize.GetStr("ConfigFilter");
            String path = DatabaseAccess.GetFilterPath();
            String templatePah = DatabaseAccess.GetFilterTemplatePath();

            FileInfo fi = new FileInfo(path);
            string[] filtersArray = null;

            if (fi.Exists)
            {
                filtersArray = FileFilter.LoadFilters(path);
            }
            else
            {//if don't exists, copy to and then load them from template
                System.IO.File.Copy(templatePah, path, true);
                filtersArray = FileFilter.LoadFilters(path);
            }
            // Works on a copy, so renaming the first entry does not change the array returned by
            // LoadFilters.
            string[] filtersARR = new string[filtersArray.Length];
            filtersArray.CopyTo(filtersARR, 0);
            if (filtersARR[0] == "None")
            {
                filtersARR[0] = Localize.GetStr("Filter_SelectFilter");
                IniFile filterFile = new IniFile(path);
                filterFile.WriteString("filterNames", "Names", FileFilter.FormFilterNames(filtersARR));
                filterFile.WriteString(Localize.GetStr("Filter_SelectFilter"), "FilterName", Localize.GetStr("Filter_SelectFilter"));
                filterFile.WriteString(Localize.GetStr("Filter_SelectFilter"), "FileExtension", Localize.GetStr("Filter_SelectFilter"));
            }
            List<String> filters = new List<string>();

            filters.AddRange(filtersARR);
            // Drops the last entry when it equals the first, for example ["A","B","A"] becomes
            // ["A","B"]. A one-element list compares with itself and ends up empty.
            if (filters[0].CompareTo(filters[filters.Count - 1]) == 0)
                filters.Remove(filters[filters.Count - 1]);
        }
        /// <summary>
        /// Loads the select-filter section into a new static current filter. lastFilter then refers
        /// to that same instance, not a copy.
        /// </summary>
        private void SetDefaultFilter()
        {
            FENSAVEXNode.currentFilter = new FileFilter();
            FENSAVEXNode.currentFilter.LoadFilter(Localize.GetStr("Filter_SelectFilter"), DatabaseAccess.GetFilterPath());
            FENSAVEXNode.lastFilter = FENSAVEXNode.currentFilter;
        }

        private void ParamProcess()
        {
        }


        /// <summary>
        /// The argument is unboxed to bool, so it must be a boxed bool. A manual request (true)
        /// checks even when the config's checkversion is off, which defaults to on. Pro and free
        /// builds read different version files, and OpenBrowser is attached to the checker's
        /// OnOpenBrowser event.
        /// </summary>
        private void CheckUpdate(Object click)
        {
            bool showMsg = (bool)click;
            IniFile file = new IniFile(DatabaseAccess.GetAppDataPath() + @"\configurationFile.ini");
            if (file.ReadBool("general", "checkversion", true) || showMsg)
            {
                string url = "";
                if (Integrate.IsPro)
                    url = "http://www.vendor.example/version.xml";
                else
                    url = "http://www.vendor.example/freeversion.xml";
                new CheckUpdate(url, showMsg).OnOpenBrowser +=
                    new EventHandler(OpenBrowser);
            }
        }
        private delegate void OpenDownBrowser(string path);
        /// <summary>
        /// The inner catch rethrows, so any failure to start the process reaches the outer catch,
        /// where its message is shown to the user.
        /// </summary>
        private void Open(string path)
        {
            try
            {
                try
                {
                    System.Diagnostics.Process.Start(path);
                }
                catch { throw; }
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Runs Open on the UI thread via Dispatcher.Invoke, passing the site address as the single
        /// argument. It ignores sender and event data and always opens the same fixed address.
        /// </summary>
        private void OpenBrowser(object sender, EventArgs e)
        {
            OpenDownBrowser opdb = new OpenDownBrowser(Open);
            object[] path = { "http://www.vendor.example" };
            this.Dispatcher.Invoke(opdb, path);
        }


        /// <summary>
        /// Scans the folder or drive given on the command line in DiskSpacePage's folder panel.
        /// It waits until the application is idle, when the frame shows the page and the page and
        /// its controls have loaded, so the scan handlers are attached and the panel's own Loaded
        /// does not reset its scanning view.
        /// </summary>
        private void StartScan()
        {
            // ApplicationIdle priority puts this behind all queued layout and loading work.
            // Nothing happens if the frame is not showing a DiskSpacePage by then.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                DiskSpacePage page = frmMain.Content as DiskSpacePage;
                if (page != null)
                {
                    page.gridSearchFolder.Visibility = Visibility.Visible;
                    page.gridDiskSpace.Visibility = Visibility.Collapsed;
                    // By this point Window_Loaded has already removed quotes from param[0] and
                    // turned a bare drive such as "D:" into "D:\".
                    page.searchFolder.StartScan(param[0]);
                }
            }));
        }
        private void HidePurchaseButton()
        {
            Object uiObj;
            uiObj = this.Template.FindName("PurchaseButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).Visibility = Visibility.Collapsed;
            }
        }
        private void HideTrialLabel()
        {
            Object uiObj;
            uiObj = this.Template.FindName("lblTrial", this);
            if ((uiObj is Label))
            {
                (uiObj as Label).Visibility = Visibility.Collapsed;
            }
        }
        private void HideRegisterButton()
        {
            Object uiObj;
            uiObj = this.Template.FindName("RegisterButton", this);
            if ((uiObj is Button))
            {
                (uiObj as Button).Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Creates a fresh Register on each call. Returns false only when both email and serial are
        /// stored and ValidateSerial accepts them; a missing value or a failed check counts as
        /// trial.
        /// </summary>
        private bool IsTrial()
        {
            bool isTrial = true;
            Register RegisterManager = new Register();
            String email = RegisterManager.GetEmail(false);
            String localSerial = RegisterManager.GetLocalSerial();
            if (email != null && localSerial != null && RegisterManager.ValidateSerial(email, localSerial))
            {
                isTrial = false;
            }
            else
            {
                isTrial = true;
            }

            return isTrial;
        }
        /// <summary>
        /// Returns 15 minus the days used, clamped at 0: 4 days used gives 11, and 20 days gives 0.
        /// A negative period counts as 15 used, so it also gives 0.
        /// </summary>
        private int TrialLeftDays()
        {
            Register RegisterManager = new Register();
            int used = (int)RegisterManager.GetRunPeriod();
            if (used < 0)
            {
                used = 15;
            }
            int left = 15 - used;

            return left >= 0 ? left : 0;
        }

        private void ShowTrialInfo()
        {
            Object uiObj;
            uiObj = this.Template.FindName("lblTrial", this);
            if ((uiObj is Label))
            {
                Label lblTrial = uiObj as Label;
                if (IsTrial())
                {
                    int trialDaysLeft = TrialLeftDays();
                    if (trialDaysLeft < 0)
                    {
                        lblTrial.Content = "";
                        return;
                    }
                    // The localized trial prefix is followed by the TrialDaysLeft format string,
                    // with the day count passed as its single format argument.
                    StringBuilder strLblTrail = new StringBuilder(Localize.GetStr("LabelTrialVersion"));
                    strLblTrail.AppendFormat(Localize.GetStr("TrialDaysLeft"), trialDaysLeft);
                    lblTrial.Content = strLblTrail.ToString();
                }
                else
                {
                    lblTrial.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                return;
            }
        }
        /// <summary>
        /// The index wraps before the empty check: with three entries, 2 goes to 3 and then to 0.
        /// With no entries, it goes to 1 and back to 0 before returning.
        /// </summary>
        private void RefreshAD()
        {
            IndexAD++;
            if (IndexAD >= arrayAD.Count)
            {
                IndexAD = 0;
            }
            if (arrayAD.Count == 0)
            {
                return;
            }
            #region Set Won't Be Interruptted
            lock (arrayAD)
            {
            }
            lock (arrayDuration)
            {
            }
            #endregion
        }
        /// <summary>
        /// Template buttons can be found only once the template has been applied, so trial and
        /// purchase UI is set here rather than in the constructor. DiskSpacePage is navigated to
        /// before StartScan, which looks for that page in the frame. SetDefaultFilter runs again
        /// after AutoLoadFilter, which may have just written the select-filter section.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {

            HidePurchaseButton();

            if (!IsTrial())
            {
                HideTrialLabel();
                HideRegisterButton();
            }
            else
            {
                ShowTrialInfo();
            }

            CheckBackForwardButtons();

            Navigation("DiskSpacePage");

            new Scan();
            LogWriter.Instance.WriteToLog("\r\n\r\n*************************************************");
            LogWriter.Instance.WriteToLog("Application is starting...");

            InitToolbar();
            ShowDriveList();
            SetDefaultSpacePanel();
            SetDefaultFilter();
            ParamProcess();
            CheckUpdate(false);
            // Normalizes the command-line path: "\"D:\"" has its quotes removed to give "D:", and
            // a two-character result gets a trailing backslash to give "D:\".
            if (param[0] != "")
            {
                param[0] = param[0].Replace("\"", "");

                if (param[0].Length == 2)
                {
                    param[0] = param[0] + "\\";
                }
                StartScan();
            }
            AutoLoadFilter();

            SetDefaultFilter();
        }

        /// <summary>
        /// Resolves "FENSAVEX.Views." plus the page name with Type.GetType; a name that does not
        /// resolve leaves the frame unchanged. The page is created with its parameterless
        /// constructor and placed in the frame before its properties are set.
        /// </summary>
        public void Navigation(String pagePath, String scanPath = "")
        {
            String pageClassPath = "FENSAVEX.Views." + pagePath;
            Type type = Type.GetType(pageClassPath);
            if (type != null)
            {
                Page page = type.Assembly.CreateInstance(pageClassPath) as Page;
                frmMain.Content = page;

                PropertyInfo[] properties = type.GetProperties();
                // Sets Path to scanPath and ParentWindow to this window. The loop stops at
                // ParentWindow, so Path is set only if GetProperties lists it earlier.
                foreach (var property in properties)
                {
                    if (property.Name == "Path")
                    {
                        property.SetValue(page, scanPath);
                    }
                    if (property.Name == "ParentWindow")
                    {
                        property.SetValue(page, this, null);
                        break;
                    }
                }
                // A ChartPage keeps its own history, so the back and forward buttons follow it;
                // every other page disables both buttons.
                if (page is ChartPage)
                {
                    ChartPage chartPage = (ChartPage)page;
                    if(chartPage.HasBackHistory())
                    {
                        DisableBackButton(false);
                    }
                    else
                    {
                        DisableBackButton(true);
                    }
                    if (chartPage.HasForwardHistory())
                    {
                        DisableForwardButton(false);
                    }
                    else
                    {
                        DisableForwardButton(true);
                    }
                }
                else
                {
                    DisableBackButton(true);
                    DisableForwardButton(true);
                }
            }
        }
        /// <summary>
        /// Backable and Fowardable return false unless a ChartPage with that history is showing, so
        /// any other frame content disables both buttons.
        /// </summary>
        public void CheckBackForwardButtons()
        {
            if(Backable())
            {
                DisableBackButton(false);
            }
            else
            {
                DisableBackButton(true);
            }
            if(Fowardable())
            {
                DisableForwardButton(false);
            }
            else
            {
                DisableForwardButton(true);
            }
        }
        private void BtnRootDisk_Click(object sender, RoutedEventArgs e)
        {
            Navigation("DiskSpacePage");
        }

        /// <summary>
        /// Opens settings as a modal dialog with a new view model each time; Owner ties the dialog
        /// to this window.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingWindow window = new SettingWindow();
            SettingViewModel model = new SettingViewModel();
            window.DataContext = model;

            window.Owner = this;

            window.ShowDialog();
        }

        /// <summary>
        /// Each click flips the help popup between open and closed; nothing happens if the template
        /// has no Popup of that name.
        /// </summary>
        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            Object uiObj;
            uiObj = this.Template.FindName("helpMenuPopup", this);
            if (uiObj is Popup)
            {
                (uiObj as Popup).IsOpen = !(uiObj as Popup).IsOpen;
            }
        }
        private void mnHelpClick(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.vendor.example/#/support");
        }

        private void mnAboutClick(object sender, RoutedEventArgs e)
        {
            AboutDialog about = new AboutDialog();
            about.Owner = this;
            about.ShowDialog();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            SaveHistory();
        }

        /// <summary>
        /// The custom title-bar buttons are told apart by their Tag strings, and any other tag is
        /// ignored. "Max" restores to Normal from any state other than Normal.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            String tag = (sender as Button).Tag.ToString();

            switch (tag)
            {
                case "Close":
                    {

                        Close();
                        break;
                    }
                case "Max":
                    {
                        if (WindowState == WindowState.Normal)
                            WindowState = WindowState.Maximized;
                        else
                            WindowState = WindowState.Normal;
                        break;
                    }
                case "Min":
                    {
                        WindowState = WindowState.Minimized;
                        break;
                    }
            }
        }

        /// <summary>
        /// Lets the borderless window be dragged. DragMove needs the left mouse button held down,
        /// which this MouseLeftButtonDown handler provides.
        /// </summary>
        private void WindowMove_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Keeps gridMain at a fixed aspect ratio. In a landscape window the width follows the
        /// height (600 high gives about 990.27 wide); otherwise the height follows the width.
        /// </summary>
        private static readonly double WidthToHeightRate = 1.650442;
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {

            if (ActualHeight < ActualWidth)
            {
                gridMain.Width = gridMain.ActualHeight * WidthToHeightRate;
            }
            else
            {
                gridMain.Height = gridMain.ActualWidth / WidthToHeightRate;
            }
        }
        /// <summary>
        /// Saves only when a database object exists, it reports changes and the ini settings ask
        /// for results to be kept. The database path is pointed at folder.sqlite in the data folder
        /// before SyncMemDB is called.
        /// </summary>
        private void SaveHistory()
        {
            if (FENSAVEXNode.DBAccess != null && FENSAVEXNode.DBAccess.IsChanged && IniFile.Instance.NeedSaveResults())
            {
                LogWriter.Instance.WriteToLog("save mem db");
                String path = DatabaseAccess.GetAppDataPath() + @"\" + "folder.sqlite";
                FENSAVEXNode.DBAccess.DatabasePath = path;
                FENSAVEXNode.DBAccess.SyncMemDB();
            }
        }

        /// <summary>
        /// Steps the ChartPage forward through its history; any other frame content makes the
        /// button do nothing.
        /// </summary>
        private void buttonForward_Click(object sender, RoutedEventArgs e)
        {
            if (frmMain.Content is ChartPage)
            {
                ChartPage cp = (ChartPage)frmMain.Content;
                cp.ForwardStep();
            }
        }

        private void buttonBack_Click(object sender, RoutedEventArgs e)
        {
            if (frmMain.Content is ChartPage)
            {
                ChartPage cp = (ChartPage)frmMain.Content;
                cp.BackStep();
            }
        }
        /// <summary>
        /// True only when the frame shows a ChartPage whose back history is not empty.
        /// </summary>
        public bool Backable(){
            bool can = false;
            if (frmMain.Content is ChartPage)
            {
                ChartPage cp = (ChartPage)frmMain.Content;
                can = cp.HasBackHistory();
            }
            return can;
        }

        public bool Fowardable(){
            bool can = false;
            if (frmMain.Content is ChartPage)
            {
                ChartPage cp = (ChartPage)frmMain.Content;
                can = cp.HasForwardHistory();
            }
            return can;
        }
        private async void BtnPurchase_Click(object sender, RoutedEventArgs e)
        {
            
        }

        /// <summary>
        /// Acts only in trial mode. IsExit is preset to true, so only the dialog clearing it leads
        /// to hiding the trial label and the register button.
        /// </summary>
        private async void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            if (IsTrial())
            {
                RegisterDialog dialog = new RegisterDialog();
                dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                dialog.IsExit = true;
                dialog.ShowDialog();
                if (!dialog.IsExit)
                {
                    //register successful
                    this.HideTrialLabel();
                    this.HideRegisterButton();
                }
            }
        }
    }
}
