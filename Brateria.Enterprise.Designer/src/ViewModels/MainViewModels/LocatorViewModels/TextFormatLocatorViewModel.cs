/*
 * Binds a text format locator to the designer. The constructor sets up view models for OCR
 * settings and for anchors, and turns on the row-limit input of the region editor. The OCR type
 * reads and writes straight through the locator.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ProfileSelectViewModels;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using DelegateCommand = Telerik.Windows.Controls.DelegateCommand;
using MessageBox = System.Windows.MessageBox;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels.LocatorViewModels
{
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleClass", Justification = "Reviewed. Suppression is OK here.")]
    public class TextFormatLocatorViewModel : BaseFormatLocatorViewModel
    {
        public TextFormatLocatorViewModel(BaseLocator locator)
            : base(locator)
        {
            // The OCR settings choice is taken from the shared OCR profiles and starts from the
            // profile stored on the locator.
            RecognitionSettingsVm = new ProfileStringSelectViewModel("Ocr Settings", Core.Settings.ProfilesCollection.OcrSettingsProfiles, ((FormatLocator)Locator).OcrSettings, typeof(Designer.ViewModels.RuleViewModels.ProfileViewModels.RecognitionSettingsViewModels.OcrSettingsViewModels.OcrSettingsViewModel), Locator, this);

            LocatorAnchorsVm = new LocatorAnchorsViewModel(locator);

            // RegionVm comes from the base class, so it must already exist when this line runs.
            RegionVm.XlsMaxRowCountVisibility = Visibility.Visible;
        }
        public LocatorOcrTypes LocatorOcrType
        {
            get => ((FormatLocator)Locator).LocatorOcrType;
            set
            {
                if (((FormatLocator)Locator).LocatorOcrType != value)
                {
                    ((FormatLocator)Locator).LocatorOcrType = value;
                    OnPropertyChanged(nameof(LocatorOcrType));
                }
            }
        }



        /// <summary>
        /// Overridden to always show the OCR option for this locator type.
        /// </summary>
        public override Visibility PerformOcrVisibility => Visibility.Visible;

        public LocatorAnchorsViewModel LocatorAnchorsVm { get; set; }
    }
}
