/*
 * Defines the JSON shape of a model record: its id, creation time, the iterations used, evaluation
 * results and training duration. EvaluationInfo groups a free-form metric map, one LabelMetrics
 * per label and two AggregateMetrics summaries. Only TrainingInfo starts non-null; the other
 * reference properties use null! and stay null until assigned.
 */
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.ClassBuilderBert.Manifests
{
    public sealed class ModelManifest
    {
        /// <summary>
        /// The C# property Model maps to the JSON key modelId.
        /// </summary>
        [JsonPropertyName("modelId")]
        public string Model { get; set; } = null!;

        [JsonPropertyName("createdUtc")]
        public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// null! only silences the nullable warning, so a freshly constructed manifest holds null
        /// here.
        /// </summary>
        [JsonPropertyName("iterationsUsed")]
        public IReadOnlyList<string> IterationsUsed { get; set; } = null!;

        [JsonPropertyName("evaluation")]
        public EvaluationInfo Evaluation { get; set; } = null!;

        [JsonPropertyName("training")]
        public TrainingInfo Training { get; set; } = new();
    }
    
    public sealed class EvaluationInfo
    {
        [JsonPropertyName("metrics")] public IDictionary<string, double> Metrics { get; set; } = null!;
        [JsonPropertyName("perLabel")] public IReadOnlyList<LabelMetrics> PerLabel { get; set; } = null!;
        [JsonPropertyName("macroAvg")] public AggregateMetrics MacroAvg { get; set; } = null!;
        [JsonPropertyName("weightedAvg")] public AggregateMetrics WeightedAvg { get; set; } = null!;
    }

    public sealed class LabelMetrics
    {
        [JsonPropertyName("label")] public string Label { get; set; } = null!;
        [JsonPropertyName("precision")] public double Precision { get; set; }
        [JsonPropertyName("recall")] public double Recall { get; set; }
        [JsonPropertyName("f1")] public double F1 { get; set; }
        /// <summary>
        /// Support is a double, so fractional values round-trip without truncation.
        /// </summary>
        [JsonPropertyName("support")] public double Support { get; set; }
    }

    public sealed class AggregateMetrics
    {
        [JsonPropertyName("precision")] public double Precision { get; set; }
        [JsonPropertyName("recall")] public double Recall { get; set; }
        [JsonPropertyName("f1")] public double F1 { get; set; }
        [JsonPropertyName("support")] public double Support { get; set; }
    }

    public sealed class TrainingInfo
    {
        /// <summary>
        /// Both durations are nullable; under default serializer options an unset one is written as
        /// JSON null.
        /// </summary>
        [JsonPropertyName("trainingTimeSeconds")]
        public double? TrainingTimeSeconds { get; set; }

        [JsonPropertyName("trainingTimeMinutes")]
        public double? TrainingTimeMinutes { get; set; }
    }
}
