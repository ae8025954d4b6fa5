/*
 * Supplies the root of the validation rules tree. A shared Instance exposes TreeViewItems, which
 * holds one ValidationRulesViewModel for each rule group, all built over the same CoreSettings.
 * The groups are created on read once Settings is set. Assigning Settings empties the list and
 * raises a change for TreeViewItems, so the next read rebuilds the groups against the new
 * settings.
 */
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Data;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ValidationRulesViewModels;

public class ValidationRulesCollectionViewModel : TreeViewItemViewModel
{
    /// <summary>
    /// Shared instance; the constructor is still public, so other instances can exist apart from
    /// it.
    /// </summary>
    public static ValidationRulesCollectionViewModel Instance { get; } = new ValidationRulesCollectionViewModel();

    public ValidationRulesCollectionViewModel()
    {
        Name = "Validation Rules";
    }

    private CoreSettings _settings;

    public CoreSettings Settings
    {
        get => _settings;
        set
        {
            _settings = value;
            // The list may not exist yet, hence the null check; emptying it is what makes the
            // getter rebuild.
            _treeViewItems?.Clear();
            // Bindings re-read TreeViewItems, which rebuilds the groups from the new settings.
            OnPropertyChanged("TreeViewItems");
        }
    }

    private RadObservableCollection<ValidationRulesViewModel> _treeViewItems;
    public RadObservableCollection<ValidationRulesViewModel> TreeViewItems
    {
        get
        {
            if (_treeViewItems == null)
            {
                _treeViewItems = [];
            }

            // Rebuilds only when the list is empty and settings are present; with Settings null an
            // empty list is returned.
            if (!_treeViewItems.Any() && Settings != null)
            {
                // Holds back change notifications during the adds so bound views see the whole
                // group list at once when ResumeNotifications runs.
                _treeViewItems.SuspendNotifications();
                _treeViewItems.Clear();
                // Eight groups in a fixed order, which is the order they appear in the tree.
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.Database));
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.Date));
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.Function));
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.Invoice));
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.List));
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.Regex));
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.Script));
                _treeViewItems.Add(new ValidationRulesViewModel(_settings, ValidationRulesViewModel.ItemGroups.Simple));
                _treeViewItems.ResumeNotifications();
            }
            return _treeViewItems;
        }
    }

    /// <summary>
    /// Plain property with no change notification, unlike Settings.
    /// </summary>
    public TreeViewItemViewModel SelectedItem { get; set; }

}
