/*
 * Runs every file directly inside a folder through the ABBYY engine, one at a time and in
 * case-insensitive name order, and collects the output in a benchmark-output subfolder. Run does
 * all the work. It builds one fixed ABBYY profile and one engine and reuses both for each sample.
 * It writes each sample's markdown as it goes but writes the timing table only after the loop, so
 * a sample that throws ends the run without any report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings.Engines;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Recognition.Engines
{
    /// <summary>
    /// Recognises the sample documents of a folder on the ABBYY engine and writes their text as
    /// markdown, one file per sample, plus benchmark-report.md with the time each took.
    /// </summary>
    public class AbbyyMarkdownBenchmarkRunner
    {
        private readonly IProgress<ProgressMessage> _progress;

        public AbbyyMarkdownBenchmarkRunner(IProgress<ProgressMessage> progress)
        {
            _progress = progress;
        }

        public AbbyyMarkdownBenchmarkResult Run(string benchmarkRoot)
        {
            if (!Directory.Exists(benchmarkRoot))
                throw new DirectoryNotFoundException("Benchmark folder not found: " + benchmarkRoot);

            var result = new AbbyyMarkdownBenchmarkResult() { OutputRoot = Path.Combine(benchmarkRoot, "benchmark-output") };
            Directory.CreateDirectory(result.OutputRoot);

            var settings = new OcrSettings() { Name = "Benchmark", OcrEngineType = OcrEngineTypes.Abbyy };
            // Process id 0 and CancellationToken.None mean nothing from outside can cancel the run
            // once it has started.
            var engine = new OcrEngineAbbyy(_progress, 0, CancellationToken.None);
            var report = new StringBuilder("# ABBYY markdown benchmark\n\n| Sample | Pages | Seconds |\n|---|---|---|\n");

            // GetFiles does not descend into subfolders, so the benchmark-output folder from an
            // earlier run is never read back as samples.
            foreach (var sample in Directory.GetFiles(benchmarkRoot).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                _progress?.Report(new ProgressMessage("Benchmark sample '" + Path.GetFileName(sample) + "'", 0, ProgressTypes.Normal));
                var started = DateTime.UtcNow;
                var ocr = engine.PerformRecog(new List<string> { sample }, settings, settings.Region, null, null, null).First();
                // This is the wall-clock time of the PerformRecog call alone; joining and writing
                // the markdown is not counted.
                var seconds = (DateTime.UtcNow - started).TotalSeconds;
                var markdown = string.Join("\n\n", ocr.Pages.Select(p => p.PlainText));
                // The markdown file is named after the sample without its extension, so a.pdf and
                // a.tif both write a.md, and the later one in sort order replaces the earlier.
                File.WriteAllText(Path.Combine(result.OutputRoot, Path.GetFileNameWithoutExtension(sample) + ".md"), markdown);
                // For example, a three-page a.pdf that took 1.234 s adds the row "| a.pdf | 3 |
                // 1.23 |", with the decimal separator of the current culture.
                report.Append("| ").Append(Path.GetFileName(sample)).Append(" | ").Append(ocr.Pages.Count).Append(" | ").Append(seconds.ToString("0.00")).Append(" |\n");
                result.Samples++;
            }

            File.WriteAllText(Path.Combine(result.OutputRoot, "benchmark-report.md"), report.ToString());
            return result;
        }
    }

    public class AbbyyMarkdownBenchmarkResult
    {
        public string OutputRoot { get; set; }

        public int Samples { get; set; }
    }
}
