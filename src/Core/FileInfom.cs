/*
 * Holds one file-system entry's path, name, size, string timestamps, group and parent ids and a
 * selection flag as a plain data object for binding. Only the selection flag raises
 * PropertyChanged; every other setter just stores its value, so listeners hear about changes to
 * Select alone.
 */
using System.ComponentModel;

namespace FENSAVEX.Core
{
    public class FileInfom :INotifyPropertyChanged
    {
        string path;
        string folderName;
        long folderSize;
        string modifiedTime;
        string createdTime;
        bool isSelected;
        int groupId;
        int parentId;
        /// <summary>
        /// Setting Select raises PropertyChanged with the name "Select" even when the value is
        /// unchanged; that string must match the property name for bindings to pick up the change.
        /// </summary>
        public bool Select
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
                OnPropertyChanged("Select");
            }
        }
        /// <summary>
        /// Filename reads and writes the folderName field, and Size below does the same with the
        /// folderSize field.
        /// </summary>
        public string Filename
        {
            get
            {
                return this.folderName;
            }
            set
            {
                this.folderName = value;
            }
        }
        public string Path
        {
            get
            {
                return this.path;
            }
            set
            {
                this.path = value;
            }
        }
        public long Size
        {
            get
            {
                return this.folderSize;
            }
            set
            {
                this.folderSize = value;
            }
        }
        public string Modified
        {
            get
            {
                return this.modifiedTime;
            }
            set
            {
                this.modifiedTime = value;
            }
        }
        public string Created
        {
            get
            {
                return this.createdTime;
            }
            set
            {
                this.createdTime = value;
            }
        }
        
        /// <summary>
        /// GroupId and ParentId are stored exactly as given, with no check on range or on how the
        /// two relate.
        /// </summary>
        public int GroupId
        {
            get
            {
                return this.groupId;
            }

            set
            {
                this.groupId = value;
            }
        }

        public int ParentId
        {
            get
            {
                return this.parentId;
            }

            set
            {
                this.parentId = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached; otherwise it raises the event with this object
        /// as the sender.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
