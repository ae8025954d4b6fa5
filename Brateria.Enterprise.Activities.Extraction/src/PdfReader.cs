using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Aspose.BarCode.BarCodeRecognition;
using Aspose.Pdf;
using Aspose.Pdf.Facades;
using Aspose.Pdf.Text;
using Path = System.IO.Path;
using Document = Aspose.Pdf.Document;
using Page = Aspose.Pdf.Page;

namespace Brateria.Enterprise.Activities.Extraction;

public class PdfReader : BaseTextReader
{
    /// <summary>
    /// Returns true as soon as any page yields non-empty flattened text, so image-only documents
    /// give false. Each visited page is disposed whether or not it returns.
    /// </summary>
    public bool IsPdfImageAndText(Document doc)
    {
        foreach (Page page in doc.Pages)
        {
            TextAbsorber textAbsorber = new TextAbsorber(new TextExtractionOptions(TextExtractionOptions.TextFormattingMode.Flatten));
            page.Accept(textAbsorber);
            if (!string.IsNullOrEmpty(textAbsorber.Text))
            {
                page.Dispose();
                return true;
            }

            page.Dispose();
        }

        return false;
    }

    public bool IsPdfImageAndText(string sPdf)
    {
        bool result;
        // The extension check ignores case. Any other extension gives false without opening the
        // file.
        if (Path.GetExtension(sPdf.ToLower()).Equals(".pdf"))
        {
            using (Document doc = new Document(sPdf))
            {
                result = IsPdfImageAndText(doc);
            }
        }
        else
        {
            return false;
        }

        return result;
    }



    /// <summary>
    /// Returns null for an empty name or a non-PDF extension. Only Code39 symbols are decoded, and
    /// images are read in order from page 1.
    /// </summary>
    public List<IAlternative> SearchBarcode(string fileName, List<IExtractionPattern> patterns, Region region)
    {
        List<IAlternative> alternatives = new List<IAlternative>();

        // Check if the file name is empty or not a PDF file
        if (string.IsNullOrEmpty(fileName) || !Path.GetExtension(fileName.ToLower()).Equals(".pdf"))
        {
            return null;
        }

        // Create a new PDF extractor
        PdfExtractor pdfExtractor = new PdfExtractor();

        // Bind the PDF file to the extractor
        pdfExtractor.BindPdf(fileName);

        // Set the starting page
        pdfExtractor.StartPage = 1;

        // Extract images from the PDF
        Console.WriteLine("Extracting images.....");
        // ExtractImage must run before HasNextImage and GetNextImage can walk the images.
        pdfExtractor.ExtractImage();

        // Iterate through each image
        while (pdfExtractor.HasNextImage())
        {
            Console.WriteLine("Getting next image....");

            // Create a memory stream to store the current image
            MemoryStream ms = new MemoryStream();

            // Get the next image and save it to the memory stream
            pdfExtractor.GetNextImage(ms);

            // Set the position of the memory stream to the beginning
            ms.Position = 0;

            // The stream was rewound above because writing the image leaves its position at the
            // end. Without that, the reader would start past the image data.
            Console.WriteLine("Recognizing barcode....");

            // Create a new barcode reader with the memory stream and decode type
            using (BarCodeReader reader = new BarCodeReader(ms, DecodeType.Code39))
            {
                // Read the barcodes from the image
                foreach (BarCodeResult barcode in reader.ReadBarCodes())
                {
                    // Display the barcode text and symbology
                    Console.WriteLine("Codetext found: " + barcode.CodeText + ", Symbology: " + barcode.CodeTypeName);
                }
            }
        }

        return alternatives;
    }



    public override (List<IAlternative>, OcrResult) SearchRegex(string fileName,
        List<IExtractionPattern> patterns,
        Region region,
        bool ignoreEmptyAlternatives,
        bool stopOnFirst)
    {
        // This reader does not support pattern search, so every call throws.
        throw new Exception("Should not be used");
    }


    /// <summary>
    /// A null ocrSettings gives an empty ProfileId.
    /// </summary>
    public OcrResult ExtractWords(string fileName, bool adjustZones, OcrSettings ocrSettings)
    {
        OcrResult allPages = new OcrResult()
        {
            MediaFileName = fileName,
            ProfileId = ocrSettings?.Id ?? Guid.Empty,
            ResultType = RecogResultTypes.Ocr
        };

        // The full name is needed because this class has the same name.
        Brateria.Enterprise.Activities.Recognition.PdfReader reader = new Recognition.PdfReader(ocrSettings);
        return reader.ExtractWords(fileName, allPages, false);
    }
}
