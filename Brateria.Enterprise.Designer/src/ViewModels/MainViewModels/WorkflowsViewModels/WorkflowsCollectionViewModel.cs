/*
 * Root node of the workflow tree, shared through the static Instance. Reading TreeViewItems lazily
 * builds two group nodes from the current Settings, Rules first and then Workflow. Assigning
 * Settings empties that collection, so the next read rebuilds both groups against the new
 * settings.
 */
using System.Linq;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.WorkflowsViewModels
{
    public class WorkflowsCollectionViewModel : TreeViewItemViewModel
    {
        private CoreSettings _settings;
        private RadObservableCollection<WorkflowsViewModel> _treeViewItems;

        public CoreSettings Settings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
                // Emptying the collection makes the getter's Count check true, which forces a
                // rebuild with the new settings on the next read.
                _treeViewItems?.Clear();
                OnPropertyChanged("TreeViewItems");
            }
        }

        public RadObservableCollection<WorkflowsViewModel> TreeViewItems
        {
            get
            {
                if (_treeViewItems == null)
                {
                    _treeViewItems = new RadObservableCollection<WorkflowsViewModel>();
                }

                // Rebuilds only when the collection is empty and Settings is set; while Settings
                // is null the getter returns an empty collection. Notifications are suspended so
                // that both adds reach the view as one batch.
                if (_treeViewItems.Count() == 0 && Settings != null)
                {
                    _treeViewItems.SuspendNotifications();
                    _treeViewItems.Clear();
                    _treeViewItems.Add(new WorkflowsViewModel(_settings, WorkflowsViewModel.ItemGroups.Rules));
                    _treeViewItems.Add(new WorkflowsViewModel(_settings, WorkflowsViewModel.ItemGroups.Workflow));
                    _treeViewItems.ResumeNotifications();
                }

                return _treeViewItems;
            }
        }

        public TreeViewItemViewModel SelectedItem
        {
            get;
            set;
        }

        public WorkflowsCollectionViewModel()
        {
            Name = "Workflows";
        }

        /// <summary>
        /// Created during type initialization, so Settings stays null and TreeViewItems stays empty
        /// until a caller assigns Settings.
        /// </summary>
        public static WorkflowsCollectionViewModel Instance { get; } = new WorkflowsCollectionViewModel();
    }
}
