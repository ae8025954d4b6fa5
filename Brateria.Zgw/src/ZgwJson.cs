/*
 * Shared serializer settings: camel-case names when writing, case-insensitive names when reading,
 * and null properties left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Zgw;

internal static class ZgwJson
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
