/*
 * View model for the fast inventory step. It edits an `InventoryFastSettings` object in place: its
 * root folder, recursion and retry/rescan flags, and an optional dictionary of excluded folders.
 * The dictionary picker's items are rebuilt from the global database collection on each read. The
 * root folder can be chosen through a folder dialog command that writes back through `RootFolder`.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public sealed class InventoryFastViewModel : TreeViewItemViewModel
{
    private readonly InventoryFastSettings _settings;

    private DelegateCommand _browseRootFolderCommand;

    public List<Dictionary> ExcludedFoldersDictionaries
    {
        get
        {
            // Only dictionaries of the Fixed type are offered, taken from the static
            // `DatabasesCollection` each time the property is read.
            List<Dictionary> list = (from d in Activities.Extraction.Settings.DatabasesCollection.Dictionaries.OfType<Dictionary>()
                                     where d.DictionaryType == Dictionary.DictionaryTypes.Fixed
                                     select d).ToList();
            // A "<None>" entry with `Guid.Empty` is always first, so clearing the choice stores
            // `Guid.Empty` as the id.
            list.Insert(0, new Dictionary
            {
                Id = Guid.Empty,
                Name = "<None>"
            });
            // If the stored id is set but matches no offered dictionary, whether deleted or not of
            // the Fixed type, a placeholder with that id is appended. This lets the picker still
            // display the saved selection instead of losing it.
            if (_settings.ExcludedFoldersDictionaryId != Guid.Empty && !list.Any((Dictionary d) => d.Id == _settings.ExcludedFoldersDictionaryId))
            {
                list.Add(new Dictionary
                {
                    Id = _settings.ExcludedFoldersDictionaryId,
                    Name = "<Missing or invalid dictionary>"
                });
            }
            return list;
        }
    }

    public Guid ExcludedFoldersDictionaryId
    {
        get => _settings.ExcludedFoldersDictionaryId;
        set
        {
            _settings.ExcludedFoldersDictionaryId = value;
            OnPropertyChanged("ExcludedFoldersDictionaryId");
        }
    }

    public string RootFolder
    {
        get => _settings.RootFolder;
        set
        {
            _settings.RootFolder = value;
            OnPropertyChanged("RootFolder");
        }
    }

    public bool IsImportRecursive
    {
        get => _settings.IsImportRecursive;
        set
        {
            _settings.IsImportRecursive = value;
            OnPropertyChanged("IsImportRecursive");
        }
    }

    public bool RetryErrorFolders
    {
        get => _settings.RetryErrorFolders;
        set
        {
            _settings.RetryErrorFolders = value;
            OnPropertyChanged("RetryErrorFolders");
        }
    }

    public bool RescanProcessedFolders
    {
        get => _settings.RescanProcessedFolders;
        set
        {
            _settings.RescanProcessedFolders = value;
            OnPropertyChanged("RescanProcessedFolders");
        }
    }

    public DelegateCommand BrowseRootFolderCommand
    {
        get
        {
            // Built lazily once; always executable.
            _browseRootFolderCommand ??= new DelegateCommand(delegate
            {
                BrowseRootFolder();
            }, (object p) => true);
            return _browseRootFolderCommand;
        }
    }

    public InventoryFastViewModel(TreeViewItemViewModel parent, InventoryFastSettings settings)
        : base(parent, false)
    {
        // A null settings argument is replaced by a new default object. Edits then go to that
        // private instance, which the caller does not hold.
        _settings = settings ?? new InventoryFastSettings();
    }

    private void BrowseRootFolder()
    {
        BrowseHandler browseHandler = new BrowseHandler();
        // The dialog starts at the current root only when that folder exists; a cancelled dialog
        // leaves `RootFolder` unchanged.
        if (!string.IsNullOrWhiteSpace(RootFolder) && Directory.Exists(RootFolder))
        {
            browseHandler.InitialDirectory = RootFolder;
        }
        if (browseHandler.FolderBrowserDialog())
        {
            RootFolder = browseHandler.SelectedLocation;
        }
    }
}
