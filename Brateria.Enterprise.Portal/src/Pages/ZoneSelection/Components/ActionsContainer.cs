/*
 * Renders the zone-selection actions panel from the inherited ViewModel, either as a full-width
 * panel or as a narrow strip of action icons, as chosen by ViewModel.IsActionsMenuExpanded. The
 * full panel stacks a collapsible list of actions, a page-comment navigator, and then one of two
 * sections chosen by ContentSearchVisibility: a document content search with its results grid, or
 * the zones-on-page grid. Clicking an action calls ComposeContextMenuActions, and each sub-item of
 * a selected action calls ImageViewerViewModel.RunContext with its Key. Selection in the zones
 * grid goes through OnSelect, which rewrites the zones' flags and the shared SelectedZonesGrid
 * list, then refreshes actions and raises ViewModel.StateHasChanged; selection in the search grid
 * only sets SelectedSearchResult. The TypeInference helpers build both Telerik grids so that each
 * grid's item type is taken from the data passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.ZoneSelection;
using Brateria.Enterprise.Portal.Data.ZoneSelection.ImageViewerViewModels;
using Telerik.Blazor;
using Telerik.Blazor.Components;
namespace Brateria.Enterprise.Portal.Pages.ZoneSelection.Components
{
    /// <summary>
    /// The attribute only has effect where the component is rendered through authorization-aware
    /// routing or an authorization check that reads it.
    /// </summary>
    [Authorize]
    public class ActionsContainer : ActionsContainerModel
    {
        /// <summary>
        /// Filled in by injection before the first render; the null! initializer only satisfies
        /// nullable analysis.
        /// </summary>
        [Inject] private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = null!;

        /// <summary>
        /// Local view state, not kept on the view model, so it starts expanded again whenever the
        /// component is recreated.
        /// </summary>
        internal bool IsActionsListExpanded { get; set; } = true;
        
        /// <summary>
        /// Builds the whole panel on each render from ViewModel and IsActionsListExpanded. Nothing
        /// here is cached between renders, so a changed flag takes effect at the next render. Every
        /// handler is created with this component as the callback receiver. That is what lets a
        /// click lead to a new render of this component after the handler returns.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // This style element is rendered with the component, so its rules apply to the whole
            // page while the panel is shown. The zones grid rules are scoped by the zonesview
            // class. The k-grid-content and table rules are not scoped and reach every grid and
            // table on the page.
            __builder.AddMarkupContent(0, @"<style>
    .iconaction {
        display: inline-block;
        width: 20px;
        height: 20px;
        stroke-width: 0;
        stroke: currentColor;
        fill: currentColor;
    }

    .actionitem {
        position: relative;
        overflow: visible;
        display: flex;
        flex-direction: row;
        padding-left: 16px;
        padding-top: 8px;
        padding-bottom: 8px;
        align-items: flex-start;
        font-size: 15px;
        width: 100%;
        margin-left: 0px;
    }

        .actionitem:hover {
            background-color: var(--color-strongtransparent);
        }

        .actionitem.expanded {
            background: var(--color-bluedark) !important;
            color: white;
        }

        .actionitem.danger {
            color: var(--color-reddark);
            --color1: var(--color-reddark);
            --color2: var(--color-reddark);
        }

        .actionitem.danger:hover {
            color: var(--color-reddark);
            background-color: rgba(220, 53, 69, 0.1);
            --color1: var(--color-reddark);
            --color2: var(--color-reddark);
        }

        .actionitem.danger.expanded {
            background: var(--color-reddark) !important;
            color: white;
            --color1: white;
            --color2: white;
        }

    .actionitemtext {
        color: var(--color-strong);
        font-size: 14px;
        margin-left: 8px;
    }

        .actionitemtext.expanded {
            color: white;
        }

        .actionitemtext.danger {
            color: var(--color-reddark);
        }

    /*.actionitemtext:hover {
            color: white;
        }   */

    .actionsubitems {
        display: flex;
        flex-direction: column;
        padding-left: 16px;
        padding-top: 4px;
        padding-bottom: 4px;
        align-items: flex-start;
        font-size: 12px;
        color: white;
        background: var(--color-bluedark);
        width: 100%;
    }

        .actionsubitems.danger {
            background: var(--color-reddark);
        }

    .actionsubitem {
        padding: 6px 4px 6px 4px;
        padding-left: 32px;
        width: calc(100% - 5px);
    }

    .pagecommentnav {
        width: 100%;
        display: flex;
        justify-content: space-between;
        align-items: center;
        padding: 4px 14px;
        background-color: var(--color-orangesearchresult);
        color: var(--color-orangedark);
        font-size: 13px;
        font-weight: 600;
    }

        .pagecommentnav .iconbutton {
            width: 28px;
            height: 24px;
            padding: 0;
        }

        .pagecommentnav .icon {
            width: 18px;
            height: 18px;
        }

        .pagecommentnav span {
            color: var(--color-strong);
        }

        .actionsubitem:hover, .actionsubitempopup:hover {
            background-color: #83AAF2;
        }

        .actionsubitems.danger .actionsubitem:hover {
            background-color: rgba(220, 53, 69, 0.8);
        }

        .actionsubitemspopup.danger .actionsubitempopup:hover {
            background-color: rgba(220, 53, 69, 0.8);
        }

    .actionsubitemspopup {
        display: flex;
        flex-direction: column;
        padding: 8px;
        align-items: stretch;
        font-size: 12px;
        color: white;
        background: var(--color-bluedark);
        border-radius: 6px 0px 6px 6px;
        /*width: 100%;*/
        /* Position the tooltip */
        position: absolute;
        z-index: 11;
        top: 0px;
        right: 100%;
        width: max-content;
    }

        .actionsubitemspopup.danger {
            background: var(--color-reddark);
        }

    .actionssubitemspopup.expanded {
        visibility: visible;
    }

    .actionsubitempopup {
        padding: 6px 8px 4px 8px;
        display: inline-flex;
    }

    .actionitemtextpopup {
        color: white;
        font-size: 14px;
        margin-left: 8px;
        margin-bottom: 10px;
        align-self: flex-start;
    }

    .k-grid-content {
        overflow-x: hidden;
    }

    .contentsearchicon {
        width: 32px;
        height: 32px;
        margin-top: -2px;
        margin-right: -5px;
        color: var(--color-reddark);
    }

        .contentsearchicon.green {
            color: var(--color-greendark);
        }

    table {
        border-collapse: collapse;
    }

    div.s {
        /*border: 1px solid var(--color-lightgrey);*/
        background-color: transparent;
        padding: 8px 12px 8px 12px;
    }

    tr.sr {
        /*border: 1px solid var(--color-lightgrey);*/
        background-color: transparent;
        padding: 8px 12px 8px 12px;
    }

    /*hide grid selection color*/
    .zonesview.k-grid td.k-state-selected, .zonesview.k-grid tr.k-state-selected > td {
        background-color: var(--ox-color-bg-muted);
    }

    /*.k-grid td.k-state-selected:hover, .k-grid tr.k-state-selected > td:hover {
        background-color: green;
    }*/

    /*Move padding from td to divs to get full background*/
    .zonesview.k-grid td {
        padding: 0px;
    }

    div.sr-selected {
        background-color: var(--color-greylighttransparent);
        padding: 8px 12px 8px 12px;
        min-height: 36px;
    }

    tr.sr-selected {
        background-color: var(--color-greylighttransparent);
    }

    div.r {
        color: var(--color-reddark);
    }

    div.b {
        color: var(--color-bluedark);
    }

    div.o {
        color: var(--color-orangedark);
    }

    div.oe {
        color: var(--color-orangedark);
        opacity: 0.3;
    }

    div.sr {
        text-decoration: underline;
        text-decoration-color: var(--color-orangedark);
    }

    .actiondivwidth {
        width: 100%;
        display: flex;
        margin: 0px;
        /*padding: 16px;*/
        padding: 12px 14px;
    }

    .gridmain {
        height: 100%;
        overflow: auto;
    }

    .zonesview.k-grid tr.k-alt {
        background: transparent;
    }

    /*https://feedback.telerik.com/blazor/1476226-pressing-down-arrow-at-the-end-of-a-grid-with-pageable-false-and-navigable-true-throws-a-nullreferenceexception*/
    .no-pager .k-pager-wrap {
        display: none;
    }

    /* if you add the no-group-header Class to the grid, the following rule
    will hide the group header so the user cannot change grouping on their own */
        .no-group-header .k-grouping-header {
        display: none;
    }

    .zonesview .k-group-cell {
        width: 1px;
    }

    .zonesview .k-grouping-row td, .zonesview tbody .k-group-cell {
        background-color: var(--ox-color-bg-muted);
    }

    /* if you add the hide-first-x-button Class to the grid, the following rule
    will hide the [x] button from the first group indicator, so if you always keep it as the first one
    the user won't be able to remove it on their own.
    If you remove the :first-of-type pseudoclass, you can remove the [x] buttons from all groups
    */
    /*    .hide-first-x-button .k-grouping-header .k-indicator-container:first-of-type .k-button.k-button-icon.k-bare {
        display: none;
    }*/

    /* .custom-row-colors .k-grid-table .k-master-row {
        background-color: red;
    }

        .custom-row-colors .k-grid-table .k-master-row:hover {
            background-color: pink;
        }

        .custom-row-colors .k-grid-table .k-master-row.k-alt {
            background-color: green;
        }

            .custom-row-colors .k-grid-table .k-master-row.k-alt:hover {
                background-color: cyan;
            }*/


    .zonesview {
        margin-left: -33px;
    }


        .actiondivwidth .iconbutton span {
            margin: 0 6px !important;
        }

    .zonesview.k-grid tr {
        height: auto !important;
        padding: 0;
    }

    .zonesview.k-grid .k-grouping-row td {
        padding: 8px;
    }

    .zonesview.k-grid .k-master-row {
        font-size: 12px;
    }

        .zonesview.k-grid .k-master-row .g {
            min-height: 0 !important;
            padding: 8px !important;
        }

        .zonesview.k-grid .k-master-row:hover {
            cursor: pointer;
        }

        .zonesview.k-grid .k-master-row,
        .zonesview.k-grid .k-master-row:hover,
        .zonesview.k-grid .k-master-row.k-state-selected,
        .zonesview.k-grid .k-master-row.k-state-selected td {
            background: none !important;
        }

            .zonesview.k-grid .k-master-row.k-alt,
            .zonesview.k-grid .k-master-row.k-alt:hover,
            .zonesview.k-grid .k-master-row.k-alt.k-state-selected,
            .zonesview.k-grid .k-master-row.k-alt.k-state-selected td {
                background: #fafafd !important;
            }

            .zonesview.k-grid .k-master-row.k-state-selected .g.sr-selected {
                background: #ddd;
            }
