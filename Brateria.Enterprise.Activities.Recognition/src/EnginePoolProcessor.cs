using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brateria.Enterprise.Activities.Recognition.Engines;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Recognition
{
    /// <summary>
    /// Runs the Recognition activity on the documents of a batch: the OCR and barcode profiles of
    /// the activity's settings on every medium, the results kept on the medium (a new result of a
    /// profile replaces the earlier one). Profiles on the existing-text engine and the barcode
    /// reader run here through Recognizer; ABBYY profiles run on the ABBYY engine, each document
    /// split into pages before and merged after, through the callbacks given.
    /// </summary>
    public class EnginePoolProcessor
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;
        private readonly Action<WorkflowDocument> _separatePages;
        private readonly Action<WorkflowDocument> _mergePages;

        public EnginePoolProcessor(IProgress<ProgressMessage> progress, int processId, CancellationToken ct, Action<WorkflowDocument> separatePages, Action<WorkflowDocument> mergePages)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
            _separatePages = separatePages;
            _mergePages = mergePages;
        }

        /// <summary>
        /// Recognises the current documents of the batch that are not in error. Returns true when
        /// the activity ran.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, RecognitionSettings settings, IFieldPopulator pop)
        {
            if (settings == null)
                throw new ArgumentException("Recognition activity requires RecognitionSettings.", nameof(settings));

            var documents = docProcess.CurrentExportDocuments
                .Where(p => p.DocumentState.State != DocumentState.DocumentStates.Error)
                .ToList();

            foreach (var document in documents)
            {
                _ct.ThrowIfCancellationRequested();
                RecognizeDocument(document, settings, docProcess);
            }

            return true;
        }

        /// <summary>
        /// Recognises the given documents for the Anonymize logic (their text is read again so the
        /// anonymised documents carry it).
        /// </summary>
        public void NormalizeAnonymizeDocuments(List<WorkflowDocument> docs, RecognitionSettings settings, IDocumentProcess docProcess)
        {
            foreach (var document in docs)
            {
                _ct.ThrowIfCancellationRequested();
                RecognizeDocument(document, settings, docProcess);
            }
        }

        private void RecognizeDocument(WorkflowDocument document, RecognitionSettings settings, IDocumentProcess docProcess)
        {
            var ocrSettings = settings.OcrSettings as OcrSettings;
            var barcodeSettings = settings.BarcodeSettings as BarcodeSettings;
            bool usesAbbyy = ocrSettings?.OcrEngineType == OcrEngineTypes.Abbyy || barcodeSettings?.BarcodeEngineType == BarcodeEngineTypes.AbbyyReader;

            if (usesAbbyy)
                _separatePages?.Invoke(document);

            var recognizer = new Recognizer(_progress, _processId, _ct);
            foreach (var medium in document.Media.ToList())
            {
                var results = new List<OcrResult>();
                if (ocrSettings != null)
                    results.AddRange(recognizer.PerformOcr(medium.FileName, ocrSettings, null, docProcess, document));
                if (barcodeSettings != null && !results.Any(r => r.ProfileId == barcodeSettings.Id))
                    results.AddRange(recognizer.PerformBarcode(medium.FileName, barcodeSettings, null, docProcess, document));

                foreach (var result in results)
                {
                    medium.OcrResults.RemoveAll(r => r.ProfileId == result.ProfileId && r.ResultType == result.ResultType);
                    medium.OcrResults.Add(result);
                }
            }

            if (usesAbbyy)
                _mergePages?.Invoke(document);
        }
    }
}
