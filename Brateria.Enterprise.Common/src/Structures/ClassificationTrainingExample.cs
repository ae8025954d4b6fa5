using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// One reviewed document exported for self-learning training (schema 2): its label and text,
    /// where the label came from, and the classifier's decision at the time. Files are named
    /// "&lt;hash of DocumentKey&gt;.training.json"; a later export of the same document replaces
    /// the file with the next Revision.
    /// </summary>
    [Serializable()]
    public class ClassificationTrainingExample
    {
        public const int CurrentSchemaVersion = 2;

        public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public int Revision { get; set; }
        public string DocumentKey { get; set; }
        public string GroupKey { get; set; }
        public string Label { get; set; }
        public string Text { get; set; }
        public string TextHash { get; set; }
        public string OriginalText { get; set; }
        public string InputRecipeVersion { get; set; }
        public ClassificationFeedbackSource Source { get; set; }
        public bool IndependentLabelReview { get; set; }
        public ClassificationDecision Prediction { get; set; }

        /// <summary>Lower-case hex SHA-256 of the UTF-8 text.</summary>
        public static string Hash(string value)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? ""))).ToLowerInvariant();

        /// <summary>
        /// Writes the example into folder (written to a temporary file first, then moved in place)
        /// and returns the file path.
        /// </summary>
        public static string Export(string folder, ClassificationTrainingExample example)
        {
            ArgumentNullException.ThrowIfNull(example);
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException("A training folder is required.", nameof(folder));
            if (string.IsNullOrWhiteSpace(example.DocumentKey))
                throw new ArgumentException("A training example needs a document key.", nameof(example));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Hash(example.DocumentKey) + ".training.json");
            var revision = 0;
            if (File.Exists(path))
                revision = JsonSerializer.Deserialize<ClassificationTrainingExample>(File.ReadAllText(path), JsonOptions)?.Revision ?? 0;
            example.SchemaVersion = CurrentSchemaVersion;
            example.Revision = revision + 1;
            example.TextHash = Hash(example.Text ?? "");
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(example, JsonOptions), new UTF8Encoding(false));
            File.Move(temporary, path, overwrite: true);
            return path;
        }
    }
}
