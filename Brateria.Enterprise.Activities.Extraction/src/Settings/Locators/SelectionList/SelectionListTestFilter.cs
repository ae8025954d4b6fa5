using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>
/// The test documents a golden-set type filter keeps: with a regular expression, only the
/// documents whose golden row has an expected process key that matches it (ignoring case);
/// without one, all documents.
/// </summary>
public sealed class SelectionListTestFilter
{
    private readonly SelectionListGoldenSet? _golden;
    private readonly Regex? _typeFilter;

    public SelectionListTestFilter(SelectionListGoldenSet? golden, string? typeFilterRegex)
    {
        _golden = golden;
        _typeFilter = string.IsNullOrWhiteSpace(typeFilterRegex) ? null : new Regex(typeFilterRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public bool IsEnabled => _typeFilter is not null;

    public bool Includes(string fileName, string? relativePath)
    {
        if (_typeFilter is null) return true;
        var row = _golden?.Find(fileName, relativePath);
        return row?.ExpectedProcessKey is not null && _typeFilter.IsMatch(row.ExpectedProcessKey);
    }
}
