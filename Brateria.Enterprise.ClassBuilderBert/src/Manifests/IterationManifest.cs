/*
 * Defines the JSON shape of an iteration manifest: the iteration identifier, creation time, source
 * list, split settings, excluded labels and row counts. IterationManifest nests one SplitConfig
 * and one Counts, and Counts maps each label to a SplitCounts. Keys on the wire come only from the
 * JsonPropertyName attributes, which mix camelCase and snake_case, so renaming a C# property
 * leaves the JSON unchanged.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.ClassBuilderBert.Manifests;

public sealed class IterationManifest
{
    [JsonPropertyName("dataIteration")] public string DataIteration { get; set; } = default!;
    [JsonPropertyName("createdUtc")] public DateTime CreatedUtc { get; set; }
    [JsonPropertyName("sources")] public List<string> Sources { get; set; } = new();
    [JsonPropertyName("split")] public SplitConfig Split { get; set; } = new();
    /// <summary>
    /// Serializes as excludedLabels; the attribute, not the property name, decides the JSON key.
    /// </summary>
    [JsonPropertyName("excludedLabels")] public List<string> ExludedLabels { get; set; } = new();
    [JsonPropertyName("counts")] public Counts Counts { get; set; } = new();
}

public sealed class SplitConfig
{
    [JsonPropertyName("trainFraction")] public double TrainFraction { get; set; }
    [JsonPropertyName("valFraction")] public double ValFraction { get; set; }
    [JsonPropertyName("testFraction")] public double TestFraction { get; set; }
    [JsonPropertyName("seed")] public int Seed { get; set; }
    [JsonPropertyName("stratified")] public bool Stratified { get; set; }
}

public sealed class Counts
{
    [JsonPropertyName("total")] public int Total { get; set; }
    /// <summary>
    /// The three split totals use snake_case keys, unlike total and perLabel beside them, so
    /// readers must match these exact spellings.
    /// </summary>
    [JsonPropertyName("train_total")] public int TrainTotal { get; set; }
    [JsonPropertyName("val_total")] public int ValTotal { get; set; }
    [JsonPropertyName("test_total")] public int TestTotal { get; set; }
    [JsonPropertyName("total_labels")] public int TotalLabels { get; set; }
    /// <summary>
    /// Dictionaries built by this initializer compare keys case-insensitively, so "Invoice" and
    /// "invoice" address the same entry.
    /// </summary>
    [JsonPropertyName("perLabel")] public Dictionary<string, SplitCounts> PerLabel { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class SplitCounts
{
    [JsonPropertyName("total")] public int Total { get; set; }
    [JsonPropertyName("train")] public int Train { get; set; }
    [JsonPropertyName("validation")] public int Validation { get; set; }
    [JsonPropertyName("test")] public int Test { get; set; }
}
