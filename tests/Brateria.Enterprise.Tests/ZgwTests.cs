using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Brateria.Enterprise.CommonGround.Authentication;
using Brateria.Enterprise.CommonGround.Configuration;
using Brateria.Enterprise.CommonGround.Examples;
using Brateria.Enterprise.CommonGround.Extensions;
using Brateria.Enterprise.CommonGround.Services;
using Brateria.Zgw;
using Brateria.Zgw.Models.Documenten;
using Brateria.Zgw.Models.Zaken;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Brateria.Enterprise.Tests;

/// <summary>
/// The ZGW clients, 045 ZgwClient and 047 IZgwApiClient, against stubs/ZgwLite.
/// </summary>
public class ZgwTests
{
    /// <summary>
    /// The server gets this secret as an argument and the clients sign their tokens with it. The
    /// refused-token test signs with a different one.
    /// </summary>
    private const string Secret = "brateria-tests-zgw-secret-of-32-bytes";

    /// <summary>
    /// Points the Catalogi, Zaken and Documenten APIs at the same address and sets up JWT
    /// authentication with the given secret.
    /// </summary>
    private static ZgwConfiguration Configuration(string url, string secret) => new()
    {
        CatalogiApiUrl = url, ZakenApiUrl = url, DocumentenApiUrl = url,
        Authentication = { Type = ZgwAuthenticationType.JWT, ClientId = "brateria-tests", Secret = secret, ApplicationId = "brateria-tests" },
    };

    /// <summary>
    /// 045 takes its token from the caller; here the 047 JWT of the same client id and secret.
    /// </summary>
    private sealed class JwtTokenProvider(string url, string secret) : IZgwTokenProvider
    {
        /// <summary>
        /// Made once per provider, so every header this provider hands out comes from the same
        /// authentication service.
        /// </summary>
        private readonly ZgwAuthenticationService _service = new(Options.Create(Configuration(url, secret)));

        /// <summary>
        /// Turns the header string from the service into a header value; Parse throws on a
        /// malformed string.
        /// </summary>
        public async ValueTask<AuthenticationHeaderValue?> GetAuthorizationAsync(CancellationToken cancellationToken = default) =>
            AuthenticationHeaderValue.Parse(await _service.GetAuthenticationHeaderAsync());
    }

    /// <summary>
    /// Keeps every report in the order received. The optional callback runs inside the same Report
    /// call, so a cancellation it triggers is already requested when the client resumes after
    /// reporting.
    /// </summary>
    private sealed class Recorder(Action<DocumentTransferProgress>? then = null) : IProgress<DocumentTransferProgress>
    {
        public List<DocumentTransferProgress> Reports { get; } = [];

        public void Report(DocumentTransferProgress value)
        {
            Reports.Add(value);
            then?.Invoke(value);
        }
    }

    /// <summary>
    /// Each API base is "&lt;server&gt;/&lt;name&gt;/api/v1/", and all five providers sign with the
    /// same secret.
    /// </summary>
    private static ZgwClient Client(StandInServer zgw, string secret = Secret)
    {
        ZgwApiOptions Api(string name) => new() { BaseUrl = new Uri($"{zgw.Url}/{name}/api/v1/"), TokenProvider = new JwtTokenProvider(zgw.Url, secret) };
        return new ZgwClient(new ZgwClientOptions { Zaken = Api("zaken"), Documenten = Api("documenten"), Catalogi = Api("catalogi"), Objecten = Api("objecten"), Objecttypen = Api("objecttypen") });
    }

    /// <summary>
    /// Creates a zaak with fixed fields. If the call does not succeed, the test fails with the
    /// server's error message.
    /// </summary>
    private static async Task<Zaak> CreateZaak(ZgwClient client)
    {
        var zaak = await client.Zaken.ZaakCreateAsync(new ZaakInput
        {
            Bronorganisatie = "002220647", VerantwoordelijkeOrganisatie = "002220647", Zaaktype = "http://catalogi.local/zaaktypen/1",
            Omschrijving = "Aanvraag omgevingsvergunning", Startdatum = new DateOnly(2025, 3, 1),
        });
        Assert.True(zaak.IsSuccess, zaak.ErrorMessage);
        return zaak.Data!;
    }

