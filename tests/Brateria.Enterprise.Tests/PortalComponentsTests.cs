/*
 * Renders portal Blazor components with bUnit and checks their markup and callbacks: the Evvivia
 * button, text input, tabs and workspace dialog, a Telerik grid, and the validation
 * FieldsContainer. The last test calls FieldsViewModel directly without rendering anything. Each
 * test owns its BunitContext and disposes it at the end. Tests whose components need JavaScript
 * interop switch it to Loose mode and register the Evvivia UI services with HtmlUiProvider.
 */
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaTabs;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Components.EvviviaWorkspaceDialog;
using Brateria.Components.UiProviders;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Activities.Validation.Settings.ValidationFormFields;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Portal.Data.Validation.FieldsViewModels;
using Brateria.Enterprise.Portal.Pages.Validation.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Xunit;

namespace Brateria.Enterprise.Tests;

public class PortalComponentsTests
{
    public class Row
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
    }

    [Fact]
    public void EvviviaButtonClicksAndTextInputReportsItsValue()
    {
        using var ctx = new BunitContext();
        // In Loose mode, JavaScript calls the test did not set up return default values instead of
        // failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddEvviviaUi<HtmlUiProvider>();
        var clicks = 0;
        // The click handler increments a local counter, so one click must leave it at 1.
        var button = ctx.Render<EvviviaButton>(p => p.Add(b => b.ButtonText, "Go").Add(b => b.OnButtonClick, () => clicks++));
        button.Find("button").Click();
        Assert.Equal(1, clicks);

        string? value = null;
        // Input raises the input event, and the component must report the new text through
        // ValueChanged.
        var input = ctx.Render<EvviviaTextInput>(p => p.Add(b => b.Value, "a").Add(b => b.ValueChanged, (string v) => value = v));
        input.Find("input").Input("abc");
        Assert.Equal("abc", value);
    }

    [Fact]
    public void GridPagesSortsAndFiltersItsRows()
    {
        using var ctx = new BunitContext();
        // Ids rise from 1 to 10 while names fall from Name10 to Name1, so sorting by name moves
        // the rows out of id order.
        var rows = Enumerable.Range(1, 10).Select(i => new Row { Id = i, Name = "Name" + (11 - i) }).ToList();
        RenderFragment columns = b =>
        {
            b.OpenComponent<GridColumn>(0); b.AddComponentParameter(1, "Field", "Id"); b.CloseComponent();
            b.OpenComponent<GridColumn>(2); b.AddComponentParameter(3, "Field", "Name"); b.CloseComponent();
        };
        var grid = ctx.Render<TelerikGrid<Row>>(p => p
            .Add(g => g.Data, rows).Add(g => g.Pageable, true).Add(g => g.PageSize, 3)
            .Add(g => g.Sortable, true).Add(g => g.FilterMode, GridFilterMode.FilterRow)
            .Add(g => g.GridColumns, columns));
        // Reads the first cell, the Id, of each body row on the current page.
        string Ids() => string.Join(",", grid.FindAll("tbody tr td:first-child").Select(td => td.TextContent));

        // With a page size of 3, page 1 holds ids 1 to 3 and page 2 holds 4 to 6.
        Assert.Equal("1,2,3", Ids());
        grid.FindAll(".k-pager button").First(b => b.TextContent == "2").Click();
        Assert.Equal("4,5,6", Ids());
        // Sorting by Name compares text, so "Name1" comes before "Name10", which comes before
        // "Name2": the order is ids 10, 1, 9, 8, 7, 6…, and page 2, still selected, shows 8, 7, 6.
        grid.FindAll("th button.k-link")[1].Click();
        Assert.Equal("8,7,6", Ids());
        // Only Name1 and Name10 match "Name1"; their ids 10 and 1 appear in sorted order, on the
        // first page, because just two rows remain.
        grid.FindAll("tr.k-filter-row input")[1].Change("Name1");
        Assert.Equal("10,1", Ids());
    }

    [Fact]
    public void TabsShowThePanelOfTheirInitialSelectedIndex()
    {
        using var ctx = new BunitContext();
        RenderFragment tabs = b =>
        {
            b.OpenComponent<EvviviaTab>(0); b.AddComponentParameter(1, "Title", "Invoice");
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c => c.AddContent(3, "invoice fields"))); b.CloseComponent();
            b.OpenComponent<EvviviaTab>(4); b.AddComponentParameter(5, "Title", "Supplier");
            b.AddComponentParameter(6, "ChildContent", (RenderFragment)(c => c.AddContent(7, "supplier fields"))); b.CloseComponent();
        };
        // SelectedIndex 1 picks the second tab from the start.
        var tabSet = ctx.Render<EvviviaTabs>(p => p.Add(t => t.SelectedIndex, 1).Add(t => t.ChildContent, tabs));

        Assert.Equal(new[] { "false", "true" }, tabSet.FindAll("[role=tab]").Select(t => t.GetAttribute("aria-selected")));
        // Find takes the first tabpanel, so the Supplier panel must be the one rendered.
        Assert.Equal("supplier fields", tabSet.Find("[role=tabpanel]").TextContent);
    }

    [Fact]
    public async Task AWorkspaceDialogTheUserMaximizedStaysMaximizedWhenItsParentRendersItsUnchangedValueAgain()
    {
        await using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddEvviviaUi<HtmlUiProvider>();
        // The dialog opens at normal size: the parent passes Maximized false.
        var dialog = ctx.Render<EvviviaWorkspaceDialog>(p => p.Add(d => d.Title, "Fields").Add(d => d.Open, true).Add(d => d.Maximized, false));

        // The button carrying aria-pressed is the maximize toggle.
        dialog.Find("button[aria-pressed]").Click();
        // The parent renders again with the same false value; the user's choice must not be
        // overwritten by it.
        dialog.Render(p => p.Add(d => d.Title, "Fields").Add(d => d.Open, true).Add(d => d.Maximized, false));

        // The full-size class shows the dialog is still maximized after that render.
        Assert.Contains("evvivia-workspace--full", dialog.Find("dialog").ClassName);
    }

    [Fact]
    public void AValidationFormWhoseCombinerHoldsAFieldWithoutAViewModelListsTheFieldAsMissing()
    {
        using var ctx = new BunitContext();
        ctx.Services.AddLocalization();
        // The combiner holds a text box whose name has no view model in the fields collection.
        var combiner = new ValidationFormCombiner();
        combiner.Items.Add(new ValidationFormTextBox { Name = "SupplierName" });
        var tab = new ValidationFormTab { Name = "Invoice" };
        tab.Items.Add(combiner);

        var container = ctx.Render<FieldsContainer>(p => p.Add(c => c.FieldsViewModel, new FieldsViewModel { Tabs = [tab] }));

        // The field's name must still show in the tab panel, listed as missing rather than
        // dropped.
        Assert.Contains("SupplierName", container.Find("[role=tabpanel]").TextContent);
    }

    [Fact]
    public void ADocumentWithoutExtractionResultsGetsItsValidationFormWithoutFields()
    {
        var settings = new ValidationSettings();
        settings.DocumentValFields.Add(new ValidationField { Name = "InvoiceNumber", FieldType = FieldTypes.Document });
        // The settings define one document field, InvoiceNumber.
        var fields = new FieldsViewModel { Settings = settings, FieldType = FieldTypes.Document };

        // null stands for a document without extraction results.
        fields.GenerateFieldsCollection(null);

        Assert.Empty(fields.Fields);
        // No field is made from the settings, yet the form still gets one tab.
        Assert.Single(fields.Tabs);
    }
}
