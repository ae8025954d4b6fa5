// Stand-in for Aspose.Pdf: Resources.Images of a page and XImage, read through PdfPig.
using System.Collections;
using UglyToad.PdfPig.Content;

namespace Aspose.Pdf
{
    public sealed class Resources
    {
        private readonly Page _page;
        private XImageCollection _images;

        internal Resources(Page page)
        {
            _page = page;
        }

        public XImageCollection Images => _images ??= new XImageCollection(PdfBackend.ReadImages(_page));
    }

    public sealed class XImageCollection : IEnumerable<XImage>
    {
        private readonly List<XImage> _images;

        internal XImageCollection(List<XImage> images)
        {
            _images = images;
        }

        public int Count => _images.Count;

        /// <summary>Images are numbered from 1, as in Aspose.</summary>
        public XImage this[int index] => _images[index - 1];

        public IEnumerator<XImage> GetEnumerator() => _images.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum ImageFilterType
    {
        None = 0,
        Flate = 1,
        Jpeg = 2,
        Jpeg2000 = 3,
        CCITTFax = 4,
        JBIG2 = 5,
        LZW = 6,
        RunLength = 7,
        ASCIIHex = 8,
        ASCII85 = 9
    }

    public sealed class XImage
    {
        private readonly IPdfImage _image;

        internal XImage(IPdfImage image, string name)
        {
            _image = image;
            Name = name;
        }

        /// <summary>The image's name in the page resources (empty for inline images).</summary>
        public string Name { get; }

        /// <summary>The image's (first) compression filter.</summary>
        public ImageFilterType FilterType
        {
            get
            {
                if (_image is not UglyToad.PdfPig.XObjects.XObjectImage x)
                {
                    return ImageFilterType.None;
                }
                var filter = x.ImageDictionary.Data.TryGetValue("Filter", out var token) ? token : null;
                if (filter is UglyToad.PdfPig.Tokens.ArrayToken array)
                {
                    filter = array.Data.FirstOrDefault();
                }
                return (filter as UglyToad.PdfPig.Tokens.NameToken)?.Data switch
                {
                    "FlateDecode" => ImageFilterType.Flate,
                    "DCTDecode" => ImageFilterType.Jpeg,
                    "JPXDecode" => ImageFilterType.Jpeg2000,
                    "CCITTFaxDecode" => ImageFilterType.CCITTFax,
                    "JBIG2Decode" => ImageFilterType.JBIG2,
                    "LZWDecode" => ImageFilterType.LZW,
                    "RunLengthDecode" => ImageFilterType.RunLength,
                    "ASCIIHexDecode" => ImageFilterType.ASCIIHex,
                    "ASCII85Decode" => ImageFilterType.ASCII85,
                    _ => ImageFilterType.None
                };
            }
        }

        /// <summary>Writes the image in the given format (converted by Magick.NET).</summary>
        public void Save(Stream stream, Drawing.ImageFormat format)
        {
            using var source = new MemoryStream();
            Save(source);
            source.Position = 0;
            using var image = new ImageMagick.MagickImage(source);
            var magickFormat = format == Drawing.ImageFormat.Jpeg ? ImageMagick.MagickFormat.Jpeg
                : format == Drawing.ImageFormat.Bmp ? ImageMagick.MagickFormat.Bmp
                : format == Drawing.ImageFormat.Tiff ? ImageMagick.MagickFormat.Tiff
                : ImageMagick.MagickFormat.Png;
            image.Write(stream, magickFormat);
        }

        public int Width => _image.WidthInSamples;

        public int Height => _image.HeightInSamples;

        /// <summary>Writes the image: as PNG where PdfPig can decode it, else its stored bytes (e.g. JPEG).</summary>
        public void Save(Stream stream)
        {
            if (_image.TryGetPng(out var png))
            {
                stream.Write(png, 0, png.Length);
                return;
            }
            var raw = _image.RawBytes.ToArray();
            stream.Write(raw, 0, raw.Length);
        }
    }
}
