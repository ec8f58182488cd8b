namespace FENSAVEX.Views.Themes.Controls
{
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using FENSAVEX.Models;

    /// <summary>
    /// Interaction logic for MainDiskSpace.xaml
    /// </summary>
    public partial class MainDiskSpace : UserControl
    {
        private FENSAVEX.ViewModels.DiskSpaceViewModel diskSpaceViewModel;
        private DriveInformation drive;

        public MainDiskSpace()
        {
            this.InitializeComponent();
            this.diskSpaceViewModel = new FENSAVEX.ViewModels.DiskSpaceViewModel();
            // The buttons follow the worker, not the clicks: Scan comes back only once a stopped
            // worker has ended, since a second run on the busy worker throws.
            this.diskSpaceViewModel.OnDriveScanStarted += new System.EventHandler(this.DriveScanStarted);
            this.diskSpaceViewModel.OnDriveScanCanceled += new System.EventHandler(this.DriveScanCanceled);
            this.DataContext = this.diskSpaceViewModel;
        }

        public MainWindow ParentWindow { get; set; }

        /// <summary>
        /// Setting a drive points the view model at it, which also reloads its scan history.
        /// </summary>
        public DriveInformation Drive
        {
            get
            {
                return this.drive;
            }
            set
            {
                this.drive = value;
                this.diskSpaceViewModel.Driver = new DriveInfo(this.drive.Path);
            }
        }

        // Both events come on the UI thread: Started from the Scan command, Canceled from the
        // worker's RunWorkerCompleted.
        private void DriveScanStarted(object sender, System.EventArgs e)
        {
            this.gridScanDefault.Visibility = Visibility.Collapsed;
            this.gridScaning.Visibility = Visibility.Visible;
        }

        private void DriveScanCanceled(object sender, System.EventArgs e)
        {
            this.gridScanDefault.Visibility = Visibility.Visible;
            this.gridScaning.Visibility = Visibility.Collapsed;
        }
    }
}
