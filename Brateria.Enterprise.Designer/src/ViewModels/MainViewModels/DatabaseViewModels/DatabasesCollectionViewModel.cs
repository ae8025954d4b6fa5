/*
 * A single "Databases" tree node whose children are three group nodes built from CoreSettings. The
 * children are created lazily on the first read of TreeViewItems. Assigning Settings clears them
 * and raises a notification, so the next read rebuilds them for the new settings.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Telerik.Windows.Data;
using static Brateria.Enterprise.Common.Global;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.DatabaseViewModels
{
    public class DatabasesCollectionViewModel : TreeViewItemViewModel
    {
        /// <summary>
        /// Created when the type is first used. The constructor stays public, so other instances
        /// can still be made.
        /// </summary>
        private static readonly DatabasesCollectionViewModel _instance = new DatabasesCollectionViewModel();
        private Brateria.Enterprise.Core.Settings.CoreSettings _settings;
        private RadObservableCollection<DatabasesViewModel> _treeViewItems;

        public DatabasesCollectionViewModel()
        {
            Name = "Databases";
        }

        public CoreSettings Settings
        { 
            get => _settings;
            set
            {
                _settings = value;
                // The null-conditional call covers the case where the collection has not been
                // created yet.
                _treeViewItems?.Clear();
                OnPropertyChanged("TreeViewItems");
            }
        }

        public RadObservableCollection<DatabasesViewModel> TreeViewItems
        {
            get
            {
                if (_treeViewItems == null)
                {
                    _treeViewItems = new RadObservableCollection<DatabasesViewModel>();
                }

                // The list is rebuilt only while empty and only when settings exist; without
                // settings an empty collection is returned. The groups are added as Dictionary,
                // LocalDatabase, then RelationalDatabase.
                if (!_treeViewItems.Any())
                {
                    if (_settings != null) {
                        _treeViewItems.SuspendNotifications();
                        _treeViewItems.Clear();

                        _treeViewItems.Add(new DatabasesViewModel(_settings, DatabasesViewModel.DatabaseGroups.Dictionary));

                        _treeViewItems.Add(new DatabasesViewModel(_settings, DatabasesViewModel.DatabaseGroups.LocalDatabase));
                        _treeViewItems.Add(new DatabasesViewModel(_settings, DatabasesViewModel.DatabaseGroups.RelationalDatabase));
                        _treeViewItems.ResumeNotifications();
                    }
                }

                return _treeViewItems;
            }
        }

        /// <summary>
        /// A plain auto-property: setting it raises no change notification.
        /// </summary>
        public TreeViewItemViewModel SelectedItem { get; set; }

        public static DatabasesCollectionViewModel Instance => _instance;
    }
}
