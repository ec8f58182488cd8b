/*
 * Builds the duplicate list once, in the constructor, from SameFiles and serves the commands bound
 * to the page. Every assignment to TheFiles regroups the flat list into groupLists. Because of
 * that, the delete command, which replaces TheFiles with the list of remaining files, keeps the
 * groups and summary counts in step. Selection is held on each file's Select flag, and Selected
 * reflects whether any flag is set.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using FENSAVEX.Core;
using FENSAVEX.ViewModels.Base;
using System.Windows.Input;
using System.Windows.Forms;
using ICommand = System.Windows.Input.ICommand;

#endregion

// ReSharper disable once CheckNamespace
namespace FENSAVEX.ViewModels {
    /// <summary>
    /// Lists duplicate files under FENSAVEXNode.currentPath for the current extension filter. It keeps
    /// them both flat (theFiles) and split by GroupId (groupLists), and selects, deletes or exports
    /// them.
    /// </summary>
    internal class DuplicatePageViewModel : ViewModelBase {
        /// <summary>
        /// Updated by the select-change, auto-select and delete commands.
        /// </summary>
        private bool selected;
        public bool Selected {
            get { return selected; }
            set {
                selected = value;
                OnPropertyChanged("Selected");
            }
        }

        private bool deleting;
        public bool Deleting{
            get { return deleting; }
            set
            {
                deleting = value;
                OnPropertyChanged("Deleting");
            }
        }

        /// <summary>
        /// Passed to DeleteSelectedFiles on each delete.
        /// </summary>
        private bool leaveShortCut;
        public bool LeaveShortCut {
            get { return leaveShortCut; }
            set {
                leaveShortCut = value;
                OnPropertyChanged("LeaveShortCut");
            }
        }

        private readonly ICommand onAutoSelectCommand;
        public ICommand OnAutoSelectCommand {
            get { return onAutoSelectCommand; }
        }

        private readonly ICommand onSelectChangeCommand;
        public ICommand OnSelectChangeCommand {
            get { return onSelectChangeCommand; }
        }

        private readonly ICommand onDeleteCommand;
        public ICommand OnDeleteCommand {
            get { return onDeleteCommand; }
        }

        private readonly ICommand onExportCommand;
        public ICommand OnExportCommand {
            get { return onExportCommand; }
        }

        private string currentPath;
        private string summary;
        private FileInfomLst theFiles;
        /// <summary>
        /// Runs of files sharing a GroupId, in list order; rebuilt from theFiles by
        /// ConstructGroupList.
        /// </summary>
        private readonly List<FileInfomLst> groupLists = new List<FileInfomLst>();
        private DeleteFiles deleteFiles;

        /// <summary>
        /// FENSAVEXNode.currentPath and currentFilter are read once here, so the page shows the
        /// path and filter that were current when it was built. The extensions are copied into a
        /// new list before the query.
        /// </summary>
        public DuplicatePageViewModel() {
            // Get result from Database
            var duplicatefiles = new SameFiles();
            duplicatefiles.folder = FENSAVEXNode.currentPath;
            currentPath = FENSAVEXNode.currentPath;

            // build extension list
            duplicatefiles.extensions = new List<string>(FENSAVEXNode.currentFilter.fileExtensions);
            // Going through the setter builds groupLists before the summary reads
            // groupLists.Count.
            TheFiles = duplicatefiles.GetDuplicateFiles();
            string totalSize = GetTotalFileSize();
            summary = string.Format(Localize.GetStr("DuplicatePage_Summary"),
                TheFiles.Count, groupLists.Count, totalSize);

            onAutoSelectCommand = new RelayCommand(Auto_Select_ExecCommand);
            onSelectChangeCommand = new RelayCommand(Select_Change_ExecCommand);
            onDeleteCommand = new RelayCommand(Delete_ExecCommand);
            onExportCommand = new RelayCommand(Export_ExecCommand);
        }

        public FileInfomLst TheFiles {
            get { return theFiles; }
            set {
                // A null result becomes an empty list without regrouping.
                if (value == null) {
                    theFiles = new FileInfomLst();
                    return;
                }
                theFiles = value;
                //read resultset into group model
                ConstructGroupList();
            }
        }

        public string CurrentPath {
            get { return currentPath; }
            set { currentPath = value; }
        }

        public string Summary {
            get { return summary; }
            set { summary = value; }
        }

        /// <summary>
        /// A null or empty list gives 0 bytes. The sum is formatted by StrFormatByteSizeW as a
        /// short size string, with the builder's default capacity passed as the buffer length.
        /// </summary>
        private string GetTotalFileSize() {
            long totalSizeLong = 0;
            if (theFiles != null) {
                foreach (FileInfom fileInfo in theFiles) {
                    totalSizeLong += fileInfo.Size;
                }
            }

            var sbsize = new System.Text.StringBuilder();
            Win32.StrFormatByteSizeW(totalSizeLong, sbsize, (uint)sbsize.Capacity);
            return sbsize.ToString();
        }

        /// <summary>
        /// Splits theFiles into runs of equal GroupId, so files of one group must sit next to each
        /// other; a group id that appears again later forms a separate entry. Each pass of the do
        /// loop starts at selectLow and collects one run. The Equals check stops a file added as
        /// tsearch+1 from being added again as tsearch. GroupIds 1,1,2,3,3 give files [0,1], [2]
        /// and [3,4]. The final check adds the last file alone only when its GroupId differs from
        /// the one before, as with 1,1,2.
        /// </summary>
        private void ConstructGroupList() {
            int selectLow = 0;
            groupLists.Clear();
            if (theFiles.Count == 0) return;
            if (theFiles.Count == 1) {
                var gfileList = new FileInfomLst();
                gfileList.Add(theFiles[0]);
                groupLists.Add(gfileList);
            } else {
                do {
                    var gfileList = new FileInfomLst();
                    for (int tsearch = selectLow; tsearch < theFiles.Count - 1; tsearch++)
                    {
                        if (theFiles[tsearch].GroupId == theFiles[tsearch + 1].GroupId)
                        {
                            if (gfileList.Count > 0)
                            {
                                if (!gfileList[gfileList.Count - 1].Equals(theFiles[tsearch]))
                                {
                                    gfileList.Add(theFiles[tsearch]);
                                }
                            }
                            else
                            {
                                gfileList.Add(theFiles[tsearch]);
                            }

                            gfileList.Add(theFiles[tsearch + 1]);
                            selectLow = tsearch + 1;
                        }
                        else
                        {
                            if (gfileList.Count > 0)
                            {
                                // Here the current file closed a run of equal ids and is already
                                // last in the group, so nothing is added.
                                if (theFiles[tsearch].GroupId == gfileList[gfileList.Count - 1].GroupId){ }
                                else
                                {
                                    gfileList.Add(theFiles[tsearch]);
                                }
                            }
                            else
                            {
                                gfileList.Add(theFiles[tsearch]);
                            }
                            selectLow = tsearch + 1;
                            break;
                        }
                    }
                    groupLists.Add(gfileList);
                } while (selectLow < theFiles.Count - 1);

                if (theFiles[theFiles.Count - 1].GroupId != theFiles[theFiles.Count - 2].GroupId)
                {
                    var gfileList = new FileInfomLst();
                    gfileList.Add(theFiles[theFiles.Count - 1]);
                    groupLists.Add(gfileList);
                }
            }
        }

        /// <summary>
        /// Returns false on an empty list.
        /// </summary>
        private bool SomeFilesSelected() {
            foreach (FileInfom fileResult in theFiles) {
                if (fileResult.Select) {
                    return true;
                }
            }
            return false;
        }

        private void Select_Change_ExecCommand(object sender) {
            Selected = SomeFilesSelected();
        }

        private void ShowDeleteProcess(float percent) {
        }

        private void Delete_ExecCommand(object sender) {
            deleting = true;
            deleteFiles = new DeleteFiles();
            deleteFiles.OnProcess += ShowDeleteProcess;
            // The returned list goes through the TheFiles setter, so groupLists is rebuilt from
            // the files left.
            TheFiles = deleteFiles.DeleteSelectedFiles(theFiles,leaveShortCut);
            Selected = SomeFilesSelected();
            string totalSize = GetTotalFileSize();
            summary = string.Format("Files: {0}   Groups: {1}   Total Size: {2}",
                TheFiles.Count, groupLists.Count, totalSize);
            // Notifications are raised by hand because neither the fields nor the TheFiles setter
            // raise them.
            OnPropertyChanged("TheFiles");
            OnPropertyChanged("Summary");
            OnPropertyChanged("Selected");
            deleting = false;
        }

        /// <summary>
        /// The null check comes before the dialog is shown; a cancelled dialog writes nothing.
        /// </summary>
        private void Export_ExecCommand(object sender) {
            string fileName = "";
            var m_Dialog = new SaveFileDialog();
            m_Dialog.Filter="(.csv files)|*.csv";
            if (theFiles == null) {
                MessageBox.Show(FENSAVEX.Core.Localize.GetStr("Duplicate_NoResultMsg"), FENSAVEX.Core.Localize.GetStr("Msg"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (m_Dialog.ShowDialog() == DialogResult.OK) {
                fileName = m_Dialog.FileName;
                ExportFile(fileName);
            }
            return;
        }

        /// <summary>
        /// File.Create replaces any existing file of that name. Disposing the writer flushes
        /// buffered lines before the stream is closed.
        /// </summary>
        private void ExportFile(string fileName) {
            FileStream fs = File.Create(fileName);
            StreamWriter sw = new StreamWriter(fs);
            try {
                foreach (FileInfom fileInfo in theFiles) {
                    sw.WriteLine(GetResultLine(fileInfo));
                }
            } finally {
                sw.Dispose();
                fs.Dispose();
            }
        }

        private String GetResultLine(FileInfom result) {
            // Writes one line per file with no header: name, path, size, modified, created, joined
            // by commas. Name and path are quoted, as they may hold commas.
            return "\"" + result.Filename + "\",\"" + result.Path + "\"," + result.Size + "," + result.Modified + "," + result.Created;
        }

        /// <summary>
        /// Acts as a toggle. When nothing is marked, the first file of each run of equal GroupId
        /// stays unmarked and the rest are marked, so GroupIds 4,4,4,7,7 give unmarked, marked,
        /// marked, unmarked, marked. Selected becomes true only if some file was marked, which is
        /// not the case when every group has one file. When files are already marked, all marks are
        /// cleared. The field is set directly, so the change is raised by hand at the end.
        /// </summary>
        private void Auto_Select_ExecCommand(object sender) {
            if (theFiles == null) return;

            if (theFiles.Count < 1) return;

            if (!selected) {
                // Starting at -1 makes the first file open a run, unless its GroupId is itself -1.
                int groupId = -1;
                for (int i = 0; i < theFiles.Count; i++) {
                    if (theFiles[i].GroupId == groupId) {
                        theFiles[i].Select = true;
                    } else {
                        theFiles[i].Select = false;
                        groupId = theFiles[i].GroupId;
                    }
                }
                if (SomeFilesSelected())
                    selected = true;
            } else {
                for (int i = 0; i < theFiles.Count; i++) {
                    theFiles[i].Select = false;
                }
                if (!SomeFilesSelected())
                    selected = false;
            }
            OnPropertyChanged("Selected");
        }
    }
}
