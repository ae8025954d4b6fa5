using System.Diagnostics;
using Brateria.Enterprise.SelectionListModel.CatalogMatching;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>
/// A test run of a selection-list locator (SelectionListLocator.BeginDiagnosticRun): the results
/// of every document the locator classifies until the run is disposed. Complete writes them with
/// their evaluation against the golden set when the locator's DiagnosticOutputMode asks for it.
/// </summary>
public sealed class SelectionListDiagnosticRun : IDisposable
{
    private readonly SelectionListLocator _locator;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly List<SelectionListLocatorResult> _results = new();
    private SelectionListCatalogSnapshot? _catalog;

    internal SelectionListDiagnosticRun(SelectionListLocator locator) => _locator = locator;

    internal void Add(SelectionListLocatorResult result, SelectionListCatalogSnapshot catalog)
    {
        _results.Add(result);
        _catalog = catalog;
    }

    /// <summary>
    /// Writes the run (nothing when the output is disabled); the error text when that fails, else
    /// null.
    /// </summary>
    public string? Complete(SelectionListGoldenSet? golden, int selectedCount, int filteredOutCount, string? typeFilterRegex, string? goldenSetSha256)
    {
        if (_locator.DiagnosticOutputMode == SelectionListDiagnosticOutputMode.Disabled) return null;
        try
        {
            var catalog = _catalog ?? SelectionListCatalogLoader.Load(_locator.ResolveProjectPath(_locator.CatalogPath));
            SelectionListDiagnostics.WriteTestRun(_locator.ResolveProjectPath(_locator.DiagnosticOutputDirectory), _locator.DiagnosticOutputMode, _locator.Id,
                catalog, _results, golden!, selectedCount, filteredOutCount, typeFilterRegex, goldenSetSha256!, _stopwatch.Elapsed.TotalMilliseconds);
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    public void Dispose()
    {
        if (_locator._diagnosticRun == this) _locator._diagnosticRun = null;
    }
}
