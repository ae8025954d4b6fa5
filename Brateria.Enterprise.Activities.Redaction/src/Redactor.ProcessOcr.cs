using FREngine;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Redaction;

public sealed partial class Redactor
{
    /// <summary>
    /// Recognizes the painted pages with the profile loaded before and the languages of the
    /// settings, so that the export gets a text layer without the removed zones.
    /// </summary>
    private void ProcessOcr(FRDocument frDocument, IEngine engine, RedactionSettings settings, string documentName)
    {
        var documentProcessingParams = engine.CreateDocumentProcessingParams();
        try
        {
            ApplyLanguages(engine, documentProcessingParams.PageProcessingParams, settings);

            _progress.Report(new ProgressMessage(
                $"Redaction ABBYY OCR {documentName}: pages={frDocument.Pages.Count}.",
                _processId,
                ProgressTypes.Normal));

            frDocument.Process(documentProcessingParams);
        }
        finally
        {
            ReleaseComObject(documentProcessingParams);
        }
    }
}
