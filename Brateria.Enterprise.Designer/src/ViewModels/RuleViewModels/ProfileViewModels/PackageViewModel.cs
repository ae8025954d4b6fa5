using System.IO;
using System.Windows;
using Brateria.Enterprise.Activities.Packaging.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

/// <seealso cref="Brateria.Enterprise.Common.UI.Gui.SettingsProfileViewModel" />
public class PackageViewModel : SettingsProfileViewModel
{
	/// <summary>
	/// The three browse commands are created on first access and cached in these fields.
	/// </summary>
	private DelegateCommand _browseOriginalFolderCommand;
    private DelegateCommand _browseImportObjectFolderCommand;
    private DelegateCommand _browseImportedFolderCommand;

	/// <summary>
	/// Initializes a new instance of the <see cref="PackageViewModel"/> class.
	/// </summary>
	/// <param name="selectedProfile">The selected profile.</param>
	/// <param name="parent">The parent.</param>
	public PackageViewModel(Common.Settings.SettingsProfile selectedProfile, TreeViewItemViewModel parent)
		: base(selectedProfile, parent)
	{
    }

    /// <summary>
    /// Gets the settings.
    /// </summary>
    /// <value>
    /// The settings.
    /// </value>
    public PackageSettings Settings => (PackageSettings)SelectedProfile;

    /// <summary>
	/// Gets or sets a value indicating whether the original will be saved.
	/// </summary>
	/// <value>
	///   <c>true</c> if the original will be saved; otherwise, <c>false</c>.
	/// </value>
	public bool SaveOriginal
	{
		// There are three package settings groups: original, exported and import object. Each has
		// its own Save, FolderPath and FileName, and the properties below map one-to-one onto
		// them.
		get { return Settings.PackageOriginalSettings.Save; }
		set
		{
		    Settings.PackageOriginalSettings.Save = value;
			OnPropertyChanged("SaveOriginal");
		}
	}

