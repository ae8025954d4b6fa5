/*
 * Defines the JSON shapes of the Objecttypen API: an object type, one version of it with its JSON
 * schema, and the query filters for listing types and versions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Objecttypen;

/// <summary>
/// Type of the objects in the Objecten API; Versions lists the URLs of its versions.
/// </summary>
public sealed class ObjectType
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("uuid")]
    public string? Uuid { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("namePlural")]
    public string? NamePlural { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("dataClassification")]
    public string? DataClassification { get; set; }

    [JsonPropertyName("maintainerOrganization")]
    public string? MaintainerOrganization { get; set; }

    [JsonPropertyName("versions")]
    public List<string>? Versions { get; set; }

    /// <summary>
    /// Any JSON property without a mapped member lands here on read and is written back on write.
    /// Fields this class does not name therefore survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

/// <summary>
/// One version of an object type; JsonSchema describes the data of the objects of that version.
/// </summary>
public sealed class ObjectTypeVersion
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    [JsonPropertyName("version")]
    public long? Version { get; set; }

    [JsonPropertyName("objectType")]
    public string? ObjectType { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// The schema is kept as a mutable JsonObject tree, so it is neither validated nor mapped to
    /// types here.
    /// </summary>
    [JsonPropertyName("jsonSchema")]
    public JsonObject? JsonSchema { get; set; }

    /// <summary>
    /// CreatedAt, ModifiedAt and PublishedAt are DateOnly, so System.Text.Json expects a bare ISO
    /// 8601 date without a time part.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateOnly? CreatedAt { get; set; }

    [JsonPropertyName("modifiedAt")]
    public DateOnly? ModifiedAt { get; set; }

    [JsonPropertyName("publishedAt")]
    public DateOnly? PublishedAt { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}

public sealed class ObjecttypeListQuery
{
    /// <summary>
    /// ZgwQuery gives the query parameter name of each filter. Page is nullable like the filters,
    /// so a default instance holds no value at all.
    /// </summary>
    [ZgwQuery("name")]
    public string? Name { get; set; }

    [ZgwQuery("page")]
    public long? Page { get; set; }
}

public sealed class ObjecttypeversionListQuery
{
    [ZgwQuery("page")]
    public long? Page { get; set; }
}
