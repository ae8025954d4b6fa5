/*
 * Shows how to choose between the reader's parallel and sequential regex processing, time them and
 * report on them. ConfigureParallelProcessing writes to the static
 * ParallelProcessingConfig.Settings object, which every caller in the process shares.
 * ProcessWithPerformanceMonitoring records each run in ParallelProcessingMonitor under the names
 * "ProcessRegexParallel" or "ProcessRegexSequential". PrintPerformanceReport reads those same
 * names back to compute a speedup, so the two methods must keep the names in step.
 * ProcessDocumentsBatch runs ProcessWithPerformanceMonitoring for each document concurrently.
 */
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Extraction.Examples;

/// <summary>
/// Example implementations and usage patterns for parallel processing optimizations
/// </summary>
public static class ParallelProcessingExamples
{
    /// <summary>
    /// Example: Configure parallel processing settings for optimal performance
    /// </summary>
    public static void ConfigureParallelProcessing()
    {
        // For high-throughput scenarios with many patterns
        ParallelProcessingConfig.Settings.MinPatternsForParallel = 5;
        ParallelProcessingConfig.Settings.MinDictionaryItemsForParallel = 100;
        // Leaves one core free for other work; for example, 8 processors give 7.
        ParallelProcessingConfig.Settings.MaxDegreeOfParallelism = Environment.ProcessorCount - 1;
        ParallelProcessingConfig.Settings.EnableParallelProcessing = true;
        ParallelProcessingConfig.Settings.MaxRegexCacheSize = 2000; // Larger cache for more patterns
        ParallelProcessingConfig.Settings.MaxTextCacheSize = 10000; // Larger text cache
    }

    /// <summary>
    /// Example: Process documents with parallel pattern matching
    /// </summary>
    public static List<OcrLine> ProcessWithPerformanceMonitoring(
        BaseTextReader reader,
        List<IExtractionPattern> patterns,
        string text,
        bool ignoreEmptyAlternatives,
        OcrLine line,
        Region region,
        bool stopOnFirst)
    {
        // The timer starts before the enabled patterns are filtered, so the recorded time includes
        // that filtering as well as the chosen call.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        List<OcrLine> result;
        // Only enabled patterns count toward the threshold, but the full patterns list is still
        // passed to the reader.
        var activePatterns = patterns.Where(p => p.Enabled).ToArray();

        if (ParallelProcessingConfig.ShouldUseParallelProcessing(activePatterns.Length, stopOnFirst))
        {
            result = reader.ProcessRegexParallel(patterns, text, ignoreEmptyAlternatives, line, region, stopOnFirst);
            // Elapsed time is read here while the stopwatch is still running; the Stop below does
            // not change the value that was recorded.
            ParallelProcessingMonitor.RecordProcessingTime("ProcessRegexParallel", stopwatch.ElapsedMilliseconds);
        }
        else
        {
            result = reader.ProcessRegex(patterns, text, ignoreEmptyAlternatives, line, region, stopOnFirst);
            ParallelProcessingMonitor.RecordProcessingTime("ProcessRegexSequential", stopwatch.ElapsedMilliseconds);
        }

        stopwatch.Stop();

        return result;
    }

    /// <summary>
    /// Example: Adaptive processing that chooses strategy based on workload
    /// </summary>
    public static List<OcrLine> ProcessAdaptive(
        BaseTextReader reader,
        List<IExtractionPattern> patterns,
        string text,
        bool ignoreEmptyAlternatives,
        OcrLine line,
        Region region,
        bool stopOnFirst = false)
    {
        var activePatterns = patterns.Where(p => p.Enabled).ToArray();
        // Adaptive strategy based on workload characteristics
        if (activePatterns.Length >= 10 && text.Length > 1000 && !stopOnFirst)
        {
            return reader.ProcessRegexParallel(patterns, text, ignoreEmptyAlternatives, line, region, stopOnFirst);
        }

        if (activePatterns.Length >= 3 && !stopOnFirst)
        {
            return reader.ProcessRegexParallel(patterns, text, ignoreEmptyAlternatives, line, region, stopOnFirst);
        }

        // Default to sequential for small workloads
        return reader.ProcessRegex(patterns, text, ignoreEmptyAlternatives, line, region, stopOnFirst);
    }

