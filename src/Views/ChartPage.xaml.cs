/*
 * Drives the ring-chart page: on load it binds ChartPageViewModel, loads the chart for the
 * navigated Path and hands the view model the chart and its first node. Buttons act on the chart's
 * selected node, opening Explorer on it, deleting it through the view model or showing its Shell
 * properties. The filter combo lists names from the filter ini file plus Add and Configure entries
 * that open dialogs; other entries are applied through the view model. Public methods expose the
 * chart's back and forward history.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using FENSAVEX.Core;
using FENSAVEX.ViewModels;
using FENSAVEX.Views.Themes.Controls;
using FENSAVEX.GUI;
using Microsoft.VisualBasic.FileIO;

namespace FENSAVEX.Views
{
    /// <summary>
    /// ChartPage.xaml 的交互逻辑
    /// </summary>
    public partial class ChartPage : PageBase
    {
        /// <summary>
        /// Created with the page and set as DataContext on load; the chart and filter handlers all
        /// act through this one instance.
        /// </summary>
        ChartPageViewModel chartPageViewModel = new ChartPageViewModel();

        private string path;
        /// <summary>
        /// Read only in PageBase_Loaded, so it must be assigned before the page loads; an equal
        /// value leaves the field untouched.
        /// </summary>
        public string Path
        {
            get { return path; }
            set
            {
                if (this.path != value)
                {
                    this.path = value;
                }
            }
        }
        public ChartPage()
        {
            InitializeComponent();
        }

        private void PageBase_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = this.chartPageViewModel;

            // Must run before the root node is taken from the chart's list at index 0 on the next
            // line.
            this.ringChart.RingChartLoad(0, path);
            //在加载图表数据后，显示初始化的Drive
            chartPageViewModel.RootNode = this.ringChart.list[0];
            chartPageViewModel.RingChart = this.ringChart;

            AutoLoadFilter();
        }

        private void RingChart_SelectedNodeChanged(object sender, RoutedEventArgs e)
        {
            // The view model takes the chart itself, and refreshes the list and the window's back
            // and forward buttons from it.
            this.chartPageViewModel.SelectedNodeChangedCmd.Execute(this.ringChart);
        }

        private void browseButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds Explorer's /select argument, so for a node at C:\Data\a.txt Explorer opens
            // C:\Data with a.txt highlighted; the check below stops first when the path exists as
            // neither a file nor a folder.
            var sb = new StringBuilder();
            var node = ringChart.SelectedNode;
            sb.AppendFormat("/select, \"{0}\"", node.FullPath);
            FileInfo fileinfo = new FileInfo(node.FullPath);
            DirectoryInfo directoryInfo = new DirectoryInfo(node.FullPath);
            //个人认为判断条件应该是只要滑过圆环块文件和文件夹都不在此时，弹出提示框，而不是只是对文件夹进行判断
            if (!fileinfo.Exists && !directoryInfo.Exists)
			{
			    MessageBox.Show(Localize.GetStr("ChartPage_CanNotBrowMsg"), Localize.GetStr("Msg"), MessageBoxButton.OK, MessageBoxImage.Information);
			    return;
			}

                Process.Start("explorer.exe", sb.ToString());
        }
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            chartPageViewModel.DeleteCommand.Execute(ringChart.SelectedNode);
        }

        private void PropertyButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selected node there is nothing to show, so the click is ignored.
            var nodeTmp = ringChart.SelectedNode;
            if (nodeTmp == null)
            {
                return;
            }
            FileInfo fileinfo = new FileInfo(nodeTmp.FullPath);
            DirectoryInfo directoryInfo = new DirectoryInfo(nodeTmp.FullPath);
            if (!fileinfo.Exists && !directoryInfo.Exists)
            {
                MessageBox.Show(Localize.GetStr("ChartPage_CanNotViewProMsg"), Localize.GetStr("Msg"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Asks the Shell to run the properties verb on the node's path, opening its Properties
            // dialog; cbSize must carry the structure's marshalled size for the call.
            var info = new Win32.SHELLEXECUTEINFO();
            info.cbSize = Marshal.SizeOf(info);
            info.fMask = 12u;
            info.lpVerb = "properties";
            info.lpFile = nodeTmp.FullPath;
            info.lpParameters = "";
            info.nShow = 5;
            Win32.ShellExecuteEx(ref info);
        }

        private void BtnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            ParentWindow.Navigation("DuplicatePage", "");
        }

        private void FilterCombo_Selected(object sender, RoutedEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.ringChart.BackStep();
        }

        /// <summary>
        /// Rebuilds the combo: on a first run the template is copied into place, names are read, a
        /// leading "None" is replaced by the localized prompt and written back, and Add and
        /// Configure are appended.
        /// </summary>
        private void AutoLoadFilter()
        {
            var AddFilter = Localize.GetStr("AddFilter");
            var SetFilter = Localize.GetStr("ConfigFilter");

            string filterFilePath = DatabaseAccess.GetFilterPath();
            string templateFilePath = DatabaseAccess.GetFilterTemplatePath();

            FileInfo fileinfo = new FileInfo(filterFilePath);
            string[] tmpFilters = null;
            if (fileinfo.Exists)
            {
                tmpFilters = FileFilter.LoadFilters(filterFilePath);
            }
            else
            {
                // Overwrite is set, so on this branch the file read next always holds the
                // template's contents.
                File.Copy(templateFilePath, filterFilePath, true);    //覆盖操作
                tmpFilters = FileFilter.LoadFilters(filterFilePath); //初次启动读取配置文件模板（本地有配置文件则读取配置文件）
            }
            var newFilterNames = new string[tmpFilters.Length];
            tmpFilters.CopyTo(newFilterNames, 0);
            if (newFilterNames[0] == "None")
            {
                newFilterNames[0] = Localize.GetStr("Filter_SelectFilter");  //初次启动判断 如果从模板里面读取为None则替换为选择过滤器的提示文字
                // Writes the prompt as the first name and gives it a section with FilterName and
                // FileExtension set to the prompt text, so the next load no longer finds "None"
                // first.
                IniFile inif = new IniFile(filterFilePath);
                inif.WriteString("filterNames", "Names",FileFilter.FormFilterNames(newFilterNames)); //写入第一个过滤器名
                inif.WriteString(Localize.GetStr("Filter_SelectFilter"), "FilterName",Localize.GetStr("Filter_SelectFilter")); //过滤器名
                inif.WriteString(Localize.GetStr("Filter_SelectFilter"), "FileExtension",Localize.GetStr("Filter_SelectFilter")); //文件后缀名
            }

            var newFilters = new List<string>();
            newFilters.AddRange(newFilterNames);
            // Drops a trailing name equal to the first; for example [Select, Images, Select]
            // becomes [Select, Images], and four entries remain once Add and Configure are
            // appended.
            if (newFilters.Count > 1 && newFilters[0].CompareTo(newFilters[newFilters.Count-1]) == 0)
            {
                newFilters.RemoveAt(newFilters.Count - 1);
            }
            newFilters.Add(AddFilter);
            newFilters.Add(SetFilter);
            this.FilterCombo.ItemsSource = newFilters;
            // Selects the first name, which is the localized prompt after a first run.
            this.chartPageViewModel.SelectedFilter = newFilterNames[0];
        }

        /// <summary>
        /// The two command entries are recognised by their localized text; any other item is taken
        /// as a filter name and applied.
        /// </summary>
        private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var AddFilter = Localize.GetStr("AddFilter");
            var SetFilter = Localize.GetStr("ConfigFilter");
            // Replacing the ItemsSource in AutoLoadFilter clears the selection; there is nothing
            // to act on then.
            if (this.FilterCombo.SelectedItem == null)
                return;
            var selectFilter = this.FilterCombo.SelectedItem.ToString();
            if (selectFilter == AddFilter)
            {
                var customFilterForm = new CustomFilterForm(true, null);
                customFilterForm.SetTitle(Localize.GetStr("CustomFilterForm_TitleAdd"));

                customFilterForm.Owner = Window.GetWindow(this);
                customFilterForm.ShowDialog();
                // Queued rather than run here because AutoLoadFilter replaces ItemsSource, which
                // raises this handler again; when it runs, the filter left current in FENSAVEXNode
                // is selected and SelectedFilter is announced so the combo shows it.
                Dispatcher.BeginInvoke((Action)(() =>
                        {
                            AutoLoadFilter();
                            this.chartPageViewModel.SelectedFilter = FENSAVEXNode.currentFilter.filterName;
                            this.chartPageViewModel.OnPropertyChanged("SelectedFilter");
                        }));
            }
            else if (selectFilter == SetFilter)
            {
                FilterConfigDialog fcd = new FilterConfigDialog();
                fcd.Owner = Window.GetWindow(this);
                fcd.ShowDialog();
                Dispatcher.BeginInvoke((Action)(() =>
                        {
                            AutoLoadFilter();
                            this.chartPageViewModel.SelectedFilter = FENSAVEXNode.currentFilter.filterName;
                            this.chartPageViewModel.OnPropertyChanged("SelectedFilter");
                        }));
            }
            else
            {
                this.chartPageViewModel.ApplyFilter(selectFilter);
            }

        }

        #region button status

        public bool HasBackHistory()
        {
            // True when the chart's back stack holds at least one entry; HasForwardHistory does
            // the same for the forward stack.
            return this.ringChart.backStack.Count > 0 ? true : false;
        }

        public bool HasForwardHistory()
        {
            return this.ringChart.forwardStack.Count > 0 ? true : false;
        }

        public void BackStep()
        {
            this.ringChart.BackStep();
        }

        public void ForwardStep()
        {
            this.ringChart.ForwardStep();
        }
        #endregion
    }

}
