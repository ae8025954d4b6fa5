// Stand-in for Aspose.Pdf: the document's embedded files (catalog /Names /EmbeddedFiles) and
// FileSpecification, read and removed through PDFsharp's document objects.
using System.Collections;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Aspose.Pdf
{
    public sealed class FileSpecification
    {
        private readonly PdfDictionary _spec;

        internal FileSpecification(PdfDictionary spec)
        {
            _spec = spec;
        }

        public string Name => _spec.Elements.GetString("/UF") is { Length: > 0 } uf ? uf : _spec.Elements.GetString("/F");

        /// <summary>The file's bytes, unpacked.</summary>
        public Stream Contents
        {
            get
            {
                var ef = _spec.Elements.GetDictionary("/EF");
                var file = ef?.Elements.GetDictionary("/F") ?? ef?.Elements.GetDictionary("/UF");
                if (file?.Stream == null)
                {
                    return new MemoryStream();
                }
                file.Stream.TryUnfilter();
                return new MemoryStream(file.Stream.Value);
            }
        }
    }

    public sealed class EmbeddedFileCollection : IEnumerable<FileSpecification>
    {
        private readonly Document _owner;

        internal EmbeddedFileCollection(Document owner)
        {
            _owner = owner;
        }

        private PdfDictionary Names => _owner.Sharp.Internals.Catalog.Elements.GetDictionary("/Names");

        public int Count => Files().Count;

        /// <summary>Removes all embedded files.</summary>
        public void Delete()
        {
            if (Names?.Elements.ContainsKey("/EmbeddedFiles") == true)
            {
                Names.Elements.Remove("/EmbeddedFiles");
                _owner.Changed();
            }
        }

        private List<FileSpecification> Files()
        {
            var files = new List<FileSpecification>();
            Collect(Names?.Elements.GetDictionary("/EmbeddedFiles"), files);
            return files;
        }

        private static void Collect(PdfDictionary node, List<FileSpecification> files)
        {
            if (node == null)
            {
                return;
            }
            if (node.Elements.GetArray("/Names") is { } names)
            {
                // Pairs of name and file specification.
                for (var i = 1; i < names.Elements.Count; i += 2)
                {
                    if (names.Elements.GetDictionary(i) is { } spec)
                    {
                        files.Add(new FileSpecification(spec));
                    }
                }
            }
            if (node.Elements.GetArray("/Kids") is { } kids)
            {
                for (var i = 0; i < kids.Elements.Count; i++)
                {
                    Collect(kids.Elements.GetDictionary(i), files);
                }
            }
        }

        public IEnumerator<FileSpecification> GetEnumerator() => Files().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
