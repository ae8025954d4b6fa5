namespace Brateria.Enterprise.Repository.Workflows;

/// <summary>
/// Counts of a folder content hash run: folders viewed, hashes calculated, hashes that changed,
/// folders skipped, folders left incomplete and folders failed, with the time taken.
/// </summary>
public sealed record FolderHashRunResult(long Viewed, long Calculated, long Changed, long Skipped, long Incomplete, long Failed, TimeSpan Elapsed);
