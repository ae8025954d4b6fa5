namespace Brateria.Enterprise.Scripting.Objects;
/// <summary>
/// Represents a selection list main process, such as municipality, municipality type, etc
/// </summary>
public sealed record SCSelectionListMainProcess(string Key, string? Code, string? Name, string? SelectionList);
