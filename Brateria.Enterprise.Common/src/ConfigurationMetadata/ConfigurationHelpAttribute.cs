namespace Brateria.Enterprise.Common.ConfigurationMetadata;

/// <summary>
/// Help text of a configuration property, read by ConfigurationPropertyMetadataResolver. The
/// description is the constructor argument; the other values are optional named arguments.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class ConfigurationHelpAttribute : Attribute
{
    public ConfigurationHelpAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }

    public string? DisplayName { get; set; }

    public string? Example { get; set; }

    public string? Unit { get; set; }

    public string? DependsOn { get; set; }

    public string? RequiredWhen { get; set; }

    public string? ValidationHint { get; set; }

    public bool Sensitive { get; set; }
}
