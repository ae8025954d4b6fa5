/*
 * Declares the client contract for the Zaken API. Zaak records can be listed, fetched by URL,
 * created and updated. Status, Rol and ZaakInformatieObject records can only be listed and
 * created. Every list call takes optional filters plus page and pageSize and returns a
 * ZgwPagedResponse.
 */
using Brateria.Enterprise.CommonGround.Models;
using Brateria.Enterprise.CommonGround.Models.Zaken;

namespace Brateria.Enterprise.CommonGround.Services;

public interface IZakenApiClient
{
    /// <summary>
    /// Each date filter comes as a Vanaf and Tot pair, giving separate ranges for registratiedatum
    /// and startdatum, and every filter may be left null.
    /// </summary>
    Task<ZgwPagedResponse<Zaak>> GetZakenAsync(string? zaaktype = null, string? bronorganisatie = null, string? identificatie = null, DateTime? registratiedatumVanaf = null, DateTime? registratiedatumTot = null, DateTime? startdatumVanaf = null, DateTime? startdatumTot = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);
    Task<Zaak?> GetZaakAsync(string zaakUrl, CancellationToken cancellationToken = default);
    Task<Zaak?> CreateZaakAsync(CreateZaakRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Update names the target by its URL apart from the request body.
    /// </summary>
    Task<Zaak?> UpdateZaakAsync(string zaakUrl, UpdateZaakRequest request, CancellationToken cancellationToken = default);
    Task<ZgwPagedResponse<Status>> GetStatussenAsync(string? zaak = null, string? statustype = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);
    Task<Status?> CreateStatusAsync(CreateStatusRequest request, CancellationToken cancellationToken = default);
    Task<ZgwPagedResponse<Rol>> GetRollenAsync(string? zaak = null, string? betrokkeneType = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);
    Task<Rol?> CreateRolAsync(CreateRolRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The link list can be filtered from either side, by zaak URL or by informatieobject.
    /// </summary>
    Task<ZgwPagedResponse<ZaakInformatieObject>> GetZaakInformatieObjectenAsync(string? zaak = null, string? informatieobject = null, int? page = null, int? pageSize = null, CancellationToken cancellationToken = default);
    Task<ZaakInformatieObject?> CreateZaakInformatieObjectAsync(CreateZaakInformatieObjectRequest request, CancellationToken cancellationToken = default);
}
