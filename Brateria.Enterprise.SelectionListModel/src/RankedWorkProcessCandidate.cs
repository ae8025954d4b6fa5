/*
 * Ranked work-process match with key, source record, name, score and evidence flag.
 */
namespace Brateria.Enterprise.SelectionListModel;

public sealed record RankedWorkProcessCandidate(
    string Key,
    string SourceRecordId,
    string Name,
    double Score,
    bool StrongEvidence);
