/*
 * Gives a barcode locator its view model. The base class builds the pattern list, exclude patterns
 * and filter, and this class adds a selector for barcode settings profiles that starts from the
 * locator's current barcode settings.
 */
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Telerik.Windows.Data;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common;
using System.Windows;
using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using System.Windows.Ink;
using Brateria.Enterprise.Designer.Properties;
using Point = System.Windows.Point;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.BarcodeSettingsViewModels;
using Microsoft.Extensions.Configuration;
using Telerik.Windows.Diagrams.Core;
using System.Windows.Controls;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    public class BarcodeFormatLocatorViewModel : BaseFormatLocatorViewModel
    {
        #region Constructor
        public BarcodeFormatLocatorViewModel(BaseLocator locator) : base(locator)
        {
            // The cast assumes the locator is a BarcodeLocator. Any other BaseLocator turns the
            // cast into null, and reading BarcodeSettings then throws. The selector also receives
            // the locator, this view model and the BarcodeSettingsViewModel type.
            this.RecognitionSettingsVm = new ProfileStringSelectViewModel("Barcode Settings", ProfilesCollection.BarcodeSettingsProfiles, (this.Locator as BarcodeLocator).BarcodeSettings, typeof(BarcodeSettingsViewModel), this.Locator, this);
        }
        #endregion

    }
}
