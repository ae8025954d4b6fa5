/*
 * Removes or marks zones in single-medium PDF documents. The zones come from the documents'
 * extraction results. Execute walks each export document that has extraction results and passes it
 * to EraseFields. EraseFields turns every located alternative into a RemovalZone, strips those
 * zones from the OCR pages and rewrites the PDF through the engine chosen by ZoneRemovalMode. It
 * then points Media[0].FileName at the output. GeneratePreviews builds zones filtered by a
 * confidence level and returns the path of an annotated copy. Both routes fall back to a second
 * attempt when the PDF engine throws.
 */
using System;
using Brateria.Enterprise.Common;
using System.IO;
using System.Linq;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.ZoneRemoval.Legacy;
using Brateria.Enterprise.Activities.ZoneRemoval.Settings;
using static Brateria.Enterprise.Common.Structures.DocumentState;
using Brateria.Enterprise.Activities.ZoneRemoval.Common;
using Brateria.Enterprise.Activities.ZoneRemoval.Engines;
using System.Collections.Generic;
using System.Threading;

namespace Brateria.Enterprise.Activities.ZoneRemoval
{
    public class ZoneRemover : IActivity, IDisposable
    {
        /// <summary>
        /// Not readonly because GeneratePreviews swaps in a silent reporter, which then also
        /// silences any later EraseFields call on this instance.
        /// </summary>
        private IProgress<ProgressMessage> _progress;
        private readonly CancellationToken _ct;
        private readonly int _processId;
        #region IDisposable Support
        private bool _disposedValue = false;

        public ZoneRemover(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// The `as` cast gives null for any settings type other than ZoneRemovalSettings, and
        /// EraseFields reads settings.ZoneRemovalMode. The method returns true whenever it
        /// finishes; every failure surfaces as an exception.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            var settings = baseSettings as ZoneRemovalSettings;
            foreach (var doc in docProcess.CurrentExportDocuments.Where(p => p.ExtractionResults != null))
            {
                if (doc.Media.Count != 1)
                {
                    throw new Exception(
                        "Zone erasing is not supported for documents with multiple media. Please merge media first.");
                }

                // The extension is normalised before comparison, for example "scan.pdf" becomes
                // ".pdf", then ".PDF", then "PDF".
                var ext = Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "");
                if (ext.Equals("PDF"))
                {
                    EraseFields(settings, doc, pop, docProcess);
                }
                else
                {
                    throw new Exception("Zone removal can only be applied to PDF");
                }
            }
            return true;
        }

        public string GeneratePreviews(WorkflowDocument doc, int validConfLevel)
        {
            // Previews run with a reporter that discards every message.
            _progress = new ConsoleProgress<ProgressMessage>(data => { return; });

            // Preview settings are fixed here and are not read from a profile.
            var settings = new ZoneRemovalSettings()
            {
                BorderColor = ZoneRemovalColors.Grey,
                MaxDegreeOfParallelism = 3,
                ZoneRemovalMode = ZoneRemovalModes.MarkOnlyLegacy
            };

            if (doc.Media.Count != 1)
            {
                throw new Exception(
                    "Zone erasing is not supported for documents with multiple media. Please merge media first.");
            }

            var ext = Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "");
            if (!ext.Equals("PDF"))
            {
                throw new Exception("Zone removal can only be applied to PDF");
            }

