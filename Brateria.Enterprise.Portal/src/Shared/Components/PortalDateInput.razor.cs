/*
 * Wraps EvviviaDatePicker so callers can bind a DateTime? while the picker works in DateOnly?. The
 * value is converted on the way in and on the way out, and the format, width and extra attributes
 * are passed through unchanged.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Components.EvviviaDatePicker;

namespace Brateria.Enterprise.Portal.Shared.Components;

[Authorize]
public class PortalDateInput : ComponentBase
{
    [Parameter]
    public DateTime? Value { get; set; }

    [Parameter]
    public EventCallback<DateTime?> ValueChanged { get; set; }

    [Parameter]
    public string Format { get; set; } = "dd-MM-yyyy";

    [Parameter]
    public string Width { get; set; } = "200px";

    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The time of day is dropped here. A value at 14:30 shows as its day only, and a date
        // picked in the picker comes back at 00:00 through the callback below.
        DateOnly? boundDate = Value.HasValue ? DateOnly.FromDateTime(Value.Value) : null;

        // Sequence numbers are fixed constants so the renderer can match this component across
        // renders.
        builder.OpenComponent<EvviviaDatePicker>(0);
        builder.AddComponentParameter(1, "BoundDate", boundDate);
        builder.AddComponentParameter(2, "BoundDateChanged",
            EventCallback.Factory.Create<DateOnly?>(this,
                value => ValueChanged.InvokeAsync(value?.ToDateTime(TimeOnly.MinValue))));
        builder.AddComponentParameter(3, "Format", Format);
        builder.AddComponentParameter(4, "Width", Width);
        builder.AddComponentParameter(5, "AdditionalAttributes", AdditionalAttributes);
        builder.CloseComponent();
    }
}
