namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A result of a language-analysis (NLP) locator, as the designer's result tree holds it.
/// </summary>
public interface INlpLocatorResult
{
}
