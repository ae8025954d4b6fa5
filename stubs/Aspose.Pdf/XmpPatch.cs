// Stand-in for Aspose.Pdf: keeping the document's own XMP packet. PDFsharp writes an XMP packet of its own
// whenever it saves, so the packet the document had (or that Metadata wrote) is put back by an incremental
// update that redefines the object the catalog's /Metadata points to.
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf.IO;

namespace Aspose.Pdf
{
    internal static class XmpPatch
    {
        /// <summary>The unpacked XMP stream of the document's catalog, or null.</summary>
        public static byte[] Read(PdfSharp.Pdf.PdfDocument document)
        {
            var dict = document.Internals.Catalog.Elements.GetDictionary("/Metadata");
            if (dict?.Stream == null)
            {
                return null;
            }
            dict.Stream.TryUnfilter();
            return dict.Stream.Value;
        }

        public static byte[] Apply(byte[] pdf, byte[] packet)
        {
            int objectNumber, generation;
            using (var written = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import))
            {
                var reference = written.Internals.Catalog.Elements.GetReference("/Metadata");
                if (reference == null)
                {
                    return pdf;
                }
                objectNumber = reference.ObjectNumber;
                generation = reference.GenerationNumber;
            }
            var text = Encoding.Latin1.GetString(pdf);
            var startxref = Regex.Match(text, @"startxref\s+(\d+)\s+%%EOF\s*$", RegexOptions.RightToLeft);
            var trailerAt = text.LastIndexOf("trailer", StringComparison.Ordinal);
            if (!startxref.Success || trailerAt < 0)
            {
                // A cross-reference stream (no classic trailer) is left as PDFsharp wrote it.
                return pdf;
            }
            var trailerStart = text.IndexOf("<<", trailerAt, StringComparison.Ordinal);
            var trailerEnd = text.LastIndexOf(">>", startxref.Index, StringComparison.Ordinal);
            var trailer = text.Substring(trailerStart, trailerEnd - trailerStart);
            trailer = Regex.Replace(trailer, @"/Prev\s+\d+", "") + "/Prev " + startxref.Groups[1].Value + ">>";

            using var output = new MemoryStream();
            output.Write(pdf, 0, pdf.Length);
            void Write(string s)
            {
                var b = Encoding.Latin1.GetBytes(s);
                output.Write(b, 0, b.Length);
            }
            Write("\n");
            var objectOffset = output.Position;
            Write($"{objectNumber} {generation} obj\n<</Type/Metadata/Subtype/XML/Length {packet.Length}>>\nstream\n");
            output.Write(packet, 0, packet.Length);
            Write("\nendstream\nendobj\n");
            var xrefOffset = output.Position;
            Write($"xref\n0 1\n0000000000 65535 f \n{objectNumber} 1\n{objectOffset:D10} {generation:D5} n \ntrailer\n{trailer}\nstartxref\n{xrefOffset}\n%%EOF\n");
            return output.ToArray();
        }
    }
}
