/*
 * Selects which embedding backend is used, including none or automatic choice.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public enum EmbeddingBackendMode
{
    None,
    Auto,
    Ollama,
    Onnx
}
