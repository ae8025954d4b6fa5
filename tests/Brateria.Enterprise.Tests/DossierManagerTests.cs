using System.Text.Json.Nodes;
using Brateria.Enterprise.Activities.DossierManager;
using Brateria.Enterprise.Activities.DossierManager.Services;
using Brateria.Enterprise.Activities.DossierManager.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Xunit;

namespace Brateria.Enterprise.Tests;

// The export settings find their authentication profile through a static event.
[Collection("environment")]
public class DossierManagerTests
{
    /// <summary>
    /// Tenant id given as the creating user's identity-provider tenant and, in the child-document
    /// tests, as the batch tenant; the first test expects it back in every uploaded document's
    /// fields.
    /// </summary>
    private const string TenantId = "0b6f3a55-3c6e-4d43-8b8c-0c1f6f3e2a10";

    /// <summary>
    /// Null unless a test sets it. The lambda passed to SyncProgress reads it as each message
    /// arrives, so the value set before Export is the one used. xUnit builds a new class instance
    /// per test, so a value set in one test does not carry into another.
    /// </summary>
    private Action<ProgressMessage>? Progress { get; set; }

    /// <summary>Runs the Dossier step on the batch with a create-dossier profile (case ZAAK-2024-17).</summary>
    private bool Export(StandInServer server, BaseDocumentProcess batch, bool allowCreate)
    {
        // The cast below relies on the export type being set to CreateDossier first, so
        // SetExportType must run before it.
        var settings = new ExportSettings();
        settings.SetExportType(ExportSettings.ExportTypes.CreateDossier);
        var createDossier = (ExportTypeSettingsCreateDossier)settings.ExportTypeSettings;
        createDossier.DossierName = "ZAAK-2024-17";
        createDossier.ApplicantName = "J. Jansen";
        createDossier.WorkflowIdMain = "5d2f0a4e-7f3c-4b6a-9d0e-2c7b1a8e9f01";
        createDossier.WorkflowIdExport = "";
        createDossier.VirtualTenantId = "";
        // Given in yyyyMMdd form; the first test expects the server to receive it with dashes
        // between year, month and day.
        createDossier.Deadline = "20250131";
        createDossier.CreationUsername = "clerk";
        createDossier.CreationUserIdpTenantId = TenantId;
        // When false and the server has no dossier for the case, the step throws after its lookup
        // call and before any upload, as the third test checks.
        createDossier.IsAllowCreateDossier = allowCreate;
        return Export(server, batch, settings);
    }

    /// <summary>Runs the Dossier step with the profile; its authentication profile points at the stand-in.</summary>
    private bool Export(StandInServer server, BaseDocumentProcess batch, ExportSettings settings)
    {
        var authentication = new AuthenticationSettings { Id = Guid.NewGuid(), Name = "Dossier Manager", HostName = server.Url, PassWord = "test-key" };
        Func<Guid, AuthenticationSettings> lookup = _ => authentication;
        // The handler answers every id with the profile above. It is removed in finally even when
        // the step throws, so no later export resolves to a server that has been disposed.
        ExportSettings.GetDossierManagerAuthentication += lookup;
        try
        {
            // Runs with process id 1. SyncProgress calls the handler on the reporting thread,
            // whereas Progress<T> posts reports to a synchronization context or the thread pool,
            // so the retry test can count messages right after the call returns.
            return new Exporter(new SyncProgress(m => Progress?.Invoke(m)), 1, CancellationToken.None).Execute(batch, settings, new FieldPopulator());
        }
        finally
        {
            ExportSettings.GetDossierManagerAuthentication -= lookup;
        }
    }

    private static StandInServer DossierManager() => new("DossierManagerApi", "DossierManager", "--DossierManager:ApiKey=test-key");

    private static JsonNode Received(StandInServer server)
    {
        using var client = new HttpClient();
        return JsonNode.Parse(client.GetStringAsync(server.Url + "/api/received").Result)!;
    }

