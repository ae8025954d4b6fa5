/*
 * Records hold stored model state: sparse index/value weight lists together with labels, training
 * settings and a trained document count.
 */
namespace Brateria.Enterprise.ContentMatching;

public sealed record SparseWeight(int Index, float Value);

public sealed record ReplayPassiveAggressiveState(
    IReadOnlyList<string> Labels,
    int Epochs,
    bool ClassWeighted,
    bool UseLayout,
    int TrainedDocumentCount,
    IReadOnlyList<IReadOnlyList<SparseWeight>> Weights,
    double Aggressiveness = 0.5);
