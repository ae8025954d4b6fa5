using System.Text.Json;
using Brateria.Enterprise.Activities.ElasticFeeder;
using Brateria.Enterprise.Activities.ElasticFeeder.Settings;
using Brateria.Enterprise.Activities.Recognition;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>The feeder keeps one Elasticsearch client for the whole process, so the tests share one server.</summary>
public sealed class ElasticsearchFixture : IDisposable
{
    /// <summary>
    /// Started once for the class; xUnit calls Dispose after the class's last test.
    /// </summary>
    public StandInServer Server { get; } = new("ElasticsearchLite", "Elasticsearch", "--Elasticsearch:UserName=elastic", "--Elasticsearch:Password=test-password");

    /// <summary>
    /// A new settings object on each read, so a test can change IndexName without affecting the
    /// others; {0} is filled with the index number.
    /// </summary>
    public ExportSettings Settings => new() { HostName = Server.Url, UserName = "elastic", Password = "test-password", IndexName = "neardoubles-{0}" };

    public void Dispose() => Server.Dispose();
}

public class ElasticFeederTests(ElasticsearchFixture elastic) : IClassFixture<ElasticsearchFixture>
{
    /// <summary>A scanned document of a dossier with the text the recognition step read from it.</summary>
    private static WorkflowDocument RecognizedScan(string folder, params string[] pages)
    {
        var pdf = TestPdf.Write(Path.Combine(folder, Guid.NewGuid() + ".pdf"), pages);
        var document = new WorkflowDocument("scan.pdf", pdf) { DocumentIdExternal = Guid.NewGuid() };
        // Default OcrSettings use the existing-text engine, so the words come from the PDF's text
        // layer.
        document.Media[0].OcrResults = new Recognizer(null, 1, CancellationToken.None).PerformOcr(pdf, new OcrSettings());
        return document;
    }

    [Fact]
    public void TheTextOfTheDocumentIsIndexedUnderItsIdAndRoutedByItsDossier()
    {
        var document = RecognizedScan(TestPdf.NewFolder(), "Aanvraag vergunning", "Bijlage");
        var batch = new BaseDocumentProcess { Attachments = { document } };
        ((Brateria.Enterprise.Common.Interfaces.IDocumentProcess)batch).ProcessIdExternal = "4711";

        Assert.True(new Exporter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, elastic.Settings, new FieldPopulator()));

        // With no neardoubles index present yet, the document is stored under neardoubles-1 in a
        // file named by its external id. The batch's ProcessIdExternal 4711 becomes both the
        // _routing value and the integer dossierId.
        using var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(elastic.Server.StorePath, "neardoubles-1", document.DocumentIdExternal + ".json")));
        Assert.Equal("4711", stored.RootElement.GetProperty("_routing").GetString());
        var source = stored.RootElement.GetProperty("_source");
        // The content joins the page texts with each one followed by a space, hence the trailing
        // blank after Bijlage.
        Assert.Equal((document.DocumentIdExternal.ToString(), "Aanvraag vergunning Bijlage ", 4711),
            (source.GetProperty("documentId").GetString(), source.GetProperty("content").GetString(), source.GetProperty("dossierId").GetInt32()));
    }

    [Fact]
    public void TheDocumentGoesToTheNewestOfTheNumberedIndexes()
    {
        var document = RecognizedScan(TestPdf.NewFolder(), "Aanvraag");
        var batch = new BaseDocumentProcess { Attachments = { document } };
        ((Brateria.Enterprise.Common.Interfaces.IDocumentProcess)batch).ProcessIdExternal = "4712";
        var settings = elastic.Settings;
        settings.IndexName = "rolling-{0}";
        // Creates rolling-1 and rolling-2 beforehand, using basic authentication with the
        // fixture's user and password.
        using (var client = new HttpClient { DefaultRequestHeaders = { Authorization = new("Basic", Convert.ToBase64String("elastic:test-password"u8.ToArray())) } })
        {
            client.PutAsync(elastic.Server.Url + "/rolling-1", null).Result.EnsureSuccessStatusCode();
            client.PutAsync(elastic.Server.Url + "/rolling-2", null).Result.EnsureSuccessStatusCode();
        }

        new Exporter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, settings, new FieldPopulator());

        // No further index is created, and the export writes into rolling-2, the higher number
        // present.
        Assert.Equal(new[] { "rolling-1", "rolling-2" }, Directory.GetDirectories(elastic.Server.StorePath, "rolling-*").Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(elastic.Server.StorePath, "rolling-2", document.DocumentIdExternal + ".json")));
    }

    [Fact]
    public void ABatchOfMoreThanOneDocumentIsRefused()
    {
        var folder = TestPdf.NewFolder();
        var batch = new BaseDocumentProcess { Attachments = { RecognizedScan(folder, "one"), RecognizedScan(folder, "two") } };

        // With two attachments the export throws, and the batch's SelectedDocument stays null.
        var error = Assert.Throws<Exception>(() => new Exporter(new Progress<ProgressMessage>(), 1, CancellationToken.None).Execute(batch, elastic.Settings, new FieldPopulator()));

        Assert.Equal("Exporting multiple documents is not allowed", error.Message);
        Assert.Null(batch.SelectedDocument);
    }
}
