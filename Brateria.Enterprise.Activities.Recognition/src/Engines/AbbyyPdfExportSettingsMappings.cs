/*
 * Translates each setting of a PDF export profile into the matching engine enum value, with one
 * switch expression per setting. The color, MRC, export mode and compliance methods each read one
 * property of the whole profile. The scenario and picture format methods take the bare value, so
 * one method serves both a normal and a large-image value. Every method except the compliance one
 * throws on a value it has no case for.
 */
using System;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings;
using FREngine;

namespace Brateria.Enterprise.Activities.Recognition.Engines
{
    /// <summary>
    /// Turns the values of a PDF export profile into the engine's values. A value without a case
    /// throws instead of reaching the engine.
    /// </summary>
    public static class AbbyyPdfExportSettingsMappings
    {
        /// <summary>
        /// For example, ColorMode GrayScale gives PCM_Grayscale. A value cast from an undefined
        /// number, say 7, throws "Unhandled color mode: 7", because an enum value without a name
        /// prints as its number.
        /// </summary>
        public static PictureColorityModeEnum ToAbbyyColorMode(PdfExportTypeAbbyySettings settings) => settings.ColorMode switch
        {
            ImageColorModes.Color => PictureColorityModeEnum.PCM_Color,
            ImageColorModes.GrayScale => PictureColorityModeEnum.PCM_Grayscale,
            ImageColorModes.Mono => PictureColorityModeEnum.PCM_BlackWhite,
            _ => throw new Exception("Unhandled color mode: " + settings.ColorMode)
        };

        /// <summary>
        /// Each failure here is a plain Exception rather than a narrower type, so only a handler
        /// for Exception itself catches it; its message names the rejected value.
        /// </summary>
        public static PDFMRCModeEnum ToAbbyyMrcMode(PdfExportTypeAbbyySettings settings) => settings.MrcMode switch
        {
            AbbyyMrcModes.Always => PDFMRCModeEnum.MRCM_MrcAlways,
            AbbyyMrcModes.Auto => PDFMRCModeEnum.MRCM_MrcAuto,
            AbbyyMrcModes.Disabled => PDFMRCModeEnum.MRCM_MrcDisabled,
            _ => throw new Exception("Unhandled MRC mode: " + settings.MrcMode)
        };

        public static PDFExportModeEnum ToAbbyyExportMode(PdfExportTypeAbbyySettings settings) => settings.ExportMode switch
        {
            AbbyyExportModes.ImageOnText => PDFExportModeEnum.PET_ImageOnText,
            AbbyyExportModes.TextAndPicturesOnly => PDFExportModeEnum.PET_TextAndPictures,
            AbbyyExportModes.TextOverImage => PDFExportModeEnum.PET_TextOverImage,
            _ => throw new Exception("Unhandled export mode: " + settings.ExportMode)
        };

        /// <summary>
        /// Takes the scenario value itself, so the caller can pass either the normal or the
        /// large-image scenario through this one method.
        /// </summary>
        public static PDFExportScenarioEnum ToAbbyyScenario(AbbyyExportScenarios scenario) => scenario switch
        {
            AbbyyExportScenarios.MinSize => PDFExportScenarioEnum.PDFESC_ExportScenarioMinSize,
            AbbyyExportScenarios.Balanced => PDFExportScenarioEnum.PDFESC_ExportScenarioBalanced,
            AbbyyExportScenarios.MaxQuality => PDFExportScenarioEnum.PDFESC_ExportScenarioMaxQuality,
            AbbyyExportScenarios.MaxSpeed => PDFExportScenarioEnum.PDFESC_ExportScenarioMaxSpeed,
            _ => throw new Exception("Unhandled export scenario: " + scenario)
        };

        /// <summary>
        /// This is the only mapping without a throwing default: PdfA1a and PdfA1b map to their
        /// engine versions, and every other format, including an undefined value, becomes
        /// PDFVN_Auto.
        /// </summary>
        public static PDFVersionEnum ToAbbyyPdfCompliance(PdfExportTypeAbbyySettings settings) => settings.PdfComplianceFormat switch
        {
            PdfComplianceFormats.PdfA1a => PDFVersionEnum.PDFVN_PDFA1a,
            PdfComplianceFormats.PdfA1b => PDFVersionEnum.PDFVN_PDFA1b,
            _ => PDFVersionEnum.PDFVN_Auto
        };

        /// <summary>
        /// Zip has no engine value of that name and is handed to the engine as Flate.
        /// </summary>
        public static ColorPictureFormatsEnum ToAbbyyColorPictureFormat(AbbyyColorPictureFormats format) => format switch
        {
            AbbyyColorPictureFormats.Auto => ColorPictureFormatsEnum.AutoFormat,
            AbbyyColorPictureFormats.Jpeg => ColorPictureFormatsEnum.Jpeg,
            AbbyyColorPictureFormats.Jpeg2000 => ColorPictureFormatsEnum.Jpeg2000,
            AbbyyColorPictureFormats.Zip => ColorPictureFormatsEnum.Flate,
            _ => throw new Exception("Unhandled color picture format: " + format)
        };

        /// <summary>
        /// CCITT4 has no engine value of that name and is handed to the engine as Raw.
        /// </summary>
        public static BwPictureFormatsEnum ToAbbyyBwPictureFormat(AbbyyBwPictureFormats format) => format switch
        {
            AbbyyBwPictureFormats.Auto => BwPictureFormatsEnum.AutoFormat,
            AbbyyBwPictureFormats.CCITT4 => BwPictureFormatsEnum.Raw,
            AbbyyBwPictureFormats.JBIG2 => BwPictureFormatsEnum.Jbig2,
            AbbyyBwPictureFormats.JBIG2Lossless => BwPictureFormatsEnum.Jbig2Lossless,
            _ => throw new Exception("Unhandled BW picture format: " + format)
        };
    }
}
