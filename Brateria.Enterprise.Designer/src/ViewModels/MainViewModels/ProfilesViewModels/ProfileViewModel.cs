/*
 * Wraps one SettingsProfile for display in a profiles tree, guards renames of it, and opens its
 * settings editor. Renaming through ProfileName checks the shared Profiles list for
 * case-insensitive duplicates. For script-backed profiles the rename also goes through
 * ScriptHandler, so the script document is renamed along with the profile. EditProfile builds a
 * view model of type ViewModelType around the profile returned by
 * ProfilesCollection.LoadSettingsCopy and shows it in a SettingsDialog, or activates an open
 * window with the same title. When that dialog closes, Dialog_PreviewClosed re-reads the profile
 * by Id from the shared list and puts this wrapper back into Parent.Profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Brateria.Enterprise.Activities.Archive.Settings;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Activities.Scripting.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.MainViewModels.MainViewModels;
using Brateria.Enterprise.Designer.Views.Dialogs;
using Brateria.Enterprise.Scripting;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.ProfilesViewModels
{
    public class ProfileViewModel : Telerik.Windows.Controls.ViewModelBase, IGuidIdentified, ISettingsObjectViewModel, IDisposable
    {
        #region Private Fields
        private string _linkedTo;
        private string _typeDesc;

        /// <summary>
        /// The list this profile belongs to. Names and ids are searched in it, and it is compared
        /// by reference with ProfilesCollection.ScriptErrorSettingsProfiles to tell error scripts
        /// apart.
        /// </summary>
        private readonly List<SettingsProfile> _profiles;
        private readonly Action _saveAsAction;
        #endregion Private Fields

        #region Public Constructors

        public ProfileViewModel(SettingsProfile settingsProfile, string typeDesc, string linkedTo, List<SettingsProfile> profiles, Type viewModelType, Action saveAsAction, BaseProfilesViewModel parent)
        {
            SettingsProfile = settingsProfile;
            _typeDesc = typeDesc;
            _linkedTo = linkedTo;
            _profiles = profiles;
            ViewModelType = viewModelType;
            _saveAsAction = saveAsAction;
            Parent = parent;

            // The == compares list references, so a ScriptSettings is marked as an error script
            // only when it was given the very list ProfilesCollection.ScriptErrorSettingsProfiles,
            // whatever that list contains.
            if (SettingsProfile is ScriptSettings scriptSettings && profiles == ProfilesCollection.ScriptErrorSettingsProfiles)
            {
                scriptSettings.IsError = true;
            }
        }

        #endregion Public Constructors

        #region Public Properties

        public BaseProfilesViewModel Parent { get; set; }

        public List<SettingsProfile> Profiles => _profiles;

        public ISettingsObject SettingsObject => SettingsProfile;

        public SettingsProfile SettingsProfile { get; set; }
        
        public Type ViewModelType { get; set; }

        public string ProfileName
        {
            get
            {
                return SettingsProfile.Name;
            }

            set
            {
                // Trimming first means "  Report " and "Report" count as the same name, both in
                // the unchanged test and in the duplicate test.
                value = value?.Trim();

                // This test is case-sensitive, so a change of letter case alone still reaches the
                // duplicate check, which skips this profile itself through p != SettingsProfile.
                if (SettingsProfile.Name == null || !SettingsProfile.Name.Equals(value))
                {
                    // Example: renaming to "invoice" is rejected when another profile in the same
                    // list is named "Invoice", because the comparison uses
                    // InvariantCultureIgnoreCase.
                    if (!Profiles.Any(p => p.Name.Equals(value, StringComparison.InvariantCultureIgnoreCase) && p != SettingsProfile))
                    {
                        if(SettingsProfile is ScriptSettings || SettingsProfile is Common.Interfaces.IScriptObject)
                        {
                            // Script-backed profiles can be renamed only in advanced mode, and
                            // only to a class name that ScriptHandler reports as unused and valid.
                            if (MainSettings.IsAdvancedMode)
                            {
                                if (ScriptHandler.ClassNameExists(value))
                                {
                                    MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, string.Format(Properties.Resources.Message_Error_ScriptNameExists, value));
                                }
                                else
                                {
                                    if (ScriptHandler.IsValidClassName(value))
                                    {
                                        string folder = null;

                                        if (SettingsProfile is ScriptSettings activitiesScriptSettings)
                                        {
                                            // Only ScriptSettings carries the error flag that
                                            // picks the "Error" or "Activities" folder. Other
                                            // IScriptObject profiles pass a null folder.
                                            folder = activitiesScriptSettings.IsError ? "Error" : "Activities";
                                        }

                                        // The script document is renamed before
                                        // SettingsProfile.Name is overwritten, because the old
                                        // name is passed in to locate it.
                                        ScriptHandler.UpdateDocumentName(SettingsProfile.Name, value, folder);

                                        SettingsProfile.Name = value;
                                    }
                                    else
                                    {
                                        MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, string.Format(Properties.Resources.Message_Error_CClassNameNotValid, value));
                                    }
                                }
                            }
                            else
                            {
                                MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, Properties.Resources.Message_Error_RenameActivitiesWithScriptingNotInStandardMode);
                            }
                        }
                        else
                        {
                            SettingsProfile.Name = value;
                        }
                    }
                    else
                    {
                        MessageHandler.SendPopupError(Properties.Resources.Message_ObjectName_Title, string.Format(Properties.Resources.Message_Error_ProfileNameExists, value));
                    }

                    // Raised after a rejected rename as well, so a bound editor reads the
                    // unchanged name again instead of keeping the rejected text.
                    OnPropertyChanged("ProfileName");
                }
            }
        }

        public Guid Id
        {
            get
            {
                return SettingsProfile.Id;
            }

            // Assignments are ignored, and the value always comes from the wrapped profile.
            // IsDefault below works the same way.
            set { }
        }

        public bool IsDefault
        {
            get
            {
                return SettingsProfile.IsDefault;
            }

            set { }
        }

        public string LinkedTo
        {
            get
            {
                return _linkedTo;
            }
            set
            {
                _linkedTo = value;
            }
        }

        public string ProfileType
        {
            get
            {
                return _typeDesc;
            }
            set
            {
                _typeDesc = value;
            }
        }
        #endregion Public Properties

        #region Public Methods

        public void EditProfile()
        {
            MessageHandler.SendMessage(string.Format(Properties.Resources.Message_EditProfile, ProfileName));

            // The editor works on the profile that LoadSettingsCopy returns for this Id, not on
            // SettingsProfile. This wrapper picks up the result from the shared list when the
            // dialog closes.
            SettingsProfile copiedProfile = ProfilesCollection.LoadSettingsCopy(Id,Profiles);

            // These become the constructor arguments for ViewModelType: the profile, a null, and
            // for the error or imported types below or for script settings a trailing isError
            // flag. ViewModelType needs a constructor that matches the resulting argument count.
            List<object> parameters = [copiedProfile,null];

            if (copiedProfile is EmailNotificationSettingsErrorOriginator or EmailNotificationSettingsErrorForward or EmailNotificationSettingsErrorOther or ArchiveSettingsError or CompletionErrorSettings)
            {
                parameters.Add(true);//isError
            }
            else if (copiedProfile is EmailNotificationSettingsImportedOriginator or EmailNotificationSettingsImportedForward or EmailNotificationSettingsImportedOther or ArchiveSettingsImported or CompletionProcessedSettings)
            {
                parameters.Add(false);//isError
            }

            if(copiedProfile is ScriptSettings settings)
            {
                // The |= keeps an IsError that is already set, and sets it when this wrapper's
                // list is the script error list.
                settings.IsError |= Profiles == ProfilesCollection.ScriptErrorSettingsProfiles;

                parameters.Add(settings.IsError);
            }

            var settingsVM = (SettingsProfileViewModel)Activator.CreateInstance(ViewModelType, [.. parameters]);

            var vm = new SettingsDialogViewModel(settingsVM, this, copiedProfile.GetType().ToString(), _profiles, _saveAsAction);

            // An open window whose title equals the dialog name is reused, so a second request
            // with that name activates it instead of opening another.
            var window = Application.Current.Windows.OfType<Window>().FirstOrDefault((Window w) => w.Title.Equals(vm.DialogName));

            if (window == null)
            {
                var editProfileDialog = new SettingsDialog();

                editProfileDialog.PreviewClosed += Dialog_PreviewClosed;

                editProfileDialog.DataContext = vm;

                // The application's first window becomes the owner, so CenterOwner centres the
                // dialog over it.
                editProfileDialog.Owner = Application.Current.Windows[0];

                editProfileDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // Validation, extraction and OCR settings open maximized. Every other settings
                // dialog gets the sizing below.
                if(vm.SettingsVm.SettingsObject is Activities.Validation.Settings.ValidationSettings or Activities.Extraction.Settings.ExtractionSettings or Activities.Recognition.Settings.OcrSettings)
                {
                    editProfileDialog.WindowState = WindowState.Maximized;

                    editProfileDialog.Show();
                }
                else
                {
                    // Show comes before the size checks so that ActualHeight has been measured.
                    // Width is min(80% of the primary screen width, 800): on a 1920-pixel screen
                    // 1536 is capped to 800, and on a 900-pixel screen it is 720. Height is cut to
                    // 80% of the screen height only when the dialog is taller, and Top is kept at
                    // 30 or more.
                    editProfileDialog.Show();                
                    editProfileDialog.Width = Math.Min(SystemParameters.PrimaryScreenWidth * 0.8, 800);
                    if (editProfileDialog.ActualHeight > SystemParameters.PrimaryScreenHeight * 0.8)
                    {
                        editProfileDialog.Height = SystemParameters.PrimaryScreenHeight * 0.8;
                    }

                    if (editProfileDialog.Top < 30)
                    {
                        editProfileDialog.Top = 30;
                    }
                }
            }
            else
            {
                window.Activate();
            }
        }

        #endregion Public Methods

        #region Private Methods

        private void Dialog_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is not SettingsDialog settingsDialog)
            {
                return;
            }

            settingsDialog.WindowState = WindowState.Maximized;
        }

        private void Dialog_PreviewClosed(object sender, Telerik.Windows.Controls.WindowPreviewClosedEventArgs e)
        {
            // First throws if no profile with this Id remains in the shared list. This lookup runs
            // before the sender check, so it happens for any sender.
            SettingsProfile = _profiles.First(p => p.Id.Equals(SettingsProfile.Id));

            // Each entry in the parent's list with the same Id is replaced by this wrapper, which
            // now holds the profile just re-read.
            for (int i = 0; i < Parent.Profiles.Count; i++)
            {
                if(Id.Equals(Parent.Profiles[i].Id))
                {
                    Parent.Profiles[i] = this;
                }
            }

            if (sender is not SettingsDialog settingsDialog)
            {
                return;
            }

            // Detaching the handlers removes the closed dialog's references to this view model.
            settingsDialog.PreviewClosed -= Dialog_PreviewClosed;
            settingsDialog.SizeChanged -= Dialog_SizeChanged;

            // Focus returns to the application's first window.
            Application.Current.Windows[0].Activate();
        }
        #endregion Private Methods
    }
}
