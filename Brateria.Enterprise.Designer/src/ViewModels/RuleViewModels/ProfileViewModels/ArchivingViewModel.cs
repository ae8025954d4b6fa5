/*
 * Binds one profile's archive settings to the designer's editing view. Each wrapper property reads
 * and writes a field on one of five per-category sub-settings objects of the cast ArchiveSettings
 * (original, exported, import object, message reply, error documents). Overwrite is the exception:
 * it sits on the settings object itself. Every setter raises a change notification under its own
 * name. The Visibility properties choose which category sections appear, based on the isError flag
 * and the loaded plugin. Five lazily built commands open a folder picker that starts at the
 * category's current folder and, when confirmed, writes the chosen path back through the matching
 * ArchiveFolder property.
 */
using System;
using System.IO;
using System.Windows;
using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

/// <summary>
/// isError is optional and defaults to false. Passing true hides the exported and error sections
/// through the two Visibility properties that read _isError. The profile and parent go to the
/// SettingsProfileViewModel base, whose SelectedProfile every property here reads.
/// </summary>
public class ArchivingViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent, bool isError = false) : SettingsProfileViewModel(selectedProfile, parent)
{
	/// <summary>
	/// Copied once from the constructor parameter and read-only, so whether the exported and error
	/// sections are shown cannot change for the life of this view model.
	/// </summary>
	private readonly bool _isError = isError;

	/// <summary>
	/// The cast throws InvalidCastException when SelectedProfile holds another settings type, so
	/// this view model fits archive profiles only. Every wrapper below goes through this getter on
	/// each access, so nothing is cached here.
	/// </summary>
	public ArchiveSettings Settings
	{
		get => (ArchiveSettings)SelectedProfile;
		// Replacing the whole settings object passes an empty property name, which WPF bindings
		// read as "all properties changed". Every wrapper therefore re-reads from the new profile
		// without each name being raised separately.
		set
		{
			SelectedProfile = value;
			OnPropertyChanged(string.Empty);
		}
	}

	/// <summary>
	/// Each Save wrapper toggles whether its category is archived. The getter and setter reach the
	/// sub-settings object on every access, so an edit lands directly in the profile object being
	/// edited and no separate apply step happens here.
	/// </summary>
	public bool SaveOriginal
	{
		get { return Settings.ArchiveOriginalSettings.Save; }
		set
		{
			Settings.ArchiveOriginalSettings.Save = value;
			OnPropertyChanged("SaveOriginal");
		}
	}

	public bool SaveExported
	{
		get { return Settings.ArchiveExportedSettings.Save; }
		set
		{
			Settings.ArchiveExportedSettings.Save = value;
			OnPropertyChanged("SaveExported");
		}
	}

