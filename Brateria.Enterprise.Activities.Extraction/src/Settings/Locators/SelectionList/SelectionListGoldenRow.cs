using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Activities.Extraction.Settings.Locators.SelectionList;

/// <summary>
/// One labelled document of a selection-list golden set: which document (file name, optional relative
/// path, line in the set) and the process, work process, valuation rule and subprocesses expected
/// for it. An ignored row has no usable label.
/// </summary>
[Serializable]
public sealed class SelectionListGoldenRow
{
    public int LineNumber { get; init; }
    public string FileName { get; init; }
    public string? RelativePath { get; init; }
    public string? GroupId { get; init; }
    public bool Ignore { get; init; }
    public string? ExpectedProcessKey { get; init; }
    public string? ExpectedWorkProcessKey { get; init; }
    public string? ExpectedWorkProcess { get; init; }
    public string? ExpectedValuationRuleId { get; init; }
    public IReadOnlyList<string> ExpectedSubprocessKeys { get; init; } = Array.Empty<string>();
}
