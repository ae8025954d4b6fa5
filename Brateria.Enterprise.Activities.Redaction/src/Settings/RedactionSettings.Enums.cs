namespace Brateria.Enterprise.Activities.Redaction.Settings
{
    public enum RedactionMrcMode
    {
        Disabled,
        Always,
        Auto //When redaction then always MrcOn else MrcOff
    }
    public enum RedactionImageColorMode
    {
        Color,
        GrayScale,
        Mono
    }
    /// <summary>
    /// Values are explicit and do not follow declaration order. CCITT4 is 1 although listed last,
    /// so renumbering changes which format each number selects.
    /// </summary>
    public enum RedactionBwPictureFormat
    {
        /// <summary>
        /// PbaOutDefault
        /// ExportOnly
        /// </summary>
        Auto = 0,
        /// <summary>
        /// MonoJbig2 JbigOptions1 (bytes 0,0,0,0) // JBig2Options (0x0) /* none */
        /// NonPreview
        /// </summary>
        JBIG2 = 2,
        /// <summary>
        /// MonoJbig2 JbigOptions1 (bytes 127,0,0,0) // JBig2Options = 0x7F
        /// Lossless + LosslessManual
        /// </summary>
        JBIG2Lossless = 3,
        /// <summary>
        /// Mono1, CCITT4
        /// </summary>
        CCITT4 = 1
    }
    /// <summary>
    /// Values are explicit: Jpeg2000 is 1, Jpeg is 2, and no member uses 4.
    /// </summary>
    public enum RedactionColorPictureFormat
    {
        /// <summary>
        /// ExportScenario.MaxQuality -> Jpeg2000Rgb
        /// ExportScenario.MaxSpeed, Balanced, MinSize -> JpegRgb
        /// </summary>
        Auto = 0,
        /// <summary>
        /// JpegRgb
        /// </summary>
        Jpeg = 2,
        /// <summary>
        /// Jpeg2000Rgb
        /// </summary>
        Jpeg2000 = 1,
        /// <summary>
        /// LzwRgb
        /// </summary>
        Lzw = 3,
        /// <summary>
        /// ZipRgb
        /// </summary>
        Zip = 5 //ZipRgb //only non-preview
    }
    /// <summary>
    /// Values are implicit, so MaxQuality is 3, and inserting a member shifts later values.
    /// </summary>
    public enum RedactionExportScenario
    {
        MinSize,
        Balanced,
        MaxSpeed,
        MaxQuality//only MRC
    }
}
