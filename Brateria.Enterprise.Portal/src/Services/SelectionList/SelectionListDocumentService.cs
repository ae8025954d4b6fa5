/*
 * Serves a selection-list validation document and its page images to a caller who holds inventory
 * access and the document lease. Each entry point checks access and lease, opens a database
 * context and loads the validation input with its artifacts for the claim's document and revision.
 * LoadAsync reads and hash-checks the stored workflow document, then builds the form, catalog,
 * candidate list, metadata and page list from it. Page requests go through PreparePageAsync, which
 * fills the page cache for a claim and page either by copying a stored image or by rendering a
 * page from a kept PDF. Access and lease are checked again after the work completes.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Helpers;
using Brateria.Enterprise.Common.Storage;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Services;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListDocumentService
{
    private SelectionListAccessService accessService;
    private readonly IFileStorage files;
    private readonly SelectionListPageCache cache;
    /// <summary>
    /// Storage and page cache fall back to the shared FileStorage.Current and
    /// SelectionListPageCache.Shared instances when none are passed.
    /// </summary>
    public SelectionListDocumentService(SelectionListAccessService access, IFileStorage? storage = null, SelectionListPageCache? pageCache = null) { accessService = access; files = storage ?? FileStorage.Current; cache = pageCache ?? SelectionListPageCache.Shared; }
    /// <summary>
    /// Throws if access or lease checks fail; the context opened for the lease check is disposed
    /// before returning.
    /// </summary>
    public async Task RequireAsync(ClaimsPrincipal principal, SelectionListClaim claim, CancellationToken ct = default)
    { var granted = await accessService.RequireAsync(principal, claim.InventoryId, ct); await using SqlDbContext db = granted.Open(); await SelectionListLeaseService.RequireAsync(db, granted, claim, ct); }
    public async Task<SelectionListDocument> LoadAsync(ClaimsPrincipal principal, SelectionListClaim claim, CancellationToken ct = default)
    {
        var granted = await accessService.RequireAsync(principal, claim.InventoryId, ct);
        await using SqlDbContext db = granted.Open();
        await SelectionListLeaseService.RequireAsync(db, granted, claim, ct);
        // SingleAsync throws when no input, or more than one, exists for this document and
        // revision.
        var input = await db.SelectionListValidationInputs
            .AsNoTracking()
            .Include(i => i.ConfigurationSnapshot)
            .Include(i => i.Artifacts)
            .SingleAsync(i => i.DocumentId == claim.DocumentId && i.Revision == claim.Revision, ct);
        var saved = SelectionListPreparationService.ReadConfiguration(input.ConfigurationSnapshot);
        // The workflow document is the artifact stored under page number 0; Single throws if it is
        // absent or duplicated.
        var document = input.Artifacts.Single(a => a.Kind == SelectionListArtifactKind.WorkflowDocument && a.PageNumber == 0);
        var bytes = ReadVerified(document);
        var sourceMetadata = SelectionListDocumentStorage.Read(bytes);
        // Guards against a stored file that decodes to a different document than the claim names.
        if (sourceMetadata.DocumentIdExternalInt != claim.DocumentId) throw new InvalidDataException("De documentidentiteit komt niet overeen.");
        // The form receives the metadata with OCR results, parent and children removed.
        foreach (var medium in sourceMetadata.Media) medium.OcrResults = null;
        sourceMetadata.Parent = null; sourceMetadata.Children = [];
        var catalog = JsonSerializer.Deserialize<SelectionListCatalog>(input.ConfigurationSnapshot.CatalogJson)!;
        var form = new SelectionListForm(sourceMetadata, saved, granted.Actor, ct);
        var manifest = SelectionListPreparationService.ReadManifest(input);
        var images = input.Artifacts.Where(a => a.Kind == SelectionListArtifactKind.PageImage).OrderBy(a => a.PageNumber).ToList();
        // Without a manifest, the image artifacts must number exactly 1 to n: pages 1, 2, 4 fail
        // because Range(1, 3) yields 1, 2, 3.
        if (manifest is null && (images.Count == 0 || !images.Select(a => a.PageNumber).SequenceEqual(Enumerable.Range(1, images.Count)))) throw new InvalidDataException("De voorbereide pagina's zijn onvolledig.");
        // An empty or missing hash gives a null checksum rather than an empty hex string.
        var metadata = await db.Documents.AsNoTracking().Where(d => d.Id == claim.DocumentId).Select(d => new SelectionListDocumentMetadata(d.Title ?? d.FileName, d.FileName, d.DocumentFolder.RelativePath, d.InventorySource.Name, d.FileSize, d.Properties.MetaDateCreated, d.Properties.MetaDateLastSaved) { ContentType = d.Properties.ContentType, Extension = d.Extension, Checksum = d.Hash == null || d.Hash.Length == 0 ? null : Convert.ToHexString(d.Hash), InventoryName = granted.Inventory.RepositoryName }).SingleAsync(ct);
        // Access and lease are checked again after the reads, so a lease lost during loading still
        // fails the call.
        await RequireAsync(principal, claim, ct);
        // Registering the claim lets later page requests find it by token through OpenPageAsync.
        cache.Register(claim);
        var pageCount = manifest?.TotalPages ?? images.Count;
        // A null candidate list in the stored JSON becomes an empty list.
        return new SelectionListDocument(claim, input.ConfigurationSnapshot, saved, catalog, form, JsonSerializer.Deserialize<List<SelectionListValidationCandidate>>(input.CandidatesJson) ?? [], pageCount)
        {
            Metadata = metadata,
            AvailablePages = manifest is null || manifest.KeepPdf ? [.. Enumerable.Range(1, pageCount)] : manifest.ImagePages
        };
    }

    /// <summary>
    /// Fills the cache first, then returns a relative path with the token in "N" format, 32 hex
    /// digits without hyphens.
    /// </summary>
    public async Task<string> PageAsync(ClaimsPrincipal principal, SelectionListClaim claim, int page, CancellationToken ct = default)
    {
        await PreparePageAsync(principal, claim, page, ct);
        return $"selectionlists/pages/{claim.Token:N}/{page}";
    }

    public async Task<(FileStream Stream, string ContentType)> OpenPageAsync(ClaimsPrincipal principal, Guid token, int page, CancellationToken ct = default)
    {
        // The token resolves only to a claim registered earlier by LoadAsync or PreparePageAsync.
        var claim = cache.Find(token);
        var (path, contentType) = await PreparePageAsync(principal, claim, page, ct);
        return (cache.Open(claim, path), contentType);
    }

    private async Task<(string Path, string ContentType)> PreparePageAsync(ClaimsPrincipal principal, SelectionListClaim claim, int page, CancellationToken ct)
    {
        // Pages are numbered from 1.
        if (page < 1) throw new ArgumentOutOfRangeException(nameof(page));
        var granted = await accessService.RequireAsync(principal, claim.InventoryId, ct);
        await using SqlDbContext db = granted.Open();
        await SelectionListLeaseService.RequireAsync(db, granted, claim, ct);
        cache.Register(claim);
        var input = await db.SelectionListValidationInputs.AsNoTracking().Include(i => i.Artifacts).SingleAsync(i => i.DocumentId == claim.DocumentId && i.Revision == claim.Revision, ct);
        var manifest = SelectionListPreparationService.ReadManifest(input);
        var image = input.Artifacts.SingleOrDefault(a => a.Kind == SelectionListArtifactKind.PageImage && a.PageNumber == page);
        string path;
        string contentType;
        if (image is not null)
        {
            // Only JPEG, PNG and WebP images are served.
            if (image.ContentType is not ("image/jpeg" or "image/png" or "image/webp")) throw new InvalidDataException("Ongeldig paginaformaat.");
            // The callback writes the file the cache stores for this claim and page. Hashing reads
            // the source to its end, so the position is reset before copying. CreateNew throws if
            // the output already exists, and Flush(true) forces the bytes to disk.
            path = await cache.GetAsync(claim, page, (output, token) =>
            {
                using var source = files.OpenRead(image.StoragePath);
                VerifyStream(source, image);
                source.Position = 0;
                token.ThrowIfCancellationRequested();
                using var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write);
                source.CopyTo(target);
                target.Flush(true);
            }, ct);
            contentType = image.ContentType;
        }
        else
        {
            // When no stored image exists, the page must come from a manifest and lie within its
            // total.
            if (manifest is null || page > manifest.TotalPages) throw new InvalidDataException("Deze pagina bestaat niet.");
            if (!manifest.KeepPdf) throw new InvalidDataException("Deze pagina is niet bewaard. Alleen het ingestelde paginabereik is beschikbaar.");
            // Picks the medium whose range holds the page: FirstPage 5 with PageCount 3 covers 5,
            // 6 and 7, so page 6 renders index 1 of that medium's PDF.
            var medium = manifest.Media.Single(m => page >= m.FirstPage && page < m.FirstPage + m.PageCount);
            var pdf = input.Artifacts.Single(a => a.Kind == SelectionListArtifactKind.ViewPdf && a.PageNumber == medium.PdfOrdinal);
            path = await cache.GetAsync(claim, page, (output, token) =>
            {
                // Manifests of version 2 or higher render through the low-colour path.
                if (manifest.Version >= 2) RenderPage(pdf, page - medium.FirstPage, output, true, token);
                else RenderPage(pdf, page - medium.FirstPage, output, false, token);
            }, ct);
            // Rendered pages are reported as JPEG.
            contentType = "image/jpeg";
        }
        // The lease is checked again after the possibly slow copy or render.
        await RequireAsync(principal, claim, ct);
        return (path, contentType);
    }

    /// <summary>
    /// The stream is opened to verify length and hash, while the processor reads the PDF through
    /// its local path. The whole render is timed under "page.render".
    /// </summary>
    private void RenderPage(SelectionListValidationArtifact pdf, int pageIndex, string output, bool colorLow, CancellationToken ct)
    {
        using (SelectionListTelemetry.Time("page.render"))
        using (var stream = files.OpenRead(pdf.StoragePath))
        {
            VerifyStream(stream, pdf);
            ct.ThrowIfCancellationRequested();
            try
            {
                using var processor = new AsposeValidationPageCreator();
                if (colorLow) processor.ProcessColorLowPage(files.GetLocalPath(pdf.StoragePath), pageIndex, output);
                else processor.ProcessPage(files.GetLocalPath(pdf.StoragePath), pageIndex, output, "", ValidationExportQuality.Normal);
                ct.ThrowIfCancellationRequested();
            }
            catch (Exception exception) when (exception is not OperationCanceledException and not InvalidDataException)
            {
                throw new InvalidDataException("De pagina kon niet worden gemaakt. Controleer de PDF en de schrijfrechten/vrije ruimte van de viewer-cache en probeer opnieuw.", exception);
            }
        }
    }


    /// <summary>
    /// Compares the length first, then the SHA-256 hex case-insensitively. Hashing leaves the
    /// stream at its end.
    /// </summary>
    private static void VerifyStream(Stream stream, SelectionListValidationArtifact artifact)
    {
        if (stream.Length != artifact.ByteLength || !Convert.ToHexStringLower(SHA256.HashData(stream)).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Het voorbereide documentbestand is beschadigd.");
    }

    /// <summary>
    /// Times the read under "artifact.read".
    /// </summary>
    private byte[] ReadVerified(SelectionListValidationArtifact artifact) => SelectionListTelemetry.Measure("artifact.read", () => ReadVerifiedCore(artifact));

    private byte[] ReadVerifiedCore(SelectionListValidationArtifact artifact)
    {
        byte[] content;
        // IO and permission errors become InvalidDataException, so callers see one exception type
        // for both missing and corrupt files.
        try { content = files.ReadAllBytes(artifact.StoragePath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new InvalidDataException("Het voorbereide documentbestand is niet beschikbaar.", exception); }
        // Uses the same length and case-insensitive SHA-256 check as VerifyStream, applied to the
        // bytes in memory.
        if (content.Length != artifact.ByteLength || !Convert.ToHexString(SHA256.HashData(content)).Equals(artifact.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Het voorbereide documentbestand is beschadigd.");
        return content;
    }
}
