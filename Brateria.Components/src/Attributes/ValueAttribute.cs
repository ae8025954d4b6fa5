namespace Brateria.Components.Attributes;

/// <summary>
/// The token an enum member stands for in markup (a CSS modifier, an HTML attribute value), read by
/// <c>EnumExtensions.GetValue</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class ValueAttribute : Attribute
{
    public ValueAttribute(string value)
    {
        Value = value;
    }

    public string Value { get; }
}
