/*
 * Two immutable positional records carry data only, one for each streamed item and one for each
 * training attempt with its outcome, timings and memory.
 */
using System.Collections.Generic;

namespace Brateria.Enterprise.TestSuite
{
    /// <summary>
    /// The constructor takes the fields in this order, so reordering them breaks positional
    /// callers.
    /// </summary>
    public sealed record BertOptimizationStreamRecord(
        string Scenario,
        int Seed,
        int Position,
        int Cycle,
        int BatchPosition,
        string ContentId,
        string FileHash,
        string RelativePath,
        string Label);

    /// <summary>
    /// Record equality compares both collection fields by reference, not by their contents.
    /// </summary>
    public sealed record BertOptimizationTrainingEvent(
        string Recipe,
        string Scenario,
        int Seed,
        int Cycle,
        string Reason,
        IReadOnlyList<string> ActiveLabels,
        IReadOnlyDictionary<string, int> CumulativeExamples,
        int PendingExamples,
        bool Success,
        bool TimedOut,
        double ElapsedSeconds,
        double TrainingSeconds,
        double CalibrationAndValidationSeconds,
        double OnnxSeconds,
        long PeakGpuMemoryBytes,
        string ModelFolder,
        string Error);
}
