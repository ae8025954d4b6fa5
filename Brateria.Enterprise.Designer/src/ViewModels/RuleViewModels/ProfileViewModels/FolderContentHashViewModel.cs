/*
 * View model exposing the hash calculation mode of a folder content hash step. It wraps a
 * `FolderContentHashSettings` object owned by the caller, writes changes straight into it and
 * lists the enum choices for a picker. The settings are not null-checked, so a null argument fails
 * on the first read of `Mode`.
 */
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Repository.Workflows;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public sealed class FolderContentHashViewModel : TreeViewItemViewModel
{
    private readonly FolderContentHashSettings Settings;

    public FolderHashCalculationMode Mode
    {
        get => Settings.Mode;
        set
        {
            Settings.Mode = value;
            OnPropertyChanged("Mode");
        }
    }

    /// <summary>
    /// Builds a fresh list of value/description pairs from the enum on every read, in the order
    /// `EnumHelper` returns them.
    /// </summary>
    public List<KeyValuePair<string, string>> Modes => EnumHelper.GetAllValuesAndDescriptions<FolderHashCalculationMode>().ToList();

    public FolderContentHashViewModel(TreeViewItemViewModel parent, FolderContentHashSettings settings)
        : base(parent, false)
    {
        Settings = settings;
    }
}
