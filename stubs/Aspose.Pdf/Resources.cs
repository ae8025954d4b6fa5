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

        public XImageCollection Images => _images ??= new XImageCollection(_page, PdfBackend.ReadImages(_page));
    }

    /// <summary>
    /// This collection offers only Count, the 1-based indexer, Replace and enumeration, unlike
    /// Aspose's image collection, which can also add and delete images.
    /// </summary>
    public sealed class XImageCollection : IEnumerable<XImage>
    {
        private readonly Page _page;
        private readonly List<XImage> _images;

        internal XImageCollection(Page page, List<XImage> images)
        {
            _page = page;
            _images = images;
        }

        public int Count => _images.Count;

        /// <summary>Images are numbered from 1, as in Aspose.</summary>
        public XImage this[int index] => _images[index - 1];

        /// <summary>
        /// Puts the image in the stream (read by Magick.NET, written as JPEG) in place of image
        /// <paramref name="index"/> (1-based): the page's image XObject gets the new data as a
        /// DCTDecode stream with its size and colour space. Inline images cannot be replaced.
        /// </summary>
        public void Replace(int index, Stream stream)
        {
            var image = this[index];
            if (string.IsNullOrEmpty(image.Name))
            {
                throw new NotSupportedException("Aspose.Pdf stand-in: replacing an inline image is not supported.");
            }
            var xobject = _page.Sharp.Resources.Elements.GetDictionary("/XObject")?.Elements.GetDictionary("/" + image.Name)
                ?? throw new ArgumentException("The page has no image XObject named " + image.Name + ".", nameof(index));
            using var magick = new ImageMagick.MagickImage(stream);
            var jpeg = magick.ToByteArray(ImageMagick.MagickFormat.Jpeg);
            if (xobject.Stream == null)
            {
                xobject.CreateStream(jpeg);
            }
            else
            {
                xobject.Stream.Value = jpeg;
            }
            xobject.Elements.SetName("/Filter", "/DCTDecode");
            xobject.Elements.Remove("/DecodeParms");
            xobject.Elements.Remove("/Decode");
            xobject.Elements.SetInteger("/Width", (int)magick.Width);
            xobject.Elements.SetInteger("/Height", (int)magick.Height);
            xobject.Elements.SetInteger("/BitsPerComponent", 8);
            xobject.Elements.SetName("/ColorSpace", magick.ColorSpace switch
            {
                ImageMagick.ColorSpace.CMYK => "/DeviceCMYK",
                ImageMagick.ColorSpace.Gray => "/DeviceGray",
                _ => "/DeviceRGB"
            });
            _page.Owner.Changed();
        }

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
