/*
 * Contract for a disposable embedding source that reports availability and embeds single texts or
 * batches, with query inputs flagged.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public interface IEmbeddingProvider : IDisposable
{
    string Name { get; }

    bool IsAvailable();

    float[] Embed(string text, bool isQuery);

    IReadOnlyList<float[]> EmbedBatch(IReadOnlyList<string> texts, bool isQuery);
}