    /// <summary>
    /// Example: Batch processing multiple documents with parallel optimization
    /// </summary>
    public static async Task<Dictionary<string, List<OcrLine>>> ProcessDocumentsBatch(
        BaseTextReader reader,
        Dictionary<string, (string text, List<IExtractionPattern> patterns)> documents,
        bool ignoreEmptyAlternatives = true,
        OcrLine line = null,
        Region region = null)
    {
        // A concurrent dictionary is needed because the Parallel.ForEach bodies write results from
        // several threads at once.
        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, List<OcrLine>>();
        var parallelOptions = ParallelProcessingConfig.GetParallelOptions();

        // Task.Run moves the blocking Parallel.ForEach off the caller's thread so the method can
        // be awaited.
        await Task.Run(() =>
        {
            Parallel.ForEach(documents, parallelOptions, kvp =>
            {
                var (name, (text, patterns)) = kvp;

                try
                {
                    // stopOnFirst is always false here, so each document is checked against all of
                    // its patterns.
                    var result = ProcessWithPerformanceMonitoring(
                        reader, patterns, text, ignoreEmptyAlternatives, line, region, false);

                    // A document that yields null or no lines gets no entry, while a failed
                    // document gets an empty list. A missing key therefore means nothing matched,
                    // and an empty list means an exception was thrown.
                    if (result != null && result.Any())
                    {
                        results[name] = result;
                    }
                }
                catch (Exception)
                {
                    // Continue processing other documents
                    results[name] = new List<OcrLine>(); // Empty result for failed processing
                }
            });
        });

        // Copies the results into a plain Dictionary; the order of entries is not defined.
        return results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
    }

    /// <summary>
    /// Example: Performance comparison between parallel and sequential processing
    /// </summary>
    public static (long parallelMs, long sequentialMs, double speedup) ComparePerformance(
        BaseTextReader reader,
        List<IExtractionPattern> patterns,
        string text,
        bool ignoreEmptyAlternatives,
        OcrLine line,
        Region region,
        int iterations = 10)
    {
        // Clear any existing statistics
        ParallelProcessingMonitor.ClearStatistics();

        // Test parallel processing
        var parallelStopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Results are discarded; only total elapsed time is measured. These direct reader calls do
        // not record anything to ParallelProcessingMonitor.
        for (int i = 0; i < iterations; i++)
        {
            reader.ProcessRegexParallel(patterns, text, ignoreEmptyAlternatives, line, region, false);
        }
        parallelStopwatch.Stop();

        // Test sequential processing
        var sequentialStopwatch = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < iterations; i++)
        {
            reader.ProcessRegex(patterns, text, ignoreEmptyAlternatives, line, region, false);
        }
        sequentialStopwatch.Stop();

        var parallelMs = parallelStopwatch.ElapsedMilliseconds;
        var sequentialMs = sequentialStopwatch.ElapsedMilliseconds;
        // For example, sequential 500 ms and parallel 200 ms give 2.5. If parallel measured 0 ms,
        // 1.0 is returned instead of dividing by zero.
        var speedup = parallelMs > 0 ? (double)sequentialMs / parallelMs : 1.0;

        return (parallelMs, sequentialMs, speedup);
    }

    /// <summary>
    /// Example: Monitor and report parallel processing performance
    /// </summary>
    public static void PrintPerformanceReport()
    {
        // Each entry holds a count, a total in ms and an average in ms for one recorded operation
        // name.
        var stats = ParallelProcessingMonitor.GetStatistics();

        Console.WriteLine("=== Parallel Processing Performance Report ===");

        foreach (var kvp in stats)
        {
            Console.WriteLine($"{kvp.Key}:");
            Console.WriteLine($"  Operations: {kvp.Value.count}");
            Console.WriteLine($"  Total Time: {kvp.Value.totalMs} ms");
            Console.WriteLine($"  Average Time: {kvp.Value.averageMs:F2} ms");
            Console.WriteLine();
        }

        // The comparison appears only when both paths have been recorded, for example after
        // ProcessWithPerformanceMonitoring has taken each branch at least once.
        if (stats.ContainsKey("ProcessRegexParallel") && stats.ContainsKey("ProcessRegexSequential"))
        {
            var parallelAvg = stats["ProcessRegexParallel"].averageMs;
            var sequentialAvg = stats["ProcessRegexSequential"].averageMs;
            // This is double division, so a parallel average of 0 gives infinity, or NaN if both
            // averages are 0, rather than throwing.
            var speedup = sequentialAvg / parallelAvg;

            Console.WriteLine($"Speedup Factor: {speedup:F2}x");

            // For example, a speedup of 2.0 counts as significant and 1.2 as modest; exactly 1.0
            // falls into the last branch.
            if (speedup > 1.5)
            {
                Console.WriteLine("✓ Parallel processing is providing significant benefits");
            }
            else if (speedup > 1.0)
            {
                Console.WriteLine("~ Parallel processing provides modest benefits");
            }
            else
            {
                Console.WriteLine("⚠ Sequential processing may be more efficient for this workload");
                Console.WriteLine("Consider increasing MinPatternsForParallel threshold");
            }
        }
    }
}
