namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Kinds of recognition result produced by the engines.
    /// </summary>
    public enum RecogResultTypes
    {
        /// <summary>
        /// OCR result
        /// </summary>
        Ocr,
        /// <summary>
        /// Barcode result
        /// </summary>
        Barcode,
        /// <summary>
        /// Zonal OCR result
        /// </summary>
        Zone,
    }
}
