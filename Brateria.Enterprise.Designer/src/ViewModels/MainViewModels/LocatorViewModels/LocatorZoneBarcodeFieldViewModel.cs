/*
 * Backs a barcode field in the zone locator template dialog. The base LocatorZoneItemViewModel
 * keeps the field's settings and sizing. This class fixes the field type to Barcode and attaches a
 * picker for barcode zone recognition profiles. ShowTestResult reports the values found in a test
 * run.
 */
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeZoneSettingsViewModels;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorZoneBarcodeFieldViewModel : LocatorZoneItemViewModel
    {
        public LocatorZoneBarcodeFieldViewModel(int imgWidth, int imgHeight, IZoneLocatorItem field, System.Collections.Generic.List<IZoneLocatorItem> fields, string srcFile, ZoneLocatorTemplateDialogViewModel parent) : base(imgWidth, imgHeight, field, fields, srcFile, parent)
        {
            Type = ZoneLocatorFieldTypes.Barcode;
            // The base constructor has already stored the settings by this point, so Field can be
            // read here. If Settings were not a ZoneLocatorBarcodeField, Field would be null and
            // this line would throw.
            RecognitionSettingsVm = new ProfileStringSelectViewModel("Barcode Settings",
                ProfilesCollection.BarcodeZoneSettingsProfiles, Field.BarcodeZoneSettings,
                typeof(BarcodeZoneSettingsViewModel), Field, this);
        }

        public ZoneLocatorBarcodeField Field
        {
            get
            {
                // The as cast returns null for any settings object that is not a barcode field.
                return Settings as ZoneLocatorBarcodeField;
            }
        }

        private ProfileStringSelectViewModel _recognitionSettingsVm;
        public ProfileStringSelectViewModel RecognitionSettingsVm
        {
            get { return _recognitionSettingsVm; }
            set
            {
                if (_recognitionSettingsVm != value)
                {
                    _recognitionSettingsVm = value;
                    OnPropertyChanged(() => RecognitionSettingsVm);
                }
            }
        }

        protected override void ShowTestResult()
        {
            // Only the first value of each result is shown, so every result needs at least one
            // entry. Example: results [["123"], ["ABC"]] append "123, ABC" to the message.
            MessageHandler.SendPopupMessage(Resources.Message_TextZoneTest_Title, Resources.Message_TextZoneTest + string.Join(", ", Settings.Results.Select(p => p[0].Value)));
        }
    }
}
