using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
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
}
