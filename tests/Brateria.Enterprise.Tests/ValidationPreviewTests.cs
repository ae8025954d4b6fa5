using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Scripting.Objects;
using Brateria.Enterprise.ValidationPreview.Data.Validation;
using Brateria.Enterprise.ValidationPreview.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.ValidationPreview.Data.Validation.PagesViewModels;
using Brateria.Enterprise.ValidationPreview.Data.Validation.StructureViewModels;
using Xunit;

namespace Brateria.Enterprise.Tests;

// The field tests set the host (Global.ExecutingAssembly) and add to the static databases, so they run alone.
[Collection("core engine")]
public class ValidationPreviewTests
{
    // The validation preview program as built beside the tests (the solution build makes it).
    private static readonly string ProgramFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "Brateria.Enterprise.ValidationPreview", "bin", "Debug", "net10.0"));

    // The page reads <folder>/temp/validationpreview.json only in its first after-render, i.e. over the live Blazor circuit,
    // so the prerendered page the GET returns is the same for every project folder; what HTTP shows is that the Designer's
    // URL reaches the validation page and that the files the circuit needs are served.
    [Fact]
    public async Task TheDesignersPreviewUrlServesThePrerenderedValidationPageAndItsScripts()
    {
        var projectFolder = TestPdf.NewFolder();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = ProgramFolder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "Brateria.Enterprise.ValidationPreview.dll", "--urls", url })
            start.ArgumentList.Add(argument);
        using var program = System.Diagnostics.Process.Start(start)!;
        program.OutputDataReceived += (_, _) => { };
        program.ErrorDataReceived += (_, _) => { };
        program.BeginOutputReadLine();
        program.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(url) };
            var pageUrl = "/validation/" + Uri.EscapeDataString(projectFolder) + "/";
            HttpResponseMessage page = null!;
            for (var until = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(200))
            {
                try
                {
                    page = await http.GetAsync(pageUrl);
                    break;
                }
                catch (HttpRequestException) when (DateTime.UtcNow < until && !program.HasExited)
                {
                }
            }
            var html = await page.Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<!--Blazor:{\"type\":\"server\"", html);
            Assert.Contains("<div class=\"validationbatch\"><div class=\"loading\">Loading the preview…</div></div>", html);
            Assert.DoesNotContain("nothing at this address", html);
            foreach (var script in new[] { "_framework/blazor.server.js", "js/validation.js" })
            {
                Assert.Contains($"<script src=\"{script}\"></script>", html);
                Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/" + script)).StatusCode);
            }
        }
        finally
        {
            program.Kill();
            program.WaitForExit(10_000);
        }
    }

    /// <summary>The preview's validation screen as its page makes it, before a batch is loaded.</summary>
    private static ValidationBatchViewModel Preview() => new(null!, null!) { StateHasChanged = _ => { } };

    [Fact]
    public void AZoneSelectionOnThePreviewImageOfAMediumWithoutOcrResultsFindsNoWords()
    {
        var viewer = Preview().ImageViewerViewModel;
        var medium = new Medium("a.pdf") { OcrResults = null };
        viewer.Document = new WorkflowDocument("a.pdf", medium);
        viewer.CurrentMedium = medium;

        Assert.Equal((null, false), viewer.GetZoneFromRect(0.5, 0.5, 0.5, 0.5));
    }

    [Fact]
    public void APreviewPagesListMadeForADocumentListsItsPagesAndSelectsTheFirst()
    {
        var parent = Preview();
        var medium = new Medium("a.pdf") { PageCount = 2 };
        medium.ValidationPages.AddRange([new ValidationPage("page0.jpg", 0), new ValidationPage("page1.jpg", 1)]);
        var settings = new ValidationSettings();

        var pages = new PagesViewModel(new TreeDocumentViewModelV(new WorkflowDocument("a.pdf", medium), parent, null!, settings), settings, parent);

        Assert.Equal(new[] { true, false }, pages.Pages.Select(p => p.IsSelected));
    }

    [Fact]
    public void ThePreviewsFocusMovesOnlyToAFieldTheOperatorCanChangeAfterALookupAndPastATableWithAReadOnlyColumn()
    {
        // The invoice form of the validation page's test, in the preview.
        var (settings, lookup) = ValidationPageTests.InvoiceForm();
        // The script events of the fields run only in a host that loads the project's scripts; this one loads none.
        Global.ExecutingAssembly = default;
        var fields = Preview().FieldsViewModel;
        fields.Settings = settings;

        // The page's copy of the form keeps the columns of the order table, which is one of its fields. A document that needs
        // nothing of the operator has no field selected: the supplier picked in the lookup is written, and none is validated.
        fields.Document = ValidationPageTests.Document(("Supplier", ""), ("Article", "Screws"), ("Total", "12.50"));
        Assert.Equal(new[] { "Supplier", "Article", "Total" }, fields.Fields.Select(p => p is FieldTableViewModel table ? table.ValidationFields.Single().Name : p.Name));
        fields.ExecuteLookup(lookup);
        fields.ExecuteLookupDatabaseClosed(new SCLookupResult(new Dictionary<string, string> { ["Name"] = "Acme" }));
        Assert.Equal("Acme", fields.Fields.Single(p => p.Name == "Supplier").Value);
        Assert.Null(fields.SelectedField);

        // A document split off with its fields cleared has every result marked changed, the read-only article's too: the
        // table has no cell for the operator, and the focus goes on to the total, not to the next document.
        var split = ValidationPageTests.Document(("Supplier", ""), ("Article", ""), ("Total", ""));
        split.ExtractionResults.Results.ForEach(p => p.IsValidationModified = true);
        fields.Document = split;
        fields.MoveToNextField();
        Assert.Equal("Total", fields.SelectedField?.Name);
    }
}
