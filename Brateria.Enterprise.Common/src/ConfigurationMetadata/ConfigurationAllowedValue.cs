namespace Brateria.Enterprise.Common.ConfigurationMetadata;

/// <summary>
/// One choice of an enum property: member name, numeric value and description.
/// </summary>
public sealed record ConfigurationAllowedValue(string Name, object Value, string? Description);
