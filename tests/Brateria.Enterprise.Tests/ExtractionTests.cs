using Brateria.Enterprise.Activities.Extraction;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class ExtractionTests
{
    private static readonly Dictionary<Guid, BaseDataset> Databases = new();

    static ExtractionTests()
    {
        FormatLocator.GetExtractionOcrSettings += _ => new OcrSettings();
        DatabaseLocator.GetDatabaseSettings += id => Databases.GetValueOrDefault(id);
    }

    /// <summary>A local CSV database of customers, searched by code, and its locator.</summary>
    private static DatabaseLocator CustomerLocator(string folder)
    {
        var csv = Path.Combine(folder, "customers.csv");
        File.WriteAllText(csv, "Code;Name;City\nK-1001;Bakker BV;Utrecht\nK-1002;Jansen en Zn;Delft\n");
        var database = new LocalDatabase { Id = Guid.NewGuid(), Name = "Customers", ConnectionString = csv, SelectedColumns = { "Code", "Name", "City" } };
        database.FieldSettings.AddRange(database.SelectedColumns.Select(c => (ILocalDatabaseField)new LocalDatabaseField { Name = c }));
        lock (Databases) Databases[database.Id] = database;
        var locator = new DatabaseLocator { Id = Guid.NewGuid(), Name = "Customer", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly, DatabaseId = database.Id };
        locator.GenerateFields();
        locator.Fields[1].IsSearch = false;
        locator.Fields[2].IsSearch = false;
        return locator;
    }

    private static WorkflowDocument Letter(string folder, string text) =>
        new("letter.pdf", TestPdf.Write(Path.Combine(folder, Guid.NewGuid() + ".pdf"), text));

    [Fact]
    public void ADatabaseLocatorFindsOnlyTheRecordWhoseSearchColumnIsInTheText()
    {
        var folder = TestPdf.NewFolder();
        var locator = CustomerLocator(folder);

        locator.Execute(null, new List<WorkflowDocument> { Letter(folder, "Klantnummer K-1002, factuur") }, 1, new Progress<ProgressMessage>(), CancellationToken.None);
        Assert.Equal(new[] { "K-1002", "Jansen en Zn", "Delft" }, Assert.Single(locator.Results).Fields.Select(f => f.Key));

        locator.Execute(null, new List<WorkflowDocument> { Letter(folder, "Klantnummer K-1003, factuur") }, 1, new Progress<ProgressMessage>(), CancellationToken.None);
        Assert.Empty(locator.Results);
    }

    [Fact]
    public void ExtractionFillsTheFieldsOfAWorkflowDocumentFromAFormatAndADatabaseLocator()
    {
        var folder = TestPdf.NewFolder();
        var invoiceNumber = new FormatLocator { Id = Guid.NewGuid(), Name = "Invoice number", LocatorOcrType = LocatorOcrTypes.ExistingTextOnly };
        invoiceNumber.Patterns[0].SearchPattern = @"\d{4}-\d{4}";
        invoiceNumber.Patterns[0].IgnoreSpaces = false;
        var customer = CustomerLocator(folder);
        lock (LocatorsCollection.FormatLocators) LocatorsCollection.FormatLocators.Add(invoiceNumber);
        lock (LocatorsCollection.DatabaseLocators) LocatorsCollection.DatabaseLocators.Add(customer);
        var settings = new ExtractionSettings { Name = "Invoice" };
        settings.ExtractionFields.Add(new ExtractionField { Name = "InvoiceNumber", SearchType = SearchTypes.Format, LocatorId = invoiceNumber.Id, MaxAlternatives = 1 });
        settings.ExtractionFields.Add(new ExtractionField { Name = "Customer", SearchType = SearchTypes.SearchDatabase, LocatorId = customer.Id, LocatorFieldId = customer.Fields[1].Id, MaxAlternatives = 1 });
        settings.ExtractionFields.Add(new ExtractionField { Name = "City", SearchType = SearchTypes.SearchDatabase, LocatorId = customer.Id, LocatorFieldId = customer.Fields[2].Id, MaxAlternatives = 1 });
        var document = Letter(folder, "Factuur 2024-0042 klantnummer K-1002");
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;

        new Extractor(new Progress<ProgressMessage>(), 1, CancellationToken.None) { IgnoreScripts = true }.Execute(batch, settings, null);

        Assert.Equal(new[] { "2024-0042", "Jansen en Zn", "Delft" }, document.ExtractionResults.Results.Select(r => r.Value));
    }

    [Fact]
    public void AFieldNoLocatorFillsTakesItsDefaultUnlessItIsRequired()
    {
        var folder = TestPdf.NewFolder();
        var customer = CustomerLocator(folder);
        lock (LocatorsCollection.DatabaseLocators) LocatorsCollection.DatabaseLocators.Add(customer);
        var field = new ExtractionField { Name = "City", SearchType = SearchTypes.SearchDatabase, LocatorId = customer.Id, LocatorFieldId = customer.Fields[2].Id, MaxAlternatives = 1, DefaultValue = "Onbekend" };
        var settings = new ExtractionSettings { Name = "Invoice" };
        settings.ExtractionFields.Add(field);
        var document = Letter(folder, "Factuur zonder klantnummer");
        var batch = new BaseDocumentProcess { Attachments = { document }, StoredSelectedWorkflow = new Workflow() };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        var extractor = new Extractor(new Progress<ProgressMessage>(), 1, CancellationToken.None) { IgnoreScripts = true };

        extractor.Execute(batch, settings, null);
        Assert.Equal("Onbekend", Assert.Single(document.ExtractionResults.Results).Value);

        field.DefaultValue = null;
        field.IsRequired = true;
        Assert.Contains("'City' is set as Required", Assert.Throws<Exception>(() => extractor.Execute(batch, settings, null)).Message);
    }
}
