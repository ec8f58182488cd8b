/*
 * Plain holder for the settings window's values: general flags, duplicate-scan filters and the
 * list of excluded folders. It raises no change notification itself; the view model fills it from
 * the ini file and writes it back.
 */
using System.Collections.ObjectModel;

namespace FENSAVEX.Models
{
    class SettingModel
    {

        private bool checkOnStartUp;
        private bool saveScanHistory;
        private bool useMemoryDB;
        private bool integrateWithExplorer;
        /// <summary>
        /// Starts empty so folders can be added without a null check; the setter can swap in
        /// another collection.
        /// </summary>
        private ObservableCollection<string> excludedFolderList = new ObservableCollection<string>();
        private double excludeFileSizeLessThan;
        private int typeOfScan;
        private string selectedFolder;
        private string excludeFileTypes;

        public bool CheckOnStartUp { get { return checkOnStartUp; } set { checkOnStartUp = value; } }
        public bool SaveScanHistory { get { return saveScanHistory; } set { saveScanHistory = value; } }
        public bool UseMemoryDB { get { return useMemoryDB; } set { useMemoryDB = value; } }
        public bool IntegrateWithExplorer { get { return integrateWithExplorer; } set { integrateWithExplorer = value; } }
        public double ExcludeFileSizeLessThan { get { return excludeFileSizeLessThan; } set { excludeFileSizeLessThan = value; } }     
        public int TypeOfScan { get; set; }
        public ObservableCollection<string> ExcludedFolderList { get { return excludedFolderList; } set { excludedFolderList = value; } }
        /// <summary>
        /// Holds the entry picked in the excluded-folder list; the view model removes that entry
        /// and then resets this to null.
        /// </summary>
        public string SelectedFolder
        {
            get
            {
                return selectedFolder;
            }
            set
            {
                if (selectedFolder != value)
                {
                    selectedFolder = value;
                }
            }
        }
        public string ExcludeFileTypes { get; set; }
    }
}
