/*
 * Removes embedded OLE objects from a Word document for the file sanitizer. Sanitize forwards to
 * SanitizeDocument, which checks the path and returns it unchanged when the context's mode is
 * None. Otherwise it loads the document, deletes each shape that holds an OLE object, and writes a
 * .docx copy beside the input only if something was removed. Messages go through the context's
 * Report; errors while removing objects are only reported, while other failures are reported and
 * rethrown.
 */
using Aspose.Words;
using Aspose.Words.Drawing;
using static Brateria.Enterprise.Common.FileSanitizer;

namespace Brateria.Enterprise.Common.FileSanitizers
{
    /// <summary>
    /// Sanitization strategy for Word documents.
    /// </summary>
    public sealed class DocumentSanitizer : IFileSanitizerStrategy
    {
        /// <summary>
        /// Supplies the mode and the Report sink. It is fixed by the internal constructor, so the
        /// strategy is created only from within this assembly.
        /// </summary>
        private readonly SanitizationContext _ctx;

        internal DocumentSanitizer(SanitizationContext ctx)
        {
            _ctx = ctx;
        }

        public string Sanitize(string filePath)
        {
            // Wrapping the internal logic into the interface contract
            return SanitizeDocument(filePath);
        }

        /// <summary>
        /// Sanitizes a document file by removing embedded (OLE) objects.
        /// </summary>
        /// <param name="fileName">Path to the document file to sanitize</param>
        /// <returns>Path to sanitized document file (or original if no sanitization needed)</returns>
        public string SanitizeDocument(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentException("Filename cannot be null or empty", nameof(fileName));
                }

                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("Document file not found: " + fileName);
                }

                // This only reports; the file is still processed, and report_san.docx would be
                // saved as report_san_san.docx.
                if (Path.GetFileName(fileName).Contains("_san"))
                {
                    _ctx.Report("Document name suggests prior sanitization; sanitizing again: " + fileName);
                }

                bool sanitized = false;

                // The output is always .docx, whatever the input type: C:\in\report.doc gives
                // C:\in\report_san.docx. The temp folder is used only when the path yields no
                // directory, as for a root path.
                string? outputPath = Path.Combine(
                    Path.GetDirectoryName(fileName) ?? Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(fileName) + "_san" + ".docx");

                _ctx.Report($"Starting sanitization of document: {fileName} (Mode: {_ctx.Mode})");

                // Returning here, before the document is loaded, means mode None never parses the
                // file.
                if (_ctx.Mode == SanitationModes.None)
                {
                    _ctx.Report("Sanitization mode is None, skipping all sanitization for document: " + fileName);
                    return fileName;
                }

                using (var document = new Document(fileName))
                {
                    // Remove embedded objects
                    if (_ctx.Mode >= SanitationModes.Low)
                    {
                        // Any mode from Low upward removes objects. A failure is reported and not
                        // rethrown, so shapes removed before it still lead to a save.
                        try
                        {
                            int objectsRemoved = 0;

                            foreach (Node node in document.GetChildNodes(NodeType.Shape, true))
                            {
                                // Only shapes with an OleFormat go; pictures and other shapes
                                // stay.
                                if (node is Shape shape && shape.OleFormat != null)
                                {
                                    // Remove any OLE embedded object
                                    shape.Remove();
                                    objectsRemoved++;
                                    sanitized = true;
                                }
                            }

                            if (objectsRemoved > 0)
                            {
                                _ctx.Report($"Removed {objectsRemoved} embedded object(s) from document.");
                            }
                        }
                        catch (Exception ex3)
                        {
                            _ctx.Report("Error processing embedded objects: " + ex3.Message, Structures.ProgressTypes.Error);
                        }
                    }

                    // Save only if we made changes
                    if (sanitized)
                    {
                        // Reached only when at least one object was removed; otherwise nothing is
                        // written and the input path is returned. A save error is reported here
                        // and again by the outer catch.
                        try
                        {
                            document.Save(outputPath, SaveFormat.Docx);
                            _ctx.Report("Sanitized document saved to: " + outputPath);
                            return outputPath;
                        }
                        catch (Exception ex5)
                        {
                            _ctx.Report("Error saving sanitized document: " + ex5.Message, Structures.ProgressTypes.Error);
                            throw;
                        }
                    }
                }

                _ctx.Report("No sanitization needed for document: " + fileName);
                return fileName;
            }
            catch (Exception ex)
            {
                // Reports argument, missing-file, load and save failures with the file name, then
                // rethrows the original exception.
                _ctx.Report("Error sanitizing document '" + fileName + "': " + ex.Message, Structures.ProgressTypes.Error);
                throw;
            }
        }
    }
}