</style>");
            // Two layouts. The expanded panel has the action list, comments, search or zones. The
            // collapsed one is a narrow icon column whose sub-actions open as popups.
            if (ViewModel.IsActionsMenuExpanded)
            {
                // The header is an inline-flex row 250px wide. It holds the localized actions
                // title, then one collapse or expand button beside it.
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "class", "colheader-doc");
                __builder.AddAttribute(3, "style", "width: 250px; display:inline-flex;");
                // The cast takes the localized string's text. AddContent adds it as text, so it is
                // encoded and not read as markup.
                __builder.AddContent(4, (string)L["Actions_Title"]);
                // Both buttons run the same toggle and differ only in icon and tooltip, so the
                // icon always shows what a click will do.
                if (IsActionsListExpanded)
                {
                    // While the list is open, the button shows the expand-less chevron. A click
                    // hides only the action buttons; the header and every section below stay.
                    __builder.OpenElement(5, "button");
                    __builder.AddAttribute(6, "class", "iconbutton icongrey");
                    __builder.AddAttribute(7, "style", "margin: 2px; padding: 0px; width:20px; align-self:flex-end");
                    // The mouse arguments are discarded; only the toggle runs, and it changes
                    // nothing on the view model.
                    __builder.AddAttribute<MouseEventArgs>(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActionsListCollapse()));
                    __builder.AddAttribute(9, "title", (string)L["Button_Actions_Collapse_ToolTip"]);
                    __builder.AddMarkupContent(10, "<svg class=\"icon\"><use xlink:href=\"#icon-expandless\"></use></svg>");
                    __builder.CloseElement();
                }
                else
                {
                    // While the list is closed, the button shows the expand-more chevron. Its
                    // inline style matches the open branch apart from spacing, so the button keeps
                    // its place in the header.
                    __builder.OpenElement(11, "button");
                    __builder.AddAttribute(12, "class", "iconbutton icongrey");
                    __builder.AddAttribute(13, "style", "margin:2px; padding: 0px; width:20px; align-self:flex-end");
                    __builder.AddAttribute<MouseEventArgs>(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActionsListCollapse()));
                    __builder.AddAttribute(15, "title", (string)L["Button_Actions_Expand_ToolTip"]);
                    __builder.AddMarkupContent(16, "<svg class=\"icon\"><use xlink:href=\"#icon-expandmore\"></use></svg>");
                    __builder.CloseElement();
                }
                // Closes the header div, so whichever toggle button was rendered sits inside the
                // header next to the title.
                __builder.CloseElement();
                // A thin separator line. The hl class is not defined in the style block above, so
                // its look comes from elsewhere in the page.
                __builder.AddMarkupContent(17, "<div class=\"hl\"></div>");
                // Only the action buttons and their inline sub-items depend on this flag. The
                // comments navigator and the search or zones section below render in the expanded
                // layout whatever its value.
                if (IsActionsListExpanded)
                {
                    // Every item is rendered whether or not it is enabled; disabled ones stay
                    // visible but inert. Sequence numbers repeat for each item and there is no
                    // key, so Blazor matches buttons to items by position when the list changes.
                    foreach (var item in ViewModel.ActionItems)
                    {
                        // Each action is one button holding an icon and a label. Its inline
                        // sub-items, when shown, follow as a sibling div after the button, not
                        // inside it.
                        __builder.OpenElement(18, "button");
                        // Example: an item that is both danger and selected gets "iconbutton
                        // iconred actionitem danger expanded", which the danger.expanded rule
                        // paints red with white text.
                        __builder.AddAttribute(19, "class", "iconbutton " + (item.IsDanger ? "iconred" : "iconblue") + " actionitem" + (item.IsDanger ? " danger" : "") + (item.IsSelected ? " expanded" : ""));
                        // The tooltip text comes from the item as it is and is not passed through
                        // the localizer.
                        __builder.AddAttribute(20, "title", item.ToolTip);
                        // The foreach variable is fresh on each pass, so each button's handler
                        // gets its own item.
                        __builder.AddAttribute<MouseEventArgs>(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ComposeContextMenuActions(item)));
                        // Blazor leaves the disabled attribute out entirely when the value is
                        // false.
                        __builder.AddAttribute(22, "disabled", !item.IsEnabled);
                        // The svg wrapper is emitted for every item. The switch below only decides
                        // what markup goes inside it.
                        __builder.OpenElement(23, "svg");
                        __builder.AddAttribute(24, "class", "iconaction");
                        // An icon name not listed here gives an empty svg, so the button shows
                        // only its text.
                        switch (item.Icon)
                        {
                            // Each case emits fixed markup that carries the same icon id as its
                            // case label. The item's own Icon string never reaches the markup, so
                            // only these ten names can produce an icon.
                            case "icon-actionsetdisplayvalue":
                                __builder.AddMarkupContent(25, "<use xlink: href=\"#icon-actionsetdisplayvalue\"></use>");
                                break;
                            case "icon-actionwhitelist":
                                __builder.AddMarkupContent(26, "<use xlink: href=\"#icon-actionwhitelist\"></use>");
                                break;
                            case "icon-actionblacklist":
                                __builder.AddMarkupContent(27, "<use xlink: href=\"#icon-actionblacklist\"></use>");
                                break;
                            case "icon-actionextrapolate":
                                __builder.AddMarkupContent(28, "<use xlink: href=\"#icon-actionextrapolate\"></use>");
                                break;
                            case "icon-actiondeletezonesbyvalue":
                                __builder.AddMarkupContent(29, "<use xlink: href=\"#icon-actiondeletezonesbyvalue\"></use>");
                                break;
                            case "icon-actionconfirm":
                                __builder.AddMarkupContent(30, "<use xlink: href=\"#icon-actionconfirm\"></use>");
                                break;
                            case "icon-actionclearallzones":
                                __builder.AddMarkupContent(31, "<use xlink: href=\"#icon-actionclearallzones\"></use>");
                                break;
                            case "icon-actionclearunconf":
                                __builder.AddMarkupContent(32, "<use xlink: href=\"#icon-actionclearunconf\"></use>");
                                break;
                            case "icon-actionundo":
                                __builder.AddMarkupContent(33, "<use xlink: href=\"#icon-actionundo\"></use>");
                                break;
                            // The page comment action gets an icon like the others. Its sub-items,
                            // however, are skipped in this layout by the check after the button.
                            case "icon-actionpagecomment":
                                __builder.AddMarkupContent(34, "<use xlink: href=\"#icon-actionpagecomment\"></use>");
                                break;
                        }
                        // Closes the svg. The label span below is a sibling of the icon inside the
                        // same button.
                        __builder.CloseElement();
                        // The label carries its own class so it can turn white on a selected item
                        // independently of the button colours.
                        __builder.OpenElement(35, "span");
                        // A selected danger item gets only "expanded" here, not "danger". Its text
                        // therefore turns white on the red background instead of red on red.
                        __builder.AddAttribute(36, "class", "actionitemtext" + (item.IsSelected ? " expanded" : "") + (item.IsDanger && !item.IsSelected ? " danger" : ""));
                        // DisplayName is added as text, so it is encoded and any markup characters
                        // in it show literally.
                        __builder.AddContent(37, item.DisplayName);
                        __builder.CloseElement();
                        // Closes the action button. The sub-item list that follows sits outside
                        // the clickable button.
                        __builder.CloseElement();

                        // The page comment action never lists inline sub-items in this layout. The
                        // collapsed layout below has no such check and shows its popup whenever
                        // the item is selected.
                        if (item.IsSelected && item.Name != "PAGECOMMENT")
                        {
                            // Sub-items of the selected action are drawn directly under its
                            // button, inside the list, and stay visible while the item remains
                            // selected.
                            __builder.OpenElement(38, "div");
                            // Takes the danger colouring from the parent item, so the choices of a
                            // danger action sit on the red background and not the blue one.
                            __builder.AddAttribute(39, "class", "actionsubitems" + (item.IsDanger ? " danger" : ""));
                            // If Items is empty, the coloured div is still rendered under the
                            // selected action, with nothing in it. Example: a selected item with
                            // three sub-items gives three spans in the order Items yields them.
                            foreach (var subItem in item.Items)
                            {
                                __builder.OpenElement(40, "span");
                                // The actionsubitem class indents each entry 32px from the left
                                // and highlights it on hover; the danger variant uses a red hover
                                // colour.
                                __builder.AddAttribute(41, "class", "actionsubitem");
                                // Each sub-item passes its own Key to RunContext; the shown name
                                // is only the label.
                                __builder.AddAttribute<MouseEventArgs>(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.ImageViewerViewModel.RunContext(subItem.Key)));
                                // The sub-item's Name is encoded as text, like the action labels.
                                __builder.AddContent(43, subItem.Name);
                                __builder.CloseElement();
                            }
                            // Closes the sub-item container. The outer loop then moves on to the
                            // next action.
                            __builder.CloseElement();
                        }
                    }
                    // Closing separator for the action list. It is skipped together with the list
                    // while the list is collapsed.
                    __builder.AddMarkupContent(44, "<div class=\"hl\"></div>");
                }
                // The comments header is present in the expanded layout whether the search or the
                // zones section is shown below it.
                __builder.OpenElement(45, "div");
                __builder.AddAttribute(46, "class", "colheader-doc");
                __builder.AddAttribute(47, "style", "width: 250px;");
                // Invariant uppercasing keeps the header independent of the user's culture. For
                // example, a Turkish culture would otherwise map "i" to a dotted capital.
                __builder.AddContent(48, L["Comments_Header"].Value.ToUpperInvariant());
                __builder.CloseElement();
                // Separator between the comments header and its navigator row.
                __builder.AddMarkupContent(49, "<div class=\"hl\"></div>");
                // Navigator row for page comments: previous button, counter, next button. The
                // pagecommentnav rule spaces them out across the full width on an orange
                // background.
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "pagecommentnav");
                __builder.OpenElement(52, "button");
                __builder.AddAttribute(53, "class", "iconbutton iconorange");
                // Moving between comments is handled by the view model. The counter in the middle
                // is read from it again at the next render.
                __builder.AddAttribute<MouseEventArgs>(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.SelectPrevPageComment()));
                // Both arrows are disabled only when there are no comments. What happens past the
                // first or last comment is left to the view model.
                __builder.AddAttribute(55, "disabled", ViewModel.PageCommentCount == 0);
                // Fixed icon markup; the arrow is not localized and carries no tooltip.
                __builder.AddMarkupContent(56, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowleft\"></use></svg>");
                __builder.CloseElement();
                __builder.AddMarkupContent(57, "\r\n\r\n        ");
                __builder.OpenElement(58, "span");
                // Renders as "index / count", for example "2 / 5".
                __builder.AddContent(59, ViewModel.PageCommentIndexViewer);
                // The separator is a literal string. Only the two numbers around it come from the
                // view model.
                __builder.AddContent(60, " / ");
                // The count is shown as the raw value from the view model. Example: with no
                // comments it reads "0" after the index, and both arrows are disabled.
                __builder.AddContent(61, ViewModel.PageCommentCount);
                __builder.CloseElement();
                __builder.AddMarkupContent(62, "\r\n\r\n        ");
                __builder.OpenElement(63, "button");
                __builder.AddAttribute(64, "class", "iconbutton iconorange");
                __builder.AddAttribute<MouseEventArgs>(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.SelectNextPageComment()));
                // Uses the same test as the previous arrow, so both arrows are enabled and
                // disabled together.
                __builder.AddAttribute(66, "disabled", ViewModel.PageCommentCount == 0);
                __builder.AddMarkupContent(67, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowright\"></use></svg>");
                __builder.CloseElement();
                __builder.CloseElement();
                // Separator before the section that ContentSearchVisibility chooses.
                __builder.AddMarkupContent(68, "<div class=\"hl\"></div>");
                // The search section and the zones section are exclusive. While content search is
                // visible, the zones grid and its navigation are not rendered at all.
                if (ViewModel.ContentSearchVisibility)
                {
                    // Search section header, with the same 250px width as the other headers.
                    __builder.OpenElement(69, "div");
                    __builder.AddAttribute(70, "class", "colheader-doc");
                    __builder.AddAttribute(71, "style", "width: 250px;");
                    __builder.AddContent(72, (string)L["SearchDocuments_Title"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(73, "\r\n        <div class=\"hl\"></div>\r\n        ");
                    __builder.OpenElement(74, "div");
                    // Flex row that holds the search button, the text input and, when there is
                    // text, the clear button, in that order.
                    __builder.AddAttribute(75, "style", "margin: 16px;display: flex; align-content: stretch;");
                    // The search button awaits SearchContent inside its callback. The component
                    // therefore finishes handling the click only after the search task completes.
                    __builder.OpenComponent<Brateria.Components.Components.EvviviaIconButton.EvviviaIconButton>(76);
                    __builder.AddComponentParameter(77, "Icon", (global::Brateria.Components.Components.Icons.EvviviaIcon)Brateria.Components.Components.Icons.EvviviaIcons.Search);
                    __builder.AddComponentParameter(78, "Label", (string)L["Start_Search_ToolTip"]);
                    __builder.AddComponentParameter(79, "OnClick", (EventCallback)EventCallback.Factory.Create(this, async () => await ViewModel.SearchContent()));
                    // Passes the zero value of the Size type, so the button takes whatever size
                    // that enum value stands for in its component.
                    __builder.AddComponentParameter(80, "Size", default(global::Brateria.Components.Styles.Size));
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(81, "\r\n            ");
                    __builder.OpenElement(82, "div");
                    // The key handler sits on the wrapping div and receives keydown events that
                    // bubble up from the text input inside it.
                    __builder.AddAttribute<KeyboardEventArgs>(83, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchKeyDown));
                    // The text input sits in a wrapping div so that SearchKeyDown sees its key
                    // presses. Value and ValueChanged below bind it to ContentSearchText.
                    __builder.OpenComponent<Brateria.Components.Components.EvviviaTextInput.EvviviaTextInput>(84);
                    __builder.AddComponentParameter(85, "Search", true);
                    __builder.AddComponentParameter(86, "Placeholder", (string)L["Search_Documents_Placeholder"]);
                    // UpdateOn is also passed as its type's zero value. When ValueChanged fires
                    // while typing is therefore left to the input's handling of that value.
                    __builder.AddComponentParameter(87, "UpdateOn", default(global::Brateria.Components.Styles.EvviviaUpdateOn));
                    // Value is read from the view model on each render. Clearing ContentSearchText
                    // elsewhere empties the box at the next render.
                    __builder.AddComponentParameter(88, "Value", (string)ViewModel.ContentSearchText);
                    // Two-way binding: every value the input reports is written straight back to
                    // ContentSearchText.
                    __builder.AddComponentParameter(89, "ValueChanged", (EventCallback<string>)EventCallback.Factory.Create(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ViewModel.ContentSearchText = __value, ViewModel.ContentSearchText)));
                    __builder.CloseComponent();
                    __builder.CloseElement();
                    // The clear button appears only when the text has something other than
                    // whitespace; "   " counts as empty here.
                    if (!string.IsNullOrWhiteSpace(ViewModel.ContentSearchText))
                    {
                        // Clear button for the search text. It sits after the input, inside the
                        // same row.
                        __builder.OpenElement(90, "button");
                        __builder.AddAttribute(91, "class", "iconbutton icongrey");
                        __builder.AddAttribute(92, "title", (string)L["Button_Search_Clear_ToolTip"]);
                        // ClearSearchContent decides what is reset on the view model. This
                        // component only hides the button once the text is blank.
                        __builder.AddAttribute<MouseEventArgs>(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.ClearSearchContent()));
                        __builder.AddMarkupContent(94, "<svg class=\"icon\"><use xlink:href=\"#icon-clear\"></use></svg>");
                        __builder.CloseElement();
                    }
                    // Closes the search row that holds the button, the input and the optional
                    // clear button.
                    __builder.CloseElement();
                    // The result navigator and the results grid below check the same flag, so they
                    // always appear and disappear together.
                    if (ViewModel.ContentSearchResultVisibility)
                    {
                        // Result navigator. Its 245px width and orange background are set inline
                        // here, not by a class in the style block.
                        __builder.OpenElement(95, "div");
                        __builder.AddAttribute(96, "style", "display: flex; width: 245px; justify-content:space-between; align-items:center; padding: 0px 16px 0px 16px; background-color: var(--color-orangesearchresult); margin: 2px;");
                        __builder.OpenElement(97, "button");
                        __builder.AddAttribute(98, "class", "iconbutton iconorange");
                        // Previous and next search results are chosen by the view model. The grid
                        // highlight follows from SelectedSearchResult at the next render.
                        __builder.AddAttribute<MouseEventArgs>(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.SelectPrevSearchResult()));
                        __builder.AddAttribute(100, "title", (string)L["Button_Result_Previous_ToolTip"]);
                        __builder.AddMarkupContent(101, "<svg class=\"icon\" style=\"width: 18px;\"><use xlink:href=\"#icon-arrowleft\"></use></svg>");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(102, "\r\n\r\n                ");
                        __builder.OpenElement(103, "span");
                        // Renders as "current / total", for example "3 / 12".
                        __builder.AddContent(104, ViewModel.ContentSearchIndexViewer);
                        // Same "current / total" form as the comment counter, built from two view
                        // model values around a literal separator.
                        __builder.AddContent(105, " / ");
                        __builder.AddContent(106, ViewModel.ContentSearchCount);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(107, "\r\n\r\n                ");
                        __builder.OpenElement(108, "button");
                        __builder.AddAttribute(109, "class", "iconbutton iconorange");
                        // Moves to the next result through the view model. The grid below is not
                        // told directly; it reads the selection again at the next render.
                        __builder.AddAttribute<MouseEventArgs>(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.SelectNextSearchResult()));
                        __builder.AddAttribute(111, "title", (string)L["Button_Result_Next_ToolTip"]);
                        __builder.AddMarkupContent(112, "<svg class=\"icon\" style=\"width: 18px;\"><use xlink:href=\"#icon-arrowright\"></use></svg>");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // This separator is drawn whether or not results are shown, so it also closes
                    // the search section when there are no results.
                    __builder.AddMarkupContent(113, "<div class=\"hl\"></div>");
                    // Checked a second time because the separator sits between the navigator and
                    // the grid.
                    if (ViewModel.ContentSearchResultVisibility)
                    {
                        // Arguments pair with the helper's parameters in order. The grid is not
                        // resizable, is pageable and groupable, is not sortable, has no filter
                        // row, and allows a single selection.
                        __Blazor.Brateria.Enterprise.Portal.Pages.ZoneSelection.Components.ActionsContainer.TypeInference.CreateTelerikGrid_0<ContentSearchResult>(__builder, 114,
                            115, ViewModel.ContentSearchResults,
                            116, false,
                            117, "gridmain contentsearch",
                            118, true,
                            119, true,
                            120, false,
                            121, GridEditMode.Incell,
                            122, GridFilterMode.None,
                            123, GridSelectionMode.Single,
                            124, EventCallback.Factory.Create<IEnumerable<ContentSearchResult>>(this, list => OnSelectSearchResult(list)),
                            125, ViewModel.SelectedSearchResultList,
                            126, "100%",
                            127, new RenderFragment((__builder2) =>
                            {
                                // Document column. Its template draws a file-type icon followed by
                                // the document index.
                                __builder2.OpenComponent<GridColumn>(128);
                                __builder2.AddComponentParameter(129, "Field", "DocIndexViewer");
                                // Column titles come from the localizer like every other visible
                                // label in this component.
                                __builder2.AddComponentParameter(130, "Title", (string)L["Search_Header_Document"]);
                                __builder2.AddComponentParameter(131, "Width", "100px;");
                                __builder2.AddComponentParameter(132, "MinResizableWidth", 80m);
                                // The template renders the cell itself instead of the plain field
                                // value: first the type icon, then DocIndexViewer as text.
                                __builder2.AddAttribute(133, "Template", (RenderFragment<object>)((context) => (__builder3) =>
                                {
                                    // The cast gives null for anything that is not a
                                    // ContentSearchResult. The null then flows through document
                                    // and extension, and the cell falls back to the general icon.
                                    var result = context as ContentSearchResult;
                                    // Document is null either when the result is null or when the
                                    // result has no document. Both cases give a null extension and
                                    // the general icon below.
                                    var document = result?.Document;
                                    // Path.GetExtension keeps the leading dot and returns null for
                                    // a null name. Lowercasing lets ".PDF" match the ".pdf" case
                                    // below.
                                    var extension = Path.GetExtension(document?.OriginalFileName)?.ToLowerInvariant();

                                    // The icon svg is emitted for every row, so every cell has an
                                    // icon even when nothing is known about the document.
                                    __builder3.OpenElement(134, "svg");
                                    // Example: a result with ColorClass "green" that is the
                                    // selected one gets "icon contentsearchicon green
                                    // sr-selected". The CSS gives the green variant its own
                                    // colour; otherwise the icon is red.
                                    __builder3.AddAttribute(135, "class", "icon contentsearchicon " + result?.ColorClass + " " + (result == ViewModel.SelectedSearchResult ? "sr-selected" : "sr"));
                                    // Mail origin is checked before the extension, so a mail
                                    // document gets the mail icon whatever its file name ends
                                    // with.
                                    if (document != null && (document.OriginType == OriginTypes.Msg))
                                    {
                                        // Fixed mail icon markup. It replaces the extension lookup
                                        // entirely for documents whose origin is a message.
                                        __builder3.AddMarkupContent(136, "<use xlink: href=\"#icon-doctypemail\"></use>");
                                    }
                                    else
                                    {
                                        // Anything not listed, including no extension at all,
                                        // shows the general document icon.
                                        switch (extension)
                                        {
                                            // Matching is exact after lowercasing. Example:
                                            // "Scan.TIFF" gives ".tiff" and matches here, while
                                            // "archive.tar.gz" gives ".gz" and falls through to
                                            // the general icon.
                                            case ".png":
                                            case ".jpg":
                                            case ".dwg":
                                            case ".tif":
                                            case ".gif":
                                            case ".dxf":
                                            case ".bmp":
                                            case ".psd":
                                            case ".tiff":
                                            case ".jpeg":
                                                __builder3.AddMarkupContent(137, "<use xlink: href=\"#icon-doctypeimage\"></use>");
                                                break;

                                            // Only ".pdf" maps to the PDF icon.
                                            case ".pdf":
                                                __builder3.AddMarkupContent(138, "<use xlink: href=\"#icon-doctypepdf\"></use>");
                                                break;

                                            // Plain text, rich text, HTML and XML files share the
                                            // word-processing icon with ".doc" and ".docx".
                                            case ".rtf":
                                            case ".doc":
                                            case ".txt":
                                            case ".odt":
                                            case ".htm":
                                            case ".xml":
                                            case ".docx":
                                            case ".html":
                                                __builder3.AddMarkupContent(139, "<use xlink: href=\"#icon-doctypeword\"></use>");
                                                break;

                                            // Presentation and template or show variants all get
                                            // the same presentation icon.
                                            case ".ppt":
                                            case ".pot":
                                            case ".pps":
                                            case ".pptx":
                                            case ".potx":
                                            case ".ppsx":
                                                __builder3.AddMarkupContent(140, "<use xlink: href=\"#icon-doctypeppt\"></use>");
                                                break;

                                            // CSV files are grouped with spreadsheets here, so
                                            // ".csv" shows the spreadsheet icon.
                                            case ".xls":
                                            case ".ods":
                                            case ".csv":
                                            case ".xlsm":
                                            case ".xlsx":
                                                __builder3.AddMarkupContent(141, "<use xlink: href=\"#icon-doctypeexcel\"></use>");
                                                break;

                                            // Covers unknown extensions, a name without any
                                            // extension, and a null extension from a missing
                                            // document.
                                            default:
                                                __builder3.AddMarkupContent(142, "<use xlink: href=\"#icon-doctypegeneral\"></use>");
                                                break;
                                        }
                                    }
                                    // Closes the icon. The index text follows as a sibling inside
                                    // the same cell.
                                    __builder3.CloseElement();
                                    __builder3.AddMarkupContent(143, "\r\n                            ");
                                    // A null result adds nothing here, which leaves only the
                                    // general icon in the cell.
                                    __builder3.AddContent(144, result?.DocIndexViewer);
                                }));
                                __builder2.CloseComponent();
                                __builder2.AddMarkupContent(145, "\r\n            ");
                                // Page column. It has no template, so the grid shows the
                                // PageIndexViewer value as it is.
                                __builder2.OpenComponent<GridColumn>(146);
                                __builder2.AddComponentParameter(147, "Field", "PageIndexViewer");
                                __builder2.AddComponentParameter(148, "Title", (string)L["Search_Header_Page"]);
                                __builder2.AddComponentParameter(149, "Width", "70px;");
                                __builder2.AddComponentParameter(150, "MinResizableWidth", 50m);
                                __builder2.CloseComponent();
                                __builder2.AddMarkupContent(151, "\r\n\r\n            ");
                                __builder2.OpenComponent<GridColumn>(152);
                                // The field string must match the result's property name exactly
                                // as written, or the grid has no value to show.
                                __builder2.AddComponentParameter(153, "Field", "Occurences");
                                __builder2.AddComponentParameter(154, "Title", (string)L["Search_Header_Found"]);
                                __builder2.AddComponentParameter(155, "Width", "75px;");
                                __builder2.AddComponentParameter(156, "MinResizableWidth", 60m);
                                __builder2.CloseComponent();
                            }));
                    }
                }
                else
                {
                    // Zones header, shown in place of the search section when content search is
                    // not visible.
                    __builder.OpenElement(157, "div");
                    __builder.AddAttribute(158, "class", "colheader-doc");
                    __builder.AddAttribute(159, "style", "width: 250px;");
                    __builder.AddContent(160, (string)L["ZonesOnPage_Title"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(161, "<div class=\"hl\"></div>");
                    __builder.OpenElement(162, "div");
                    // Navigator row for zones. Its inline style spreads the two arrow buttons to
                    // the edges, with the counter centred between them.
                    __builder.AddAttribute(163, "class", "actiondivwidth");
                    __builder.AddAttribute(164, "style", "justify-content:space-between; align-items:center;");
                    __builder.OpenElement(165, "button");
                    __builder.AddAttribute(166, "class", "iconbutton iconblue");
                    // Moving to the previous zone is handled by the image viewer view model, not
                    // the panel's own view model. What happens at the first zone is left to it.
                    __builder.AddAttribute<MouseEventArgs>(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.ImageViewerViewModel.SelectPrevZone()));
                    __builder.AddAttribute(168, "title", (string)L["Button_Zone_Previous_ToolTip"]);
                    // The span after the icon is empty, so the button shows only the arrow.
                    __builder.AddMarkupContent(169, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowcircleleft\"></use></svg><span style=\"color: var(--color-strong);font-size: 14px; margin-left: 4px;\"></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(170, "  \r\n\r\n            ");
                    __builder.OpenElement(171, "span");
                    // Shows "selected index / count", for example "4 / 9". Both numbers are shown
                    // as the image viewer view model reports them, with no adjustment here.
                    __builder.AddContent(172, ViewModel.ImageViewerViewModel.SelectedZoneIndex);
                    __builder.AddContent(173, " / ");
                    __builder.AddContent(174, ViewModel.ImageViewerViewModel.ZonesCount);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(175, "\r\n\r\n            ");
                    __builder.OpenElement(176, "button");
                    __builder.AddAttribute(177, "class", "iconbutton iconblue");
                    // Moves to the next zone on the same image viewer view model that the grid and
                    // the counter read from.
                    __builder.AddAttribute<MouseEventArgs>(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.ImageViewerViewModel.SelectNextZone()));
                    __builder.AddAttribute(179, "title", (string)L["Button_Zone_Next_ToolTip"]);
                    // Empty span, as on the previous button. It comes before the icon so the arrow
                    // sits at the right edge of the button.
                    __builder.AddMarkupContent(180, "<span style=\"color: var(--color-strong); font-size: 14px; margin-right: 4px;\"></span>");
                    __builder.AddMarkupContent(181, "<svg class=\"icon\"><use xlink:href=\"#icon-arrowcircleright\"></use></svg>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    // Separator between the navigator and the zones grid.
                    __builder.AddMarkupContent(182, "<div class=\"hl\"></div>");
                    // Arguments pair with the helper's parameters in order. The grid has resizable
                    // columns, is not pageable or sortable, groups rows, has no filter row, and
                    // allows multi-select.
                    __Blazor.Brateria.Enterprise.Portal.Pages.ZoneSelection.Components.ActionsContainer.TypeInference.CreateTelerikGrid_1<SelectionZoneZ>(__builder, 183,
                        184, ViewModel.ImageViewerViewModel.Zones,
                        185, true,
                        186, "gridmain zonesview no-pager no-group-header",
                        187, EventCallback.Factory.Create<IEnumerable<SelectionZoneZ>>(this, zonesList => OnSelect(zonesList)),
                        188, Math.Max(ViewModel.ImageViewerViewModel.Zones.Count, 1),
                        189, false,
                        190, ViewModel.ImageViewerViewModel.SelectedZonesGrid,
                        191, false,
                        192, true,
                        193, GridEditMode.Incell,
                        194, GridFilterMode.None,
                        195, GridSelectionMode.Multiple,
                        196, EventCallback.Factory.Create<GridStateEventArgs<SelectionZoneZ>>(this, args => OnStateInitHandler(args)),
                        197, EventCallback.Factory.Create<GridStateEventArgs<SelectionZoneZ>>(this, args => OnStateChangedHandler(args)),
                        198, new RenderFragment((__builder2) =>
                        {
                            // Text column. Its template wraps the zone text in a div so that the
                            // colour and selection classes fill the whole cell.
                            __builder2.OpenComponent<GridColumn>(199);
                            __builder2.AddComponentParameter(200, "Field", "Text");
                            __builder2.AddComponentParameter(201, "Title", (string)L["ZonesOnPage_Header_Text"]);
                            // An auto width lets this column take the space that the fixed-width
                            // score, refusal-ground and group columns leave.
                            __builder2.AddComponentParameter(202, "Width", "auto");
                            __builder2.AddAttribute(203, "Template", (RenderFragment<object>)((context) => (__builder3) =>
                            {
                                __builder3.OpenElement(204, "div");
                                // The zone's own selected flag picks the cell class, not the
                                // grid's row selection. The text and refusal-ground cells both use
                                // this flag, so they always highlight together.
                                __builder3.AddAttribute(205, "class", (context as SelectionZoneZ).GetGridColor() + " " + ((context as SelectionZoneZ).GetIsSelected() ? "sr-selected" : "s"));
                                // Each call casts the context again. A context that is not a
                                // SelectionZoneZ casts to null, and the method call on it then
                                // throws.
                                __builder3.AddContent(206, (context as SelectionZoneZ).GetText());
                                __builder3.CloseElement();
                            }));
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(207, "\r\n                ");
                            __builder2.OpenComponent<GridColumn>(208);
                            // Model score column, 110px wide. It is shown only while at least one
                            // zone has a score.
                            __builder2.AddComponentParameter(209, "Field", "ModelScores");
                            __builder2.AddComponentParameter(210, "Title", (string)L["ZonesOnPage_ModelScore"]);
                            __builder2.AddComponentParameter(211, "Width", "110px");
                            // Recomputed on every render. The score column appears as soon as any
                            // zone on the page has a non-empty score and disappears when none
                            // does.
                            __builder2.AddComponentParameter(212, "Visible", (bool?)ViewModel.ImageViewerViewModel.Zones.Any(zone => !string.IsNullOrEmpty(zone.ModelScores)));
                            __builder2.AddAttribute(213, "Template", (RenderFragment<object>)((context) => (__builder3) =>
                            {
                                __builder3.OpenElement(214, "span");
                                // Every score cell carries the same localized hint as its tooltip,
                                // whatever the value.
                                __builder3.AddAttribute(215, "title", (string)L["ZonesOnPage_ModelScoreHint"]);
                                // The score is shown as text, as stored. A null or empty value
                                // leaves the cell blank apart from the tooltip.
                                __builder3.AddContent(216, (context as SelectionZoneZ).ModelScores);
                                __builder3.CloseElement();
                            }));
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(217, "\r\n                ");
                            __builder2.OpenComponent<GridColumn>(218);
                            // Refusal-ground column, 60px wide. Its cell is built like the text
                            // cell but shows the zone's description value.
                            __builder2.AddComponentParameter(219, "Field", "DescriptionValue");
                            __builder2.AddComponentParameter(220, "Title", (string)L["ZonesOnPage_Header_RefusalGround"]);
                            __builder2.AddComponentParameter(221, "Width", "60px");
                            __builder2.AddAttribute(222, "Template", (RenderFragment<object>)((context) => (__builder3) =>
                            {
                                __builder3.OpenElement(223, "div");
                                // Same class rule as the text cell, so both cells of a row share
                                // their colour and highlight.
                                __builder3.AddAttribute(224, "class", (context as SelectionZoneZ).GetGridColor() + " " + ((context as SelectionZoneZ).GetIsSelected() ? "sr-selected" : "s"));
                                // The description value is added as encoded text.
                                __builder3.AddContent(225, (context as SelectionZoneZ).GetDescriptionValue());
                                __builder3.CloseElement();
                            }));
                            __builder2.CloseComponent();
                            __builder2.AddMarkupContent(226, "\r\n                    ");
                            __builder2.OpenComponent<GridColumn>(227);
                            // This 1px column exists to carry the group header. The group value is
                            // looked up as a localized key: a value of 2 is shown as the resource
                            // "Group_2".
                            __builder2.AddComponentParameter(228, "Field", "G");
                            // A 1px width keeps this column nearly invisible in each row. The
                            // style block also narrows .k-group-cell to 1px inside the zones view.
                            __builder2.AddComponentParameter(229, "Width", "1px");
                            // The group header centres its localized label by using auto margins
                            // on both sides.
                            __builder2.AddAttribute(230, "GroupHeaderTemplate", (RenderFragment<GridGroupHeaderTemplateContext>)((context) => (__builder3) =>
                            {
                                __builder3.OpenElement(231, "div");
                                __builder3.AddAttribute(232, "style", "margin-left: auto; margin-right:auto;");
                                // The group value is concatenated using its default string form. A
                                // null value gives the key "Group_".
                                __builder3.AddContent(233, (string)L["Group_" + ((GridGroupTemplateContext)context).Value]);
                                __builder3.CloseElement();
                            }));
                            // Last column. The group header above is the only thing it adds to the
                            // rows.
                            __builder2.CloseComponent();
                        }),
                        234, (TelerikGrid<SelectionZoneZ> __value) => GridRef = __value);
                }
            }
            else
            {
                // The collapsed layout is 48px wide and shows icons only; the names appear only in
                // the popups.
                __builder.OpenElement(235, "div");
                // The collapsed strip is a centred flex column with one icon button per action, in
                // ViewModel.ActionItems order.
                __builder.AddAttribute(236, "style", "width: 48px; flex-direction: column; display: flex;  align-items:center;");
                // Each action is still rendered when disabled, as in the expanded list, so the
                // icons keep their positions.
                foreach (var item in ViewModel.ActionItems)
                {
                    __builder.OpenElement(237, "button");
                    // A fixed left padding offsets the icon inside the narrow 48px column.
                    __builder.AddAttribute(238, "style", "padding-left: 12px;");
                    __builder.AddAttribute(239, "title", item.ToolTip);
                    // Same class rules as the expanded list, so selection and danger colours look
                    // the same in both layouts.
                    __builder.AddAttribute(240, "class", "iconbutton " + (item.IsDanger ? "iconred" : "iconblue") + " actionitem" + (item.IsDanger ? " danger" : "") + (item.IsSelected ? " expanded" : ""));
                    // Same handler as the expanded list, so selecting an action does the same
                    // thing in both layouts.
                    __builder.AddAttribute<MouseEventArgs>(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ComposeContextMenuActions(item)));
                    // The disabled rule is the same as in the expanded list.
                    __builder.AddAttribute(242, "disabled", !item.IsEnabled);
                    __builder.OpenElement(243, "svg");
                    __builder.AddAttribute(244, "class", "iconaction");
                    // Same ten icon names. Any other name leaves the svg empty, and with no label
                    // the button then shows nothing but its padding.
                    switch (item.Icon)
                    {
                        case "icon-actionsetdisplayvalue":
                            __builder.AddMarkupContent(245, "<use xlink: href=\"#icon-actionsetdisplayvalue\"></use>");
                            break;
                        case "icon-actionwhitelist":
                            __builder.AddMarkupContent(246, "<use xlink: href=\"#icon-actionwhitelist\"></use>");
                            break;
                        case "icon-actionblacklist":
                            __builder.AddMarkupContent(247, "<use xlink: href=\"#icon-actionblacklist\"></use>");
                            break;
                        case "icon-actionextrapolate":
                            __builder.AddMarkupContent(248, "<use xlink: href=\"#icon-actionextrapolate\"></use>");
                            break;
                        case "icon-actiondeletezonesbyvalue":
                            __builder.AddMarkupContent(249, "<use xlink: href=\"#icon-actiondeletezonesbyvalue\"></use>");
                            break;
                        case "icon-actionconfirm":
                            __builder.AddMarkupContent(250, "<use xlink: href=\"#icon-actionconfirm\"></use>");
                            break;
                        case "icon-actionclearallzones":
                            __builder.AddMarkupContent(251, "<use xlink: href=\"#icon-actionclearallzones\"></use>");
                            break;
                        case "icon-actionclearunconf":
                            __builder.AddMarkupContent(252, "<use xlink: href=\"#icon-actionclearunconf\"></use>");
                            break;
                        case "icon-actionundo":
                            __builder.AddMarkupContent(253, "<use xlink: href=\"#icon-actionundo\"></use>");
                            break;
                        case "icon-actionpagecomment":
                            __builder.AddMarkupContent(254, "<use xlink: href=\"#icon-actionpagecomment\"></use>");
                            break;
                    }
                    // Closes the icon. Anything rendered next is still inside the button.
                    __builder.CloseElement();

                    // The popup is nested inside the button, which .actionitem makes position:
                    // relative. Because of that, the absolute popup (right: 100%) opens directly
                    // to the left of its own icon.
                    if (item.IsSelected)
                    {
                        // The popup exists only while the item is selected. Selecting another
                        // action, through the view model, removes it at the next render.
                        __builder.OpenElement(255, "div");
                        // Inside this branch item.IsSelected is true, so the class always ends up
                        // as "actionsubitemspopup expanded", with " danger" added for danger
                        // items.
                        __builder.AddAttribute(256, "class", "actionsubitemspopup" + (item.IsSelected ? " expanded" : "") + (item.IsDanger ? " danger" : ""));
                        __builder.OpenElement(257, "span");
                        // The popup title is the only place where the action's name appears in the
                        // collapsed layout.
                        __builder.AddAttribute(258, "class", "actionitemtextpopup");
                        // DisplayName is encoded as text, as in the expanded list.
                        __builder.AddContent(259, item.DisplayName);
                        __builder.CloseElement();
                        // Each popup entry runs the sub-item's Key, the same as the inline list.
                        foreach (var subItem in item.Items)
                        {
                            // Entries are divs, not buttons, so they have no disabled state; each
                            // one runs its sub-item whenever it is clicked.
                            __builder.OpenElement(260, "div");
                            __builder.AddAttribute(261, "class", "actionsubitempopup");
                            __builder.AddAttribute<MouseEventArgs>(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ViewModel.ImageViewerViewModel.RunContext(subItem.Key)));
                            // The entry shows the sub-item's Name, while the click handler above
                            // passes its Key.
                            __builder.AddContent(263, subItem.Name);
                            __builder.CloseElement();
                        }
                        // Closes the popup. The closing call that follows ends the action button
                        // that contains it.
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // Closes the 48px strip after the last action.
                __builder.CloseElement();
            }
        }

        /// <summary>
        /// The grid allows a single selection, so only the first item counts. A null or empty
        /// selection sets SelectedSearchResult to null and clears the highlight.
        /// </summary>
        protected void OnSelectSearchResult(IEnumerable<ContentSearchResult>? results)
        {
            // Only SelectedSearchResult is set here. The icon cell compares each row to it to
            // choose between sr-selected and sr, and SelectedSearchResultList, which the grid was
            // given, is not touched by this method.
            ViewModel.SelectedSearchResult = results?.FirstOrDefault();
        }

        /// <summary>
        /// Keeps three things in step with the grid's multi-selection: the zones' own flags, the
        /// shared selection list and the action availability.
        /// </summary>
        protected void OnSelect(IEnumerable<SelectionZoneZ> zonesList)
        {
            // Flags are cleared on every zone first, so zones dropped from the selection lose
            // their highlight. IsActive is cleared for all zones and is not set again here.
            foreach (var zone in ViewModel.ImageViewerViewModel.Zones)
            {
                // Example: with zones A, B and C and a new selection of B, all three are cleared
                // here, and then only B is set again below.
                zone.IsSelected = false;
                zone.IsActive = false;
            }

            // zonesList must not be null, or this loop throws. It is enumerated twice, here and by
            // AddRange, so both passes should yield the same zones.
            foreach (var item in zonesList)
            {
                // The flags are set on the objects that the grid passed in, so these zones are the
                // ones the cell templates highlight at the next render.
                item.IsSelected = true;
            }

            // The list is refilled in place rather than replaced, because the grid was given this
            // same instance as its SelectedItems.
            ViewModel.ImageViewerViewModel.SelectedZonesGrid.Clear();
            // After this the list holds exactly the zones just selected, in the order the grid
            // gave them, or nothing for an empty selection.
            ViewModel.ImageViewerViewModel.SelectedZonesGrid.AddRange(zonesList);

            // Action availability is recomputed only after the flags and list hold the new
            // selection, so enabled states match what is selected.
            ViewModel.ImageViewerViewModel.RefreshActions();
            // Two regions are notified: the zone list redraws, then the view zooms to the
            // selection. An empty selection still sends both.
            ViewModel.StateHasChanged.Invoke(ViewRegions.Zones);
            // Sent after the Zones notification, so the zone list is marked for redraw before the
            // view is asked to zoom.
            ViewModel.StateHasChanged.Invoke(ViewRegions.ZoomToSelectedField);
        }

        /// <summary>
        /// Only flips local state; the event callback re-renders this component, and the view model
        /// is not touched.
        /// </summary>
        internal void ToggleActionsListCollapse()
        {
            // Read at the next render to choose the chevron and to decide whether the action list
            // is drawn. The header with its title is drawn in both states.
            IsActionsListExpanded = !IsActionsListExpanded;
        }
    }
}
namespace __Blazor.Brateria.Enterprise.Portal.Pages.ZoneSelection.Components.ActionsContainer
{
    /// <summary>
    /// Generic helpers let the grid's item type be taken from the data argument. Each sequence
    /// number comes right before its value, and attributes are added in parameter order.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Builds the search results grid. Sequence numbers must stay the same from render to
        /// render for Blazor to match attributes when it compares renders.
        /// </summary>
        public static void CreateTelerikGrid_0<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::System.Boolean __arg5, int __seq6, global::Telerik.Blazor.GridEditMode __arg6, int __seq7, global::Telerik.Blazor.GridFilterMode __arg7, int __seq8, global::Telerik.Blazor.GridSelectionMode __arg8, int __seq9, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.IEnumerable<TItem>> __arg9, int __seq10, global::System.Collections.Generic.IEnumerable<TItem> __arg10, int __seq11, global::System.String __arg11, int __seq12, global::Microsoft.AspNetCore.Components.RenderFragment __arg12)
        {
            // Opens a grid typed by TItem. seq is the caller's number for the component frame
            // itself, separate from the numbers of its attributes.
            __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikGrid<TItem>>(seq);
            // Data is the caller's enumerable, passed along as it is. For the search grid this is
            // ViewModel.ContentSearchResults.
            __builder.AddAttribute(__seq0, "Data", __arg0);
            __builder.AddAttribute(__seq1, "Resizable", __arg1);
            __builder.AddAttribute(__seq2, "Class", __arg2);
            __builder.AddAttribute(__seq3, "Pageable", __arg3);
            // Groupable, Pageable and Sortable arrive as separate flags. For the search grid the
            // caller passes true, true and false.
            __builder.AddAttribute(__seq4, "Groupable", __arg4);
            __builder.AddAttribute(__seq5, "Sortable", __arg5);
            __builder.AddAttribute(__seq6, "EditMode", __arg6);
            __builder.AddAttribute(__seq7, "FilterMode", __arg7);
            __builder.AddAttribute(__seq8, "SelectionMode", __arg8);
            // OnSelect carries the selected items back to the caller. For the search grid that
            // leads to OnSelectSearchResult.
            __builder.AddAttribute(__seq9, "OnSelect", __arg9);
            // SelectedItems is the list the caller supplies, ViewModel.SelectedSearchResultList
            // for the search grid.
            __builder.AddAttribute(__seq10, "SelectedItems", __arg10);
            __builder.AddAttribute(__seq11, "Width", __arg11);
            // ChildContent carries the GridColumn declarations built by the caller's fragment.
            __builder.AddAttribute(__seq12, "ChildContent", __arg12);
            __builder.CloseComponent();
        }
        /// <summary>
        /// Builds the zones grid. It differs from the search grid by having a page size, state init
        /// and change handlers, and a captured component reference.
        /// </summary>
        public static void CreateTelerikGrid_1<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.Boolean __arg1, int __seq2, global::System.String __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.IEnumerable<TItem>> __arg3, int __seq4, global::System.Int32 __arg4, int __seq5, global::System.Boolean __arg5, int __seq6, global::System.Collections.Generic.IEnumerable<TItem> __arg6, int __seq7, global::System.Boolean __arg7, int __seq8, global::System.Boolean __arg8, int __seq9, global::Telerik.Blazor.GridEditMode __arg9, int __seq10, global::Telerik.Blazor.GridFilterMode __arg10, int __seq11, global::Telerik.Blazor.GridSelectionMode __arg11, int __seq12, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.GridStateEventArgs<TItem>> __arg12, int __seq13, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.GridStateEventArgs<TItem>> __arg13, int __seq14, global::Microsoft.AspNetCore.Components.RenderFragment __arg14, int __seq15, global::System.Action<global::Telerik.Blazor.Components.TelerikGrid<TItem>> __arg15)
        {
            // Same shape as the search helper with the extra zone-grid parameters. The
            // AddAttribute calls follow the order in which the caller's arguments are paired.
            __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikGrid<TItem>>(seq);
            __builder.AddAttribute(__seq0, "Data", __arg0);
            __builder.AddAttribute(__seq1, "Resizable", __arg1);
            __builder.AddAttribute(__seq2, "Class", __arg2);
            __builder.AddAttribute(__seq3, "OnSelect", __arg3);
            // PageSize receives Math.Max(count, 1) from the caller, so it is never below 1.
            // Example: 0 zones gives 1, and 7 zones give 7, which keeps every zone on one page.
            __builder.AddAttribute(__seq4, "PageSize", __arg4);
            __builder.AddAttribute(__seq5, "Pageable", __arg5);
            // For the zones grid this is SelectedZonesGrid, the same list that OnSelect clears and
            // refills.
            __builder.AddAttribute(__seq6, "SelectedItems", __arg6);
            __builder.AddAttribute(__seq7, "Sortable", __arg7);
            __builder.AddAttribute(__seq8, "Groupable", __arg8);
            __builder.AddAttribute(__seq9, "EditMode", __arg9);
            __builder.AddAttribute(__seq10, "FilterMode", __arg10);
            __builder.AddAttribute(__seq11, "SelectionMode", __arg11);
            // The two state handlers go to OnStateInitHandler and OnStateChangedHandler on the
            // component, which receive the grid's state event arguments.
            __builder.AddAttribute(__seq12, "OnStateInit", __arg12);
            __builder.AddAttribute(__seq13, "OnStateChanged", __arg13);
            // ChildContent holds the four zone columns, including the 1px column that carries the
            // group header.
            __builder.AddAttribute(__seq14, "ChildContent", __arg14);
            // The captured component is cast back to the typed grid before it reaches the caller's
            // setter.
            __builder.AddComponentReferenceCapture(__seq15, __value => __arg15((global::Telerik.Blazor.Components.TelerikGrid<TItem>)__value));
            // Closes the grid. Once Blazor has created the grid instance, the reference capture
            // above hands it to the caller, which stores it in GridRef.
            __builder.CloseComponent();
        }
    }
}
