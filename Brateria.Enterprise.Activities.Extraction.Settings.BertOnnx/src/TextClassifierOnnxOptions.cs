using Microsoft.ML.OnnxRuntime;
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.BertOnnx
{
    /// <summary>
    /// Настройки ONNX-классификатора.
    /// Задача опций — связать продуктовые решения с техническими переключателями.
    /// Здесь:
    /// режимы качества,
    /// пороги,
    /// попытки использовать raw-logits,
    /// UnknownStrategy и runtime-настройки ONNX.
    /// </summary>
    public class TextClassifierOnnxOptions
    {
        /// <summary>
        /// Версия модели в артефактах; в активных путях используйте только колонку VersionDir.
        /// </summary>
        public string ModelVersion { get; set; }

        /// <summary>
        /// Папка с Model и Tokenizer после RemoteModelProvider (папка версии 0.0.1, не имя файла).
        /// </summary>
        public string LocalModelPath { get; set; }
        public bool VerboseLogging { get; set; } = false;
        public int InferenceChunks { get; set; } = 1;
        public int InferenceBatchSize { get; set; } = 8;
        public double BestT { get; set; } = 1.0;
        public string Cleanup { get; set; } = "Legacy";
        public int ChunkTokens { get; set; } = 510;
        public int ChunkOverlap { get; set; } = 0;
        public string WindowStrategy { get; set; } = "LegacyChunks";
        public string DocumentPooling { get; set; } = "MeanLogits";
        public double FirstWindowWeight { get; set; } = 2.0;
        public string UnknownStrategy { get; set; } = "Legacy";
        /// <summary>
        /// No default is set, so this stays null unless the caller assigns it.
        /// </summary>
        public SessionOptions SessionOptions { get; set; }
        /// <summary>
        /// Also null unless assigned; it does not start as an empty set.
        /// </summary>
        public HashSet<string> ActiveLabels { get; set; }
        public bool UsePerTypeThresholds { get; set; } = false;
        public bool UseMarginThresholds { get; set; } = false;
        public bool UseErrorGuard { get; set; } = false;
        /// <summary>
        /// These stay null unless configured, and null is kept distinct from a value of zero.
        /// </summary>
        public double? GlobalThreshold { get; set; }
        public double? GlobalMarginThreshold { get; set; }
        public double? EnergyThreshold { get; set; }

        /// <summary>
        /// Keys match ignoring case, and a value may be null for a label. Assigning a new
        /// dictionary through the setter drops this comparer unless the new one sets it too.
        /// </summary>
        public Dictionary<string, double?> PerLabelThresholds { get; set; } =
            new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double?> PerLabelMarginThresholds { get; set; } =
            new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double?> PerLabelErrorGuardThresholds { get; set; } =
            new Dictionary<string, double?>(StringComparer.OrdinalIgnoreCase);
    }
}
