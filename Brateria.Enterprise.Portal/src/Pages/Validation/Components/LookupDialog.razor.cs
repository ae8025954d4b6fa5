/*
 * Renders a sliding lookup panel: a style block, a spinner while a search is slow, and, when the
 * view model holds a lookup definition, a title bar with a close button above a single-selection
 * grid bound to Rows. Grid columns come from the visible column headers, and each filter cell
 * holds a text input that writes straight into its header's SearchValue. Pressing Enter in a
 * filter cell runs a search that clears Rows, awaits OnLookupSearchRecords and records a lookup
 * refresh for after rendering. LoadingSignVisible is used as three states: null while a search is
 * pending, true once the spinner is shown, and false when the search has ended. Clicking a row
 * passes it to ItemSelectedHandler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Validation;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;

namespace Brateria.Enterprise.Portal.Pages.Validation.Components;

/// <summary>
/// Represents the lookup dialog component
/// </summary>
[Authorize]
public class LookupDialog : LookupDialogModel
{
    /// <summary>
    /// Styles of the sliding lookup dialog
    /// </summary>
    private const string LookupDialogStyle =
        "<style>\r\n" +
        "    .lookupdialogwrapper {\r\n" +
        "        position: fixed;\r\n" +
        "        transition: all 0.5s;\r\n" +
        "        -webkit-transition: all 0.5s;\r\n" +
        "        height: 100px;\r\n" +
        "        flex-direction: column;\r\n" +
        "        z-index: 3;\r\n" +
        "        width: 100%\r\n" +
        "    }\r\n\r\n" +
        "    .animatelookupshow {\r\n" +
        "        animation-direction: alternate;\r\n" +
        "        -webkit-transition: all 0.5s;\r\n" +
        "        transform: translateY(-400px);\r\n" +
        "        transition: all 0.5s;\r\n" +
        "        height: 400px;\r\n" +
        "    }\r\n\r\n" +
        "</style>\r\n\r\n";

    /// <summary>
    /// Builds the markup of the lookup dialog
    /// </summary>
    /// <param name="builder">The render tree builder</param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The style block comes before the wrapper, so both of the wrapper's classes are defined
        // within the component's own markup.
        builder.AddMarkupContent(0, LookupDialogStyle);
        builder.OpenElement(1, "div");
        // Adding animatelookupshow moves the wrapper up by 400px and grows it to 400px high over
        // 0.5 s; removing it slides the wrapper back, which is how the panel hides.
        builder.AddAttribute(2, "class", "lookupdialogwrapper " + (ViewModel.IsLookupVisible ? "animatelookupshow" : ""));

        // GetValueOrDefault treats the pending null state as false, so the spinner only appears
        // after ShowSpinner has set the flag to true.
        if (LoadingSignVisible.GetValueOrDefault())
        {
            builder.AddMarkupContent(3, "<div class=\"spinner\" style=\"z-index: 4;\"></div>");
        }

        // Without a lookup definition, only the empty sliding wrapper and possibly the spinner are
        // rendered.
        if (ViewModel.LookupDialog != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "height: 32px; background: var(--ox-color-bg-muted); text-align: center; display: flex;");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "style", "margin-left:24px");
            builder.AddContent(8, ViewModel.LookupDialog.DialogTitle);
            builder.CloseElement();
            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", "iconbutton btnwindowclose");
            builder.AddAttribute(12, "style", "margin-left:auto;");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Closing only clears IsLookupVisible, which drops the animation class; the lookup
                // definition and Rows are left as they are.
                ViewModel.IsLookupVisible = false;
            }));
            builder.AddMarkupContent(14, "<svg class=\"icon\" style=\"width: 36px; height: 36px;\"><use xlink:href=\"#icon-windowclose\"></use></svg>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<TelerikGrid<LookupDialogModel.Row>>(15);
            builder.AddComponentParameter(16, "Data", Rows);
            builder.AddComponentParameter(17, "Height", "100%");
            builder.AddComponentParameter(18, "SelectionMode", GridSelectionMode.Single);
            builder.AddComponentParameter(19, "Pageable", false);
            builder.AddComponentParameter(20, "Sortable", false);
            builder.AddComponentParameter(21, "OnRowClick", EventCallback.Factory.Create<GridRowClickEventArgs>(this, args =>
            {
                // The item is cast with as, so an item that is not a Row reaches
                // ItemSelectedHandler as null.
                ItemSelectedHandler(args.Item as LookupDialogModel.Row);
            }));
            builder.AddComponentParameter(22, "FilterMode", GridFilterMode.FilterRow);
            builder.AddComponentParameter(23, "GridColumns", (RenderFragment)(columnsBuilder =>
            {
                for (var i = 0; i < ViewModel.LookupDialog.ColumnHeaders.Count; i++)
                {
                    // Copying i gives each lambda its own index; the filter handlers run after the
                    // loop ends, when i would already equal the header count.
                    var columnIndex = i;
                    // Hidden columns are skipped but keep their position, so bindings follow
                    // header indexes: with headers [A hidden, B, C] the grid shows columns bound
                    // to Field1 and Field2.
                    if (!ViewModel.LookupDialog.ColumnHeaders[columnIndex].IsVisible)
                    {
                        continue;
                    }

                    columnsBuilder.OpenComponent<GridColumn>(24);
                    columnsBuilder.AddComponentParameter(25, "Title", ViewModel.LookupDialog.ColumnHeaders[columnIndex].Label);
                    columnsBuilder.AddComponentParameter(26, "Field", "Field" + columnIndex);
                    columnsBuilder.AddAttribute(27, "FilterCellTemplate", (RenderFragment<FilterCellTemplateContext>)(context => filterBuilder =>
                    {
                        filterBuilder.OpenElement(28, "div");
                        filterBuilder.AddAttribute(29, "style", "width: 100%");
                        // The keydown handler sits on the wrapper div, so it receives key presses
                        // that bubble up from the text input inside.
                        filterBuilder.AddAttribute(30, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnKeyDown(e, columnIndex)));
                        filterBuilder.OpenComponent<EvviviaTextInput>(31);
                        filterBuilder.AddComponentParameter(32, "Value", GetInitSearchValue(columnIndex));
                        filterBuilder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                        {
                            // The typed text is stored on the column header, where the search
                            // reads it after Enter is pressed.
                            ViewModel.LookupDialog.ColumnHeaders[columnIndex].SearchValue = value;
                        }));
                        filterBuilder.AddComponentParameter(34, "UpdateOn", EvviviaUpdateOn.Input);
                        filterBuilder.CloseComponent();
                        filterBuilder.CloseElement();
                    }));
                    columnsBuilder.CloseComponent();
                }
            }));
            // Keeps the rendered grid instance in LookupGrid.
            builder.AddComponentReferenceCapture(35, grid => LookupGrid = (TelerikGrid<LookupDialogModel.Row>)grid);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
    
    /// <summary>
    /// Defines what happens to the Lookup when a key is pressed
    /// </summary>
    /// <param name="args">Details about the key</param>
    /// <param name="index">Index of the column</param>
    private async Task OnKeyDown(KeyboardEventArgs args, int index)
    {
        if (args.Key.Equals("Enter"))
        {
            // Only Enter starts a search; every other key just edits the filter text.
            await OnLookupSearchRecordsAsync();
        }
    }
    
    /// <summary>
    /// Runs the LookupGrid search
    /// </summary>
    private async Task OnLookupSearchRecordsAsync()
    {
        // Null marks the search as pending before ShowSpinner starts, so its 800 ms wait runs
        // alongside the search.
        LoadingSignVisible = null;
        ShowSpinner();
        Rows.Clear();
        await OnLookupSearchRecords();
        // Setting false before the wait ends makes ShowSpinner skip showing the spinner; it also
        // hides a spinner that is already visible.
        LoadingSignVisible = false;
        StateHasChanged();
        // RefreshLookup is recorded for the view model to act on after rendering.
        ViewModel.AfterRenderAction = AfterRenderActions.RefreshLookup;
    }

    /// <summary>
    /// Shows a spinner
    /// </summary>
    private async Task ShowSpinner()
    {
        await Task.Delay(800);
        // The spinner shows only if the search is still pending after 800 ms. A 300 ms search sets
        // false first, so nothing shows. A 2 s search shows the spinner from 800 ms until it ends.
        if (!LoadingSignVisible.HasValue)
        {
            LoadingSignVisible = true;
            StateHasChanged();
        }
    }
}
