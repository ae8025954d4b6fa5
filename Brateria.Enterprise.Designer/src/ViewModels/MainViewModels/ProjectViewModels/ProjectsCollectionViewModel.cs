/*
 * The root node of the projects tree, shared through the static Instance, which builds its child
 * list on demand from the current CoreSettings.
 */
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProjectViewModels;

public class ProjectsCollectionViewModel : TreeViewItemViewModel
{
    #region Properties

    public static ProjectsCollectionViewModel Instance { get; } = new ProjectsCollectionViewModel();
    #endregion Properties

    #region Fields

    private CoreSettings _settings;

    private RadObservableCollection<ProjectsViewModel> _treeViewItems;

    #endregion Fields

    #region Constructors

    public ProjectsCollectionViewModel()
      : base()
    {
      Name = "Projects";
    }

    #endregion Constructors

    #region Properties

    public CoreSettings Settings
    {
        get => _settings;
        set
        {
            _settings = value;
            // Clearing the list and announcing TreeViewItems makes the next read rebuild the list
            // from the new settings.
            _treeViewItems?.Clear();
            OnPropertyChanged(nameof(TreeViewItems));
        }
    }

    public RadObservableCollection<ProjectsViewModel> TreeViewItems
    {
        get
        {
            _treeViewItems ??= [];
            // The list is rebuilt only when it is empty and settings exist, adding one
            // ProjectsViewModel for the Project group. With null settings, an empty list is
            // returned. Suspending notifications sends the clear and add as one update.
            if (!_treeViewItems.Any() && Settings is not null)
            {
                _treeViewItems.SuspendNotifications();
                _treeViewItems.Clear();
                _treeViewItems.Add(new ProjectsViewModel(_settings, ProjectsViewModel.ItemGroups.Project));
                _treeViewItems.ResumeNotifications();
            }

            return _treeViewItems;
        }
    }

    public TreeViewItemViewModel SelectedItem { get; set; }

    #endregion Properties
}
