/*
 * Edits an ExportSettings profile through two child view models: a selector for the authentication
 * profile and an editor for the settings of the current export type. Changing ExportType first
 * updates the settings through SetExportType, then RefreshExportType rebuilds the editor for
 * CreateDossier or CreateChildDocuments around Settings.ExportTypeSettings. Both editor classes
 * reach their typed settings through BaseSettings. The dossier editor forwards each field to those
 * settings and raises a change notice on every assignment.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.DossierManager.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.DossierManagerViewModels
{
    public class DossierManagerViewModel : SettingsProfileViewModel
    {
        /// <summary>
        /// Built once in the constructor and never rebuilt, so assigning Settings later leaves it
        /// bound to the first profile's authentication settings.
        /// </summary>
        private readonly ProfileStringSelectViewModel _authenticationVM;
        private BaseExportTypeSettingsViewModel _selectedExportTypeSettingsVM;

        /// <summary>
        /// selectedProfile must be an ExportSettings, because Settings casts SelectedProfile
        /// directly and the constructor reads Settings right away.
        /// </summary>
        public DossierManagerViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent) : base(selectedProfile, parent)
        {
            _authenticationVM = new ProfileStringSelectViewModel("Authentication Settings",
                ProfilesCollection.DossierManagerAuthenticationProfiles,
                Settings.AuthenticationSettings,
                typeof(DossierManagerAuthenticationViewModel),
                Settings,
                this);

            // Creates the editor for the export type already stored in the profile, so it is ready
            // before any change.
            RefreshExportType();
        }

        public ProfileStringSelectViewModel AuthenticationVM => _authenticationVM;

        public ExportSettings Settings
        {
            get => (ExportSettings)SelectedProfile;
            // This setter neither calls RefreshExportType nor replaces the authentication
            // selector.
            set
            {
                SelectedProfile = value;
                OnPropertyChanged(nameof(Settings));
            }
        }

        public ExportSettings.ExportTypes ExportType
        {
            get => Settings.ExportType;
            set
            {
                // SetExportType runs before RefreshExportType, so the rebuild reads the new
                // ExportType and whatever ExportTypeSettings that call leaves in place.
                Settings.SetExportType(value);
                RefreshExportType();
                OnPropertyChanged(nameof(ExportType));
            }
        }

        public BaseExportTypeSettingsViewModel SelectedExportTypeSettingsVM
        {
            get => _selectedExportTypeSettingsVM;
            set
            {
                _selectedExportTypeSettingsVM = value;
                OnPropertyChanged(nameof(SelectedExportTypeSettingsVM));
            }
        }

        private void RefreshExportType()
        {
            // For example, CreateChildDocuments creates an
            // ExportTypeSettingsCreateChildDocumentsViewModel. Its settings come through an
            // as-cast, so they are null if ExportTypeSettings holds another type.
            switch (ExportType)
            {
                case ExportSettings.ExportTypes.CreateDossier:
                    SelectedExportTypeSettingsVM =
                        new ExportTypeSettingsCreateDossierViewModel(
                            Settings.ExportTypeSettings as ExportTypeSettingsCreateDossier, this);
                    break;
                case ExportSettings.ExportTypes.CreateChildDocuments:
                    SelectedExportTypeSettingsVM =
                        new ExportTypeSettingsCreateChildDocumentsViewModel(
                            Settings.ExportTypeSettings as ExportTypeSettingsCreateChildDocuments, this);
                    break;
                default:
                    // Any other value keeps the current editor. The self-assignment still raises
                    // PropertyChanged, because that setter does not compare values.
                    SelectedExportTypeSettingsVM = SelectedExportTypeSettingsVM;
                    break;
            }
        }

        /// <summary>
        /// Built by EnumHelper for the ExportTypes enum and recomputed on every read.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ExportTypesList =>
            EnumHelper.GetAllValuesAndDescriptions<ExportSettings.ExportTypes>();
    }

    public class ExportTypeSettingsCreateChildDocumentsViewModel : BaseExportTypeSettingsViewModel
    {
        public ExportTypeSettingsCreateChildDocumentsViewModel(IExportTypeSettings settings, TreeViewItemViewModel parent) : base(settings, parent)
        {
        }

        public ExportTypeSettingsCreateChildDocuments Settings
        {
            // The as-cast gives null when BaseSettings holds a different settings type.
            get => BaseSettings as ExportTypeSettingsCreateChildDocuments;
            set => BaseSettings = value;
        }
    }

    public class ExportTypeSettingsCreateDossierViewModel : BaseExportTypeSettingsViewModel
    {
        public ExportTypeSettingsCreateDossierViewModel(IExportTypeSettings settings, TreeViewItemViewModel parent) : base(settings, parent)
        {
        }

        public ExportTypeSettingsCreateDossier Settings
        {
            // Null when BaseSettings is not an ExportTypeSettingsCreateDossier. Every forwarding
            // property below reads through it and would then fail.
            get => BaseSettings as ExportTypeSettingsCreateDossier;
            set => BaseSettings = value;
        }

        public string ApplicantName
        {
            // The setters below store the value unchanged and raise PropertyChanged even when it
            // equals the old value.
            get => Settings.ApplicantName;
            set
            {
                Settings.ApplicantName = value;
                OnPropertyChanged(nameof(ApplicantName));
            }
        }
        public string DossierName
        {
            get => Settings.DossierName;
            set
            {
                Settings.DossierName = value;
                OnPropertyChanged(nameof(DossierName));
            }
        }

        public string Deadline
        {
            // Kept as a string and not parsed here.
            get => Settings.Deadline;
            set
            {
                Settings.Deadline = value;
                OnPropertyChanged(nameof(Deadline));
            }
        }

        public string VirtualTenantId
        {
            get => Settings.VirtualTenantId;
            set
            {
                Settings.VirtualTenantId = value;
                OnPropertyChanged(nameof(VirtualTenantId));
            }
        }

        public string WorkflowIdMain
        {
            get => Settings.WorkflowIdMain;
            set
            {
                Settings.WorkflowIdMain = value;
                OnPropertyChanged(nameof(WorkflowIdMain));
            }
        }

        public string WorkflowIdExport
        {
            get => Settings.WorkflowIdExport;
            set
            {
                Settings.WorkflowIdExport = value;
                OnPropertyChanged(nameof(WorkflowIdExport));
            }
        }

        public string CreationUsername
        {
            get => Settings.CreationUsername;
            set
            {
                Settings.CreationUsername = value;
                OnPropertyChanged(nameof(CreationUsername));
            }
        }
        public string CreationUserIdpTenantId
        {
            get => Settings.CreationUserIdpTenantId;
            set
            {
                Settings.CreationUserIdpTenantId = value;
                OnPropertyChanged(nameof(CreationUserIdpTenantId));
            }
        }
        public bool IsAllowCreateDossier
        {
            get => Settings.IsAllowCreateDossier;
            set
            {
                Settings.IsAllowCreateDossier = value;
                OnPropertyChanged(nameof(IsAllowCreateDossier));
            }
        }
        public override void ComposeContextMenu()
        {
            // Overrides the base composition by passing false for all four flags of
            // ComposeContextMenuFields.
            ComposeContextMenuFields(false,false, false, false);
        }
    }
}