    /// <summary>
    /// Document metadata for a locked create. The bronorganisatie parameter lets the listing test
    /// put one document under another organisation.
    /// </summary>
    private static EnkelvoudigInformatieObjectCreateLockRequestInput Metadata(string titel, string bronorganisatie = "002220647") => new()
    {
        Bronorganisatie = bronorganisatie, Titel = titel, Auteur = "Brateria", Bestandsnaam = titel + ".txt", Taal = "nld",
        Creatiedatum = new DateOnly(2025, 3, 1), Informatieobjecttype = "http://catalogi.local/informatieobjecttypen/1",
    };

    [Fact]
    public async Task ADocumentIsUploadedInPartsAndLinkedToANewZaak()
    {
        // PartSize=4 makes the server ask for the content in 4-byte parts.
        using var zgw = new StandInServer("ZgwLite", "Zgw", "--Zgw:Secret=" + Secret, "--Zgw:PartSize=4");
        using var client = Client(zgw);
        var zaak = await CreateZaak(client);
        // "Tekst van tien" is 14 UTF-8 bytes, which split into parts at offsets 0, 4, 8 and 12,
        // the last one being 2 bytes.
        var content = Encoding.UTF8.GetBytes("Tekst van tien");
        var progress = new Recorder();

        var result = await client.UploadAndLinkAsync(zaak.Url!, Metadata("aanvraag"), new MemoryStream(content), content.Length, "Aanvraag", progress: progress);

        Assert.True(result.IsSuccess, result.Upload.ErrorMessage ?? result.Link?.ErrorMessage);
        // After completion the lock is cleared and all 14 bytes are confirmed.
        Assert.Equal(("Complete", null, 14L), (result.Upload.Data!.Stage, result.Upload.Data.LockId, result.Upload.Data.ConfirmedBytes));
        Assert.Equal([1L, 2, 3, 4], result.Upload.Data.CompletedParts);
        // Each part report gives the bytes confirmed before that part and its 1-based number, so
        // part 2 comes at 4 and part 4 at 12. Unlock and Complete follow at 14 with no part.
        Assert.Equal(["UploadPart:0:1", "UploadPart:4:2", "UploadPart:8:3", "UploadPart:12:4", "Unlock:14:", "Complete:14:"],
            progress.Reports.Select(p => $"{p.Stage}:{p.ConfirmedBytes}:{p.CurrentPart}"));
        // The dossier of the zaak must show exactly one link, carrying the title passed to
        // UploadAndLinkAsync.
        var dossier = await client.Zaken.GetDossierAsync(zaak.Uuid!);
        var link = Assert.Single(dossier.Data!.Documenten);
        Assert.Equal((result.Upload.Data.DocumentUrl, "Aanvraag"), (link.Informatieobject, link.Titel));
        var downloaded = new MemoryStream();
        // The document id used for the download is the last path segment of the link's URL.
        Assert.True((await client.Documenten.DownloadAsync(link.Informatieobject!.Split('/')[^1], downloaded)).IsSuccess);
        Assert.Equal(content, downloaded.ToArray());
    }

