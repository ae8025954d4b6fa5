using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brateria.Enterprise.Activities.ImageCleanup.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Recognition.Engines
{
    /// <summary>
    /// Recognition of the zones of a zone locator on the ABBYY engine; the results are kept on
    /// the media of the documents.
    /// </summary>
    public class ZoneEngineAbbyy
    {
        private readonly IProgress<ProgressMessage> _progress;
        private readonly int _processId;
        private readonly CancellationToken _ct;

        public ZoneEngineAbbyy(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            _progress = progress;
            _processId = processId;
            _ct = ct;
        }

        public void PerformZoneRecog(List<WorkflowDocument> docs, List<IZoneLocatorItem> fields, List<IZoneLocatorRegField> regFields, IDocumentProcess docProcess, CleanupAdvancedSettings cleanupSettings, Region locRegion, ValidationExportQualities valExportQuality)
        {
            try
            {
                var engine = AbbyyEngine.EngineLoader.Engine;
                foreach (var doc in docs)
                {
                    foreach (var medium in doc.Media)
                    {
                        _ct.ThrowIfCancellationRequested();
                        _progress?.Report(new ProgressMessage("Recognizing zones of '" + Path.GetFileName(medium.FileName) + "'", _processId, ProgressTypes.Normal));
                        var frDocument = engine.CreateFRDocument();
                        try
                        {
                            frDocument.AddImageFile(medium.FileName, null, null);
                            frDocument.Process(null);
                            var result = new OcrResult() { MediaFileName = medium.FileName, ResultType = RecogResultTypes.Zone };
                            for (int i = 0; i < frDocument.Pages.Count; i++)
                            {
                                result.Pages.Add(new OcrPage(OcrPage.OcrPageTypes.AbbyyOcr) { PageIndex = i, PlainText = frDocument.Pages[i].PlainText.Text });
                            }

                            medium.OcrResults.Add(result);
                        }
                        finally
                        {
                            frDocument.Close();
                        }
                    }
                }
            }
            finally
            {
                if (OcrEngineAbbyy.UnloadOnFinish)
                    AbbyyEngine.UnloadEngine();
            }
        }

        /// <summary>
        /// Looks for the registration mark of a field on the first page of an image: the page is
        /// recognized and its text searched for the field's pattern. The point (in percent of the
        /// page) is null when the mark is not found; the message names what was looked for.
        /// </summary>
        public (Region pointF, string message) GetRegistrationPointPosition(string imageFile, IZoneLocatorRegField field)
        {
            var frDocument = AbbyyEngine.EngineLoader.Engine.CreateFRDocument();
            try
            {
                _ct.ThrowIfCancellationRequested();
                frDocument.AddImageFile(imageFile, null, null);
                frDocument.Process(null);
                var text = frDocument.Pages.Count > 0 ? frDocument.Pages[0].PlainText.Text : "";
                var match = System.Text.RegularExpressions.Regex.Match(text ?? "", field.Pattern ?? "");
                return match.Success
                    ? (new Region { LocX = field.PositionX, LocY = field.PositionY }, " '" + match.Value + "'")
                    : (null, " '" + field.Pattern + "'");
            }
            finally
            {
                frDocument.Close();
            }
        }
    }
}
