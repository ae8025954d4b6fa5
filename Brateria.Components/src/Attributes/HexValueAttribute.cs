namespace Brateria.Components.Attributes;

/// <summary>
/// The hex colour an enum member stands for, read by <c>EnumExtensions.GetHexValue</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class HexValueAttribute : Attribute
{
    public HexValueAttribute(string hexValue)
    {
        HexValue = hexValue;
    }

    public string HexValue { get; }
}
