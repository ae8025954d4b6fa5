/*
 * Binds a Stuf import settings profile to the designer, with its general and ZakLv01 endpoint URLs
 * and client certificate settings written straight into the profile. The constructor also builds a
 * StufFieldMappingsViewModel from the profile's document content type, which the
 * StufFieldMappingsVM property then serves.
 */
using Brateria.Enterprise.Activities.Stuf.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.StufViewModels
{
    public class StufImportViewModel : SettingsProfileViewModel
    {
        private StufFieldMappingsViewModel _stufFieldMappingsVM;

        public StufImportViewModel(Common.Settings.SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        {
            try
            {
                // Any failure here is reported through MessageHandler.SendError when a handler is
                // attached. It leaves StufFieldMappingsVM null instead of stopping construction.
                _stufFieldMappingsVM = new StufFieldMappingsViewModel(Settings.DocumentContentType, this);
                OnPropertyChanged("StufFieldMappingsVM");
            }
            catch (Exception ex)
            {
                MessageHandler.SendError?.Invoke(ex.Message);
            }
        }

        public StufImportSettings Settings
        {
            // Cast on every read, so a profile of another type throws InvalidCastException.
            get => (StufImportSettings)SelectedProfile;
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        public string EndPointUrl
        {
            get => Settings.EndPointUrl;
            set
            {
                Settings.EndPointUrl = value;
                OnPropertyChanged("EndPointUrl");
            }
        }

        public string EndPointUrlZakLv01
        {
            get => Settings.EndPointUrlZakLv01;
            set
            {
                Settings.EndPointUrlZakLv01 = value;
                OnPropertyChanged("EndPointUrlZakLv01");
            }
        }

        public string ClientCertificatePath
        {
            get => Settings.ClientCertificatePath;
            set
            {
                Settings.ClientCertificatePath = value;
                OnPropertyChanged("ClientCertificatePath");
            }
        }

        /// <summary>
        /// Write-only, so the password is never shown back in the UI, and setting it raises no
        /// change notification.
        /// </summary>
        public string ClientCertificatePassword
        {
            set { Settings.ClientCertificatePassword = value; }
        }

        public StufFieldMappingsViewModel StufFieldMappingsVM
        {
            get => _stufFieldMappingsVM;
            set
            {
                _stufFieldMappingsVM = value;
                OnPropertyChanged("StufFieldMappingsVM");
            }
        }

        public override void ComposeContextMenu()
            => ComposeContextMenuFields(false, true, false, false);
    }
}
