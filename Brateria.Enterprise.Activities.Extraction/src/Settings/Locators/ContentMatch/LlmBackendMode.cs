/*
 * Selects which language-model backend is used, or none.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public enum LlmBackendMode
{
    None,
    Ollama,
    OpenAiCompatible
}
