/*
 * Binds a Stuf export settings profile to the designer, exposing its two endpoint URLs and client
 * certificate settings as properties that write straight into the profile. The constructor also
 * builds the field mappings view model from the profile's document content type, which the
 * StufFieldMappingsVM property then serves.
 */
using Brateria.Enterprise.Activities.Stuf.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.StufViewModels
{
    public class StufExportViewModel : SettingsProfileViewModel
    {
        private StufFieldMappingsViewModel _stufFieldMappingsVM;

        public StufExportViewModel(Common.Settings.SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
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

        public StufExportSettings Settings
        {
            // Cast on every read, so a profile of another type throws InvalidCastException.
            get => (StufExportSettings)SelectedProfile;
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        public string EndpointUrlEdcLk01
        {
            get => Settings.EndPointUrlEdcLk01;
            set
            {
                Settings.EndPointUrlEdcLk01 = value;
                OnPropertyChanged("EndpointUrlEdcLk01");
            }
        }

        public string EndpointUrlDi02
        {
            get => Settings.EndPointUrlDi02;
            set
            {
                Settings.EndPointUrlDi02 = value;
                OnPropertyChanged("EndpointUrlDi02");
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
