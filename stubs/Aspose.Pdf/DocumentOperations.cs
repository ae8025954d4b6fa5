// Stand-in for Aspose.Pdf: opening with a password, decrypting, optimising and saving with options,
// through PDFsharp; HTML loading through LibreOffice headless (Shared/LibreOffice.cs); image recompression through
// PdfPig and Magick.NET. Linearising (Optimize) and flattening filled-in annotations are not supported.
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
            : this(HtmlToPdf(input, options))
        {
        }

        /// <summary>HTML is laid out as a PDF by LibreOffice headless (Writer), where it is installed; page margins
        /// of HtmlLoadOptions.PageInfo are LibreOffice's own. Other load formats are not supported.</summary>
        private static Stream HtmlToPdf(Stream input, LoadOptions options)
        {
            if (options is not HtmlLoadOptions html)
            {
                throw new NotSupportedException($"Aspose.Pdf stand-in: loading a document with {options?.GetType().Name} is not supported.");
            }
            var work = Path.Combine(Path.GetTempPath(), "aspose-pdf-html-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                // Relative links of the HTML resolve against BasePath when one is given.
                var htmlFile = Path.Combine(string.IsNullOrEmpty(html.BasePath) ? work : html.BasePath, "aspose-pdf-" + Guid.NewGuid().ToString("N") + ".html");
                try
                {
                    using (var fs = File.Create(htmlFile))
                    {
                        input.CopyTo(fs);
                    }
                    var pdfFile = Path.Combine(work, "document.pdf");
                    AsposeStandIn.OfficeFiles.Convert("Aspose.Pdf", htmlFile, pdfFile, ".pdf");
                    return new MemoryStream(File.ReadAllBytes(pdfFile));
                }
                finally
                {
                    File.Delete(htmlFile);
                }
            }
            finally
            {
                Directory.Delete(work, true);
            }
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
        /// contents are not merged (the document stays the same, only not smaller). With CompressImages each image
        /// is written again as JPEG at the image quality (see CompressImages).</summary>
        public void OptimizeResources(Optimization.OptimizationOptions options)
        {
            if (options?.ImageCompressionOptions.CompressImages == true)
            {
                CompressImages(options.ImageCompressionOptions.ImageQuality);
            }
            Changed();
        }

        /// <summary>
        /// Each image XObject of the pages (not stencil masks or 1-bit images) is decoded (PdfPig) and written
        /// again as JPEG at the quality (Magick.NET), where that is smaller than the data it holds; an image
        /// Magick.NET cannot read stays as it is.
        /// </summary>
        private void CompressImages(int quality)
        {
            GetBytes();
            foreach (var page in Pages)
            {
                var xobjects = page.Sharp.Resources.Elements.GetDictionary("/XObject");
                foreach (var image in PdfBackend.ReadImages(page).Where(i => !string.IsNullOrEmpty(i.Name)))
                {
                    var xobject = xobjects?.Elements.GetDictionary("/" + image.Name);
                    if (xobject?.Stream == null || xobject.Elements.GetBoolean("/ImageMask") || xobject.Elements.GetInteger("/BitsPerComponent") == 1)
                    {
                        continue;
                    }
                    byte[] jpeg;
                    ImageMagick.ColorSpace space;
                    try
                    {
                        using var decoded = new MemoryStream();
                        image.Save(decoded);
                        decoded.Position = 0;
                        using var magick = new ImageMagick.MagickImage(decoded);
                        magick.Quality = (uint)Math.Clamp(quality, 1, 100);
                        jpeg = magick.ToByteArray(ImageMagick.MagickFormat.Jpeg);
                        space = magick.ColorSpace;
                    }
                    catch (ImageMagick.MagickException)
                    {
                        continue;
                    }
                    if (jpeg.Length >= xobject.Stream.Length)
                    {
                        continue;
                    }
                    xobject.Stream.Value = jpeg;
                    xobject.Elements.SetName("/Filter", "/DCTDecode");
                    xobject.Elements.Remove("/DecodeParms");
                    xobject.Elements.Remove("/Decode");
                    xobject.Elements.SetInteger("/BitsPerComponent", 8);
                    xobject.Elements.SetName("/ColorSpace", space switch
                    {
                        ImageMagick.ColorSpace.CMYK => "/DeviceCMYK",
                        ImageMagick.ColorSpace.Gray => "/DeviceGray",
                        _ => "/DeviceRGB"
                    });
                }
            }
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
