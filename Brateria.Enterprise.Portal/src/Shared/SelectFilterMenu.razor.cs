using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace Brateria.Enterprise.Portal.Shared;

/// <summary>
/// Filter menu of a grid column that offers a fixed list of values instead of free text (written from its caller, the
/// overview's status column, as TextFilterMenu beside it): the chosen value becomes one IsEqualTo condition.
/// </summary>
[Authorize]
public partial class SelectFilterMenu : ComponentBase
{
    [Parameter] public FilterMenuTemplateContext FilterContext { get; set; } = null!;

    [Parameter] public List<SelectFilterOption> Options { get; set; } = new();

    /// <summary>
    /// Reading this adds the descriptor to the grid's filter when there is none yet.
    /// </summary>
    private FilterDescriptor Descriptor
    {
        get
        {
            var descriptors = FilterContext.FilterDescriptor.FilterDescriptors;
            if (descriptors.Count == 0)
            {
                descriptors.Add(new FilterDescriptor { MemberType = typeof(string), Operator = FilterOperator.IsEqualTo });
            }
            var descriptor = (FilterDescriptor)descriptors[0];
            descriptor.MemberType = typeof(string);
            descriptor.Operator = FilterOperator.IsEqualTo;
            return descriptor;
        }
    }

    /// <summary>
    /// A blank choice stores null, which clears the condition.
    /// </summary>
    private string? Value
    {
        get => Descriptor.Value as string;
        set => Descriptor.Value = string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
