/*
 * Attribute for a property that gives a query parameter name, and Explode holds the isArray
 * argument.
 */
namespace Brateria.Zgw;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ZgwQueryAttribute(string name, bool isArray = false) : Attribute
{
    public string Name { get; } = name;
    public bool Explode { get; } = isArray;
}
