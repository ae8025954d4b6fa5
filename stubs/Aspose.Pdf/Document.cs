// Stand-in for Aspose.Pdf: Document, a PDF opened or made through PDFsharp; text and images are read
// through PdfPig and pages are rendered through PDFtoImage (see PdfBackend).
using PdfSharp.Pdf.IO;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace Aspose.Pdf
{
    public sealed partial class Document : IDisposable
    {
        internal SharpDocument Sharp { get; private set; }
        private byte[] _snapshot;
        private int _version;
        private int _snapshotVersion = -1;
        private SharpDocument _importSource;
        private int _importVersion = -1;
        private PageCollection _pages;
        private DocumentInfo _info;
        private Metadata _metadata;
        private readonly List<WeakReference<Page>> _issued = new();

        public Document()
        {
            PdfBackend.EnsureFonts();
            Sharp = new SharpDocument();
        }

        public Document(string filename)
            : this(File.ReadAllBytes(filename))
        {
        }

        public Document(Stream input)
            : this(ReadAll(input))
        {
        }

        private Document(byte[] bytes)
        {
            PdfBackend.EnsureFonts();
            Sharp = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            _snapshot = bytes;
            _snapshotVersion = 0;
        }

        public PageCollection Pages => _pages ??= new PageCollection(this);

        public DocumentInfo Info => _info ??= new DocumentInfo(this);

        public Metadata Metadata => _metadata ??= new Metadata(this);

        public void Save(string outputFileName)
        {
            File.WriteAllBytes(outputFileName, GetBytes());
        }

        public void Save(Stream output)
        {
            var bytes = GetBytes();
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Aspose removes unused objects; PDFsharp writes only the objects still referenced.</summary>
        public void OptimizeResources()
        {
            Changed();
        }

        public void Dispose()
        {
            _importSource?.Dispose();
            _importSource = null;
            Sharp?.Dispose();
            Sharp = null;
        }

        internal void Track(Page page)
        {
            _issued.Add(new WeakReference<Page>(page));
        }

        internal void Changed()
        {
            _version++;
        }

        /// <summary>The document as it stands now, written out by PDFsharp.</summary>
        internal byte[] GetBytes()
        {
            if (_snapshot == null || _snapshotVersion != _version)
            {
                if (Sharp.PageCount == 0)
                {
                    throw new InvalidOperationException("The document has no pages.");
                }
                // PDFsharp writes a document only once, so the written bytes are opened again as the
                // working document and the pages handed out so far are moved onto it.
                using var ms = new MemoryStream();
                var old = Sharp;
                old.Save(ms, false);
                _snapshot = ms.ToArray();
                _snapshotVersion = _version;
                var fresh = PdfReader.Open(new MemoryStream(_snapshot), PdfDocumentOpenMode.Modify);
                var oldPages = old.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList();
                _issued.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var weak in _issued)
                {
                    if (weak.TryGetTarget(out var page))
                    {
                        var index = oldPages.IndexOf(page.Sharp);
                        if (index >= 0)
                        {
                            page.Sharp = fresh.Pages[index];
                        }
                    }
                }
                Sharp = fresh;
                old.Dispose();
            }
            return _snapshot;
        }

        /// <summary>PDFsharp copies pages only out of a document opened for import, so pages handed to
        /// another document come from a fresh import copy of this one.</summary>
        internal SharpDocument GetImportSource()
        {
            if (_importSource == null || _importVersion != _version)
            {
                _importSource?.Dispose();
                _importSource = PdfReader.Open(new MemoryStream(GetBytes()), PdfDocumentOpenMode.Import);
                _importVersion = _version;
            }
            return _importSource;
        }

        private static byte[] ReadAll(Stream input)
        {
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
