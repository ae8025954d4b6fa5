/*
 * Builds an inventory spreadsheet from a document process's extended-information records, then
 * either saves it to a resolved folder or adds it to the batch as an attachment. Execute checks
 * the settings type, stores the field populator and runs ArchiveBatch, which calls CreateExcelFile
 * for a final export with no selection filter. CreateExcelFile matches each record to a workflow
 * document and fills a 14-column DataTable. It imports that table into an Aspose.Cells worksheet
 * under a title row and a header row, sorts the rows on a hidden key column and saves the
 * workbook. Each stage reports progress through the injected IProgress.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Aspose.Cells;
using Brateria.Enterprise.Activities.ExtInfoExport.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.ExtInfoExport;

/// <summary>
/// The constructor arguments are kept in readonly fields, and every progress message sent from this
/// class carries the process id.
/// </summary>
public class ExtInfoExporter(
    IProgress<ProgressMessage> progress,
    int processId,
    CancellationToken ct) : IActivity, IDisposable
{
    private readonly IProgress<ProgressMessage> _progress = progress;
    private readonly int _processId = processId;
    private readonly CancellationToken _ct = ct;

    /// <summary>
    /// Execute sets this from its pop argument. CreateExcelFile reads it only when the workbook is
    /// saved to the archive folder, so a direct caller must set it first on that path.
    /// </summary>
    public IFieldPopulator FieldPop { get; set; } = null!;

    /// <summary>
    /// Returns true when no exception escapes. A settings profile of any other type raises
    /// ArgumentException before any work is done.
    /// </summary>
    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        FieldPop = pop;
        var archiveSettings = baseSettings as ExtInfoExportSettings
                              ?? throw new ArgumentException("ExtInfo export requires ExtInfoExportSettings.", nameof(baseSettings));

        ArchiveBatch(docProcess, archiveSettings);
        return true;
    }

    /// <summary>
    /// Runs the final export with no context, no selection filter and confidence level -1. Any
    /// failure is rethrown as a new exception whose message adds folder and overwrite guidance to
    /// the underlying message.
    /// </summary>
    protected void ArchiveBatch(IDocumentProcess docProcess, ExtInfoExportSettings archiveSettings)
    {
        var folder = "";
        try
        {
            folder = CreateExcelFile(docProcess, archiveSettings, null, false, true, -1);
        }
        catch (Exception e)
        {
            var err = "Error creating XLS file in folder '" + folder +
                      "'. Please make sure the folder is reachable and has a unique name or overwriting is enabled.\n\nDetails: " + e.Message;
            throw new Exception(err);
        }
    }

    /// <summary>
    /// Holds nothing to release; the workbook is disposed inside CreateExcelFile after it is saved.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Returns the full path the workbook was saved to. isFinal picks the document set and turns
    /// off the selection filter, while useSelection turns the filter on only when some document is
    /// selected. context and validConfLevel are passed through to the document process.
    /// </summary>
    public string CreateExcelFile(IDocumentProcess docProcess, ExtInfoExportSettings archiveSettings, object? context,
        bool useSelection, bool isFinal, int validConfLevel)
    {
        // This update runs before GetExtInfoList below, so the list is read after it.
        docProcess.UpdateExtInfoDb(["Ignore"], context, validConfLevel);

        List<WorkflowDocument> workflowDocuments;
        // A final export uses all export documents; otherwise only the export documents of
        // attachments whose origin type is not Ignore are used.
        if (isFinal)
        {
            workflowDocuments = docProcess.AllExportDocuments;
        }
        else
        {
            workflowDocuments = [];
            workflowDocuments.AddRange(docProcess.Attachments.Where(p =>
                    p.OriginType != OriginTypes.Ignore)
                .SelectMany(p => p.ExportDocuments));
        }

        var eis = docProcess.GetExtInfoList(true, context);
        // Rows are filled by column index, so this column order must stay fixed; index 13 is the
        // numeric sort key, which is sorted on and later hidden.
        var dt = new DataTable();
        dt.Columns.Add("ProcessId", typeof(int));
        dt.Columns.Add("Document nummer", typeof(string));
        dt.Columns.Add("Bestandsnaam import", typeof(string));
        dt.Columns.Add("Bestandsnaam export", typeof(string));
        dt.Columns.Add("Duplicaten", typeof(int));
        dt.Columns.Add("Weigeringsgrond", typeof(string));
        dt.Columns.Add("Uitval ja/nee", typeof(string));
        dt.Columns.Add("Document verwijderd ja/nee", typeof(string));
        dt.Columns.Add("Aantal pagina's voor", typeof(int));
        dt.Columns.Add("Aantal pagina's na", typeof(int));
        dt.Columns.Add("Creatiedatum bestand", typeof(string));
        dt.Columns.Add("Document notitie", typeof(string));
        dt.Columns.Add("Tags", typeof(string));
        dt.Columns.Add("Document nummer sortering", typeof(long));

        var dr = dt.NewRow();

        // i starts at 1 and grows once per added row, so after the loop i - 1 is the row count.
        // Both the sort range and the table range below are derived from i.
        var i = 1;
        // The filter applies only when useSelection is set and at least one document is marked for
        // bulk operation; with nothing marked, every matched record is exported.
        var bulkFilterActive = workflowDocuments.Any(d => d.IsSelectedForBulkOperation);
        if (!useSelection)
            bulkFilterActive = false;

        foreach (var d in eis)
        {
            // Records are matched by DocumentId, first in the chosen document set and then in the
            // excluded export documents. A record with no match in either is left out.
            var wd = workflowDocuments.FirstOrDefault(d2 => d2.DocumentId == d.DocumentId);
            wd ??= docProcess.AllExportDocumentsExcluded.FirstOrDefault(p => p.DocumentId == d.DocumentId);
            if (wd == null)
            {
                continue;
            }

            // A final export ignores the selection filter.
            if (!bulkFilterActive || isFinal || wd.IsSelectedForBulkOperation)
            {
                dr = dt.NewRow();
                // Ignored records get no document number, removal grounds, date, note or tags, and
                // they are flagged as dropped out ('Ja' in the Uitval column).
                if (d.Ignored == true)
                {
                    // n is the position in workflowDocuments; it is -1 when the match came only
                    // from the excluded list.
                    var n = workflowDocuments.FindIndex(p => p.DocumentId == d.DocumentId);
                    dr[0] = d.ProcessId;
                    dr[2] = d.FileName.Replace(";", ",");
                    dr[3] = d.FileName.Replace(";", ",");
                    dr[4] = d.DuplicatesCount ?? 0;
                    dr[6] = "Ja";
                    dr[7] = "Nee";
                    dr[8] = d.PageCount1 ?? 0;
                    dr[9] = d.PageCount2 ?? 0;
                    // The sort keys group regular rows first, then deleted rows, then ignored
                    // rows: regular rows use n + 1, deleted rows 8000001 + n and ignored rows
                    // 9000001 + n. For example, n = 4 gives 5, 8000005 and 9000005.
                    dr[13] = 9000001 + n;
                }
                else
                {
                    var n = workflowDocuments.FindIndex(p => p.DocumentId == d.DocumentId);
                    var num = n + 1;
                    // This is a five-digit, zero-padded number from the position: n = 4 gives
                    // '00005', and n = -1 gives '00000'.
                    var strnum = num.ToString("D5");
                    if (d.Deleted != null && d.Deleted == true)
                    {
                        dr[0] = d.ProcessId;
                        // Deleted documents are numbered 'Del_' plus the padded number, except in
                        // a final export, where the number is left empty.
                        dr[1] = (isFinal ? "" : "Del_" + strnum);
                        dr[2] = d.FileName.Replace(";", ",");
                        // The export filename falls back to the import filename when no user
                        // filename is set, and semicolons become commas in either case.
                        dr[3] = (d.UserFileName == null
                            ? d.FileName.Replace(";", ",")
                            : d.UserFileName.Replace(";", ","));
                        dr[4] = d.DuplicatesCount ?? 0;
                        dr[6] = "Nee";
                        dr[7] = "Ja";
                        dr[8] = d.PageCount1 ?? 0;
                        dr[9] = d.PageCount2 ?? 0;
                        dr[10] = d.DateReceived;
                        dr[11] = d.Note;
                        dr[13] = 8000001 + n;
                    }
                    else
                    {
                        dr[0] = d.ProcessId;
                        dr[1] = strnum;
                        dr[2] = d.FileName.Replace(";", ",");
                        dr[3] = (d.UserFileName == null
                            ? d.FileName.Replace(";", ",")
                            : d.UserFileName.Replace(";", ","));
                        dr[4] = d.DuplicatesCount ?? 0;
                        // Semicolon-separated removal grounds are shown comma-separated, so 'a;b'
                        // becomes 'a, b'.
                        dr[5] = d.RemovalGrounds.Replace(";", ", ");
                        dr[6] = "Nee";
                        dr[7] = "Nee";
                        dr[8] = d.PageCount1 ?? 0;
                        dr[9] = d.PageCount2 ?? 0;
                        dr[10] = d.DateReceived;
                        dr[11] = d.Note;
                        dr[13] = n + 1;
                    }

                    // Tags are written only for records that are not ignored, joined with commas.
                    if (wd != null && wd.DocumentTags.Count > 0)
                    {
                        dr[12] = string.Join(',', wd.DocumentTags);
                    }
                }

                dt.Rows.Add(dr);
                i++;
            }
        }

        _progress.Report(new ProgressMessage("Number of files: " + (i-1), _processId, ProgressTypes.Normal));
        
        _progress.Report(new ProgressMessage("Creating Workbook", _processId, ProgressTypes.Normal));

        // Zero-based row 0 is a 60-point title row holding the logo and the title text, row 1
        // holds the column headers and the data starts at row 2.
        var workbook = new Workbook();
        workbook.BuiltInDocumentProperties.Title = "Inventarislijst";
        workbook.BuiltInDocumentProperties.Subject = docProcess.ProcessTagDescription;
        workbook.BuiltInDocumentProperties.Author = "Brateria Nederland";

        var defaultStyle = workbook.CreateStyle();
        defaultStyle.Font.Name = "Calibri";
        defaultStyle.Font.Size = 11;
        defaultStyle.VerticalAlignment = TextAlignmentType.Center;
        defaultStyle.HorizontalAlignment = TextAlignmentType.Left;
        workbook.DefaultStyle = defaultStyle;

        var worksheet = workbook.Worksheets[0];
        worksheet.Name = "Inventarislijst";
        worksheet.Cells.SetRowHeight(0, 60);
        var headerStyle = worksheet.Cells["A1"].GetStyle();
        headerStyle.Pattern = BackgroundType.Solid;
        headerStyle.ForegroundColor = System.Drawing.Color.LightGray;
        headerStyle.Font.IsBold = true;
        headerStyle.Font.Size = 22;
        // The title style covers columns A to M only; column N holds the sort key and is hidden
        // later.
        worksheet.Cells["A1"].SetStyle(headerStyle);
        worksheet.Cells["B1"].SetStyle(headerStyle);
        worksheet.Cells["C1"].SetStyle(headerStyle);
        worksheet.Cells["D1"].SetStyle(headerStyle);
        worksheet.Cells["E1"].SetStyle(headerStyle);
        worksheet.Cells["F1"].SetStyle(headerStyle);
        worksheet.Cells["G1"].SetStyle(headerStyle);
        worksheet.Cells["H1"].SetStyle(headerStyle);
        worksheet.Cells["I1"].SetStyle(headerStyle);
        worksheet.Cells["J1"].SetStyle(headerStyle);
        worksheet.Cells["K1"].SetStyle(headerStyle);
        worksheet.Cells["L1"].SetStyle(headerStyle);
        worksheet.Cells["M1"].SetStyle(headerStyle);

        var logoFilename = archiveSettings.ArchiveXlsSettings.LogoFilename;
        // The logo is added only when a path is set and the file exists; otherwise the title row
        // has no picture.
        if(!string.IsNullOrWhiteSpace(logoFilename) && File.Exists(logoFilename))
        {
            // Pictures[0] is the logo just added, because the worksheet is new and no picture is
            // added before it.
            worksheet.Pictures.Add(0, 0, logoFilename);
            worksheet.Pictures[0].Width = 200;
            worksheet.Pictures[0].Height = 65;
            worksheet.Pictures[0].Top = 8;
            worksheet.Pictures[0].Left = 10;
        }

        worksheet.Cells["C1"].PutValue("Inventarislijst");

        _progress.Report(new ProgressMessage("Formatting Workbook", _processId, ProgressTypes.Normal));
        var imo = new ImportTableOptions
        {
            IsFieldNameShown = false
        };
        // ImportData writes the table without field names, starting at zero-based row 2 (Excel row
        // 3). This leaves Excel row 2 for the header texts below, which repeat the DataTable
        // column names.
        worksheet.Cells.ImportData(dt, 2, 0, imo);
        worksheet.Cells["A2"].PutValue("ProcessId");
        worksheet.Cells["B2"].PutValue("Document nummer");
        worksheet.Cells["C2"].PutValue("Bestandsnaam import");
        worksheet.Cells["D2"].PutValue("Bestandsnaam export");
        worksheet.Cells["E2"].PutValue("Duplicaten");
        worksheet.Cells["F2"].PutValue("Weigeringsgrond");
        worksheet.Cells["G2"].PutValue("Uitval ja/nee");
        worksheet.Cells["H2"].PutValue("Document verwijderd ja/nee");
        worksheet.Cells["I2"].PutValue("Aantal pagina's voor");
        worksheet.Cells["J2"].PutValue("Aantal pagina's na");
        worksheet.Cells["K2"].PutValue("Creatiedatum bestand");
        worksheet.Cells["L2"].PutValue("Document notitie");
        worksheet.Cells["M2"].PutValue("Tags");
        worksheet.Cells["N2"].PutValue("Document nummer sortering");
        var headerRowStyle = worksheet.Cells["A2"].GetStyle();
        headerRowStyle.Pattern = BackgroundType.Solid;
        headerRowStyle.ForegroundColor = System.Drawing.Color.Black;
        headerRowStyle.Font.Color = System.Drawing.Color.White;
        headerRowStyle.Font.IsBold = true;
        worksheet.Cells["A2"].SetStyle(headerRowStyle);
        worksheet.Cells["B2"].SetStyle(headerRowStyle);
        worksheet.Cells["C2"].SetStyle(headerRowStyle);
        worksheet.Cells["D2"].SetStyle(headerRowStyle);
        worksheet.Cells["E2"].SetStyle(headerRowStyle);
        worksheet.Cells["F2"].SetStyle(headerRowStyle);
        worksheet.Cells["G2"].SetStyle(headerRowStyle);
        worksheet.Cells["H2"].SetStyle(headerRowStyle);
        worksheet.Cells["I2"].SetStyle(headerRowStyle);
        worksheet.Cells["J2"].SetStyle(headerRowStyle);
        worksheet.Cells["K2"].SetStyle(headerRowStyle);
        worksheet.Cells["L2"].SetStyle(headerRowStyle);
        worksheet.Cells["M2"].SetStyle(headerRowStyle);

        _progress.Report(new ProgressMessage("Sorting the data", _processId, ProgressTypes.Normal));
        // Sorts ascending on column index 13 over zero-based rows 2 to i. With 3 data rows i is 4,
        // so rows 2, 3 and 4 are sorted into the regular, deleted, ignored grouping.
        var ds = workbook.DataSorter;
        ds.Order1 = SortOrder.Ascending;
        ds.Key1 = 13;
        var ca = new CellArea
        {
            StartRow = 2,
            StartColumn = 0,
            EndRow = i,
            EndColumn = 13,
        };
        ds.Sort(worksheet.Cells, ca);

        // Turns the last zero-based data row into a one-based Excel row number. With 3 rows i
        // becomes 5, so the table spans A2:M5 including the header and leaves out the sort column
        // N.
        i++;
        var sr = $"M{i}";
        var listObject = worksheet.ListObjects[worksheet.ListObjects.Add("A2", sr, true)];
        listObject.TableStyleType = TableStyleType.None;
        worksheet.AutoFitColumns();
        // Hides column N, the sort key, after the columns have been auto-fitted.
        worksheet.Cells.HideColumn(13);

        string fullname;
        _progress.Report(new ProgressMessage("Saving the Workbook", _processId, ProgressTypes.Normal));
        // In this branch the file gets a GUID name in the attachment working folder. It is
        // registered as a generated attachment named 'Inventaris.xlsx' with origin type Other, and
        // then the workbook is saved.
        if (archiveSettings.ArchiveXlsSettings.AddToDocCollection)
        {
            _progress.Report(new ProgressMessage("Adding inventory file as last document to the batch", _processId));
            fullname = Path.Combine(docProcess.AttachmentWorkingFolder, Guid.NewGuid() + ".xlsx");
            var wd = new WorkflowDocument("Inventaris.xlsx", fullname)
            {
                OriginType = OriginTypes.Other
            };
            wd.Media[0].IsGenerated = true;
            docProcess.Attachments.Add(wd);
            workbook.Save(fullname);
            workbook.Dispose();
        }
        else
        {
            string folder;
            // ParseValuesAsText chooses ConvertText over ConvertPath, and the same choice is
            // applied to both the folder and the filename.
            if (archiveSettings.ArchiveXlsSettings.ParseValuesAsText)
            {
                folder = FieldPop.ConvertText(archiveSettings.ArchiveXlsSettings.ArchiveFolder, docProcess);
            }
            else
            {
                folder = FieldPop.ConvertPath(archiveSettings.ArchiveXlsSettings.ArchiveFolder, docProcess);
            }

            _progress.Report(new ProgressMessage("Folder: " + folder, _processId, ProgressTypes.Normal));
            // A missing target folder is created rather than reported as an error.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            if (archiveSettings.ArchiveXlsSettings.ParseValuesAsText)
            {
                fullname = FieldPop.ConvertText(archiveSettings.ArchiveXlsSettings.FileName, docProcess);
            }
            else
            {
                fullname = FieldPop.ConvertPath(archiveSettings.ArchiveXlsSettings.FileName, docProcess);
            }

            // '.xlsx' is always appended, so the resolved FileName is used as the name without an
            // extension.
            fullname = Path.Combine(folder, fullname + ".xlsx");

            _progress.Report(new ProgressMessage("Filename: " + fullname, _processId, ProgressTypes.Normal));
            // An existing file is deleted when Overwrite is set. Otherwise the export stops with
            // an exception, which ArchiveBatch rethrows with its own message.
            if (File.Exists(fullname))
            {
                if (archiveSettings.Overwrite)
                {
                    File.Delete(fullname);
                }
                else
                {
                    throw new Exception("File already exists and overwrite is not enabled");
                }
            }

            workbook.Save(fullname);
            workbook.Dispose();
        }

        return fullname;
    }
}
