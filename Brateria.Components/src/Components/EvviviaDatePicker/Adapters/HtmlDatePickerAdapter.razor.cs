/*
 * Renders the date picker model as a native date input. The current date and both bounds are
 * written in invariant yyyy-MM-dd form, and caller attributes are spread first so the adapter's
 * own attributes come after them. A change event is parsed back into a date and raised through the
 * model's DateChanged callback.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Components.UiProviders;

namespace Brateria.Components.Components.EvviviaDatePicker.Adapters;

public class HtmlDatePickerAdapter : ComponentBase, IEvviviaAdapter<EvviviaDatePickerModel>
{
    [Parameter] public EvviviaDatePickerModel Model { get; set; } = null!;

    /// <summary>
    /// FromDateTime keeps only the calendar day, so a Min of 2020-03-05 18:30 becomes
    /// min="2020-03-05".
    /// </summary>
    private DateOnly Min => DateOnly.FromDateTime(Model.Min);
    private DateOnly Max => DateOnly.FromDateTime(Model.Max);

    /// <summary>
    /// "auto" writes no style attribute; "200px" becomes "width: 200px;".
    /// </summary>
    private string? Style => Model.Width == "auto" ? null : $"width: {Model.Width};";

    /// <summary>
    /// A null date yields null, which leaves the attribute off.
    /// </summary>
    private static string? ToWire(DateOnly? date) =>
        date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private Task HandleChange(ChangeEventArgs args)
    {
        // `input type="date"` already hands back ISO; anything else (an unfilled field,
        // a value the browser sanitises down to nothing) is simply no date.
        DateOnly? parsed = DateOnly.TryParseExact(
            args.Value?.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date)
            ? date
            : null;

        // Empty or unparseable input is raised as null; the shown value changes only when the
        // parent re-renders with a new Date.
        return Model.DateChanged.InvokeAsync(parsed);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddMultipleAttributes(1, Model.AdditionalAttributes);
        builder.AddAttribute(2, "type", "date");
        builder.AddAttribute(3, "id", Model.InputId);
        builder.AddAttribute(4, "class", "evvivia-input evvivia-datepicker");
        builder.AddAttribute(5, "style", Style);
        builder.AddAttribute(6, "value", ToWire(Model.Date));
        builder.AddAttribute(7, "min", ToWire(Min));
        builder.AddAttribute(8, "max", ToWire(Max));
        builder.AddAttribute(9, "disabled", Model.Disabled);
        builder.AddAttribute(10, "required", Model.Required);
        builder.AddAttribute(11, "aria-describedby", Model.DescribedBy);
        // A valid field gets null rather than "false", so the attribute is left off.
        builder.AddAttribute(12, "aria-invalid", Model.IsInvalid ? "true" : null);
        builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleChange));
        builder.CloseElement();
    }
}
