/*
 * Holds the engine's own enum and number values for one PDF export, with no checks or logic. Every
 * property can be set freely, and any property left unset reads as its enum's zero value, 0 or
 * false.
 */
using FREngine;

namespace Brateria.Enterprise.Activities.Recognition.Engines
{
    /// <summary>
    /// The values of an ABBYY PDF export as the engine names them; built from a
    /// PdfExportTypeAbbyySettings through AbbyyPdfExportSettingsMappings.
    /// </summary>
    public class AbbyyPdfExportSettings
    {
        public PictureColorityModeEnum ColorMode { get; set; }
        public PDFMRCModeEnum MRCMode { get; set; }
        public PDFExportModeEnum ExportMode { get; set; }
        public PDFExportScenarioEnum Scenario { get; set; }
        /// <summary>
        /// The LargeImage properties (scenario, JPEG quality, resolution and both picture formats)
        /// form a second set beside the same-named properties without the suffix; the class holds
        /// both sets and chooses neither.
        /// </summary>
        public PDFExportScenarioEnum ScenarioLargeImage { get; set; }
        public PDFVersionEnum PdfCompliance { get; set; }
        public int JpegQuality { get; set; }
        public int JpegQualityLargeImage { get; set; }
        public int Resolution { get; set; }
        public int ResolutionLargeImage { get; set; }
        public ColorPictureFormatsEnum ColorPictureFormat { get; set; }
        public ColorPictureFormatsEnum ColorPictureFormatLargeImage { get; set; }
        public BwPictureFormatsEnum BwPictureFormat { get; set; }
        public BwPictureFormatsEnum BwPictureFormatLargeImage { get; set; }
        public bool PreventTextPdfRegeneration { get; set; }
        public bool IsForcePdfRegenerationOnGenerated { get; set; }
        public bool IsAlternativeExport { get; set; }
        public bool IsAlternativeLargeImage { get; set; }
        public bool IsPdfUACompliance { get; set; }
        public bool IsAlternativeOnTagged { get; set; }
    }
}
