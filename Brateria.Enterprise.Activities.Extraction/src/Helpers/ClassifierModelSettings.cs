/*
 * Reads optional model settings from settings.json in the given model folder. It returns a default
 * instance, with InferenceChunks 0, when the file is missing, unreadable or malformed, or when the
 * JSON is the literal null.
 */
using System.IO;
using System.Text.Json;

namespace Brateria.Enterprise.Activities.Extraction.Helpers
{
    internal class ClassifierModelSettings
    {
        public int InferenceChunks { get; set; }

        public static ClassifierModelSettings LoadFrom(string modelFolder)
        {
            string settingsPath = Path.Combine(modelFolder, "settings.json");
            if (!File.Exists(settingsPath)) return new ClassifierModelSettings();
            try
            {
                string json = File.ReadAllText(settingsPath);
                // JSON keys match property names without regard to case.
                return JsonSerializer.Deserialize<ClassifierModelSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new ClassifierModelSettings();
            }
            catch { return new ClassifierModelSettings(); }
        }
    }
}
