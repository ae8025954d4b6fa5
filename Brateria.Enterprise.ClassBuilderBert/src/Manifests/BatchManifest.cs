/*
 * Holds one creation timestamp, serialized under the JSON key createdUtc.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.ClassBuilderBert.Manifests
{
    public class BatchManifest
    {
        [JsonPropertyName("createdUtc")]
        public DateTime CreatedUtc { get; set; }
    }
}
