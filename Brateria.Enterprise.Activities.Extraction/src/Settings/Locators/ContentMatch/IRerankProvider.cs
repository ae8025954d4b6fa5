/*
 * Contract for a disposable reranker that reports availability and scores candidate strings
 * against a query.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public interface IRerankProvider : IDisposable
{
    string Name { get; }

    bool IsAvailable();

    IReadOnlyList<double> Rerank(
        string query,
        IReadOnlyList<string> candidates);
}
