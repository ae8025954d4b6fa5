/*
 * A filter menu for text columns that offers two string conditions joined by And or Or, editing
 * the composite filter descriptor passed in through FilterContext. Each operator and value
 * property reads and writes through GetDescriptor. GetDescriptor pads the child list to the
 * requested position and forces that child to a string member with one of three operators. Option
 * lists are rebuilt with localized labels on every read.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Pages;
using Index = Brateria.Enterprise.Portal.Pages.Index;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace Brateria.Enterprise.Portal.Shared;

[Authorize]
public partial class TextFilterMenu : ComponentBase
{
    private record OperatorOption(FilterOperator Value, string Text);
    private record LogicOption(FilterCompositionLogicalOperator Value, string Text);

    [Parameter] public FilterMenuTemplateContext FilterContext { get; set; } = null!;

    [Inject] private IStringLocalizer<Index> L { get; set; } = null!;

    private List<OperatorOption> OperatorOptions => new()
    {
        new OperatorOption(FilterOperator.Contains, L["Filter_Contains"]),
        new OperatorOption(FilterOperator.StartsWith, L["Filter_StartsWith"]),
        new OperatorOption(FilterOperator.EndsWith, L["Filter_EndsWith"])
    };

    private List<LogicOption> LogicOptions => new()
    {
        new LogicOption(FilterCompositionLogicalOperator.And, L["Filter_And"]),
        new LogicOption(FilterCompositionLogicalOperator.Or, L["Filter_Or"])
    };

    private FilterDescriptor First => GetDescriptor(0);
    private FilterDescriptor Second => GetDescriptor(1);

    private FilterOperator Operator1
    {
        get => First.Operator;
        set => First.Operator = value;
    }

    private FilterOperator Operator2
    {
        get => Second.Operator;
        set => Second.Operator = value;
    }

    private string? Value1
    {
        // A value that is not a string reads as null.
        get => First.Value as string;
        // Blank or whitespace input stores null; other text is trimmed, so "  abc " is stored as
        // "abc".
        set => First.Value =
            string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim();
    }

    private string? Value2
    {
        get => Second.Value as string;
        set => Second.Value =
            string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim();
    }

    private FilterCompositionLogicalOperator Logic
    {
        // The And/Or choice is stored on the composite descriptor, not on either child condition.
        get => FilterContext.FilterDescriptor.LogicalOperator;
        set => FilterContext.FilterDescriptor.LogicalOperator = value;
    }

    private FilterDescriptor GetDescriptor(int index)
    {
        var descriptors =
            FilterContext.FilterDescriptor.FilterDescriptors;

        // Adds children until the index exists. For example, with one child and index 1, a single
        // pass adds a second child that copies the first one's Member, so both conditions target
        // the same column.
        while (descriptors.Count <= index)
        {
            var template = descriptors
                .OfType<FilterDescriptor>()
                .FirstOrDefault();

            descriptors.Add(new FilterDescriptor
            {
                Member = template?.Member,
                MemberType = typeof(string),
                Operator = FilterOperator.Contains
            });
        }

        // Expects a FilterDescriptor at this index; a composite descriptor there would make the
        // cast throw.
        var descriptor = (FilterDescriptor)descriptors[index];
        descriptor.MemberType = typeof(string);

        // Any operator other than the three in OperatorOptions is reset to Contains, so the
        // dropdown shows a listed choice.
        if (descriptor.Operator is not (
            FilterOperator.Contains or
            FilterOperator.StartsWith or
            FilterOperator.EndsWith))
        {
            descriptor.Operator = FilterOperator.Contains;
        }

        return descriptor;
    }
}