    /// <summary>
    /// With creation allowed and no existing dossier, one dossier is created, both attachments are
    /// uploaded to it in attachment order, and the first document gets the dossier, case and
    /// document ids written back.
    /// </summary>
    [Fact]
    public void ADossierIsCreatedForTheCaseAndEachDocumentOfTheBatchIsUploadedToIt()
    {
        using var server = DossierManager();
        var folder = TestPdf.NewFolder();
        var letter = new WorkflowDocument("letter.pdf", TestPdf.Write(Path.Combine(folder, "scan1.pdf"), "Bezwaar"));
        var annex = new WorkflowDocument("annex.pdf", TestPdf.Write(Path.Combine(folder, "scan2.pdf"), "Bijlage", "Foto"));
        var batch = new BaseDocumentProcess { Attachments = { letter, annex } };

        Assert.True(Export(server, batch, allowCreate: true));

        var received = Received(server);
        // Single also proves that both documents went into one dossier.
        var dossier = received["dossiers"]!.AsArray().Single()!;
        // The case id sent is the dossier name itself, and the deadline arrives reformatted with
        // dashes.
        Assert.Equal(("ZAAK-2024-17", "ZAAK-2024-17", "J. Jansen", "2025-01-31"),
            ((string?)dossier["caseId"], (string?)dossier["request"]!["dossierName"], (string?)dossier["request"]!["applicantName"], (string?)dossier["request"]!["deadline"]));
        var documents = received["documents"]!.AsArray();
        // Both uploads go to dossier id 1 and carry the creation username and tenant as document
        // fields.
        Assert.Equal(new[] { (1, "clerk", TenantId), (1, "clerk", TenantId) }, documents.Select(d => ((int)d!["dossierId"]!,
            (string)d["fields"]!["Document.EXTSYS_Username"]!, (string)d["fields"]!["Document.EXTSYS_IdPTenantId"]!)));
        // The uploaded file holds the bytes of the document's first media file but is named after
        // the document name rather than the scan file, as the next two lines check.
        Assert.Equal(File.ReadAllBytes(letter.Media[0].FileName), File.ReadAllBytes((string)documents[0]!["files"]![0]!));
        Assert.Equal("letter.pdf", Path.GetFileName((string)documents[0]!["files"]![0]!));
        Assert.Equal("annex.pdf", Path.GetFileName((string)documents[1]!["files"]![0]!));
        // The written-back fields, with these exact keys and in this order: the dossier id as
        // text, the case id, and the id the server gave the uploaded document.
        Assert.Equal(new[] { ("Dm_DossierId", "1"), ("DM_CaseId", "ZAAK-2024-17"), ("DM_DocumentId", (string)documents[0]!["id"]!) },
            letter.DynamicFields.Select(f => (f.Key, f.Value)));
    }

    /// <summary>
    /// The batch and its only document both carry a Subject value; only the document's value
    /// reaches the server, and only once, inside the JSON of Document.MetadataFields.
    /// </summary>
    [Fact]
    public void AFieldOfTheBatchAndOfTheDocumentWithTheSameNameIsSentOnceWithTheDocumentsValue()
    {
        using var server = DossierManager();
        var folder = TestPdf.NewFolder();
        var mail = new WorkflowDocument("mail.eml", TestPdf.Write(Path.Combine(folder, "mail.pdf"), "Geachte heer")) { DocumentIdExternal = Guid.NewGuid() };
        mail.ExtractionResults.Results.Add(new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult { ExtractionField = new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionField { Name = "Subject" }, Value = "Bezwaar" });
        // The external process, tenant and transaction ids are what the child-document export
        // works from; the later child-document test shows ProcessIdExternal 17 arriving as dossier
        // id 17.
        var batch = new BaseDocumentProcess { Attachments = { mail }, ProcessIdExternal = "17", TenantIdExternal = TenantId, TransactionIdExternal = Guid.NewGuid() };
        batch.ExtractionResults.Results.Add(new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionResult { ExtractionField = new Brateria.Enterprise.Activities.Extraction.Settings.ExtractionField { Name = "Subject" }, Value = "Post" });
        batch.GenerateTestWorkingFolder(folder, "dossier", "1");
        var settings = new ExportSettings();
        settings.SetExportType(ExportSettings.ExportTypes.CreateChildDocuments);

        Assert.True(Export(server, batch, settings));

        var document = Received(server)["documents"]!.AsArray().Single()!;
        // The expected value is the exact serialized JSON text, so key order and spacing matter as
        // well as the value.
        Assert.Equal("{\"Subject\":\"Bezwaar\"}", (string?)document["fields"]!["Document.MetadataFields"]);
    }

