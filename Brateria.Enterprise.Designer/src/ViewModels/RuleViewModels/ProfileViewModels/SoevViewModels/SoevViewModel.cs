/*
 * Binds an export settings profile to the designer, reading and writing its host name and API key
 * directly on the selected profile cast to ExportSettings.
 */
using Brateria.Enterprise.Activities.Soev.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.SoevViewModels
{
    public class SoevViewModel : SettingsProfileViewModel
    {
        public SoevViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        { }

        public ExportSettings Settings
        {
            // Casts on every read, so a selected profile of any other type throws
            // InvalidCastException.
            get => (ExportSettings)SelectedProfile;
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
            }
        }

        public string HostName
        {
            get => Settings.HostName;
            set
            {
                Settings.HostName = value;
                OnPropertyChanged("HostName");
            }
        }

        /// <summary>
        /// Write-only: the key can be set from the UI but is never read back, and setting it raises
        /// no change notification.
        /// </summary>
        public string ApiKey
        {
            set { Settings.ApiKey = value; }
        }

        public override void ComposeContextMenu()
            => ComposeContextMenuFields(false, false, false, false);
    }
}
