/*
 * Plain immutable records for dynamic reports: a list entry naming a report and its file, a
 * definition pairing that entry with its parameter descriptions, and a name/value pair for one
 * supplied parameter.
 */
namespace Brateria.Enterprise.Portal.Data.Reporting;

public sealed record DynamicReportListItem
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required string FileName { get; init; }
}

public sealed record DynamicReportDefinition
{
    public required DynamicReportListItem Report { get; init; }

    public required IReadOnlyList<DynamicReportParameterDefinition> Parameters { get; init; }
}

public sealed record DynamicReportParameterDefinition
{
    public required string Name { get; init; }

    public required string Label { get; init; }

    public DynamicReportParameterType Type { get; init; }

    /// <summary>
    /// Parameters start visible and accept blank input unless a definition sets these to false;
    /// every other flag starts false.
    /// </summary>
    public bool Visible { get; init; } = true;

    public bool Required { get; init; }

    public bool AllowNull { get; init; }

    public bool AllowBlank { get; init; } = true;

    public bool MultiValue { get; init; }

    public object? DefaultValue { get; init; }
}

public sealed record DynamicReportParameterValue(string Name, object? Value);
