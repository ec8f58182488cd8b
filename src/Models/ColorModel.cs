/*
 * Plain holder for colour settings kept as strings: four fixed colours, an ordered list of folder
 * colours, and the selected folder colour with its index. Setters compare before assigning but
 * raise no change notification, so a view bound to it sees edits only when its owner raises a
 * change for the whole object.
 */
using System.Collections.ObjectModel;

namespace FENSAVEX.Models
{
    class ColorModel
    {
        private string imageColor;
        private string rootColor;
        private string duplicateColor;
        private string commonFolderColor;
        private int selectedColorIndex;
        private string selectedColor;

        public string CommonFolderColor { get; set; }
        public string DuplicateColor { get; set; }
        public string RootColor { get { return rootColor; } set { rootColor = value; } }
        public string ImageColor { get { return imageColor; } set { imageColor = value; } }
        /// <summary>
        /// The list starts empty rather than null, so callers can add to it at once; the setter can
        /// replace it with another collection.
        /// </summary>
        private ObservableCollection<string> folderColors = new ObservableCollection<string>();
        public ObservableCollection<string> FolderColors { get { return folderColors; } set { folderColors = value; } }
        public int SelectedColorIndex { get
            {
                return selectedColorIndex;
            }
            set
            {
                if(selectedColorIndex != value)
                {
                    selectedColorIndex = value;
                }
            }
        }
        public string SelectedColor {
            get
            {
                return selectedColor;
            }
            set
            {
                if(selectedColor != value )
                {
                    selectedColor = value; 
                }
            }
           
        }
    }

}
