/*
 * Chooses whether reranking is turned off or done over HTTP.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public enum RerankBackendMode
{
    None,
    Http
}
