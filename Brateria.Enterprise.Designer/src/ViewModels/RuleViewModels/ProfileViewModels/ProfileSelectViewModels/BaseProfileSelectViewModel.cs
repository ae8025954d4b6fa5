/*
 * A tree-node view model that lets a rule's activity pick one settings profile from a shared list,
 * then edit it, save it or save it under a new name. The selection lives in the activity
 * container's ActivitySettingsId. The SelectedProfile getter resolves that id against the list on
 * every read, and the setter writes the id back and rebuilds ProfileViewModel. The editor view
 * model is built by reflection from viewModelType, with the profile, this node and an optional
 * bool flag as arguments. Editing happens inline when IsProfileDefaultVisible is true, and in a
 * modal SettingsDialog otherwise. Save, save-as and cancel return the node to selecting mode and
 * re-enable the edit controls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Telerik.Windows.Controls;
using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Activities.Scripting.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.Workflow;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DocReviewSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ExtractionSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ValidationSettingsViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ZoneSelectionSettingsViewModels;
using Brateria.Enterprise.Scripting;
using System.Windows;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels
{
    public class BaseProfileSelectViewModel : TreeViewItemViewModel, IProfileSelectViewModel
    {
        /// <summary>
        /// Shared profile list for this activity kind. It is compared by reference with
        /// ProfilesCollection.ScriptErrorSettingsProfiles to flag script profiles as error
        /// profiles, and GetProfileFromParent reads its first entry.
        /// </summary>
        protected List<SettingsProfile> settingsProfiles;
        /// <summary>
        /// Cache that the SelectedProfile getter overwrites on every read. The save paths set it to
        /// null before assigning, so the setter's inequality check passes and the editor is
        /// rebuilt.
        /// </summary>
        protected SettingsProfile selectedProfile;
        private SettingsProfileViewModel _profileViewModel;
        protected internal object parentObject;
        /// <summary>
        /// Type passed to Activator.CreateInstance. It needs a constructor that takes the profile,
        /// this node and, for some profile kinds, one extra bool.
        /// </summary>
        protected Type viewModelType;
        private bool _isProfileEditEnabled = true;
        /// <summary>
        /// True while selecting and false while editing inline. IsProfileEditing and the
        /// Save/Cancel visibility are derived from it.
        /// </summary>
        private bool _isProfileSelecting;
        private bool _isProfileDefaultVisible;
        /// <summary>
        /// Candidate name that IsSaveAsNameValid checks against the existing profile names.
        /// </summary>
        private string _saveAsText;
        private int _selectedProfileIndex;

        private DelegateCommand _editProfileCommand;
        private DelegateCommand _saveProfileCommand;
        private DelegateCommand _saveAsProfileCommand;
        private DelegateCommand _cancelProfileCommand;

        public BaseProfileSelectViewModel(string name, IActivityContainer activityContainer, List<SettingsProfile> settingsProfiles, Type viewModelType,
            object parentObject, TreeViewItemViewModel parent) : base(parent, false, name)
        {
            // The node starts in selecting mode even when no editor is loaded here.
            _isProfileSelecting = true;
            // The container is kept only if it is a Core.Settings.ActivityContainer. Otherwise
            // ActivityContainer is null, which the Name setter checks for.
            ActivityContainer = activityContainer as Core.Settings.ActivityContainer;
            this.settingsProfiles = settingsProfiles;
            IsEditable = true;
            this.viewModelType = viewModelType;
            this.parentObject = parentObject;
            IsProfileDefaultVisible = true;
            // Workflow nodes get no editor at construction, so ProfileViewModel stays null until a
            // profile is selected or edited.
            if (viewModelType != typeof(WorkflowViewModel)) LoadProfileSelectedViewModel();
        }

        /// <summary>
        /// Profile name. Not rule name
        /// </summary>
        public string ProfileName => SelectedProfile.Name;

        /// <summary>
        /// Rule name. Not profile name
        /// </summary>
        public override string Name
        {
            // The displayed name is the activity container's, not the profile's.
            get => ActivityContainer.Name;
            set
            {
                // Nothing happens if the new name differs only in case. For example, renaming
                // "Export" to "EXPORT" raises no notification.
                if (ActivityContainer is not null && !ActivityContainer.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    // Names must be unique, ignoring case, among all activities of the parent
                    // workflow. On a clash an error is sent and the name stays unchanged.
                    if (!((Parent as WorkflowViewModel).Workflow.Activities).Any(p => p.Name.Equals(value, StringComparison.OrdinalIgnoreCase)))
                    {
                        ActivityContainer.Name = value;
                        OnPropertyChanged();
                    }
                    else MessageHandler.SendError("An activity with this name already exists in this workflow");
                }
            }
        }


        /// <summary>
        /// True if the tree should be active
        /// </summary>
        public bool IsActiveInTree
        {
            get
            {
                // Default profiles make the node inactive. A non-default email notification
                // profile is inactive only when Enabled is false, and every other non-default
                // profile is active.
                if (!selectedProfile.IsDefault)
                {
                    //rule is enabled
                    if (selectedProfile is EmailNotificationSettings && !((EmailNotificationSettings)selectedProfile).Enabled)
                        return false;

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Opacity of the tree icon
        /// </summary>
        public float TreeIconOpacity
        {
            get
            {
                // Inactive nodes are dimmed to 0.4 opacity.
                if (IsActiveInTree) return 1;
                return 0.4f;
            }
        }

        public IActivityContainer ActivityContainer { get; set; }

        /// <summary>
        /// True when the profile is being edited
        /// </summary>
        public bool IsProfileEditing => !_isProfileSelecting;

        /// <summary>
        /// True when in profile selection
        /// </summary>
        public bool IsProfileSelecting
        {
            get => _isProfileSelecting;
            set
            {
                // Guard against redundant notifications. The three dependent properties are
                // computed from this field, so they must be re-raised whenever it changes.
                if (_isProfileSelecting == value) return;
                _isProfileSelecting = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsProfileSaveVisible));
                OnPropertyChanged(nameof(IsProfileEditing));
                OnPropertyChanged(nameof(IsProfileDetailVisible));
            }
        }

        /// <summary>
        /// Visibility of the Save and cancel buttons
        /// </summary>
        public Visibility IsProfileSaveVisible
        {
            // Hidden rather than Collapsed, so the buttons keep their layout space while
            // selecting.
            get
            {
                //show buttons when in edit mode
                if (_isProfileSelecting)
                    return Visibility.Hidden;
                
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// True if edit button and combo box are active
        /// </summary>
        public bool IsProfileEditEnabled
        {
            get => _isProfileEditEnabled;
            set
            {
                // Raises a notification even when the value is unchanged.
                _isProfileEditEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True if profile options editor is available and default controls should appear
        /// </summary>
        public bool IsProfileDefaultVisible
        {
            get => _isProfileDefaultVisible;
            set
            {
                _isProfileDefaultVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Visibility of the profile panel
        /// </summary>
        public Visibility IsProfileDetailVisible
        {
            get
            {
                // The panel shows when the editor is inline, or while editing. Dialog-edited
                // profiles therefore show it only during an edit.
                if (IsProfileDefaultVisible || IsProfileEditing)
                    return Visibility.Visible;

                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// Returns a new list on each read, so callers cannot change the backing list through it
        /// and bindings get a fresh instance when this property is raised.
        /// </summary>
        public List<SettingsProfile> SettingsProfiles => settingsProfiles.ToList();

        public Visibility ProfileFillVisibility
        {
            get
            {
                // Workflow profiles fill the panel and every other profile scrolls, so this and
                // ProfileScrollVisibility are always opposites.
                if (SelectedProfile is Core.Settings.Workflow) return Visibility.Visible;
                return Visibility.Hidden;
            }
        }

        public Visibility ProfileScrollVisibility
        {
            get
            {
                if (SelectedProfile is Core.Settings.Workflow) return Visibility.Hidden;
                return Visibility.Visible;
            }
        }

        public int SelectedProfileIndex
        {
            get => _selectedProfileIndex;
            set
            {
                _selectedProfileIndex = value;

            }
        }

        /// <summary>
        /// The profile the activity is using
        /// </summary>
        public SettingsProfile SelectedProfile
        {
            get
            {
                // Re-resolved on every read from the container id. Reading it can write to the
                // container, because GetProfileFromParent fills an empty id with the first
                // profile's id.
                selectedProfile = ProfilesCollection.LoadSettings(GetProfileFromParent(), settingsProfiles);
                //set the activity container setting id,
                //this will make sure the starting setting has the right id
                //if the left it empty the id will be generated in the rule
                return selectedProfile;
            }
            set
            {
                // Null is ignored, and so is the reference already cached. A freshly loaded object
                // counts as a change only after the cache has been cleared.
                if (value != null && selectedProfile != value)
                {
                    selectedProfile = value;
                    // The id is written before notifying, so getter reads during the notifications
                    // and in LoadProfileSelectedViewModel resolve the new profile.
                    ActivityContainer.ActivitySettingsId = value.Id;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsActiveInTree));
                    OnPropertyChanged(nameof(TreeIconOpacity));
                    LoadProfileSelectedViewModel();
                    // Save availability depends on whether the new profile is a default one.
                    SaveProfileCommand.InvalidateCanExecute();
                }
            }
        }

        /// <summary>
        /// View model of the settings profile with the current profile or an empty profile
        /// </summary>
        public SettingsProfileViewModel ProfileViewModel
        {
            get => _profileViewModel;
            set
            {
                _profileViewModel = value;
                OnPropertyChanged();
                // SelectedProfile is raised as well, so bindings re-read it through the container
                // id.
                OnPropertyChanged(nameof(SelectedProfile));
            }
        }

        public string SaveAsText
        {
            get => _saveAsText;
            set
            {
                _saveAsText = value;
                // Save-as availability is re-evaluated whenever the text changes.
                SaveAsProfileCommand.InvalidateCanExecute();
                OnPropertyChanged();
            }
        }

        public DelegateCommand EditProfileCommand
        {
            get
            {
                if (null == _editProfileCommand)
                    _editProfileCommand = new DelegateCommand(p => { EditProfile(false); },
                        p => { return true; });
                return _editProfileCommand;
            }
        }

        public DelegateCommand SaveProfileCommand
        {
            get
            {
                if (null == _saveProfileCommand)
                    _saveProfileCommand = new DelegateCommand(p => { SaveProfile(); },
                        p => { return SelectedProfile is not null && !SelectedProfile.IsDefault; });
                return _saveProfileCommand;
            }
        }

        public DelegateCommand SaveAsProfileCommand
        {
            get
            {
                if (null == _saveAsProfileCommand)
                    _saveAsProfileCommand = new DelegateCommand(p => { SaveAsProfile(); },
                        p =>
                        {
                            // Outside advanced mode, a script editor of one of the four listed
                            // kinds allows save-as only if ScriptHandler reports no class named
                            // after the profile. Any other script editor is blocked. Non-script
                            // editors and advanced mode always allow it.
                            if (!MainViewModels.MainViewModels.MainSettings.IsAdvancedMode && ProfileViewModel is IScriptViewModel)
                            {
                                if (ProfileViewModel is ExtractionSettingsViewModel && !ScriptHandler.ClassNameExists(ProfileViewModel.ProfileName)) return true;
                                if (ProfileViewModel is ValidationSettingsViewModel && !ScriptHandler.ClassNameExists(ProfileViewModel.ProfileName)) return true;
                                if (ProfileViewModel is ZoneSelectionSettingsViewModel && !ScriptHandler.ClassNameExists(ProfileViewModel.ProfileName)) return true;
                                if (ProfileViewModel is DocReviewSettingsViewModel && !ScriptHandler.ClassNameExists(ProfileViewModel.ProfileName))
                                    return true;
                                return false;
                            }

                            return true;
                        });
                return _saveAsProfileCommand;
            }
        }

        public DelegateCommand CancelProfileCommand
        {
            get
            {
                if (null == _cancelProfileCommand)
                    _cancelProfileCommand = new DelegateCommand(p => { CancelProfile(); },
                        p => { return true; });
                return _cancelProfileCommand;
            }
        }

        /// <summary>
        /// async void because commands invoke it. Callers cannot await it, and nothing changes if
        /// Initialize fails.
        /// </summary>
        protected async void EditProfile(bool isProfileSelecting)
        {
            MessageHandler.SendMessage(string.Format(Resources.Message_EditProfile, SelectedProfile.Name));
            bool? result;
            //check if there is a ProfileEditViewModel to initialize
            if (ProfileViewModel is not null)
            {
                // GetValueOrDefault treats a null result the same as false, so both abort the
                // edit.
                result = await ProfileViewModel.Initialize();
                //the initialization failed, cancel the edit profile
                if (!result.GetValueOrDefault()) return;
            }
            // Edits work on a copy loaded by id, so the stored profile stays unchanged until a
            // save writes it back.
            var profile = ProfilesCollection.LoadSettingsCopy(SelectedProfile.Id, settingsProfiles);

            // Locks the edit button and profile combo until save, cancel or the dialog ends the
            // edit.
            IsProfileEditEnabled = false;

            // Constructor arguments: the copy, this node, then at most one flag. Error profile
            // kinds add true, imported kinds add false, and script settings add their IsError.
            var param = new List<object>(2)
            {
                profile,
                this
            };

            // Cleared so that CheckProfileEditing counts only changes made in the editor.
            profile.IsDirty = false;

            //viewmodels for all error exports (have their own viewmodel because of email notification settings)
            if (SelectedProfile is EmailNotificationSettingsErrorOriginator ||
                SelectedProfile is EmailNotificationSettingsErrorForward ||
                SelectedProfile is EmailNotificationSettingsErrorOther ||
                SelectedProfile is CompletionErrorSettings)
                param.Add(true);

            //this setting has been created for the error profiles but is toggled between error and imported
            //it makes for a cleaner code than creating another viewmodel
            if (SelectedProfile is ArchiveSettingsError)
                param.Add(true);

            // Profiles from the script error list are forced to IsError true. The |= operator
            // never clears a flag that is already true. Here only the copy is changed.
            if (profile is ScriptSettings scriptSettings)
            {
                //this setting has been created for the error profiles but is toggled between error and imported
                //it makes for a cleaner code than creating another viewmodel
                scriptSettings.IsError |= settingsProfiles == ProfilesCollection.ScriptErrorSettingsProfiles;
                param.Add(scriptSettings.IsError);
            }

            if (SelectedProfile is EmailNotificationSettingsImportedOriginator ||
                SelectedProfile is EmailNotificationSettingsImportedForward ||
                SelectedProfile is EmailNotificationSettingsImportedOther ||
                SelectedProfile is CompletionProcessedSettings)
                param.Add(false);

            if (SelectedProfile is ArchiveSettingsImported)
                param.Add(false);

            // The new editor is bound to the copy, and assigning it raises ProfileViewModel and
            // SelectedProfile notifications.
            ProfileViewModel = (SettingsProfileViewModel)Activator.CreateInstance(viewModelType, param.ToArray());
            // Inline editors just switch mode and return. The Save, Save As and Cancel commands
            // finish the cycle.
            if (IsProfileDefaultVisible)
            {
                IsProfileSelecting = isProfileSelecting;
                return;
            }
            // Dialog-edited profiles open modally. ShowDialog blocks until the dialog closes.
            SettingsDialog settingsDialog = new SettingsDialog();
            SettingsDialogViewModel settingsDialogViewModel = new SettingsDialogViewModel(ProfileViewModel, (ISettingsObjectViewModel)null, Name, (IList)settingsProfiles);
            settingsDialog.DataContext = settingsDialogViewModel;
            // The handler removes itself, so repeated edits do not stack handlers.
            settingsDialog.PreviewClosed += Dialog_PreviewClosed;
            settingsDialog.Owner = Application.Current.Windows[0];
            settingsDialog.ShowDialog();
            // The list may have gained entries in the dialog. The cache is cleared so the reload
            // counts as a change, and it loads by the id of the object the dialog ended with.
            OnPropertyChanged(nameof(SettingsProfiles));
            selectedProfile = null;
            SelectedProfile = ProfilesCollection.LoadSettings(settingsDialogViewModel.SettingsVm.SettingsObject.Id, settingsProfiles);
            IsProfileEditEnabled = true;
        }

        private void Dialog_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
            (sender as SettingsDialog).PreviewClosed -= Dialog_PreviewClosed;
            // Focus returns to the first application window, the same one used as the dialog
            // owner.
            Application.Current.Windows[0].Activate();
        }

        protected void SaveProfile()
        {
            // Passes false where SaveAsProfile passes true. The returned id drives the reload.
            var guid = ProfilesCollection.SaveSettings(ProfileViewModel.SelectedProfile, false, settingsProfiles);
            // Clearing the cache makes the setter rebuild the editor from the saved state instead
            // of the edited copy.
            selectedProfile = null;
            SelectedProfile = ProfilesCollection.LoadSettings(guid, settingsProfiles);
            IsProfileSelecting = true;
            // SelectedProfile is read after the reload, so the message shows the saved profile's
            // name.
            MessageHandler.SendMessage(string.Format(Resources.Message_SaveProfile, SelectedProfile.Name));
            IsProfileEditEnabled = true;           
        }

        protected void SaveAsProfile()
        {
            // Captured first, because after the reload the editor and the selection refer to the
            // new profile. It feeds the message and OnSaveAsAction.
            var oldProfileName = ProfileViewModel.SelectedProfile.Name;

            //have to create new instance, the one stored in this class on does not work
            SettingsSaveAsDialogViewModel vm = new SettingsSaveAsDialogViewModel(ProfileViewModel.SelectedProfile,
                settingsProfiles);

            // The dialog gets the editor's profile and the shared list. A false or null
            // DialogResult returns with nothing saved or reloaded.
            SettingsSaveAsDialog saveAsDialog = new SettingsSaveAsDialog() { Owner = Application.Current.Windows[0], DataContext = vm };
            saveAsDialog.ShowDialog();
            if (!saveAsDialog.DialogResult.GetValueOrDefault()) return;
            var guid = ProfilesCollection.SaveSettings(ProfileViewModel.SelectedProfile, true, settingsProfiles);
            // The list has grown, so bindings to SettingsProfiles must refresh.
            OnPropertyChanged(nameof(SettingsProfiles));
            selectedProfile = null;
            SelectedProfile = ProfilesCollection.LoadSettings(guid, settingsProfiles);
            // Script editors are told the old name after the new profile is loaded.
            if (_profileViewModel is IScriptViewModel)
                (_profileViewModel as IScriptViewModel).OnSaveAsAction(oldProfileName);
            IsProfileSelecting = true;
            MessageHandler.SendMessage(string.Format(Resources.Message_SaveAsProfile, oldProfileName, SelectedProfile.Name));
            IsProfileEditEnabled = true;
        }

        private void CancelProfile()
        {
            // Cancel throws the edited copy away by rebuilding the editor from the stored profile.
            IsProfileSelecting = true;
            IsProfileEditEnabled = true;
            LoadProfileSelectedViewModel();
            MessageHandler.SendMessage(string.Format(Resources.Message_CancelEditProfile, SelectedProfile.Name));
        }

        public void LoadProfileSelectedViewModel()
        {
            // Nothing is built when no profile resolves.
            if (SelectedProfile is null) return;
            var param = new List<object>(2)
            {
                SelectedProfile,
                this
            };

            if (SelectedProfile is EmailNotificationSettingsErrorOriginator ||
                SelectedProfile is EmailNotificationSettingsErrorForward ||
                SelectedProfile is EmailNotificationSettingsErrorOther ||
                SelectedProfile is CompletionErrorSettings)
                param.Add(true);

            //this setting has been created for the error profiles but is toggled between error and imported
            //it makes for a cleaner code than creating another viewmodel
            if (SelectedProfile is ArchiveSettingsError)
                param.Add(true);

            // Unlike in EditProfile, this changes the stored profile's IsError, not a copy.
            if (SelectedProfile is ScriptSettings scriptSettings)
            {
                //this setting has been created for the error profiles but is toggled between error and imported
                //it makes for a cleaner code than creating another viewmodel
                scriptSettings.IsError |= settingsProfiles == ProfilesCollection.ScriptErrorSettingsProfiles;
                param.Add(scriptSettings.IsError);
            }

            if (SelectedProfile is EmailNotificationSettingsImportedOriginator ||
                SelectedProfile is EmailNotificationSettingsImportedForward ||
                SelectedProfile is EmailNotificationSettingsImportedOther ||
                SelectedProfile is CompletionProcessedSettings)
                param.Add(false);

            if (SelectedProfile is ArchiveSettingsImported)
                param.Add(false);

            // This editor is bound to the stored profile itself, not a copy.
            ProfileViewModel = (SettingsProfileViewModel)Activator.CreateInstance(viewModelType, param.ToArray());

            // Loading always returns to selecting mode.
            IsProfileSelecting = true;

            // These editor kinds are edited in the modal dialog. Setting IsProfileDefaultVisible
            // to false makes EditProfile open SettingsDialog and hides the detail panel while
            // selecting. Every other editor shows inline.
            if (ProfileViewModel is OutgoingMailSettingsViewModel ||
                ProfileViewModel is BaseAuthenticationViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.CompressionSettingsViewModels.BaseCompressionSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels.OcrSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels.BarcodeSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.IcrSettingsViewModels.IcrSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OmrSettingsViewModels.OmrSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels.ImageCleanupSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrZoneSettingsViewModels.OcrZoneSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeZoneSettingsViewModels.BarcodeZoneSettingsViewModel ||
                ProfileViewModel is Designer.ViewModels.RuleViewModels.ProfileViewModels.ImageCleanupSettingsViewModels.ImageCleanupAdvancedSettingsViewModel
               )
            {
                IsProfileDefaultVisible = false;
            }
            else
            {
                IsProfileDefaultVisible = true;
            }

            // Raised explicitly because the IsProfileDefaultVisible setter does not raise it.
            OnPropertyChanged(nameof(IsProfileDetailVisible));
        }

        private bool IsSaveAsNameValid()
        {
            // Blank text is invalid, and so is any name an existing profile already has, ignoring
            // case. For example, "Default" clashes with "default".
            if (string.IsNullOrWhiteSpace(_saveAsText)) return false;
            var ruleExists =
                settingsProfiles.Where(x => x.Name.Equals(_saveAsText, StringComparison.OrdinalIgnoreCase));
            if (ruleExists.Any()) return false;
            return true;
        }

        protected Guid GetProfileFromParent()
        {
            //the activity contains the id for the settings profile it is using
            //if the id is empty (new is created) the first one will be used
            if (ActivityContainer.ActivitySettingsId.Equals(Guid.Empty))
                ActivityContainer.ActivitySettingsId = settingsProfiles[0].Id;
            return ActivityContainer.ActivitySettingsId;
        }

        protected override void Dispose(bool disposing)
        {
            // Nothing is released when disposing is false. Otherwise the base is disposed first,
            // then the editor if it is an ObservableObjectWithContext.
            if (disposing)
            {
                base.Dispose(true);
                (ProfileViewModel as ObservableObjectWithContext)?.Dispose();
            }
        }

        /// <summary>
        /// Check if the current selected profile has been changed
        /// </summary>
        public void CheckProfileEditing()
        {
            // Only an inline edit in progress can hold unsaved changes.
            if (IsProfileEditing)
            {
                // Changes exist if the list holds a profile with the editor's id and
                // CheckSettingsChanged reports a difference, or if the editor marked the profile
                // dirty. A profile not in the list counts only through IsDirty.
                if ((settingsProfiles.Any(p => p.Id == ProfileViewModel.SelectedProfile.Id) && ProfilesCollection.CheckSettingsChanged(ProfileViewModel.SelectedProfile, settingsProfiles)) || ProfileViewModel.SelectedProfile.IsDirty)
                {
                    if (MessageHandler.SendConfirm("Save profile changes?",
                        $"Profile '{_profileViewModel.SelectedProfile.Name}' has changed. Do you want to save the changes?"))
                    {
                        // A default profile cannot be overwritten, so confirmed changes go through
                        // the save-as dialog.
                        if (ProfileViewModel.SelectedProfile.IsDefault)
                            SaveAsProfile();
                        else
                            SaveProfile();
                    }
                }
            }
        }

        public override void ComposeContextMenuTree()
        {
            // The menu is rebuilt from scratch on each call, so entries never accumulate.
            ContextMenuItems.Clear();
            ContextMenuItems.Add(new ContextMenuItem("RENAME", Resources.ContextMenu_Rename, RunContextCommand, true, "/Brateria.Enterprise.Designer;component/Images/a.copy.png"));
            ContextMenuItems.Add(new ContextMenuItem(true));
            // Delete is disabled for Import activities.
            ContextMenuItems.Add(new ContextMenuItem("DELETE", Resources.ContextMenu_Remove, RunContextCommand, ActivityContainer.ActivityType != Common.ActivityTypes.Import, "/Brateria.Enterprise.Designer;component/Images/a.cancel.png"));
        }

        protected override void RunContext(string param)
        {
            // Matched case-insensitively against the menu ids above. Unknown ids are ignored.
            switch (param.ToUpper())
            {
                case "DELETE":
                    // Only removes this node from the parent's children.
                    Parent.Children.Remove(this);
                    break;
                case "RENAME":
                    // Switches the tree item into in-place editing of its name.
                    IsEditing = true;
                    break;
            }
        }
    }
}
