/*
 * View model for an inventory settings profile. It edits shared options such as parallelism,
 * timeout and target database, and hosts a child view model chosen by the selected inventory
 * action. Changing the action, constructing the view model, or a base-class call to
 * `UpdateSubElements` all run `RefreshInventoryAction`. That method rebuilds `TypeVm` from
 * `Settings.InventoryActionObject` and refreshes the parallelism visibility.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using System.Collections.Generic;
using System.Linq;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public class InventoryViewModel : SettingsProfileViewModel
{
    private TreeViewItemViewModel _typeVm;

    private List<BaseDataset> _databasesList;

    public InventorySettings Settings
    {
        get => (InventorySettings)SelectedProfile;
        set
        {
            SelectedProfile = value;
            OnPropertyChanged("Settings");
        }
    }

    public InventoryActions InventoryAction
    {
        get => Settings.InventoryAction;
        set
        {
            // Setting the same action again does nothing, so the child view model is not rebuilt
            // and its UI state is kept.
            if (Settings.InventoryAction != value)
            {
                Settings.InventoryAction = value;
                OnPropertyChanged("InventoryAction");
                RefreshInventoryAction();
            }
        }
    }

    public List<KeyValuePair<string, string>> InventoryActionsList => EnumHelper.GetAllValuesAndDescriptions<InventoryActions>().ToList();

    public TreeViewItemViewModel TypeVm
    {
        get => _typeVm;
        set
        {
            _typeVm = value;
            OnPropertyChanged("TypeVm");
        }
    }

    /// <summary>
    /// The parallelism option is hidden only for the folder content hash action.
    /// `RefreshInventoryAction` raises its notification because this value has no setter.
    /// </summary>
    public bool ShowParallelism => InventoryAction != InventoryActions.FolderContentHashes;

    public int MaxDegreeOfParallelism
    {
        get => Settings.MaxDegreeOfParallelism;
        set
        {
            Settings.MaxDegreeOfParallelism = value;
            OnPropertyChanged("MaxDegreeOfParallelism");
        }
    }

    public int Timeout
    {
        get => Settings.Timeout;
        set
        {
            Settings.Timeout = value;
            OnPropertyChanged("Timeout");
        }
    }

    public BaseDataset Database
    {
        // When no database is stored, the "<None>" entry is shown. `DatabasesList` always contains
        // it, so `First()` cannot fail.
        get => Settings.Database ?? DatabasesList.First();
        set
        {
            if (Settings.Database != value)
            {
                // Choosing "<None>", or any dataset that is not a `RelationalDatabase`, stores
                // null. For example, selecting the placeholder while null is stored still passes
                // the inequality check and stores null again.
                Settings.Database = ((value != null && !value.Name.Equals("<None>")) ? (value as RelationalDatabase) : ((RelationalDatabase)null));
                OnPropertyChanged("Database");
            }
        }
    }

    public List<BaseDataset> DatabasesList
    {
        get
        {
            // The list is built once per view model, so databases added to the collection
            // afterwards do not appear until a new view model is created.
            if (_databasesList == null)
            {
                _databasesList = DatabasesCollection.RelationalDatabases.ToList();
                _databasesList.Insert(0, new LocalDatabase
                {
                    Name = "<None>"
                });
            }
            return _databasesList;
        }
    }

    public InventoryViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
        : base(selectedProfile, parent)
    {
        base.Icon = "/Brateria.Enterprise.Designer;component/Images/a.metadatainventory.png";
        RefreshInventoryAction();
    }

    protected override void UpdateSubElements()
    {
        RefreshInventoryAction();
    }

    private void RefreshInventoryAction()
    {
        OnPropertyChanged("ShowParallelism");
        // `InventoryActionObject` is used as-is; this code never creates or swaps it when the
        // action changes. The fast and update cases use `as`, so a mismatched object becomes null
        // and those children fall back to fresh defaults. The preparation and hash cases use hard
        // casts that throw on a mismatched type. Any other action leaves `TypeVm` null.
        TypeVm = Settings.InventoryAction switch
        {
            InventoryActions.InventoryFast => new InventoryFastViewModel(this, Settings.InventoryActionObject as InventoryFastSettings),
            InventoryActions.InventoryUpdate => new InventoryUpdateViewModel(this, Settings.InventoryActionObject as InventoryUpdateSettings),
            InventoryActions.SelectionListValidationPrepare => new SelectionListPreparationViewModel(this, (SelectionListPreparationSettings)Settings.InventoryActionObject),
            InventoryActions.SelectionListValidationApplyResult => new SelectionListResultViewModel(this),
            InventoryActions.FolderContentHashes => new FolderContentHashViewModel(this, (FolderContentHashSettings)Settings.InventoryActionObject),
            _ => null,
        };
    }
}
