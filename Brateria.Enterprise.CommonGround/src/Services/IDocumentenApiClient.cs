/*
 * Declares the client contract for the Documenten API. It covers EnkelvoudigInformatieObject
 * records: list, fetch, create, update, delete, content download and upload, and lock and unlock.
 * It also lists and creates ObjectInformatieObject and Gebruiksrechten records. Single objects are
 * addressed by their full URL string, not by a separate id. List methods take optional filters
 * plus page and pageSize and return a ZgwPagedResponse, while single-object methods have nullable
 * results.
 */
using Brateria.Enterprise.CommonGround.Models;
using Brateria.Enterprise.CommonGround.Models.Documenten;

namespace Brateria.Enterprise.CommonGround.Services;

public interface IDocumentenApiClient
{
    Task<ZgwPagedResponse<EnkelvoudigInformatieObject>> GetEnkelvoudigeInformatieObjectenAsync(string? bronorganisatie = null, string? informatieobjecttype = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);
    Task<EnkelvoudigInformatieObject?> GetEnkelvoudigInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default);
    Task<EnkelvoudigInformatieObject?> CreateEnkelvoudigInformatieObjectAsync(CreateEnkelvoudigInformatieObjectRequest request, CancellationToken cancellationToken = default);
    Task<EnkelvoudigInformatieObject?> UpdateEnkelvoudigInformatieObjectAsync(string informatieObjectUrl, UpdateEnkelvoudigInformatieObjectRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion reports its outcome only as a bool, so callers get no object back to inspect.
    /// </summary>
    Task<bool> DeleteEnkelvoudigInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Content comes back as one byte array, so the whole file is held in memory at once.
    /// </summary>
    Task<byte[]?> DownloadInformatieObjectContentAsync(string informatieObjectUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Upload takes the full content as a byte array, with an optional file name, and its result
    /// type is the information object itself.
    /// </summary>
    Task<EnkelvoudigInformatieObject?> UploadInformatieObjectContentAsync(string informatieObjectUrl, byte[] content, string? fileName = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lock and unlock both yield the information object rather than a separate lock value.
    /// </summary>
    Task<EnkelvoudigInformatieObject?> LockInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default);
    Task<EnkelvoudigInformatieObject?> UnlockInformatieObjectAsync(string informatieObjectUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// Links can be filtered by the information object URL, by objectType, or both.
    /// </summary>
    Task<ZgwPagedResponse<ObjectInformatieObject>> GetObjectInformatieObjectenAsync(string? informatieobject = null, string? objectType = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);
    Task<ObjectInformatieObject?> CreateObjectInformatieObjectAsync(CreateObjectInformatieObjectRequest request, CancellationToken cancellationToken = default);
    Task<ZgwPagedResponse<Gebruiksrechten>> GetGebruiksrechtenAsync(string? informatieobject = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);
    Task<Gebruiksrechten?> CreateGebruiksrechtenAsync(CreateGebruiksrechtenRequest request, CancellationToken cancellationToken = default);
}
