using Brateria.Zgw.Models.Objecttypen;
using System.Net.Http;

namespace Brateria.Zgw;

/// <summary>Client for <c>objecttypen</c> (/objecttypes). Object types define
/// the shape of a ZGW object.</summary>
public sealed class ObjecttypenClient : ZgwApiClient
{
    /// <summary>
    /// Internal so only ZgwClient builds it; every call goes out through the transport it was
    /// given, and this class never disposes that transport.
    /// </summary>
    internal ObjecttypenClient(ZgwTransport transport) : base(transport) { }

    /// <summary>Geeft een lijst van all ObjectTypes.</summary>
    public Task<ZgwResult<ZgwPage<ObjectType>>> ObjecttypeListAsync(ObjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ObjectType>>(HttpMethod.Get, "objecttypes", null, query, "objecttype_list", cancellationToken);

    /// <summary>Geeft een lijst van all ObjectTypes.</summary>
    public ZgwResult<ZgwPage<ObjectType>> ObjecttypeList(ObjecttypeListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjecttypeListAsync(query, cancellationToken));

    /// <summary>Geeft de eerdere en latere versies van een ObjectType.</summary>
    public Task<ZgwResult<ZgwPage<ObjectTypeVersion>>> ObjecttypeversionListAsync(string objecttype_uuid, ObjecttypeversionListQuery? query = null, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ZgwPage<ObjectTypeVersion>>(HttpMethod.Get, $"objecttypes/{Segment(objecttype_uuid)}/versions", null, query, "objecttypeversion_list", cancellationToken);

    /// <summary>Geeft de eerdere en latere versies van een ObjectType.</summary>
    public ZgwResult<ZgwPage<ObjectTypeVersion>> ObjecttypeversionList(string objecttype_uuid, ObjecttypeversionListQuery? query = null, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjecttypeversionListAsync(objecttype_uuid, query, cancellationToken));

    /// <summary>Geeft de detail van een versie van de objecttype</summary>
    public Task<ZgwResult<ObjectTypeVersion>> ObjecttypeversionReadAsync(string objecttype_uuid, string version, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ObjectTypeVersion>(HttpMethod.Get, $"objecttypes/{Segment(objecttype_uuid)}/versions/{Segment(version)}", null, null, "objecttypeversion_read", cancellationToken);

    /// <summary>Geeft de detail van een versie van de objecttype</summary>
    public ZgwResult<ObjectTypeVersion> ObjecttypeversionRead(string objecttype_uuid, string version, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjecttypeversionReadAsync(objecttype_uuid, version, cancellationToken));

    /// <summary>Geeft de detail van een objecttype</summary>
    public Task<ZgwResult<ObjectType>> ObjecttypeReadAsync(string uuid, CancellationToken cancellationToken = default)
        => Transport.SendAsync<ObjectType>(HttpMethod.Get, $"objecttypes/{Segment(uuid)}", null, null, "objecttype_read", cancellationToken);

    /// <summary>Geeft de detail van een objecttype</summary>
    public ZgwResult<ObjectType> ObjecttypeRead(string uuid, CancellationToken cancellationToken = default)
        => ZgwSync.Run(() => ObjecttypeReadAsync(uuid, cancellationToken));
}
