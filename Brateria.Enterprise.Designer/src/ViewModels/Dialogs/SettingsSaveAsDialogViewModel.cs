/*
 * Drives the name prompt used by Save As: the user types a new name, which is trimmed and checked,
 * and confirming renames the settings object in place and closes the window with DialogResult
 * true. It does not persist anything itself; the caller saves once the dialog returns. A name
 * counts as valid when it is non-blank, differs case-insensitively from every name in the supplied
 * list, and for script objects is a valid script class name not already in use.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Telerik.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.Dialogs
{
    public class SettingsSaveAsDialogViewModel : ViewModelBase
    {
        #region Members

        private readonly ISettingsObject _settings;

        private string _saveAsText;

        private readonly System.Collections.IList _settingsList;

        private DelegateCommand _saveAsProfileCommand;

        #endregion

        public SettingsSaveAsDialogViewModel(ISettingsObject settings, System.Collections.IList settingsList)
        {
            _settings = settings;
            _settingsList = settingsList;
            // If the list contains the object being renamed, this starting name already counts as
            // taken, so the user has to change it before saving.
            SaveAsText = settings.Name;
        }

        #region Properties
        public string SaveAsText
        {
            get { return _saveAsText; }
            set
            {
                // Null stays null; other input is trimmed, so " Invoice " is stored as "Invoice".
                _saveAsText = value?.Trim();
                OnPropertyChanged(nameof(SaveAsText));
                // CanSave depends on the text, so its change notice is raised alongside it.
                OnPropertyChanged(nameof(CanSave));
            }
        }

        public bool CanSave
        {
            get
            {
                return IsSaveAsNameValid();
            }
        }
        #endregion

        #region Commands

        public DelegateCommand SaveAsProfileCommand
        {
            get
            {
                _saveAsProfileCommand ??= new DelegateCommand(delegate (object p) { SaveAsProfile((RadWindow)p); },
                        delegate (object p) { return (IsSaveAsNameValid()); });

                return _saveAsProfileCommand;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Saves profile settings as new profile and closed dialog
        /// </summary>
        /// <param name="w">Window where settings is saved from</param>
        protected void SaveAsProfile(RadWindow w)
        {
            if (IsSaveAsNameValid())
            {

                // A duplicate found here just returns, leaving the window open without a message.
                foreach (ISettingsObject set in _settingsList)
                {
                    if (set.Name.ToLower().Equals(SaveAsText.ToLower().Trim()))
                    {
                        return;
                    }

                }

                string orgName = _settings.Name;
                // Script objects are renamed through NameNoScriptUpdate; other settings objects
                // get Name.
                if (_settings is IScriptObject)
                {
                    (_settings as IScriptObject).NameNoScriptUpdate = SaveAsText;
                }
                else
                {
                    _settings.Name = SaveAsText;
                }

                MessageHandler.SendMessage(string.Format(Properties.Resources.Message_SaveAsProfile, orgName, _settings.Name));
                w.DialogResult = true;
                w.Close();
            }
            else
            {
                // The error text is formatted with the settings object's current name rather than
                // the text typed.
                MessageHandler.SendPopupError(Designer.Properties.Resources.Message_ProfileName_Title, string.Format(Designer.Properties.Resources.Message_Error_ProfileNameInvalid, _settings.Name));
            }
        }

        private bool IsSaveAsNameValid()
        {
            if (!string.IsNullOrWhiteSpace(_saveAsText))
            {

                foreach (ISettingsObject set in _settingsList)
                {
                    // Names are compared lowercased, so "invoice" collides with an existing
                    // "Invoice".
                    if (set.Name.ToLower().Equals(SaveAsText.ToLower().Trim()))
                    {
                        return false;
                    }
                }

                if(_settings is IScriptObject)
                {
                     // For script objects the name must also not match an existing script class
                     // and must be a valid class name.
                     if (Scripting.ScriptHandler.ClassNameExists(_saveAsText) || !Scripting.ScriptHandler.IsValidClassName(SaveAsText))
                    {
                        return false;
                    }
                   
                }
                
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion
    }
}
