/*
 * Supplies the filter menu for a date column as two date inputs, a lower bound and an upper bound,
 * that edit the grid's filter in place. Value1 and Value2 read and write the Value of the first
 * and second descriptor in the context's composite filter, so this component holds no date of its
 * own. Each access goes through GetDescriptor, which creates any missing descriptor and reasserts
 * the date type and operator, so the composite is reshaped the first time the menu renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Brateria.Components.Components.EvviviaField;
using Brateria.Enterprise.Portal.Pages;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Shared;

[Authorize]
public class DateFilterMenu : ComponentBase
{
    [Parameter]
    public FilterMenuTemplateContext FilterContext { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Pages.Index> L { get; set; } = null!;

    /// <summary>
    /// A computed property, so every read, even one made only to display the value, can add
    /// descriptors to the composite.
    /// </summary>
    private FilterDescriptor First => GetDescriptor(0, FilterOperator.IsGreaterThanOrEqualTo);

    private FilterDescriptor Second => GetDescriptor(1, FilterOperator.IsLessThanOrEqualTo);

    private DateTime? Value1
    {
        // Returns null when the stored value is unset or is not a DateTime.
        get => First.Value as DateTime?;
        set => First.Value = value;
    }

    private DateTime? Value2
    {
        get => Second.Value as DateTime?;
        set => Second.Value = value;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "evvivia-filter-menu");

        builder.OpenComponent<EvviviaField>(2);
        builder.AddComponentParameter(3, "Label", L["Filter_From"].Value);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<PortalDateInput>(5);
            content.AddComponentParameter(6, "Width", "100%");
            content.AddComponentParameter(7, "Format", "dd/MM/yyyy");
            content.AddComponentParameter(8, "Value", Value1);
            // Writes straight into the descriptor; clearing the input stores null there.
            content.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => { Value1 = value; }));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<EvviviaField>(11);
        builder.AddComponentParameter(12, "Label", L["Filter_Until"].Value);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<PortalDateInput>(14);
            content.AddComponentParameter(15, "Width", "100%");
            content.AddComponentParameter(16, "Format", "dd/MM/yyyy");
            content.AddComponentParameter(17, "Value", Value2);
            content.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => { Value2 = value; }));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private FilterDescriptor GetDescriptor(int index, FilterOperator filterOperator)
    {
        var composite = FilterContext.FilterDescriptor;
        // Both bounds must hold; any other logical operator already set on the composite is
        // overwritten.
        composite.LogicalOperator = FilterCompositionLogicalOperator.And;

        var descriptors = composite.FilterDescriptors;
        // Pads the list up to the requested index. For example, with an empty list and index 1,
        // two descriptors are added, both with Member null and the less-or-equal operator; the
        // first one is switched to greater-or-equal when First is next read.
        while (descriptors.Count <= index)
        {
            var template = descriptors.OfType<FilterDescriptor>().FirstOrDefault();
            descriptors.Add(new FilterDescriptor
            {
                Member = template?.Member,
                MemberType = typeof(DateTime),
                Operator = filterOperator,
            });
        }

        // Throws if the entry at this index is a composite rather than a plain FilterDescriptor.
        var d = (FilterDescriptor)descriptors[index];
        d.MemberType = typeof(DateTime);
        d.Operator = filterOperator;
        return d;
    }
}
