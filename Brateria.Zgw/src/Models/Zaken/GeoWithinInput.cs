using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Brateria.Zgw.Models.Zaken;

/// <summary>
/// Geometry filter body; Within is passed through as raw GeoJSON without checks here.
/// </summary>
public sealed class GeoWithinInput
{
    /// <summary>
    /// Provide a valid GeoJSON value by the geometry type of gemma-core-typelibrary-0.2.0:
    /// 
    /// - Point
    /// - MultiPoint
    /// - LineString
    /// - MultiLineString
    /// - Polygon
    /// - MultiPolygon
    /// - GeometryCollection
    /// </summary>
    [JsonPropertyName("within")]
    public JsonNode? Within { get; set; }
}
