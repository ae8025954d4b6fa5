using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

/// <summary>
/// Contains all information about selection list result
/// </summary>
/// <seealso cref="Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SelectionListResultSettingsViewModel" />
public sealed class SelectionListResultViewModel : TreeViewItemViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionListResultViewModel"/> class.
    /// </summary>
    /// <param name="parent">The parent.</param>
    public SelectionListResultViewModel(TreeViewItemViewModel parent)
        : base(parent, false)
    {
    }
}
