/*
 * ABBYY PDF export settings with a separate large-image value for most options. SaveToXml lets the
 * base create the element named after this type and write the OCR link and compliance format, then
 * appends each own field through Append. Loading goes through the base LoadFromXml, which finds
 * that element by type name and calls LoadValues; the override reads the base fields first and
 * then its own. Enums are written and read as integers, booleans through bool.ToString.
 */
using System;
using System.Xml;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings
{
    /// <summary>
    /// PDF export through ABBYY, with separate values for large images. All enums are stored as
    /// integers.
    /// </summary>
    [Serializable]
    public class PdfExportTypeAbbyySettings : PdfExportTypeSettings
    {
        public PdfExportTypeAbbyySettings()
        {
            // PdfExportType is neither saved nor loaded, so this constructor is the only place it
            // is set for ABBYY settings.
            PdfExportType = PdfExportTypes.Abbyy;
            // The enum properties not set here start at their 0 value, e.g. MrcMode Auto and
            // Scenario Balanced.
            ColorMode = ImageColorModes.Color;
            // Large images get lower defaults: JPEG quality 70 against 50, resolution 300 against
            // 150.
            JpegQuality = 70;
            JpegQualityLargeImage = 50;
            Resolution = 300;
            ResolutionLargeImage = 150;
        }

        /// <summary>
        /// Taken from the image cleanup settings' color modes and saved as its integer value.
        /// </summary>
        public ImageColorModes ColorMode { get; set; }
        public AbbyyMrcModes MrcMode { get; set; }
        public AbbyyExportModes ExportMode { get; set; }
        public AbbyyExportScenarios Scenario { get; set; }
        /// <summary>
        /// Each LargeImage property is saved and loaded under its own element, independent of its
        /// normal-size twin.
        /// </summary>
        public AbbyyExportScenarios ScenarioLargeImage { get; set; }
        public AbbyyColorPictureFormats ColorPictureFormat { get; set; }
        public AbbyyColorPictureFormats ColorPictureFormatLargeImage { get; set; }
        public AbbyyBwPictureFormats BwPictureFormat { get; set; }
        public AbbyyBwPictureFormats BwPictureFormatLargeImage { get; set; }
        /// <summary>
        /// No range check on set or load; a loaded value replaces the default, e.g. 70.
        /// </summary>
        public int JpegQuality { get; set; }
        public int JpegQualityLargeImage { get; set; }
        public int Resolution { get; set; }
        public int ResolutionLargeImage { get; set; }
        public bool PreventTextPdfRegeneration { get; set; }
        public bool PreventTextPdfRegenerationLargeImage { get; set; }
        public bool IsForcePdfRegenerationOnGenerated { get; set; }
        public bool IsAlternativeExport { get; set; }
        public bool IsAlternativeLargeImage { get; set; }
        public bool IsPdfUACompliance { get; set; }
        public bool IsAlternativeOnTagged { get; set; }

        public override XmlElement SaveToXml(XmlDocument xml)
        {
            // Calling base first puts OcrSettingsId and PdfComplianceFormat in the element before
            // this class's fields.
            XmlElement x = base.SaveToXml(xml);
            // Enums are cast to int so the saved text is a number, e.g. Color mode saved as its
            // integer value.
            Append(xml, x, nameof(ColorMode), ((int)ColorMode).ToString());
            Append(xml, x, nameof(MrcMode), ((int)MrcMode).ToString());
            Append(xml, x, nameof(ExportMode), ((int)ExportMode).ToString());
            Append(xml, x, nameof(Scenario), ((int)Scenario).ToString());
            Append(xml, x, nameof(ScenarioLargeImage), ((int)ScenarioLargeImage).ToString());
            Append(xml, x, nameof(ColorPictureFormat), ((int)ColorPictureFormat).ToString());
            Append(xml, x, nameof(ColorPictureFormatLargeImage), ((int)ColorPictureFormatLargeImage).ToString());
            Append(xml, x, nameof(BwPictureFormat), ((int)BwPictureFormat).ToString());
            Append(xml, x, nameof(BwPictureFormatLargeImage), ((int)BwPictureFormatLargeImage).ToString());
            Append(xml, x, nameof(JpegQuality), JpegQuality.ToString());
            Append(xml, x, nameof(JpegQualityLargeImage), JpegQualityLargeImage.ToString());
            Append(xml, x, nameof(Resolution), Resolution.ToString());
            Append(xml, x, nameof(ResolutionLargeImage), ResolutionLargeImage.ToString());
            // bool.ToString writes "True" or "False".
            Append(xml, x, nameof(PreventTextPdfRegeneration), PreventTextPdfRegeneration.ToString());
            Append(xml, x, nameof(PreventTextPdfRegenerationLargeImage), PreventTextPdfRegenerationLargeImage.ToString());
            Append(xml, x, nameof(IsForcePdfRegenerationOnGenerated), IsForcePdfRegenerationOnGenerated.ToString());
            Append(xml, x, nameof(IsAlternativeExport), IsAlternativeExport.ToString());
            Append(xml, x, nameof(IsAlternativeLargeImage), IsAlternativeLargeImage.ToString());
            Append(xml, x, nameof(IsPdfUACompliance), IsPdfUACompliance.ToString());
            Append(xml, x, nameof(IsAlternativeOnTagged), IsAlternativeOnTagged.ToString());
            return x;
        }

        /// <summary>
        /// Receives this type's own element, already selected by the base LoadFromXml; if that
        /// element is missing, this never runs and the constructor defaults stay.
        /// </summary>
        protected override void LoadValues(XmlNode xn, bool optional)
        {
            // The base reads OcrSettingsId and PdfComplianceFormat with optional fixed to true.
            base.LoadValues(xn, optional);
            // Every field here passes the caller's optional flag, and the casts do no range check.
            ColorMode = (ImageColorModes)SettingsLoader.LoadInteger(xn, nameof(ColorMode), optional);
            MrcMode = (AbbyyMrcModes)SettingsLoader.LoadInteger(xn, nameof(MrcMode), optional);
            ExportMode = (AbbyyExportModes)SettingsLoader.LoadInteger(xn, nameof(ExportMode), optional);
            Scenario = (AbbyyExportScenarios)SettingsLoader.LoadInteger(xn, nameof(Scenario), optional);
            ScenarioLargeImage = (AbbyyExportScenarios)SettingsLoader.LoadInteger(xn, nameof(ScenarioLargeImage), optional);
            ColorPictureFormat = (AbbyyColorPictureFormats)SettingsLoader.LoadInteger(xn, nameof(ColorPictureFormat), optional);
            ColorPictureFormatLargeImage = (AbbyyColorPictureFormats)SettingsLoader.LoadInteger(xn, nameof(ColorPictureFormatLargeImage), optional);
            BwPictureFormat = (AbbyyBwPictureFormats)SettingsLoader.LoadInteger(xn, nameof(BwPictureFormat), optional);
            BwPictureFormatLargeImage = (AbbyyBwPictureFormats)SettingsLoader.LoadInteger(xn, nameof(BwPictureFormatLargeImage), optional);
            JpegQuality = SettingsLoader.LoadInteger(xn, nameof(JpegQuality), optional);
            JpegQualityLargeImage = SettingsLoader.LoadInteger(xn, nameof(JpegQualityLargeImage), optional);
            Resolution = SettingsLoader.LoadInteger(xn, nameof(Resolution), optional);
            ResolutionLargeImage = SettingsLoader.LoadInteger(xn, nameof(ResolutionLargeImage), optional);
            PreventTextPdfRegeneration = SettingsLoader.LoadBoolean(xn, nameof(PreventTextPdfRegeneration), optional);
            PreventTextPdfRegenerationLargeImage = SettingsLoader.LoadBoolean(xn, nameof(PreventTextPdfRegenerationLargeImage), optional);
            IsForcePdfRegenerationOnGenerated = SettingsLoader.LoadBoolean(xn, nameof(IsForcePdfRegenerationOnGenerated), optional);
            IsAlternativeExport = SettingsLoader.LoadBoolean(xn, nameof(IsAlternativeExport), optional);
            IsAlternativeLargeImage = SettingsLoader.LoadBoolean(xn, nameof(IsAlternativeLargeImage), optional);
            IsPdfUACompliance = SettingsLoader.LoadBoolean(xn, nameof(IsPdfUACompliance), optional);
            IsAlternativeOnTagged = SettingsLoader.LoadBoolean(xn, nameof(IsAlternativeOnTagged), optional);
        }

        /// <summary>
        /// Adds one child element with the given name and text to x.
        /// </summary>
        private static void Append(XmlDocument xml, XmlElement x, string name, string value)
        {
            var el = xml.CreateElement(name);
            el.InnerText = value;
            x.AppendChild(el);
        }
    }
}
