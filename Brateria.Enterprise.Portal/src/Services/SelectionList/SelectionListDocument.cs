/*
 * Carries everything needed to work on one selection-list document: claim, snapshot, validation
 * profile, catalog, form, candidates and page count, plus file metadata and the pages allowed.
 */
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Repository.Entities;

using System.Collections.Generic;

using System.Linq;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed record SelectionListDocument(
    SelectionListClaim Claim,
    SelectionListConfigurationSnapshot Snapshot,
    SelectionListValidationSettings Profile,
    SelectionListCatalog Catalog,
    SelectionListForm Form,
    IReadOnlyList<SelectionListValidationCandidate> Candidates,
    int PageCount)
{
    /// <summary>
    /// Default is an empty placeholder with blank strings, zero size and no timestamps, so callers
    /// without real metadata get a non-null value.
    /// </summary>
    public SelectionListDocumentMetadata Metadata { get; init; }
        = new(string.Empty,
              string.Empty,
              string.Empty,
              string.Empty,
              0,
              null,
              null);

    /// <summary>
    /// Defaults to every page from 1 through PageCount; a PageCount of 0 gives an empty list, and a
    /// negative one makes Enumerable.Range throw.
    /// </summary>
    public IReadOnlyList<int> AvailablePages { get; init; }
        = Enumerable.Range(1, PageCount).ToArray();

    /// <summary>
    /// Compares only counts: PageCount 5 with AvailablePages [1, 3] gives true, but any five pages
    /// give false.
    /// </summary>
    public bool HasLimitedPages => AvailablePages.Count != PageCount;
}
