using System.Collections.Generic;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;

namespace Brateria.Enterprise.Activities.Extraction
{
    /// <summary>
    /// Reads values from a barcode recognition result. Each barcode is one line of the result
    /// (its decoded value with its position), so the patterns, region and exclusions are applied
    /// as for OCR text; barcodes have no anchors.
    /// </summary>
    public class BarcodeReader : OcrReader
    {
        public List<IAlternative> SearchRegex(OcrResult ocrResult, List<IExtractionPattern> patterns, Region region, List<IExtractionPattern> excludePatterns, bool ignoreEmptyAlternatives, int mediaIndex, bool stopOnFirst = false)
        {
            return SearchRegex(ocrResult, patterns, region, null, null, excludePatterns, ignoreEmptyAlternatives, mediaIndex, false, stopOnFirst);
        }
    }
}
