/*
 * Creates one transport per ZGW API from the options, gives each to its API client, and disposes
 * all of them together. It also chains a document upload with linking that document to a case.
 * UploadAndLinkAsync validates the case URL, then uploads, and posts the case-document relation
 * only after a successful upload. A failed upload returns with no link, and a cancellation during
 * linking is thrown as an exception that carries the finished upload.
 */
using Brateria.Zgw.Models.Documenten;

namespace Brateria.Zgw;

public sealed class ZgwClient : IDisposable
{
    public async Task<UploadAndLinkResult> UploadAndLinkAsync(
        string zaakUrl, EnkelvoudigInformatieObjectCreateLockRequestInput metadata, Stream source,
        long length, string? relationTitle = null, string? relationDescription = null,
        IProgress<DocumentTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // This runs before the upload starts, so anything it rejects is rejected before a document
        // is created.
        Zaken.ValidateResourceUrl(zaakUrl);

        var upload = await Documenten.UploadAsync(metadata, source, length, progress, cancellationToken).ConfigureAwait(false);
        // Link stays null here, so UploadAndLinkResult.IsSuccess is false through its null check.
        if (!upload.IsSuccess)
            return new UploadAndLinkResult(upload, null);

        try
        {
            // Data is dereferenced on the assumption that a successful upload always carries the
            // created document URL.
            var link = await Zaken.ZaakinformatieobjectCreateAsync(
                new Models.Zaken.ZaakInformatieObjectInput
                {
                    Zaak = zaakUrl,
                    Informatieobject = upload.Data!.DocumentUrl,
                    Titel = relationTitle,
                    Beschrijving = relationDescription,
                },
                cancellationToken).ConfigureAwait(false);
            return new UploadAndLinkResult(upload, link);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter matches only when the caller's own token was cancelled, and any other
            // OperationCanceledException passes through unchanged. The upload result travels with
            // the exception so the caller keeps the document URL.
            throw new UploadAndLinkCanceledException(upload, cancellationToken);
        }
    }

    public UploadAndLinkResult UploadAndLink(
        string zaakUrl, EnkelvoudigInformatieObjectCreateLockRequestInput metadata, Stream source,
        long length, string? relationTitle = null, string? relationDescription = null,
        IProgress<DocumentTransferProgress>? progress = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => UploadAndLinkAsync(zaakUrl, metadata, source, length,
            relationTitle, relationDescription, progress, cancellationToken));

    public ZakenClient Zaken { get; }
    public DocumentenClient Documenten { get; }
    public CatalogiClient Catalogi { get; }
    public ObjectenClient Objecten { get; }
    public ObjecttypenClient Objecttypen { get; }

    /// <summary>
    /// This list holds each transport in creation order, and Dispose walks it. If the constructor
    /// fails partway, only the transports already built are released.
    /// </summary>
    private readonly List<ZgwTransport> _transports = new();

    public ZgwClient(ZgwClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            Zaken = new ZakenClient(Add("Zaken", options.Zaken, options.Diagnostic));
            Documenten = new DocumentenClient(Add("Documenten", options.Documenten, options.Diagnostic));
            Catalogi = new CatalogiClient(Add("Catalogi", options.Catalogi, options.Diagnostic));
            Objecten = new ObjectenClient(Add("Objecten", options.Objecten, options.Diagnostic));
            Objecttypen = new ObjecttypenClient(Add("Objecttypen", options.Objecttypen, options.Diagnostic));
        }
        catch
        {
            // A later Add or client constructor threw, so the transports already created are
            // released before rethrowing.
            Dispose();
            throw;
        }
    }

    private ZgwTransport Add(string name, ZgwApiOptions options, Action<ZgwDiagnostic>? diagnostic)
    {
        var transport = new ZgwTransport(name, options, diagnostic);
        // The transport is registered before it is returned, so it is disposed even if the client
        // that receives it throws in its constructor.
        _transports.Add(transport);
        return transport;
    }

    /// <summary>
    /// The constructor also calls this when it fails partway.
    /// </summary>
    public void Dispose()
    {
        foreach (var transport in _transports)
            transport.Dispose();
    }
}