	public bool SaveImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.Save; }
		set
		{
			Settings.ArchiveImportObjectSettings.Save = value;
			OnPropertyChanged("SaveImportObject");
		}
	}

	public bool SaveMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.Save; }
		set
		{
			Settings.ArchiveMessageReplySettings.Save = value;
			OnPropertyChanged("SaveMessageReply");
		}
	}

	public bool SaveError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.Save; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.Save = value;
			OnPropertyChanged("SaveError");
		}
	}

	/// <summary>
	/// The ParseValuesAsText, CreateTrigger, IsTriggerNoExt, IsRequireFolderExists,
	/// TriggerExtension, ArchiveFolder and FileNamePrefix groups repeat the same pattern for each
	/// of the five categories. Each notification name must match its property name exactly, because
	/// bindings compare it as a plain string and a mismatch would leave the view showing the old
	/// value.
	/// </summary>
	public bool ParseValuesAsTextOriginal
	{
		get { return Settings.ArchiveOriginalSettings.ParseValuesAsText; }
		set
		{
			Settings.ArchiveOriginalSettings.ParseValuesAsText = value;
			OnPropertyChanged("ParseValuesAsTextOriginal");
		}
	}

	public bool ParseValuesAsTextImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.ParseValuesAsText; }
		set
		{
			Settings.ArchiveImportObjectSettings.ParseValuesAsText = value;
			OnPropertyChanged("ParseValuesAsTextImportObject");
		}
	}

	public bool ParseValuesAsTextMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.ParseValuesAsText; }
		set
		{
			Settings.ArchiveMessageReplySettings.ParseValuesAsText = value;
			OnPropertyChanged("ParseValuesAsTextMessageReply");
		}
	}

	public bool ParseValuesAsTextExported
	{
		get { return Settings.ArchiveExportedSettings.ParseValuesAsText; }
		set
		{
			Settings.ArchiveExportedSettings.ParseValuesAsText = value;
			OnPropertyChanged("ParseValuesAsTextExported");
		}
	}

	public bool ParseValuesAsTextError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.ParseValuesAsText; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.ParseValuesAsText = value;
			OnPropertyChanged("ParseValuesAsTextError");
		}
	}

	public bool CreateTriggerOriginal
	{
		get { return Settings.ArchiveOriginalSettings.CreateTrigger; }
		set
		{
			Settings.ArchiveOriginalSettings.CreateTrigger = value;
			OnPropertyChanged("CreateTriggerOriginal");
		}
	}

	public bool CreateTriggerImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.CreateTrigger; }
		set
		{
			Settings.ArchiveImportObjectSettings.CreateTrigger = value;
			OnPropertyChanged("CreateTriggerImportObject");
		}
	}

	public bool CreateTriggerMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.CreateTrigger; }
		set
		{
			Settings.ArchiveMessageReplySettings.CreateTrigger = value;
			OnPropertyChanged("CreateTriggerMessageReply");
		}
	}

	public bool CreateTriggerExported
	{
		get { return Settings.ArchiveExportedSettings.CreateTrigger; }
		set
		{
			Settings.ArchiveExportedSettings.CreateTrigger = value;
			OnPropertyChanged("CreateTriggerExported");
		}
	}

	public bool CreateTriggerError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.CreateTrigger; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.CreateTrigger = value;
			OnPropertyChanged("CreateTriggerError");
		}
	}

	public bool IsTriggerNoExtExported
	{
		get { return Settings.ArchiveExportedSettings.IsTriggerNoExt; }
		set
		{
			Settings.ArchiveExportedSettings.IsTriggerNoExt = value;
			OnPropertyChanged("IsTriggerNoExtExported");
		}
	}

	public bool IsTriggerNoExtImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.IsTriggerNoExt; }
		set
		{
			Settings.ArchiveImportObjectSettings.IsTriggerNoExt = value;
			OnPropertyChanged("IsTriggerNoExtImportObject");
		}
	}

	public bool IsTriggerNoExtMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.IsTriggerNoExt; }
		set
		{
			Settings.ArchiveMessageReplySettings.IsTriggerNoExt = value;
			OnPropertyChanged("IsTriggerNoExtMessageReply");
		}
	}

	public bool IsTriggerNoExtOriginal
	{
		get { return Settings.ArchiveOriginalSettings.IsTriggerNoExt; }
		set
		{
			Settings.ArchiveOriginalSettings.IsTriggerNoExt = value;
			OnPropertyChanged("IsTriggerNoExtOriginal");
		}
	}

	public bool IsTriggerNoExtError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.IsTriggerNoExt; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.IsTriggerNoExt = value;
			OnPropertyChanged("IsTriggerNoExtError");
		}
	}

	public bool IsRequireFolderExistsExported
	{
		get { return Settings.ArchiveExportedSettings.IsRequireFolderExists; }
		set
		{
			Settings.ArchiveExportedSettings.IsRequireFolderExists = value;
			OnPropertyChanged("IsRequireFolderExistsExported");
		}
	}

	public bool IsRequireFolderExistsImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.IsRequireFolderExists; }
		set
		{
			Settings.ArchiveImportObjectSettings.IsRequireFolderExists = value;
			OnPropertyChanged("IsRequireFolderExistsImportObject");
		}
	}

	public bool IsRequireFolderExistsMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.IsRequireFolderExists; }
		set
		{
			Settings.ArchiveMessageReplySettings.IsRequireFolderExists = value;
			OnPropertyChanged("IsRequireFolderExistsMessageReply");
		}
	}

	public bool IsRequireFolderExistsOriginal
	{
		get { return Settings.ArchiveOriginalSettings.IsRequireFolderExists; }
		set
		{
			Settings.ArchiveOriginalSettings.IsRequireFolderExists = value;
			OnPropertyChanged("IsRequireFolderExistsOriginal");
		}
	}

	public bool IsRequireFolderExistsError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.IsRequireFolderExists; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.IsRequireFolderExists = value;
			OnPropertyChanged("IsRequireFolderExistsError");
		}
	}

	/// <summary>
	/// Trigger extensions are stored exactly as typed: no trimming, no check for a leading dot and
	/// no rejection of empty text at this level.
	/// </summary>
	public string TriggerExtensionOriginal
	{
		get { return Settings.ArchiveOriginalSettings.TriggerExtension; }
		set
		{
			Settings.ArchiveOriginalSettings.TriggerExtension = value;
			OnPropertyChanged("TriggerExtensionOriginal");
		}
	}

	public string TriggerExtensionImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.TriggerExtension; }
		set
		{
			Settings.ArchiveImportObjectSettings.TriggerExtension = value;
			OnPropertyChanged("TriggerExtensionImportObject");
		}
	}

	public string TriggerExtensionMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.TriggerExtension; }
		set
		{
			Settings.ArchiveMessageReplySettings.TriggerExtension = value;
			OnPropertyChanged("TriggerExtensionMessageReply");
		}
	}

	public string TriggerExtensionExported
	{
		get { return Settings.ArchiveExportedSettings.TriggerExtension; }
		set
		{
			Settings.ArchiveExportedSettings.TriggerExtension = value;
			OnPropertyChanged("TriggerExtensionExported");
		}
	}

	public string TriggerExtensionError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.TriggerExtension; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.TriggerExtension = value;
			OnPropertyChanged("TriggerExtensionError");
		}
	}

	/// <summary>
	/// The Browse methods below also write these folder values. They assign through these setters,
	/// so the profile is updated and the notification raised the same way as for typed input.
	/// </summary>
	public string ArchiveFolderOriginal
	{
		get { return Settings.ArchiveOriginalSettings.ArchiveFolder; }
		set
		{
			Settings.ArchiveOriginalSettings.ArchiveFolder = value;
			OnPropertyChanged("ArchiveFolderOriginal");
		}
	}

	public string ArchiveFolderExported
	{
		get { return Settings.ArchiveExportedSettings.ArchiveFolder; }
		set
		{
			Settings.ArchiveExportedSettings.ArchiveFolder = value;
			OnPropertyChanged("ArchiveFolderExported");
		}
	}

	public string ArchiveFolderImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.ArchiveFolder; }
		set
		{
			Settings.ArchiveImportObjectSettings.ArchiveFolder = value;
			OnPropertyChanged("ArchiveFolderImportObject");
		}
	}

	public string ArchiveFolderMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.ArchiveFolder; }
		set
		{
			Settings.ArchiveMessageReplySettings.ArchiveFolder = value;
			OnPropertyChanged("ArchiveFolderMessageReply");
		}
	}

	public string ArchiveFolderError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.ArchiveFolder; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.ArchiveFolder = value;
			OnPropertyChanged("ArchiveFolderError");
		}
	}

	/// <summary>
	/// Held on ArchiveSettings itself rather than on a category object, so there is one Overwrite
	/// value for the profile, not one per section.
	/// </summary>
	public bool Overwrite
	{
		get { return Settings.Overwrite; }
		set
		{
			Settings.Overwrite = value;
			OnPropertyChanged("Overwrite");
		}
	}

	/// <summary>
	/// FileNamePrefix completes the per-category set: each of the five sections edits the same
	/// eight fields (Save, ParseValuesAsText, CreateTrigger, IsTriggerNoExt, IsRequireFolderExists,
	/// TriggerExtension, ArchiveFolder, FileNamePrefix) on its own sub-settings object.
	/// </summary>
	public string FileNamePrefixOriginal
	{
		get { return Settings.ArchiveOriginalSettings.FileNamePrefix; }
		set
		{
			Settings.ArchiveOriginalSettings.FileNamePrefix = value;
			OnPropertyChanged("FileNamePrefixOriginal");
		}
	}

	public string FileNamePrefixExported
	{
		get { return Settings.ArchiveExportedSettings.FileNamePrefix; }
		set
		{
			Settings.ArchiveExportedSettings.FileNamePrefix = value;
			OnPropertyChanged("FileNamePrefixExported");
		}
	}

	public string FileNamePrefixImportObject
	{
		get { return Settings.ArchiveImportObjectSettings.FileNamePrefix; }
		set
		{
			Settings.ArchiveImportObjectSettings.FileNamePrefix = value;
			OnPropertyChanged("FileNamePrefixImportObject");
		}
	}

	public string FileNamePrefixMessageReply
	{
		get { return Settings.ArchiveMessageReplySettings.FileNamePrefix; }
		set
		{
			Settings.ArchiveMessageReplySettings.FileNamePrefix = value;
			OnPropertyChanged("FileNamePrefixMessageReply");
		}
	}

	public string FileNamePrefixError
	{
		get { return Settings.ArchiveErrorDocumentsSettings.FileNamePrefix; }
		set
		{
			Settings.ArchiveErrorDocumentsSettings.FileNamePrefix = value;
			OnPropertyChanged("FileNamePrefixError");
		}
	}

	/// <summary>
	/// Always visible; unlike the other sections it depends on neither _isError nor the loaded
	/// plugin.
	/// </summary>
	public Visibility ShowArchiveOriginalFiles => Visibility.Visible;

	/// <summary>
	/// Collapsed when the view model was built with isError true. For example, new
	/// ArchivingViewModel(profile, parent, true) hides this section and ShowArchiveError, leaving
	/// the original section and, under mail import, the message reply section.
	/// </summary>
	public Visibility ShowArchiveExportedFiles => !_isError ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>
	/// Read from Global.LoadedPlugin on every access rather than captured at construction.
	/// MailImport shows the section, FileImport collapses it, and any other value throws
	/// NotImplementedException naming the plugin. A new Applications value therefore needs its own
	/// arm here before a view binds to this property.
	/// </summary>
	public Visibility ShowArchiveMessageReplyFile => Global.LoadedPlugin switch
	{
		Applications.MailImport => Visibility.Visible,
		Applications.FileImport => Visibility.Collapsed,
		_ => throw new NotImplementedException("Unknown plugin: " + Global.LoadedPlugin.ToString())
	};

	/// <summary>
	/// Follows the same rule as ShowArchiveExportedFiles, so the exported and error sections are
	/// always shown or hidden together.
	/// </summary>
	public Visibility ShowArchiveError => !_isError ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Each command field starts null and is built on the first read of its property through ??=,
    /// so bindings receive the same instance afterwards. The command parameter is ignored and
    /// can-execute always returns true.
    /// </summary>
    private DelegateCommand _browseOriginalFolderCommand;
    public DelegateCommand BrowseOriginalFolderCommand
	{
		get
		{
			_browseOriginalFolderCommand ??= new DelegateCommand((object p) =>
                {
                    BrowseOriginalFolder();
                }, (object p) =>
                {
                    return true;
                });
			return _browseOriginalFolderCommand;
		}
	}

    private DelegateCommand _browseImportObjectFolderCommand;
    public DelegateCommand BrowseImportObjectFolderCommand
	{
		get
		{
			_browseImportObjectFolderCommand ??= new DelegateCommand((object p) =>
                {
                    BrowseImportObjectFolder();
                }, (object p) =>
                {
                    return true;
                });
			return _browseImportObjectFolderCommand;
		}
	}

    private DelegateCommand _browseMessagesReplyFolderCommand;
    public DelegateCommand BrowseMessagesReplyFolderCommand
	{
		get
		{
			_browseMessagesReplyFolderCommand ??= new DelegateCommand((object p) =>
                {
                    BrowseMessagesReplyFolder();
                }, (object p) =>
                {
                    return true;
                });
			return _browseMessagesReplyFolderCommand;
		}
	}

    /// <summary>
    /// This command runs BrowseExportedFolder, so it edits ArchiveFolderExported.
    /// </summary>
    private DelegateCommand _browseImportedFolderCommand;
    public DelegateCommand BrowseImportedFolderCommand
	{
		get
		{
			_browseImportedFolderCommand ??= new DelegateCommand((object p) =>
                {
                    BrowseExportedFolder();
                }, (object p) =>
                {
                    return true;
                });
			return _browseImportedFolderCommand;
		}
	}

    private DelegateCommand _browseErrorFolderCommand;
    public DelegateCommand BrowseErrorFolderCommand
	{
		get
		{
			_browseErrorFolderCommand ??= new DelegateCommand((object p) =>
                {
                    BrowseErrorFolder();
                }, (object p) =>
                {
                    return true;
                });
			return _browseErrorFolderCommand;
		}
	}

	/// <summary>
	/// A new BrowseHandler is made per call, so nothing from an earlier browse carries over. The
	/// result is written back only when FolderBrowserDialog returns true, so cancelling keeps the
	/// old folder. Assigning through ArchiveFolderOriginal updates the profile and raises its
	/// notification.
	/// </summary>
	private void BrowseOriginalFolder()
	{
		BrowseHandler browseHandler = new();
		// The dialog is seeded only when the current folder is non-blank and exists. An empty
		// path, or one naming a folder that has since been removed, leaves InitialDirectory at the
		// handler's default. Directory.Exists returns false rather than throwing for malformed or
		// inaccessible paths, so a bad stored path just falls back to that default.
		if (!string.IsNullOrWhiteSpace(ArchiveFolderOriginal) && Directory.Exists(ArchiveFolderOriginal))
		{
			browseHandler.InitialDirectory = ArchiveFolderOriginal;
		}
		if (browseHandler.FolderBrowserDialog())
		{
			ArchiveFolderOriginal = browseHandler.SelectedLocation;
		}
	}

	/// <summary>
	/// Same flow as BrowseOriginalFolder, applied to the import object folder: seed from an
	/// existing folder, then write back only on confirmation.
	/// </summary>
	private void BrowseImportObjectFolder()
	{
		BrowseHandler browseHandler = new();
		if (!string.IsNullOrWhiteSpace(ArchiveFolderImportObject) && Directory.Exists(ArchiveFolderImportObject))
		{
			browseHandler.InitialDirectory = ArchiveFolderImportObject;
		}
		if (browseHandler.FolderBrowserDialog())
		{
			ArchiveFolderImportObject = browseHandler.SelectedLocation;
		}
	}

	/// <summary>
	/// Same flow for the message reply folder. Its command stays reachable even when
	/// ShowArchiveMessageReplyFile collapses the section.
	/// </summary>
	private void BrowseMessagesReplyFolder()
	{
		BrowseHandler browseHandler = new();
		if (!string.IsNullOrWhiteSpace(ArchiveFolderMessageReply) && Directory.Exists(ArchiveFolderMessageReply))
		{
			browseHandler.InitialDirectory = ArchiveFolderMessageReply;
		}
		if (browseHandler.FolderBrowserDialog())
		{
			ArchiveFolderMessageReply = browseHandler.SelectedLocation;
		}
	}

	/// <summary>
	/// Same flow for the exported folder; it is reached through BrowseImportedFolderCommand.
	/// </summary>
	private void BrowseExportedFolder()
	{
		BrowseHandler browseHandler = new();
		if (!string.IsNullOrWhiteSpace(ArchiveFolderExported) && Directory.Exists(ArchiveFolderExported))
		{
			browseHandler.InitialDirectory = ArchiveFolderExported;
		}
		if (browseHandler.FolderBrowserDialog())
		{
			ArchiveFolderExported = browseHandler.SelectedLocation;
		}
	}

	/// <summary>
	/// Same flow for the error documents folder, written back through ArchiveFolderError.
	/// </summary>
	private void BrowseErrorFolder()
	{
		BrowseHandler browseHandler = new();
		if (!string.IsNullOrWhiteSpace(ArchiveFolderError) && Directory.Exists(ArchiveFolderError))
		{
			browseHandler.InitialDirectory = ArchiveFolderError;
		}
		if (browseHandler.FolderBrowserDialog())
		{
			ArchiveFolderError = browseHandler.SelectedLocation;
		}
	}

	/// <summary>
	/// Passes false for all four flags of the base ComposeContextMenuFields; CompletionViewModel
	/// differs only by passing true as the last flag.
	/// </summary>
	public override void ComposeContextMenu()
	{
		ComposeContextMenuFields(false, false, false, false);
	}
}
