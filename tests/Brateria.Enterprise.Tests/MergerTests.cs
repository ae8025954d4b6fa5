/*
 * Merges the two PDF media of one WorkflowDocument with Merger.MergePdf. It then reads the single
 * resulting PDF with PdfPig and checks its page texts and count.
 */
using Brateria.Enterprise.Activities.Merge;
using Brateria.Enterprise.Activities.Merge.Settings;
using Brateria.Enterprise.Common.Structures;
using UglyToad.PdfPig;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class MergerTests
{
    [Fact]
    public void TheMediaOfADocumentBecomeOnePdfWithThePagesOfBoth()
    {
        var folder = TestPdf.NewFolder();
        // Two pages in the first file and one in the second, so the merged file should read one,
        // two, three in media order.
        var first = TestPdf.Write(Path.Combine(folder, "scan.pdf"), "one", "two");
        var second = TestPdf.Write(Path.Combine(folder, "attachment.pdf"), "three");
        var document = new WorkflowDocument("scan.pdf", first) { Media = new List<Medium> { new(first), new(second) } };

        var merged = new Merger(new Progress<ProgressMessage>(), 1, CancellationToken.None).MergePdf(new MergeSettings(), document);

        // The merged file takes the first medium's name plus _m0000, in the same folder. It
        // replaces both media on the document.
        Assert.Equal(Path.Combine(folder, "scan_m0000.pdf"), merged.FileName);
        Assert.Same(merged, Assert.Single(document.Media));
        using var pdf = PdfDocument.Open(merged.FileName);
        Assert.Equal(new[] { "one", "two", "three" }, pdf.GetPages().Select(p => p.Text));
        Assert.Equal(3, merged.PageCount);
    }
}
