using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

/// <summary>
/// Contains all information about selection list preparation
/// </summary>
/// <seealso cref="Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SelectionListPreparationSettingsViewModel" />
public sealed class SelectionListPreparationViewModel : TreeViewItemViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionListPreparationViewModel"/> class.
    /// </summary>
    /// <param name="parent">The parent.</param>
    /// <param name="settings">The settings.</param>
    public SelectionListPreparationViewModel(TreeViewItemViewModel parent, SelectionListPreparationSettings settings)
        : base(parent, false)
    {
        // Settings is fixed at construction. Profiles is queried again on every read from the
        // shared collection, leaving out default profiles and sorting by name.
        Settings = settings;
    }

    /// <summary>
    /// Gets the settings of selection list preparation.
    /// </summary>
    public SelectionListPreparationSettings Settings { get; }

    /// <summary>
    /// Gets the available profiles.
    /// </summary>
    public IEnumerable<Common.Settings.SettingsProfile> Profiles => Core.Settings.ProfilesCollection.SelectionListValidationSettingsProfiles.Where(x => x.IsDefault == false).OrderBy(x => x.Name);
}