            var zones = new List<RemovalZone>();
            foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                // Level 0 uses the upper validation threshold and level 1 the lower one. Level 2,
                // or any other value, uses 0, so only alternatives with a negative Confidence are
                // dropped.
                var minConfidence = validConfLevel == 0
                    ? extractionResult.ValidationMinConfidenceUpper
                    : validConfLevel == 1
                        ? extractionResult.ValidationMinConfidenceLower
                        : validConfLevel == 2
                            ? 0
                            : 0;
                // Skips alternatives without a line, and any line whose bounds are exactly Left 0,
                // Right 100, Top 0, Bottom 100.
                foreach (var extractionLine in extractionResult.Alternatives.Where(p =>
                             p.Line != null && p.Confidence >= minConfidence && !(p.Line.Left == 0 && p.Line.Right == 100 && p.Line.Top == 0 && p.Line.Bottom == 100)))
                {
                    // The zone receives the object returned by ObjectCopier.Clone, not
                    // extractionLine.Line itself, before Text is overwritten.
                    var line = ObjectCopier.Clone(extractionLine.Line);
                    // A blank or missing description becomes a single space, so a zone's Text is
                    // never null or empty.
                    line.Text = String.IsNullOrWhiteSpace(extractionLine.DescriptionValue)
                        ? " "
                        : extractionLine.DescriptionValue;
                    zones.Add(
                        new RemovalZone()
                        {
                            Line = line,
                            IsPreventZoneShrinking = extractionLine.IsPreventZoneRemovalShrink
                        });
                }
            }
            if (zones.Any())
            {
                // isPdf is true when the original name ends in ".pdf" in any case, or when the
                // medium is generated.
                bool isPdf = false;
                if ((!string.IsNullOrWhiteSpace(doc.OriginalFileName) &&
                     Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase)) || doc.Media[0].IsGenerated)
                    isPdf = true;
                
                return AnnotateZonesPdf(settings, zones, doc.Media[0], isPdf, doc.UserFileName, isZoneSelectionPreview: true);
            }
            else
            {
                bool isPdf = false;
                if ((!string.IsNullOrWhiteSpace(doc.OriginalFileName) &&
                     Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.InvariantCultureIgnoreCase)) || doc.Media[0].IsGenerated)
                    isPdf = true;

                // An empty zone list still produces a preview file through the same call.
                return AnnotateZonesPdf(settings, zones, doc.Media[0], isPdf, doc.UserFileName, isZoneSelectionPreview: true);
            }
        }

        /// <summary>
        /// Unlike GeneratePreviews, this applies no confidence filter: every alternative with a
        /// line, other than the 0/100 box, becomes a zone.
        /// </summary>
        private void EraseFields(ZoneRemovalSettings settings, WorkflowDocument doc, IFieldPopulator pop,
            IDocumentProcess docProcess)
        {
            _progress.Report(new ProgressMessage("Removing zones from document " + doc.StoredName, _processId,
                ProgressTypes.Obsolete));
            if (doc.Media.Count != 1)
            {
                throw new Exception(
                    "Zone removal is not supported for documents with multiple media. Please merge media first.");
            }

            var ext = Path.GetExtension(doc.Media[0].FileName).ToUpper().Replace(".", "");
            if (!ext.Equals("PDF"))
            {
                throw new Exception("Zone removal can only be applied to PDF");
            }
            var zones = new List<RemovalZone>();
            foreach (var extractionResult in doc.ExtractionResults.Results.Where(p => p.Alternatives.Any()))
            {
                foreach (var extractionLine in extractionResult.Alternatives.Where(p =>
                             p.Line != null && !(p.Line.Left == 0 && p.Line.Right == 100 && p.Line.Top == 0 && p.Line.Bottom == 100)))
                {
                    var line = ObjectCopier.Clone(extractionLine.Line);
                    line.Text = String.IsNullOrWhiteSpace(extractionLine.DescriptionValue)
                        ? " "
                        : extractionLine.DescriptionValue;
                    zones.Add(
                        new RemovalZone()
                        {
                            Line = line,
                            IsPreventZoneShrinking = extractionLine.IsPreventZoneRemovalShrink
                        });
                }
            }
            if (zones.Any())
            {
                // OCR pages are trimmed before the PDF is touched. They stay trimmed even if the
                // PDF step fails and the error is then absorbed below.
                foreach (var ocrResult in doc.Media[0].OcrResults)
                {
                    foreach (var page in ocrResult.Pages)
                        page.RemoveZones(zones.Select(p => p.Line).ToList());
                }

                bool isPdf = false;
                if ((!string.IsNullOrWhiteSpace(doc.OriginalFileName) &&
                     Path.GetExtension(doc.OriginalFileName).Equals(".PDF", StringComparison.OrdinalIgnoreCase)) ||
                    doc.Media[0].IsGenerated)
                    isPdf = true;
                try
                {
                    // Each case replaces Media[0].FileName with the output path, so later steps
                    // read the processed PDF. A mode with no case here, such as MarkOnlyLegacy,
                    // leaves the file name unchanged.
                    switch (settings.ZoneRemovalMode)
                    {
                        case ZoneRemovalModes.AnnotationsOnlyLegacy:
                            doc.Media[0].FileName = new ZoneRemoverLegacy(_progress, _processId, _ct).AnnotateZonesPdf(settings, zones, doc.Media[0], isPdf, false);
                            break;
                        case ZoneRemovalModes.FullRedactionLegacy:
                            // On failure the same legacy call is made once more after a progress
                            // note. A second failure goes to the outer catch.
                            try
                            {
                                doc.Media[0].FileName = new ZoneRemoverLegacy(_progress, _processId, _ct).EraseZonesPdf(settings, zones, doc.Media[0], isPdf);
                            }
                            catch (Exception)
                            {
                                _progress.Report(new ProgressMessage("Removing zones from document " + doc.StoredName + " as full pdf failed. Attempting backup processing", _processId, ProgressTypes.Obsolete));
                                doc.Media[0].FileName = new ZoneRemoverLegacy(_progress, _processId, _ct).EraseZonesPdf(settings, zones, doc.Media[0], isPdf);
                            }
                            break;
                        // Both this mode and FullRedaction use the private EraseZonesPdf, which
                        // has its own normalise-and-retry path.
                        case ZoneRemovalModes.FullRedactionTest:
                            doc.Media[0].FileName = EraseZonesPdf(settings, zones, doc.Media[0], doc.UserFileName);
                            break;
                        case ZoneRemovalModes.FullRedaction:
                            doc.Media[0].FileName = EraseZonesPdf(settings, zones, doc.Media[0], doc.UserFileName);
                            break;
                    }

                }
                catch (Exception ex)
                {
                    // A missing workflow counts as not ignoring errors. Ignoring applies only when
                    // at least one other export document exists. A lone document, or a workflow
                    // that does not ignore errors, rethrows with `throw;`, which keeps the
                    // original stack.
                    if (docProcess.ISelectedWorkflow?.IgnoreErrorDocuments ?? false)
                    {
                        if (docProcess.AllExportDocuments.Any(p => p != doc))
                        {
                            // The failed document is marked Error and kept in the list. FileName
                            // still holds the input path because the assignment never completed.
                            doc.DocumentState.State = DocumentStates.Error;
                            doc.DocumentState.Note = ex.Message;
                            _progress.Report(new ProgressMessage(
                                "Error processing file: " + doc.Media[0].FileName +
                                ". File will be ignored from further processing. Message: " + ex.Message,
                                docProcess.ProcessId, ProgressTypes.Error));
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        // This message also carries the stack trace before the exception is
                        // rethrown.
                        _progress.Report(new ProgressMessage($"Error processing doc '{doc.Media[0].FileName}' : {ex.Message} {ex.StackTrace}",
                            _processId, ProgressTypes.Error));
                        throw;
                    }
                }
            }
            // Reported even when no zones were found and the document was left untouched.
            _progress.Report(new ProgressMessage("Finished removing zones from document " + doc.StoredName, _processId,
                ProgressTypes.Obsolete));
        }

        /// <summary>
        /// The output sits beside the source under a unique name. For example "C:\in\inv.pdf"
        /// becomes "C:\in\inv_rzp_" plus 32 hex digits plus ".pdf", so repeated previews never
        /// collide. A null directory falls back to ".".
        /// </summary>
        private string AnnotateZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, bool isOrgPdf, string? userFileName, bool isZoneSelectionPreview = false)
        {
            var tempFilePath = Path.GetDirectoryName(medium.FileName);
            var tempFileName = $"{Path.GetFileNameWithoutExtension(medium.FileName)}_rzp_{Guid.NewGuid():N}.pdf";
            string tempFile = Path.Combine(tempFilePath ?? ".", tempFileName);
            try
            {
                var annotator = new FoxitAnnotator(settings);
                annotator.Annotate(medium.FileName, tempFile, zones, userFileName);
            }
            catch (Exception ex) when (PdfProtectionFallback.IsPdfProtectionException(ex))
            {
                // Retry once on a temporary copy with signatures and protection removed,
                // feeding the same unmodified zones.
                _progress.Report(new ProgressMessage(
                    "PDF password/protection error while generating a ZoneSelection preview for " +
                    Path.GetFileName(medium.FileName) +
                    ". Removing signatures and protection from a temporary copy and retrying.",
                    _processId, ProgressTypes.Obsolete));
                // Only protection-related exceptions reach this path; any other exception from
                // Annotate propagates. A failure during the retry also propagates, after the
                // unprotected copy is deleted in the finally block.
                var unprotectedPath = PdfProtectionFallback.CreateUnprotectedCopy(medium.FileName);
                try
                {
                    // Clears any partial output from the first attempt before writing again to the
                    // same path.
                    PdfProtectionFallback.TryDelete(tempFile);
                    var annotator = new FoxitAnnotator(settings);
                    annotator.Annotate(unprotectedPath, tempFile, zones, userFileName);
                }
                finally
                {
                    PdfProtectionFallback.TryDelete(unprotectedPath);
                }
            }
            return tempFile;
        }

        /// <summary>
        /// The output name is fixed, so "a.pdf" always becomes "a_rz.pdf" in the same folder,
        /// replacing any earlier result.
        /// </summary>
        private string EraseZonesPdf(ZoneRemovalSettings settings, List<RemovalZone> zones, Medium medium, string userFileName)
        {
            string tempFile = Path.Combine(Path.GetDirectoryName(medium.FileName), Path.GetFileNameWithoutExtension(medium.FileName) + "_rz.pdf");

            try
            {
                // Media exported for anonymisation use FoxitRedactorAnonymize; all others use
                // FoxitRedactor.
                if (medium.RecognitionExportType == RecognitionExportTypes.Anonymize)
                {
                    new FoxitRedactorAnonymize(settings).Redact(medium.FileName, tempFile, zones);
                }
                else
                {
                    var redactor = new FoxitRedactor(settings);
                    redactor.Redact(medium.FileName, tempFile, zones);
                }
            }
            catch (Exception)
            {
                // The fallback normalises the source with Aspose into a sibling such as
                // "a.pdf.pdf" and redacts from that. The intermediate file is removed even if
                // redaction fails, and a second failure propagates to EraseFields.
                var tempFile2 = medium.FileName + ".pdf";
                var helper = new FileHelper(_progress, _processId);
                try
                {
                    new AsposePdfNormalizer().NormalizePdf(medium.FileName, tempFile2);
                    if (medium.RecognitionExportType == RecognitionExportTypes.Anonymize)
                    {
                        new FoxitRedactorAnonymize(settings).Redact(tempFile2, tempFile, zones);
                    }
                    else
                    {
                        var redactor = new FoxitRedactor(settings);
                        redactor.Redact(tempFile2, tempFile, zones);
                    }
                }
                finally
                {
                    helper.SafeDeleteFile(tempFile2);
                }
            }

            return tempFile;
        }

        #region IDisposable Support

        /// <summary>
        /// Holds no resources; disposing only sets the flag, so repeated calls do nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        #endregion
        #endregion
    }
}
