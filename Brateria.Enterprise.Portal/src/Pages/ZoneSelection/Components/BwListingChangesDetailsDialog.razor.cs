/*
 * Renders a modal that lists pending term listing changes in three tabs: "whitelist", "blacklist"
 * and "refusalground". Each tab has per-row checkboxes, a select-all checkbox, a shared search box
 * and a paging footer. The component keeps only two values of its own, the private ActiveTab and
 * SearchText fields. Visibility, page number, page size, page-edit mode and the IsSelected flag on
 * each BwListingChange are read from the BwListingChangesDetailsDialogVm held by the ViewModel
 * parameter. Every event handler changes that dialog view model, passes it the current tab and
 * search text where the call takes them, and then calls StateHasChanged. Counts, select-all state
 * and paged rows therefore all use the same filter.
 */
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.Dialogs;

namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    /// <summary>
    /// Represents the BwListingChanges details dialog component.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    public class BwListingChangesDetailsDialog : ComponentBase
    {

        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        [Parameter]
        public ZoneSelectionBatchViewModel? ViewModel { get; set; }

        /// <summary>
        /// Gets or sets the active tab.
        /// </summary>
        private string ActiveTab = "whitelist";

        /// <summary>
        /// Gets or sets the search text.
        /// </summary>
        private string SearchText = "";

        /// <summary>
        /// Builds the render tree of the dialog.
        /// </summary>
        /// <param name="builder">The render tree builder.</param>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The style block is scoped by the #bwdetailsdialog id. Column widths are keyed on the
            // data-tab attribute of the root div, so the header spans and the row cells line up
            // per tab. The rules pair .columnnames span:nth-of-type(n) with a row cell class: in
            // the blacklist tab, span 3 pairs with .document and span 4 with .page. Adding,
            // removing or reordering a header span or a row cell in BuildRenderTree shifts this
            // pairing unless the matching rules change too. .termrow:nth-of-type(2n) shades every
            // second row.
            builder.AddMarkupContent(0, "<style>\r\n    #bwdetailsdialog .windowheader {\r\n        align-items: center;\r\n        gap: 50px;\r\n        opacity: unset;\r\n        font-size: 12px;\r\n    }\r\n\r\n        #bwdetailsdialog .windowheader .title {\r\n            font-size: 20px;\r\n            margin-right: 25px;\r\n        }\r\n\r\n            #bwdetailsdialog .windowheader .title .count {\r\n                font-weight: 400;\r\n            }\r\n\r\n        #bwdetailsdialog .windowheader .search {\r\n            display: inline-flex;\r\n            flex-grow: 1;\r\n        }\r\n\r\n            #bwdetailsdialog .windowheader .search input {\r\n                background: rgba(0,0,0,.1);\r\n                border-radius: 32px;\r\n                height: 32px;\r\n                padding: 0 25px;\r\n                margin-left: 0;\r\n                width: 100%;\r\n                border: none;\r\n            }\r\n\r\n    #bwdetailsdialog .tabsheader {\r\n        font-size: 14px;\r\n        gap: 10px;\r\n        padding: 0 16px;\r\n    }\r\n\r\n    #bwdetailsdialog .windowheader .tabs {\r\n        display: flex;\r\n        font-weight: normal;\r\n        line-height: 32px;\r\n        gap: 20px;\r\n        margin-left: auto;\r\n    }\r\n\r\n        #bwdetailsdialog .windowheader .tabs .tab {\r\n            cursor: pointer;\r\n            padding: 8px;\r\n            width: 180px;\r\n            text-align: center;\r\n        }\r\n\r\n            #bwdetailsdialog .windowheader .tabs .tab.active {\r\n                color: #000;\r\n                border-bottom: 2px solid var(--color-bluedark);\r\n            }\r\n\r\n    #bwdetailsdialog .windowheader .select {\r\n        color: var(--color-greydark);\r\n        text-decoration: underline;\r\n        cursor: pointer;\r\n        padding: 20px;\r\n    }\r\n\r\n        #bwdetailsdialog .windowheader .select:hover {\r\n            color: var(--color-bluepressed);\r\n            text-decoration: none;\r\n        }\r\n\r\n    #bwdetailsdialog .close {\r\n        margin-left: auto;\r\n    }\r\n\r\n    #bwdetailsdialog .columnnames {\r\n        background: #ddd;\r\n        color: #888;\r\n        display: flex;\r\n        font-weight: 500;\r\n        padding: 8px 0 8px 0; /* Gelijke padding als .termrow */\r\n        align-items: center;\r\n        border-bottom: 1px solid #eee;\r\n    }\r\n\r\n        #bwdetailsdialog .columnnames span:nth-of-type(1),\r\n        #bwdetailsdialog .termrow .checkbox {\r\n            width: 40px;\r\n            text-align: center;\r\n            flex-shrink: 0;\r\n        }\r\n\r\n        #bwdetailsdialog .columnnames span:nth-of-type(2),\r\n        #bwdetailsdialog .termrow .term {\r\n            flex: 1;\r\n            margin-left: 20px;\r\n            font-weight: 500;\r\n            min-width: 0;\r\n            color: #666;\r\n        }\r\n\r\n    /* Blacklist layout (3 columns after checkbox) */\r\n    #bwdetailsdialog[data-tab=\"blacklist\"] .columnnames span:nth-of-type(3),\r\n    #bwdetailsdialog[data-tab=\"blacklist\"] .termrow .document {\r\n        width: 500px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    #bwdetailsdialog[data-tab=\"blacklist\"] .columnnames span:nth-of-type(4),\r\n    #bwdetailsdialog[data-tab=\"blacklist\"] .termrow .page {\r\n        width: 80px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    /* Whitelist layout (4 columns after checkbox) */\r\n    #bwdetailsdialog[data-tab=\"whitelist\"] .columnnames span:nth-of-type(3),\r\n    #bwdetailsdialog[data-tab=\"whitelist\"] .termrow .description {\r\n        width: 200px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    #bwdetailsdialog[data-tab=\"whitelist\"] .columnnames span:nth-of-type(4),\r\n    #bwdetailsdialog[data-tab=\"whitelist\"] .termrow .document {\r\n        width: 400px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    #bwdetailsdialog[data-tab=\"whitelist\"] .columnnames span:nth-of-type(5),\r\n    #bwdetailsdialog[data-tab=\"whitelist\"] .termrow .page {\r\n        width: 80px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    /* Refusal ground layout (5 columns after checkbox) */\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .columnnames span:nth-of-type(3),\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .termrow .existing-description {\r\n        width: 150px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .columnnames span:nth-of-type(4),\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .termrow .new-description {\r\n        width: 150px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .columnnames span:nth-of-type(5),\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .termrow .document {\r\n        width: 350px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .columnnames span:nth-of-type(6),\r\n    #bwdetailsdialog[data-tab=\"refusalground\"] .termrow .page {\r\n        width: 80px;\r\n        margin-left: 20px;\r\n        color: #666;\r\n        flex-shrink: 0;\r\n    }\r\n\r\n    #bwdetailsdialog .windowbody {\r\n        height: 400px;\r\n        overflow-y: auto;\r\n        padding: 0;\r\n        align-items: normal;\r\n        gap: 0;\r\n    }\r\n\r\n    #bwdetailsdialog .termrow {\r\n        align-items: center;\r\n        display: flex;\r\n        font-size: 12px;\r\n        padding: 8px 0 8px 0; /* Gelijke padding als .columnnames */\r\n        border-bottom: 1px solid #eee;\r\n    }\r\n\r\n        #bwdetailsdialog .termrow:nth-of-type(2n) {\r\n            background: rgba(0,0,0,.05);\r\n        }\r\n\r\n    #bwdetailsdialog .dialog-window {\r\n        width: calc(100vw - 120px);\r\n        height: calc(100vh - 120px);\r\n        max-width: 1200px;\r\n        max-height: 600px;\r\n    }\r\n\r\n    #bwdetailsdialog .search-clear-btn {\r\n        margin-left: -36px;\r\n        z-index: 5;\r\n    }\r\n\r\n    #bwdetailsdialog .close-btn {\r\n        margin-left: auto;\r\n    }\r\n\r\n        #bwdetailsdialog .close-btn .icon {\r\n            width: 36px;\r\n            height: 36px;\r\n        }\r\n\r\n    /* Tabs header */\r\n    #bwdetailsdialog .tabs-header {\r\n        background: transparent;\r\n        padding-bottom: 10px;\r\n    }\r\n\r\n    /* Pagination styles */\r\n    #bwdetailsdialog .pagination-container {\r\n        display: flex;\r\n        justify-content: center;\r\n        padding: 10px 16px;\r\n        background: #f8f9fa;\r\n        border-top: 1px solid #dee2e6;\r\n    }\r\n\r\n    #bwdetailsdialog .pagination-controls {\r\n        display: flex;\r\n        align-items: center;\r\n        margin-right: 180px;\r\n        color: #666;\r\n    }\r\n\r\n    #bwdetailsdialog .pagination-btn {\r\n        width: 32px;\r\n        height: 32px;\r\n        border-radius: 16px;\r\n    }\r\n\r\n        #bwdetailsdialog .pagination-btn .icon {\r\n            width: 16px;\r\n            height: 16px;\r\n            color: #475F7B;\r\n            cursor: pointer;\r\n        }\r\n\r\n    #bwdetailsdialog .page-display {\r\n        color: #666;\r\n        cursor: pointer;\r\n        font-size: 12px;\r\n        margin: 0 8px;\r\n        cursor: pointer;\r\n    }\r\n\r\n    #bwdetailsdialog .page-input {\r\n        width: 60px;\r\n        height: 24px;\r\n        font-size: 12px;\r\n        margin: 0 8px;\r\n        text-align: center;\r\n        border: 1px solid #ccc;\r\n        border-radius: 4px;\r\n    }\r\n\r\n    #bwdetailsdialog .page-size-container {\r\n        margin-right: 16px;\r\n    }\r\n\r\n    #bwdetailsdialog .page-size-select {\r\n        font-size: 12px;\r\n        height: 24px;\r\n        border: 1px solid #ccc;\r\n        border-radius: 4px;\r\n        margin-right: 5px;\r\n        cursor: pointer;\r\n    }\r\n\r\n    #bwdetailsdialog .items-count {\r\n        color: #666;\r\n        font-size: 12px;\r\n    }\r\n</style>\r\n\r\n");

            // The integer passed to each builder call is a fixed sequence number for that call
            // site, which Blazor's diff uses to match frames between renders. Loop bodies reuse
            // the same numbers on each iteration by design. New calls need fresh numbers that keep
            // increasing through the method.
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "id", "bwdetailsdialog");
            // Sets the tab key read by the style block's [data-tab=...] selectors. It must stay
            // one of the three strings used by the tabs, or no per-tab column widths apply.
            builder.AddAttribute(3, "data-tab", ActiveTab);
            // The dialog shows only when the dialog view model exists and its IsVisible is true.
            // When hidden, the markup stays in the tree with display none rather than being left
            // out, so the component and its ActiveTab and SearchText survive between openings.
            bool isVisible = ViewModel.BwListingChangesDetailsDialogVm != null && ViewModel.BwListingChangesDetailsDialogVm.IsVisible;
            builder.AddAttribute(4, "class", "k-dialog-wrapper " + (isVisible ? "popupvisible" : ""));
            builder.AddAttribute(5, "style", "display: " + (isVisible ? "block" : "none") + ";");

            // Captured once per render and nullable. The reads below use ?. with ?? 0, ?? false or
            // an empty sequence, so a missing dialog view model renders an empty dialog with zero
            // counts.
            var dialogVm = ViewModel?.BwListingChangesDetailsDialogVm;

            builder.AddMarkupContent(6, "<div class=\"k-overlay\"></div>\r\n    ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "k-window k-centered dialog-window");

            // Header with title, search and close button
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "windowheader");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "title");
            // L is the injected IStringLocalizer<ZoneSelectionBatch>. Casting its result to string
            // gives the localized text, or the key itself when no resource is found. The count in
            // parentheses after the title comes from GetSelectedCount, with 0 when there is no
            // dialog view model.
            builder.AddContent(13, (string)L["BwListingChangesDetails_Title"]);
            builder.AddContent(14, " ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "count");
            builder.AddContent(17, "(");
            builder.AddContent(18, dialogVm?.GetSelectedCount() ?? 0);
            builder.AddContent(19, ")");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(20, "\r\n\r\n            ");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "search");
            // The text input receives SearchText as its value and UpdateOn Input. Its ValueChanged
            // callback wraps the new string in a ChangeEventArgs, so typing goes through the same
            // reset-to-first-page and recount path as OnSearchInput.
            builder.OpenComponent<EvviviaTextInput>(23);
            builder.AddComponentParameter(24, "Value", SearchText);
            builder.AddComponentParameter(25, "Placeholder", (string)L["BwListingChangesDetails_Search_Placeholder"]);
            builder.AddComponentParameter(26, "Search", true);
            builder.AddComponentParameter(27, "UpdateOn", EvviviaUpdateOn.Input);
            builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => OnSearchInput(new ChangeEventArgs { Value = value })));
            builder.CloseComponent();
            // The clear button appears only when the search holds non-whitespace text. A
            // whitespace-only search shows no button but is still passed unchanged to every filter
            // call.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "class", "iconbutton icongrey search-clear-btn");
                builder.AddAttribute(31, "title", (string)L["BwListingChangesDetails_Button_Clear"]);
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
                builder.AddMarkupContent(33, "<svg class=\"icon\"><use xlink:href=\"#icon-clear\"></use></svg>");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(34, "\r\n\r\n            ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "close");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "iconbutton btnwindowclose close-btn");
            builder.AddAttribute(39, "title", (string)L["BwListingChangesDetails_Button_Close"]);
            // Both this header button and the Cancel button in the footer call CloseDialog, which
            // only clears IsVisible.
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.AddMarkupContent(41, "<svg class=\"icon\"><use xlink:href=\"#icon-windowclose\"></use></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Tabs
            builder.AddMarkupContent(42, "\r\n\r\n        <div class=\"hl\"></div>\r\n\r\n        ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "windowheader tabsheader tabs-header");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "tabs");

            builder.OpenElement(47, "div");
            // A tab gets the "active" class when ActiveTab equals its key. Its label shows
            // GetCurrentTotalCount for that tab with the current SearchText, so the counts on
            // inactive tabs also reflect the search. For example, a search leaving 3 whitelist and
            // 0 blacklist rows shows "(3)" and "(0)".
            builder.AddAttribute(48, "class", "tab " + (ActiveTab == "whitelist" ? "active" : ""));
            // The lambda passes a literal tab key. SetActiveTab stores it and resets paging, so
            // the three keys used here must match the strings compared in the header and body
            // branches and in the CSS.
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab("whitelist")));
            builder.AddContent(50, (string)L["BwListingChangesDetails_Tab_RedactEverywhere"]);
            builder.AddContent(51, " (");
            builder.AddContent(52, dialogVm?.GetCurrentTotalCount("whitelist", SearchText) ?? 0);
            builder.AddMarkupContent(53, ")\r\n                ");
            builder.CloseElement();

            builder.AddMarkupContent(54, "\r\n                ");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "tab " + (ActiveTab == "blacklist" ? "active" : ""));
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab("blacklist")));
            builder.AddContent(58, (string)L["BwListingChangesDetails_Tab_PublicEverywhere"]);
            builder.AddContent(59, " (");
            builder.AddContent(60, dialogVm?.GetCurrentTotalCount("blacklist", SearchText) ?? 0);
            builder.AddMarkupContent(61, ")\r\n                ");
            builder.CloseElement();

            builder.AddMarkupContent(62, "\r\n                ");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "tab " + (ActiveTab == "refusalground" ? "active" : ""));
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab("refusalground")));
            builder.AddContent(66, (string)L["BwListingChangesDetails_Tab_RefusalGround"]);
            builder.AddContent(67, " (");
            builder.AddContent(68, dialogVm?.GetCurrentTotalCount("refusalground", SearchText) ?? 0);
            builder.AddMarkupContent(69, ")\r\n                ");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Column names
            builder.AddMarkupContent(70, "\r\n\r\n        ");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "columnnames");
            // The header branch follows ActiveTab. Any value other than "blacklist" or
            // "refusalground", including the default "whitelist", falls to the else branch. The
            // row body uses the same tests, so header and rows always describe the same tab.
            if (ActiveTab == "blacklist")
            {
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "select");
                builder.OpenComponent<EvviviaCheckbox>(75);
                builder.AddComponentParameter(76, "AriaLabel", (string)L["BwListingChangesDetails_Button_Apply"]);
                // The select-all box reflects IsAllBlacklistSelected for the current search text,
                // and its callback passes the same text to ToggleAllBlacklist. Reading and
                // toggling therefore work over the same filtered set.
                builder.AddComponentParameter(77, "Value", dialogVm?.IsAllBlacklistSelected(SearchText) ?? false);
                builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => ToggleAllBlacklist(value)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(79, "span");
                builder.AddContent(80, (string)L["BwListingChangesDetails_Column_Term"]);
                builder.CloseElement();
                builder.AddMarkupContent(81, "\r\n                ");
                builder.OpenElement(82, "span");
                builder.AddContent(83, (string)L["BwListingChangesDetails_Column_Document"]);
                builder.CloseElement();
                builder.AddMarkupContent(84, "\r\n                ");
                builder.OpenElement(85, "span");
                builder.AddContent(86, (string)L["BwListingChangesDetails_Column_Page"]);
                builder.CloseElement();
            }
            else if (ActiveTab == "refusalground")
            {
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "select");
                builder.OpenComponent<EvviviaCheckbox>(89);
                builder.AddComponentParameter(90, "AriaLabel", (string)L["BwListingChangesDetails_Button_Apply"]);
                // Follows the blacklist pattern with the refusal-ground queries. The four spans
                // after the checkbox map through nth-of-type(3) to nth-of-type(6) onto the
                // existing-description, new-description, document and page cells.
                builder.AddComponentParameter(91, "Value", dialogVm?.IsAllRefusalGroundSelected(SearchText) ?? false);
                builder.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => ToggleAllRefusalGround(value)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(93, "span");
                builder.AddContent(94, (string)L["BwListingChangesDetails_Column_Term"]);
                builder.CloseElement();
                builder.AddMarkupContent(95, "\r\n                ");
                builder.OpenElement(96, "span");
                builder.AddContent(97, (string)L["BwListingChangesDetails_Column_Existing"]);
                builder.CloseElement();
                builder.AddMarkupContent(98, "\r\n                ");
                builder.OpenElement(99, "span");
                builder.AddContent(100, (string)L["BwListingChangesDetails_Column_New"]);
                builder.CloseElement();
                builder.AddMarkupContent(101, "\r\n                ");
                builder.OpenElement(102, "span");
                builder.AddContent(103, (string)L["BwListingChangesDetails_Column_Document"]);
                builder.CloseElement();
                builder.AddMarkupContent(104, "\r\n                ");
                builder.OpenElement(105, "span");
                builder.AddContent(106, (string)L["BwListingChangesDetails_Column_Page"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(107, "span");
                builder.AddAttribute(108, "class", "select");
                builder.OpenComponent<EvviviaCheckbox>(109);
                builder.AddComponentParameter(110, "AriaLabel", (string)L["BwListingChangesDetails_Button_Apply"]);
                // This branch serves "whitelist" and any other tab value. Its select-all box reads
                // IsAllWhitelistSelected and writes through ToggleAllWhitelist, both with the
                // current search text.
                builder.AddComponentParameter(111, "Value", dialogVm?.IsAllWhitelistSelected(SearchText) ?? false);
                builder.AddComponentParameter(112, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => ToggleAllWhitelist(value)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(113, "span");
                builder.AddContent(114, (string)L["BwListingChangesDetails_Column_Term"]);
                builder.CloseElement();
                builder.AddMarkupContent(115, "\r\n                ");
                builder.OpenElement(116, "span");
                // The third header span shares its CSS width (200px) with the .description cell in
                // the whitelist rows. The label shown is the RefusalGround resource, while the
                // cell shows DescriptionValue.
                builder.AddContent(117, (string)L["BwListingChangesDetails_Column_RefusalGround"]);
                builder.CloseElement();
                builder.AddMarkupContent(118, "\r\n                ");
                builder.OpenElement(119, "span");
                builder.AddContent(120, (string)L["BwListingChangesDetails_Column_Document"]);
                builder.CloseElement();
                builder.AddMarkupContent(121, "\r\n                ");
                builder.OpenElement(122, "span");
                builder.AddContent(123, (string)L["BwListingChangesDetails_Column_Page"]);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Rows of the active tab
            builder.AddMarkupContent(124, "\r\n\r\n        ");
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "windowbody");
            if (ActiveTab == "blacklist")
            {
                // Only the current page of rows is rendered, taken from the paged query for the
                // active tab and the search text. A null dialog view model yields an empty
                // sequence instead of throwing.
                foreach (var change in dialogVm?.GetPaginatedBlacklistChanges(SearchText) ?? Enumerable.Empty<BwListingChange>())
                {
                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "termrow");
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "checkbox");
                    builder.OpenComponent<EvviviaCheckbox>(131);
                    builder.AddComponentParameter(132, "AriaLabel", change.Term);
                    builder.AddComponentParameter(133, "Value", change.IsSelected);
                    // Since C# 5 the foreach variable is fresh on each iteration, so each row's
                    // lambda captures its own change. OnCheckboxChanged writes IsSelected on
                    // exactly the object this row was rendered from.
                    builder.AddComponentParameter(134, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnCheckboxChanged(change, value)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(135, "\r\n                        ");
                    builder.OpenElement(136, "div");
                    builder.AddAttribute(137, "class", "term");
                    builder.AddContent(138, change.Term);
                    builder.CloseElement();
                    builder.AddMarkupContent(139, "\r\n                        ");
                    builder.OpenElement(140, "div");
                    builder.AddAttribute(141, "class", "document");
                    builder.AddContent(142, change.DocumentName);
                    builder.CloseElement();
                    builder.AddMarkupContent(143, "\r\n                        ");
                    builder.OpenElement(144, "div");
                    builder.AddAttribute(145, "class", "page");
                    // PageNumber here is the row's page within its document, unrelated to the
                    // dialog's paging PageNumber used in the footer.
                    builder.AddContent(146, change.PageNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else if (ActiveTab == "refusalground")
            {
                // Refusal-ground rows show both ExistingDescriptionValue and NewDescriptionValue
                // side by side. Their class names must match the refusalground CSS rules for the
                // columns to align with the five header spans.
                foreach (var change in dialogVm?.GetPaginatedRefusalGroundChanges(SearchText) ?? Enumerable.Empty<BwListingChange>())
                {
                    builder.OpenElement(147, "div");
                    builder.AddAttribute(148, "class", "termrow");
                    builder.OpenElement(149, "div");
                    builder.AddAttribute(150, "class", "checkbox");
                    builder.OpenComponent<EvviviaCheckbox>(151);
                    builder.AddComponentParameter(152, "AriaLabel", change.Term);
                    builder.AddComponentParameter(153, "Value", change.IsSelected);
                    builder.AddComponentParameter(154, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnCheckboxChanged(change, value)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(155, "\r\n                        ");
                    builder.OpenElement(156, "div");
                    builder.AddAttribute(157, "class", "term");
                    builder.AddContent(158, change.Term);
                    builder.CloseElement();
                    builder.AddMarkupContent(159, "\r\n                        ");
                    builder.OpenElement(160, "div");
                    builder.AddAttribute(161, "class", "existing-description");
                    builder.AddContent(162, change.ExistingDescriptionValue);
                    builder.CloseElement();
                    builder.AddMarkupContent(163, "\r\n                        ");
                    builder.OpenElement(164, "div");
                    builder.AddAttribute(165, "class", "new-description");
                    builder.AddContent(166, change.NewDescriptionValue);
                    builder.CloseElement();
                    builder.AddMarkupContent(167, "\r\n                        ");
                    builder.OpenElement(168, "div");
                    builder.AddAttribute(169, "class", "document");
                    builder.AddContent(170, change.DocumentName);
                    builder.CloseElement();
                    builder.AddMarkupContent(171, "\r\n                        ");
                    builder.OpenElement(172, "div");
                    builder.AddAttribute(173, "class", "page");
                    builder.AddContent(174, change.PageNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // Whitelist rows, also used for any unrecognized ActiveTab value. They show a
                // single DescriptionValue in place of the existing and new pair of the
                // refusal-ground tab.
                foreach (var change in dialogVm?.GetPaginatedWhitelistChanges(SearchText) ?? Enumerable.Empty<BwListingChange>())
                {
                    builder.OpenElement(175, "div");
                    builder.AddAttribute(176, "class", "termrow");
                    builder.OpenElement(177, "div");
                    builder.AddAttribute(178, "class", "checkbox");
                    builder.OpenComponent<EvviviaCheckbox>(179);
                    builder.AddComponentParameter(180, "AriaLabel", change.Term);
                    builder.AddComponentParameter(181, "Value", change.IsSelected);
                    builder.AddComponentParameter(182, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => OnCheckboxChanged(change, value)));
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(183, "\r\n                        ");
                    builder.OpenElement(184, "div");
                    builder.AddAttribute(185, "class", "term");
                    builder.AddContent(186, change.Term);
                    builder.CloseElement();
                    builder.AddMarkupContent(187, "\r\n                        ");
                    builder.OpenElement(188, "div");
                    builder.AddAttribute(189, "class", "description");
                    builder.AddContent(190, change.DescriptionValue);
                    builder.CloseElement();
                    builder.AddMarkupContent(191, "\r\n                        ");
                    builder.OpenElement(192, "div");
                    builder.AddAttribute(193, "class", "document");
                    builder.AddContent(194, change.DocumentName);
                    builder.CloseElement();
                    builder.AddMarkupContent(195, "\r\n                        ");
                    builder.OpenElement(196, "div");
                    builder.AddAttribute(197, "class", "page");
                    builder.AddContent(198, change.PageNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // Footer with pagination and buttons
            builder.AddMarkupContent(199, "\r\n\r\n        <div class=\"hl\"></div>\r\n\r\n        ");
            builder.OpenElement(200, "div");
            builder.AddAttribute(201, "class", "windowfooter");
            // Paging controls render only when a dialog view model exists. The Cancel and Apply
            // buttons after this block render in either case.
            if (dialogVm != null)
            {
                builder.OpenElement(202, "div");
                builder.AddAttribute(203, "class", "pagination-controls");

                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "class", "iconbutton pagination-btn");
                // The footer treats PageNumber as zero-based: it disables this button at 0 and
                // displays PageNumber + 1. GoToPage, however, is passed one-based targets: 1 for
                // the first page and TotalPages + 1 for the last.
                builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(1)));
                // Blazor omits a boolean attribute whose value is false. The disabled attribute is
                // present only on the first page, where PageNumber is 0.
                builder.AddAttribute(207, "disabled", dialogVm.PageNumber == 0);
                builder.AddAttribute(208, "title", (string)L["Button_Page_First_ToolTip"]);
                builder.AddMarkupContent(209, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowdoubleleft\"></use></svg>");
                builder.CloseElement();

                builder.AddMarkupContent(210, "\r\n                    ");
                builder.OpenElement(211, "button");
                builder.AddAttribute(212, "class", "iconbutton pagination-btn");
                builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousPage));
                builder.AddAttribute(214, "disabled", dialogVm.PageNumber == 0);
                builder.AddAttribute(215, "title", (string)L["Button_Page_Previous_ToolTip"]);
                builder.AddMarkupContent(216, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowleft\"></use></svg>");
                builder.CloseElement();

                // IsEditingPage switches between a clickable "Page x/y" label and a numeric input.
                // With PageNumber 0 and TotalPages 4, the label reads "Page 1/5", so TotalPages
                // acts as the zero-based index of the last page.
                if (!dialogVm.IsEditingPage)
                {
                    builder.OpenElement(217, "div");
                    builder.AddAttribute(218, "class", "page-display");
                    builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EnablePageEdit));
                    builder.AddContent(220, (string)L["Pagination_Page"]);
                    builder.AddContent(221, " ");
                    builder.AddContent(222, dialogVm.PageNumber + 1);
                    builder.AddContent(223, "/");
                    builder.AddContent(224, dialogVm.TotalPages + 1);
                    builder.CloseElement();
                }
                else
                {
                    // The min and max attributes limit only the browser's number spinner. Enter,
                    // blur and Escape in the handlers below decide when the typed value is
                    // submitted or dropped.
                    builder.OpenElement(225, "input");
                    builder.AddAttribute(226, "type", "number");
                    builder.AddAttribute(227, "min", "1");
                    builder.AddAttribute(228, "max", dialogVm.TotalPages + 1);
                    builder.AddAttribute(229, "class", "page-input");
                    builder.AddAttribute(230, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandlePageInputKeyDown));
                    builder.AddAttribute(231, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, SubmitPageEdit));
                    // The value is formatted with the invariant culture, and the binder below
                    // parses with the same culture. Digits therefore round-trip the same whatever
                    // the user's locale.
                    builder.AddAttribute(232, "value", BindConverter.FormatValue(dialogVm.InputPage, CultureInfo.InvariantCulture));
                    // The binder writes each parsed keystroke into InputPage, which SubmitPageEdit
                    // later reads. SetUpdatesAttributeName("value") tells the renderer this
                    // handler updates the value attribute, so re-renders during typing do not
                    // overwrite the text in the box.
                    builder.AddAttribute(233, "oninput", EventCallback.Factory.CreateBinder(this, (int value) => ViewModel.BwListingChangesDetailsDialogVm.InputPage = value, dialogVm.InputPage, CultureInfo.InvariantCulture));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }

                builder.OpenElement(234, "button");
                builder.AddAttribute(235, "class", "iconbutton pagination-btn");
                builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
                // Next and Last are disabled when PageNumber equals TotalPages, which is the last
                // page. With a single page, TotalPages is 0 and all four buttons are disabled
                // together.
                builder.AddAttribute(237, "disabled", dialogVm.PageNumber == dialogVm.TotalPages);
                builder.AddAttribute(238, "title", (string)L["Button_Page_Next_ToolTip"]);
                builder.AddMarkupContent(239, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowright\"></use></svg>");
                builder.CloseElement();

                builder.AddMarkupContent(240, "\r\n                    ");
                builder.OpenElement(241, "button");
                builder.AddAttribute(242, "class", "iconbutton pagination-btn");
                // TotalPages is read from ViewModel when the click happens, not from the dialogVm
                // captured at render time. The target is the last page in the one-based numbering
                // that GoToPage receives.
                builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPage(ViewModel.BwListingChangesDetailsDialogVm.TotalPages + 1)));
                builder.AddAttribute(244, "disabled", dialogVm.PageNumber == dialogVm.TotalPages);
                builder.AddAttribute(245, "title", (string)L["Button_Page_Last_ToolTip"]);
                builder.AddMarkupContent(246, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowdoubleright\"></use></svg>");
                builder.CloseElement();

                builder.AddMarkupContent(247, "\r\n\r\n                    \r\n                    ");
                builder.OpenElement(248, "div");
                builder.AddAttribute(249, "class", "page-size-container");
                builder.OpenElement(250, "select");
                builder.AddAttribute(251, "class", "page-size-select");
                builder.AddAttribute(252, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPageSizeChanged));
                // Each entry of PageSizes becomes an option. Only the option equal to the current
                // PageSize gets the selected attribute, because Blazor drops selected when it is
                // false. OnPageSizeChanged parses the chosen option's value.
                foreach (int size in dialogVm.PageSizes)
                {
                    builder.OpenElement(253, "option");
                    builder.AddAttribute(254, "value", size);
                    builder.AddAttribute(255, "selected", size == dialogVm.PageSize);
                    builder.AddContent(256, size);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(257, "\r\n                        ");
                builder.OpenElement(258, "span");
                builder.AddContent(259, (string)L["Pagination_PerPage"]);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(260, "\r\n                    ");
                builder.OpenElement(261, "div");
                builder.AddAttribute(262, "class", "items-count");
                // Shows the filtered total for the active tab, the same number as in that tab's
                // header label.
                builder.AddContent(263, dialogVm.GetCurrentTotalCount(ActiveTab, SearchText));
                builder.AddContent(264, " ");
                builder.AddContent(265, (string)L["Pagination_Results"]);
                builder.CloseElement();

                builder.CloseElement();
            }

            // Cancel goes through CloseDialog and only hides the dialog. IsSelected flags, search
            // text, tab and page stay as they are for the next opening.
            builder.OpenComponent<EvviviaButton>(266);
            builder.AddComponentParameter(267, "ButtonText", (string)L["Button_Cancel"]);
            builder.AddComponentParameter(268, "OnButtonClick", EventCallback.Factory.Create(this, CloseDialog));
            builder.AddComponentParameter(269, "Variant", EvviviaVariant.Secondary);
            builder.CloseComponent();
            builder.AddMarkupContent(270, "\r\n            ");
            builder.OpenComponent<EvviviaButton>(271);
            // The Apply label carries the same selected count as the title. The click hands off to
            // ApplySelectedChanges, which delegates entirely to the parent page view model.
            builder.AddComponentParameter(272, "ButtonText", (string)L["BwListingChangesDetails_Button_Apply"] + " (" + (dialogVm?.GetSelectedCount() ?? 0) + ")");
            builder.AddComponentParameter(273, "OnButtonClick", EventCallback.Factory.Create(this, ApplySelectedChanges));
            builder.AddComponentParameter(274, "Variant", EvviviaVariant.Primary);
            builder.CloseComponent();

            // These three closes end the footer, the dialog window and the root div. Every
            // OpenElement earlier has a matching CloseElement, which keeps the elements nested
            // correctly.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Called when parameters are set.
        /// </summary>
        protected override void OnParametersSet()
        {
            // Runs each time the parent passes parameters. While the dialog is visible, it
            // reapplies InitializePagination on every such pass. The StateHasChanged calls in this
            // component's own handlers do not rerun this method, so paging changes made inside the
            // dialog are not reset by them.
            base.OnParametersSet();
            if (ViewModel?.BwListingChangesDetailsDialogVm != null && ViewModel.BwListingChangesDetailsDialogVm.IsVisible)
            {
                // Hidden dialogs skip initialization, so paging is set up when the parent renders
                // the component with IsVisible already true.
                InitializePagination();
            }
        }

        /// <summary>
        /// Initializes the pagination.
        /// </summary>
        private void InitializePagination()
        {
            if (ViewModel?.BwListingChangesDetailsDialogVm != null)
            {
                // The view model's own InitializePagination runs first. The total count is then
                // recomputed for the tab and search text this component holds, since only the
                // component owns those two values.
                ViewModel.BwListingChangesDetailsDialogVm.InitializePagination();
                ViewModel.BwListingChangesDetailsDialogVm.UpdateTotalCount(ActiveTab, SearchText);
            }
        }

        /// <summary>
        /// Sets the active tab.
        /// </summary>
        /// <param name="tab">The tab to set as active.</param>
        private void SetActiveTab(string tab)
        {
            // The tab is assigned before UpdateTotalCount so the count is taken for the newly
            // chosen tab. If there is no dialog view model, only the tab changes.
            ActiveTab = tab;

            // Reset to first page when switching tabs
            if (ViewModel?.BwListingChangesDetailsDialogVm != null)
            {
                // A page index valid in the old tab may lie past the end of the new tab. For
                // example, page 4 of a 5-page whitelist does not exist in a blacklist that fits on
                // one page, so paging restarts at the first page.
                ViewModel.BwListingChangesDetailsDialogVm.ResetToFirstPage();
                ViewModel.BwListingChangesDetailsDialogVm.UpdateTotalCount(ActiveTab, SearchText);
            }

            // Re-renders so the data-tab attribute, column headers, rows and footer all switch to
            // the new tab together.
            StateHasChanged();
        }

        /// <summary>
        /// Handles the search input event.
        /// </summary>
        /// <param name="e">The change event arguments.</param>
        private void OnSearchInput(ChangeEventArgs e)
        {
            // A null value becomes an empty string, so the filter calls never receive null search
            // text.
            SearchText = e.Value?.ToString() ?? "";

            // Reset to first page when searching
            if (ViewModel?.BwListingChangesDetailsDialogVm != null)
            {
                // Narrowing the search can shrink the page count. With page size 10, sitting on
                // the third page and typing a term that matches 5 rows would leave nothing to
                // show, so paging restarts before the total is recounted.
                ViewModel.BwListingChangesDetailsDialogVm.ResetToFirstPage();
                ViewModel.BwListingChangesDetailsDialogVm.UpdateTotalCount(ActiveTab, SearchText);
            }

            // Re-renders so the input value, the clear button, the three tab counts, the rows and
            // the results count reflect the new search text.
            StateHasChanged();
        }

        /// <summary>
        /// Clears the search text.
        /// </summary>
        private void ClearSearch()
        {
            // Mirrors OnSearchInput with empty text. On the next render the text input receives
            // the empty value and the clear button disappears.
            SearchText = "";

            // Reset to first page when clearing search
            if (ViewModel?.BwListingChangesDetailsDialogVm != null)
            {
                // Clearing widens the result set, so paging restarts at the first page and the
                // total is recounted with the empty filter.
                ViewModel.BwListingChangesDetailsDialogVm.ResetToFirstPage();
                ViewModel.BwListingChangesDetailsDialogVm.UpdateTotalCount(ActiveTab, SearchText);
            }

            StateHasChanged();
        }

        /// <summary>
        /// Toggles the selection of all blacklist items.
        /// </summary>
        /// <param name="isSelected">A value indicating whether to select all items.</param>
        private void ToggleAllBlacklist(bool isSelected)
        {
            // The current search text goes along with the toggle, letting the view model limit
            // select-all to the rows matching the visible filter, as IsAllBlacklistSelected does
            // when reading.
            ViewModel?.BwListingChangesDetailsDialogVm?.ToggleAllBlacklist(isSelected, SearchText);
            StateHasChanged();
        }

        /// <summary>
        /// Toggles the selection of all whitelist items.
        /// </summary>
        /// <param name="isSelected">A value indicating whether to select all items.</param>
        private void ToggleAllWhitelist(bool isSelected)
        {
            // Whitelist counterpart of ToggleAllBlacklist, also filtered by the current search
            // text.
            ViewModel?.BwListingChangesDetailsDialogVm?.ToggleAllWhitelist(isSelected, SearchText);
            StateHasChanged();
        }

        /// <summary>
        /// Toggles the selection of all refusal ground items.
        /// </summary>
        /// <param name="isSelected">A value indicating whether to select all items.</param>
        private void ToggleAllRefusalGround(bool isSelected)
        {
            // Refusal-ground counterpart of ToggleAllBlacklist, also filtered by the current
            // search text.
            ViewModel?.BwListingChangesDetailsDialogVm?.ToggleAllRefusalGround(isSelected, SearchText);
            StateHasChanged();
        }

        /// <summary>
        /// Closes the dialog.
        /// </summary>
        private void CloseDialog()
        {
            // Closing only clears IsVisible. Selections, search text, active tab and page state
            // are kept, and are shown again on the next opening, subject to OnParametersSet
            // reinitializing paging.
            if (ViewModel?.BwListingChangesDetailsDialogVm != null)
            {
                ViewModel.BwListingChangesDetailsDialogVm.IsVisible = false;
            }
        }

        /// <summary>
        /// Applies the selected changes.
        /// </summary>
        private void ApplySelectedChanges()
        {
            // Apply is handled entirely by the parent page view model. Nothing in this method
            // hides the dialog or clears the selection.
            ViewModel?.HandleBwListingChangesDetails();
        }

        /// <summary>
        /// Handles checkbox changes.
        /// </summary>
        /// <param name="change">The change.</param>
        /// <param name="isSelected">A value indicating whether the change is selected.</param>
        private void OnCheckboxChanged(BwListingChange change, bool isSelected)
        {
            // The flag is written directly onto the row object. On the next render,
            // GetSelectedCount, the select-all checkbox and the Apply label read the updated
            // selection.
            change.IsSelected = isSelected;
            StateHasChanged();
        }

        /// <summary>
        /// Navigates to the specified page.
        /// </summary>
        /// <param name="page">The page number.</param>
        private void GoToPage(int page)
        {
            // Called with a one-based page number: 1 from the First button and TotalPages + 1 from
            // the Last button.
            ViewModel?.BwListingChangesDetailsDialogVm?.GoToPage(page);
            StateHasChanged();
        }

        /// <summary>
        /// Goes to the previous page.
        /// </summary>
        private void PreviousPage()
        {
            // The Previous button is disabled on the first page, so this is reached only when
            // PageNumber is above 0.
            ViewModel?.BwListingChangesDetailsDialogVm?.PreviousPage();
            StateHasChanged();
        }

        /// <summary>
        /// Goes to the next page.
        /// </summary>
        private void NextPage()
        {
            // The Next button is disabled when PageNumber equals TotalPages, so this is reached
            // only before the last page.
            ViewModel?.BwListingChangesDetailsDialogVm?.NextPage();
            StateHasChanged();
        }

        /// <summary>
        /// Enables page editing.
        /// </summary>
        private void EnablePageEdit()
        {
            // Sets the view model's edit mode. The next render then swaps the page label for the
            // numeric input bound to InputPage.
            ViewModel?.BwListingChangesDetailsDialogVm?.EnablePageEdit();
            StateHasChanged();
        }

        /// <summary>
        /// Handles the page input key down event.
        /// </summary>
        /// <param name="e">The keyboard event arguments.</param>
        private void HandlePageInputKeyDown(KeyboardEventArgs e)
        {
            // Enter submits in the same way as leaving the field. Escape calls CancelPageEdit.
            // Other keys do nothing here, and typed digits reach InputPage through the oninput
            // binder.
            if (e.Key == "Enter")
            {
                SubmitPageEdit();
            }
            else if (e.Key == "Escape")
            {
                ViewModel?.BwListingChangesDetailsDialogVm?.CancelPageEdit();
                StateHasChanged();
            }
        }

        /// <summary>
        /// Submits the page edit.
        /// </summary>
        private void SubmitPageEdit()
        {
            // Submits the InputPage value that the binder has been updating while the user typed,
            // then re-renders so the footer leaves edit mode as the view model decides.
            ViewModel?.BwListingChangesDetailsDialogVm?.SubmitPageEdit();
            StateHasChanged();
        }

        /// <summary>
        /// Handles the page size change event.
        /// </summary>
        /// <param name="e">The change event arguments.</param>
        private void OnPageSizeChanged(ChangeEventArgs e)
        {
            // The value arrives as the selected option's text, which the options set from
            // PageSizes integers. If parsing fails, nothing changes and no render is requested.
            if (int.TryParse(e.Value?.ToString(), out int newSize))
            {
                ViewModel?.BwListingChangesDetailsDialogVm?.ChangePageSize(newSize);
                StateHasChanged();
            }
        }

        /// <summary>
        /// Gets or sets the localizer.
        /// </summary>
        [Inject]
        private Microsoft.Extensions.Localization.IStringLocalizer<ZoneSelectionBatch> L { get; set; }
    }
}
