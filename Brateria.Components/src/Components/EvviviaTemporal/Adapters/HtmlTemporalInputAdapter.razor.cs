/*
 * Renders a single native input whose type, value, limits and ARIA state are all read from
 * `Model`, so `Model` must be set before the first render. The browser's `change` event, raised
 * when the user commits a value, is passed to `Model.ValueChanged` as a string.
 */
using Microsoft.AspNetCore.Components;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaTemporal.Adapters;

/// <summary>
/// Relay of a native date, time or datetime input met visuele styling.
/// </summary>
public class HtmlTemporalInputAdapter : ComponentBase, IEvviviaAdapter<EvviviaTemporalInputModel>
{
    [Parameter] public EvviviaTemporalInputModel Model { get; set; } = default!;

    /// <summary>
    /// Any width other than the literal "auto" becomes an inline style, so "12rem" gives "width:
    /// 12rem;". A value of "auto" gives null, and the `style` attribute is left out.
    /// </summary>
    private string? Style => Model.Width != "auto" ? $"width: {Model.Width};" : null;

    /// <summary>
    /// A null value is reported as an empty string, so listeners never receive null.
    /// </summary>
    private Task HandleChange(ChangeEventArgs args)
        => Model.ValueChanged.InvokeAsync(args.Value?.ToString() ?? string.Empty);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "input");
        // The extra attributes are added first, so the explicit attributes after them win whenever
        // a name repeats.
        __builder.AddMultipleAttributes(1, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object?>>?>((System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, object?>>?)Model.AdditionalAttributes));
        __builder.AddAttribute(2, "type", (object?)Model.Type);
        __builder.AddAttribute(3, "id", (object?)Model.InputId);
        __builder.AddAttribute(4, "class", "evvivia-input evvivia-datepicker");
        __builder.AddAttribute(5, "style", (object?)Style);
        __builder.AddAttribute(6, "value", (object?)Model.Value);
        __builder.AddAttribute(7, "min", (object?)Model.Min);
        __builder.AddAttribute(8, "max", (object?)Model.Max);
        __builder.AddAttribute(9, "step", (object?)Model.Step);
        // Boolean false leaves `disabled` and `required` out of the markup.
        __builder.AddAttribute(10, "disabled", (object?)Model.Disabled);
        __builder.AddAttribute(11, "required", (object?)Model.Required);
        __builder.AddAttribute(12, "aria-describedby", (object?)Model.DescribedBy);
        // Both ARIA flags are left out when false rather than written as "false".
        __builder.AddAttribute(13, "aria-invalid", Model.IsInvalid ? "true" : null);
        __builder.AddAttribute(14, "aria-busy", Model.Busy ? "true" : null);
        __builder.AddAttribute(15, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, HandleChange));
        __builder.CloseElement();
    }
}
