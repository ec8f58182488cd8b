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

        private void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // The Scan button is hidden while a scan runs, since the view model starts a second
            // run on the same busy worker.
            this.gridScanDefault.Visibility = Visibility.Collapsed;
            this.gridScaning.Visibility = Visibility.Visible;
        }

        private void BtnScanStop_Click(object sender, RoutedEventArgs e)
        {
            this.gridScanDefault.Visibility = Visibility.Visible;
            this.gridScaning.Visibility = Visibility.Collapsed;
        }
    }
}
