using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using SkiaSharp;
using ZXing;

namespace Brateria.Enterprise.Activities.Recognition
{
    /// <summary>
    /// The recognition that needs no ABBYY engine: the text a document already holds (the text
    /// layer of a PDF) and barcodes read from the page images. Profiles on the ABBYY engine are
    /// handed to the ABBYY engine classes.
    /// </summary>
    public class Recognizer
    {
        private static readonly string[] ImageExtensions = { ".tif", ".tiff", ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };

        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public Recognizer(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Reads the text of the file's pages (includedPages: zero-based page indices; null: the
        /// pages of the profile's region) into one OCR result of the profile, followed by the result
        /// of the profile's included barcode profile if it has one. A file without a text layer
        /// (an image) gives pages without text.
        /// </summary>
        /// <summary>
        /// Recognises the file's text with the profile's engine. overrideDisableMarkdown (a test of
        /// the profile) writes no markdown file; no engine here writes one.
        /// </summary>
        public List<OcrResult> PerformOcr(string file, OcrSettings settings, List<int> includedPages = null, IDocumentProcess docProcess = null, WorkflowDocument doc = null, bool adjustZones = false, bool overrideDisableMarkdown = false)
        {
            _ct.ThrowIfCancellationRequested();

            if (settings.OcrEngineType == OcrEngineTypes.Abbyy)
                return new OcrEngineAbbyy(_progress, _processId, _ct).PerformRecog(new List<string> { file }, settings, settings.Region, includedPages, docProcess, doc);

            _progress?.Report(new ProgressMessage("Reading existing text of '" + Path.GetFileName(file) + "'", _processId, ProgressTypes.Normal));

            var result = new OcrResult()
            {
                MediaFileName = file,
                ProfileId = settings.Id,
                ResultType = RecogResultTypes.Ocr
            };

            if (IsPdf(file))
            {
                new PdfReader(settings).ExtractWords(file, result, adjustZones, includedPages);
            }
            else
            {
                var pageIndices = includedPages ?? Enumerable.Range(0, GetImagePageCount(file)).ToList();
                foreach (var pageIndex in pageIndices)
                {
                    result.Pages.Add(new OcrPage(OcrPage.OcrPageTypes.Aspose) { PageIndex = pageIndex, PlainText = string.Empty });
                }
            }

            var results = new List<OcrResult> { result };

            if (settings.IncludedBarcodeSettings is BarcodeSettings barcodeSettings)
                results.AddRange(PerformBarcode(file, barcodeSettings, includedPages, docProcess, doc));

            return results;
        }

        /// <summary>
        /// Reads the barcodes of the file's pages into one OCR result of the barcode profile: each
        /// barcode is a line of one word holding its text, its symbology as Type, and its place on
        /// the page as fractions [0-1].
        /// </summary>
        public List<OcrResult> PerformBarcode(string file, BarcodeSettings settings, List<int> pages = null, IDocumentProcess docProcess = null, WorkflowDocument doc = null)
        {
            _ct.ThrowIfCancellationRequested();

            if (settings.BarcodeEngineType == BarcodeEngineTypes.AbbyyReader)
                return new OcrEngineAbbyy(_progress, _processId, _ct).PerformRecog(new List<string> { file }, settings, settings.Region, pages, docProcess, doc);

            _progress?.Report(new ProgressMessage("Reading barcodes of '" + Path.GetFileName(file) + "'", _processId, ProgressTypes.Normal));

            var result = new OcrResult()
            {
                MediaFileName = file,
                ProfileId = settings.Id,
                ResultType = RecogResultTypes.Barcode
            };

            var formats = ToFormats(settings.BarcodeEngineSettings.Types);
            var isPdf = IsPdf(file);
            byte[] pdf = isPdf ? File.ReadAllBytes(file) : null;
            int pageCount = isPdf ? PDFtoImage.Conversion.GetPageCount(pdf) : GetImagePageCount(file);
            var pageIndices = pages ?? GetRegionPages(settings, pageCount);

            foreach (var pageIndex in pageIndices.Where(p => p >= 0 && p < pageCount))
            {
                _ct.ThrowIfCancellationRequested();
                using var bitmap = isPdf
                    ? PDFtoImage.Conversion.ToImage(pdf, pageIndex, null, new PDFtoImage.RenderOptions(Dpi: 300))
                    : SKBitmap.Decode(file);
                var page = new OcrPage(OcrPage.OcrPageTypes.Aspose);
                if (bitmap != null)
                {
                    foreach (var barcode in ReadBarcodes(bitmap, formats, settings.IsRotate90 || settings.IsRotate180 || settings.IsRotate270, settings.BarcodeQuality != BarcodeQualities.HighPerformance))
                    {
                        page.Lines.Add(ToLine(barcode, bitmap.Width, bitmap.Height));
                    }
                }

                page.Words = page.Lines.SelectMany(l => l.Words).ToList();
                page.PageIndex = pageIndex;
                page.PlainText = string.Join(Environment.NewLine, page.Lines.Select(l => l.Text));
                result.Pages.Add(page);
            }

            return new List<OcrResult> { result };
        }

        /// <summary>
        /// Makes a searchable PDF of the file and returns its path. Without an OCR engine the only
        /// searchable source is a PDF that already has a text layer: it is written as is, beside
        /// the file. An image, or a PDF without text, would need OCR, which is the ABBYY engine's
        /// work.
        /// </summary>
        public string CreateSearchablePdf(string file, OcrSettings settings)
        {
            _ct.ThrowIfCancellationRequested();

            if (settings.OcrEngineType == OcrEngineTypes.Abbyy)
                return new OcrEngineAbbyy(_progress, _processId, _ct).CreateSearchablePdf(file, settings);

            if (!IsPdf(file))
                throw new NotSupportedException("Creating a searchable PDF of '" + Path.GetFileName(file) + "' needs OCR of its images, which the existing-text engine does not do.");

            var text = new PdfReader(settings).ExtractWords(file, new OcrResult(), false, null);
            if (!text.Pages.Any(p => p.Words.Any()))
                throw new NotSupportedException("'" + Path.GetFileName(file) + "' has no text layer; creating a searchable PDF of it needs OCR, which the existing-text engine does not do.");

            var target = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty, Path.GetFileNameWithoutExtension(file) + "_searchable.pdf");
            File.Copy(file, target, true);
            return target;
        }

