/*
 * Serializes the two manifest types to indented JSON files named manifest.json.
 * WriteIterationManifest writes the given counts with a fixed split description into the iteration
 * folder. WriteBatchManifest writes only the current UTC time into the batch folder. Both
 * overwrite an existing manifest.json.
 */
using System.Text.Json;
using Brateria.Enterprise.ClassBuilderBert.Manifests;

namespace Brateria.Enterprise.ClassBuilderBert.Training
{
    internal static class TrainingManifestsWriter
    {
        public static void WriteIterationManifest(string iterFolder, string newestBatchfolderName,
            IReadOnlyCollection<string> excludedLabels, int totalRows, int trainTotal, int valTotal, int testTotal,
            int totalLabels, Dictionary<string, SplitCounts> perLabel)
        {
            // DataIteration stores the folder path exactly as passed, so a full path appears as a
            // full path in the JSON.
            var m = new IterationManifest
            {
                DataIteration = iterFolder,
                CreatedUtc = DateTime.UtcNow,
                Sources = new List<string> { newestBatchfolderName },
                Split = new SplitConfig { TrainFraction = 0.8, ValFraction = 0.1, TestFraction = 0.1, Seed = 42, Stratified = true },
                ExludedLabels = excludedLabels.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Counts = new Counts
                {
                    Total = totalRows,
                    TrainTotal = trainTotal,
                    ValTotal = valTotal,
                    TestTotal = testTotal,
                    TotalLabels = totalLabels,
                    PerLabel = perLabel
                }
            };
            
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(m, opts);
            File.WriteAllText(Path.Combine(iterFolder, "manifest.json"), json);
        }
        
        public static void WriteBatchManifest(string newestBatchfolderName)
        {
            var m = new BatchManifest { CreatedUtc = DateTime.UtcNow };
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(m, opts);
            // The argument is used as a folder path, so a bare name resolves against the current
            // working directory.
            File.WriteAllText(Path.Combine(newestBatchfolderName, "manifest.json"), json);
        }
    }
}