    [Fact]
    public async Task ACancelledUploadKeepsItsLockAndACancelledLinkKeepsTheUploadedDocument()
    {
        using var zgw = new StandInServer("ZgwLite", "Zgw", "--Zgw:Secret=" + Secret, "--Zgw:PartSize=4");
        using var client = Client(zgw);
        var zaak = await CreateZaak(client);
        var content = Encoding.UTF8.GetBytes("Tekst van tien");

        using var duringUpload = new CancellationTokenSource();
        // The callback cancels when part 2 is reported. The exception's state shows the upload
        // stopped in UploadPart with only the first part's 4 bytes confirmed.
        var stopped = await Assert.ThrowsAsync<DocumentTransferCanceledException>(() => client.UploadAndLinkAsync(zaak.Url!, Metadata("eerste"),
            new MemoryStream(content), content.Length, progress: new Recorder(p => { if (p.CurrentPart == 2) duringUpload.Cancel(); }), cancellationToken: duringUpload.Token));
        Assert.Equal(("UploadPart", 4L), (stopped.State.Stage, stopped.State.ConfirmedBytes));
        // Unlocking with the kept lock is refused with 400 "incomplete-upload" because not all
        // parts have arrived.
        var unlocked = await client.Documenten.EnkelvoudiginformatieobjectUnlockAsync(stopped.State.DocumentUrl!.Split('/')[^1],
            new UnlockEnkelvoudigInformatieObjectRequestInput { Lock = stopped.State.LockId });
        Assert.Equal(400, unlocked.StatusCode);
        Assert.Equal("incomplete-upload", unlocked.Error!.Code);

        using var duringLink = new CancellationTokenSource();
        // This time the cancel comes at the Complete report, so the upload has finished and only
        // the link is stopped.
        var linkStopped = await Assert.ThrowsAsync<UploadAndLinkCanceledException>(() => client.UploadAndLinkAsync(zaak.Url!, Metadata("tweede"),
            new MemoryStream(content), content.Length, progress: new Recorder(p => { if (p.Stage == "Complete") duringLink.Cancel(); }), cancellationToken: duringLink.Token));
        Assert.Equal("Complete", linkStopped.Upload.Data!.Stage);
        var document = await client.Documenten.GetByUrlAsync<EnkelvoudigInformatieObjectExpanded>(linkStopped.Upload.Data.DocumentUrl!);
        // The second document exists and is unlocked, yet the zaak has no links, because neither
        // run linked anything.
        Assert.Equal(("tweede", false), (document.Data!.Titel, document.Data.Locked));
        Assert.Empty((await client.Zaken.ZaakinformatieobjectListAsync(new ZaakinformatieobjectListQuery { Zaak = zaak.Url })).Data!.Results);
    }

    [Fact]
    public async Task DocumentsAreListedByQueryAndPaged()
    {
        // PageSize=2 makes a list of three span two pages.
        using var zgw = new StandInServer("ZgwLite", "Zgw", "--Zgw:Secret=" + Secret, "--Zgw:PageSize=2");
        using var client = Client(zgw);
        // Only "b" has another bronorganisatie, so the filtered list holds three documents.
        foreach (var (titel, bron) in new[] { ("a", "002220647"), ("b", "123456782"), ("c", "002220647"), ("d", "002220647") })
        {
            var input = Metadata(titel, bron);
            // Setting Inhoud sends the content with the create call itself.
            input.Inhoud = Convert.ToBase64String(Encoding.UTF8.GetBytes(titel));
            var created = await client.Documenten.EnkelvoudiginformatieobjectCreateAsync(input);
            Assert.True(created.IsSuccess, created.ErrorMessage);
        }

        var first = await client.Documenten.EnkelvoudiginformatieobjectListAsync(new EnkelvoudiginformatieobjectListQuery { Bronorganisatie = "002220647" });
        var second = await client.Documenten.NextPageAsync<EnkelvoudigInformatieObjectExpanded>(first.Data!.Next!);

        // Count is the total across pages: 2 on the first page, 1 on the second, and no further
        // Next link.
        Assert.Equal((3L, 2, 1), (first.Data.Count, first.Data.Results.Count, second.Data!.Results.Count));
        Assert.Null(second.Data.Next);
        // The titles are sorted before comparing, because only which titles appear across the two
        // pages is checked, not their order.
        Assert.Equal(["a", "c", "d"], first.Data.Results.Concat(second.Data.Results).Select(d => d.Titel!).Order());
    }

