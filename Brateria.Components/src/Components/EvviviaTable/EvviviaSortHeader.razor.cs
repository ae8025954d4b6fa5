using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Brateria.Components.Components.Icons;
using Brateria.Components.Extensions;
using Brateria.Components.Styles;

namespace Brateria.Components.Components.EvviviaTable;

/// <summary>
/// A column header that cycles none → ascending → descending → none on click.
/// It only reports the new direction — applying it to an HTTP request or to an
/// in-memory list is the consumer's job.
/// </summary>
public partial class EvviviaSortHeader : ComponentBase
{
    [Parameter, EditorRequired]
    public string Label { get; set; } = string.Empty;

    [Parameter]
    public EvviviaSortDirection Direction { get; set; }

    [Parameter]
    public EventCallback<EvviviaSortDirection> DirectionChanged { get; set; }

    [Parameter]
    public EventCallback<EvviviaSortDirection> OnSort { get; set; }

    /// <summary>
    /// aria-sort is left off entirely when unsorted.
    /// </summary>
    private string? AriaSort => Direction == EvviviaSortDirection.None ? null : Direction.GetValue();

    private EvviviaIcon DirectionIcon => Direction switch
    {
        EvviviaSortDirection.Ascending => EvviviaIcons.ChevronUp,
        EvviviaSortDirection.Descending => EvviviaIcons.ChevronDown,
        _ => EvviviaIcons.Sort
    };

    private async Task CycleAsync()
    {
        // Any value other than None or Ascending cycles back to None.
        var next = Direction switch
        {
            EvviviaSortDirection.None => EvviviaSortDirection.Ascending,
            EvviviaSortDirection.Ascending => EvviviaSortDirection.Descending,
            _ => EvviviaSortDirection.None
        };

        // Set locally so the icon and aria-sort update even if Direction is unbound.
        Direction = next;

        // Both callbacks receive the same value, DirectionChanged first.
        await DirectionChanged.InvokeAsync(next);
        await OnSort.InvokeAsync(next);
    }
}
