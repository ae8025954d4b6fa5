/*
 * Strips metadata from the documents of a workflow step, picking a format-specific cleaner by file
 * extension, then records the results and license usage. Execute loads the settings and the
 * removal and exclusion pattern lists. It then cleans the current export documents in parallel,
 * each under a time and memory monitor, and decides per exception whether to mark the document as
 * failed or to fail the whole run. PDFs go through a chain of up to three passes with temporary
 * files, retried once without resource optimization on out-of-memory. Afterwards results can be
 * written to SQL Server and license counters are updated.
 */
using System.Runtime.InteropServices.JavaScript;
using Aspose.Cells;
using Aspose.Imaging;
using Aspose.Pdf;
using Aspose.Pdf.Optimization;
using Aspose.Pdf.Text;
using Aspose.Slides;
using Aspose.Words;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.MetadataCleaning.MetadataCleaners;
using Brateria.Enterprise.Activities.MetadataCleaning.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Metadata.DbContexts;
using Brateria.Enterprise.Metadata.Entities;

namespace Brateria.Enterprise.Activities.MetadataCleaning;

public class MetadataCleaner : IActivity, IDisposable
{
    private readonly IProgress<ProgressMessage> _progress;
    private readonly int _processId;
    private readonly CancellationToken _ct;
    /// <summary>
    /// Assigned at the start of Execute and read by every helper, so Execute must run before any of
    /// them; if the profile is not a MetadataCleaningSettings the cast yields null and Execute
    /// fails when it reads the parallelism setting.
    /// </summary>
    private MetadataCleaningSettings _settings;
    /// <summary>
    /// Both pattern lists are rebuilt on each Execute call and only read while the parallel workers
    /// run, which lets all workers share them.
    /// </summary>
    private List<string> _removalPatterns;
    private List<string> _exclusionPatterns;

    public MetadataCleaner(IProgress<ProgressMessage> progress, int processId, System.Threading.CancellationToken ct)
    {
        _progress = progress;
        _processId = processId;
        _ct = ct;
    }

    public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
    {
        _settings = baseSettings as MetadataCleaningSettings;
        // Counting is enabled only when the process starts this activity with a count of zero;
        // later increments within the loop do not switch it off because the flag is captured here.
        var isLicenseCountEnabled = docProcess.DocLicenseCount == 0;

        // A setting of zero or less becomes -1, which lets Parallel.ForEach use as many workers as
        // it likes; a setting of 4 caps it at four documents at a time.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = _settings.MaxDegreeOfParallelism <= 0 ? -1 : _settings.MaxDegreeOfParallelism,
            CancellationToken = _ct,
        };

        var totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;  // Get total memory available 
        // Each monitored document may use at most half of the memory the runtime reports as
        // available, for example 8 GB when 16 GB is available.
        long allowedMemoryLimit = (long)(0.5 * totalMemory);

        _removalPatterns = [];
        _exclusionPatterns = [];

        if (_settings.RemovalDictionary != null)
        {
            // ConnectionString is read as a plain text file path with one pattern per line; blank
            // and whitespace-only lines are dropped so they never act as patterns.
            _removalPatterns = File.ReadAllLines(_settings.RemovalDictionary.ConnectionString).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        }

        if (_settings.ExclusionsDictionary != null)
        {
            _exclusionPatterns = File.ReadAllLines(_settings.ExclusionsDictionary.ConnectionString).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        }

