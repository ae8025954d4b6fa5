/*
 * Renders the document-review actions panel from the state held by its base model. It emits a
 * fixed style block, then a full-height column wrapper holding, in order: an optional classifier
 * explanation, an optional error notice, a collapsible document-types section, and a metadata
 * section shown only when there are extracted fields. The document-types header toggles its list
 * through the base model's toggle method. The fields container's component instance is captured
 * back into the base model, so other code there can call into the live fields grid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.DocReview;

namespace Brateria.Enterprise.Portal.Pages.DocReview.Components;

/// <summary>
/// Everything this render reads (ViewModel, both expand flags, the toggle method and the
/// FieldsContainer slot) comes from ActionsContainerDModel; this class adds only markup and the
/// injected localizer.
/// </summary>
[Authorize]
public class ActionsContainerD : ActionsContainerDModel
{
    /// <summary>
    /// Written first on every render as raw markup, ahead of the wrapper. Its flex rules split the
    /// wrapper's height: the doc-types section grows to fill the space and, through min-height 0,
    /// can shrink and scroll, while the fields section is capped at 33.33%. In a 900px panel, for
    /// example, the fields get at most about 300px and the doc types take the rest.
    /// </summary>
    private const string Styles = "<style>\r\n    div.s {\r\n        /*border: 1px solid var(--color-lightgrey);*/\r\n        background-color: transparent;\r\n        padding: 8px 12px 8px 12px;\r\n    }\r\n\r\n    tr.sr {\r\n        /*border: 1px solid var(--color-lightgrey);*/\r\n        background-color: transparent;\r\n        padding: 8px 12px 8px 12px;\r\n    }\r\n\r\n    /*hide grid selection color*/\r\n    .zonesview.k-grid td.k-state-selected, .zonesview.k-grid tr.k-state-selected > td {\r\n        background-color: var(--ox-color-bg-muted);\r\n    }\r\n\r\n    /*.k-grid td.k-state-selected:hover, .k-grid tr.k-state-selected > td:hover {\r\n        background-color: green;\r\n    }*/\r\n\r\n    /*Move padding from td to divs to get full background*/\r\n    .zonesview.k-grid td {\r\n        padding: 0px;\r\n    }\r\n\r\n    div.sr-selected {\r\n        background-color: var(--color-greylighttransparent);\r\n        padding: 8px 12px 8px 12px;\r\n        min-height: 36px;\r\n    }\r\n\r\n    tr.sr-selected {\r\n        background-color: var(--color-greylighttransparent);\r\n    }\r\n\r\n    div.r {\r\n        color: var(--color-reddark);\r\n    }\r\n\r\n    div.b {\r\n        color: var(--color-bluedark);\r\n    }\r\n\r\n    div.o {\r\n        color: var(--color-orangedark);\r\n    }\r\n\r\n    div.oe {\r\n        color: var(--color-orangedark);\r\n        opacity: 0.3;\r\n    }\r\n\r\n    div.sr {\r\n        text-decoration: underline;\r\n        text-decoration-color: var(--color-orangedark);\r\n    }\r\n\r\n    .actiondivwidth {\r\n        width: 100%;\r\n        display: flex;\r\n        margin: 0px;\r\n        /*padding: 16px;*/\r\n        padding: 12px 14px;\r\n    }\r\n\r\n    .gridmain {\r\n        height: 100%;\r\n        overflow: auto;\r\n    }\r\n\r\n    .zonesview.k-grid tr.k-alt {\r\n        background: transparent;\r\n    }\r\n\r\n    /*https://feedback.telerik.com/blazor/1476226-pressing-down-arrow-at-the-end-of-a-grid-with-pageable-false-and-navigable-true-throws-a-nullreferenceexception*/\r\n    .no-pager .k-pager-wrap {\r\n        display: none;\r\n    }\r\n\r\n    /* if you add the no-group-header Class to the grid, the following rule\r\n    will hide the group header so the user cannot change grouping on their own */\r\n        .no-group-header .k-grouping-header {\r\n        display: none;\r\n    }\r\n\r\n    .zonesview .k-group-cell {\r\n        width: 1px;\r\n    }\r\n\r\n    .zonesview .k-grouping-row td, .zonesview tbody .k-group-cell {\r\n        background-color: var(--ox-color-bg-muted);\r\n    }\r\n\r\n    /* if you add the hide-first-x-button Class to the grid, the following rule\r\n    will hide the [x] button from the first group indicator, so if you always keep it as the first one\r\n    the user won't be able to remove it on their own.\r\n    If you remove the :first-of-type pseudoclass, you can remove the [x] buttons from all groups\r\n    */\r\n    /*    .hide-first-x-button .k-grouping-header .k-indicator-container:first-of-type .k-button.k-button-icon.k-bare {\r\n        display: none;\r\n    }*/\r\n\r\n    /* .custom-row-colors .k-grid-table .k-master-row {\r\n        background-color: red;\r\n    }\r\n\r\n        .custom-row-colors .k-grid-table .k-master-row:hover {\r\n            background-color: pink;\r\n        }\r\n\r\n        .custom-row-colors .k-grid-table .k-master-row.k-alt {\r\n            background-color: green;\r\n        }\r\n\r\n            .custom-row-colors .k-grid-table .k-master-row.k-alt:hover {\r\n                background-color: cyan;\r\n            }*/\r\n\r\n\r\n    .zonesview {\r\n        margin-left: -33px;\r\n    }\r\n\r\n\r\n        .actiondivwidth .iconbutton span {\r\n            margin: 0 6px !important;\r\n        }\r\n\r\n\r\n\r\n    #doctypescontainer {\r\n        flex: 1 1 auto;\r\n        overflow: auto;\r\n        min-height: 0;\r\n    }\r\n\r\n    #fieldscontainer {\r\n        flex: 0 1 auto;\r\n        max-height: 33.33%;\r\n        overflow: auto;\r\n    }\r\n\r\n    .actions-content-wrapper {\r\n        display: flex;\r\n        flex-direction: column;\r\n        height: 100%;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .section-wrapper {\r\n        display: flex;\r\n        flex-direction: column;\r\n    }\r\n\r\n    .section-wrapper.doctypes-section {\r\n        flex: 1 1 auto;\r\n        min-height: 0;\r\n        overflow: hidden;\r\n    }\r\n\r\n    .section-wrapper.fields-section {\r\n        flex: 0 1 auto;\r\n        max-height: 33.33%;\r\n        overflow: hidden;\r\n    }\r\n</style>\r\n\r\n    ";

    /// <summary>
    /// Resources are looked up under the ZoneSelectionBatch type, and each title and tooltip is
    /// read through .Value during render, so the text follows the culture in effect at render time.
    /// </summary>
    [Inject] private IStringLocalizer<ZoneSelectionBatch> L { get; set; } = default!;

    /// <summary>
    /// Each sequence number stays tied to one source location, so the renderer's diff can match
    /// frames between renders; renumbering or reusing them across branches would make it mismatch
    /// elements and attributes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, Styles);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "actions-content-wrapper");

        // Null, empty or whitespace-only text renders nothing; pre-line keeps the line breaks
        // inside the description while collapsing runs of spaces.
        if (!string.IsNullOrWhiteSpace(ViewModel.ClassifierDecisionDescription))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "padding: 8px; white-space: pre-line;");
            builder.AddContent(5, ViewModel.ClassifierDecisionDescription);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(ViewModel.DocReviewErrDesc))
        {
            builder.OpenElement(6, "div");
            // The fixed id lets stylesheets or scripts find the general notification; only one
            // such element is rendered per panel.
            builder.AddAttribute(7, "id", "document_general_notification");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "style", "white-space: pre-line;");
            builder.AddContent(10, ViewModel.DocReviewErrDesc);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "section-wrapper doctypes-section");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "colheader-doc");
        builder.AddAttribute(15, "style", "width: 400px; display:inline-flex;");
        builder.AddContent(16, L["DocumentTypes_Title"].Value);
        // The two branches use separate sequence ranges (17–22 and 23–28), so the diff treats
        // collapse and expand as different buttons rather than patching one in place.
        if (IsDocTypesListExpanded)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "iconbutton icongrey");
            builder.AddAttribute(19, "style", "margin: 2px; padding: 0px; width:20px; align-self:flex-end");
            // Both branches bind the same toggle. Because the callback is created with this as its
            // receiver, the component re-renders after the toggle runs, which swaps the icon and
            // shows or hides the list below.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleIsDocTypesListCollapse()));
            builder.AddAttribute(21, "title", L["Button_Actions_Collapse_ToolTip"].Value);
            builder.AddMarkupContent(22, "<svg class=\"icon\"><use xlink:href=\"#icon-expandless\"></use></svg>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "iconbutton icongrey");
            builder.AddAttribute(25, "style", "margin:2px; padding: 0px; width:20px; align-self:flex-end");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleIsDocTypesListCollapse()));
            builder.AddAttribute(27, "title", L["Button_Actions_Expand_ToolTip"].Value);
            builder.AddMarkupContent(28, "<svg class=\"icon\"><use xlink:href=\"#icon-expandmore\"></use></svg>");
            builder.CloseElement();
        }
        builder.CloseElement();

        // While collapsed, DocTypesContainerD is absent from the tree, so it is removed and
        // rebuilt when the list is expanded again.
        if (IsDocTypesListExpanded)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "id", "doctypescontainer");
            builder.OpenComponent<DocTypesContainerD>(31);
            builder.AddComponentParameter(32, "ViewModel", ViewModel);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Both null checks fold into one test: a null FieldsViewModel or a null Fields gives null,
        // which is not true, so the whole metadata section, heading included, is skipped, as it is
        // for an empty list.
        if (ViewModel.FieldsViewModel?.Fields?.Any() == true)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "section-wrapper fields-section");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "colheader-doc");
            builder.AddAttribute(37, "style", "width: 250px; display:inline-flex;");
            builder.AddContent(38, L["Metadata_Title"].Value);
            builder.CloseElement();
            // The heading stays visible even when the fields grid itself is not rendered.
            if (IsFieldsExtractionExpanded)
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "id", "fieldscontainer");
                builder.OpenComponent<FieldsContainerD>(41);
                builder.AddComponentParameter(42, "FieldsViewModel", ViewModel.FieldsViewModel);
                // The captured instance is written into the base model's FieldsContainer after the
                // component is created, so it is available only once this branch has rendered at
                // least once.
                builder.AddComponentReferenceCapture(43, component => FieldsContainer = (FieldsContainerD)component);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Closes the outer actions-content-wrapper that was opened at the top of this method.
        builder.CloseElement();
    }
}
