/*
 * Represents one folder in a lazily filled tree, with the source generator turning each attributed
 * field into a notifying property. When IsExpanded becomes true on a node whose children are not
 * yet loaded, the node reads its subfolders once into Children.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace DalveTro.Models
{
    public partial class FileSystemFolderNode : ObservableObject
    {
        [ObservableProperty]
        private string fullPath;

        [ObservableProperty]
        private string name;

        // Ensure Children exists always
        [ObservableProperty]
        private ObservableCollection<FileSystemFolderNode> children = new();

        [ObservableProperty]
        private bool isChildrenLoaded = false;

        [ObservableProperty]
        private bool isDummy;

        [ObservableProperty]
        private bool isExpanded;

        partial void OnIsExpandedChanged(bool value)
        {
            if (value && !IsChildrenLoaded)
                LoadChildren(); //  lazy load when expanded
        }

        void LoadChildren()
        {
            // Anything already in Children is cleared first, so only nodes built from this listing
            // remain afterwards.
            Children.Clear();
            try
            {
                var subDirs = DalveTro.Helpers.DirectoryHelper.GetSubDirsSafe(FullPath);
                foreach (var dir in subDirs)
                {
                    var child = DalveTro.Helpers.DirectoryHelper.CreateNodeWithDummy(dir);
                    if (child != null)
                        Children.Add(child);
                }
            }
            catch
            {
                // ignore inaccessible directories
            }
            // This runs after the try, so a folder whose listing threw is also marked loaded and
            // is not read again on the next expansion.
            IsChildrenLoaded = true;
        }

    }
}
