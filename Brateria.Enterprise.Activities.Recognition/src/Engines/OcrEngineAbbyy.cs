/*
 * Runs recognition, PDF export, searchable PDF creation, cleanup preview and blank page detection
 * on the shared engine from AbbyyEngine. Each method creates one FRDocument per file, adds the
 * image, then processes and exports it or reads its pages, and closes the document in an inner
 * finally. An outer finally then unloads the whole engine when UnloadOnFinish is set, so the next
 * call loads it again through EngineLoader. Cancellation is checked only in PerformRecog, between
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.ImageCleanup.Settings.Filters.Abbyy;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using FREngine;

namespace Brateria.Enterprise.Activities.Recognition.Engines
{
    /// <summary>
    /// Recognition, PDF export and blank page detection on the ABBYY engine. Every call loads the
    /// engine first (AbbyyEngine.EngineLoader); where the engine cannot be loaded, that refuses.
    /// </summary>
    public class OcrEngineAbbyy
    {
        /// <summary>
        /// Unloads the engine after each call; the designer keeps it loaded.
        /// </summary>
        public static bool UnloadOnFinish { get; set; } = true;

        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public OcrEngineAbbyy(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        /// <summary>
        /// Recognises the files (pages of the region, or includedPages) into one OCR result per file
        /// for the profile.
        /// </summary>
        public List<OcrResult> PerformRecog(List<string> files, BaseRecognitionSettings settings, Region region, List<int> includedPages, IDocumentProcess docProcess, WorkflowDocument wfd)
        {
            // Holds one result per file, in file order. If a later file throws, the exception
            // leaves the method and the results gathered so far are not returned.
            var results = new List<OcrResult>();
            try
            {
                // Reading EngineLoader loads the engine when it is not loaded. If that load fails
                // it throws; the outer finally still runs and then finds nothing to unload.
                var engine = AbbyyEngine.EngineLoader.Engine;
                foreach (var file in files)
                {
                    _ct.ThrowIfCancellationRequested();
                    _progress?.Report(new ProgressMessage("Recognizing '" + Path.GetFileName(file) + "'", _processId, ProgressTypes.Normal));
                    // A new FRDocument for each file keeps the pages of different files apart. The
                    // inner finally closes it even when adding or processing throws.
                    var frDocument = engine.CreateFRDocument();
                    try
                    {
                        frDocument.AddImageFile(file, null, null);
                        frDocument.Process(null);

                        // Barcode profiles are marked Barcode and all other profiles Ocr.
                        // EnginePoolProcessor replaces results by profile id and result type, so a
                        // barcode result and an OCR result never replace each other.
                        var result = new OcrResult() { MediaFileName = file, ProfileId = settings.Id, ResultType = settings is BarcodeSettings ? RecogResultTypes.Barcode : RecogResultTypes.Ocr };
                        for (int i = 0; i < frDocument.Pages.Count; i++)
                        {
                            // includedPages holds zero-based indices, and null keeps every page.
                            // Example: [0, 2] on a three-page file adds pages 0 and 2 and skips
                            // page 1.
                            if (includedPages != null && !includedPages.Contains(i))
                                continue;
                            var page = new OcrPage(OcrPage.OcrPageTypes.AbbyyOcr) { PageIndex = i, PlainText = frDocument.Pages[i].PlainText.Text };
                            result.Pages.Add(page);
                        }

                        results.Add(result);
                    }
                    finally
                    {
                        frDocument.Close();
                    }
                }
            }
            finally
            {
                // This runs after success, failure or cancellation. With UnloadOnFinish false, the
                // engine stays loaded for the next call.
                if (UnloadOnFinish)
                    AbbyyEngine.UnloadEngine();
            }

            return results;
        }

        /// <summary>
        /// Writes the file as PDF through the engine, in place of the file.
        /// </summary>
        public void ExportPdfDocument(string srcFile, AbbyyPdfExportSettings pdfExportSettings, OcrSettings ocrSettings, WorkflowDocument wfd, IDocumentProcess docProcess)
        {
            try
            {
                var frDocument = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();
                try
                {
                    frDocument.AddImageFile(srcFile, null, null);
                    frDocument.Process(null);
                    // The target has the source's path with the extension .pdf. For a source that
                    // already ends in .pdf, the target is the source path itself.
                    frDocument.Export(Path.ChangeExtension(srcFile, ".pdf"), FileExportFormatEnum.FEF_PDF, pdfExportSettings);
                }
                finally
                {
                    frDocument.Close();
                }
            }
            finally
            {
                if (UnloadOnFinish)
                    AbbyyEngine.UnloadEngine();
            }
        }

        /// <summary>
        /// Writes a searchable PDF of the file beside it and returns its path.
        /// </summary>
        public string CreateSearchablePdf(string file, OcrSettings settings)
        {
            // Example: C:\scan\a.tif gives C:\scan\a_searchable.pdf. A file name with no directory
            // part gives just a_searchable.pdf.
            var target = Path.Combine(Path.GetDirectoryName(file) ?? string.Empty, Path.GetFileNameWithoutExtension(file) + "_searchable.pdf");
            try
            {
                var frDocument = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();
                try
                {
                    frDocument.AddImageFile(file, null, null);
                    frDocument.Process(null);
                    frDocument.Export(target, FileExportFormatEnum.FEF_PDF, null);
                }
                finally
                {
                    frDocument.Close();
                }
            }
            finally
            {
                if (UnloadOnFinish)
                    AbbyyEngine.UnloadEngine();
            }

            return target;
        }

        /// <summary>
        /// Writes the file's pages as the engine prepares them for recognition to a temporary PDF,
        /// to look at the effect of an advanced image cleanup profile.
        /// </summary>
        public string PerformCleanupTest(string file, Brateria.Enterprise.Activities.ImageCleanup.Settings.CleanupAdvancedSettings settings)
        {
            // Previews of files with the same name, even from different folders, share one temp
            // path and overwrite each other.
            var target = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file) + "_cleanup.pdf");
            try
            {
                var engine = AbbyyEngine.EngineLoader.Engine;
                var frDocument = engine.CreateFRDocument();
                try
                {
                    // The image is added with a fresh prepare-image mode and is never processed.
                    // The export therefore shows the prepared pages without recognition.
                    frDocument.AddImageFile(file, engine.CreatePrepareImageMode(), null);
                    frDocument.Export(target, FileExportFormatEnum.FEF_PDF, null);
                }
                finally
                {
                    frDocument.Close();
                }
            }
            finally
            {
                if (UnloadOnFinish)
                    AbbyyEngine.UnloadEngine();
            }

            return target;
        }

        /// <summary>
        /// The blank pages of the file, one alternative per page (its page index on the line).
        /// </summary>
        public List<IAlternative> GetBlankPagesIndices(string srcFile, BlankPageRemoval settings)
        {
            // Each blank page becomes one Alternative whose line holds a single word carrying the
            // page index. An empty list means no page was found empty.
            var blankPages = new List<IAlternative>();
            try
            {
                var frDocument = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();
                try
                {
                    frDocument.AddImageFile(srcFile, null, null);
                    for (int i = 0; i < frDocument.Pages.Count; i++)
                    {
                        // Example: a four-page file with pages 1 and 3 empty yields two
                        // alternatives, with page indices 1 and 3.
                        if (frDocument.Pages[i].IsEmpty())
                        {
                            var line = new OcrLine();
                            line.Words.Add(new OcrWord() { PageIndex = i });
                            blankPages.Add(new Alternative() { Line = line });
                        }
                    }
                }
                finally
                {
                    frDocument.Close();
                }
            }
            finally
            {
                if (UnloadOnFinish)
                    AbbyyEngine.UnloadEngine();
            }

            return blankPages;
        }
    }
}
