/*
 * Exposes a PDF export settings profile to the view and keeps a matching sub view model for the
 * chosen export type. Settings casts the base profile, PdfExportType reads and writes through it,
 * and RefreshExportType picks the sub view model from that type.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.UI.Gui;

namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels
{
    /// <summary>
    /// View model for the PDF export settings profile. PdfExportTypeVm is rebuilt in the
    /// constructor and whenever PdfExportType changes, so it follows the selected type.
    /// </summary>
    public class PdfExportSettingsViewModel:SettingsProfileViewModel
    {
        private TreeViewItemViewModel _pdfExportTypeVm;

        public PdfExportSettingsViewModel(SettingsProfile selectedProfile, TreeViewItemViewModel parent)
            : base(selectedProfile, parent)
        {
            RefreshExportType();
            
        }

        public PdfExportSettings Settings
        {
            get => (PdfExportSettings)SelectedProfile;
            // PdfExportType reads through the profile, so replacing the profile must also notify
            // PdfExportType and rebuild the sub view model.
            set
            {
                SelectedProfile = value;
                OnPropertyChanged("Settings");
                OnPropertyChanged("PdfExportType");
                RefreshExportType();
            }
        }

        public PdfExportTypes PdfExportType
        {
            get => Settings.PdfExportType;
            set
            {
                // Only a real change rebuilds the sub view model, so setting the same value again
                // keeps the current panel.
                if (value != Settings.PdfExportType)
                {
                    Settings.PdfExportType = value;
                    OnPropertyChanged("PdfExportType");
                    RefreshExportType();
                }
            }
        }

        public IEnumerable<KeyValuePair<string, string>> PdfExportTypesList =>
            EnumHelper.GetAllValuesAndDescriptions<PdfExportTypes>();

        public TreeViewItemViewModel PdfExportTypeVm
        {
            get => _pdfExportTypeVm;
            // Notifies on every assignment, even when the same object is set again.
            set
            {
                _pdfExportTypeVm = value;
                OnPropertyChanged("PdfExportTypeVm");
            }
        }

        /// <summary>
        /// Each call creates a new sub view model object, so the view rebinds every time.
        /// </summary>
        public void RefreshExportType()
        {
            switch (PdfExportType)
            {
                case PdfExportTypes.Aspose:
                    // If PdfExportTypeSettings is not the expected settings type, "as" passes null
                    // to the sub view model instead of throwing.
                    PdfExportTypeVm = new PdfExportTypeStandardViewModel(Settings.PdfExportTypeSettings as PdfExportTypeStandardSettings, this);
                    break;
                case PdfExportTypes.Abbyy:
                    PdfExportTypeVm = new PdfExportTypeAbbyyViewModel(Settings.PdfExportTypeSettings as PdfExportTypeAbbyySettings, this);
                    break;
                // Any other export type has no panel, so the sub view model is cleared.
                default:
                    PdfExportTypeVm = null;
                    break;
            }


        }
    }
}
