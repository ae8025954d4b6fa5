/*
 * Holds the per-model settings that ModelSettingsLoader deserializes from settings.json. It also
 * holds folder paths that are never taken from JSON but are derived from the model folder by
 * InitializePaths.
 */
using Brateria.Enterprise.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.ClassBuilderBert
{
    public class ModelSettings
    {
        /// <summary>
        /// Upper bound for MaximumTrainEventSeconds, shared by ValidateTrainingTimeout and the
        /// range check in ModelSettingsLoader.
        /// </summary>
        public const int MaximumSupportedTrainEventSeconds = 2147483;
        public bool AutomaticActivation { get; set; }
        public bool AutomaticTraining { get; set; }
        public bool PublishCandidates { get; set; }

        /// <summary>
        /// Accepts the inclusive range 1 to MaximumSupportedTrainEventSeconds and throws otherwise;
        /// for example 0 fails, while 1 and the default 600 pass.
        /// </summary>
        internal void ValidateTrainingTimeout()
        {
            if (MaximumTrainEventSeconds < 1 ||
                MaximumTrainEventSeconds > MaximumSupportedTrainEventSeconds)
            {
                throw new InvalidDataException(
                    $"MaximumTrainEventSeconds must be between 1 and {MaximumSupportedTrainEventSeconds} seconds.");
            }
        }

        public string Device { get; set; } = "CPU";
        public BertTrainingRecipe? OptimizationRecipe { get; set; }
        public List<string> CatalogLabels { get; set; } = [];
        public int SamplesPerType { get; set; }

        public int MinLabels { get; set; }
        public int MinSamplesPerType { get; set; }

        /// <summary>
        /// The default of 600 lies inside the accepted range, so a settings.json that omits this
        /// key passes the timeout checks.
        /// </summary>
        public int MaximumTrainEventSeconds { get; set; } = 600;
        public int TrainingChunks { get; set; }
        public int TestValChunks { get; set; }
        public int InferenceChunks { get; set; }

        public bool AllowLabelExclusion { get; set; }

        public bool ConvertToOnnx { get; set; } = true;
        public bool CleanupCheckpoints { get; set; } = true;

        public DataSplit DataSplit { get; set; } = new DataSplit();

        public string PageString { get; set; }

        // Populated at load time
        public string ActiveModelFolder { get; set; } = string.Empty;
        public string ModelRootFolder { get; set; } = string.Empty;
        public string BatchFolderPath { get; set; } = string.Empty;
        public string TrainingDataFolderPath { get; set; } = string.Empty;
        public string CsvTrainingFolderPath { get; set; } = string.Empty;

        /// <summary>
        /// Must run after deserialization because it overwrites all five path properties,
        /// discarding any values for them in settings.json. ActiveModelFolder is always the
        /// "active" subfolder of the resolved models folder, while the other three paths come from
        /// ClassBuilderModelLayout using the raw modelFolder argument.
        /// </summary>
        public void InitializePaths(string modelFolder)
        {
            // A null or blank folder throws before any path property is changed.
            if (string.IsNullOrWhiteSpace(modelFolder))
                throw new InvalidOperationException("modelFolder is not configured.");

            ModelRootFolder = ClassBuilderModelLayout.ResolveModelsFolder(modelFolder);
            ActiveModelFolder = Path.Combine(ModelRootFolder, "active");
            BatchFolderPath = ClassBuilderModelLayout.GetIncomingFolder(modelFolder);
            TrainingDataFolderPath = ClassBuilderModelLayout.GetTrainingDataFolder(modelFolder);
            CsvTrainingFolderPath = ClassBuilderModelLayout.GetIterationsFolder(modelFolder);
        }
    }

    /// <summary>
    /// Holds the Train, Validation and Test shares read from settings.json as three independent
    /// values.
    /// </summary>
    public class DataSplit
    {
        public double Train { get; set; }
        public double Validation { get; set; }
        public double Test { get; set; }
    }
}
