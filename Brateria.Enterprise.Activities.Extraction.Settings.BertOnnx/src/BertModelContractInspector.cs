/*
 * Checks a model version folder and reads its labels. InspectActiveModelFolder makes the path
 * absolute and requires the onnx subfolder with its three files. It parses config.json's id2label
 * into labels ordered by index and records the benchmark manifest when one exists. ValidateLabels
 * then compares those labels with a catalog, ignoring the unknown label. Every check throws
 * instead of returning a flag, so a contract that is returned has passed all of the inspection
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// Checks a ClassBuilder model version folder (the same contract as the ClassLocator's
    /// ClassLocatorModelContractInspector, for callers that stand below the extraction activity):
    /// onnx/model.onnx, onnx/tokenizer.json and onnx/config.json with a contiguous id2label.
    /// </summary>
    public static class BertModelContractInspector
    {
        /// <summary>
        /// A model label that the catalog need not contain; it is matched case-insensitively.
        /// </summary>
        public const string UnknownLabel = "__unknown__";

        public static BertModelContract InspectActiveModelFolder(string activeModelFolder)
        {
            if (string.IsNullOrWhiteSpace(activeModelFolder))
                throw new ArgumentException("An active model folder is required.", nameof(activeModelFolder));
            // The path is made absolute so that the contract paths and the error messages do not
            // depend on the current directory.
            var folder = Path.GetFullPath(activeModelFolder);
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException($"Active model folder does not exist: '{folder}'.");
            var inferenceFolder = Path.Combine(folder, "onnx");
            if (!Directory.Exists(inferenceFolder))
                throw new DirectoryNotFoundException($"ONNX inference folder does not exist: '{inferenceFolder}'.");
            var modelPath = RequireFile(Path.Combine(inferenceFolder, "model.onnx"), "model file");
            var tokenizerPath = RequireFile(Path.Combine(inferenceFolder, "tokenizer.json"), "tokenizer");
            var configPath = RequireFile(Path.Combine(inferenceFolder, "config.json"), "label configuration");
            // The manifest is looked for in the version folder, not in onnx, and its absence is
            // not an error.
            var manifestPath = Path.Combine(folder, "benchmark-manifest.json");
            return new BertModelContract(folder, inferenceFolder, modelPath, tokenizerPath, configPath,
                ReadLabels(configPath), File.Exists(manifestPath) ? manifestPath : null);
        }

        /// <summary>
        /// The model labels, without the unknown label, must be the catalog labels (case-insensitive).
        /// </summary>
        public static void ValidateLabels(BertModelContract contract, IEnumerable<string> expectedCatalogLabels)
        {
            ArgumentNullException.ThrowIfNull(contract);
            ArgumentNullException.ThrowIfNull(expectedCatalogLabels);
            // Blank catalog labels are dropped before the count check, so ["A", "", "B"] counts as
            // two.
            var expected = expectedCatalogLabels.Where(static label => !string.IsNullOrWhiteSpace(label)).ToArray();
            if (expected.Length < 2)
                throw new InvalidOperationException("At least two catalog labels are required to validate the model.");
            EnsureUnambiguous(expected, "catalog");
            // The contract is a public record that callers can construct themselves, so its labels
            // are checked here as well as in ReadLabels.
            EnsureUnambiguous(contract.Labels, "model");
            // For the model [__unknown__, Invoice, Receipt] and the catalog [invoice, receipt],
            // both lists of differences are empty and validation passes. A model label "Order"
            // would be reported as unexpected.
            var typed = contract.Labels.Where(label => !label.Equals(UnknownLabel, StringComparison.OrdinalIgnoreCase)).ToArray();
            var expectedSet = expected.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var modelSet = typed.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var missing = expected.Where(label => !modelSet.Contains(label)).ToArray();
            var unexpected = typed.Where(label => !expectedSet.Contains(label)).ToArray();
            if (missing.Length != 0 || unexpected.Length != 0)
                throw new InvalidOperationException(
                    "Model labels do not match the catalog. " +
                    $"Missing model labels: [{string.Join(", ", missing)}]. " +
                    $"Unexpected model labels: [{string.Join(", ", unexpected)}]. Model: '{contract.ActiveModelFolder}'.");
        }

        private static string RequireFile(string path, string what)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"Model {what} does not exist: '{path}'.", path);
            return path;
        }

        private static IReadOnlyList<string> ReadLabels(string configPath)
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(configPath));
                if (!document.RootElement.TryGetProperty("id2label", out var id2Label) || id2Label.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException($"Model config '{configPath}' has no object-valued id2label mapping.");
                var indexed = id2Label.EnumerateObject().Select(property =>
                {
                    if (!int.TryParse(property.Name, out var index))
                        throw new InvalidOperationException($"Model config '{configPath}' contains non-numeric id2label key '{property.Name}'.");
                    if (property.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.Value.GetString()))
                        throw new InvalidOperationException($"Model config '{configPath}' contains an empty label for index {index}.");
                    return (Index: index, Label: property.Value.GetString()!);
                }).OrderBy(static item => item.Index).ToArray();
                if (indexed.Length < 2)
                    throw new InvalidOperationException($"Model config '{configPath}' must define at least two labels.");
                // After sorting, position i must hold index i. Keys {0,1,3} fail at position 2,
                // keys {1,2} fail at 0, and a repeated key always fails.
                for (var position = 0; position < indexed.Length; position++)
                    if (indexed[position].Index != position)
                        throw new InvalidOperationException($"Model config '{configPath}' id2label keys must be contiguous from zero.");
                var labels = indexed.Select(static item => item.Label).ToArray();
                EnsureUnambiguous(labels, "model");
                return labels;
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException($"Model config '{configPath}' is not valid JSON: {exception.Message}", exception);
            }
        }

        private static void EnsureUnambiguous(IEnumerable<string> labels, string source)
        {
            // Grouping is case-insensitive, so "Invoice" and "invoice" count as duplicates; the
            // first such group in input order is reported.
            var duplicate = labels.GroupBy(static label => label, StringComparer.OrdinalIgnoreCase).FirstOrDefault(static group => group.Count() > 1);
            if (duplicate is not null)
                throw new InvalidOperationException($"Duplicate or case-ambiguous {source} label '{duplicate.Key}'.");
        }
    }
}
