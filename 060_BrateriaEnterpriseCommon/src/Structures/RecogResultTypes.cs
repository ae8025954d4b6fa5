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

        // Other names the callers use for the OCR result (of a recognition profile or read from
        // the text layer of a document).
        OcrPageResult = Ocr,
        SearchResult = Ocr,
        NotSpecified = Ocr,
        Primary = Ocr,
        ImageToText = Ocr,
        Recognition = Ocr,
        Indexing = Ocr,
        ImageForKeywordRecognition = Ocr,
        NormalOCR = Ocr,
        WordZone = Ocr,
        FullRecog = Ocr,
        Remote = Ocr,
        Normal = Ocr,
        Success = Ocr,
    }
}
