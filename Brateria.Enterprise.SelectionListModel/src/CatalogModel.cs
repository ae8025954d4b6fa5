/*
 * Declares data records for ranked catalog candidates, the evidence grouping them with a margin,
 * and per-signal diagnostic contributions.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Brateria.Enterprise.SelectionListModel;

public sealed record CatalogCandidate(
    string Label,
    int Rank,
    double Raw,
    int Positive,
    int Unique,
    int Content,
    bool Required);

public sealed record CatalogEvidence(
    CatalogCandidate[] Candidates,
    double Margin)
{
    /// <summary>
    /// Optional, and set only through an initializer.
    /// </summary>
    public AdditionalSignalEvidence? AdditionalSignals { get; init; }
}

public sealed record CatalogSignalDiagnostic(
    string SignalRef,
    string Channel,
    bool Negative,
    double Contribution);
