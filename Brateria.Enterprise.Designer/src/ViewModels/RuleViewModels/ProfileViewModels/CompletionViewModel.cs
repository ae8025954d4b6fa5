/*
 * Edits a profile's completion settings: the finalize logic for mail and for files, the
 * set-as-read flag, and a target mail folder that is either typed freely or picked from a list.
 * The list is built once from the account found by walking up the tree of view models. The
 * target-path getter matches the stored value against that list. Setters for the finalize logic
 * and the custom flag also raise notifications for the dependent visibility and path properties,
 * which show at most one of the custom and fixed folder editors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels;

public class CompletionViewModel(
	SettingsProfile selectedProfile,
	TreeViewItemViewModel parent,
	bool isError = false) : SettingsProfileViewModel(selectedProfile, parent)
{
	private readonly bool _isError = isError;

	public CompletionSettings Settings
	{
		get => (CompletionSettings)SelectedProfile;
		set => SelectedProfile = value;
	}

	public string MailFolderTargetPath
	{
		get
		{
			if (IsMailFolderCustom)
			{
				return Settings.MailFolderTargetPath;
			}

			// Case-sensitive match. It returns null when the stored path is null or absent from
			// the list, for example when a stored folder differs from a list entry only in case.
			bool f(string p) => p.Equals(Settings.MailFolderTargetPath);
			return MailFoldersList.Any(f) ? MailFoldersList.First(f) : null;
		}
		set
		{
			Settings.MailFolderTargetPath = value;
			OnPropertyChanged("MailFolderTargetPath");
		}
	}

	public bool IsMailFolderCustom
	{
		get => Settings.IsMailFolderCustom;
		set
		{
			Settings.IsMailFolderCustom = value;
			OnPropertyChanged("IsMailFolderCustom");
			OnPropertyChanged("MailFolderTargetPath");
			OnPropertyChanged("MailFolderCustomVisibility");
			OnPropertyChanged("MailFolderFixedVisibility");
		}
	}

	/// <summary>
	/// Shown only under MoveToMailFolder; with any other mail logic both folder editors are
	/// collapsed.
	/// </summary>
	public Visibility MailFolderCustomVisibility =>
		IsMailFolderCustom && FinalizeLogicMail == FinalizeLogic.MoveToMailFolder ? Visibility.Visible : Visibility.Collapsed;

	public Visibility MailFolderFixedVisibility =>
		IsMailFolderCustom || FinalizeLogicMail != FinalizeLogic.MoveToMailFolder ? Visibility.Collapsed : Visibility.Visible;

	/// <summary>
	/// Filled on the first read, and nothing in this class clears it, so that first list is reused.
	/// </summary>
	private List<string> _mailFoldersList;
	public List<string> MailFoldersList
	{
		get
		{
			if (_mailFoldersList != null)
			{
				return _mailFoldersList;
			}

            // Climbs parents until it reaches an AccountPropertiesViewModel or the root. If the
            // root is not one, account stays null.
            TreeViewItemViewModel treeItem = Parent;
			while (treeItem is { Parent: not null } && treeItem is not Designer.ViewModels.MainViewModels.AccountPropertiesViewModels.AccountPropertiesViewModel)
			{
				treeItem = treeItem.Parent;
			}

			BaseAccountSettings account = null;
			if (treeItem is Designer.ViewModels.MainViewModels.AccountPropertiesViewModels.AccountPropertiesViewModel)
            {
				account = (treeItem as Designer.ViewModels.MainViewModels.AccountPropertiesViewModels.AccountPropertiesViewModel)?.AccountTypeVm?.Account;
			}
            _mailFoldersList = [];
			if (account != null)
			{
				foreach (string mailFolder in account.AllMailFolders)
				{
					_mailFoldersList.Add(mailFolder);
				}

				// Stored folders are appended only when no entry matches ignoring case, while
				// AllMailFolders entries are copied as they are.
				List<KeyValuePair<string, string>> storedFolders = account.GetStoredMailFolders(account, true);
				foreach (var kv in storedFolders)
				{
					if (!_mailFoldersList.Any(p => p.Equals(kv.Key, StringComparison.OrdinalIgnoreCase)))
					{
						_mailFoldersList.Add(kv.Key);
					}
				}
			}
			else if (Settings.MailFolderTargetPath != null && !_mailFoldersList.Contains(Settings.MailFolderTargetPath))
			{
				_mailFoldersList.Add(Settings.MailFolderTargetPath);
			}

			// DefaultFolder is placed first when absent; for example, ["Archive"] becomes
			// [DefaultFolder, "Archive"].
			if (!_mailFoldersList.Contains(MailFolder.DefaultFolder))
			{
				_mailFoldersList.Insert(0, MailFolder.DefaultFolder);
			}

			return _mailFoldersList;
		}
	}

	public bool SetAsRead
	{
		get => Settings.SetAsRead;
		set
		{
			Settings.SetAsRead = value;
			OnPropertyChanged(nameof(SetAsRead));
		}
	}

	public FinalizeLogic FinalizeLogicMail
	{
		get => Settings.FinalizeLogicMail;
		set
		{
			// Equal values return early, so no notifications fire.
			if (Settings.FinalizeLogicMail == value)
			{
				return;
			}
			Settings.FinalizeLogicMail = value;
			OnPropertyChanged("FinalizeLogicMail");
			OnPropertyChanged("MailFolderVisibility");
			OnPropertyChanged("MailFolderCustomVisibility");
			OnPropertyChanged("MailFolderFixedVisibility");
		}
	}

	public FinalizeLogic FinalizeLogicFile
	{
		get => Settings.FinalizeLogicFile;
		set
		{
			if (Settings.FinalizeLogicFile == value)
			{
				return;
			}
			Settings.FinalizeLogicFile = value;
			OnPropertyChanged("FinalizeLogicFile");
			OnPropertyChanged("MailFolderVisibility");
			OnPropertyChanged("MailFolderCustomVisibility");
			OnPropertyChanged("MailFolderFixedVisibility");
		}
	}

	public IEnumerable<KeyValuePair<string, string>> FinalizeLogicListMail
	{
		get
		{
			// Built fresh on each read. The mail list hands EnumHelper an empty enum list, while
			// the file list hands it three values.
			List<Enum> enums = [];
			return EnumHelper.GetAllValuesAndDescriptions<FinalizeLogic>(enums);
		}
	}

	public IEnumerable<KeyValuePair<string, string>> FinalizeLogicListFile
	{
		get
		{
			List<Enum> enums =
			[
				FinalizeLogic.MoveToMailFolder,
				FinalizeLogic.Copy,
				FinalizeLogic.DeleteAlways
			];
			return EnumHelper.GetAllValuesAndDescriptions<FinalizeLogic>(enums);
		}
	}

	/// <summary>
	/// Virtual, so a derived view model can replace this visibility rule.
	/// </summary>
	public virtual Visibility MailFolderVisibility =>
		FinalizeLogicMail != FinalizeLogic.MoveToMailFolder ? Visibility.Collapsed : Visibility.Visible;

	public override void ComposeContextMenu()
	{
		ComposeContextMenuFields(false, false, false, true);
	}
}
