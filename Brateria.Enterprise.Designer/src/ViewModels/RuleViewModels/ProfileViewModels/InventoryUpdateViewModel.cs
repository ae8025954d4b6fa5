/*
 * View model for the inventory update step. Each boolean property switches on one kind of update
 * in an `InventoryUpdateSettings` object, writing straight through and raising its own change
 * notification.
 */
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public sealed class InventoryUpdateViewModel : TreeViewItemViewModel
{
    private readonly InventoryUpdateSettings _settings;

    public bool UpdateOrfFile
    {
        get => _settings.UpdateOrfFile;
        set
        {
            _settings.UpdateOrfFile = value;
            OnPropertyChanged("UpdateOrfFile");
        }
    }

    public bool UpdateMarkdownFile
    {
        get => _settings.UpdateMarkdownFile;
        set
        {
            _settings.UpdateMarkdownFile = value;
            OnPropertyChanged("UpdateMarkdownFile");
        }
    }

    public bool UpdateMetadataProps
    {
        get => _settings.UpdateMetadataProps;
        set
        {
            _settings.UpdateMetadataProps = value;
            OnPropertyChanged("UpdateMetadataProps");
        }
    }

    public bool UpdateDocumentType
    {
        get => _settings.UpdateDocumentType;
        set
        {
            _settings.UpdateDocumentType = value;
            OnPropertyChanged("UpdateDocumentType");
        }
    }

    public bool UpdateExactDuplicates
    {
        get => _settings.UpdateExactDuplicates;
        set
        {
            _settings.UpdateExactDuplicates = value;
            OnPropertyChanged("UpdateExactDuplicates");
        }
    }

    public bool UpdateHash
    {
        get => _settings.UpdateHash;
        set
        {
            _settings.UpdateHash = value;
            OnPropertyChanged("UpdateHash");
        }
    }

    public bool UpdateDossierManager
    {
        get => _settings.UpdateDossierManager;
        set
        {
            _settings.UpdateDossierManager = value;
            OnPropertyChanged("UpdateDossierManager");
        }
    }

    public InventoryUpdateViewModel(TreeViewItemViewModel parent, InventoryUpdateSettings settings)
        : base(parent, false)
    {
        // A null argument is replaced by a new default settings object. Edits then affect only
        // this private instance, which the caller does not see.
        _settings = settings ?? new InventoryUpdateSettings();
    }
}
