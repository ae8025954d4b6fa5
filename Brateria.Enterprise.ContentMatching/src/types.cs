/*
 * Records carry catalog entries and ranked output. LexicalPrediction reads its headline label and
 * score from the first ranking entry.
 */
namespace Brateria.Enterprise.ContentMatching;

public sealed record CatalogDefinition(string Id, string Text, IReadOnlyList<string> Triggers);

public sealed record RankedLabel(string Label, double Score, int Rank);

public sealed record LexicalPrediction(IReadOnlyList<RankedLabel> Ranking)
{
    /// <summary>
    /// An empty ranking gives an empty label and zero confidence instead of throwing.
    /// </summary>
    public string PredictedLabel => Ranking.Count > 0 ? Ranking[0].Label : string.Empty;
    public double Confidence => Ranking.Count > 0 ? Ranking[0].Score : 0.0;
}
