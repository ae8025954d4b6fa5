namespace Brateria.Enterprise.Common.ConfigurationMetadata;

/// <summary>
/// One validation constraint of a property, taken from its DataAnnotations attribute.
/// </summary>
public sealed record ConfigurationValidationRule(string Kind, object? Minimum, object? Maximum, string? Pattern, string? Message);
