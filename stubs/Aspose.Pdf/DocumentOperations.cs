// Stand-in for Aspose.Pdf: opening with a password, decrypting, optimising and saving with options,
// through PDFsharp. HTML loading, linearising (Optimize), image recompression and flattening filled-in
// annotations are not supported.
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;

namespace Aspose.Pdf
{
    public abstract class LoadOptions
    {
    }

    public sealed class HtmlLoadOptions : LoadOptions
    {
        public HtmlLoadOptions()
        {
        }

        public HtmlLoadOptions(string basePath)
        {
            BasePath = basePath;
        }

        public string BasePath { get; }

        public PageInfo PageInfo { get; set; } = new(null);
    }

    public abstract class SaveOptions
    {
    }

    public sealed class PdfSaveOptions : SaveOptions
    {
    }

    public sealed partial class Document
    {
        private EmbeddedFileCollection _embeddedFiles;

        public Document(string filename, string password)
        {
            PdfBackend.EnsureFonts();
            var bytes = File.ReadAllBytes(filename);
            try
            {
                Sharp = PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidPasswordException(ex.Message);
            }
            // An encrypted file is written anew before its pages are handed on.
            _version = 1;
            XmpPacket = XmpPatch.Read(Sharp);
        }

        public Document(string filename, LoadOptions options)
            : this(File.OpenRead(filename), options)
        {
        }

        public Document(Stream input, LoadOptions options)
        {
            throw new NotSupportedException($"Aspose.Pdf stand-in: loading a document with {options?.GetType().Name} (HTML to PDF) is not supported.");
        }

        public EmbeddedFileCollection EmbeddedFiles => _embeddedFiles ??= new EmbeddedFileCollection(this);

        public Forms.Form Form => new(this);

        /// <summary>True when the document declares PDF/A conformance in its XMP (pdfaid:part); the
        /// content is not validated against PDF/A.</summary>
        public bool IsPdfaCompliant => Metadata.ContainsKey("pdfaid:part");

        /// <summary>True when the document declares PDF/UA conformance in its XMP (pdfuaid:part); the
        /// content is not validated against PDF/UA.</summary>
        public bool IsPdfUaCompliant => Metadata.ContainsKey("pdfuaid:part");

        /// <summary>The document is written without encryption from now on.</summary>
        public void Decrypt()
        {
            Sharp.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            Changed();
        }

        /// <summary>PDFsharp rebuilds the cross-reference table of every document it writes.</summary>
        public void Repair()
        {
            Changed();
        }

        public void Optimize()
        {
            throw new NotSupportedException("Aspose.Pdf stand-in: linearising a PDF for fast web view (Optimize) is not supported.");
        }

        /// <summary>PDFsharp writes only the objects and streams still in use. Duplicate streams and page
        /// contents are not merged (the document stays the same, only not smaller); images cannot be recompressed.</summary>
        public void OptimizeResources(Optimization.OptimizationOptions options)
        {
            if (options?.ImageCompressionOptions.CompressImages == true)
            {
                throw new NotSupportedException("Aspose.Pdf stand-in: recompressing images (ImageCompressionOptions.CompressImages) is not supported.");
            }
            Changed();
        }

        /// <summary>A document without form fields and annotations is flat already.</summary>
        public void Flatten()
        {
            foreach (var page in Pages)
            {
                page.Flatten();
            }
            if (Sharp.Internals.Catalog.Elements.ContainsKey("/AcroForm"))
            {
                throw new NotSupportedException("Aspose.Pdf stand-in: flattening form fields is not supported.");
            }
        }

        public void Save(string outputFileName, SaveOptions options)
        {
            Save(outputFileName);
        }
    }
}