        Parallel.ForEach(docProcess.CurrentExportDocuments, parallelOptions, doc =>
        {
            try
            {
                // GetAwaiter().GetResult() blocks the worker and rethrows the original exception
                // rather than an AggregateException, which is what lets the typed catch blocks
                // below see TimeoutException and OutOfMemoryException.
                TaskRunner.RunWithMonitoringAsync(
                    token =>
                    {
                        // Only the first media entry of a document is examined; anonymize exports
                        // return before cleaning, so their file name and hash stay as they were.
                        if (doc.Media[0].RecognitionExportType == RecognitionExportTypes.Anonymize)
                        {
                            _progress.Report(new ProgressMessage($"Skipping metadata cleaning for anonymize export: {doc.Media[0].FileName}", _processId, ProgressTypes.Obsolete));
                            return Task.CompletedTask;
                        }

                        string currentFileName = doc.Media[0].FileName;

                        _progress.Report(new ProgressMessage($"Cleaning metadata : {doc.Media[0].FileName}", _processId, ProgressTypes.Obsolete));

                        this.CleanDocument(doc);

                        if (doc.Media[0].Metadata != null)
                        {
                            if (!doc.Media[0].Metadata.IsDocumentChanged)
                            {
                                // CleanDocument always switches FileName to the cleaned copy; when
                                // nothing changed, the original name is restored so the untouched
                                // file travels on.
                                doc.Media[0].FileName = currentFileName;
                            }

                            // HashOut is derived from the FileName value chosen above, so it
                            // reflects the cleaned copy only when the document changed.
                            doc.Media[0].Metadata.HashOut = doc.Media[0].FileName.ComputeSha256String();
                        }

                        return Task.CompletedTask;
                    },
                    TimeSpan.FromSeconds(_settings.Timeout),
                    allowedMemoryLimit,
                    500 // Memory check every 500 ms
                ).GetAwaiter().GetResult();
            }
            catch (TimeoutException ex)
            {
                // The same decision is made in all three catch blocks: with error-ignoring enabled
                // and at least one other document in the whole export set, the document is marked
                // as failed and the loop goes on; otherwise the exception propagates and
                // Parallel.ForEach stops and throws it wrapped in an AggregateException.
                if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                {
                    // Any other document in AllExportDocuments counts, including ones that already
                    // failed, so only a single-document export rethrows here.
                    if (docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        // Ignore the error and continue to try exporting other files.
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = $"Timeout: {ex.Message}";

                        _progress.Report(new ProgressMessage($"Timeout checking file: {doc.Media[0].FileName} : {ex.Message}", _processId, ProgressTypes.Error));
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw; // Cannot ignore error and all documents have not be cleaned, fail this workflow
                }
            }
            catch (OutOfMemoryException ex)
            {
                if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                {
                    if (docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        // Ignore the error and continue to try exporting other files.
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        // The state and note are set before FailFast, but FailFast ends the
                        // process at once, so the database export and license steps after the loop
                        // never run for this run.
                        doc.DocumentState.Note = $"Memory limit exceeded: {ex.Message}";

                        _progress.Report(new ProgressMessage($"Memory exceeded checking file: {doc.Media[0].FileName} : {ex.Message}", _processId, ProgressTypes.Error));

                        // Exiting gracefully will not thrown and not release memory so we have to take a more drastic approach
                        Environment.FailFast("Service terminated by exceeding memory limit.");
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw; // Cannot ignore error and all documents have not be cleaned, fail this workflow
                }
            }
            catch (Exception ex)
            {
                // Unlike the two blocks above, a missing ISelectedWorkflow is treated as not
                // ignoring errors instead of throwing a NullReferenceException.
                if (docProcess.ISelectedWorkflow?.IgnoreErrorDocuments ?? false)
                {
                    if (docProcess.AllExportDocuments.Any(p => p != doc))
                    {
                        // Ignore the error and continue to try exporting other files.
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = ex.Message;

                        _progress.Report(new ProgressMessage($"Error cleaning metadata : {doc.Media[0].FileName} : {ex.Message}", _processId, ProgressTypes.Error));
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw; // Cannot ignore error and all documents have not be cleaned, fail this workflow
                }
            }
        });

        // Successful documents are written first and failed ones second, each call with its own
        // context and single SaveChanges.
        if (_settings.IsExportToDatabase)
        {
            this.ExportMetadataToDatabase(docProcess.CurrentExportDocuments.ToList(), false);

            this.ExportMetadataToDatabase(docProcess.AllExportDocumentsError.ToList(), true);
        }

        // Add to License Counters
        foreach (WorkflowDocument doc in docProcess.CurrentExportDocuments)
        {
            // Documents whose cleaner reported no pages add nothing to either counter.
            if (doc.Media[0].PageCount > 0)
            {
                this.UpdateLicenseCounters(docProcess, isLicenseCountEnabled, doc.Media[0].PageCount);
            }
        }

        return true;
    }

    /// <summary>
    /// Loads the file rows whose Id matches a document's DocumentIdExternalInt, updates status,
    /// flags and notes, copies HashOut and marks matching image rows as replaced. Documents without
    /// a matching row are skipped, and all changes are saved together at the end.
    /// </summary>
    private void ExportMetadataToDatabase(List<WorkflowDocument> workflowDocuments, bool isError)
    {
        try
        {
            var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
            optionsBuilder.UseSqlServer(_settings.Database.ConnectionString);
            using var dbContext = new SqlDbContext(optionsBuilder.Options);

            var docsIds = workflowDocuments.Select(d => d.DocumentIdExternalInt).ToList();

            // Parser Step: 1
            var files = dbContext.DocumentFiles.Where(f => docsIds.Contains(f.Id))
                .ToList();

            foreach (var file in files)
            {
                // Every loaded row came from the id list, so a match always exists; if two
                // documents share an id, the first one wins.
                var doc = workflowDocuments.First(d => d.DocumentIdExternalInt == file.Id);
                var metadata = doc?.Media[0].Metadata;

                if (isError)
                {
                    // Update the main File Information
                    file.Status = DocumentStatus.MetadataCleanError;
                    file.IsMetadataCleaned = false;
                    file.IsImagesCleaned = false;
                    // On the error path the note comes from the DocumentState note written by the
                    // catch blocks in Execute.
                    file.MetadataCleanedNote = doc.DocumentState.Note;
                }
                else
                {
                    // Update the main File Information
                    file.Status = DocumentStatus.MetadataCleaned;
                    file.IsMetadataCleaned = true;
                    file.IsImagesCleaned = metadata?.Images.Any(p => p.IsReplaced) ?? false;
                    file.MetadataCleanedNote = "";
                    // Duplicate field names are collapsed before joining, so ["Author", "Author",
                    // "Title"] is stored as "Author; Title"; missing metadata gives an empty
                    // string.
                    file.RemovedFields = string.Join("; ", metadata?.RemovedFields.Distinct() ?? Enumerable.Empty<string>());
                }

                // This block also runs for failed documents, so their HashOut and replaced images
                // are recorded as well.
                if (metadata != null)
                {
                    // Create or Update the Metadata Information
                    file.HashOut = metadata.HashOut;

                    var replacedImages = metadata.Images.Where(p => p.IsReplaced);

                    // Mark Images as having been replaced
                    foreach (var image in replacedImages)
                    {
                        // One query per replaced image finds the row by file, page number and
                        // image index; images with no such row are silently ignored.
                        var existingImage = dbContext.DocumentImages.FirstOrDefault(i =>
                            i.DocumentFileId == file.Id &&
                            i.PageNumber == image.PageNumber &&
                            i.ImageIndex == image.ImageIndex);

                        if (existingImage != null)
                        {
                            existingImage.IsReplaced = true;
                        }
                    }
                }
            }

            dbContext.SaveChanges();
        }
        catch (Exception ex)
        {
            // The failure is reported and rethrown, so a database error fails the activity after
            // all documents were already cleaned.
            _progress.Report(new ProgressMessage($"Error saving metadata to database: {ex.Message} : {ex.InnerException}", _processId, ProgressTypes.Error));

            throw;
        }
    }

    /// <summary>
    /// Each counted document adds one, and then either its page count or one more. A 10-page
    /// document adds 11 when image EXIF cleaning, embedded file removal, annotation removal or
    /// hyperlink disabling is enabled, and 2 otherwise, while PageCount grows by 10.
    /// </summary>
    private void UpdateLicenseCounters(IDocumentProcess docProcess, bool isLicenseCountEnabled, int pageCount)
    {
        if (isLicenseCountEnabled)
        {
            docProcess.DocLicenseCount++;       // Add one for each document
            docProcess.PageCount += pageCount;

            if (_settings.IsCleanExifOnImages || _settings.IsRemoveEmbeddedFiles || _settings.IsRemoveAnnotations || _settings.IsDisableHyperlinks)
            {
                docProcess.DocLicenseCount += pageCount;   // Add one for each page
            }
            else
            {
                docProcess.DocLicenseCount += 1;           // Add one for the document otherwise
            }
        }
    }

    /// <summary>
    /// Runs EXIF cleaning on the listed images when enabled, then hands the file to the cleaner for
    /// its extension. On success it points FileName at the cleaned copy; an unsupported extension
    /// throws, and Execute's generic handler then decides the outcome.
    /// </summary>
    private void CleanDocument(WorkflowDocument doc)
    {
        try
        {
            var fileName = doc.Media[0].FileName;

            List<PdfImageMetadata> tmpPdfImageMetadata = null;

            if(doc.Media[0].Metadata != null)
            {
                var test = ValidateMetadataClean(doc.Media[0].Metadata);

                tmpPdfImageMetadata = doc.Media[0].Metadata.Images;

                if (_settings.IsCleanExifOnImages && doc.Media[0].Metadata.Images.Any())
                {
                    // The page count set here is later replaced by the value the format cleaner
                    // returns.
                    doc.Media[0].PageCount = ImageCleaner.RemoveMetadataFromImages(fileName, doc.Media[0].Metadata.Images.ToList(), doc.UserFileName);
                }
            }

            // Lowercasing lets ".PDF" or ".Docx" match the cases below.
            var extension = Path.GetExtension(fileName).ToLower();

            // The cleaned copy keeps the full original name and repeats the extension, so
            // "report.pdf" becomes "report.pdf_ano.pdf"; the original file is left in place.
            var newFileName = $"{fileName}_ano{Path.GetExtension(fileName)}";

            switch (extension)
            {
                case ".pdf":
                    this.CleanPdfDocument(doc, fileName, newFileName, tmpPdfImageMetadata);
                    break;

                case ".doc":
                case ".rtf":
                case ".odt":
                case ".docx":

                    var (pageCount, fieldsRemovedWord) = new WordMetadataCleaner().Clean(fileName, newFileName, _settings, _removalPatterns, _exclusionPatterns);

                    doc.Media[0].PageCount = pageCount;

                    if (doc.Media[0].Metadata != null)
                    {
                        doc.Media[0].Metadata.RemovedFields = fieldsRemovedWord.ToList();
                        // Word, Excel and PowerPoint files count as changed only when their
                        // cleaner removed at least one field.
                        doc.Media[0].Metadata.IsDocumentChanged = fieldsRemovedWord.Any();
                    }
                    break;

                case ".xls":
                case ".xlsx":
                case ".csv":
                case ".ods":

                    var (pageCountExcel, fieldsRemovedExcel) = new ExcelMetadataCleaner().Clean(fileName, newFileName, _settings, _removalPatterns, _exclusionPatterns);

                    doc.Media[0].PageCount = pageCountExcel;

                    if (doc.Media[0].Metadata != null)
                    {
                        doc.Media[0].Metadata.RemovedFields = fieldsRemovedExcel.ToList();
                        doc.Media[0].Metadata.IsDocumentChanged = fieldsRemovedExcel.Any();
                    }
                    break;

                case ".ppt":
                case ".pptx":
                case ".odp":

                    var (pageCountPowerpoint, fieldsRemovedPowerpoint) = new PptMetadataCleaner().Clean(fileName, newFileName, _settings, _removalPatterns, _exclusionPatterns);

                    doc.Media[0].PageCount = pageCountPowerpoint;

                    if (doc.Media[0].Metadata != null)
                    {
                        doc.Media[0].Metadata.RemovedFields = fieldsRemovedPowerpoint.ToList();
                        doc.Media[0].Metadata.IsDocumentChanged = fieldsRemovedPowerpoint.Any();
                    }
                    break;

                case ".jpg":
                case ".jpeg":
                case ".png":
                case ".bmp":
                case ".tif":
                case ".tiff":
                case ".gif":
                case ".ico":

                    doc.Media[0].PageCount = new ImageMetadataCleaner().Clean(fileName, newFileName, _settings, _removalPatterns, _exclusionPatterns);

                    if (doc.Media[0].Metadata != null)
                    {
                        // Image files are always treated as changed, whatever the cleaner removed.
                        doc.Media[0].Metadata.IsDocumentChanged = true;
                    }
                    break;

                default:
                    throw new Exception($"Unsupported file type: {extension}");
            }

            // Reached only when the cleaner did not throw, so a failed document keeps pointing at
            // its original file.
            doc.Media[0].FileName = $"{fileName}_ano{Path.GetExtension(fileName)}";

            _progress.Report(new ProgressMessage($"Finished cleaning metadata : {doc.Media[0].FileName}", _processId, ProgressTypes.Obsolete));
        }
        catch
        {

            throw;
        }
    }

    /// <summary>
    /// Runs the PDF pipeline once with the shared settings and, on out-of-memory, once more with
    /// resource optimization turned off; a second out-of-memory rethrows the first exception, and
    /// other exceptions propagate unchanged.
    /// </summary>
    private void CleanPdfDocument(WorkflowDocument doc, string fileName, string newFileName, List<PdfImageMetadata> imagesToClean)
    {
        bool fallbackAttempted = false;

        try
        {
            this.PerformPdfCleaning(doc, fileName, newFileName, imagesToClean, _settings);
        }
        catch (OutOfMemoryException oom)
        {
            // Retry without optimization on OOM
            _progress.Report(new ProgressMessage($"OutOfMemoryException during PDF cleaning, retrying without optimization: {fileName}", _processId, ProgressTypes.Obsolete));

            // Create a copy of settings with optimization disabled to avoid ConcurrentBag issues
            var settingsWithoutOptimization = ObjectCopier.Clone(_settings);
            // The change is made on a clone so the shared settings used by other parallel
            // documents keep optimization on.
            settingsWithoutOptimization.IsOptimizeResources = false;

            try
            {
                // Clean up any partial output from the failed attempt
                if (File.Exists(fileName+"_"))
                {
                    File.Delete(fileName + "_");
                }
                

                this.PerformPdfCleaning(doc, fileName, newFileName, imagesToClean, settingsWithoutOptimization);
                // Set only after the retry succeeds, so the success message below is reported only
                // for a completed fallback.
                fallbackAttempted = true;
            }
            catch (OutOfMemoryException)
            {
                // If still OOM even without optimization, throw the original exception
                throw oom;
            }
        }

        if (fallbackAttempted)
        {
            _progress.Report(new ProgressMessage($"Successfully cleaned PDF without optimization: {fileName}", _processId, ProgressTypes.Obsolete));
        }
    }

    /// <summary>
    /// Chains up to three passes: an optional FoxitMetadataCleaner pre-clean into a sibling file,
    /// an AsposeMetadataCleaner pass into fileName plus "_", and a final FoxitMetadataCleaner pass
    /// into newFileName. The finally block removes both temporary files whether or not the passes
    /// succeed, but never the original.
    /// </summary>
    private void PerformPdfCleaning(WorkflowDocument doc, string fileName, string newFileName, List<PdfImageMetadata> imagesToClean, MetadataCleaningSettings settings)
    {
        var foxitCleaner = new FoxitMetadataCleaner();
        var finalCleanFile = fileName;
        string intemediateFile = null;  // Store the intermediate file path to ensure it is not deleted early.

        try
        {
            // Step 1: Remove hyperlinks, annotations, and embedded files with Foxit if required
            if (settings.IsDisableHyperlinks || settings.IsRemoveAnnotations || settings.IsRemoveEmbeddedFiles)
            {
                // For "C:\in\a.pdf" the pre-clean output is "C:\in\a_foxit_preclean.pdf", and the
                // Aspose pass then reads that file instead of the original.
                intemediateFile = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + "_foxit_preclean" + Path.GetExtension(fileName));
                foxitCleaner.PrepareForAsposeCleaning(fileName, intemediateFile, settings);
                finalCleanFile = intemediateFile;
            }

            // Step 2: Clean metadata with Aspose
            var (pageCount, fieldsRemoved, producerAlt) = new AsposeMetadataCleaner().Clean(finalCleanFile, fileName + "_", doc.UserFileName, settings.MetadataCleaningType == MetadataCleaningTypes.PartialCleaning, settings, _removalPatterns, _exclusionPatterns, imagesToClean);

            // This value is replaced by the page count from the final pass just below.
            doc.Media[0].PageCount = pageCount;

            // Step 3: Clean metadata with Foxit to deeper clean the document including sanitation, attachments, bookmarks, etc
            doc.Media[0].PageCount = foxitCleaner.Clean(fileName + "_", newFileName, settings, _removalPatterns, _exclusionPatterns, fieldsRemoved);

            if (doc.Media[0].Metadata != null)
            {
                doc.Media[0].Metadata.RemovedFields = fieldsRemoved.ToList();
                // Any removed field, a configured replacement producer or any of the listed
                // rewriting options marks the PDF as changed, even when that option altered
                // nothing in this file.
                doc.Media[0].Metadata.IsDocumentChanged = fieldsRemoved.Any() || !string.IsNullOrWhiteSpace(settings.ProducerAlt) || 
                                                          settings.IsRemoveAnnotations || settings.IsRemoveEmbeddedFiles || settings.IsDisableHyperlinks || 
                                                          settings.IsOptimizeResources || settings.IsOverrideDocumentTitle;
            }

            if (doc.Media[0].Metadata != null)
            {
                if (!doc.Media[0].Metadata.IsDocumentChanged)
                {
                    // As a last check, a PDF with any image marked as replaced also counts as
                    // changed.
                    doc.Media[0].Metadata.IsDocumentChanged = (settings.IsCleanExifOnImages && doc.Media[0].Metadata == null) || doc.Media[0].Metadata.Images.Any(p => p.IsReplaced);
                }
            }
        }
        finally
        {
            // Clean up temporary files only after all cleaning steps are complete
            if (File.Exists(fileName+"_"))
            {
                File.Delete(fileName + "_");
            }

            if (!string.IsNullOrWhiteSpace(intemediateFile) && File.Exists(intemediateFile))
            {
                File.Delete(intemediateFile);
            }
        }
    }

    private bool ValidateMetadataClean(DocumentMetadata metadata)
    {
        return true;
    }

    public void Dispose()
    {
    }
}