        private static bool IsPdf(string file)
        {
            return string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        private static int GetImagePageCount(string file)
        {
            if (!ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                return 1;

            using var codec = SKCodec.Create(file);
            return Math.Max(1, codec?.FrameCount ?? 1);
        }

        private static List<int> GetRegionPages(BaseRecognitionSettings settings, int pageCount)
        {
            var region = settings.Region;
            if (region == null || string.IsNullOrWhiteSpace(region.SearchablePages))
                return Enumerable.Range(0, pageCount).ToList();
            return Common.ProcessPagesGenerator.GenerateProcessPages(region.SearchablePages, pageCount, Math.Max(1, region.Step)).Select(p => p - 1).ToList();
        }

        private static List<BarcodeFormat> ToFormats(List<BarCodeReadType> types)
        {
            var formats = new List<BarcodeFormat>();
            foreach (var type in types ?? new List<BarCodeReadType>())
            {
                switch (type)
                {
                    case BarCodeReadType.Code39: formats.Add(BarcodeFormat.CODE_39); break;
                    case BarCodeReadType.Code128: formats.Add(BarcodeFormat.CODE_128); break;
                    case BarCodeReadType.EAN13: formats.Add(BarcodeFormat.EAN_13); break;
                    case BarCodeReadType.EAN8: formats.Add(BarcodeFormat.EAN_8); break;
                    case BarCodeReadType.UPCA: formats.Add(BarcodeFormat.UPC_A); break;
                    case BarCodeReadType.UPCE: formats.Add(BarcodeFormat.UPC_E); break;
                    case BarCodeReadType.Interleaved2of5: formats.Add(BarcodeFormat.ITF); break;
                    case BarCodeReadType.Codabar: formats.Add(BarcodeFormat.CODABAR); break;
                    case BarCodeReadType.QR: formats.Add(BarcodeFormat.QR_CODE); break;
                    case BarCodeReadType.DataMatrix: formats.Add(BarcodeFormat.DATA_MATRIX); break;
                    case BarCodeReadType.PDF417: formats.Add(BarcodeFormat.PDF_417); break;
                    case BarCodeReadType.Aztec: formats.Add(BarcodeFormat.AZTEC); break;
                }
            }

            return formats;
        }

        private static Result[] ReadBarcodes(SKBitmap bitmap, List<BarcodeFormat> formats, bool rotated, bool tryHarder)
        {
            using var bgra = bitmap.Copy(SKColorType.Bgra8888);
            var source = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var reader = new BarcodeReaderGeneric
            {
                // Turned pages are searched only when the profile asks for a rotation besides 0.
                AutoRotate = rotated,
                Options =
                {
                    TryHarder = tryHarder,
                    // No type chosen (only the None entry): every symbology is looked for.
                    PossibleFormats = formats.Count > 0 ? formats : null
                }
            };
            return reader.DecodeMultiple(source) ?? Array.Empty<Result>();
        }

        private static OcrLine ToLine(Result barcode, int width, int height)
        {
            var points = barcode.ResultPoints ?? Array.Empty<ResultPoint>();
            double minX = points.Length > 0 ? points.Min(p => p.X) : 0;
            double maxX = points.Length > 0 ? points.Max(p => p.X) : width;
            double minY = points.Length > 0 ? points.Min(p => p.Y) : 0;
            double maxY = points.Length > 0 ? points.Max(p => p.Y) : height;

            var word = new OcrWord()
            {
                Text = barcode.Text,
                Type = barcode.BarcodeFormat.ToString(),
                Confidence = 100,
                Left = minX / width,
                Top = minY / height,
                Width = (maxX - minX) / width,
                Height = (maxY - minY) / height,
            };
            var line = new OcrLine();
            line.Words.Add(word);
            return line;
        }
    }
}