    [Fact]
    public async Task TheExampleWorkflowCreatesAZaakWithADocumentAndAStatus()
    {
        using var zgw = new StandInServer("ZgwLite", "Zgw", "--Zgw:Secret=" + Secret);
        using var http = new HttpClient { BaseAddress = new Uri(zgw.Url) };
        // The raw client carries the same JWT header as the typed clients and is used to seed the
        // catalogue directly.
        http.DefaultRequestHeaders.Authorization = AuthenticationHeaderValue.Parse(
            await new ZgwAuthenticationService(Options.Create(Configuration(zgw.Url, Secret))).GetAuthenticationHeaderAsync());
        // Posts the JSON body to /api/v1/<collection> and returns the "url" of the created object.
        async Task<string> Seed(string collection, JsonObject body) =>
            (string)JsonNode.Parse(await (await http.PostAsync("/api/v1/" + collection, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())!["url"]!;
        // The zaaktype URL is used later to find the zaak, and the statustype is tied to this
        // zaaktype.
        var zaaktype = await Seed("zaaktypen", new JsonObject { ["omschrijving"] = "Melding openbare ruimte" });
        await Seed("informatieobjecttypen", new JsonObject { ["omschrijving"] = "Bijlage" });
        var statustype = await Seed("statustypen", new JsonObject { ["zaaktype"] = zaaktype, ["omschrijving"] = "Ontvangen" });
        var services = new ServiceCollection();
        // Registers IZgwApiClient with all three APIs at the server address and the same JWT
        // settings.
        services.AddZgwApiClients(options =>
        {
            options.CatalogiApiUrl = options.DocumentenApiUrl = options.ZakenApiUrl = zgw.Url;
            options.Authentication = Configuration(zgw.Url, Secret).Authentication;
        });
        using var provider = services.BuildServiceProvider();
        var client = provider.GetRequiredService<IZgwApiClient>();

        // The assertions below check what the example workflow wrote through the client.
        await ZgwClientExample.ExampleWorkflowAsync(client);

        var zaak = Assert.Single((await client.Zaken.GetZakenAsync(zaaktype: zaaktype)).Results);
        Assert.Equal(("Example zaak created by Brateria Enterprise", "123456789"), (zaak.Omschrijving, zaak.VerantwoordelijkeOrganisatie));
        var link = Assert.Single((await client.Zaken.GetZaakInformatieObjectenAsync(zaak: zaak.Url)).Results);
        var document = await client.Documenten.GetEnkelvoudigInformatieObjectAsync(link.InformatieObject);
        Assert.Equal(("Bijlage bij zaak", "Example Document", "Brateria Enterprise"), (link.Titel, document!.Titel, document.Auteur));
        var status = Assert.Single((await client.Zaken.GetStatussenAsync(zaak: zaak.Url)).Results);
        // Only the date part of DatumStatusGezet is compared with today.
        Assert.Equal((statustype, "Status set via API example", DateTime.Today), (status.StatusType, status.Statustoelichting, status.DatumStatusGezet.Date));
    }

    [Fact]
    public async Task ATokenSignedWithAnotherSecretIsRefused()
    {
        using var zgw = new StandInServer("ZgwLite", "Zgw", "--Zgw:Secret=" + Secret);
        // This client signs with a secret the server does not know.
        using var client = Client(zgw, "another-secret-of-at-least-32-bytes!");

        var zaak = await client.Zaken.ZaakListAsync();
        // ZgwClient reports the refusal as a failed result with status 401 and code
        // "not_authenticated".
        Assert.Equal((false, 401, "not_authenticated"), (zaak.IsSuccess, zaak.StatusCode, zaak.Error!.Code));

        var services = new ServiceCollection();
        services.AddZgwApiClients(options =>
        {
            options.CatalogiApiUrl = options.DocumentenApiUrl = options.ZakenApiUrl = zgw.Url;
            options.Authentication = Configuration(zgw.Url, "another-secret-of-at-least-32-bytes!").Authentication;
        });
        using var provider = services.BuildServiceProvider();
        // IZgwApiClient throws instead, and the exception carries the status and error code.
        var refused = await Assert.ThrowsAsync<ZgwApiException>(() =>
            provider.GetRequiredService<IZgwApiClient>().Zaken.CreateZaakAsync(new() { Bronorganisatie = "123456789", ZaakType = "http://catalogi.local/zaaktypen/1" }));
        Assert.Equal((HttpStatusCode.Unauthorized, "not_authenticated"), (refused.StatusCode, refused.ErrorResponse!.Code));
        // No JSON files under the store path show that the refused requests stored nothing.
        Assert.Empty(Directory.GetFiles(zgw.StorePath, "*.json", SearchOption.AllDirectories));
    }
}
