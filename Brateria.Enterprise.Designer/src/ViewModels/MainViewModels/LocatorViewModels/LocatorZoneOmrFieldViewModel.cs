/*
 * Binds an OMR zone. On top of the base geometry, it exposes a selector for the zone's OMR
 * settings profile and the zone's true and false return values. Like the base Region* properties,
 * the return values are written to every selected OMR zone. After a zone test, a popup reports the
 * recognised values and a fill percentage.
 */
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.ViewModels.Dialogs;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OmrSettingsViewModels;
using Brateria.Enterprise.Designer.Properties;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class LocatorZoneOmrFieldViewModel : LocatorZoneItemViewModel
    {
        public LocatorZoneOmrFieldViewModel(int imgWidth, int imgHeight, IZoneLocatorItem field, List<IZoneLocatorItem> fields, string srcFile, ZoneLocatorTemplateDialogViewModel parent) : base(imgWidth, imgHeight, field, fields, srcFile, parent)
        {
            Type = ZoneLocatorFieldTypes.Omr;
            // Field is an "as" cast of Settings, so the settings passed in must be a
            // ZoneLocatorOmrField; otherwise reading Field.OmrSettings here throws. The selector
            // starts from the field's current OmrSettings and receives this view model.
            RecognitionSettingsVm = new ProfileStringSelectViewModel("Omr Settings", ProfilesCollection.OmrSettingsProfiles, Field.OmrSettings, typeof(OmrSettingsViewModel), Field, this);
        }

        public ZoneLocatorOmrField Field => Settings as ZoneLocatorOmrField;


        private ProfileStringSelectViewModel _recognitionSettingsVm;
        public ProfileStringSelectViewModel RecognitionSettingsVm
        {
            get { return _recognitionSettingsVm; }
            set
            {
                if (_recognitionSettingsVm != value)
                {
                    _recognitionSettingsVm = value;
                    OnPropertyChanged("RecognitionSettingsVm");
                }
            }
        }

        public string ReturnValueTrue
        {
            get => Field.ReturnValueTrue;
            set
            {
                // Non-OMR zones in a mixed selection are skipped. Only zones whose value actually
                // changes raise a notification.
                foreach (LocatorZoneOmrFieldViewModel item in parent.SelectedItems.Where(p => p is LocatorZoneOmrFieldViewModel))
                {
                    if (item.Field.ReturnValueTrue != value)
                    {
                        item.Field.ReturnValueTrue = value;
                        item.OnPropertyChanged("ReturnValueTrue");
                    }
                }
            }
        }

        public string ReturnValueFalse
        {
            get => Field.ReturnValueFalse;
            set
            {
                // Same selection-wide write as ReturnValueTrue.
                foreach (LocatorZoneOmrFieldViewModel item in parent.SelectedItems.Where(p => p is LocatorZoneOmrFieldViewModel))
                {
                    if (item.Field.ReturnValueFalse != value)
                    {
                        item.Field.ReturnValueFalse = value;
                        item.OnPropertyChanged("ReturnValueFalse");
                    }
                }
            }
        }

        /// <summary>
        /// Joins the Value of the first entry of each result, then appends the OmrFillPerc of the
        /// first result's first entry only. If Results is empty or a result has no entries, this
        /// throws, and TestZone turns the exception into an error popup.
        /// </summary>
        protected override void ShowTestResult()
        {
            MessageHandler.SendPopupMessage.Invoke(Resources.Message_TextZoneTest_Title, Resources.Message_TextZoneTest + string.Join(", ", Settings.Results.Select(p => p[0].Value)) + " - Fill%: " + Settings.Results.Select(p => p[0].OmrFillPerc).ElementAt(0).ToString());
        }
    }
}
