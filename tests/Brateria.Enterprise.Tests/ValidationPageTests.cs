using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings.Databases;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Validation;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Scripting.Objects;
using SkiaSharp;
using Xunit;

namespace Brateria.Enterprise.Tests;

// The field tests set the host (Global.ExecutingAssembly) and add to the static databases, so they run alone.
[Collection("core engine")]
public class ValidationPageTests
{
    [Fact]
    public void EveryPdfPageBecomesAJpegAndAThumbnailOfTheAskedWidth()
    {
        var folder = TestPdf.NewFolder();
        var pdf = TestPdf.Write(Path.Combine(folder, "in.pdf"), "first page", "second page");

        using var creator = new AsposeValidationPageCreator();
        var pages = creator.ProcessPdf(pdf, Path.Combine(folder, "page"), 300, 50);

        Assert.Equal(new[] { 0, 1 }, pages.Select(p => p.Index));
        using var image = SKBitmap.Decode(pages[1].FileName);
        Assert.Equal(300, image.Width);
        Assert.True(image.Height > image.Width);
        Assert.Equal(Path.Combine(folder, "page1_min.jpg"), pages[1].Thumbnail);
        Assert.True(pages[1].ThumbnailWidth <= 50 && pages[1].ThumbnailHeight <= 50);
    }

    [Fact]
    public void AMissingPdfIsRefusedBeforeAnythingIsWritten()
    {
        var folder = TestPdf.NewFolder();
        using var creator = new AsposeValidationPageCreator();
        Assert.Throws<FileNotFoundException>(() => creator.ProcessPdf(Path.Combine(folder, "none.pdf"), Path.Combine(folder, "page")));
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>The validation screen as its page makes it, before a batch is loaded.</summary>
    private static ValidationBatchViewModel Validation() => new(null!, null!, null!, null!, null!, null!, null!) { StateHasChanged = _ => { } };

    /// <summary>A document with one extraction result of the given value per field.</summary>
    internal static WorkflowDocument Document(params (string Name, string Value)[] results)
    {
        var document = new WorkflowDocument("a.pdf", new Medium("a.pdf"));
        foreach (var (name, value) in results)
            document.ExtractionResults.Results.Add(new ExtractionResult { ExtractionField = new ExtractionField { Name = name }, Alternatives = new List<IAlternative> { new Alternative { Value = value } } });
        return document;
    }

    /// <summary>
    /// An invoice form: the supplier, read only, filled by the lookup of the suppliers; the order lines, whose article column
    /// is read only; the total.
    /// </summary>
    internal static (ValidationSettings Settings, ValidationFormLookupButton Lookup) InvoiceForm()
    {
        var suppliers = new LocalDatabase { Id = Guid.NewGuid(), Name = "Suppliers", Delimiter = ";", ConnectionString = "/srv/brateria/suppliers.csv" };
        DatabasesCollection.LocalDatabases.Add(suppliers);
        var lookup = new ValidationFormLookupButton { Text = "Supplier", DialogTitle = "Suppliers", LookupType = ValidationFormLookupTypes.LocalDatabase };
        var supplierLookup = (ValidationFormLookupLocalDatabase)lookup.LookupTypeObject;
        supplierLookup.DatabaseId = suppliers.Id;
        supplierLookup.FieldMappings.Add(new LookupFieldMapping { LookupName = "Name", FieldName = "Supplier" });
        var settings = new ValidationSettings { Name = "Invoice" };
        settings.DocumentValFields.AddRange([new ValidationField { Name = "Supplier", IsReadOnly = true }, new ValidationField { Name = "Article", IsReadOnly = true }, new ValidationField { Name = "Total" }]);
        var lines = new ValidationFormTable { Fields = { new ValidationFormTableTextbox { Name = "Article", IsReadOnly = true } } };
        var form = new ValidationFormTemplate();
        form.Tabs.Add(new ValidationFormTab { Items = { new ValidationFormTextBox { Name = "Supplier" }, lookup, new ValidationFormExpander { Items = { lines } }, new ValidationFormTextBox { Name = "Total" } } });
        settings.DocumentTemplate = form;
        return (settings, lookup);
    }

    [Fact]
    public async Task TheFocusMovesOnlyToAFieldTheOperatorCanChangeAfterALookupAndPastATableWithAReadOnlyColumn()
    {
        var (settings, lookup) = InvoiceForm();
        // The script events of the fields run only in a host that loads the project's scripts; this one loads none.
        Global.ExecutingAssembly = default;
        var fields = Validation().FieldsViewModel;
        fields.Settings = settings;

        // The page's copy of the form keeps the columns of the order table, which is one of its fields. A document that needs
        // nothing of the operator has no field selected: the supplier picked in the lookup is written, and none is validated.
        fields.Document = Document(("Supplier", ""), ("Article", "Screws"), ("Total", "12.50"));
        Assert.Equal(new[] { "Supplier", "Article", "Total" }, fields.Fields.Select(p => p is FieldTableViewModel table ? table.ValidationFields.Single().Name : p.Name));
        fields.ExecuteLookup(lookup);
        fields.ExecuteLookupDatabaseClosed(new SCLookupResult(new Dictionary<string, string> { ["Name"] = "Acme" }));
        Assert.Equal("Acme", fields.Fields.Single(p => p.Name == "Supplier").Value);
        Assert.Null(fields.SelectedField);

        // A document split off with its fields cleared has every result marked changed, the read-only article's too: the
        // table has no cell for the operator, and the focus goes on to the total, not to the next document.
        var split = Document(("Supplier", ""), ("Article", ""), ("Total", ""));
        split.ExtractionResults.Results.ForEach(p => p.IsValidationModified = true);
        fields.Document = split;
        await fields.MoveToNextField();
        Assert.Equal("Total", fields.SelectedField?.Name);
    }
}
