namespace FENSAVEX.Views.Themes.Controls
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using FENSAVEX.Models;

    /// <summary>
    /// Interaction logic for MainDiskListBox.xaml
    /// </summary>
    public partial class MainDiskListBox : UserControl
    {
        /// <summary>
        /// The sender is the inner ListBox when a drive is chosen, or the ToggleButton when folder
        /// search is chosen.
        /// </summary>
        public event EventHandler<EventArgs> MainDiskListBox_Clicked;

        public MainDiskListBox()
        {
            this.InitializeComponent();
            this.diskListBox.ItemsSource = this.GetReadyDrives();
        }

        private List<DriveInformation> GetReadyDrives()
        {
            List<DriveInformation> drives = new List<DriveInformation>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // A drive that is not ready has no size or label to show, so it is not listed.
                if (!drive.IsReady)
                {
                    continue;
                }
                DriveInformation info = new DriveInformation();
                // "Data (D:\)", or "(C:\)" for a drive without a label.
                info.Title = string.Format("{0} ({1})", drive.VolumeLabel, drive.Name).Trim();
                info.Path = drive.Name;
                info.TotalSize = drive.TotalSize;
                info.TotalFreeSpace = drive.TotalFreeSpace;
                info.TotalUsedSpace = drive.TotalSize - drive.TotalFreeSpace;
                drives.Add(info);
            }
            return drives;
        }

        private void DiskListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection for folder search raises this too, and chooses no drive.
            if (this.diskListBox.SelectedItem == null)
            {
                return;
            }
            this.btnSearchFolder.IsChecked = false;
            if (this.MainDiskListBox_Clicked != null)
            {
                this.MainDiskListBox_Clicked(this.diskListBox, new EventArgs());
            }
        }

        private void BtnSearchFolder_Click(object sender, RoutedEventArgs e)
        {
            // Stays checked while folder search is shown. The drive is deselected so choosing it
            // again raises SelectionChanged.
            this.btnSearchFolder.IsChecked = true;
            this.diskListBox.SelectedItem = null;
            if (this.MainDiskListBox_Clicked != null)
            {
                this.MainDiskListBox_Clicked(this.btnSearchFolder, new EventArgs());
            }
        }
    }
}
