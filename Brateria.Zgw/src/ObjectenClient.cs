using Brateria.Zgw.Models.Objecten;
using HistoryRecord = Brateria.Zgw.Models.Objecten.ObjectRecord;
using System.Net.Http;

namespace Brateria.Zgw;

/// <summary>
/// Thin wrapper over the Objecten API: each endpoint has an async method that sends through the
/// shared transport and a blocking twin that runs the async one through ZgwSync, so both always hit
/// the same path, body and operation name.
/// </summary>
public sealed class ObjectenClient : ZgwApiClient
{
    /// <summary>
    /// Internal so instances come only from ZgwClient, which owns and disposes the transport passed
    /// in here.
    /// </summary>
    internal ObjectenClient(ZgwTransport transport) : base(transport) { }
    /// <summary>Geeft een lijst van all objecten.</summary>
    public Task<ZgwResult<ZgwPage<ZgwObject>>> ObjectListAsync(ObjectListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ZgwObject>>(HttpMethod.Get, "objects", null, query, "object_list", cancellationToken);

    /// <summary>Geeft een lijst van all objecten.</summary>
    public ZgwResult<ZgwPage<ZgwObject>> ObjectList(ObjectListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectListAsync(query, cancellationToken));

    /// <summary>Haal een object op, eventueel zoek je ook in een bepaalde versie van het object (het object zoals het was op een bepaalde tijd).</summary>
    public Task<ZgwResult<ZgwObject>> ObjectReadAsync(string uuid, ObjectReadQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwObject>(HttpMethod.Get, $"objects/{Segment(uuid)}", null, query, "object_read", cancellationToken);

    /// <summary>Haal een object op, eventueel zoek je ook in een bepaalde versie van het object (het object zoals het was op een bepaalde tijd).</summary>
    public ZgwResult<ZgwObject> ObjectRead(string uuid, ObjectReadQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectReadAsync(uuid, query, cancellationToken));

    /// <summary>Geef de details van een specifieke aanpassing van een object.</summary>
    public Task<ZgwResult<HistoryRecord>> ObjectHistoryDetailAsync(string index, string uuid, CancellationToken cancellationToken = default)
        => Transport.SendAsync<HistoryRecord>(HttpMethod.Get, $"objects/{Segment(uuid)}/{Segment(index)}", null, null, "object_history_detail", cancellationToken);

    /// <summary>Geef de details van een specifieke aanpassing van een object.</summary>
    public ZgwResult<HistoryRecord> ObjectHistoryDetail(string index, string uuid, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectHistoryDetailAsync(index, uuid, cancellationToken));

    /// <summary>Geefd een lijst van alle aanpassingen (HistoryRecords) van dit object.</summary>
    public Task<ZgwResult<ZgwPage<HistoryRecord>>> ObjectHistoryAsync(string uuid, ObjectHistoryQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<HistoryRecord>>(HttpMethod.Get, $"objects/{Segment(uuid)}/history", null, query, "object_history", cancellationToken);

    /// <summary>Geefd een lijst van alle aanpassingen (HistoryRecords) van dit object.</summary>
    public ZgwResult<ZgwPage<HistoryRecord>> ObjectHistory(string uuid, ObjectHistoryQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectHistoryAsync(uuid, query, cancellationToken));

    /// <summary>Zoek objecten aan de hand van verscheidene mogelijke criteria</summary>
    public Task<ZgwResult<ZgwPage<ZgwObject>>> ObjectSearchAsync(ObjectSearchInput request, ObjectSearchQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ZgwObject>>(HttpMethod.Post, "objects/search", request, query, "object_search", cancellationToken);

    /// <summary>Zoek objecten aan de hand van verscheidene mogelijke criteria</summary>
    public ZgwResult<ZgwPage<ZgwObject>> ObjectSearch(ObjectSearchInput request, ObjectSearchQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjectSearchAsync(request, query, cancellationToken));
}
