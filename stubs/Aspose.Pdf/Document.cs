// Stand-in for Aspose.Pdf: Document, a PDF opened or made through PDFsharp; text and images are read
// through PdfPig and pages are rendered through PDFtoImage (see PdfBackend).
using PdfSharp.Pdf.IO;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace Aspose.Pdf
{
    public sealed partial class Document : IDisposable
    {
        internal SharpDocument Sharp { get; private set; }

        /// <summary>The XMP packet written with the document (PDFsharp would write its own instead).</summary>
        internal byte[] XmpPacket { get; set; }
        private byte[] _snapshot;
        private int _version;
        private int _snapshotVersion = -1;
        private SharpDocument _importSource;
        private int _importVersion = -1;
        private PageCollection _pages;
        private DocumentInfo _info;
        private Metadata _metadata;
        private readonly List<Page> _wrappers = new();
        private PageInfo _pageInfo;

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
            try
            {
                Sharp = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPasswordException(ex.Message);
            }
            _snapshot = bytes;
            _snapshotVersion = 0;
            XmpPacket = XmpPatch.Read(Sharp);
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

        /// <summary>One Page object per page, so settings made through it (margins, paragraphs) hold.</summary>
        internal Page PageFor(PdfSharp.Pdf.PdfPage sharp)
        {
            var page = _wrappers.FirstOrDefault(w => ReferenceEquals(w.Sharp, sharp));
            if (page == null)
            {
                page = new Page(this, sharp);
                _wrappers.Add(page);
            }
            return page;
        }

        /// <summary>The size and margins new pages get.</summary>
        public PageInfo PageInfo => _pageInfo ??= new PageInfo(null);

        internal void Changed()
        {
            _version++;
        }

        /// <summary>The document as it stands now, written out by PDFsharp.</summary>
        internal byte[] GetBytes()
        {
            foreach (var page in _wrappers.ToList())
            {
                page.Paragraphs.Flush();
            }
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
                _snapshot = XmpPacket != null ? XmpPatch.Apply(ms.ToArray(), XmpPacket) : ms.ToArray();
                _snapshotVersion = _version;
                var fresh = PdfReader.Open(new MemoryStream(_snapshot), PdfDocumentOpenMode.Modify);
                var oldPages = old.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList();
                _wrappers.RemoveAll(w => !oldPages.Contains(w.Sharp));
                foreach (var page in _wrappers)
                {
                    page.Sharp = fresh.Pages[oldPages.IndexOf(page.Sharp)];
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
            // Aspose reads a seekable stream from its start, also just after a Save into it left it at the end.
            if (input.CanSeek)
            {
                input.Position = 0;
            }
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
