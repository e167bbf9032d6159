using System.ComponentModel;
using System.Windows.Media;

namespace ObbeZa
{
    /// <summary>
    /// One row of the local or the remote list: a drive, folder or file. The name cell edits
    /// Folder in place; DisplayName keeps the name the row was listed with, so a rename can tell
    /// whether the name changed.
    /// </summary>
    public class FolderItem : INotifyPropertyChanged
    {
        private string folder;
        private string displayName;
        private string path;
        private bool isfolder;
        private string modifiedDate;
        private string size;
        private long sizeInBytes;
        private ImageSource image;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The name shown in the Name column.</summary>
        public string Folder
        {
            get { return folder; }
            set
            {
                if (displayName == null)
                {
                    displayName = value;
                }
                folder = value;
                OnPropertyChanged("Folder");
            }
        }

        /// <summary>The name the row was listed with.</summary>
        public string DisplayName
        {
            get { return displayName; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; OnPropertyChanged("Path"); }
        }

        public bool isFolder
        {
            get { return isfolder; }
            set { isfolder = value; OnPropertyChanged("isFolder"); }
        }

        public string ModifiedDate
        {
            get { return modifiedDate; }
            set { modifiedDate = value; OnPropertyChanged("ModifiedDate"); }
        }

        /// <summary>The size as shown; empty for folders and drives.</summary>
        public string Size
        {
            get { return size; }
            set { size = value; OnPropertyChanged("Size"); }
        }

        public long SizeInBytes
        {
            get { return sizeInBytes; }
            set { sizeInBytes = value; OnPropertyChanged("SizeInBytes"); }
        }

        public ImageSource Image
        {
            get { return image; }
            set { image = value; OnPropertyChanged("Image"); }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
