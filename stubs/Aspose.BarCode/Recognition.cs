// Stand-in for Aspose.BarCode.BarCodeRecognition: BarCodeReader, DecodeType and BarCodeResult. The image is
// decoded by SkiaSharp and the barcodes are read by ZXing.Net.
using SkiaSharp;
using ZXing;

namespace Aspose.BarCode.BarCodeRecognition
{
    public class BaseDecodeType
    {
        internal BaseDecodeType(string typeName, BarcodeFormat[] formats)
        {
            TypeName = typeName;
            Formats = formats;
        }

        public string TypeName { get; }

        internal BarcodeFormat[] Formats { get; }

        public override string ToString() => TypeName;
    }

    public sealed class SingleDecodeType : BaseDecodeType
    {
        internal SingleDecodeType(string typeName, BarcodeFormat format)
            : base(typeName, new[] { format })
        {
        }
    }

    public static class DecodeType
    {
        /// <summary>
        /// Only Code39 is defined in this stub, whereas Aspose.BarCode's DecodeType offers many
        /// more symbologies.
        /// </summary>
        public static readonly SingleDecodeType Code39 = new("Code39", BarcodeFormat.CODE_39);
    }

    public sealed class BarCodeResult
    {
        internal BarCodeResult(string codeText, string codeTypeName)
        {
            CodeText = codeText;
            CodeTypeName = codeTypeName;
        }

        public string CodeText { get; }

        public string CodeTypeName { get; }
    }

    public sealed class BarCodeReader : IDisposable
    {
        private readonly SKBitmap _bitmap;
        private readonly BaseDecodeType[] _types;

        public BarCodeReader(Stream stream, params BaseDecodeType[] decodeTypes)
        {
            _bitmap = SKBitmap.Decode(stream) ?? throw new ArgumentException("The stream holds no image that SkiaSharp can decode.");
            _types = decodeTypes;
        }

        public BarCodeReader(string filename, params BaseDecodeType[] decodeTypes)
        {
            _bitmap = SKBitmap.Decode(filename) ?? throw new ArgumentException($"'{filename}' holds no image that SkiaSharp can decode.");
            _types = decodeTypes;
        }

        public BarCodeResult[] ReadBarCodes()
        {
            using var bgra = _bitmap.Copy(SKColorType.Bgra8888);
            var source = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var reader = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options =
                {
                    TryHarder = true,
                    PossibleFormats = _types.SelectMany(t => t.Formats).Distinct().ToList()
                }
            };
            var results = reader.DecodeMultiple(source) ?? Array.Empty<Result>();
            return results.Select(r => new BarCodeResult(r.Text, _types.FirstOrDefault(t => t.Formats.Contains(r.BarcodeFormat))?.TypeName ?? r.BarcodeFormat.ToString())).ToArray();
        }

        public void Dispose()
        {
            _bitmap.Dispose();
        }
    }
}
