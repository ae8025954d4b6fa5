/*
 * Writes the fields of export documents as delimited text, either to files on disk or, in test
 * mode, back to the caller as a string. ExportBatch chooses combined or separate output from the
 * settings, calls ExportFile for each document, and attaches each written file to the workflow
 * process when the destination is Documents. ExportFile builds all the text in a StringBuilder
 * first and only then touches the file system. The text is an optional header row, then one row,
 * or one row per '|' alternative under table separation. ExportFile rewrites each document's
 * ExportFileName in place, so ExportBatch reads that name only after the export call.
 */
using Brateria.Enterprise.Activities.ExportGeneral.Settings;
using Brateria.Enterprise.Activities.ExportGeneral.Structures;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brateria.Enterprise.Activities.ExportGeneral;

/// <summary>
/// Progress receives status and error messages; each method takes its own processId argument, and
/// that argument is the one passed with its reports.
/// </summary>
public class ExporterText(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
{
    public void ExportBatch(GeneralBatchStruct batchStruct, ExportSettings settings, int processId, IDocumentProcess docProcess)
    {
        progress.Report(new ProgressMessage(
            $"Exporting batch to csv",
            processId));
        switch (settings.ExportContentType)
        {
            case ExportSettings.ExportContentTypes.Combined:
                // Combined mode writes the fields of the first document only, because ExportFile
                // takes a single document.
                ExportFile(batchStruct.StatsExportDocs.FirstOrDefault() as GeneralDocStruct, settings, processId, false, false);
                // Read after ExportFile, which has already replaced the extension with the
                // configured FileExtension.
                batchStruct.GenExportFileName = (batchStruct.StatsExportDocs.FirstOrDefault() as GeneralDocStruct).ExportFileName;
                // Clearing the per-document names leaves GenExportFileName as the only file name
                // recorded for the batch.
                foreach (var page in batchStruct.StatsExportDocs)
                {
                    (page as GeneralDocStruct).ExportFileName = null;
                }
                // The attachment is named by the file-name part of the path and points to the full
                // path.
                if (settings.ExportDestination == ExportSettings.ExportDestinations.Documents)
                {
                    docProcess.Attachments.Add(new WorkflowDocument(System.IO.Path.GetFileName(batchStruct.GenExportFileName), batchStruct.GenExportFileName)
                    {
                        OriginType = OriginTypes.GeneratedExportFile
                    });
                }
                break;
            case ExportSettings.ExportContentTypes.Separate:
                foreach (var page in batchStruct.StatsExportDocs)
                {
                    ExportFile(page as GeneralDocStruct, settings, processId, false, false);
                    if (settings.ExportDestination == ExportSettings.ExportDestinations.Documents)
                    {
                        // Separate attachments take their path from ExportName, not from the
                        // ExportFileName that ExportFile changed.
                        docProcess.Attachments.Add(new WorkflowDocument(System.IO.Path.GetFileName((page as GeneralDocStruct).ExportName), (page as GeneralDocStruct).ExportName)
                        {
                            OriginType = OriginTypes.GeneratedExportFile
                        });
                    }
                }
                break;
            default:
                throw new Exception("Unknown Csv Export Type: " + settings.ExportContentType.ToString());
        }
    }

    /// <summary>
    /// Returns the text built for the first document without writing any file, because isTest is
    /// true; an empty batch gives an empty string, and the loop never reaches a second document.
    /// </summary>
    public string ImportTestBatch(StatsExportBatch batchStruct, Common.Interfaces.IExportSettings iSettings)
    {
        var settings = iSettings as ExportSettings;
        foreach (var page in batchStruct.StatsExportDocs)
        {
            return ExportFile(page as GeneralDocStruct, settings, 0, false, true);
        }
        return "";
    }



    /// <summary>
    /// Builds the rows for one document and, unless isTest is set, writes them to
    /// page.ExportFileName. It returns the text when isTest is set, and an empty string for a null
    /// page or after a successful write. A failed test run returns null; failures outside test mode
    /// are reported and rethrown.
    /// </summary>
    private string ExportFile(GeneralDocStruct page, ExportSettings settings, int processId, bool bImportOriginal, bool isTest)
    {
        var typeSettings = settings.ExportTypeSettings as ExportTypeSettingsText;
        if (page == null) return "";
        // Mutates the document, and callers read the new name afterwards; for example 'out/a.dat'
        // with FileExtension '.csv' becomes 'out/a.csv'.
        page.ExportFileName = System.IO.Path.ChangeExtension(page.ExportFileName, typeSettings.FileExtension);
        try
        {
            var xmlStr = string.Empty;
            progress.Report(new ProgressMessage(
                $"Creating csv file:  " + page.ExportFileName,
                processId));

            // Matches the FileEncoding setting against encoding display names exactly; if none
            // matches, First throws, and the catch below reports the error.
            var encoding = Encoding.GetEncodings().First(p => p.DisplayName.Equals(settings.FileEncoding)).GetEncoding();
            StringBuilder sb = new();
            var bFirst = true;

            if (typeSettings.IsIncludeHeaderRow)
            {
                // The header is written unless appending to a file that already has content; a
                // file under 100 bytes that holds only whitespace counts as empty, so it gets a
                // header too.
                if (!typeSettings.IsAppendToExistingFile || !System.IO.File.Exists(page.ExportFileName) || (new System.IO.FileInfo(page.ExportFileName).Length < 100 && string.IsNullOrWhiteSpace(System.IO.File.ReadAllText(page.ExportFileName))))
                {
                    foreach (var fieldLink in page.DocumentContentType.FieldLinks)
                    {
                        if (!bFirst) sb.Append(typeSettings.Separator);

                        if (typeSettings.IsAddDoubleQuotes)
                        {
                            sb.AppendFormat("\"{0}\"", fieldLink.Name.Replace("\"", "\"\""));
                        }
                        else
                        {
                            sb.AppendFormat("{0}", fieldLink.Name);
                        }
                        bFirst = false;
                    }
                }
                // Appended even when the header was skipped; in the append branches Trim then
                // removes this leading line break.
                sb.Append(System.Environment.NewLine);
            }
            if (typeSettings.IsTableSeparation)
            {
                //A field can contain alternative values separated by '|'.
                //Assure that every field with alternatives has the same
                //amount of alternatives.
                var cnt = -1;
                foreach (var fieldLink in page.DocumentContentType.FieldLinks)
                {
                    // Counts the '|' separators, so 'a|b|c' gives 2 and a null value gives 0.
                    var values = fieldLink.Value != null ? fieldLink.Value.Count(f => f == '|') : 0;
                    if (cnt == -1 && values > 0)
                    {
                        cnt = values;
                    }
                    // Only fields with at least one '|' are compared with the first such count.
                    // Values without '|' are not checked.
                    if (cnt > 0 && values != cnt && values > 0)
                    {
                        throw new Exception("Field '" + fieldLink.Name + "' contains an invalid amount of alternatives and cannot be exported using TableSeparation");
                    }
                }
                // If no field has a '|', cnt becomes 0, so exactly one row is written.
                if (cnt == -1) cnt = 0;

                // Writes cnt+1 rows. For example, fields 'a|b|c', 'x' and '1|2|3' with ',' as
                // separator give cnt 2 and the rows 'a,x,1', 'b,x,2' and 'c,x,3'. A field without
                // alternatives repeats on every row.
                for (int i = 0; i <= cnt; i++)
                {
                    bFirst = true;
                    foreach (var fieldLink in page.DocumentContentType.FieldLinks)
                    {
                        if (!bFirst) sb.Append(typeSettings.Separator);
                        // With field names included, the name is written directly before its
                        // value, with no separator between them.
                        if (typeSettings.IsIncludeFieldNames)
                        {
                            if (typeSettings.IsAddDoubleQuotes)
                            {
                                sb.AppendFormat("\"{0}\"", fieldLink.Name.Replace("\"", "\"\""));
                            }
                            else
                            {
                                sb.AppendFormat("{0}", fieldLink.Name);
                            }
                        }

                        if (typeSettings.IsAddDoubleQuotes)
                        {
                            // Quotes inside a value are doubled before it is wrapped in quotes, so
                            // a"b is written as "a""b".
                            sb.AppendFormat("\"{0}\"", ExtractValueByIndex(fieldLink.Value, i).Replace("\"", "\"\""));
                        }
                        else
                        {
                            sb.Append(ExtractValueByIndex(fieldLink.Value, i));
                        }
                        bFirst = false;

                    }
                    sb.Append(System.Environment.NewLine);
                }
            }
            else
            {
                // Without table separation the whole document is one row, and no line break is
                // appended here; the WriteLine calls below end it.
                bFirst = true;
                foreach (var fieldLink in page.DocumentContentType.FieldLinks)
                {
                    if (!bFirst) sb.Append(typeSettings.Separator);
                    if (typeSettings.IsIncludeFieldNames)
                    {
                        if (typeSettings.IsAddDoubleQuotes)
                        {
                            sb.AppendFormat("\"{0}\"", fieldLink.Name.Replace("\"", "\"\""));
                        }
                        else
                        {
                            sb.AppendFormat("{0}", fieldLink.Name);
                        }
                    }

                    if (typeSettings.IsAddDoubleQuotes)
                    {
                        sb.AppendFormat("\"{0}\"", (fieldLink.Value ?? "").Replace("\"", "\"\""));
                    }
                    else
                    {
                        // A null value appends nothing and leaves an empty column.
                        sb.Append(fieldLink.Value);
                    }
                    bFirst = false;
                }
            }

            if (isTest)
            {
                return sb.ToString();
            }
            else
            {
                var exportDir = System.IO.Path.GetDirectoryName(page.ExportFileName);
                if (settings.IsRequireFolderExists)
                {
                    if (!System.IO.Directory.Exists(exportDir)) { throw new Exception("Folder doesn't exist: " + exportDir); }
                }
                else
                {
                    System.IO.Directory.CreateDirectory(exportDir);
                }

                //Delete any temp file if any still exists
                if (System.IO.File.Exists(System.IO.Path.ChangeExtension(page.ExportFileName, ".tmp")))
                {
                    // Removes a leftover .tmp file beside the target; this exporter itself writes
                    // straight to the target.
                    System.IO.File.Delete(System.IO.Path.ChangeExtension(page.ExportFileName, ".tmp"));
                }

                if (typeSettings.IsAppendToExistingFile)
                {
                    if (System.IO.File.Exists(page.ExportFileName))
                    {

                        using (var writer = new System.IO.StreamWriter(page.ExportFileName, true, encoding))
                        {
                            // Trim strips the leading line break left when the header is skipped
                            // and the trailing line break of table rows. It also strips whitespace
                            // at the ends of the first and last values. WriteLine then ends the
                            // appended block with one line break.
                            writer.WriteLine(sb.ToString().Trim());
                        }
                    }
                    else
                    {
                        // The first append to a missing file creates it; the header was already
                        // added above because the file did not exist.
                        using var writer = new System.IO.StreamWriter(System.IO.File.Open(page.ExportFileName, System.IO.FileMode.Create), encoding);
                        writer.WriteLine(sb.ToString().Trim());
                    }
                }
                else
                {
                    if (System.IO.File.Exists(page.ExportFileName))
                    {
                        if (settings.IsOverwrite)
                        {
                            System.IO.File.Delete(page.ExportFileName);
                            using var writer = new System.IO.StreamWriter(System.IO.File.Open(page.ExportFileName, System.IO.FileMode.Create), encoding);
                            // The untrimmed text is written here, so a trailing line break from
                            // table rows stays in place before WriteLine adds another.
                            writer.WriteLine(sb.ToString());
                        }
                        else
                        {
                            throw new Exception("Export file '" + page.ExportFileName + "' already exists overwriting is disabled.");
                        }
                    }
                    else
                    {
                        using var writer = new System.IO.StreamWriter(System.IO.File.Open(page.ExportFileName, System.IO.FileMode.Create), encoding);
                        writer.WriteLine(sb.ToString());
                    }
                }
            }
            // A successful file write returns the empty string set at the start of the try block.
            return xmlStr;
        }
        catch (Exception e)
        {
            // The error is always reported; in test mode the method then falls through and returns
            // null, otherwise the exception is rethrown unchanged.
            progress.Report(new ProgressMessage(
           "Error generating xml for file " + page.OriginalFileName + ". Message: " + e.Message,
           e, false, processId));
            if (!isTest)
            {
                throw;
            }
        }
        return null;
    }
    /// <summary>
    /// Returns the index-th '|'-separated option when the value has alternatives, the whole value
    /// when it has none, and an empty string for null. The check in ExportFile keeps index in range
    /// for every value that has alternatives.
    /// </summary>
    private string ExtractValueByIndex(string value, int index)
    {
        if (value != null)
        {
            var opts = value.Split('|');
            if (opts.Length > 1)
            {
                return opts[index];
            }
            return value;
        }
        return "";
    }
}
