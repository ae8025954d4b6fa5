/*
 * Writes each named dataset as a pipe-delimited file headed label|text into a numbered folder
 * obtained with the prefix iter_, then returns that folder's path. Files are UTF-8 without a
 * byte-order mark and overwrite any file of the same name.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Brateria.Enterprise.ClassBuilderBert.Manifests;

namespace Brateria.Enterprise.ClassBuilderBert.Training
{
    internal static class TrainingDatasetWriter
    {
        public static string WriteCsvFiles(string csvTrainingFolderPath, IEnumerable<(string fileName, IEnumerable<(string label, string text)> rows)> datasets)
        {
            var iterFolder = BertFileSystemManager.CreateNextNumberedFolder(csvTrainingFolderPath, "iter_");

            foreach (var (fileName, rows) in datasets)
            {
                var file = Path.Combine(iterFolder, fileName);

                // The writer is disposed at the end of each loop pass, which flushes that file
                // before the next one opens.
                using var writer = new StreamWriter(file, false, new UTF8Encoding(false));

                // IMPORTANT: if 'text' may contain '|' or newlines, use a different delimiter or proper quoting.
                writer.WriteLine("label|text");
                foreach (var (label, text) in rows)
                    writer.WriteLine($"{label}|{text}");
            }

            return iterFolder;
        }
    }
}
