/*
 * Tests the Sorter activity, which reorders a batch's attachments by an extraction field. Batch
 * builds root documents that each carry one Number result and makes their document types the
 * batch's assignable and current types. ByNumber builds settings that sort on that field in a
 * chosen direction. Numbers reads the resulting order back, so each test compares the Number
 * values.
 */
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Sort;
using Brateria.Enterprise.Activities.Sort.Settings;
using Brateria.Enterprise.Activities.Sort.Settings.SortType;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class SortTests
{
    /// <summary>A batch of root documents, each with a field Number; the batch is assigned the documents' type.</summary>
    private static BaseDocumentProcess Batch(params string[] numbers)
    {
        var batch = new BaseDocumentProcess();
        foreach (var number in numbers)
        {
            var doc = new WorkflowDocument($"{number}.pdf", $"/tmp/{number}.pdf");
            // The field is stored as "Number" but ByNumber asks for "number", so the first test
            // passes only if the field lookup ignores case.
            doc.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = new ExtractionField { Name = "Number" }, Value = number });
            batch.Attachments.Add(doc);
        }
        // The batch's type lists are taken from the documents themselves, so every document's type
        // is among those the batch works with.
        batch.AssignableDocumentTypes = batch.Attachments.SelectMany(d => d.DocumentTypes).ToList();
        batch.CurrentAssignedDocumentTypes = batch.AssignableDocumentTypes;
        return batch;
    }

    private static SortSettings ByNumber(SortDirections direction)
    {
        var field = new SortField { SortType = SortTypes.ExtractionField, SortDirection = direction };
        ((SortTypeField)field.SortTypeObject).ExtractionFieldName = "number";
        return new SortSettings { Fields = { field } };
    }

    private static string[] Numbers(BaseDocumentProcess batch) => batch.Attachments.Select(d => d.ExtractionResults.Results[0].Value).ToArray();

    [Fact]
    public void TheDocumentsOfABatchAreOrderedByAField()
    {
        var batch = Batch("B2", "A7", "C1");

        new Sorter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, ByNumber(SortDirections.Desc), null);

        // Descending on the plain strings gives C1, B2, A7.
        Assert.Equal(new[] { "C1", "B2", "A7" }, Numbers(batch));
    }

    [Fact]
    public void DocumentsOfAnotherTypeKeepTheirOrderBeforeOrAfterTheSortedOnes()
    {
        // Documents 0 and 2 (X9 and B2) become Letters, so only C1 and A7 are sorted, giving C1
        // A7. The Letters keep their relative order X9 B2 and go after or before that sorted
        // block.
        foreach (var (location, expected) in new[] { (UnsortedLocations.After, "C1 A7 X9 B2"), (UnsortedLocations.Before, "X9 B2 C1 A7") })
        {
            var batch = Batch("X9", "C1", "B2", "A7");
            batch.Attachments[0].DocumentTypes = new List<DocumentType> { new("Letter") };
            batch.Attachments[2].DocumentTypes = new List<DocumentType> { new("Letter") };
            var settings = ByNumber(SortDirections.Desc);
            settings.UnsortedLocation = location;

            new Sorter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, null);

            Assert.Equal(expected, string.Join(" ", Numbers(batch)));
        }
    }

    [Fact]
    public void SortingByAFieldTheDocumentsLackFailsNamingIt()
    {
        var settings = ByNumber(SortDirections.Asc);
        ((SortTypeField)settings.Fields[0].SortTypeObject).ExtractionFieldName = "Date";

        // Assert.Throws matches the exact type Exception, not a subclass, and the message must
        // name the field the documents lack.
        var error = Assert.Throws<Exception>(() => new Sorter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(Batch("A1", "B2"), settings, null));
        Assert.Contains("'Date' does not exist", error.Message);
    }
}
