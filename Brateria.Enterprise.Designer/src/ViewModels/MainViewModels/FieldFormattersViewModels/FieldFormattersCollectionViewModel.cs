/*
 * Root tree node for field formatters. It holds the CoreSettings and presents one child group per
 * formatter kind: date, script, simple and amount, in that order. Assigning Settings clears the
 * children and raises a notification, so the next read of TreeViewItems rebuilds the groups from
 * the new settings.
 */
using Brateria.Enterprise.Core.Settings;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.FieldFormattersViewModels;

using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Data;

public class FieldFormattersCollectionViewModel : TreeViewItemViewModel
{
    private CoreSettings _settings;

    public FieldFormattersCollectionViewModel() : base()
    {
        Name = "Field Formatters";
    }

    public CoreSettings Settings
    {
        get { return _settings; }
        set
        {
            _settings = value;
            _treeViewItems?.Clear();
            OnPropertyChanged("TreeViewItems");
        }
    }

    private RadObservableCollection<FieldFormattersViewModel> _treeViewItems;

    public RadObservableCollection<FieldFormattersViewModel> TreeViewItems
    {
        get
        {
            if (_treeViewItems == null)
            {
                _treeViewItems = [];
            }

            // Rebuilds only when the collection is empty and settings are present; with null
            // settings an empty collection is returned.
            if (!_treeViewItems.Any() && Settings != null)
            {
                _treeViewItems.SuspendNotifications();
                _treeViewItems.Clear();

                _treeViewItems.Add(new FieldFormattersViewModel(_settings, FieldFormattersViewModel.ItemGroups.Date));
                _treeViewItems.Add(new FieldFormattersViewModel(_settings, FieldFormattersViewModel.ItemGroups.Script));
                _treeViewItems.Add(new FieldFormattersViewModel(_settings, FieldFormattersViewModel.ItemGroups.Simple));
                _treeViewItems.Add(new FieldFormattersViewModel(_settings, FieldFormattersViewModel.ItemGroups.Amount));
                _treeViewItems.ResumeNotifications();
            }
            return _treeViewItems;
        }
    }

    public TreeViewItemViewModel SelectedItem { get; set; }

    /// <summary>
    /// A Singleton of this class
    /// </summary>
    static public FieldFormattersCollectionViewModel Instance { get; } = new FieldFormattersCollectionViewModel();
}
