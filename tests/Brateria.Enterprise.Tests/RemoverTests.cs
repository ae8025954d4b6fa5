/*
 * Writes a three-page PDF into a fresh folder and runs the remover with a fixed page-removal
 * setting. It then reads the result back with PdfPig to check that only pages "one" and "three"
 * remain, in that order.
 */
using Brateria.Enterprise.Activities.Removal;
using Brateria.Enterprise.Activities.Removal.Settings;
using Brateria.Enterprise.Activities.Removal.Settings.PageRemovalType;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using UglyToad.PdfPig;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class RemoverTests
{
    [Fact]
    public void AFixedPageRemovalTakesPageTwoOutOfTheDocumentsPdf()
    {
        var folder = TestPdf.NewFolder();
        var document = new WorkflowDocument("scan.pdf", TestPdf.Write(Path.Combine(folder, "scan.pdf"), "one", "two", "three"));
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        var settings = new RemovalSettings
        {
            RemovalType = RemovalTypes.RemovePages,
            RemovalTypeObject = new PageRemovalSettings
            {
                PageRemovalType = PageRemovalTypes.Fixed,
                PageRemovalTypeObject = new PageRemovalTypeFixed { PagesToRemove = "2", Step = 0 },
            },
        };

        new Remover(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

        // The document's first medium is opened after Execute, so the check reads whatever file
        // the remover left there.
        using var pdf = PdfDocument.Open(document.Media[0].FileName);
        Assert.Equal(new[] { "one", "three" }, pdf.GetPages().Select(p => p.Text));
    }
}
