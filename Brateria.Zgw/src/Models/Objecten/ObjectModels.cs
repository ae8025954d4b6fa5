/*
 * Declares the shapes for stored objects: an object with URL, UUID, type and a nested record, and
 * the record's data, geometry, references and dates. It also holds a search body and query classes
 * for list, read, history and search calls. The response shapes keep unknown JSON members in a
 * JsonExtensionData dictionary. The query classes tag each property with ZgwQuery and a parameter
 * name instead of JsonPropertyName.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Brateria.Zgw.Models.Zaken;

namespace Brateria.Zgw.Models.Objecten;

/// <summary>
/// Data is a JsonObject, so an object of any shape passes through without a typed model. Geometry
/// is a JsonNode and can hold any JSON value.
/// </summary>
public sealed class ObjectRecord
{
    [JsonPropertyName("index")]
    public long? Index { get; set; }

    [JsonPropertyName("typeVersion")]
    public long? TypeVersion { get; set; }

    [JsonPropertyName("data")]
    public JsonObject? Data { get; set; }

    [JsonPropertyName("geometry")]
    public JsonNode? Geometry { get; set; }

    [JsonPropertyName("references")]
    public List<Reference>? References { get; set; }

    [JsonPropertyName("startAt")]
    public DateOnly? StartAt { get; set; }

    [JsonPropertyName("endAt")]
    public DateOnly? EndAt { get; set; }

    [JsonPropertyName("registrationAt")]
    public DateOnly? RegistrationAt { get; set; }

    [JsonPropertyName("correctionFor")]
    public long? CorrectionFor { get; set; }

    [JsonPropertyName("correctedBy")]
    public long? CorrectedBy { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Search body holding the filters of ObjectListQuery plus Geometry, but without fields, page or
/// pageSize; paging for a search goes in ObjectSearchQuery instead.
/// </summary>
public sealed class ObjectSearchInput
{
    [JsonPropertyName("geometry")]
    public GeoWithinInput? Geometry { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("data_attrs")]
    public string? DataAttrs { get; set; }

    [JsonPropertyName("data_attr")]
    public string? DataAttr { get; set; }

    [JsonPropertyName("date")]
    public DateOnly? Date { get; set; }

    [JsonPropertyName("registrationDate")]
    public DateOnly? RegistrationDate { get; set; }

    [JsonPropertyName("typeVersion")]
    public long? TypeVersion { get; set; }

    [JsonPropertyName("data_icontains")]
    public string? DataIcontains { get; set; }

    [JsonPropertyName("ordering")]
    public string? Ordering { get; set; }
}

public sealed class Reference
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Record holds a single ObjectRecord nested under the record member.
/// </summary>
public sealed class ZgwObject
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("record")]
    public ObjectRecord? Record { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// Query for listing objects. Each property carries its parameter name in ZgwQuery, for example
/// DataIcontains as data_icontains.
/// </summary>
public sealed class ObjectListQuery
{
    [ZgwQuery("data_attr")]
    public string? DataAttr { get; set; }

    [ZgwQuery("data_attrs")]
    public string? DataAttrs { get; set; }

    [ZgwQuery("data_icontains")]
    public string? DataIcontains { get; set; }

    [ZgwQuery("date")]
    public DateOnly? Date { get; set; }

    [ZgwQuery("fields")]
    public string? Fields { get; set; }

    [ZgwQuery("ordering")]
    public string? Ordering { get; set; }

    [ZgwQuery("page")]
    public long? Page { get; set; }

    [ZgwQuery("pageSize")]
    public long? PageSize { get; set; }

    [ZgwQuery("registrationDate")]
    public DateOnly? RegistrationDate { get; set; }

    [ZgwQuery("type")]
    public string? Type { get; set; }

    [ZgwQuery("typeVersion")]
    public long? TypeVersion { get; set; }
}

public sealed class ObjectReadQuery
{
    [ZgwQuery("fields")]
    public string? Fields { get; set; }
}

/// <summary>
/// Paging only; ObjectSearchQuery has the same two members.
/// </summary>
public sealed class ObjectHistoryQuery
{
    [ZgwQuery("page")]
    public long? Page { get; set; }

    [ZgwQuery("pageSize")]
    public long? PageSize { get; set; }
}

public sealed class ObjectSearchQuery
{
    [ZgwQuery("page")]
    public long? Page { get; set; }

    [ZgwQuery("pageSize")]
    public long? PageSize { get; set; }
}
