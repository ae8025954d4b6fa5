/*
 * Holds counts of updated, complete and incomplete results from a folder hash recalculation.
 */
namespace Brateria.Enterprise.Repository.Workflows;

public sealed record FolderHashRecalculationResult(int UpdatedCount, int CompleteCount, int IncompleteCount);
