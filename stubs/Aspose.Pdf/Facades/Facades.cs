// Stand-in for Aspose.Pdf.Facades: PdfFileInfo, PdfExtractor and PdfConverter, over the Document stand-in
// (PDFsharp, PdfPig, PDFtoImage).
using ImageMagick;
using SkiaSharp;

namespace Aspose.Pdf.Facades
{
    public sealed class PdfFileInfo : IDisposable
    {
        public PdfFileInfo(string inputFile)
        {
            try
            {
                var bytes = File.ReadAllBytes(inputFile);
                IsPdfFile = bytes.Length > 5 && System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(1024, bytes.Length)).Contains("%PDF-");
                if (IsPdfFile)
                {
                    using var pig = UglyToad.PdfPig.PdfDocument.Open(bytes);
                    IsEncrypted = pig.IsEncrypted;
                    NumberOfPages = pig.NumberOfPages;
                }
            }
            catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException)
            {
                IsEncrypted = true;
            }
            catch (Exception) when (IsPdfFile)
            {
                // A damaged PDF still counts as a PDF file.
            }
        }

        public bool IsPdfFile { get; }

        public bool IsEncrypted { get; }

        public int NumberOfPages { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>Walks the images of the pages from StartPage on (PdfPig reads them).</summary>
    public sealed class PdfExtractor : IDisposable
    {
        private Document _document;
        private readonly Queue<XImage> _images = new();

        public int StartPage { get; set; } = 1;

        public int EndPage { get; set; }

        public void BindPdf(string inputFile)
        {
            _document?.Dispose();
            _document = new Document(inputFile);
        }

        public void ExtractImage()
        {
            _images.Clear();
            var last = EndPage > 0 ? Math.Min(EndPage, _document.Pages.Count) : _document.Pages.Count;
            for (var number = Math.Max(1, StartPage); number <= last; number++)
            {
                foreach (var image in _document.Pages[number].Resources.Images)
                {
                    _images.Enqueue(image);
                }
            }
        }

        public bool HasNextImage() => _images.Count > 0;

        public bool GetNextImage(Stream outputStream)
        {
            if (_images.Count == 0)
            {
                return false;
            }
            _images.Dequeue().Save(outputStream);
            return true;
        }

        public void Dispose()
        {
            _document?.Dispose();
        }
    }

    /// <summary>Renders the pages StartPage..EndPage to images (PDFtoImage), one GetNextImage per page.</summary>
    public sealed class PdfConverter : IDisposable
    {
        private Document _document;
        private int _next;
        private int _last;

        public Devices.Resolution Resolution { get; set; } = new(150);

        public int StartPage { get; set; } = 1;

        public int EndPage { get; set; }

        public int PageCount => _document.Pages.Count;

        public void BindPdf(string inputFile)
        {
            _document?.Dispose();
            _document = new Document(inputFile);
        }

        public void DoConvert()
        {
            _next = Math.Max(1, StartPage);
            _last = EndPage > 0 ? Math.Min(EndPage, PageCount) : PageCount;
        }

        public bool HasNextImage() => _next > 0 && _next <= _last;

        public void GetNextImage(Stream outputStream, Aspose.Pdf.Drawing.ImageFormat format)
        {
            if (!HasNextImage())
            {
                throw new InvalidOperationException("No page is left to convert.");
            }
            using var bitmap = PdfBackend.Render(_document.Pages[_next++], null, null, Resolution.X);
            if (format == Aspose.Pdf.Drawing.ImageFormat.Tiff)
            {
                using var png = new MemoryStream();
                PdfBackend.Encode(bitmap, SKEncodedImageFormat.Png, 100, png);
                png.Position = 0;
                using var image = new MagickImage(png);
                image.Density = new Density(Resolution.X, Resolution.Y, DensityUnit.PixelsPerInch);
                image.Write(outputStream, MagickFormat.Tiff);
                return;
            }
            // Only Jpeg and Png are encoded here, and Tiff is handled above; any other format
            // throws NotSupportedException. Aspose's converter also writes other image formats,
            // such as Bmp.
            var skFormat = format == Aspose.Pdf.Drawing.ImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg
                : format == Aspose.Pdf.Drawing.ImageFormat.Png ? SKEncodedImageFormat.Png
                : throw new NotSupportedException($"Aspose.Pdf stand-in: converting a page to {format} is not supported.");
            PdfBackend.Encode(bitmap, skFormat, 100, outputStream);
        }

        public void Dispose()
        {
            _document?.Dispose();
        }
    }
}
