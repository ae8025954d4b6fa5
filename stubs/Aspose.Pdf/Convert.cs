// Stand-in for Aspose.Pdf: Document.Convert and Save with a SaveFormat. PDFsharp writes plain PDF of the
// version asked for; conversion to PDF/A or PDF/UA, and saving to other formats, are not supported.
namespace Aspose.Pdf
{
    public enum PdfFormat
    {
        PDF_A_1A = 0,
        PDF_A_1B = 1,
        PDF_A_2A = 2,
        PDF_A_3A = 3,
        PDF_A_2B = 4,
        PDF_A_2U = 5,
        PDF_A_3B = 6,
        PDF_A_3U = 7,
        v_1_3 = 8,
        v_1_4 = 9,
        v_1_5 = 10,
        v_1_6 = 11,
        v_1_7 = 12,
        PDF_UA_1 = 16
    }

    public enum ConvertErrorAction
    {
        Delete = 0,
        None = 1
    }

    public enum SaveFormat
    {
        Pdf = 0,
        Doc = 1,
        Xps = 2,
        Html = 3,
        Xml = 4,
        TeX = 5,
        DocX = 6,
        Svg = 7,
        MobiXml = 8,
        Excel = 9,
        Epub = 10,
        Plugin = 11,
        Pptx = 14
    }

    public sealed class InvalidPasswordException : Exception
    {
        public InvalidPasswordException(string message)
            : base(message)
        {
        }
    }

    public sealed partial class Document
    {
        /// <summary>Writes the document as the given PDF version; the log stream stays empty (nothing is removed).</summary>
        public bool Convert(Stream outputLog, PdfFormat format, ConvertErrorAction action)
        {
            SetVersion(format);
            return true;
        }

        public bool Convert(string outputLogFileName, PdfFormat format, ConvertErrorAction action)
        {
            SetVersion(format);
            File.WriteAllText(outputLogFileName, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Conversion />\n");
            return true;
        }

        public void Save(string outputFileName, SaveFormat format)
        {
            if (format != SaveFormat.Pdf)
            {
                throw new NotSupportedException($"Aspose.Pdf stand-in: saving a PDF as {format} is not supported.");
            }
            Save(outputFileName);
        }

        /// <summary>The PDF version the document is written as.</summary>
        public PdfFormat PdfFormat => Sharp.Version switch
        {
            <= 13 => PdfFormat.v_1_3,
            14 => PdfFormat.v_1_4,
            15 => PdfFormat.v_1_5,
            16 => PdfFormat.v_1_6,
            _ => PdfFormat.v_1_7
        };

        private void SetVersion(PdfFormat format)
        {
            Sharp.Version = format switch
            {
                PdfFormat.v_1_3 => 13,
                PdfFormat.v_1_4 => 14,
                PdfFormat.v_1_5 => 15,
                PdfFormat.v_1_6 => 16,
                PdfFormat.v_1_7 => 17,
                _ => throw new NotSupportedException($"Aspose.Pdf stand-in: converting to {format} is not supported.")
            };
            Changed();
        }
    }
}
