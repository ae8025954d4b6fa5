namespace Brateria.Enterprise.ClassBuilderBert;

/// <summary>
/// The permanent train/calibration/validation split of every document id, kept across trainings.
/// </summary>
internal sealed record OptimizedSplitAssignments(
    int SchemaVersion,
    Dictionary<string, OptimizedSplitAssignment> Documents)
{
    public static OptimizedSplitAssignments Empty =>
        new(1, new Dictionary<string, OptimizedSplitAssignment>(StringComparer.Ordinal));
}
