/*
 * Holds the settings for an image cleanup step and writes them to and reads them from a custom XML
 * layout. CleanupSettings gathers scalar options (colour mode, rescale, resample and density
 * limits, rotation, an external command line) and one object per conversion or filter. SaveToXml
 * writes the scalars as child elements and then asks each sub-object for its own element, while
 * LoadFromXml reads everything back by element name into the same instance. The predefined process
 * object and its type are kept in step by two property setters, so the type must be loaded before
 * the process reads its element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Predefined;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.ConfigurationMetadata;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;

namespace Brateria.Enterprise.Activities.ImageCleanup.Settings
{
    [Serializable]
    public class CleanupSettings : SettingsProfile
    {
        /// <summary>
        /// Creates every conversion and filter object up front, because SaveToXml and LoadFromXml
        /// call into each of them without a null check, so they must stay non-null.
        /// PredefinedProcess stays null until a type is chosen.
        /// </summary>
        public CleanupSettings()
        {
            ConvertMonoSettings = new ConvertMonoSettings();
            ConvertGrayScaleSettings = new ConvertGrayScaleSettings();
            Rotation = 0;
            BlackBorderRemoval = new BlackBorderRemoval();
            Deshade = new Deshade();
            Deskew = new Deskew();
            Despeckle = new Despeckle();
            HorLineRemoval = new HorLineRemoval();
            StreakRemoval = new StreakRemoval();
            VertLineRemoval = new VertLineRemoval();
        }

        [ConfigurationHelp("Converts the image to the selected colour mode.")]
        public ImageColorModes ImageColorMode { get; set; }

        [ConfigurationHelp("Detailed conversion settings used when converting an image to greyscale.", DependsOn = nameof(ImageColorMode))]
        public ConvertGrayScaleSettings ConvertGrayScaleSettings { get; set; }

        [ConfigurationHelp("Detailed conversion settings used when converting an image to monochrome.", DependsOn = nameof(ImageColorMode))]
        public ConvertMonoSettings ConvertMonoSettings { get; set; }

        [ConfigurationHelp("Scales the image to this percentage of its current dimensions. Use 100 to keep the current size.", Unit = "%", Example = "100")]
        public int RescalePerc { get; set; }

        [ConfigurationHelp("Maximum output width in pixels. Use zero to leave the width unrestricted.", Unit = "pixels")]
        public int RescaleMaxWidth { get; set; }

        [ConfigurationHelp("Maximum output height in pixels. Use zero to leave the height unrestricted.", Unit = "pixels")]
        public int RescaleMaxHeight { get; set; }

        [ConfigurationHelp("Upper DPI boundary used when resampling image pixels. Set both resampling limits to zero to disable resampling.", Unit = "DPI")]
        public int ResampleDpiUpperLimit { get; set; }

        [ConfigurationHelp("Lower DPI boundary used when resampling image pixels. Set both resampling limits to zero to disable resampling.", Unit = "DPI")]
        public int ResampleDpiLowerLimit { get; set; }

        [ConfigurationHelp("Upper DPI boundary for adjusting the image-density metadata without changing pixels or file size. Set both density limits to zero to disable.", Unit = "DPI")]
        public int DensityDpiUpperLimit { get; set; }

        [ConfigurationHelp("Lower DPI boundary for adjusting the image-density metadata without changing pixels or file size. Set both density limits to zero to disable.", Unit = "DPI")]
        public int DensityDpiLowerLimit { get; set; }

        [ConfigurationHelp("Clockwise angle by which the image is rotated.", Unit = "degrees", Example = "90")]
        public int Rotation { get; set; }

        [ConfigurationHelp("Full path of the external application used for command-line image cleanup.", RequiredWhen = "CleanupProcess is CommandLine")]
        public string CmdLineFileName { get; set; }

        [ConfigurationHelp("Arguments passed to the external cleanup application. Use {INFILE} and {OUTFILE} for the corresponding input and output paths.", DependsOn = nameof(CmdLineFileName))]
        public string CmdLineArgs { get; set; }

        [ConfigurationHelp("Selects internal cleanup, an external command-line application, or a predefined cleanup process.")]
        public CleanupProcess CleanupProcess { get; set; }

        /// <summary>
        /// Assigning an instance copies its PredefinedProcessType into the backing field, so the
        /// type follows whatever object is set. Since PredefinedProcessType is XmlIgnore, under
        /// XmlSerializer the type is restored only through this setter.
        /// </summary>
        [ConfigurationHelp("Resolved settings for the selected predefined process. Configure PredefinedProcessType to choose the implementation.")]
        public PredefinedProcess PredefinedProcess
        {
            get => _predefinedProcess;
            set
            {
                _predefinedProcess = value;
                // Assigning null leaves the recorded type as it was.
                if (value != null)
                    _predefinedProcessType = value.PredefinedProcessType;
            }
        }

        [XmlIgnore]
        [ConfigurationHelp("Predefined cleanup process executed before the remaining internal cleanup operations.", DependsOn = nameof(CleanupProcess))]
        public PredefinedProcessTypes PredefinedProcessType
        {
            get => _predefinedProcessType;
            set
            {
                // Only a change of type builds a new object. Setting LZW_Contrast while it is
                // already current keeps the existing instance and its loaded values. Switching
                // from None to LZW_Contrast creates a PredefLzwContrast with Contrast 50, MidPoint
                // 65, CompressionQuality 30 and Depth 1, and switching to None drops it.
                if (_predefinedProcessType != value)
                {
                    _predefinedProcessType = value;
                    // The PredefinedProcess setter writes the type field directly with the same
                    // value, so the two setters do not call each other in a loop.
                    PredefinedProcess = _predefinedProcessType switch
                    {
                        PredefinedProcessTypes.None => null,
                        PredefinedProcessTypes.LZW_Contrast => new PredefLzwContrast ( ),
                        _ => throw new NotImplementedException("Unknown ocr engine type: " + _predefinedProcessType)
                    };
                }
            }
        }

        [ConfigurationHelp("Settings for detecting and removing black page borders.")]
        public BlackBorderRemoval BlackBorderRemoval { get; set; }
        [ConfigurationHelp("Settings for removing shaded image regions.")]
        public Deshade Deshade { get; set; }
        [ConfigurationHelp("Settings for straightening skewed images.")]
        public Deskew Deskew { get; set; }
        [ConfigurationHelp("Settings for removing isolated speckles.")]
        public Despeckle Despeckle { get; set; }
        [ConfigurationHelp("Settings for removing horizontal lines.")]
        public HorLineRemoval HorLineRemoval { get; set; }
        [ConfigurationHelp("Settings for removing image streaks.")]
        public StreakRemoval StreakRemoval { get; set; }
        [ConfigurationHelp("Settings for removing vertical lines.")]
        public VertLineRemoval VertLineRemoval { get; set; }

        /// <summary>
        /// Enums are written as their integer values so LoadFromXml can cast them back. Each
        /// sub-object then appends its own child element after the scalars.
        /// </summary>
        public override XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType ().FullName);
            // SaveBaseToXml returns the element that later children are appended to, so its result
            // replaces x.
            x = SaveBaseToXml(xml, x);
            var el = xml.CreateElement(nameof(CleanupProcess));
            // Because the number is stored rather than the name, renumbering an enum member
            // changes the meaning of saved files.
            el.InnerText = ((int)CleanupProcess).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(PredefinedProcessType));
            el.InnerText = ((int)PredefinedProcessType).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(ImageColorMode));
            el.InnerText = ((int)ImageColorMode).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(RescalePerc));
            el.InnerText = RescalePerc.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(RescaleMaxWidth));
            el.InnerText = RescaleMaxWidth.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(RescaleMaxHeight));
            el.InnerText = RescaleMaxHeight.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(Rotation));
            el.InnerText = Rotation.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(ResampleDpiUpperLimit));
            el.InnerText = ResampleDpiUpperLimit.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(ResampleDpiLowerLimit));
            el.InnerText = ResampleDpiLowerLimit.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(DensityDpiUpperLimit));
            el.InnerText = DensityDpiUpperLimit.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(DensityDpiLowerLimit));
            el.InnerText = DensityDpiLowerLimit.ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(CmdLineFileName));
            el.InnerText = CmdLineFileName;
            x.AppendChild(el);
            el = xml.CreateElement(nameof(CmdLineArgs));
            el.InnerText = CmdLineArgs;
            x.AppendChild(el);
            // The predefined element is written only when an instance exists; on load,
            // PredefinedProcessType decides whether one is created to read it.
            if (PredefinedProcess != null)
                x.AppendChild(PredefinedProcess.SaveToXml(xml));
            // Sub-object elements are found again by name, so their order here need not match the
            // load order.
            x.AppendChild(ConvertGrayScaleSettings.SaveToXml(xml));
            x.AppendChild(ConvertMonoSettings.SaveToXml(xml));
            x.AppendChild(BlackBorderRemoval.SaveToXml(xml));
            x.AppendChild(Deshade.SaveToXml(xml));
            x.AppendChild(Deskew.SaveToXml(xml));
            x.AppendChild(Despeckle.SaveToXml(xml));
            x.AppendChild(HorLineRemoval.SaveToXml(xml));
            x.AppendChild(StreakRemoval.SaveToXml(xml));
            x.AppendChild(VertLineRemoval.SaveToXml(xml));
            return x;
        }
        /// <summary>
        /// Reads every value back into this instance from child elements of xn and returns the same
        /// object. optional is passed unchanged to every read.
        /// </summary>
        public override ISettingsObject LoadFromXml(XmlNode xn, bool optional)
        {
            LoadBaseToXml(xn);
            CleanupProcess       = (CleanupProcess)SettingsLoader.LoadInteger(xn, nameof(CleanupProcess), optional);
            // This must run before the next line, because setting the type creates or discards the
            // PredefLzwContrast instance that then reads its own child element. With type None the
            // process stays null and the null-conditional call skips the read.
            PredefinedProcessType       = (PredefinedProcessTypes)SettingsLoader.LoadInteger(xn, nameof(PredefinedProcessType), optional);
            // xn is the parent element; the process selects its own child by type name.
            PredefinedProcess?.LoadFromXml ( xn, optional );
            ImageColorMode       = (ImageColorModes)SettingsLoader.LoadInteger(xn, nameof(ImageColorMode), optional);
            RescalePerc          = SettingsLoader.LoadInteger(xn, nameof(RescalePerc), optional);
            RescaleMaxWidth      = SettingsLoader.LoadInteger(xn, nameof(RescaleMaxWidth), optional);
            RescaleMaxHeight     = SettingsLoader.LoadInteger(xn, nameof(RescaleMaxHeight), optional);
            ResampleDpiUpperLimit= SettingsLoader.LoadInteger(xn, nameof(ResampleDpiUpperLimit), optional);
            ResampleDpiLowerLimit= SettingsLoader.LoadInteger(xn, nameof(ResampleDpiLowerLimit), optional);
            DensityDpiUpperLimit = SettingsLoader.LoadInteger(xn, nameof(DensityDpiUpperLimit), optional);
            DensityDpiLowerLimit = SettingsLoader.LoadInteger(xn, nameof(DensityDpiLowerLimit), optional);
            Rotation             = SettingsLoader.LoadInteger(xn, nameof(Rotation), optional);
            CmdLineFileName      = SettingsLoader.LoadString(xn, nameof(CmdLineFileName), optional);
            CmdLineArgs          = SettingsLoader.LoadString(xn, nameof(CmdLineArgs), optional);
            // The existing instances load into themselves, and ConvertMonoSettings and the filters
            // look up their child element by name, so the order differing from SaveToXml does no
            // harm.
            ConvertMonoSettings = ConvertMonoSettings.LoadFromXml(xn, optional);
            ConvertGrayScaleSettings = ConvertGrayScaleSettings.LoadFromXml(xn, optional);
            // The filter LoadFromXml is declared to return BaseFilter, so the result is cast back
            // to the property type. Deskew and Despeckle return the instance itself.
            BlackBorderRemoval = BlackBorderRemoval.LoadFromXml(xn, optional) as BlackBorderRemoval;
            Deshade = Deshade.LoadFromXml(xn, optional) as Deshade;
            Deskew = Deskew.LoadFromXml(xn, optional) as Deskew;
            Despeckle = Despeckle.LoadFromXml(xn, optional) as Despeckle;
            HorLineRemoval = HorLineRemoval.LoadFromXml(xn, optional) as HorLineRemoval;
            StreakRemoval = StreakRemoval.LoadFromXml(xn, optional) as StreakRemoval;
            VertLineRemoval = VertLineRemoval.LoadFromXml(xn, optional) as VertLineRemoval;
            
            return this;
        }

        /// <summary>
        /// These backing fields are kept in step by the PredefinedProcess and PredefinedProcessType
        /// setters.
        /// </summary>
        private PredefinedProcess _predefinedProcess;
        private PredefinedProcessTypes _predefinedProcessType;
    }

    /// <summary>
    /// Carries no values: SaveToXml writes an empty ConvertGrayScaleSettings element, LoadFromXml
    /// returns the instance unchanged, and Validate reports nothing.
    /// </summary>
    [Serializable]
    public class ConvertGrayScaleSettings : IValidate
    {
        public XmlElement SaveToXml(XmlDocument xml)
        {
            return xml.CreateElement(nameof(ConvertGrayScaleSettings));
        }
        public ConvertGrayScaleSettings LoadFromXml(XmlNode xn, bool optional)
        {
            return this;
        }
        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {

            var rc = new List<ValidateResult>();
            return rc;
        }

    }

    /// <summary>
    /// Saves and loads its two values under a child element named after its runtime type, so both
    /// methods address the same element. LoadFromXml receives the parent element, not its own.
    /// </summary>
    [Serializable]
    public class ConvertMonoSettings : IValidate
    { 
        public MonoConversionModes MonoConversionMode { get; set; }
        public int ThresholdPerc { get; set; }
        public XmlElement SaveToXml(XmlDocument xml)
        {
            XmlElement x = xml.CreateElement(GetType ().Name);

            var el = xml.CreateElement(nameof(MonoConversionMode));
            el.InnerText = ((int)MonoConversionMode).ToString();
            x.AppendChild(el);
            el = xml.CreateElement(nameof(ThresholdPerc));
            el.InnerText = ThresholdPerc.ToString();
            x.AppendChild(el);
            return x;
        }
        public ConvertMonoSettings LoadFromXml(XmlNode xn, bool optional)
        {
 
            // With a bare name, SelectSingleNode returns the first child element of that name, or
            // null when there is none.
            var xnThisNode = xn.SelectSingleNode(GetType().Name);
            MonoConversionMode       = (MonoConversionModes)SettingsLoader.LoadInteger(xnThisNode, nameof(MonoConversionMode), optional);
            ThresholdPerc          = SettingsLoader.LoadInteger(xnThisNode, nameof(ThresholdPerc), optional);
           
            return this;
        }
        public virtual List<ValidateResult> Validate(List<Guid> parentIds)
        {

            var rc = new List<ValidateResult>();
            return rc;
        }

    }

}