    [Fact]
    public void WithoutTheRightToCreateAMissingDossierStopsTheStepBeforeAnyUpload()
    {
        using var server = DossierManager();
        var batch = new BaseDocumentProcess { Attachments = { new WorkflowDocument("letter.pdf", TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "scan.pdf"), "Bezwaar")) } };

        // Assert.Throws matches the exact type Exception, not a subclass of it.
        var error = Assert.Throws<Exception>(() => Export(server, batch, allowCreate: false));

        Assert.Equal("Dossier does not exist and creation is not allowed", error.Message);
        // Only the lookup by case id reaches the server; no upload call follows it.
        Assert.Equal(new[] { "GetByCaseId" }, Received(server)["calls"]!.AsArray().Select(c => (string?)c!["call"]));
    }

    /// <summary>
    /// The server expects a different key from the one Export sends, so it refuses every call. The
    /// step retries five times, reports each attempt, then fails with the Unauthorized error.
    /// </summary>
    [Fact]
    public void ACallTheServerKeepsRefusingIsTriedFiveTimesThenFailsTheStep()
    {
        using var server = new StandInServer("DossierManagerApi", "DossierManager", "--DossierManager:ApiKey=another-key");
        var batch = new BaseDocumentProcess { Attachments = { new WorkflowDocument("letter.pdf", TestPdf.Write(Path.Combine(TestPdf.NewFolder(), "scan.pdf"), "Bezwaar")) } };
        var messages = new List<string>();
        // Collects progress texts through SyncProgress, so all five attempt messages are present
        // when Assert.Throws returns.
        Progress = message => messages.Add(message.Text);

        var error = Assert.Throws<Exception>(() => Export(server, batch, allowCreate: true));

        Assert.StartsWith("Unauthorized", error.Message);
        Assert.Equal(5, messages.Count(m => m.StartsWith("Attempt ") && m.Contains("Unauthorized")));
        Assert.Empty(Received(server)["calls"]!.AsArray());
    }

    /// <summary>
    /// A mail with one unpacked attachment goes back as two documents under the mail's external id
    /// in dossier 17: the first without files, the second carrying bijlage.pdf, whose server id is
    /// written back onto the attachment.
    /// </summary>
    [Fact]
    public void TheDocumentsUnpackedFromADossierDocumentGoBackAsItsChildrenAndTheTransactionIsFinalized()
    {
        using var server = DossierManager();
        var folder = TestPdf.NewFolder();
        var mail = new WorkflowDocument("mail.eml", TestPdf.Write(Path.Combine(folder, "mail.pdf"), "Geachte heer")) { DocumentIdExternal = Guid.NewGuid() };
        var annex = new WorkflowDocument("bijlage.pdf", TestPdf.Write(Path.Combine(folder, "bijlage.pdf"), "Bijlage")) { Parent = mail };
        mail.Children.Add(annex);
        var batch = new BaseDocumentProcess { Attachments = { mail }, ProcessIdExternal = "17", TenantIdExternal = TenantId, TransactionIdExternal = Guid.NewGuid() };
        batch.GenerateTestWorkingFolder(folder, "dossier", "1");
        var settings = new ExportSettings();
        settings.SetExportType(ExportSettings.ExportTypes.CreateChildDocuments);

        Assert.True(Export(server, batch, settings));

        var received = Received(server);
        var documents = received["documents"]!.AsArray();
        Assert.Equal(new[] { (mail.DocumentIdExternal.ToString(), 17, 0), (mail.DocumentIdExternal.ToString(), 17, 1) },
            documents.Select(d => ((string)d!["parentId"]!, (int)d["dossierId"]!, d["files"]!.AsArray().Count)));
        Assert.Equal("bijlage.pdf", Path.GetFileName((string)documents[1]!["files"]![0]!));
        Assert.Equal((string)documents[1]!["id"]!, annex.DocumentIdExternal.ToString());
        var calls = received["calls"]!.AsArray();
        // Exactly one file-metadata call is made, for the attachment, and its first file is a zip
        // archive holding a document.json entry.
        var metadata = calls.Single(c => (string?)c!["call"] == "CreateOrUpdateDocumentFile")!["body"]!;
        Assert.Equal(annex.DocumentIdExternal.ToString(), (string?)metadata["DocumentId"]);
        using (var zip = System.IO.Compression.ZipFile.OpenRead((string)metadata["files"]![0]!))
            Assert.Contains("document.json", zip.Entries.Select(e => e.Name));
        // The last recorded call finalizes the batch's transaction, so it comes after every
        // upload.
        var finalize = calls.Last()!;
        Assert.Equal(("FinalizeTransaction", batch.TransactionIdExternal.ToString()), ((string?)finalize["call"], (string?)finalize["body"]!["transaction"]!["transactionId"]));
    }

    /// <summary>
    /// The process id 3 given to the service shows up as the [PID=3] prefix of the system note.
    /// Completed is sent as state 7, and the tags are joined with a pipe into bezwaar|urgent.
    /// </summary>
    [Fact]
    public void TheStateOfADocumentIsReportedWithItsFileNameTagsAndNote()
    {
        using var server = DossierManager();
        var documentId = Guid.NewGuid();

        new UpdateDocumentStateService(new Progress<ProgressMessage>(), 3, CancellationToken.None)
            .Execute(documentId, server.Url, "test-key", ActivityStates.Completed, "letter.pdf", "checked", new List<string> { "bezwaar", "urgent" }, "Totaal 3 pagina's", null, "clerk");

        var document = Received(server)["calls"]!.AsArray().Single(c => (string?)c!["call"] == "UpdateDocumentState")!["body"]!["document"]!;
        Assert.Equal((documentId.ToString(), 7, "letter.pdf", "bezwaar|urgent", "[PID=3] Totaal 3 pagina's", "clerk"),
            ((string?)document["documentId"], (int)document["state"]!, (string?)document["fileName"], (string?)document["documentTags"],
             (string?)document["systemNote"], (string?)document["username"]));
    }

    /// <summary>
    /// Cancelling a document in state ExportCompleted makes two state updates, first to 5 and then
    /// to 7, in that order.
    /// </summary>
    [Fact]
    public void CancellingAnExportedDocumentSetsItBackInTwoSteps()
    {
        using var server = DossierManager();

        new UpdateDocumentStateService(new Progress<ProgressMessage>(), 3, CancellationToken.None)
            .ExecuteCancellation(Guid.NewGuid(), server.Url, "test-key", (int)Brateria.Dossiers.Contracts.V1.Document.Enums.DocumentState.ExportCompleted, "clerk");

        Assert.Equal(new[] { 5, 7 }, Received(server)["calls"]!.AsArray().Select(c => (int)c!["body"]!["document"]!["state"]!));
    }

    /// <summary>
    /// Reports synchronously by calling the given action directly on the caller's thread.
    /// </summary>
    private sealed class SyncProgress(Action<ProgressMessage> report) : IProgress<ProgressMessage>
    {
        public void Report(ProgressMessage value) => report(value);
    }
}
