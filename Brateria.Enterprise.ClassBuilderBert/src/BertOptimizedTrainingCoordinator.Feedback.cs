/*
 * Gathers confidence feedback from JSON files under the training-data and batch folders into one
 * list. Each file's schema version and confidence range are checked before it is kept, and one bad
 * file stops the whole read with an exception.
 */
using System.Text.Json;

namespace Brateria.Enterprise.ClassBuilderBert
{
    public sealed partial class BertOptimizedTrainingCoordinator
    {
        /// <summary>
        /// Reads the "*.txt.feedback.json" files that BuilderWorkspace.ImportText writes beside
        /// reviewed documents (schemaVersion 1: suggestedLabel, confidence, matchesCorrection).
        /// </summary>
        private static IReadOnlyList<OptimizedConfidenceFeedback> ReadConfidenceFeedback(ModelSettings settings)
        {
            var feedback = new List<OptimizedConfidenceFeedback>();
            // Distinct with ordinal comparison scans a folder only once when both settings hold
            // the same path string.
            foreach (var folder in new[] { settings.TrainingDataFolderPath, settings.BatchFolderPath }.Distinct(StringComparer.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    continue;
                // Sorting the paths ordinally gives the same feedback order on every run, whatever
                // order the file system returns.
                foreach (var path in Directory.EnumerateFiles(folder, "*.feedback.json", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(path));
                    var root = document.RootElement;
                    if (!root.TryGetProperty("schemaVersion", out var version) || !version.TryGetInt32(out var schema) || schema != 1)
                        throw new InvalidDataException($"Unsupported confidence feedback schema: '{path}'.");
                    var confidence = root.GetProperty("confidence").GetDouble();
                    // Confidence must be a fraction: 0.85 passes, while 85 or NaN throws.
                    if (!double.IsFinite(confidence) || confidence < 0 || confidence > 1)
                        throw new InvalidDataException($"Invalid confidence in feedback: '{path}'.");
                    // A null suggestedLabel is kept as an empty string.
                    feedback.Add(new OptimizedConfidenceFeedback(
                        root.GetProperty("suggestedLabel").GetString() ?? "",
                        confidence,
                        root.GetProperty("matchesCorrection").GetBoolean()));
                }
            }
            return feedback;
        }
    }
}
