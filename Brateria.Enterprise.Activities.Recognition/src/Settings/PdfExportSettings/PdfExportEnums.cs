/*
 * Choices for PDF export profiles, each value carrying a Description attribute with its display
 * text. The settings classes save these values as integers, so changing a number changes how saved
 * profiles are read.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Recognition.Settings.PdfExportSettings
{
    /// <summary>
    /// How a PDF export profile writes its PDF. Stored as an integer.
    /// </summary>
    public enum PdfExportTypes
    {
        /// <summary>
        /// PdfExportSettings maps Aspose to PdfExportTypeStandardSettings, and its getter reports
        /// Aspose for any type settings that are not the ABBYY ones.
        /// </summary>
        [Description("Standard")]
        Aspose = 0,
        [Description("Advanced (ABBYY)")]
        Abbyy = 1
    }

    /// <summary>
    /// Saved by PdfExportTypeSettings; None is 0, so unset settings mean no compliance format.
    /// </summary>
    public enum PdfComplianceFormats
    {
        [Description("None")]
        None = 0,
        [Description("PDF/A-1a")]
        PdfA1a = 1,
        [Description("PDF/A-1b")]
        PdfA1b = 2,
        [Description("PDF/UA-1")]
        PdfUA1 = 3,
    }

    /// <summary>
    /// Unset in the ABBYY settings constructor, so new settings start at Auto.
    /// </summary>
    public enum AbbyyMrcModes
    {
        [Description("Auto")]
        Auto = 0,
        [Description("Always")]
        Always = 1,
        [Description("Disabled")]
        Disabled = 2,
    }

    /// <summary>
    /// New ABBYY settings start at ImageOnText, the 0 value.
    /// </summary>
    public enum AbbyyExportModes
    {
        [Description("Image on text")]
        ImageOnText = 0,
        [Description("Text and pictures only")]
        TextAndPicturesOnly = 1,
        [Description("Text over image")]
        TextOverImage = 2,
    }

    /// <summary>
    /// Used for both the normal and the large-image color format; both start at Auto.
    /// </summary>
    public enum AbbyyColorPictureFormats
    {
        [Description("Auto")]
        Auto = 0,
        [Description("JPEG")]
        Jpeg = 1,
        [Description("JPEG 2000")]
        Jpeg2000 = 2,
        [Description("ZIP")]
        Zip = 3,
    }

    /// <summary>
    /// Used for both the normal and the large-image black-and-white format; both start at Auto.
    /// </summary>
    public enum AbbyyBwPictureFormats
    {
        [Description("Auto")]
        Auto = 0,
        [Description("CCITT4")]
        CCITT4 = 1,
        [Description("JBIG2")]
        JBIG2 = 2,
        [Description("JBIG2 lossless")]
        JBIG2Lossless = 3,
    }

    /// <summary>
    /// Used for both Scenario and ScenarioLargeImage; both start at Balanced.
    /// </summary>
    public enum AbbyyExportScenarios
    {
        [Description("Balanced")]
        Balanced = 0,
        [Description("Minimal size")]
        MinSize = 1,
        [Description("Maximal quality")]
        MaxQuality = 2,
        [Description("Maximal speed")]
        MaxSpeed = 3,
    }
}
