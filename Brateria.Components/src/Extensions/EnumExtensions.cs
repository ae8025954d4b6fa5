/*
 * Reads the string carried by a ValueAttribute or HexValueAttribute on an enum member, which is
 * found by reflection on the field named by the value's ToString.
 */
using System.Reflection;
using Brateria.Components.Attributes;

namespace Brateria.Components.Extensions;

public static class EnumExtensions
{
    public static string GetValue(this Enum enumValue)
    {
        // A value with no single named member, such as an undefined cast integer or a flags
        // combination, has no matching field and throws.
        var memInfo = enumValue.GetType().GetField(enumValue.ToString())
                      ?? throw new ArgumentException("Item not found.", nameof(enumValue));
        var valueAttribute = Attribute.GetCustomAttribute(memInfo, typeof(ValueAttribute)) as ValueAttribute;
        // A member without the attribute yields "Default".
        return valueAttribute?.Value ?? "Default";
    }

    public static string GetHexValue(this Enum enumValue)
    {
        var memInfo = enumValue.GetType().GetField(enumValue.ToString())
                      ?? throw new ArgumentException("Item not found.", nameof(enumValue));
        var valueAttribute = Attribute.GetCustomAttribute(memInfo, typeof(HexValueAttribute)) as HexValueAttribute;
        return valueAttribute?.HexValue ?? "Default";
    }
}
