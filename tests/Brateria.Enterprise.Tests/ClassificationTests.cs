/*
 * Runs the Classifier on small PDFs written for each test and checks which DocumentType each
 * WorkflowDocument ends up with. The rules tested look at the original file name or use a text
 * locator. Other tests check that a document with more than one medium is refused, and how the
 * shared TextClassifierBertOnnx instance is handed out and released. Rule builds each rule as a
 * condition pattern that holds one result pattern. Batch wraps the documents in a
 * BaseDocumentProcess whose type lists come from the first document.
 */
using Brateria.Enterprise.Activities.Classification;
using Brateria.Enterprise.Activities.Classification.Settings;
using Brateria.Enterprise.Activities.Classification.Settings.ClassificationType;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ClassificationTests
{
    static ClassificationTests()
    {
        // The static constructor runs once before any test of this class. This handler answers
        // every request for extraction OCR settings with a new default OcrSettings, whatever its
        // argument.
        FormatLocator.GetExtractionOcrSettings += _ => new OcrSettings();
    }

    /// <summary>A condition pattern of the given kind whose one result assigns the type.</summary>
    private static ClassificationPattern Rule(ClassificationTypes kind, DocumentType type, Action<object> set)
    {
        var condition = new ClassificationPattern { Id = Guid.NewGuid(), MatchLogic = MatchLogic.Condition };
        // The kind is set before the callback runs, because the callbacks cast
        // ClassificationTypeObject to the class for that kind, such as ClassificationTypeFileName
        // for OriginalFileName.
        condition.ClassificationType = kind;
        set(condition.ClassificationTypeObject);
        var result = new ClassificationPattern { Id = Guid.NewGuid(), MatchLogic = MatchLogic.Result };
        ((ClassificationTypeResult)result.ClassificationTypeObject).DocumentTypeId = type.Id;
        // The result is nested under the condition, so the type is assigned only when the
        // condition matches.
        condition.Patterns.Add(result);
        return condition;
    }

    /// <summary>
    /// Needs at least one document, since both type lists are copied from the first document's
    /// DocumentTypes; with none, documents[0] throws. The copies are new lists, so changing them
    /// does not change the document's own list.
    /// </summary>
    private static BaseDocumentProcess Batch(params WorkflowDocument[] documents)
    {
        var batch = new BaseDocumentProcess();
        batch.Attachments.AddRange(documents);
        // Every new document starts as Unclassified; the batch works on the documents of that type.
        batch.AssignableDocumentTypes = new List<DocumentType>(documents[0].DocumentTypes);
        batch.CurrentAssignedDocumentTypes = new List<DocumentType>(documents[0].DocumentTypes);
        return batch;
    }

    [Fact]
    public void AFileNameRuleTypesTheMatchingDocumentAndLeavesTheOtherUnclassified()
    {
        // invoice_17.pdf matches the pattern through \d+, and note.pdf does not.
        var (invoice, note) = ClassifyByFileName(@"invoice_\d+\.pdf", "invoice_17.pdf", "note.pdf");

        Assert.Equal("Invoice", Assert.Single(invoice.DocumentTypes).Name);
        Assert.Equal(DocumentType.UnclassifiedName, Assert.Single(note.DocumentTypes).Name);
    }

    [Fact]
    public void AFileNameRuleOfSeveralNamesMatchesOnlyAWholeName()
    {
        // invoice.pdf.bak contains a match of the first alternative. It stays Unclassified only if
        // the whole name must match the whole alternation, so this pins whole-name matching even
        // with the | inside.
        var (order, backup) = ClassifyByFileName(@"invoice\.pdf|order\.pdf", "order.pdf", "invoice.pdf.bak");

        Assert.Equal("Invoice", Assert.Single(order.DocumentTypes).Name);
        Assert.Equal(DocumentType.UnclassifiedName, Assert.Single(backup.DocumentTypes).Name);
    }

    /// <summary>Classifies two documents, named as given, by a file name rule of the type Invoice.</summary>
    private static (WorkflowDocument First, WorkflowDocument Second) ClassifyByFileName(string pattern, string firstName, string secondName)
    {
        var folder = TestPdf.NewFolder();
        // The files on disk are a.pdf and b.pdf. The names passed to WorkflowDocument are what the
        // rule is expected to test, as the assertions in the callers show.
        var first = new WorkflowDocument(firstName, TestPdf.Write(Path.Combine(folder, "a.pdf"), "page"));
        var second = new WorkflowDocument(secondName, TestPdf.Write(Path.Combine(folder, "b.pdf"), "page"));
        var invoiceType = new DocumentType("Invoice");
        var settings = new ClassificationSettings { Id = Guid.NewGuid(), Name = "ByName", DocumentTypes = { invoiceType } };
        settings.Patterns.Add(Rule(ClassificationTypes.OriginalFileName, invoiceType, o => ((ClassificationTypeFileName)o).Pattern = pattern));

        // Classification changes the documents in place, so the same objects are returned for the
        // assertions.
        new Classifier(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(Batch(first, second), settings, null);
        return (first, second);
    }

    [Fact]
    public void ALocatorRuleTypesTheDocumentWhoseTextCarriesTheValue()
    {
        var folder = TestPdf.NewFolder();
        var invoice = new WorkflowDocument("scan1.pdf", TestPdf.Write(Path.Combine(folder, "a.pdf"), "Invoice 2024-0042"));
        var letter = new WorkflowDocument("scan2.pdf", TestPdf.Write(Path.Combine(folder, "b.pdf"), "Dear customer"));
        var locator = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly };
        // \d{4}-\d{4} finds 2024-0042 in the first page's text and nothing in "Dear customer".
        locator.Patterns[0].SearchPattern = @"\d{4}-\d{4}";
        locator.Patterns[0].IgnoreSpaces = false;
        // The rule refers to the locator, which is also registered in the static
        // LocatorsCollection; the lock guards that shared list.
        lock (LocatorsCollection.FormatLocators) LocatorsCollection.FormatLocators.Add(locator);
        var invoiceType = new DocumentType("Invoice");
        var settings = new ClassificationSettings { Id = Guid.NewGuid(), Name = "ByLocator", DocumentTypes = { invoiceType } };
        settings.Patterns.Add(Rule(ClassificationTypes.Locator, invoiceType, o => ((ClassificationTypeLocator)o).Locator = locator));

        new Classifier(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(Batch(invoice, letter), settings, null);

        Assert.Equal("Invoice", Assert.Single(invoice.DocumentTypes).Name);
        Assert.Equal(DocumentType.UnclassifiedName, Assert.Single(letter.DocumentTypes).Name);
    }

    [Fact]
    public void ADocumentWithSeveralMediaStopsTheClassification()
    {
        var folder = TestPdf.NewFolder();
        var document = new WorkflowDocument("scan.pdf", TestPdf.Write(Path.Combine(folder, "a.pdf"), "one"));
        // The second Medium makes two media on one document, which Execute is expected to refuse
        // with an Exception.
        document.Media.Add(new Medium(TestPdf.Write(Path.Combine(folder, "b.pdf"), "two")));
        var settings = new ClassificationSettings { Id = Guid.NewGuid(), Name = "Any" };

        var error = Assert.Throws<Exception>(() => new Classifier(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(Batch(document), settings, null));
        Assert.Contains("Please merge media first", error.Message);
    }

    [Fact]
    public void AHolderReleasingAfterTheShutdownLeavesTheNextSharedBertClassifierToItsHolders()
    {
        // Takes an instance, shuts it down, and only then releases it, like a holder that finishes
        // late.
        TextClassifierBertOnnx.GetInstance();
        TextClassifierBertOnnx.ForceShutdown();
        TextClassifierBertOnnx.ReleaseInstance();
        var shared = TextClassifierBertOnnx.GetInstance();
        // Two holders now share the new instance.
        TextClassifierBertOnnx.GetInstance();

        // One of the two holders releases. If the late release above had also counted against this
        // instance, it would now be given up.
        TextClassifierBertOnnx.ReleaseInstance();

        Assert.Same(shared, TextClassifierBertOnnx.GetInstance());
        // Clears the static instance, so other tests start without one.
        TextClassifierBertOnnx.ForceShutdown();
    }
}
