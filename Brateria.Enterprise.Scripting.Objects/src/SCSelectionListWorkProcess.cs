namespace Brateria.Enterprise.Scripting.Objects;
/// <summary>
/// Represents a selection list work process, such as county, municipality, district, etc
/// </summary>
public sealed record SCSelectionListWorkProcess(string Key, string? SourceRecordId, string? Name, string? MainProcessKey);
