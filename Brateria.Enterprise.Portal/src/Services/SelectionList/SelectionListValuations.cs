/*
 * Immutable record bundling valuation rules and conditions, with an optional Error string that
 * stays null unless supplied.
 */
using System.Collections.Generic;
using Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Portal.Services.SelectionList
{
    public sealed record SelectionListValuations(
        IReadOnlyList<SelectionListValuationRule> Rules,
        IReadOnlyList<SelectionListCondition> Conditions,
        string Error = null );
}