    /// <summary>
    /// Gets or sets a value indicating whether exported object will be saved.
    /// </summary>
    /// <value>
    ///   <c>true</c> if exported object will be saved; otherwise, <c>false</c>.
    /// </value>
    public bool SaveExported
    {
        get { return Settings.PackageExportedSettings.Save; }
        set
        {
            Settings.PackageExportedSettings.Save = value;
            OnPropertyChanged("SaveExported");
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this import object will be saved.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this import object will be saved; otherwise, <c>false</c>.
    /// </value>
    public bool SaveImportObject
    {
        get { return Settings.PackageImportObjectSettings.Save; }
        set
        {
            Settings.PackageImportObjectSettings.Save = value;
            OnPropertyChanged("SaveImportObject");
        }
    }

    /// <summary>
    /// Gets or sets the archive folder for the original.
    /// </summary>
    /// <value>
    /// The archive folder original.
    /// </value>
    public string ArchiveFolderOriginal
	{
		get { return Settings.PackageOriginalSettings.FolderPath; }
		set
		{
		    Settings.PackageOriginalSettings.FolderPath = value;
			OnPropertyChanged("ArchiveFolderOriginal");
		}
	}

    /// <summary>
    /// Gets or sets the archive folder for the exported.
    /// </summary>
    /// <value>
    /// The archive folder exported.
    /// </value>
    public string ArchiveFolderExported
    {
        get { return Settings.PackageExportedSettings.FolderPath; }
        set
        {
            Settings.PackageExportedSettings.FolderPath = value;
            OnPropertyChanged("ArchiveFolderExported");
        }
    }

    /// <summary>
    /// Gets or sets the archive folder for the import object.
    /// </summary>
    /// <value>
    /// The archive folder import object.
    /// </value>
    public string ArchiveFolderImportObject
    {
        get { return Settings.PackageImportObjectSettings.FolderPath; }
        set
        {
            Settings.PackageImportObjectSettings.FolderPath = value;
            OnPropertyChanged("ArchiveFolderImportObject");
        }
    }

    /// <summary>
    /// Gets or sets the file name prefix for the original.
    /// </summary>
    /// <value>
    /// The file name prefix original.
    /// </value>
    public string FileNamePrefixOriginal
	{
		get { return Settings.PackageOriginalSettings.FileName; }
		set
		{
		    Settings.PackageOriginalSettings.FileName = value;
			OnPropertyChanged("FileNamePrefixOriginal");
		}
	}

    /// <summary>
    /// Gets or sets the file name prefix for the exported.
    /// </summary>
    /// <value>
    /// The file name prefix exported.
    /// </value>
    public string FileNamePrefixExported
    {
        get { return Settings.PackageExportedSettings.FileName; }
        set
        {
            Settings.PackageExportedSettings.FileName = value;
            OnPropertyChanged("FileNamePrefixExported");
        }
    }

    /// <summary>
    /// Gets or sets the file name prefix for the import object.
    /// </summary>
    /// <value>
    /// The file name prefix import object.
    /// </value>
    public string FileNamePrefixImportObject
    {
        get { return Settings.PackageImportObjectSettings.FileName; }
        set
        {
            Settings.PackageImportObjectSettings.FileName = value;
            OnPropertyChanged("FileNamePrefixImportObject");
        }
    }


    /// <summary>
    /// Gets or sets a value indicating whether this instance is encryption.
    /// </summary>
    /// <value>
    /// <c>true</c> if this instance is encryption; otherwise, <c>false</c>.
    /// </value>
    public bool IsEncryption
    {
        get { return Settings.IsEncryption; }
        set
        {
            // Returning on an equal value stops the binding's write-back from raising both
            // notifications again.
            if (Settings.IsEncryption == value)
            {
                return;
            }

            Settings.IsEncryption = value;

            OnPropertyChanged("IsEncryption");
            // EncryptionVisibility is computed from IsEncryption and has no setter. It must be
            // raised here, or the encryption group would not show or hide when the flag changes.
            OnPropertyChanged("EncryptionVisibility");
        }
    }

    /// <summary>
    /// Sets the password.
    /// </summary>
    /// <value>
    /// The password.
    /// </value>
    public string Password
    {
        // This property is write-only. The value goes straight into the settings with no change
        // notification, so a stored password is never read back into the view.
        set { Settings.Password = value; }
    }

    /// <summary>
    /// Gets the visibility of encryption settings group based upon "IsEncryption" value.
    /// </summary>
    public Visibility EncryptionVisibility
    {
        get
        {
            // Collapsed rather than Hidden, so the group takes no layout space while encryption is
            // off.
            return IsEncryption 
                ? Visibility.Visible 
                : Visibility.Collapsed;
        }
    }


    /// <summary>
    /// Gets the browse original folder command.
    /// </summary>
    /// <value>
    /// The browse original folder command.
    /// </value>
    public DelegateCommand BrowseOriginalFolderCommand
	{
		get
		{
			return _browseOriginalFolderCommand ?? (
					   _browseOriginalFolderCommand = new DelegateCommand(p => BrowseOriginalFolder(), delegate { return true; }
					   )
				   );
		}
	}


    /// <summary>
    /// Gets the browse import object folder command.
    /// </summary>
    /// <value>
    /// The browse import object folder command.
    /// </value>
    public DelegateCommand BrowseImportObjectFolderCommand
    {
        get
        {
            return _browseImportObjectFolderCommand ?? (
                       _browseImportObjectFolderCommand = new DelegateCommand(p => BrowseImportObjectFolder(), delegate { return true; }
                       )
                   );
        }
    }

    /// <summary>
    /// Gets the browse imported folder command.
    /// </summary>
    /// <value>
    /// The browse imported folder command.
    /// </value>
    public DelegateCommand BrowseImportedFolderCommand
    {
        get
        {
            return _browseImportedFolderCommand ?? (
                       _browseImportedFolderCommand = new DelegateCommand(p => BrowseImportedFolder(), delegate { return true; }
                       )
                   );
        }
    }


    /// <summary>
    /// Composes the context menu.
    /// </summary>
    public override void ComposeContextMenu()
    {
        ComposeContextMenuFields(false, false, false, false);
    }

    /// <summary>
    /// Browses the imported folder.
    /// </summary>
    private void BrowseImportedFolder()
    {
        // This handler reads and writes ArchiveFolderExported, so BrowseImportedFolderCommand sets
        // the exported archive folder.
        var handler = new BrowseHandler();

        // The start folder is set only when the stored path is non-blank and exists on disk. For
        // an empty or stale path, the dialog opens at its default location.
        if (!string.IsNullOrWhiteSpace(ArchiveFolderExported))
        {
            if (Directory.Exists(ArchiveFolderExported))
            {
                handler.InitialDirectory = ArchiveFolderExported;
            }
        }

        // Cancelling leaves the stored folder unchanged. The assignment goes through the property
        // so that its change notification is raised.
        if (handler.FolderBrowserDialog())
        {
            ArchiveFolderExported = handler.SelectedLocation;
        }
    }

    /// <summary>
    /// Browses the import object folder.
    /// </summary>
    private void BrowseImportObjectFolder()
    {
        var handler = new BrowseHandler();

        // Same rule as for the exported folder: start only from an existing folder, and keep the
        // old value on cancel.
        if (!string.IsNullOrWhiteSpace(ArchiveFolderImportObject))
        {
            if (Directory.Exists(ArchiveFolderImportObject))
            {
                handler.InitialDirectory = ArchiveFolderImportObject;
            }
        }

        if (handler.FolderBrowserDialog())
        {
            ArchiveFolderImportObject = handler.SelectedLocation;
        }
    }

    /// <summary>
    /// Browses the original folder.
    /// </summary>
    private void BrowseOriginalFolder()
    {
        var handler = new BrowseHandler();

        // Same rule as for the exported folder: start only from an existing folder, and keep the
        // old value on cancel.
        if (!string.IsNullOrWhiteSpace(ArchiveFolderOriginal))
        {
            if (Directory.Exists(ArchiveFolderOriginal))
            {
                handler.InitialDirectory = ArchiveFolderOriginal;
            }
        }

        if (handler.FolderBrowserDialog())
        {
            ArchiveFolderOriginal = handler.SelectedLocation;
        }
    }
}
