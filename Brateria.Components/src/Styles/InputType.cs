using Brateria.Components.Attributes;

namespace Brateria.Components.Styles;

/// <summary>
/// The native <c>type</c> of a text input; <c>GetValue()</c> gives the attribute value.
/// </summary>
public enum InputType
{
    [Value("text")] Text,
    [Value("password")] Password,
    [Value("search")] Search
}
