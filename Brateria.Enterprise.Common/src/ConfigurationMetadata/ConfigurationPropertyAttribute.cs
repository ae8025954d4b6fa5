namespace Brateria.Enterprise.Common.ConfigurationMetadata;

/// <summary>
/// How generic config tooling treats a property: whether it is stored, whether it identifies the
/// object, whether it may be edited, and what kind of object a reference property points to.
/// </summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true)]
public sealed class ConfigurationPropertyAttribute : Attribute
{
    public ConfigurationPersistence Persistence { get; set; }

    public bool Identity { get; set; }

    public bool Editable { get; set; } = true;

    public string? ReferenceKind { get; set; }
}
