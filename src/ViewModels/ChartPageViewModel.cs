/*
 * Drives the ring-chart page. It mirrors the chart's current root as a list of up to ten children
 * plus an "Other" slice, and deletes nodes from disk and the database. It also switches the shared
 * filter on FENSAVEXNode and reloads the chart. Its commands are wired in the constructor. They
 * reach the chart only through the RingChart property, so that property must be set before
 * double-click, delete or filter calls. Much of the state lives in static members of FENSAVEXNode:
 * currentPath, currentFilter, lastFilter, RootPath and saveRoot.
 */
namespace FENSAVEX.ViewModels
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Text;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using FENSAVEX.Core;
    using FENSAVEX.ViewModels.Base;
    using FENSAVEX.Views.Themes.Controls;
    using Forms = System.Windows.Forms;

    internal class ChartPageViewModel : ViewModelBase
    {
        private FENSAVEXNode rootNode;
        private ObservableCollection<FENSAVEXNode> folderList = new ObservableCollection<FENSAVEXNode>();
        private RingChart ringChart;
        private FENSAVEXNode selectedNode;
        private string selectedFilter;
        private readonly ICommand itemMouseDoubleClickCmd;
        private readonly ICommand ringchartSelectedNodeChangedCmd;
        private readonly ICommand openCommand;
        private readonly ICommand deleteCommand;
        private readonly ICommand propertyCommand;

        public ChartPageViewModel()
        {
            this.itemMouseDoubleClickCmd = new RelayCommand(this.ItemMouseDoubleClick_ExecuteCommand);
            this.ringchartSelectedNodeChangedCmd = new RelayCommand(this.RingchartSelectedNodeChanged_ExecuteCommand);
            this.deleteCommand = new RelayCommand(this.DeleteCommand_Exec);
        }

        public FENSAVEXNode RootNode
        {
            get
            {
                return this.rootNode;
            }

            set
            {
                if (this.rootNode != value)
                {
                    this.rootNode = value;
                    this.OnPropertyChanged("RootNode");
                    // The existing collection is emptied and refilled rather than replaced, so
                    // anything bound to FolderList sees the change without a new PropertyChanged
                    // for it.
                    this.FolderList.Clear();
                    var list = this.GetTopListFromRoot(this.rootNode);
                    foreach (var item in list)
                    {
                        this.FolderList.Add(item);
                    }
                }
            }
        }

        public ObservableCollection<FENSAVEXNode> FolderList
        {
            get
            {
                return this.folderList;
            }

            set
            {
                this.folderList = value;
            }
        }

        public FENSAVEXNode SelectedNode
        {
            get
            {
                return this.selectedNode;
            }
            set
            {
                if (this.selectedNode != value)
                {
                    this.selectedNode = value;
                }
            }
        }

        public string SelectedFilter
        {
            get
            {
                return this.selectedFilter;
            }
            set
            {
                this.selectedFilter = value;
            }
        }

        public ICommand MouseDoubleClickCmd
        {
            get
            {
                return this.itemMouseDoubleClickCmd;
            }
        }

        public ICommand SelectedNodeChangedCmd
        {
            get
            {
                return this.ringchartSelectedNodeChangedCmd;
            }
        }

        public ICommand OpenCommand
        {
            get
            {
                return this.openCommand;
            }
        }

        public ICommand DeleteCommand
        {
            get
            {
                return this.deleteCommand;
            }
        }

        public ICommand PropertyCommand
        {
            get
            {
                return this.propertyCommand;
            }
        }

        public RingChart RingChart
        {
            get
            {
                return this.ringChart;
            }

            set
            {
                this.ringChart = value;
            }
        }

        /// <summary>
        /// Picks the file or folder message template, puts the name into its placeholder and
        /// returns the Yes/No answer from a modal question box.
        /// </summary>
        private Forms.DialogResult DeletePrompt(string name, bool isFile)
        {
            string msg;
            var tmp = new StringBuilder();
            if (isFile)
            {
                tmp.AppendFormat(Localize.GetStr("DelFiPromtMsg"), name);
                msg = tmp.ToString();
            }
            else
            {
                tmp.AppendFormat(Localize.GetStr("DelFoPromtMsg"), name);
                msg = tmp.ToString();
            }

            return Forms.MessageBox.Show(msg, Localize.GetStr("Req"), Forms.MessageBoxButtons.YesNo, Forms.MessageBoxIcon.Question);
        }

        /// <summary>
        /// Deletion runs in a set order: refuse the root, refuse a path that is missing from disk,
        /// ask the user, delete on disk, then remove the node from the database and the chart. Each
        /// earlier step returns before any later one runs.
        /// </summary>
        private void DeleteCommand_Exec(object sender)
        {
            // The command parameter must be a FENSAVEXNode, otherwise this cast throws.
            var delItem = (FENSAVEXNode)sender;
            // Both infos are built because the path may be either a file or a folder, and the
            // check below passes if either exists.
            var fileInfo = new FileInfo(delItem.FullPath);
            var dirInfo = new DirectoryInfo(delItem.FullPath);
            // A ParentID of 0 marks the node as the top of the scan, which is never deleted.
            if (delItem.ParentID == 0)
            {
                Forms.MessageBox.Show(Localize.GetStr("RootCanNotDelMsg"), Localize.GetStr("War"), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
                return;
            }

            if (!fileInfo.Exists && !dirInfo.Exists)
            {
                Forms.MessageBox.Show(Localize.GetStr("CanNotDelMsg"), Localize.GetStr("War"), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Information);
                return;
            }

            if (this.DeletePrompt(delItem.Name, delItem.IsFile) == Forms.DialogResult.No)
            {
                return;
            }

            var res = Win32.DeleteFileOperation(delItem.FullPath);
            LogWriter.Instance.WriteToLog("win32 delete operation, code {0}", res);
            // A non-zero result stops here, before the database and chart are touched, so they are
            // only changed after the disk delete reports success.
            if (res != 0)
            {
                return;
            }

            this.DeleteItemFromDB(delItem);

            // For a root node the chart is reloaded one level up at the parent path, because the
            // node being shown no longer exists.
            if (delItem.IsRoot)
            {
                var parentPath = delItem.GetParentPath();
                this.ringChart.RingChartLoad(delItem.Level - 1, parentPath);
            }
            else
            {
                this.ringChart.RemoveNode(delItem);
                // The field is cleared directly, bypassing the setter, so FolderList is left as it
                // is. The next RootNode assignment then passes its inequality check even if it is
                // the same node.
                this.rootNode = null;
                this.ringChart.BuildFENSAVEXNode(this.ringChart.list[0], this.ringChart.list[0].Level);
            }
        }

        private void ItemMouseDoubleClick_ExecuteCommand(object obj)
        {
            // Only acts on a selection that has a path. The static currentPath is set before the
            // chart is given the node and starts fading out.
            if (this.selectedNode != null && this.selectedNode.FullPath != null)
            {
                FENSAVEXNode.currentPath = this.selectedNode.FullPath;
                this.ringChart.SelectedNode = this.selectedNode;
                this.ringChart.RingChartFadeOut();
            }
        }

        private void RingchartSelectedNodeChanged_ExecuteCommand(object sender)
        {
            // The parameter must be the RingChart. Any other value makes item null, and the next
            // line then throws.
            var item = sender as RingChart;
            // The first entry of the chart's list becomes the new root, and going through the
            // setter also rebuilds FolderList.
            this.RootNode = item.list[0];

            // CheckBackForwardButtons
            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.CheckBackForwardButtons();
            }
        }

        public void DeleteItemFromDB(FENSAVEXNode selectItem)
        {
            // Delete single node;
            selectItem.ProcessDeleNode(selectItem);
        }

        /// <summary>
        /// Takes the root's children in their existing order, keeps at most the first ten and
        /// appends a transparent "Other" slice. That slice's size is the root's size minus the kept
        /// children. For example, with a root of 100 and children of 60 and 30, "Other" is 10. A
        /// root with no children gives an empty list with no "Other".
        /// </summary>
        private List<FENSAVEXNode> GetTopListFromRoot(FENSAVEXNode root)
        {
            var list = new List<FENSAVEXNode>();
            list.AddRange(root.Children);

            if (list.Count > 10)
            {
                list.RemoveRange(10, list.Count - 10);
            }

            if (list.Count != 0)
            {
                var otherItem = new FENSAVEXNode();
                otherItem.Name = "Other";
                otherItem.Color = Colors.Transparent;
                otherItem.Size = root.Size;
                foreach (var item in list)
                {
                    otherItem.Size = otherItem.Size - item.Size;
                }

                list.Add(otherItem);
            }

            return list;
        }

        /// <summary>
        /// Loads the named filter from the filter path. Nothing happens if its name matches the
        /// current filter's. Otherwise the old filter is kept as lastFilter and the new one is made
        /// current. The temp table is built in mode 0 for an ordinary filter, in mode 1 for the
        /// localized duplicates filter, and not at all for the localized "select filter"
        /// placeholder. The chart is then reloaded from saveRoot. Requires currentFilter and
        /// rootNode to be non-null.
        /// </summary>
        public void ApplyFilter(string filterName)
        {
            var filter = new FileFilter();
            filter.LoadFilter(filterName, DatabaseAccess.GetFilterPath());

            if (FENSAVEXNode.currentFilter.filterName == filter.filterName)
            {
                return;
            }

            FENSAVEXNode.lastFilter = FENSAVEXNode.currentFilter;
            FENSAVEXNode.currentFilter = filter;
            // Names are compared with localized strings, so these branches depend on the current
            // language's text.
            if (FENSAVEXNode.currentFilter.filterName != Localize.GetStr("Filter_SelectFilter"))
            {
                if (FENSAVEXNode.currentFilter.filterName != Localize.GetStr("Filter_Duplicates"))
                {
                    FENSAVEXNode.BuildTempTable(0);
                }
                else
                {
                    FENSAVEXNode.BuildTempTable(1);
                }
            }

            FENSAVEXNode.RootPath = this.rootNode.FullPath;
            // When GetFileFlag returns 1, the chart is loaded one level above saveRoot, at its
            // parent path. Otherwise it is loaded at saveRoot's own level and path.
            if (FENSAVEXNode.GetFileFlag() == 1)
            {
                this.ringChart.RingChartLoad(FENSAVEXNode.saveRoot.Level - 1, FENSAVEXNode.GetParentPath(FENSAVEXNode.saveRoot.FullPath));
            }
            else
            {
                this.ringChart.RingChartLoad(FENSAVEXNode.saveRoot.Level, FENSAVEXNode.saveRoot.FullPath);
            }
        }
    }
}
