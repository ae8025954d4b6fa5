/*
 * Removes embedded OLE objects from an Excel workbook for the file sanitizer. Sanitize forwards to
 * SanitizeWorkbook, which validates the path and returns it unchanged when the context's mode is
 * None. Otherwise it opens the workbook, clears each worksheet's OLE objects, and saves an .xlsx
 * copy beside the input only if any were cleared. Removal errors are only reported; other failures
 * are reported and rethrown.
 */
using Aspose.Cells;
using static Brateria.Enterprise.Common.FileSanitizer;

namespace Brateria.Enterprise.Common.FileSanitizers
{
    /// <summary>
    /// Sanitization strategy for Excel workbooks.
    /// </summary>
    public sealed class WorkbookSanitizer : IFileSanitizerStrategy
    {
        /// <summary>
        /// Supplies the mode and the Report sink; it is fixed at construction.
        /// </summary>
        private readonly SanitizationContext _ctx;

        internal WorkbookSanitizer(SanitizationContext ctx)
        {
            _ctx = ctx;
        }

        public string Sanitize(string filePath)
        {
            // Wrapping the internal logic into the interface contract
            return SanitizeWorkbook(filePath);
        }

        /// <summary>
        /// Sanitizes a workbook file by removing embedded (OLE) objects.
        /// </summary>
        /// <param name="fileName">Path to the workbook file to sanitize</param>
        /// <returns>Path to sanitized workbook file (or original if no sanitization needed)</returns>
        public string SanitizeWorkbook(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    throw new ArgumentException("Filename cannot be null or empty", nameof(fileName));
                }

                if (!File.Exists(fileName))
                {
                    throw new FileNotFoundException("Workbook file not found: " + fileName);
                }

                // This only reports: book_san.xlsx is sanitized again and would be saved as
                // book_san_san.xlsx.
                if (Path.GetFileName(fileName).Contains("_san"))
                {
                    _ctx.Report("Workbook name suggests prior sanitization; sanitizing again: " + fileName);
                }

                bool sanitized = false;

                // The output is always .xlsx: C:\in\book.xls gives C:\in\book_san.xlsx. The temp
                // folder is used only when the path yields no directory.
                string? outputPath = Path.Combine(
                    Path.GetDirectoryName(fileName) ?? Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(fileName) + "_san" + ".xlsx");

                _ctx.Report($"Starting sanitization of workbook: {fileName} (Mode: {_ctx.Mode})");

                // Checked before the workbook is loaded, so mode None never parses the file.
                if (_ctx.Mode == SanitationModes.None)
                {
                    _ctx.Report("Sanitization mode is None, skipping all sanitization for workbook: " + fileName);
                    return fileName;
                }

                using (var workbook = new Workbook(fileName))
                {
                    // Remove embedded objects
                    if (_ctx.Mode >= SanitationModes.Low)
                    {
                        try
                        {
                            // Counts are taken before Clear: sheets holding 2, 0 and 1 objects
                            // give 3 removed. Only sheets with objects are touched.
                            int objectsRemoved = 0;

                            foreach (Worksheet worksheet in workbook.Worksheets)
                            {
                                if (worksheet.OleObjects.Count > 0)
                                {
                                    // Remove any OLE embedded object
                                    objectsRemoved += worksheet.OleObjects.Count;
                                    worksheet.OleObjects.Clear();
                                    sanitized = true;
                                }
                            }

                            if (objectsRemoved > 0)
                            {
                                _ctx.Report($"Removed {objectsRemoved} embedded object(s) from workbook.");
                            }
                        }
                        catch (Exception ex3)
                        {
                            // Swallowed after reporting; sheets cleared before the error still
                            // cause a save.
                            _ctx.Report("Error processing embedded objects: " + ex3.Message, Structures.ProgressTypes.Error);
                        }
                    }

                    // Save only if we made changes
                    if (sanitized)
                    {
                        // Entered only when something was cleared; the save is given only the
                        // path, which ends in .xlsx. A failure is reported here and once more by
                        // the outer catch.
                        try
                        {
                            workbook.Save(outputPath);
                            _ctx.Report("Sanitized workbook saved to: " + outputPath);
                            return outputPath;
                        }
                        catch (Exception ex5)
                        {
                            _ctx.Report("Error saving sanitized workbook: " + ex5.Message, Structures.ProgressTypes.Error);
                            throw;
                        }
                    }
                }

                _ctx.Report("No sanitization needed for workbook: " + fileName);
                return fileName;
            }
            catch (Exception ex)
            {
                // Every failure that reaches here, including argument, missing-file, load and save
                // errors, is reported with the file name and rethrown.
                _ctx.Report("Error sanitizing workbook '" + fileName + "': " + ex.Message, Structures.ProgressTypes.Error);
                throw;
            }
        }
    }
}
