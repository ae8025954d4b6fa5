/*
 * View model that binds an export settings profile to the designer UI. Every property reads and
 * writes straight through to the `ExtInfoExportSettings` profile held by the base class, mostly
 * its `ArchiveXlsSettings` part, and raises a change notification afterwards. Two lazily built
 * commands open folder and file pickers. The pickers write their result back through the same
 * properties, so the UI is refreshed in the same way as when the user types a value.
 */
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using System.IO;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

/// <summary>
/// Edits whatever profile instance `SelectedProfile` holds in place, so changes show up immediately
/// on that profile object.
/// </summary>
public class ExtInfoExportViewModel : SettingsProfileViewModel
{
    private DelegateCommand _browseImportedFolderCommand;

    private DelegateCommand _browseLogoCommand;

    public ExtInfoExportViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
        : base(selectedProfile, parent)
    {
    }

    public ExtInfoExportSettings Settings
    {
        // Hard cast: a profile of any other type makes this getter, and every property built on
        // it, throw `InvalidCastException`.
        get => (ExtInfoExportSettings)SelectedProfile;
        set
        {
            SelectedProfile = value;
            OnPropertyChanged("");
        }
    }

    public bool AddToDocCollection
    {
        get => Settings.ArchiveXlsSettings.AddToDocCollection;
        set
        {
            // `IsArchivingEnabled` is derived from this flag and has no setter of its own, so it
            // must be notified here or bound controls keep their old enabled state.
            Settings.ArchiveXlsSettings.AddToDocCollection = value;
            OnPropertyChanged("AddToDocCollection");
            OnPropertyChanged("IsArchivingEnabled");
        }
    }

    /// <summary>
    /// The two are opposites: turning on `AddToDocCollection` switches archiving off, and turning
    /// it off switches archiving on.
    /// </summary>
    public bool IsArchivingEnabled => !Settings.ArchiveXlsSettings.AddToDocCollection;

    public bool ParseValuesAsTextExported
    {
        get => Settings.ArchiveXlsSettings.ParseValuesAsText;
        set
        {
            Settings.ArchiveXlsSettings.ParseValuesAsText = value;
            OnPropertyChanged("ParseValuesAsTextExported");
        }
    }

    public string ArchiveFolder
    {
        get => Settings.ArchiveXlsSettings.ArchiveFolder;
        set
        {
            Settings.ArchiveXlsSettings.ArchiveFolder = value;
            OnPropertyChanged("ArchiveFolder");
        }
    }

    public string FileName
    {
        get => Settings.ArchiveXlsSettings.FileName;
        set
        {
            Settings.ArchiveXlsSettings.FileName = value;
            OnPropertyChanged("FileName");
        }
    }

    public string LogoFilename
    {
        get => Settings.ArchiveXlsSettings.LogoFilename;
        set
        {
            Settings.ArchiveXlsSettings.LogoFilename = value;
            OnPropertyChanged("LogoFilename");
        }
    }

    public bool Overwrite
    {
        get => Settings.Overwrite;
        set
        {
            Settings.Overwrite = value;
            OnPropertyChanged("Overwrite");
        }
    }

    public DelegateCommand BrowseImportedFolderCommand
    {
        get
        {
            // The command is built on first access and then reused. Its can-execute predicate
            // always returns true, so the button is never disabled. It fills `ArchiveFolder` by
            // way of `BrowseExportedFolder`.
            _browseImportedFolderCommand ??= new DelegateCommand(delegate
            {
                BrowseExportedFolder();
            }, (object p) => true);
            return _browseImportedFolderCommand;
        }
    }

    public DelegateCommand BrowseLogoCommand
    {
        get
        {
            // Built once on first access and always executable, like the folder command. It fills
            // `LogoFilename`.
            _browseLogoCommand ??= new DelegateCommand(delegate
            {
                BrowseLogoFile();
            }, (object p) => true);
            return _browseLogoCommand;
        }
    }

    private void BrowseExportedFolder()
    {
        BrowseHandler browseHandler = new BrowseHandler();
        // The dialog starts in the current folder only if that path is non-blank and still exists;
        // otherwise the `BrowseHandler` default is kept.
        if (!string.IsNullOrWhiteSpace(ArchiveFolder) && Directory.Exists(ArchiveFolder))
        {
            browseHandler.InitialDirectory = ArchiveFolder;
        }
        // A cancelled dialog leaves `ArchiveFolder` untouched. A confirmed one goes through the
        // property setter, so the change notification fires.
        if (browseHandler.FolderBrowserDialog())
        {
            ArchiveFolder = browseHandler.SelectedLocation;
        }
    }

    private void BrowseLogoFile()
    {
        BrowseHandler browseHandler = new BrowseHandler();
        // Only the directory part of the stored path is used as the start location, and unlike the
        // folder browser it is not checked for existence first. For example, a stored value of
        // C:\img\logo.png starts the dialog in C:\img.
        if (!string.IsNullOrWhiteSpace(LogoFilename))
        {
            browseHandler.InitialDirectory = Path.GetDirectoryName(LogoFilename);
        }
        if (browseHandler.OpenFileDialog())
        {
            LogoFilename = browseHandler.SelectedLocation;
        }
    }

    public override void ComposeContextMenu()
    {
        // Passes false for all four flags of the base menu builder.
        ComposeContextMenuFields(false, false, false, false);
    }
}
