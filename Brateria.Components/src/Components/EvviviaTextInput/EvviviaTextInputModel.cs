/*
 * Holds the settings a text input renderer reads, all as init-only properties set in one object
 * initializer. These cover the value with its change callback, identity and ARIA links, validation
 * and clear options, icon placement, key-down handling and extra attributes. The class has no
 * logic of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.Icons;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaTextInput;

/// <summary>
/// The renderer-neutral description of a text input: values and callbacks
/// only.
/// </summary>
public sealed class EvviviaTextInputModel
{
    public string InputId { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public EventCallback<string> ValueChanged { get; init; }
    public string? AriaLabel { get; init; }
    public string Placeholder { get; init; } = string.Empty;
    public bool Disabled { get; init; }
    public InputType Type { get; init; }

    /// <summary>Multi-line text rather than a single-line box.</summary>
    public bool Multiline { get; init; }

    /// <summary>
    /// Defaults to 4 when not set, and the model keeps it whether or not Multiline is true.
    /// </summary>
    public int Rows { get; init; } = 4;

    /// <summary>Optional icon; pair an icon-only field with AriaLabel.</summary>
    public EvviviaIcon? Icon { get; init; }

    public IconPlace IconPlace { get; init; }
    public bool Light { get; init; }
    public bool Clearable { get; init; }
    public string ClearLabel { get; init; } = "Invoer wissen";
    public bool Required { get; init; }
    public bool ReadOnly { get; init; }
    /// <summary>
    /// Null leaves the length unset on the model.
    /// </summary>
    public int? MaxLength { get; init; }
    public bool IsInvalid { get; init; }
    public string? DescribedBy { get; init; }
    public EventCallback<KeyboardEventArgs> OnKeyDown { get; init; }
    public EvviviaUpdateOn UpdateOn { get; init; }
    public IReadOnlyDictionary<string, object?>? AdditionalAttributes { get; init; }
}
