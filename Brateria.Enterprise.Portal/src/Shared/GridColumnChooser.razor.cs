/*
 * Offers a button that opens a panel for choosing and ordering grid columns, with a checkbox and
 * up and down buttons per column. Opening the panel builds a private working list, Items, from
 * SelectedColumns in their order followed by the unselected AvailableColumns, and every edit
 * changes only that list. Apply sends the checked ids, in panel order, to OnApply and closes;
 * Reset closes and hands the decision to the parent through OnReset. Closing with the toggle
 * button discards edits, because the list is rebuilt on the next open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaIconButton;
using Brateria.Components.Components.Icons;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Pages;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Shared;

[Authorize]
public class GridColumnChooser : ComponentBase
{
    [Parameter]
    public List<GridColumnOption> AvailableColumns { get; set; } = new();

    /// <summary>
    /// Column ids in display order; read only when the panel opens, not kept in sync while it stays
    /// open.
    /// </summary>
    [Parameter]
    public List<int> SelectedColumns { get; set; } = new();

    /// <summary>
    /// Goes into every checkbox id, so two choosers on one page need different values to keep their
    /// ids distinct.
    /// </summary>
    [Parameter]
    public string GridId { get; set; } = "grid";

    [Parameter]
    public EventCallback<List<int>> OnApply { get; set; }

    [Parameter]
    public EventCallback OnReset { get; set; }

    [Inject]
    private IStringLocalizer<Pages.Index> L { get; set; } = null!;

    private bool IsOpen { get; set; }

    private List<ChooserItem> Items { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "column-chooser-wrapper");

        builder.OpenComponent<EvviviaButton>(2);
        builder.AddComponentParameter(3, "ButtonText", L["Columns_Title"].Value);
        builder.AddComponentParameter(4, "Variant", IsOpen ? EvviviaVariant.Primary : EvviviaVariant.Secondary);
        builder.AddComponentParameter(5, "OnButtonClick", EventCallback.Factory.Create(this, Toggle));
        builder.CloseComponent();

        if (IsOpen)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "column-chooser-panel");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "column-chooser-items");
            builder.AddAttribute(10, "role", "group");
            builder.AddAttribute(11, "aria-label", L["Columns_Title"].Value);
            builder.AddAttribute(12, "tabindex", "0");

            for (var index = 0; index < Items.Count; index++)
            {
                var position = index;
                // The item is a per-iteration local, so the handlers created below act on this
                // row's entry.
                var item = Items[position];
                // The label below points at this id through its for attribute, so clicking the
                // title toggles the checkbox.
                var checkboxId = $"colchk_{GridId}_{item.Id}";

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "column-chooser-row");
                // Keys each row by column id so that, after a swap, each row's checkbox and
                // buttons stay with their column instead of being reused for another.
                builder.SetKey(item.Id);

                builder.OpenComponent<EvviviaCheckbox>(15);
                builder.AddComponentParameter(16, "Id", checkboxId);
                builder.AddComponentParameter(17, "Value", item.Selected);
                // Changes the working item only; the parent learns of it on Apply.
                builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { item.Selected = value; }));
                builder.CloseComponent();

                builder.OpenElement(20, "label");
                builder.AddAttribute(21, "for", checkboxId);
                builder.AddContent(22, item.Title);
                builder.CloseElement();

                builder.OpenElement(24, "span");
                builder.AddAttribute(25, "class", "column-chooser-move");

                builder.OpenComponent<EvviviaIconButton>(26);
                builder.AddComponentParameter(27, "Icon", EvviviaIcons.ChevronUp);
                builder.AddComponentParameter(28, "Label", item.Title + " omhoog");
                // Moves by column id, which is resolved to a position when the button is clicked.
                builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create(this, () => Move(item.Id, -1)));
                builder.AddComponentParameter(30, "Size", Size.Small);
                // The first row cannot move up and the last cannot move down; a single row has
                // both buttons disabled.
                builder.AddComponentParameter(31, "Disabled", position == 0);
                builder.CloseComponent();

                builder.OpenComponent<EvviviaIconButton>(33);
                builder.AddComponentParameter(34, "Icon", EvviviaIcons.ChevronDown);
                builder.AddComponentParameter(35, "Label", item.Title + " omlaag");
                builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create(this, () => Move(item.Id, 1)));
                builder.AddComponentParameter(37, "Size", Size.Small);
                builder.AddComponentParameter(38, "Disabled", position == Items.Count - 1);
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "column-chooser-buttons");

            builder.OpenComponent<EvviviaButton>(42);
            builder.AddComponentParameter(43, "ButtonText", L["Button_Apply"].Value);
            builder.AddComponentParameter(44, "OnButtonClick", EventCallback.Factory.Create(this, ApplyAsync));
            builder.AddComponentParameter(45, "Variant", EvviviaVariant.Primary);
            builder.CloseComponent();

            builder.OpenComponent<EvviviaButton>(47);
            builder.AddComponentParameter(48, "ButtonText", L["Button_Reset"].Value);
            builder.AddComponentParameter(49, "OnButtonClick", EventCallback.Factory.Create(this, ResetAsync));
            builder.AddComponentParameter(50, "Variant", EvviviaVariant.Secondary);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Closing returns at once and leaves Items as it is; opening discards it and rebuilds from the
    /// current parameters.
    /// </summary>
    private void Toggle()
    {
        IsOpen = !IsOpen;
        if (!IsOpen)
        {
            return;
        }

        // For example, with available columns 1, 2, 3 and selected [3, 1], the list becomes 3
        // (checked), 1 (checked), 2 (unchecked); selected ids with no matching available column
        // are dropped.
        Items = SelectedColumns
            .Select(id => AvailableColumns.FirstOrDefault(c => c.Id == id))
            .Where(c => c != null)
            .Select(c => new ChooserItem { Id = c!.Id, Title = c.Title, Selected = true })
            .ToList();
        Items.AddRange(AvailableColumns
            .Where(c => !SelectedColumns.Contains(c.Id))
            .Select(c => new ChooserItem { Id = c.Id, Title = c.Title, Selected = false }));
    }

    /// <summary>
    /// Swaps the item with its neighbour in the given direction. With three items, moving the last
    /// one by +1 gives target 3, which is out of range, so nothing changes; an unknown id also does
    /// nothing.
    /// </summary>
    private void Move(int id, int delta)
    {
        var current = Items.FindIndex(item => item.Id == id);
        var target = current + delta;
        if (current < 0 || target < 0 || target >= Items.Count)
        {
            return;
        }

        (Items[current], Items[target]) = (Items[target], Items[current]);
    }

    private async Task ApplyAsync()
    {
        var selected = Items.Where(p => p.Selected).Select(p => p.Id).ToList();
        // With nothing checked the panel stays open and OnApply is not called, so the parent never
        // receives an empty column list.
        if (selected.Count == 0)
        {
            return;
        }

        IsOpen = false;
        await OnApply.InvokeAsync(selected);
    }

    private async Task ResetAsync()
    {
        // Items is not reset here; the next open rebuilds it from whatever SelectedColumns the
        // parent then supplies.
        IsOpen = false;
        await OnReset.InvokeAsync();
    }

    /// <summary>
    /// Mutable row of the working list; Selected holds the checkbox state until Apply.
    /// </summary>
    private class ChooserItem
    {
        public int Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public bool Selected { get; set; }
    }
}
