/*
 * Switches the start page between a folder-search panel and a drive panel, and navigates to
 * ChartPage when either panel's view model finishes a scan or reports a history-link click.
 * Subscriptions are made on load; a finished scan resets the current filter and passes the raising
 * view model's ScanPath, while a history click sets the history-database flag and passes the
 * sender as the path.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FENSAVEX.ViewModels;
using FENSAVEX.Models;
using FENSAVEX.Views.Themes.Controls;
using FENSAVEX.Core;

namespace FENSAVEX.Views
{
    /// <summary>
    /// DiskSpacePage.xaml 的交互逻辑
    /// </summary>
    public partial class DiskSpacePage : PageBase
    {
        public DiskSpacePage()
        {
            InitializeComponent();
        }

        private void DiskSpacePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Each view-model subscription below happens only when that panel's DataContext has
            // the expected type; otherwise its scans and history links never reach this page.
            this.mainDiskListBox.MainDiskListBox_Clicked +=
                new System.EventHandler<System.EventArgs>(this.MainDiskListBox_Clicked);
            
            this.mainDiskSpace.ParentWindow = this.ParentWindow;
            
            if (this.searchFolder.DataContext is SearchFolderViewModel)
            {
                SearchFolderViewModel vm = (SearchFolderViewModel)this.searchFolder.DataContext;
                vm.OnDriveScanFinished += new EventHandler(this.ScanFinished);
                vm.OnHistoryLinkClicked += new EventHandler(this.HandleHistoryClick);
            }
            if (this.mainDiskSpace.DataContext is DiskSpaceViewModel)
            {
                DiskSpaceViewModel vm = (DiskSpaceViewModel)this.mainDiskSpace.DataContext;
                vm.OnDriveScanFinished += new EventHandler(this.ScanFinished);
                vm.OnHistoryLinkClicked += new EventHandler(this.HandleHistoryClick);
            }
        }

        private void HandleHistoryClick(Object sender, System.EventArgs e)
        {
            DatabaseAccess.isHistoryDB = true;
            // The sender must be the path string itself, since it is cast directly and passed on
            // as the chart path.
            string scanPath = (string)sender;
            ParentWindow.Navigation("ChartPage", scanPath);
        }

        private void ScanFinished(Object sender, System.EventArgs e)
        {
            // Stays empty when the sender is neither view model type.
            string scanPath = "";
            if (sender is SearchFolderViewModel)
            {
                scanPath = ((SearchFolderViewModel)sender).ScanPath;
            }
            if (sender is DiskSpaceViewModel)
            {
                scanPath = ((DiskSpaceViewModel)sender).ScanPath;
            }
            FENSAVEXNode.currentFilter = new FileFilter(); //重置filter,测试中发现可能会导致filter.filepath为空
            ParentWindow.Navigation("ChartPage", scanPath);
        }

        private void MainDiskListBox_Clicked(Object sender, System.EventArgs e)
        {
            // A ToggleButton sender shows the folder-search panel; any other sender is treated as
            // the drive ListBox, which shows the drive panel and hands it the selected drive,
            // leaving the drive unchanged when the selection is not a DriveInformation.
            if(sender is System.Windows.Controls.Primitives.ToggleButton)
            {
                this.gridSearchFolder.Visibility = System.Windows.Visibility.Visible;
                this.gridDiskSpace.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.gridSearchFolder.Visibility = System.Windows.Visibility.Collapsed;
                this.gridDiskSpace.Visibility = System.Windows.Visibility.Visible;

                ListBox dlb = (sender as ListBox);
                if (dlb.SelectedItem is DriveInformation)
                {
                    this.mainDiskSpace.Drive = (DriveInformation)(dlb.SelectedItem);
                }
            }
        }

    }
}
