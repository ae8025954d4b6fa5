/*
 * Edits a duplicate-removal profile: its removal type, a child view model built for that type, and
 * its inventory database. Each type change or profile swap ends in RefreshDupRemovalType, which
 * disposes the old child and creates the new one. The database choice is kept on the settings as
 * both a name and an id. The list offered to the view adds an entry for a stored choice that no
 * longer exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings;
using Brateria.Enterprise.Activities.DuplicateRemoval.Settings.RemovalTypes;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DupRemovalViewModels
{
  public sealed class DupRemovalViewModel : SettingsProfileViewModel
  {
    private DupRemovalTypeViewModelBase _dupRemovalTypeVm;
    /// <summary>
    /// Per-instance id that stands for a stored name matching no database; DatabasesList uses it
    /// for the missing entry, and the setter ignores it.
    /// </summary>
    private readonly Guid missingDatabaseChoiceId = Guid.NewGuid();

    public DupRemovalViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
      : base(selectedProfile, parent)
    {
      RefreshDupRemovalType();
    }

    public DupRemovalSettings Settings
    {
      get { return (DupRemovalSettings) SelectedProfile; }
      set
      {
        SelectedProfile = value;
        OnPropertyChanged("Settings");
        OnPropertyChanged("DatabasesList");
        OnPropertyChanged(nameof(SelectedInventoryDatabaseId));
        RefreshDupRemovalType();
      }
    }

    public DupRemovalTypes DupRemovalType
    {
      get { return Settings.DupRemovalType; }
      set
      {
        if (Settings.DupRemovalType != value)
        {
          // The child is rebuilt after UpdateDupRemovalType, so it reflects the settings as that
          // call left them.
          Settings.UpdateDupRemovalType(value);
          OnPropertyChanged("DupRemovalType");
          RefreshDupRemovalType();
        }
      }
    }

    public DupRemovalTypeViewModelBase DupRemovalTypeVm
    {
      get { return _dupRemovalTypeVm; }
      set
      {
        _dupRemovalTypeVm = value;
        OnPropertyChanged("DupRemovalTypeVm");
      }
    }

    public void RefreshDupRemovalType()
    {
      ((ObservableObjectWithContext)DupRemovalTypeVm)?.Dispose();
      DupRemovalTypeVm = null;
      switch (Settings.DupRemovalType)
      {
        case DupRemovalTypes.ExactMatchLocal:
          DupRemovalTypeVm = new DupRemovalTypeExactMatchViewModel(Settings.DupRemovalTypeObject as DupRemovalTypeExactMatch, this);
          break;
        case DupRemovalTypes.ExactMatchGroup:
          DupRemovalTypeVm = new DupRemovalTypeExactMatchGroupViewModel(Settings.DupRemovalTypeObject as DupRemovalTypeExactMatchGroup, this);
          break;
        case DupRemovalTypes.ExactMatchTextGroup:
          DupRemovalTypeVm = new DupRemovalTypeExactMatchTextGroupViewModel(Settings.DupRemovalTypeObject as DupRemovalTypeExactMatchTextGroup, this);
          break;
        case DupRemovalTypes.ExactMatchInventory:
          DupRemovalTypeVm = new DupRemovalTypeInventoryViewModel(Settings.DupRemovalTypeObject, this);
          break;
        default:
          // Other types get a child only when the stored object is DupRemovalTypeUnavailable,
          // whose help text warns that the saved mode was removed.
          if (Settings.DupRemovalTypeObject is DupRemovalTypeUnavailable)
          {
            DupRemovalTypeVm = new DupRemovalTypeInventoryViewModel(Settings.DupRemovalTypeObject, this);
          }
          break;
      }
    }

    public List<RelationalDatabase> DatabasesList
    {
      get
      {
        var databases = DatabasesCollection.RelationalDatabases.OfType<RelationalDatabase>().ToList();
        // Index 0 is <None> with Guid.Empty, the id that clears the choice.
        databases.Insert(0, new RelationalDatabase { Id = Guid.Empty, Name = "<None>" });
        // When the current id matches no configured database, a <Missing: name> entry is appended
        // so the selection still has an item to show. An example is missingDatabaseChoiceId for a
        // stored name that is no longer present.
        if (SelectedInventoryDatabaseId != Guid.Empty && databases.All(d => d.Id != SelectedInventoryDatabaseId))
        {
          databases.Add(new RelationalDatabase
          {
            Id = SelectedInventoryDatabaseId,
            Name = "<Missing: " + Settings.InventoryDatabaseProfile + ">"
          });
        }
        return databases;
      }
    }

    public Guid SelectedInventoryDatabaseId
    {
      get
      {
        // A stored id wins. Otherwise the name is matched case-insensitively, so Inventory finds
        // INVENTORY; an unmatched name gives missingDatabaseChoiceId, and an empty name gives
        // Guid.Empty.
        if (Settings.InventoryDatabaseId != Guid.Empty)
          return Settings.InventoryDatabaseId;
        return !string.IsNullOrWhiteSpace(Settings.InventoryDatabaseProfile)
          ? DatabasesCollection.RelationalDatabases.FirstOrDefault(
            d => string.Equals(d.Name, Settings.InventoryDatabaseProfile, StringComparison.OrdinalIgnoreCase))?.Id ?? missingDatabaseChoiceId
          : Guid.Empty;
      }
      set
      {
        // Reselecting the current value or the missing placeholder changes nothing.
        if (value == SelectedInventoryDatabaseId || value == missingDatabaseChoiceId) return;
        var selectedDatabase = DatabasesCollection.RelationalDatabases.FirstOrDefault(d => d.Id == value);
        // Unknown ids are ignored. Guid.Empty falls through and clears both the stored name and
        // the id.
        if (value != Guid.Empty && selectedDatabase == null) return;
        Settings.InventoryDatabaseProfile = selectedDatabase?.Name ?? "";
        Settings.InventoryDatabaseId = selectedDatabase?.Id ?? Guid.Empty;
        OnPropertyChanged(nameof(SelectedInventoryDatabaseId));
      }
    }

    protected override void UpdateSubElements()
    {
      RefreshDupRemovalType();
      OnPropertyChanged("DatabasesList");
      OnPropertyChanged("SelectedInventoryDatabaseId");
    }

    public bool IsGroupMode => DupRemovalType == DupRemovalTypes.ExactMatchGroup || DupRemovalType == DupRemovalTypes.ExactMatchTextGroup;

    public bool IsTextCleanupMode => DupRemovalType == DupRemovalTypes.ExactMatchTextGroup;

    public static IEnumerable<KeyValuePair<string, string>> DupRemovalTypesList => EnumHelper.GetAllValuesAndDescriptions<DupRemovalTypes>();

    protected override void Dispose(bool disposing)
    {
      // Only the explicit dispose path releases the child and calls the base; a call from a
      // finalizer does nothing.
      if (disposing)
      {
        ((ObservableObjectWithContext)_dupRemovalTypeVm)?.Dispose();
        base.Dispose(true);
      }
    }
  }
}
