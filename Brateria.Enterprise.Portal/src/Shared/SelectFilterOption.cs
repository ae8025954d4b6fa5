namespace Brateria.Enterprise.Portal.Shared;

/// <summary>
/// A choice of a select filter menu: the text shown and the value filtered on.
/// </summary>
public sealed record SelectFilterOption(string Text, string Value);
