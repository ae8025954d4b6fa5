/*
 * Exposes the options of a PdfExportTypeAbbyySettings object to WPF bindings for editing. Each
 * property reads the matching member of Settings, and its setter writes the value straight
 * through, then raises a change notification with that property's own name. Many options come in
 * pairs, one plain and one with a LargeImage suffix, each pair backed by two separate settings
 * members, so changing one does not affect the other. The list properties supply value and
 * description pairs for each enum the settings use, meant for selection controls.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.UI.Gui;
using System.Collections.Generic;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;



namespace Brateria.Enterprise.Designer.ViewModels.RuleViewModels.ProfileViewModels.ConvertSettingsViewModels
{
    /// <summary>
    /// Sits under PdfExportTypeBaseViewModel, which receives the settings object and the parent
    /// tree item through the constructor.
    /// </summary>
    public class PdfExportTypeAbbyyViewModel : PdfExportTypeBaseViewModel
    {
        public PdfExportTypeAbbyyViewModel(PdfExportTypeAbbyySettings settings, TreeViewItemViewModel parent)
            : base(settings, parent)
        {
        }

        /// <summary>
        /// Reads BaseSettings through an as cast, so every property below goes to the settings
        /// object held by the base class.
        /// </summary>
        public PdfExportTypeAbbyySettings Settings => BaseSettings as PdfExportTypeAbbyySettings;

        /// <summary>
        /// Uses nameof for the notification while the others use string literals; in each case the
        /// string equals the property name, so bindings refresh either way.
        /// </summary>
        public ImageColorModes ColorMode
        {
            get => Settings.ColorMode;
            set
            {
                Settings.ColorMode = value;
                OnPropertyChanged(nameof(ColorMode));
            }
        }

        /// <summary>
        /// Writes the MRC mode without checking it against the other options.
        /// </summary>
        public AbbyyMrcModes MrcMode
        {
            get => Settings.MrcMode;
            set
            {
                Settings.MrcMode = value;
                OnPropertyChanged("MrcMode");
            }
        }

        public AbbyyExportModes ExportMode
        {
            get => Settings.ExportMode;
            set
            {
                Settings.ExportMode = value;
                OnPropertyChanged("ExportMode");
            }
        }

        public AbbyyColorPictureFormats ColorPictureFormat
        {
            get => Settings.ColorPictureFormat;
            set
            {
                Settings.ColorPictureFormat = value;
                OnPropertyChanged("ColorPictureFormat");
            }
        }

        /// <summary>
        /// Large-image counterpart of ColorPictureFormat, with its own stored value.
        /// </summary>
        public AbbyyColorPictureFormats ColorPictureFormatLargeImage
        {
            get => Settings.ColorPictureFormatLargeImage;
            set
            {
                Settings.ColorPictureFormatLargeImage = value;
                OnPropertyChanged("ColorPictureFormatLargeImage");
            }
        }

        /// <summary>
        /// Picture format for black and white images, kept apart from the color picture formats.
        /// </summary>
        public AbbyyBwPictureFormats BwPictureFormat
        {
            get => Settings.BwPictureFormat;
            set
            {
                Settings.BwPictureFormat = value;
                OnPropertyChanged("BwPictureFormat");
            }
        }

        public AbbyyBwPictureFormats BwPictureFormatLargeImage
        {
            get => Settings.BwPictureFormatLargeImage;
            set
            {
                Settings.BwPictureFormatLargeImage = value;
                OnPropertyChanged("BwPictureFormatLargeImage");
            }
        }

        public AbbyyExportScenarios Scenario
        {
            get => Settings.Scenario;
            set
            {
                Settings.Scenario = value;
                OnPropertyChanged("Scenario");
            }
        }

        public AbbyyExportScenarios ScenarioLargeImage
        {
            get => Settings.ScenarioLargeImage;
            set
            {
                Settings.ScenarioLargeImage = value;
                OnPropertyChanged("ScenarioLargeImage");
            }
        }

        /// <summary>
        /// The value is stored as given; no range check is made here.
        /// </summary>
        public int Resolution
        {
            get => Settings.Resolution;
            set
            {
                Settings.Resolution = value;
                OnPropertyChanged("Resolution");
            }
        }

        public int ResolutionLargeImage
        {
            get => Settings.ResolutionLargeImage;
            set
            {
                Settings.ResolutionLargeImage = value;
                OnPropertyChanged("ResolutionLargeImage");
            }
        }

        /// <summary>
        /// Stored without clamping, so any range limit must be applied where the settings are used.
        /// </summary>
        public int JpegQuality
        {
            get => Settings.JpegQuality;
            set
            {
                Settings.JpegQuality = value;
                OnPropertyChanged("JpegQuality");
            }
        }

        public int JpegQualityLargeImage
        {
            get => Settings.JpegQualityLargeImage;
            set
            {
                Settings.JpegQualityLargeImage = value;
                OnPropertyChanged("JpegQualityLargeImage");
            }
        }

        /// <summary>
        /// Plain and large-image forms of this flag are separate, so both must be set to apply it
        /// in both cases.
        /// </summary>
        public bool PreventTextPdfRegeneration
        {
            get => Settings.PreventTextPdfRegeneration;
            set
            {
                Settings.PreventTextPdfRegeneration = value;
                OnPropertyChanged("PreventTextPdfRegeneration");
            }
        }

        public bool PreventTextPdfRegenerationLargeImage
        {
            get => Settings.PreventTextPdfRegenerationLargeImage;
            set
            {
                Settings.PreventTextPdfRegenerationLargeImage = value;
                OnPropertyChanged("PreventTextPdfRegenerationLargeImage");
            }
        }

        /// <summary>
        /// Stored as a plain flag; no other property here changes when it is set.
        /// </summary>
        public bool IsForcePdfRegenerationOnGenerated
        {
            get => Settings.IsForcePdfRegenerationOnGenerated;
            set
            {
                Settings.IsForcePdfRegenerationOnGenerated = value;
                OnPropertyChanged("IsForcePdfRegenerationOnGenerated");
            }
        }

        public bool IsPdfUACompliance
        {
            get => Settings.IsPdfUACompliance;
            set
            {
                Settings.IsPdfUACompliance = value;
                OnPropertyChanged("IsPdfUACompliance");
            }
        }

        public bool IsAlternativeOnTagged
        {
            get => Settings.IsAlternativeOnTagged;
            set
            {
                Settings.IsAlternativeOnTagged = value;
                OnPropertyChanged("IsAlternativeOnTagged");
            }
        }

        /// <summary>
        /// IsAlternativeExport, IsAlternativeOnTagged and IsAlternativeLargeImage are independent
        /// flags, and setting one leaves the others unchanged.
        /// </summary>
        public bool IsAlternativeExport
        {
            get => Settings.IsAlternativeExport;
            set
            {
                Settings.IsAlternativeExport = value;
                OnPropertyChanged("IsAlternativeExport");
            }
        }

        public bool IsAlternativeLargeImage
        {
            get => Settings.IsAlternativeLargeImage;
            set
            {
                Settings.IsAlternativeLargeImage = value;
                OnPropertyChanged("IsAlternativeLargeImage");
            }
        }

        /// <summary>
        /// Each read asks EnumHelper again for the value and description pairs of ImageColorModes,
        /// which the ColorMode selector can list.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ColorModesList =>
            EnumHelper.GetAllValuesAndDescriptions<ImageColorModes>();

        public IEnumerable<KeyValuePair<string, string>> MrcModesList =>
            EnumHelper.GetAllValuesAndDescriptions<AbbyyMrcModes>();

        public IEnumerable<KeyValuePair<string, string>> ExportModesList =>
            EnumHelper.GetAllValuesAndDescriptions<AbbyyExportModes>();

        public IEnumerable<KeyValuePair<string, string>> ColorPictureFormatsList =>
            EnumHelper.GetAllValuesAndDescriptions<AbbyyColorPictureFormats>();

        public IEnumerable<KeyValuePair<string, string>> BwPictureFormatsList =>
            EnumHelper.GetAllValuesAndDescriptions<AbbyyBwPictureFormats>();

        /// <summary>
        /// Options for both Scenario and ScenarioLargeImage, which share the AbbyyExportScenarios
        /// type.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> ExportScenariosList =>
            EnumHelper.GetAllValuesAndDescriptions<AbbyyExportScenarios>();
    }
}
