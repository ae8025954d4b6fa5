// Stand-in for Aspose.BarCode.Generation: BarcodeGenerator and its parameters. ZXing.Net encodes the symbol
// and SkiaSharp draws it (module size, bar height, padding, code text and image size as the parameters say).
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Aspose.BarCode.Generation
{
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    public enum CodeLocation
    {
        Below = 0,
        Above = 1,
        None = 2
    }

    public enum AutoSizeMode
    {
        None = 0,
        Nearest = 1,
        Interpolation = 2
    }

    public enum BarCodeImageFormat
    {
        Bmp = 0,
        Gif = 1,
        Jpeg = 2,
        Png = 3,
        Tiff = 4
    }

    public sealed class SymbologyEncodeType
    {
        internal SymbologyEncodeType(string typeName, BarcodeFormat? format)
        {
            TypeName = typeName;
            Format = format;
        }

        public string TypeName { get; }

        internal BarcodeFormat? Format { get; }

        public override string ToString() => TypeName;
    }

    public static class EncodeTypes
    {
        public static readonly SymbologyEncodeType Codabar = new("Codabar", BarcodeFormat.CODABAR);
        public static readonly SymbologyEncodeType Code128 = new("Code128", BarcodeFormat.CODE_128);
        public static readonly SymbologyEncodeType Code39 = new("Code39", BarcodeFormat.CODE_39);
        public static readonly SymbologyEncodeType Code39FullASCII = new("Code39FullASCII", BarcodeFormat.CODE_39);
        public static readonly SymbologyEncodeType DataMatrix = new("DataMatrix", BarcodeFormat.DATA_MATRIX);
        public static readonly SymbologyEncodeType QR = new("QR", BarcodeFormat.QR_CODE);
        public static readonly SymbologyEncodeType Pdf417 = new("Pdf417", BarcodeFormat.PDF_417);
        public static readonly SymbologyEncodeType EAN13 = new("EAN13", BarcodeFormat.EAN_13);
        public static readonly SymbologyEncodeType EAN8 = new("EAN8", BarcodeFormat.EAN_8);
        // EAN-14 (GS1-128 with AI 01) is not written by ZXing.Net.
        public static readonly SymbologyEncodeType EAN14 = new("EAN14", null);
    }

    /// <summary>A length in millimetres (pixels follow from the generator's resolution).</summary>
    public sealed class Unit
    {
        public Unit(float millimeters)
        {
            Millimeters = millimeters;
        }

        public float Millimeters { get; set; }

        internal int ToPixels(float dpi) => (int)Math.Round(Millimeters / 25.4f * dpi);
    }

    public sealed class Padding
    {
        public Unit Left { get; } = new(0);
        public Unit Right { get; } = new(0);
        public Unit Top { get; } = new(0);
        public Unit Bottom { get; } = new(0);
    }

    public sealed class CodetextParameters
    {
        public TextAlignment Alignment { get; set; } = TextAlignment.Center;
        public CodeLocation Location { get; set; } = CodeLocation.Below;
    }

    public sealed class Pdf417Parameters
    {
        public float AspectRatio { get; set; }
    }

    public sealed class BarcodeParameters
    {
        public Unit XDimension { get; } = new(0.23f);
        public Unit BarHeight { get; } = new(10f);
        public Padding Padding { get; } = new();
        public CodetextParameters CodeTextParameters { get; } = new();
        public Pdf417Parameters Pdf417 { get; } = new();
    }

    public sealed class CaptionParameters
    {
        public bool Visible { get; set; }
        public string Text { get; set; } = "";
    }

    public sealed class BaseGenerationParameters
    {
        public AutoSizeMode AutoSizeMode { get; set; } = AutoSizeMode.None;
        public float Resolution { get; set; } = 96f;
        public float RotationAngle { get; set; }
        public Unit ImageHeight { get; } = new(0);
        public Unit ImageWidth { get; } = new(0);
        public BarcodeParameters Barcode { get; } = new();
        /// <summary>
        /// Neither caption is ever drawn in this stub, unlike Aspose.BarCode, which draws a visible
        /// caption.
        /// </summary>
        public CaptionParameters CaptionAbove { get; } = new();
        public CaptionParameters CaptionBelow { get; } = new();
    }

    public sealed class BarcodeGenerator : IDisposable
    {
        private readonly SymbologyEncodeType _type;

        public BarcodeGenerator(SymbologyEncodeType encodeType, string codeText)
        {
            _type = encodeType;
            CodeText = codeText;
        }

        public string CodeText { get; set; }

        public BaseGenerationParameters Parameters { get; } = new();

        public Aspose.Drawing.Bitmap GenerateBarCodeImage()
        {
            return Aspose.Drawing.Bitmap.FromSkia(Draw());
        }

        public void Save(Stream stream, BarCodeImageFormat format)
        {
            // Gif and Tiff throw here, though Aspose.BarCode saves barcodes in both formats.
            var skFormat = format switch
            {
                BarCodeImageFormat.Png => SKEncodedImageFormat.Png,
                BarCodeImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
                BarCodeImageFormat.Bmp => SKEncodedImageFormat.Bmp,
                _ => throw new NotSupportedException($"Aspose.BarCode stand-in: saving a barcode as {format} is not supported.")
            };
            using var bitmap = Draw();
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(skFormat, 100);
            data.SaveTo(stream);
        }

        public void Save(string filename, BarCodeImageFormat format)
        {
            using var stream = File.Create(filename);
            Save(stream, format);
        }

        public void Dispose()
        {
        }

        private SKBitmap Draw()
        {
            if (_type.Format == null)
            {
                throw new NotSupportedException($"Aspose.BarCode stand-in: generating {_type.TypeName} barcodes is not supported.");
            }
            var format = _type.Format.Value;
            var text = CodeText ?? "";
            if (format == BarcodeFormat.CODE_39 && text.Length >= 2 && text.StartsWith("*") && text.EndsWith("*"))
            {
                // The asterisks are Code 39's start and stop characters, which the symbol adds itself.
                text = text.Substring(1, text.Length - 2);
            }
            var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 };
            if (format == BarcodeFormat.PDF_417 && Parameters.Barcode.Pdf417.AspectRatio > 0)
            {
                hints[EncodeHintType.PDF417_ASPECT_RATIO] = (int)Math.Max(1, Math.Round(Parameters.Barcode.Pdf417.AspectRatio));
            }
            var matrix = new MultiFormatWriter().encode(text, format, 0, 0, hints);
            var dpi = Parameters.Resolution > 0 ? Parameters.Resolution : 96f;
            var module = Math.Max(1, Parameters.Barcode.XDimension.ToPixels(dpi));
            var is2D = format is BarcodeFormat.QR_CODE or BarcodeFormat.DATA_MATRIX or BarcodeFormat.PDF_417;
            var symbolWidth = matrix.Width * module;
            var symbolHeight = is2D ? matrix.Height * module * (format == BarcodeFormat.PDF_417 ? 3 : 1) : Math.Max(1, Parameters.Barcode.BarHeight.ToPixels(dpi));

            var padding = Parameters.Barcode.Padding;
            var left = padding.Left.ToPixels(dpi);
            var right = padding.Right.ToPixels(dpi);
            var top = padding.Top.ToPixels(dpi);
            var bottom = padding.Bottom.ToPixels(dpi);
            var textParameters = Parameters.Barcode.CodeTextParameters;
            using var font = new SKFont(SKTypeface.Default, Math.Max(8f, 3f / 25.4f * dpi));
            var textHeight = textParameters.Location == CodeLocation.None ? 0 : (int)Math.Ceiling(font.Spacing);

            var width = left + symbolWidth + right;
            var height = top + symbolHeight + textHeight + bottom;
            var bitmap = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bitmap))
            using (var black = new SKPaint { Color = SKColors.Black, IsAntialias = false })
            {
                canvas.Clear(SKColors.White);
                var symbolTop = top + (textParameters.Location == CodeLocation.Above ? textHeight : 0);
                var rowHeight = is2D ? (float)symbolHeight / matrix.Height : symbolHeight;
                for (var y = 0; y < matrix.Height; y++)
                {
                    for (var x = 0; x < matrix.Width; x++)
                    {
                        if (matrix[x, y])
                        {
                            var top1 = is2D ? symbolTop + y * rowHeight : symbolTop;
                            canvas.DrawRect(left + x * module, top1, module, rowHeight, black);
                        }
                    }
                }
                if (textHeight > 0)
                {
                    var textWidth = font.MeasureText(CodeText ?? "");
                    var textX = textParameters.Alignment switch
                    {
                        TextAlignment.Left => left,
                        TextAlignment.Right => left + symbolWidth - textWidth,
                        _ => left + (symbolWidth - textWidth) / 2f
                    };
                    var baseline = textParameters.Location == CodeLocation.Above ? top - font.Metrics.Ascent : symbolTop + symbolHeight - font.Metrics.Ascent;
                    using var textPaint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
                    canvas.DrawText(CodeText ?? "", textX, baseline, SKTextAlign.Left, font, textPaint);
                }
            }
            if (Parameters.AutoSizeMode != AutoSizeMode.None)
            {
                var targetWidth = Parameters.ImageWidth.Millimeters > 0 ? Parameters.ImageWidth.ToPixels(dpi) : width;
                var targetHeight = Parameters.ImageHeight.Millimeters > 0 ? Parameters.ImageHeight.ToPixels(dpi) : height;
                if (targetWidth > 0 && targetHeight > 0 && (targetWidth != width || targetHeight != height))
                {
                    var sampling = Parameters.AutoSizeMode == AutoSizeMode.Nearest
                        ? new SKSamplingOptions(SKFilterMode.Nearest)
                        : new SKSamplingOptions(SKFilterMode.Linear);
                    var resized = bitmap.Resize(new SKImageInfo(targetWidth, targetHeight), sampling);
                    bitmap.Dispose();
                    bitmap = resized;
                }
            }
            // Any angle that is not a multiple of 360 throws here after drawing, unlike
            // Aspose.BarCode, which rotates the image.
            if (Parameters.RotationAngle % 360 != 0)
            {
                throw new NotSupportedException("Aspose.BarCode stand-in: rotating a generated barcode is not supported.");
            }
            return bitmap;
        }
    }
}
