/*
 * Renders a page with a title row, a search box, a column chooser and refresh and import buttons,
 * above a paged, sortable Telerik grid of ExternalProcessInfo rows. The search box, the column
 * chooser and the grid all read ViewModel, which comes from the IndexModel base, and are left out
 * while it is null. The title and the two buttons always render. The grid fetches its rows through
 * ReadItems and reports its state through OnStateInit and OnGridStateChanged. The Columns list of
 * integer ids decides which columns appear and in what order. The status column picks a CSS class
 * per row and may add a process or download button, which hands that row to LoadBatch or
 * DownloadBatchResult.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;


namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// Both attributes apply together, so a user must be signed in and must also satisfy the
    /// AppOverview policy to reach this page.
    /// </summary>
    [Authorize]
    [Authorize(Policy = "AppOverview")]
    [Route("/{Filter?}")]
    public class Index : IndexModel
    {
        [Inject]
        AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        IConfiguration config { get; set; }
        /// <summary>
        /// Every label and column title below is read from L by key and cast to string, except the
        /// five ProcessTag headers, which come from configuration.
        /// </summary>
        [Inject]
        IStringLocalizer<Index> L { get; set; }

        /// <summary>
        /// Each Open call is matched by a Close call in strict nesting order. The first argument of
        /// each call is a sequence number tied to that call site. The renderer compares these
        /// numbers between renders to work out what changed, so they must stay constant and must
        /// never be computed or shuffled at run time.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The content div wraps everything on the page and is closed by the last CloseElement
            // in this method. The inline padding pushes the content down by 66 pixels.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "content");
            __builder.AddAttribute(2, "style", "padding-top: 66px;");
            // The zero-sized, hidden SVG only defines reusable symbols. The status cell buttons
            // draw their icons with use elements that point at these ids, so renaming an id here
            // also means renaming it in those use elements. The fill colours are CSS variables, so
            // whichever stylesheet defines those variables decides the actual colours. The two
            // stylesheet links are emitted inside the content div in the same static block.
            __builder.AddMarkupContent(3, "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs><symbol id=\"icon-batchprocessready\" viewBox=\"0 0 20 20\"><path fill=\"var(--color-bluelight)\" d=\"M10 0C4.48 0 0 4.48 0 10s4.48 10 10 10 10-4.48 10-10S15.52 0 10 0\"></path>\r\n                <path fill=\"var(--color-bluedark)\" d=\"M7.5 6.15L13.75 10 7.5 13.85z\"></path></symbol>\r\n\r\n            <symbol id=\"icon-batchprocesssuspended\" viewBox=\"0 0 20 20\"><path fill=\"var(--color-orangelight)\" d=\"M10 0C4.48 0 0 4.48 0 10s4.48 10 10 10 10-4.48 10-10S15.52 0 10 0\"></path>\r\n                <path fill=\"var(--color-orangedark)\" d=\"M7.5 6.15L13.75 10 7.5 13.85z\"></path></symbol>\r\n\r\n            <symbol id=\"icon-batchdownload\" viewBox=\"0 0 20 20\"><path fill=\"var(--color-greenlight)\" d=\"M20 10c0-5.52-4.48-10-10-10S0 4.48 0 10s4.48 10 10 10 10-4.48 10-10\"></path>\r\n                <path fill=\"var(--color-greendark)\" d=\"M14.24 10.2c.19.19.19.49 0 .68l-3.9 3.9c-.19.19-.49.19-.68 0l-3.9-3.9a.477.477 0 0 1 0-.68l.44-.44c.19-.19.5-.19.69.01l2.31 2.42V6.41c0-.27.22-.48.48-.48h.64c.27 0 .48.22.48.48v5.77l2.31-2.42c.19-.2.5-.2.69-.01l.44.45z\"></path></symbol>\r\n            <symbol id=\"icon-batchimport\" viewBox=\"0 0 64 64\"><path d=\"M51.6 26.773c-1.813-9.2-9.893-16.107-19.6-16.107-7.707 0-14.4 4.373-17.733 10.773-8.027 0.853-14.267 7.653-14.267 15.893 0 8.827 7.173 16 16 16h34.667c7.36 0 13.333-5.973 13.333-13.333 0-7.040-5.467-12.747-12.4-13.227zM37.333 34.667v10.667h-10.667v-10.667h-8l13.333-13.333 13.333 13.333h-8z\"></path></symbol></defs></svg>\r\n\r\n    <link rel=\"stylesheet\" type=\"text/css\" href=\"css/Index.css\">\r\n    <link rel=\"stylesheet\" type=\"text/css\" href=\"css/GridControls.css?v=layout-20261012\">\r\n\r\n    ");
            // The header row. It holds the title, the search box and a third block with the column
            // chooser and the two buttons.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "outer");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "first title");
            // The title text is looked up from L on every render under the key Overview.
            __builder.AddContent(8, (string)L["Overview"]);
            __builder.CloseElement();
            // The search box is built only once ViewModel exists, because its value is read from
            // and written to ViewModel.SearchText. Before that, the header row holds only the
            // title and the third block.
            if (ViewModel != null)
            {
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "second search");
                // The keydown handler sits on the wrapping div, so key presses inside the text
                // input reach SearchKeyDown as the event bubbles up to the div.
                __builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => { SearchKeyDown(e); }));
                __builder.OpenComponent<Brateria.Components.Components.EvviviaTextInput.EvviviaTextInput>(12);
                __builder.AddComponentParameter(13, "Search", true);
                __builder.AddComponentParameter(14, "Placeholder", (string)L["Search"]);
                __builder.AddComponentParameter(15, "UpdateOn", EvviviaUpdateOn.Input);
                // Value and ValueChanged form a two-way binding. The input shows
                // ViewModel.SearchText, and each new value is written straight back to it. The
                // callback is created with this component as receiver, so this component
                // re-renders after the assignment runs.
                __builder.AddComponentParameter(16, "Value", ViewModel.SearchText);
                __builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => ViewModel.SearchText = __value));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            // The third block is always rendered, so the refresh and import buttons stay available
            // while ViewModel is still null. Only the column chooser inside it waits for
            // ViewModel.
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "third");
            if (ViewModel != null)
            {
                // The chooser receives the fixed grid id, the full set of columns from
                // GetAvailableColumns (called on every render) and the current Columns list as the
                // selection. A confirmed choice comes back as a list of integer ids to
                // ApplyUserColumnsAsync, and a reset goes to ResetUserColumnsAsync.
                __builder.OpenComponent<Brateria.Enterprise.Portal.Shared.GridColumnChooser>(20);
                __builder.AddComponentParameter(21, "GridId", "overview");
                __builder.AddComponentParameter(22, "AvailableColumns", GetAvailableColumns());
                __builder.AddComponentParameter(23, "SelectedColumns", Columns);
                __builder.AddComponentParameter(24, "OnApply", EventCallback.Factory.Create<List<int>>(this, ApplyUserColumnsAsync));
                __builder.AddComponentParameter(25, "OnReset", EventCallback.Factory.Create(this, ResetUserColumnsAsync));
                __builder.CloseComponent();
            }
            // The Refresh button calls RefreshCollection and uses the secondary style, which keeps
            // Import as the single primary action in the row.
            __builder.OpenComponent<Brateria.Components.Components.EvviviaButton.EvviviaButton>(26);
            __builder.AddComponentParameter(27, "ButtonText", (string)L["Refresh"]);
            __builder.AddComponentParameter(28, "OnButtonClick", EventCallback.Factory.Create(this, RefreshCollection));
            __builder.AddComponentParameter(29, "Variant", EvviviaVariant.Secondary);
            __builder.CloseComponent();
            // A whitespace text node between the two buttons. Like the whitespace between inline
            // elements in plain markup, it can render as a small gap.
            __builder.AddMarkupContent(30, "\r\n            ");
            // The Import button calls NavToBatchImport.
            __builder.OpenComponent<Brateria.Components.Components.EvviviaButton.EvviviaButton>(31);
            __builder.AddComponentParameter(32, "ButtonText", (string)L["Import"]);
            __builder.AddComponentParameter(33, "OnButtonClick", EventCallback.Factory.Create(this, NavToBatchImport));
            __builder.AddComponentParameter(34, "Variant", EvviviaVariant.Primary);
            __builder.CloseComponent();
            __builder.CloseElement();
            // Closes the header row, so the grid below is a sibling of it inside the content div,
            // not part of the row.
            __builder.CloseElement();
            // The grid also needs ViewModel. Without it the page shows only the header row.
            if (ViewModel != null)
            {
                // With OnRead set, the grid holds no full data set. Each time it needs rows,
                // whether for the first load, a page change, a sort or a filter, it raises OnRead
                // and ReadItems must supply that page of data and the total count. The grid's
                // paging, sorting and filtering settings therefore only shape the request that
                // ReadItems receives.
                __builder.OpenComponent<Telerik.Blazor.Components.TelerikGrid<Brateria.Enterprise.Common.Structures.ExternalProcessInfo>>(35);
                __builder.AddComponentParameter(36, "OnRead", EventCallback.Factory.Create<GridReadEventArgs>(this, ReadItems));
                // Single selection allows at most one highlighted row at a time.
                __builder.AddComponentParameter(37, "SelectionMode", GridSelectionMode.Single);
                // The height follows the viewport minus a fixed 220 pixels. For example, a
                // viewport 1000 pixels high gives a 780-pixel grid, and rows that do not fit
                // scroll inside the grid.
                __builder.AddComponentParameter(38, "Height", "calc(100vh - 220px)");
                __builder.AddComponentParameter(39, "Class", "bottomBorder usergrid filtergrid");
                // With the column menu and reordering both off, users cannot hide or move columns
                // from the grid headers. Which columns appear, and in what order, comes only from
                // the Columns list that the chooser edits.
                __builder.AddComponentParameter(40, "ShowColumnMenu", false);
                __builder.AddComponentParameter(41, "Reorderable", false);
                // In filter-menu mode, each filterable column gets a popup. The contents of that
                // popup are set by the FilterMenuTemplate given to the column below.
                __builder.AddComponentParameter(42, "FilterMode", GridFilterMode.FilterMenu);
                __builder.AddComponentParameter(43, "Pageable", true);
                __builder.AddComponentParameter(44, "Sortable", true);
                // OnStateInit runs when a grid instance sets up its state. Because the grid is
                // keyed on ColumnLayoutKey further down, a change of that key creates a new grid
                // instance, and OnStateInit runs again for it.
                __builder.AddComponentParameter(45, "OnStateInit", EventCallback.Factory.Create<GridStateEventArgs<ExternalProcessInfo>>(this, (GridStateEventArgs<ExternalProcessInfo> args) =>
        {

            return OnStateInit(args);
        }));
                // Each grid state change, such as a new sort, filter or page, is passed on to
                // OnGridStateChanged together with the grid's new state.
                __builder.AddComponentParameter(46, "OnStateChanged", EventCallback.Factory.Create<GridStateEventArgs<ExternalProcessInfo>>(this, (GridStateEventArgs<ExternalProcessInfo> args) =>
        {

            return OnGridStateChanged(args);
        }));
                // PageSize and CurrentPage are bound both ways. The inherited values follow what
                // the user picks in the pager, and a value set in code is pushed back to the grid
                // on the next render.
                __builder.AddComponentParameter(47, "PageSize", PageSize);
                __builder.AddComponentParameter(48, "PageSizeChanged", EventCallback.Factory.Create<int>(this, __value => PageSize = __value));
                __builder.AddComponentParameter(49, "Page", CurrentPage);
                __builder.AddComponentParameter(50, "PageChanged", EventCallback.Factory.Create<int>(this, __value => CurrentPage = __value));
                // The pager settings are passed as a child fragment of the grid, not as plain
                // parameters.
                __builder.AddAttribute(51, "GridSettings", (RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<Telerik.Blazor.Components.GridPagerSettings>(52);
                    // The pager shows a box for typing a page number, at most five numbered page
                    // buttons, and a page-size picker filled from PageSizes.
                    __builder2.AddComponentParameter(53, "InputType", PagerInputType.Input);
                    __builder2.AddComponentParameter(54, "PageSizes", PageSizes);
                    __builder2.AddComponentParameter(55, "ButtonCount", 5);
                    __builder2.CloseComponent();
                }));
                // One column is emitted per entry of Columns, in list order. For example, the list
                // Status, Id, Created produces those three columns in that order. An id that
                // matches no case adds nothing, and an id listed twice adds that column twice.
                __builder.AddAttribute(56, "GridColumns", (RenderFragment)((__builder2) =>
                {
                    foreach (int col in Columns)
                    {
                        // The switch compares plain integers with GridColumns members cast to int,
                        // so the ids in Columns must match the numeric values of that enum.
                        switch (col)
                        {
                            // The Field value is the property name the grid puts into its sort and
                            // filter requests, here ProcessId. This column has a fixed width of 80
                            // pixels.
                            case (int)GridColumns.Id:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(57);
                                __builder2.AddComponentParameter(58, "Field", "ProcessId");
                                __builder2.AddComponentParameter(59, "Title", (string)L["List_Id"]);
                                __builder2.AddComponentParameter(60, "Width", "80px");
                                // The grid hands each filter menu its own filter context.
                                // TextFilterMenu edits that context, and the grid then turns it
                                // into the filter that reaches ReadItems.
                                __builder2.AddAttribute(61, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(62);
                                    __builder3.AddComponentParameter(63, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                // Each cell template casts the row object back to
                                // ExternalProcessInfo. It writes the value both as text and as the
                                // title attribute, so when the grid-cell-ellipsis class cuts off
                                // long text, the full value still shows on hover.
                                __builder2.AddAttribute(64, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_Id = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(65, "div");
                                    __builder3.AddAttribute(66, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(67, "title", processInfo_Id.ProcessId);
                                    __builder3.AddContent(68, processInfo_Id.ProcessId);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // This column is neither filterable nor sortable, so the grid never
                            // sends a sort or filter on ActivityName, and it needs no filter
                            // template.
                            case (int)GridColumns.ActivityName:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(69);
                                __builder2.AddComponentParameter(70, "Field", "ActivityName");
                                __builder2.AddComponentParameter(71, "Title", (string)L["List_ActivityName"]);
                                __builder2.AddComponentParameter(72, "Filterable", false);
                                __builder2.AddComponentParameter(73, "Sortable", false);
                                __builder2.AddAttribute(74, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_ActName = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(75, "div");
                                    __builder3.AddAttribute(76, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(77, "title", processInfo_ActName.ActivityName);
                                    __builder3.AddContent(78, processInfo_ActName.ActivityName);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The headers of the five ProcessTag columns are read on every render
                            // from the configuration keys ProcessTags:ProcessTag1 to ProcessTag5,
                            // not from L. A missing key gives a null Value as the title.
                            case (int)GridColumns.ProcessTag1:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(79);
                                __builder2.AddComponentParameter(80, "Field", "ProcessTag1");
                                __builder2.AddComponentParameter(81, "Title", Configuration.GetSection("ProcessTags:ProcessTag1").Value);
                                __builder2.AddAttribute(82, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(83);
                                    __builder3.AddComponentParameter(84, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(85, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_PT1 = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(86, "div");
                                    __builder3.AddAttribute(87, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(88, "title", processInfo_PT1.ProcessTag1);
                                    __builder3.AddContent(89, processInfo_PT1.ProcessTag1);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // Same layout as ProcessTag1, with its title read from the
                            // ProcessTags:ProcessTag2 key.
                            case (int)GridColumns.ProcessTag2:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(90);
                                __builder2.AddComponentParameter(91, "Field", "ProcessTag2");
                                __builder2.AddComponentParameter(92, "Title", Configuration.GetSection("ProcessTags:ProcessTag2").Value);
                                __builder2.AddAttribute(93, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(94);
                                    __builder3.AddComponentParameter(95, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(96, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_PT2 = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(97, "div");
                                    __builder3.AddAttribute(98, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(99, "title", processInfo_PT2.ProcessTag2);
                                    __builder3.AddContent(100, processInfo_PT2.ProcessTag2);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // Same layout as ProcessTag1, with its title read from the
                            // ProcessTags:ProcessTag3 key.
                            case (int)GridColumns.ProcessTag3:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(101);
                                __builder2.AddComponentParameter(102, "Field", "ProcessTag3");
                                __builder2.AddComponentParameter(103, "Title", Configuration.GetSection("ProcessTags:ProcessTag3").Value);
                                __builder2.AddAttribute(104, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(105);
                                    __builder3.AddComponentParameter(106, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(107, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_PT3 = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(108, "div");
                                    __builder3.AddAttribute(109, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(110, "title", processInfo_PT3.ProcessTag3);
                                    __builder3.AddContent(111, processInfo_PT3.ProcessTag3);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // Same layout as ProcessTag1, with its title read from the
                            // ProcessTags:ProcessTag4 key.
                            case (int)GridColumns.ProcessTag4:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(112);
                                __builder2.AddComponentParameter(113, "Field", "ProcessTag4");
                                __builder2.AddComponentParameter(114, "Title", Configuration.GetSection("ProcessTags:ProcessTag4").Value);
                                __builder2.AddAttribute(115, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(116);
                                    __builder3.AddComponentParameter(117, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(118, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_PT4 = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(119, "div");
                                    __builder3.AddAttribute(120, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(121, "title", processInfo_PT4.ProcessTag4);
                                    __builder3.AddContent(122, processInfo_PT4.ProcessTag4);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // Unlike the other four tag columns, ProcessTag5 has a fixed width of
                            // 100 pixels. The others take the grid's default sizing.
                            case (int)GridColumns.ProcessTag5:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(123);
                                __builder2.AddComponentParameter(124, "Field", "ProcessTag5");
                                __builder2.AddComponentParameter(125, "Title", Configuration.GetSection("ProcessTags:ProcessTag5").Value);
                                __builder2.AddComponentParameter(126, "Width", "100px");
                                __builder2.AddAttribute(127, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(128);
                                    __builder3.AddComponentParameter(129, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(130, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_PT5 = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(131, "div");
                                    __builder3.AddAttribute(132, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(133, "title", processInfo_PT5.ProcessTag5);
                                    __builder3.AddContent(134, processInfo_PT5.ProcessTag5);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The note column uses auto width and the text filter menu, so filters
                            // on ExternalProcessNote reach ReadItems as text conditions.
                            case (int)GridColumns.ExternalProcessNote:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(135);
                                __builder2.AddComponentParameter(136, "Field", "ExternalProcessNote");
                                __builder2.AddComponentParameter(137, "Title", (string)L["List_Note"]);
                                __builder2.AddComponentParameter(138, "Width", "auto");
                                __builder2.AddAttribute(139, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(140);
                                    __builder3.AddComponentParameter(141, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(142, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_Note = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(143, "div");
                                    __builder3.AddAttribute(144, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(145, "title", processInfo_Note.ExternalProcessNote);
                                    __builder3.AddContent(146, processInfo_Note.ExternalProcessNote);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The account column sets no width, so the grid sizes it. It filters
                            // through the text menu on the Account field.
                            case (int)GridColumns.Account:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(147);
                                __builder2.AddComponentParameter(148, "Field", "Account");
                                __builder2.AddComponentParameter(149, "Title", (string)L["Account"]);
                                __builder2.AddAttribute(150, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(151);
                                    __builder3.AddComponentParameter(152, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(153, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_Acc = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(154, "div");
                                    __builder3.AddAttribute(155, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(156, "title", processInfo_Acc.Account);
                                    __builder3.AddContent(157, processInfo_Acc.Account);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The workflow column uses auto width, with a text filter on the
                            // Workflow field.
                            case (int)GridColumns.Workflow:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(158);
                                __builder2.AddComponentParameter(159, "Field", "Workflow");
                                __builder2.AddComponentParameter(160, "Title", (string)L["Workflow"]);
                                __builder2.AddComponentParameter(161, "Width", "auto");
                                __builder2.AddAttribute(162, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(163);
                                    __builder3.AddComponentParameter(164, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(165, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_Workflow = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(166, "div");
                                    __builder3.AddAttribute(167, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(168, "title", processInfo_Workflow.Workflow);
                                    __builder3.AddContent(169, processInfo_Workflow.Workflow);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The column under the List_User title shows and filters the User
                            // property.
                            case (int)GridColumns.User:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(170);
                                __builder2.AddComponentParameter(171, "Field", "User");
                                __builder2.AddComponentParameter(172, "Title", (string)L["List_User"]);
                                __builder2.AddComponentParameter(173, "Width", "auto");
                                __builder2.AddAttribute(174, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(175);
                                    __builder3.AddComponentParameter(176, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(177, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_Creator = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(178, "div");
                                    __builder3.AddAttribute(179, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(180, "title", processInfo_Creator.User);
                                    __builder3.AddContent(181, processInfo_Creator.User);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // Priority is sortable but not filterable. Its title attribute needs a
                            // string, so ToString is used there, while AddContent receives the
                            // value itself to display.
                            case (int)GridColumns.Priority:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(182);
                                __builder2.AddComponentParameter(183, "Field", "Priority");
                                __builder2.AddComponentParameter(184, "Title", (string)L["List_Priority"]);
                                __builder2.AddComponentParameter(185, "Width", "80px");
                                __builder2.AddComponentParameter(186, "Filterable", false);
                                __builder2.AddAttribute(187, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_Prio = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(188, "div");
                                    __builder3.AddAttribute(189, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(190, "title", processInfo_Prio.Priority.ToString());
                                    __builder3.AddContent(191, processInfo_Prio.Priority);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The document count is shown through its string form,
                            // DocumentCountString. It can be neither sorted nor filtered, so
                            // ReadItems never gets a request on that field.
                            case (int)GridColumns.NumberOfDocumentsString:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(192);
                                __builder2.AddComponentParameter(193, "Field", "DocumentCountString");
                                __builder2.AddComponentParameter(194, "Title", (string)L["List_NbrDocs"]);
                                __builder2.AddComponentParameter(195, "Width", "80px");
                                __builder2.AddComponentParameter(196, "Filterable", false);
                                __builder2.AddComponentParameter(197, "Sortable", false);
                                __builder2.AddAttribute(198, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_DCStr = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(199, "div");
                                    __builder3.AddAttribute(200, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(201, "title", processInfo_DCStr.DocumentCountString);
                                    __builder3.AddContent(202, processInfo_DCStr.DocumentCountString);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The description column filters on ProcessTagDescription with the
                            // text menu and uses auto width.
                            case (int)GridColumns.ProcessTagDescription:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(203);
                                __builder2.AddComponentParameter(204, "Field", "ProcessTagDescription");
                                __builder2.AddComponentParameter(205, "Title", (string)L["List_Description"]);
                                __builder2.AddComponentParameter(206, "Width", "auto");
                                __builder2.AddAttribute(207, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.TextFilterMenu>(208);
                                    __builder3.AddComponentParameter(209, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(210, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_DM = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(211, "div");
                                    __builder3.AddAttribute(212, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(213, "title", processInfo_DM.ProcessTagDescription);
                                    __builder3.AddContent(214, processInfo_DM.ProcessTagDescription);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // This column's Field is ImportObjectType even though its enum case is
                            // ImportTypeString. Sort requests for this column therefore carry the
                            // name ImportObjectType. Filtering is off for it.
                            case (int)GridColumns.ImportTypeString:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(215);
                                __builder2.AddComponentParameter(216, "Field", "ImportObjectType");
                                __builder2.AddComponentParameter(217, "Title", (string)L["List_ObjectType"]);
                                __builder2.AddComponentParameter(218, "Width", "100px");
                                __builder2.AddComponentParameter(219, "Filterable", false);
                                __builder2.AddAttribute(220, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_OType = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(221, "div");
                                    __builder3.AddAttribute(222, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(223, "title", processInfo_OType.ImportObjectType);
                                    __builder3.AddContent(224, processInfo_OType.ImportObjectType);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // DisplayFormat applies to the grid's own display of the value. The
                            // cell template below formats DateCreated itself with the same
                            // pattern, so the cell text and the hover title match. This column
                            // uses DateFilterMenu instead of the text menu.
                            case (int)GridColumns.Created:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(225);
                                __builder2.AddComponentParameter(226, "Field", "DateCreated");
                                __builder2.AddComponentParameter(227, "Title", (string)L["List_CreationDate"]);
                                __builder2.AddComponentParameter(228, "DisplayFormat", "{0:dd/MM/yyyy HH:mm:ss}");
                                __builder2.AddComponentParameter(229, "Width", "auto");
                                __builder2.AddAttribute(230, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.DateFilterMenu>(231);
                                    __builder3.AddComponentParameter(232, "FilterContext", filterContext);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(233, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_DCreated = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    // The pattern gives a two-digit day, two-digit month,
                                    // four-digit year and 24-hour time with seconds. The slash in
                                    // a custom .NET format stands for the current culture's date
                                    // separator, so some cultures show a different character
                                    // there.
                                    string processInfo_DCreatedDateString = processInfo_DCreated.DateCreated.ToString("dd/MM/yyyy HH:mm:ss");

                                    __builder3.OpenElement(234, "div");
                                    __builder3.AddAttribute(235, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(236, "title", processInfo_DCreatedDateString);
                                    __builder3.AddContent(237, processInfo_DCreatedDateString);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The type column has a fixed width of 80 pixels and is sortable but
                            // not filterable.
                            case (int)GridColumns.TypeString:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(238);
                                __builder2.AddComponentParameter(239, "Field", "TypeString");
                                __builder2.AddComponentParameter(240, "Title", (string)L["List_TypeString"]);
                                __builder2.AddComponentParameter(241, "Width", "80px");
                                __builder2.AddComponentParameter(242, "Filterable", false);
                                __builder2.AddAttribute(243, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_TStr = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(244, "div");
                                    __builder3.AddAttribute(245, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(246, "title", processInfo_TStr.TypeString);
                                    __builder3.AddContent(247, processInfo_TStr.TypeString);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The creation user column can be neither filtered nor sorted, so it
                            // only displays UserCreation.
                            case (int)GridColumns.UserCreation:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(248);
                                __builder2.AddComponentParameter(249, "Field", "UserCreation");
                                __builder2.AddComponentParameter(250, "Title", (string)L["List_UserCreation"]);
                                __builder2.AddComponentParameter(251, "Width", "auto");
                                __builder2.AddComponentParameter(252, "Filterable", false);
                                __builder2.AddComponentParameter(253, "Sortable", false);
                                __builder2.AddAttribute(254, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_User = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    __builder3.OpenElement(255, "div");
                                    __builder3.AddAttribute(256, "class", "grid-cell-ellipsis");
                                    __builder3.AddAttribute(257, "title", processInfo_User.UserCreation);
                                    __builder3.AddContent(258, processInfo_User.UserCreation);
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                            // The status column's Field is ActivityStateString, while the cell
                            // shows ActivityStateTranslated. Its 220-pixel width leaves room for
                            // the state badge and one icon button.
                            case (int)GridColumns.Status:
                                __builder2.OpenComponent<Telerik.Blazor.Components.GridColumn>(259);
                                __builder2.AddComponentParameter(260, "Field", "ActivityStateString");
                                __builder2.AddComponentParameter(261, "Title", (string)L["List_ActivityState"]);
                                __builder2.AddComponentParameter(262, "Width", "220px");
                                __builder2.AddAttribute(263, "FilterMenuTemplate", (RenderFragment<FilterMenuTemplateContext>)((FilterMenuTemplateContext filterContext) => ((__builder3) =>
                                {
                                    // The status filter is a selection list, not free text. Its
                                    // choices come from StatusFilterOptions, and the chosen value
                                    // goes into the filter context that the grid sends to
                                    // ReadItems.
                                    __builder3.OpenComponent<Brateria.Enterprise.Portal.Shared.SelectFilterMenu>(264);
                                    __builder3.AddComponentParameter(265, "FilterContext", filterContext);
                                    __builder3.AddComponentParameter(266, "Options", StatusFilterOptions);
                                    __builder3.CloseComponent();
                                })));
                                __builder2.AddAttribute(267, "Template", (RenderFragment<object>)((context) => ((__builder3) =>
                                {
                                    Brateria.Enterprise.Common.Structures.ExternalProcessInfo processInfo_ProcessState = context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo;
                                    // Every branch below assigns css before it is used. Both flags
                                    // start false, so a button appears only where a branch
                                    // explicitly switches one on.
                                    string css;
                                    bool isProcessable = false;
                                    bool isDownloadable = false;
                                    // Being downloadable takes priority: such a row always gets
                                    // the completed style and a download button, whatever its
                                    // ProcessState or ActivityState. A row that is neither
                                    // downloadable nor Processed gets only the error or neutral
                                    // style and never a button, even when its activity is Ready.
                                    if (processInfo_ProcessState.IsDownloadable)
                                    {
                                        css = "stateoverviewcompleted";
                                        isDownloadable = true;
                                    }
                                    else if (processInfo_ProcessState.ProcessState == ProcessStates.Processed)
                                    {
                                        // A Processed row is styled by its activity state. Ready
                                        // and Suspended become actionable only when CanUserProcess
                                        // is true; otherwise they fall back to the neutral style.
                                        // For example, Processed with Suspended and CanUserProcess
                                        // false gives stateoverviewother and no button, while
                                        // Processed with Ready and CanUserProcess true gives
                                        // stateoverviewprocessable and a process button.
                                        switch (processInfo_ProcessState.ActivityState)
                                        {
                                            case ActivityStates.Ready:
                                                if (processInfo_ProcessState.CanUserProcess)
                                                {
                                                    css = "stateoverviewprocessable";
                                                    isProcessable = true;
                                                }
                                                else
                                                    css = "stateoverviewother";
                                                break;
                                            case ActivityStates.Suspended:
                                                if (processInfo_ProcessState.CanUserProcess)
                                                {
                                                    css = "stateoverviewsuspended";
                                                    isProcessable = true;
                                                }
                                                else
                                                    css = "stateoverviewother";
                                                break;
                                            // An Error activity gets the error style no matter
                                            // what CanUserProcess says, and it never gets a
                                            // button.
                                            case ActivityStates.Error:
                                                css = "stateoverviewerror";
                                                break;
                                            default:
                                                css = "stateoverviewother";
                                                break;
                                        }
                                    }
                                    else
                                        css = processInfo_ProcessState.ActivityState == ActivityStates.Error ? "stateoverviewerror" : "stateoverviewother";

                                    // The inline-flex wrapper keeps the state badge and any button
                                    // side by side on one line inside the cell.
                                    __builder3.OpenElement(268, "div");
                                    __builder3.AddAttribute(269, "style", "display:inline-flex;");
                                    __builder3.OpenElement(270, "div");
                                    // The base class stateoverview is always present. The modifier
                                    // chosen above is appended after a space, so both classes
                                    // apply together.
                                    __builder3.AddAttribute(271, "class", "stateoverview " + css);
                                    // The translated state text is shown in capitals. ToUpper
                                    // without arguments uses the current culture's casing rules.
                                    __builder3.AddContent(272, processInfo_ProcessState.ActivityStateTranslated.ToUpper());
                                    __builder3.CloseElement();
                                    // isProcessable is set only in the Ready and Suspended
                                    // branches, so the else branch below always means a Suspended
                                    // row. Both buttons call LoadBatch and differ only in their
                                    // icon.
                                    if (isProcessable)
                                    {
                                        if (processInfo_ProcessState.ActivityState == ActivityStates.Ready)
                                        {
                                            __builder3.OpenElement(273, "button");
                                            __builder3.AddAttribute(274, "class", "iconbutton");
                                            __builder3.AddAttribute(275, "title", (string)L["Process"]);
                                            // The click handler casts context again, which gives
                                            // the same row object as the local above. LoadBatch
                                            // receives the row whose button was clicked.
                                            __builder3.AddAttribute(276, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { LoadBatch(context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo); }));
                                            __builder3.AddMarkupContent(277, "<svg class=\"icon\"><use xlink:href=\"#icon-batchprocessready\"></use></svg>");
                                            __builder3.CloseElement();
                                        }
                                        else
                                        {
                                            __builder3.OpenElement(278, "button");
                                            __builder3.AddAttribute(279, "class", "iconbutton");
                                            __builder3.AddAttribute(280, "title", (string)L["Process"]);
                                            // A Suspended row uses the suspended icon but the same
                                            // LoadBatch action and the same Process tooltip as a
                                            // Ready row.
                                            __builder3.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { LoadBatch(context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo); }));
                                            __builder3.AddMarkupContent(282, "<svg class=\"icon\"><use xlink:href=\"#icon-batchprocesssuspended\"></use></svg>");
                                            __builder3.CloseElement();
                                        }
                                    }
                                    // isDownloadable is set only in the branch that leaves
                                    // isProcessable false, so each row shows at most one button:
                                    // either process or download.
                                    if (isDownloadable)
                                    {
                                        __builder3.OpenElement(283, "button");
                                        __builder3.AddAttribute(284, "class", "iconbutton");
                                        __builder3.AddAttribute(285, "title", (string)L["Download"]);
                                        // DownloadBatchResult receives the clicked row, found by
                                        // casting the template context in the same way.
                                        __builder3.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DownloadBatchResult(context as Brateria.Enterprise.Common.Structures.ExternalProcessInfo); }));
                                        __builder3.AddMarkupContent(287, "<svg class=\"icon\"><use xlink:href=\"#icon-batchdownload\"></use></svg>");
                                        __builder3.CloseElement();
                                    }
                                    __builder3.CloseElement();
                                })));
                                __builder2.CloseComponent();
                                break;
                        }
                    }
                }));
                // Keying the grid on ColumnLayoutKey makes the renderer throw away and recreate
                // the grid whenever that key changes, instead of updating the existing one. The
                // new grid builds its columns from scratch and runs OnStateInit again. While the
                // key stays the same, the same grid instance is kept and only updated.
                __builder.SetKey(ColumnLayoutKey);
                // After each render, the grid instance is stored in theGridReference. Until the
                // first render has finished, the field holds no grid.
                __builder.AddComponentReferenceCapture(288, __value => { theGridReference = (Telerik.Blazor.Components.TelerikGrid<ExternalProcessInfo>)__value; });
                __builder.CloseComponent();
            }
            // Closes the content div opened at the top of the method, which ends the page markup.
            __builder.CloseElement();
        }
    }
}
