/*
 * Sets whether reranking covers only the top N candidates or the whole catalog.
 */
namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.ContentMatch;

public enum RerankScope
{
    TopN,
    FullCatalog
}
