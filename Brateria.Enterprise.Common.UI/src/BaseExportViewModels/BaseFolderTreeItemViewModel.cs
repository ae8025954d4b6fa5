/*
 * Base view model for a folder node in the export tree. It keeps the folder it was built for, a
 * field-mappings view model for that folder, and its depth, FolderLvl, which field-mapping edits
 * of {Name} pass to the folder tree's refresh.
 */
using System.Windows;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.UI.Gui.BaseExportViewModels
{
    public abstract class BaseFolderTreeItemViewModel : TreeViewItemViewModel
    {
        private readonly ICEFolder folder;
        private BaseFieldMappingsViewModel folderFieldMappingsVM;

        public BaseFolderTreeItemViewModel(bool bLazyLoadChildren, string name, TreeViewItemViewModel parent, ICEFolder folder, int folderLvl)
            : base(parent, bLazyLoadChildren, name)
        {
            this.folder = folder;
            // Set before LoadChildren runs in the constructor, so child loading can already read
            // the level.
            FolderLvl = folderLvl;
            LoadChildren();
            Icon = "/Brateria.Enterprise.Common.UI;component/Images/a.folder.png";
        }

        public ICEFolder BaseFolder
        {
            get
            {
                return folder;
            }
        }

        public BaseFieldMappingsViewModel FolderFieldMappingsVM
        {
            get
            {
                return folderFieldMappingsVM;
            }

            set
            {
                folderFieldMappingsVM = value;
                OnPropertyChanged("FolderFieldMappingsVM");
            }
        }

        public int FolderLvl { get; set; }
    }
}
