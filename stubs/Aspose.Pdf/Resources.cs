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

    public sealed class XImage
    {
        private readonly IPdfImage _image;

        internal XImage(IPdfImage image)
        {
            _image = image;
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
