using System.Text.Json;
using Brateria.Enterprise.Activities.Soev;
using Brateria.Enterprise.Activities.Soev.Helpers;
using Brateria.Enterprise.Activities.Soev.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class SoevTests
{
    /// <summary>A batch of one scanned letter that the Dossier step has filed (its Dm_* fields) and whose text was exported as markdown.</summary>
    private static BaseDocumentProcess FiledLetter(string folder)
    {
        var pdf = TestPdf.Write(Path.Combine(folder, "letter.pdf"), "Bezwaar tegen aanslag");
        var document = new WorkflowDocument("letter.pdf", pdf) { PropAuthor = "J. Jansen" };
        // The exporter sends this markdown file as the document text, exactly as written here.
        document.Media[0].MarkdownFile = Path.Combine(folder, "letter.md");
        File.WriteAllText(document.Media[0].MarkdownFile, "# Bezwaar\nBezwaar tegen aanslag");
        document.DynamicFields.Add(new("Dm_DossierId", "17"));
        document.DynamicFields.Add(new("DM_CaseId", "ZAAK-2024-17"));
        document.DynamicFields.Add(new("DM_DocumentId", "6f1c1c57-2b54-4a53-9d7e-6f64c1e0d7a1"));
        var batch = new BaseDocumentProcess { Attachments = { document } };
        batch.AssignableDocumentTypes = document.DocumentTypes;
        batch.CurrentAssignedDocumentTypes = document.DocumentTypes;
        return batch;
    }

    [Fact]
    public void TheDocumentsOfABatchArePushedToTheIngestServiceAsOneCollection()
    {
        using var soev = new StandInServer("SoevIngest", "Soev", "--Soev:ApiKey=test-key");
        var batch = FiledLetter(TestPdf.NewFolder());

        Assert.True(new Exporter(new Progress<ProgressMessage>(), 1, CancellationToken.None)
            .Execute(batch, new ExportSettings { HostName = soev.Url, ApiKey = "test-key" }, new FieldPopulator()));

        using var payload = JsonDocument.Parse(File.ReadAllText(Path.Combine(soev.StorePath, "17", "1.json")));
        var collection = payload.RootElement.GetProperty("collection");
        Assert.Equal(("17", "ZAAK-2024-17", "parsed_text"), (collection.GetProperty("source_id").GetString(),
            collection.GetProperty("name").GetString(), collection.GetProperty("data_type").GetString()));
        var document = Assert.Single(payload.RootElement.GetProperty("documents").EnumerateArray());
        Assert.Equal(("6f1c1c57-2b54-4a53-9d7e-6f64c1e0d7a1", "letter.pdf", "J. Jansen", "# Bezwaar\nBezwaar tegen aanslag"),
            (document.GetProperty("source_id").GetString(), document.GetProperty("filename").GetString(),
             document.GetProperty("author").GetString(), document.GetProperty("text").GetString()));
    }

    [Fact]
    public void AnIngestTheServiceRefusesFailsTheStep()
    {
        using var soev = new StandInServer("SoevIngest", "Soev", "--Soev:ApiKey=test-key");
        var batch = FiledLetter(TestPdf.NewFolder());
        var messages = new List<string>();

        // Progress<T> raises Report through the captured context or the thread pool, so its
        // handler can run after the assertion; SyncProgress adds each message at once.
        var error = Assert.Throws<HttpRequestException>(() => new Exporter(new SyncProgress(m => messages.Add(m.Text)), 1, CancellationToken.None)
            .Execute(batch, new ExportSettings { HostName = soev.Url, ApiKey = "wrong-key" }, new FieldPopulator()));

        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, error.StatusCode);
        Assert.Contains(messages, m => m.StartsWith("SOEV ingest response (401 Unauthorized)"));
        // The refused request leaves no folder for dossier 17, so nothing was stored.
        Assert.False(Directory.Exists(Path.Combine(soev.StorePath, "17")));
    }

    [Fact]
    public void AnExportToAnotherHostLeavesTheClientOfARunningExportUsable()
    {
        using var first = new StandInServer("SoevIngest", "Soev", "--Soev:ApiKey=test-key");
        using var second = new StandInServer("SoevIngest", "Soev", "--Soev:ApiKey=test-key");
        // The first export holds its client and has not yet sent when an export to the second host runs.
        var running = SoevClientProvider.InitializeClient(first.Url, "test-key");

        Assert.True(new Exporter(new Progress<ProgressMessage>(), 2, CancellationToken.None)
            .Execute(FiledLetter(TestPdf.NewFolder()), new ExportSettings { HostName = second.Url, ApiKey = "test-key" }, new FieldPopulator()));

        // Called after the second export: the client made for the first host must still send, so
        // handing out a client for a new host must not dispose or replace one already given out.
        using var response = running.GetAsync("ingest/received").GetAwaiter().GetResult();
        Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
    }

    [Fact]
    public void AHostSettingGivenAsABareHostNameIsReachedOverHttps()
    {
        // The https scheme and the trailing slash are both added to the bare name.
        Assert.Equal(new Uri("https://soev.example/"), SoevClientProvider.InitializeClient("soev.example", "test-key").BaseAddress);
    }

    private sealed class SyncProgress(Action<ProgressMessage> report) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value) => report(value);
    }
}
