/*
 * Contract for a disposable language-model source that picks a process from candidates and may
 * return null.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public interface ILlmProvider : IDisposable
{
    string Name { get; }

    bool IsAvailable();

    string? ChooseProcess(
        string documentText,
        IReadOnlyList<LlmCandidate> candidates);
}
