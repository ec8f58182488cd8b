/*
 * Drives the settings window. The load command reads general and duplicate-scan settings from the
 * ini file at GetIniPath into a SettingModel and colours from the file at GetColorPath into a
 * ColorModel; the other commands edit those two models through dialogs and message boxes. Because
 * neither model raises change events, each edit raises a change for the whole ObjSettings or
 * ObjColors property so bindings re-read it. The save command validates the exclude-types text,
 * writes everything back, adds or removes the Explorer menu entry when that choice changed, and
 * then calls CloseAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENSAVEX.ViewModels.Base;
using System.Windows.Input;
using FENSAVEX.Models;
using System.Windows.Forms;
using FENSAVEX.Core;
using System.Windows;

namespace FENSAVEX.ViewModels
{
   internal class SettingViewModel : ViewModelBase
    {     
        public EventHandler OnSave;

        private SettingModel objSettings;
        /// <summary>
        /// Called as the last step of a successful save; it must be set before saving, since
        /// calling a null delegate throws.
        /// </summary>
        public Action CloseAction { get; set; }
        private ColorModel objColors = null;
        private int selectedTab = 0;

        private readonly ICommand onRestoreColorsCommand;
        private readonly ICommand onSaveCommand;
        private readonly ICommand onLoadCommand;
        private readonly ICommand onAddExcludeFolderCommand;
        private readonly ICommand onRemoveExcludeFolderCommand;

        private readonly ICommand onChangeRootColorCommand;
        private readonly ICommand onChangeImageColorCommand;
        private readonly ICommand onChangeCommonFolderColorCommand;
        private readonly ICommand onChangeDuplicateColorCommand;
        private readonly ICommand onChangeSelectedFolderColorCommand;
        private readonly ICommand onAddFolderColorCommand;
        private readonly ICommand onDeleteFolderColorCommand;
        private readonly ICommand onClearScanHistoryCommand;
        /// <summary>
        /// Set to true once the user confirms clearing scan history; nothing here sets it back to
        /// false.
        /// </summary>
        public bool ClearHistory = false;

        /// <summary>
        /// Unlike the model properties, this raises a change on every set, even when the value is
        /// unchanged.
        /// </summary>
        public int SelectedTab
        {
            get { return selectedTab; }
            set
            {
                selectedTab = value;
                OnPropertyChanged("SelectedTab");
            }
        }

        public ICommand OnClearScanHistoryCommand
        {
            get { return onClearScanHistoryCommand; }
        }


        public ICommand OnRestoreColorsCommand
        {
            get { return onRestoreColorsCommand; }
        }

        public ICommand OnAddFolderColorCommand
        { get { return onAddFolderColorCommand; } }

        public ICommand OnDeleteFolderColorCommand
        { get { return onDeleteFolderColorCommand; } }

        public ICommand OnChangeSelectedFolderColorCommand 
        { get { return onChangeSelectedFolderColorCommand; } }

        public ICommand OnChangeDuplicateColorCommand
        { get { return onChangeDuplicateColorCommand; } }

        public ICommand OnChangeCommonFolderColorCommand
        { get { return onChangeCommonFolderColorCommand; } }

        public ICommand OnChangeImageColorCommand
        { get { return onChangeImageColorCommand; } }

        public ICommand OnChangeRootColorCommand
        { get { return onChangeRootColorCommand; } }

        public  ICommand OnAddExcludeFolderCommand
        {
            get { return onAddExcludeFolderCommand; }
        }

        public ICommand OnRemoveExcludeFolderCommand
        {
            get { return onRemoveExcludeFolderCommand; }
        }

        public ICommand OnSaveCommand
        {
            get { return onSaveCommand; }
        }


        /// <summary>
        /// Each command wraps one private handler in a RelayCommand; the two models start empty and
        /// are filled only when the load command runs.
        /// </summary>
        public SettingViewModel()
        {
            onSaveCommand = new RelayCommand(Save_ExecCommand);
            onLoadCommand = new RelayCommand(Load_ExecCommand);
            onAddExcludeFolderCommand = new RelayCommand(Add_Exclude_Folder_ExecCommand);
            onRemoveExcludeFolderCommand = new RelayCommand(Remove_Exclude_Folder_ExecCommand);

            onChangeRootColorCommand = new RelayCommand(Change_Root_Color_ExecCommand);
            onChangeImageColorCommand = new RelayCommand(Change_Image_Color_ExecCommand);
            onChangeCommonFolderColorCommand = new RelayCommand(Change_Common_Folders_Color_ExecCommand);
            onChangeDuplicateColorCommand = new RelayCommand(Change_Duplicate_Color_ExecCommand);
            onChangeSelectedFolderColorCommand = new RelayCommand(Change_Selected_Folder_Color_ExecCommand);
            onAddFolderColorCommand = new RelayCommand(Add_Folder_Color_ExecCommand);
            onDeleteFolderColorCommand = new RelayCommand(Delete_Folder_Color_ExecCommand);

            onRestoreColorsCommand = new RelayCommand(Restore_Colors_ExecCommand);

            onClearScanHistoryCommand = new RelayCommand(Clear_Scan_History_ExecCommand);

            this.objSettings = new SettingModel();
            this.objColors = new ColorModel();

        }

        public ICommand OnLoadCommand
        {
            get { return onLoadCommand; }
        }

        public ColorModel ObjColors
        {
            get { return objColors; }
            set { objColors = value; }
        }

        public SettingModel ObjSettings 
        {
            get { return objSettings; }
            set { objSettings = value; }  
        }


        /// <summary>
        /// One dialog is kept for the life of the view model, so it still holds the last chosen
        /// path when it is opened again.
        /// </summary>
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

        /// <summary>
        /// Reads the pipe-separated excludeFolder value and skips empty pieces, so "C:\a||D:\b"
        /// adds two folders and an empty value adds none. Entries are appended to whatever the list
        /// already holds.
        /// </summary>
        private void LoadExcludedFolderList()
        {
            IniFile ini = new IniFile(DatabaseAccess.GetIniPath());

            string excludedFolders = ini.ReadString("duplicates", "excludeFolder", "");
            string[] folders = excludedFolders.Split('|');

            foreach (string f in folders)
            {
                if (!string.IsNullOrEmpty(f))
                {
                    ObjSettings.ExcludedFolderList.Add(f);
                }
            }

        }
     

        /// <summary>
        /// Picks the root colour. Rebuilding the colour with FromArgb drops any known name, so
        /// ToHtml gives hex text such as "#FF0000" rather than "Red"; every colour command below
        /// uses the same conversion.
        /// </summary>
        private void Change_Root_Color_ExecCommand(object sender)
        {
            ColorDialog colorDialog = new ColorDialog();
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                ObjColors.RootColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(colorDialog.Color.ToArgb()));
                // ColorModel raises no change events, so a change for the whole ObjColors property
                // makes bindings re-read every colour.
                OnPropertyChanged("ObjColors");
            }
        }

        private void Change_Image_Color_ExecCommand(object sender)
        {
            ColorDialog colorDialog = new ColorDialog();
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                ObjColors.ImageColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(colorDialog.Color.ToArgb()));
                OnPropertyChanged("ObjColors");
            }
        }

        private void Change_Common_Folders_Color_ExecCommand(object sender)
        {
            ColorDialog colorDialog = new ColorDialog();
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                ObjColors.CommonFolderColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(colorDialog.Color.ToArgb()));
                OnPropertyChanged("ObjColors");
            }
        }

        private void Change_Duplicate_Color_ExecCommand(object sender)
        {
            ColorDialog colorDialog = new ColorDialog();
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                ObjColors.DuplicateColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(colorDialog.Color.ToArgb()));
                OnPropertyChanged("ObjColors");
            }
        }

        /// <summary>
        /// Needs a non-empty list and a selected index of 0 or more; after the entry at that index
        /// is replaced, SelectedColor is set to the new value so the picker shows it.
        /// </summary>
        private void Change_Selected_Folder_Color_ExecCommand(object sender)
        {
            int index = ObjColors.SelectedColorIndex;
            if (ObjColors.FolderColors.Count > 0 && index >= 0)
            {
                
                ColorDialog colorDialog = new ColorDialog();
                if (colorDialog.ShowDialog() == DialogResult.OK)
                {
                    ObjColors.FolderColors[index] = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(colorDialog.Color.ToArgb()));
                    ObjColors.SelectedColor = ObjColors.FolderColors[index];
                    OnPropertyChanged("ObjColors");
                }
            }
        }

        /// <summary>
        /// Appends the picked colour at the end; the same colour can be added more than once.
        /// </summary>
        private void Add_Folder_Color_ExecCommand(object sender)
        {
            ColorDialog colorDialog = new ColorDialog();
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                string folderColor = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(colorDialog.Color.ToArgb()));
                ObjColors.FolderColors.Add(folderColor);
                OnPropertyChanged("ObjColors");
            }
        }

        /// <summary>
        /// Deletes only while more than one colour remains, so the last folder colour can never be
        /// removed.
        /// </summary>
        private void Delete_Folder_Color_ExecCommand(object sender)
        {
            int index = ObjColors.SelectedColorIndex;
            if (ObjColors.FolderColors.Count > 1 && index >= 0)
            {
                ObjColors.FolderColors.RemoveAt(index);
                if (ObjColors.FolderColors.Count > 0)
                {
                    // Since at least two colours existed, one always remains, and the selection
                    // moves to the first of them.
                    ObjColors.SelectedColor = ObjColors.FolderColors[0];
                }
                OnPropertyChanged("ObjColors");
            }
        }

        /// <summary>
        /// Warns and stops when no folder is selected. Otherwise the selected text is searched for
        /// by exact match, and only if it is found is it removed and the selection cleared.
        /// </summary>
        private void Remove_Exclude_Folder_ExecCommand(object sender)
        {
            if(string.IsNullOrEmpty(ObjSettings.SelectedFolder))
            {
                System.Windows.MessageBox.Show("Please select a folder before deleting", "Info", MessageBoxButton.OK);
                return ;
            }

            bool bExits = false;
            if (ObjSettings.ExcludedFolderList.Count > 0)
            {
                foreach (string s in ObjSettings.ExcludedFolderList)
                {
                    if(s == ObjSettings.SelectedFolder)
                    {
                        bExits = true;
                        break;
                    }
                }
            }

            if(bExits)
            {
                ObjSettings.ExcludedFolderList.Remove(ObjSettings.SelectedFolder);
                ObjSettings.SelectedFolder = null;
                OnPropertyChanged("ObjSettings");
            }

        }

        /// <summary>
        /// Does nothing when the dialog is cancelled or returns an empty path. Duplicates are found
        /// with ordinal, case-sensitive comparison, so "C:\Data" and "c:\data" would both be kept.
        /// </summary>
        private void Add_Exclude_Folder_ExecCommand(object sender)
        {
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK && folderBrowserDialog.SelectedPath != string.Empty)
            {
                string folder = folderBrowserDialog.SelectedPath;
                if (ObjSettings.ExcludedFolderList.Count == 0)
                {
                    ObjSettings.ExcludedFolderList.Add(folder);
                    OnPropertyChanged("ObjSettings");
                }
                else
                {
                    bool bExits = false;
                    foreach (var f in ObjSettings.ExcludedFolderList)
                    {
                        if (f == folder)
                        {
                            bExits = true;
                            break;
                        }
                    }

                    if (!bExits)
                    {
                        ObjSettings.ExcludedFolderList.Add(folder);
                        ObjSettings.SelectedFolder = null;
                        OnPropertyChanged("ObjSettings");

                    }
                }
            }

        }

        /// <summary>
        /// Copies color.ini from the application folder over the one in the app-data folder,
        /// overwriting it, then reloads colours from GetColorPath. Any failure in copying or
        /// loading is shown in an error message.
        /// </summary>
        private void Restore_Colors_ExecCommand(object sender)
        {
            if (DialogResult.No ==
                    System.Windows.Forms.MessageBox.Show("Do you want to restore color settings?", "Question", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
            {
                return;
            }

            try
            {
                System.IO.File.Copy(
                    DatabaseAccess.GetAppPath() + @"\color.ini", DatabaseAccess.GetAppDataPath() + @"\color.ini", true);
                this.LoadColorSettings();
            }
            catch (Exception e)
            {
                FENSAVEXDrawing.ErrMsg(e.Message);
            }
          
        }

        /// <summary>
        /// History files are deleted only after a Yes answer, and the ClearHistory flag records
        /// that it happened.
        /// </summary>
        private void Clear_Scan_History_ExecCommand(object sender)
        {

            if(System.Windows.Forms.MessageBox.Show("Do you want to clear all scan results?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                DatabaseAccess.DeleteHistoryFiles();
                System.Windows.Forms.MessageBox.Show("All scan results are cleared.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                ClearHistory = true;
            }
        }

        /// <summary>
        /// Joins the excluded folders with '|' into the excludeFolder key of the duplicates
        /// section, the format LoadExcludedFolderList splits. It is public, so it can also be
        /// called outside the save command.
        /// </summary>
        public void SaveExcludedFolders()
        {
            string folders = "";
            IniFile ini = new IniFile(DatabaseAccess.GetIniPath());

            if (ObjSettings.ExcludedFolderList.Count == 0)
            {
                // An empty value loads back as no folders, since empty pieces are skipped.
                folders = "";//No exclude folders
            }
            else
            {
                
                foreach (string folder in ObjSettings.ExcludedFolderList)
                {
                    folders += folder;

                    // IndexOf finds the first match, so this separator rule relies on unique
                    // entries, as the add command keeps them: for ["A", "B"], A sits at 0 and gets
                    // "|", and B sits at the last index, giving "A|B".
                    if(ObjSettings.ExcludedFolderList.IndexOf(folder) != (ObjSettings.ExcludedFolderList.Count - 1))
                    {
                        folders += "|"; 
                    }

                }
            }

       
            ini.WriteString("duplicates", "excludeFolder", folders);
        }

        private void SaveExcludeTypes()
        {

        }

        /// <summary>
        /// Returns true for an empty string without checks. Otherwise any space fails, and each
        /// comma-separated piece must start with "."; ".jpg,.png" passes.
        /// </summary>
        private bool ValidateCheck()
        {
            bool ret = true;
            if (ObjSettings.ExcludeFileTypes != string.Empty)
            {
                if (ObjSettings.ExcludeFileTypes.Split(' ').Length > 1)
                {
                    System.Windows.MessageBox.Show("Invalid extension, please ensure the extension with format [.***]", "Error", MessageBoxButton.OK);
                    // Checking goes on after this failure, so ".jpg, .png" also fails the comma
                    // test on " .png" and shows a second error box.
                    ret = false;
                }
                foreach (string type in ObjSettings.ExcludeFileTypes.Split(','))
                {
                    if (!type.StartsWith("."))
                    {
                        System.Windows.MessageBox.Show("Invalid extension, please ensure the extension with format [.***]", "Error", MessageBoxButton.OK);
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes the count, the four fixed colours and one key per folder colour, numbered from
        /// key1, the same numbering LoadColorSettings reads back.
        /// </summary>
        private void SaveFolderColors()
        {
            IniFile ini = new IniFile(DatabaseAccess.GetColorPath());

            ini.WriteInt("fNum", "count", ObjColors.FolderColors.Count);

            ini.WriteString("root", "key", ObjColors.RootColor);

            ini.WriteString("image", "key", ObjColors.ImageColor);

            ini.WriteString("duplicate", "key", ObjColors.DuplicateColor);

            ini.WriteString("ordinal", "key", ObjColors.CommonFolderColor);

            // Clearing the section first drops keys left over from a longer list, e.g. key5 after
            // shrinking to three colours.
            ini.EraseSection("folder");

            for (int i = 1; i <= ObjColors.FolderColors.Count; i++)
            {
                string folder = ObjColors.FolderColors[i - 1];
                ini.WriteString("folder", "key" + i.ToString(), folder);

            }

        }

        /// <summary>
        /// Nothing is written and the window stays open when validation fails.
        /// </summary>
        private void Save_ExecCommand(object sender)
        {
            if (ValidateCheck())
            {
                IniFile ini = new IniFile(DatabaseAccess.GetIniPath());

                ini.WriteBool("general", "checkversion", ObjSettings.CheckOnStartUp);
                ini.WriteBool("general", "IsUseMemDB", ObjSettings.UseMemoryDB);
                ini.WriteBool("general", "saveResults", ObjSettings.SaveScanHistory);
                // The Explorer entry is added or removed only when the box was changed.
                if (ObjSettings.IntegrateWithExplorer != ini.ReadBool("general", "integrated", false))
                {
                    // The menu entry uses localized text and the path of the running assembly.
                    Integrate integrate = new Integrate(Localize.GetStr("Setting_ExplorerMenuText"), System.Reflection.Assembly.GetExecutingAssembly().Location);
                    if (ObjSettings.IntegrateWithExplorer)
                        integrate.AddAppToExploer();
                    else
                        integrate.DelAppFromExploer();
                }
                // Written only after the comparison above, which has to read the value stored
                // before this save.
                ini.WriteBool("general", "integrated", ObjSettings.IntegrateWithExplorer);
                ini.WriteDouble("duplicates", "size", ObjSettings.ExcludeFileSizeLessThan);
                ini.WriteString("duplicates", "excludeType", ObjSettings.ExcludeFileTypes);
                ini.WriteInt("duplicates", "typeOfScan", ObjSettings.TypeOfScan);

                // Excluded folders go to the same ini file through their own method, and folder
                // colours go to the colour file.
                SaveExcludedFolders();

                SaveFolderColors();

                // Called only after all settings and colours are written.
                CloseAction();
            }


        }

        /// <summary>
        /// Clears the folder colour list before reading keys from key1 onward, so a reload replaces
        /// rather than adds; a missing key yields an empty entry, and the first colour becomes the
        /// selection.
        /// </summary>
        private void LoadColorSettings()
        {
            IniFile ini = new IniFile(DatabaseAccess.GetColorPath());

            ObjColors.ImageColor = ini.ReadString("image", "key", "");

            ObjColors.RootColor = ini.ReadString("root", "key", "");

            ObjColors.CommonFolderColor = ini.ReadString("ordinal", "key", "");

            ObjColors.DuplicateColor = ini.ReadString("duplicate", "key", "");

            int nFolderCount = ini.ReadInt("fNum", "count", 0);

            ObjColors.FolderColors.Clear();

            // With a count of 3, keys key1, key2 and key3 in the folder section are read in that
            // order.
            for (int i = 1; i <= nFolderCount; i++)
            {
                string folder = ini.ReadString("folder", "key" + i.ToString(), "");

                ObjColors.FolderColors.Add(folder);
            }

            if(objColors.FolderColors.Count > 0)
            {
                objColors.SelectedColor = objColors.FolderColors[0];
            }

            OnPropertyChanged("ObjColors");
        }
        
        /// <summary>
        /// Defaults passed for absent keys are false for flags, 0.0 for the size limit, an empty
        /// string for types and 1 for the scan type. Settings are announced before the colours are
        /// loaded.
        /// </summary>
        private void Load_ExecCommand(object sender)
        {
            IniFile ini = new IniFile(DatabaseAccess.GetIniPath());

            ObjSettings.SaveScanHistory = ini.ReadBool("general", "saveResults", false);
            ObjSettings.CheckOnStartUp = ini.ReadBool("general", "checkversion", false);
            ObjSettings.UseMemoryDB = ini.ReadBool("general", "IsUseMemDB", false);
            // Loads from the same key that save compares against before changing the Explorer
            // entry.
            ObjSettings.IntegrateWithExplorer = ini.ReadBool("general", "integrated", false);
            

            ObjSettings.ExcludeFileSizeLessThan = ini.ReadDouble("duplicates", "size", 0.0);

            ObjSettings.ExcludeFileTypes = ini.ReadString("duplicates", "excludeType","");

            ObjSettings.TypeOfScan = ini.ReadInt("duplicates", "typeOfScan",1);

            LoadExcludedFolderList();

            OnPropertyChanged("ObjSettings");


            LoadColorSettings();
        }

     }
}
