/*
 * Holds the help, validation, default-value and persistence facts resolved for one configuration
 * property. It also builds a multi-line tooltip from whichever help fields are filled in.
 */
namespace Brateria.Enterprise.Common.ConfigurationMetadata;

/// <summary>
/// What ConfigurationPropertyMetadataResolver.Resolve found for one property.
/// </summary>
public sealed record ConfigurationPropertyMetadata(
    string Key,
    string PropertyName,
    string DisplayName,
    string? Description,
    string? HelpSource,
    string? Example,
    string? Unit,
    string? DependsOn,
    string? RequiredWhen,
    string? ValidationHint,
    bool Sensitive,
    bool HasDefaultValue,
    object? DefaultValue,
    IReadOnlyList<ConfigurationValidationRule> Constraints,
    IReadOnlyList<ConfigurationAllowedValue> AllowedValues,
    ConfigurationPersistence Persistence,
    bool Editable,
    bool Identity,
    string? ReferenceKind)
{
    /// <summary>
    /// The description followed by the unit, example, dependency, requirement and validation hint
    /// that are set, one per line.
    /// </summary>
    public string? TooltipText
    {
        get
        {
            // Unset parts become null entries; Unit, Example, DependsOn and RequiredWhen get a
            // label prefix, while the hint goes in as written.
            string?[] lines =
            [
                Description,
                string.IsNullOrWhiteSpace(Unit) ? null : "Unit: " + Unit,
                string.IsNullOrWhiteSpace(Example) ? null : "Example: " + Example,
                string.IsNullOrWhiteSpace(DependsOn) ? null : "Depends on: " + DependsOn,
                string.IsNullOrWhiteSpace(RequiredWhen) ? null : "Required when: " + RequiredWhen,
                string.IsNullOrWhiteSpace(ValidationHint) ? null : ValidationHint
            ];
            // The filter also drops a blank Description, so no description with Unit "ms" yields
            // just "Unit: ms".
            string text = string.Join(Environment.NewLine, lines.Where(line => !string.IsNullOrWhiteSpace(line)));
            // The result is null rather than an empty string when no field is set.
            return text.Length == 0 ? null : text;
        }
    }
}
