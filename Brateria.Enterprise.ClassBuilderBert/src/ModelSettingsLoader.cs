/*
 * Reads settings.json from a model root into ModelSettings and fills in the derived paths. Only
 * when an OptimizationRecipe is present does it also resolve the recipe's base model path, merge
 * catalog labels and enforce the catalog and timeout rules. Failures become a false result plus an
 * Error ProgressMessage, and the final catch converts thrown parse, validation and I/O errors the
 * same way. The out settings value stays null unless every check passes.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.ClassBuilderBert
{
    /// <summary>
    /// Loads ModelSettings for a single model (model root) from settings.json (camelCase) under the model root.
    /// </summary>
    /// <remarks>
    /// Expected settings.json location:
    ///   {modelRoot}\settings.json
    ///
    /// This loader performs no inference/training. It only parses JSON, enforces basic defaults,
    /// and ensures paths are initialized.
    /// </remarks>
    public sealed class ModelSettingsLoader
    {
        /// <summary>
        /// Optional sink for error messages; when it is null, failures show only through the false
        /// return.
        /// </summary>
        private readonly IProgress<ProgressMessage>? _progress;

        public ModelSettingsLoader(IProgress<ProgressMessage>? progress = null)
        {
            _progress = progress;
        }

        /// <summary>
        /// Attempts to load settings for a model folder.
        /// </summary>
        /// <param name="modelRoot">Root folder of the model that holds settings.json.</param>
        /// <param name="settings">Resulting settings if successful.</param>
        /// <returns>True if settings.json existed and was successfully parsed; otherwise false.</returns>
        public bool TryLoadFromModelRoot(string modelRoot, out ModelSettings? settings, bool allowEmptyCatalog = false, bool strictCatalog = false)
        {
            // Cleared first so that every false return leaves settings null.
            settings = null;

            // A blank root or a missing settings.json returns false without reporting anything;
            // callers that need a message must report it themselves.
            if (string.IsNullOrWhiteSpace(modelRoot))
                return false;

            var settingsPath = Path.Combine(modelRoot!, "settings.json");
            if (!File.Exists(settingsPath))
                return false;

            try
            {
                var json = File.ReadAllText(settingsPath);

                // Case-insensitive matching lets camelCase keys bind to the PascalCase properties,
                // and the enum converter lets enum values be written as names.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                options.Converters.Add(new JsonStringEnumConverter());
                var loaded = JsonSerializer.Deserialize<ModelSettings>(json, options);

                if (loaded == null)
                {
                    ReportError($"Failed to parse '{settingsPath}': deserialized to null.");
                    return false;
                }

                // Paths are set before the recipe checks because an empty BaseModelPath falls back
                // to ActiveModelFolder.
                loaded.InitializePaths(modelRoot);

                // SamplesPerType is required only for models without a recipe; for example, 0 with
                // no recipe fails, while 0 with a recipe passes.
                if (loaded.OptimizationRecipe is null && loaded.SamplesPerType <= 0)
                {
                    ReportError($"Invalid SamplesPerType in '{settingsPath}'.");
                    return false;
                }

                if (loaded.OptimizationRecipe is not null)
                {
                    // An empty base path becomes the active model folder, a relative path is
                    // resolved against the model root, and a fully qualified path is kept as
                    // written.
                    if (string.IsNullOrWhiteSpace(loaded.OptimizationRecipe.BaseModelPath))
                    {
                        loaded.OptimizationRecipe.BaseModelPath = loaded.ActiveModelFolder;
                    }
                    else if (!Path.IsPathFullyQualified(loaded.OptimizationRecipe.BaseModelPath))
                    {
                        loaded.OptimizationRecipe.BaseModelPath = ClassBuilderModelLayout.ResolveModelPath(
                            modelRoot,
                            loaded.OptimizationRecipe.BaseModelPath);
                    }
                    // Runs after path resolution so that Validate sees the final BaseModelPath.
                    loaded.OptimizationRecipe.Validate();

                    var catalogPath = Path.Combine(modelRoot, "classification-catalog.json");
                    // With self-learning on, classification-catalog.json must still contain every
                    // configured label (case-insensitive), or loading throws; labels found only in
                    // the catalog are appended. For example, configured [A, B] with catalog [a, b,
                    // c] gives [A, B, c], while configured [A, D] throws and is caught below as a
                    // load failure.
                    if (loaded.OptimizationRecipe.EnableSelfLearning && File.Exists(catalogPath))
                    {
                        using var document = JsonDocument.Parse(File.ReadAllText(catalogPath));
                        var current = document.RootElement
                            .GetProperty("labels")
                            .EnumerateArray()
                            .Select(value => value.GetString())
                            .ToArray();
                        if (loaded.CatalogLabels.Any(label => !current.Contains(label, StringComparer.OrdinalIgnoreCase)))
                            throw new InvalidDataException("Removing trained catalog labels requires an explicit model migration.");
                        loaded.CatalogLabels.AddRange(current.Where(label =>
                            !loaded.CatalogLabels.Contains(label, StringComparer.OrdinalIgnoreCase)));
                    }

                    // Catalog validation sees the merged list before blanks and duplicates are
                    // removed.
                    if (strictCatalog || loaded.PublishCandidates)
                        BuilderWorkspace.ValidateCatalog(modelRoot, loaded.CatalogLabels);
                    // Drops blank entries, trims the rest and removes case-insensitive duplicates,
                    // keeping the first spelling; for example [" A", "a", ""] becomes ["A"].
                    loaded.CatalogLabels = loaded.CatalogLabels
                        .Where(label => !string.IsNullOrWhiteSpace(label))
                        .Select(label => label.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Fewer than two labels fails, except that an empty list is accepted when
                    // allowEmptyCatalog is true; a single label always fails.
                    if (loaded.CatalogLabels.Count < 2 &&
                        !(allowEmptyCatalog && loaded.CatalogLabels.Count == 0))
                    {
                        ReportError(
                            $"Optimized BERT model '{modelRoot}' requires at least two fixed CatalogLabels.");
                        return false;
                    }
                    // The same bounds as ValidateTrainingTimeout, but here they are checked only
                    // for recipe models and reported rather than thrown.
                    if (loaded.MaximumTrainEventSeconds < 1 ||
                        loaded.MaximumTrainEventSeconds > ModelSettings.MaximumSupportedTrainEventSeconds)
                    {
                        ReportError(
                            $"MaximumTrainEventSeconds in '{settingsPath}' must be between 1 and " +
                            $"{ModelSettings.MaximumSupportedTrainEventSeconds}.");
                        return false;
                    }
                }

                settings = loaded;
                return true;
            }
            catch (Exception ex)
            {
                // Also handles the InvalidDataException from the label-removal check, JSON errors
                // and a catalog file without a "labels" property.
                ReportError($"Failed to read '{settingsPath}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Errors are sent with progress 0 and the Error type, which lets the scan tracker in
        /// ModelsLoopService mark the pass as failed.
        /// </summary>
        private void ReportError(string message)
        {
            _progress?.Report(new ProgressMessage(message, 0, ProgressTypes.Error));
        }
    }
}
