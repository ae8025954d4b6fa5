/*
 * Runs a redaction over a one-document batch whose extraction result points at a word on the page,
 * on a machine without the OCR engine. It checks that the run ends in RestartRequiredException and
 * that the document still has its single original PDF as its medium.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Redaction;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class RedactionTests
{
    [Fact]
    public void RedactionStopsAtTheAbbyyEngineThisMachineLacksAndLeavesTheDocumentAsItWas()
    {
        var pdf = TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "letter.pdf"), "SECRET", "public");
        var document = new WorkflowDocument("letter.pdf", pdf);
        // The one OCR word ties the extracted value "SECRET" to a box on page index 0. That box is
        // the region the redactor would work on.
        var line = new OcrLine { Words = { new OcrWord { PageIndex = 0, Left = 0.1, Top = 0.08, Width = 0.5, Height = 0.06, Text = "SECRET" } } };
        document.ExtractionResults.Results.Add(new ExtractionResult
        {
            ExtractionField = new ExtractionField { Name = "Name" },
            Alternatives = new List<IAlternative> { new Alternative { Value = "SECRET", Line = line } },
        });
        // Setting both document-type lists to the document's own list is the same setup the
        // remover and separator tests use before Execute.
        var batch = new BaseDocumentProcess { Attachments = { document }, StoredSelectedWorkflow = new Workflow() };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;

        // The whole-document ABBYY export fails at loading the engine, and so does the page-by-page fallback after it.
        var error = Assert.Throws<RestartRequiredException>(() => new Redactor(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, new RedactionSettings(), null));

        Assert.Contains("ABBYY FineReader Engine is not installed", error.Message);
        // Assert.Single on Media also proves that no extra medium was added. The file name still
        // equal to the written PDF shows the failed run did not put another file in its place.
        Assert.Equal(pdf, Assert.Single(document.Media).FileName);
    }
}
