/*
 * Inspects PDF files with Aspose.Pdf and answers yes/no questions about them: whether a file is
 * encrypted, has text in its first pages, carries a signature, or contains a given text or
 * pattern. Each method first checks that the path ends in .pdf, ignoring case, and returns false
 * for any other extension without opening the file. Each method then opens the file, reads only
 * what it needs and disposes it. The methods are static and share no state.
 */
using Aspose.Pdf;
using Aspose.Pdf.Annotations;
using Aspose.Pdf.Facades;
using Aspose.Pdf.Forms;
using Aspose.Pdf.Text;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Activities.FileConverter
{
    public static class PdfAnalyzer
    {
        public static bool IsPdfEncrypted(string sPdf)
        {
            // The whole path is lowercased before the extension test, so "Scan.PDF" passes and
            // "scan.pdfx" does not.
            if (Path.GetExtension(sPdf.ToLower()).Equals(".pdf"))
            {
                using (PdfFileInfo info = new PdfFileInfo(sPdf))
                    return info.IsEncrypted;
            }

            return false;
        }
        public static bool IsPdfImageAndText(string sPdf)
        {
            if (Path.GetExtension(sPdf.ToLower()).Equals(".pdf"))
            {
                using (var doc = new Document(sPdf))
                {
                    // Aspose page indexes start at 1, and at most five pages are read. A document
                    // whose only text is on page 6 therefore yields false.
                    for (int i = 1; i <= doc.Pages.Count && i <= 5; i++)
                    {
                        Page page = doc.Pages[i];
                        // Flatten mode extracts text without layout spacing. Any non-empty result,
                        // even one character, counts as text and ends the scan early.
                        TextAbsorber ta = new TextAbsorber(new TextExtractionOptions(TextExtractionOptions.TextFormattingMode.Flatten));
                        page.Accept(ta);

                        if (!string.IsNullOrEmpty(ta.Text))
                        {
                            page.Dispose();
                            return true;
                        }
                        else
                            page.Dispose();
                    }

                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        public static bool IsPdfSigned(string sPdf)
        {
            if (Path.GetExtension(sPdf.ToLower()).Equals(".pdf"))
            {
                try
                {
                    using (var doc1 = new Document(sPdf))
                    {
                        // Walks the form widgets and casts each one to Field. The first
                        // SignatureField found returns true, and a form with no widgets returns
                        // false.
                        foreach (WidgetAnnotation t in doc1.Form)
                        {
                            Field wa = (Field)t;
                            if (wa is SignatureField)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                }
                catch (Exception)
                {
                    {
                        // Any exception raised while opening the document or walking its form
                        // leads here. PdfFileSignature then checks for signatures directly.
                        // Exceptions thrown in this fallback are not caught and reach the caller.
                        var signInfo = false;

                        using (PdfFileSignature pdfSign = new PdfFileSignature())
                        {
                            pdfSign.BindPdf(sPdf);

                            signInfo = pdfSign.ContainsSignature();
                            pdfSign.Close();
                        }

                        return signInfo;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns false for a null or empty file name or pattern, for a non-PDF extension, and for
        /// a document with no extractable text. It returns true only when the pattern matches
        /// somewhere in that text.
        /// </summary>
        public static bool RegexExists(string fileName, string pattern, bool isRegex)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(pattern) || !Path.GetExtension(fileName.ToLower()).Equals(".pdf"))
            {
                return false;
            }

            using (var pdf = new Document(fileName))
            {
                var ta = new TextAbsorber();
                // Accepting the absorber on the whole page collection gathers the text of every
                // page, unlike IsPdfImageAndText, which stops after five pages.
                pdf.Pages.Accept(ta);
                if (!string.IsNullOrEmpty(ta.Text))
                {
                    // The pattern is compiled on every call and matched case-insensitively against
                    // the text of all pages. With isRegex false it is matched as literal text;
                    // otherwise an invalid pattern throws ArgumentException.
                    Regex reg = new Regex(isRegex ? pattern : Regex.Escape(pattern), RegexOptions.IgnoreCase);
                    var match = reg.Match(ta.Text);
                    return match.Success;
                }

            }

            return false;
        }
    }
}
