/*
 * Builds an admin page with hand-written render-tree code: a sub-navigation bar linking the other
 * admin pages, a title bar with an add button, and an editable grid of external systems.
 * BuildRenderTree emits the shared icon sprite and the submenu, and adds the grid only once
 * ExternalSystems is loaded. RenderColumns supplies the grid's columns through small fragment
 * factories for text cells, checkbox cells, editors and filter cells. Editors write changes
 * straight into the row's ExternalSystemViewModel, while saving, creating, deleting, filtering and
 * adding go through UpdateHandler, CreateHandler, DeleteHandler, FilterOnEnter and
 * AddNewExternalSystem. Each helper takes a base sequence number and adds fixed offsets, so
 * callers must space their bases far enough apart.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Shared.Components;
using Brateria.Enterprise.Repository.Data;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using InputType = Brateria.Components.Styles.InputType;

namespace Brateria.Enterprise.Portal.Pages;

/// <summary>
/// All three attributes apply together: ASP.NET Core serves the route only to an authenticated user
/// who satisfies both the AppAdmin and the ClaimGlobalAdmin policies.
/// </summary>
[Authorize]
[Authorize(Policy = "AppAdmin")]
[Authorize(Policy = "ClaimGlobalAdmin")]
[Route("/adminexternalsystems")]
public class AdminExternalSystems : AdminExternalSystemsModel
{
    /// <summary>
    /// Inline sprite of SVG symbols, hidden by its zero size. The command buttons draw their icons
    /// by pointing a use element at these symbol ids, so a renamed id here must also change in the
    /// RenderColumns calls. The markup also links the admin stylesheet.
    /// </summary>
    private const string IconMarkup = "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs><symbol id=\"icon-edit\" viewBox=\"0 0 32 32\"><path d=\"M4 23v5h5l14.747-14.747-5-5-14.747 14.747zM27.613 9.387c0.52-0.52 0.52-1.36 0-1.88l-3.12-3.12c-0.52-0.52-1.36-0.52-1.88 0l-2.44 2.44 5 5 2.44-2.44z\"></path></symbol>\r\n        <symbol id=\"icon-delete\" viewBox=\"0 0 32 32\"><path d=\"M8 25.333c0 1.467 1.2 2.667 2.667 2.667h10.667c1.467 0 2.667-1.2 2.667-2.667v-16h-16v16zM25.333 5.333h-4.667l-1.333-1.333h-6.667l-1.333 1.333h-4.667v2.667h18.667v-2.667z\"></path></symbol>\r\n        <symbol id=\"icon-save\" viewBox=\"0 0 32 32\"><path d=\"M22.667 4h-16c-1.48 0-2.667 1.2-2.667 2.667v18.667c0 1.467 1.187 2.667 2.667 2.667h18.667c1.467 0 2.667-1.2 2.667-2.667v-16l-5.333-5.333zM16 25.333c-2.213 0-4-1.787-4-4s1.787-4 4-4 4 1.787 4 4-1.787 4-4 4zM20 12h-13.333v-5.333h13.333v5.333z\"></path></symbol>\r\n        <symbol id=\"icon-cancel\" viewBox=\"0 0 32 32\"><path d=\"M16 2.667c-7.373 0-13.333 5.96-13.333 13.333s5.96 13.333 13.333 13.333 13.333-5.96 13.333-13.333-5.96-13.333-13.333-13.333zM22.667 20.787l-1.88 1.88-4.787-4.787-4.787 4.787-1.88-1.88 4.787-4.787-4.787-4.787 1.88-1.88 4.787 4.787 4.787-4.787 1.88 1.88-4.787 4.787 4.787 4.787z\"></path></symbol>\r\n        <symbol id=\"icon-add_circle_outline\" viewBox=\"0 0 32 32\"><path d=\"M17.333 9.333h-2.667v5.333h-5.333v2.667h5.333v5.333h2.667v-5.333h5.333v-2.667h-5.333v-5.333zM16 2.667c-7.36 0-13.333 5.973-13.333 13.333s5.973 13.333 13.333 13.333 13.333-5.973 13.333-13.333-5.973-13.333-13.333-13.333zM16 26.667c-5.88 0-10.667-4.787-10.667-10.667s4.787-10.667 10.667-10.667 10.667 4.787 10.667 10.667-4.787 10.667-10.667 10.667z\"></path></symbol>\r\n        <symbol id=\"icon-copy\" viewBox=\"0 0 24 24\"><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"></path></symbol></defs></svg>\r\n\r\n<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n";

    /// <summary>
    /// Localizer keyed on the AdminRoles type, so every label on this page is looked up in that
    /// type's resource set.
    /// </summary>
    [Inject]
    private IStringLocalizer<AdminRoles> L { get; set; }

    /// <summary>
    /// Sequence numbers are literal and fixed per source position so the Blazor diff can match
    /// frames across renders. The submenu block owns 1 to 70, the title bar 71 to 82 and the grid
    /// 83 to 95.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, IconMarkup);
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "content");
        builder.AddAttribute(3, "style", "padding-top: 66px;");

        builder.OpenElement(4, "nav");
        builder.AddAttribute(5, "class", "submenu");
        builder.AddAttribute(6, "aria-label", "Sub navigation");
        builder.OpenElement(7, "ul");
        // AddSubmenuItem uses its base plus offsets 0 to 4, so bases step by 5: Users takes 8 to
        // 12, Groups 13 to 17 and Models 63 to 67, which leaves 68 free for the AuthorizeView.
        AddSubmenuItem(builder, 8, "/adminusers", L["Users"]);
        // The Groups link appears only for the internal JWT, Azure AD and OAuth authentication
        // types. Its sequence 13 stays reserved even when the link is skipped, so the diff sees an
        // insert or a removal rather than renumbered items.
        if (Global.AuthenticationType == AuthenticationTypes.InternalJwtToken
            || Global.AuthenticationType == AuthenticationTypes.AzureAd
            || Global.AuthenticationType == AuthenticationTypes.OAuth)
        {
            AddSubmenuItem(builder, 13, "/admingroups", L["Groups"]);
        }
        AddSubmenuItem(builder, 18, "/adminroles", L["Roles"]);
        AddSubmenuItem(builder, 23, "/admindeps", L["Departments"]);
        AddSubmenuItem(builder, 28, "/admintenants", L["Tenants"]);
        AddSubmenuItem(builder, 33, "/adminprojects", L["Projects"]);
        AddSubmenuItem(builder, 38, "/adminaccounts", L["Accounts"]);
        AddSubmenuItem(builder, 43, "/adminworkflows", L["Workflows"]);
        AddSubmenuItem(builder, 48, "/adminservices", L["Services"]);
        // The trailing true marks this page's own entry as the active one.
        AddSubmenuItem(builder, 53, "/adminexternalsystems", L["ExternalSystems"], true);
        AddSubmenuItem(builder, 58, "/adminsettings", L["Settings"]);
        AddSubmenuItem(builder, 63, "/adminmodels", L["Models"]);
        // The Inventories link renders only when the current user satisfies ClaimGlobalAdmin; the
        // fragment ignores its authentication-state argument.
        builder.OpenComponent<AuthorizeView>(68);
        builder.AddComponentParameter(69, "Policy", "ClaimGlobalAdmin");
        builder.AddAttribute(70, "ChildContent", new RenderFragment<AuthenticationState>(context => inner =>
            inner.AddMarkupContent(0, "<li><a href=\"/admininventories\">Inventories</a></li>")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(71, "\r\n\r\n");
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "outer");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "first title");
        builder.AddContent(76, L["ExternalSystems_Title"].Value);
        builder.CloseElement();
        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "third");
        builder.OpenComponent<EvviviaButton>(79);
        builder.AddComponentParameter(80, "ButtonText", L["Button_ExternalSystem_Add"].Value);
        // The callback uses this page as its receiver, so Blazor re-renders the page after
        // AddNewExternalSystem completes.
        builder.AddComponentParameter(81, "OnButtonClick", EventCallback.Factory.Create(this, AddNewExternalSystem));
        builder.AddComponentParameter(82, "Variant", EvviviaVariant.Primary);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Until ExternalSystems is assigned, only the submenu and title bar render, and GridRef
        // stays unset because the reference capture below never runs.
        if (ExternalSystems != null)
        {
            builder.OpenComponent<TelerikGrid<ExternalSystemViewModel>>(83);
            builder.AddComponentParameter(84, "Data", ExternalSystems);
            builder.AddComponentParameter(85, "Height", "calc(100vh - 258px)");
            builder.AddComponentParameter(86, "Pageable", false);
            builder.AddComponentParameter(87, "Sortable", true);
            builder.AddComponentParameter(88, "Resizable", false);
            // In-cell editing opens one cell's editor template at a time; committed edits go to
            // UpdateHandler and new rows go to CreateHandler.
            builder.AddComponentParameter(89, "EditMode", GridEditMode.Incell);
            builder.AddComponentParameter(90, "Class", "bottomBorder usergrid");
            builder.AddComponentParameter(91, "OnUpdate", EventCallback.Factory.Create<GridCommandEventArgs>(this, UpdateHandler));
            builder.AddComponentParameter(92, "OnCreate", EventCallback.Factory.Create<GridCommandEventArgs>(this, CreateHandler));
            builder.AddComponentParameter(93, "FilterMode", GridFilterMode.FilterRow);
            // Columns are passed as a plain RenderFragment, so RenderColumns runs inside the
            // grid's render with its own sequence numbering starting at 0.
            builder.AddAttribute(94, "GridColumns", new RenderFragment(RenderColumns));
            // The capture delegate receives the component as object, hence the cast to the typed
            // grid.
            builder.AddComponentReferenceCapture(95, reference => GridRef = (TelerikGrid<ExternalSystemViewModel>)reference);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits an li that holds one link. Offset 1 is used only for the active class, yet a caller
    /// must still reserve five numbers, base to base plus 4, for each item whether it is active or
    /// not.
    /// </summary>
    private static void AddSubmenuItem(RenderTreeBuilder builder, int sequence, string href, string text, bool active = false)
    {
        builder.OpenElement(sequence, "li");
        if (active)
        {
            builder.AddAttribute(sequence + 1, "class", "active");
        }
        builder.OpenElement(sequence + 2, "a");
        builder.AddAttribute(sequence + 3, "href", href);
        builder.AddContent(sequence + 4, text);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each column gets its own block of ten sequence numbers (0, 10, 20 … 70), which leaves room
    /// for optional parameters without clashing with the next column.
    /// </summary>
    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(0);
        builder.AddComponentParameter(1, "Field", "Id");
        builder.AddComponentParameter(2, "Title", L["Id"].Value);
        builder.AddComponentParameter(3, "Width", "320px");
        builder.AddComponentParameter(4, "Filterable", false);
        // Id has a display template but no filter, and Editable false keeps in-cell editing from
        // opening it.
        builder.AddAttribute(5, "Template", TextCell(system => system.Id));
        builder.AddComponentParameter(6, "Editable", false);
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(10);
        builder.AddComponentParameter(11, "Field", "Name");
        builder.AddComponentParameter(12, "Title", L["Name"].Value);
        builder.AddComponentParameter(13, "Width", "200px");
        builder.AddComponentParameter(14, "Editable", true);
        builder.AddAttribute(15, "Template", TextCell(system => system.Name));
        // Each filterable text column passes a getter and setter for its own backing field, so
        // Name, Notes and Tenants keep separate filter text in FilterValString1, 2 and 3.
        builder.AddAttribute(16, "FilterCellTemplate", FilterCell(() => FilterValString1, value => FilterValString1 = value));
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(20);
        builder.AddComponentParameter(21, "Field", "ClientSecret");
        builder.AddComponentParameter(22, "Title", L["ClientSecret"].Value);
        builder.AddComponentParameter(23, "Editable", true);
        builder.AddComponentParameter(24, "Width", "200px");
        // The display template always shows the same fixed mask, whatever the stored secret, so
        // the grid's read mode shows no part of it.
        builder.AddAttribute(25, "Template", new RenderFragment<object>(context => inner =>
            inner.AddMarkupContent(0, "<span>••••••••</span>")));
        builder.AddAttribute(26, "EditorTemplate", new RenderFragment<object>(context => inner =>
        {
            // The grid hands editor templates their row as object; the cast recovers the view
            // model whose property the editor writes.
            var system = context as ExternalSystemViewModel;
            inner.OpenComponent<EvviviaTextInput>(0);
            inner.AddComponentParameter(1, "UpdateOn", EvviviaUpdateOn.Input);
            // The password type masks the text while editing, and UpdateOn Input pushes each
            // keystroke through ValueChanged into system.ClientSecret.
            inner.AddComponentParameter(2, "Type", InputType.Password);
            inner.AddComponentParameter(3, "Value", system.ClientSecret);
            inner.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { system.ClientSecret = value; }));
            inner.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(30);
        builder.AddComponentParameter(31, "Field", "AllowUserCreation");
        builder.AddComponentParameter(32, "Title", L["AllowUserCreation"].Value);
        builder.AddComponentParameter(33, "Width", "150px");
        builder.AddComponentParameter(34, "Filterable", false);
        // The display checkbox is disabled, so the value changes only through the editor template
        // once the cell enters edit mode.
        builder.AddAttribute(35, "Template", CheckboxCell(system => system.AllowUserCreation));
        builder.AddAttribute(36, "EditorTemplate", CheckboxEditor(system => system.AllowUserCreation, (system, value) => system.AllowUserCreation = value));
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(40);
        builder.AddComponentParameter(41, "Field", "IsActive");
        builder.AddComponentParameter(42, "Title", L["Active"].Value);
        builder.AddComponentParameter(43, "Width", "100px");
        builder.AddComponentParameter(44, "Filterable", false);
        builder.AddAttribute(45, "Template", CheckboxCell(system => system.IsActive));
        builder.AddAttribute(46, "EditorTemplate", CheckboxEditor(system => system.IsActive, (system, value) => system.IsActive = value));
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(50);
        builder.AddComponentParameter(51, "Field", "Notes");
        builder.AddComponentParameter(52, "Title", L["Notes"].Value);
        builder.AddComponentParameter(53, "Editable", true);
        builder.AddComponentParameter(54, "Width", "auto");
        builder.AddAttribute(55, "Template", TextCell(system => system.Notes));
        builder.AddAttribute(56, "EditorTemplate", new RenderFragment<object>(context => inner =>
        {
            var system = context as ExternalSystemViewModel;
            inner.OpenComponent<EvviviaTextInput>(0);
            // A three-row multiline input gives room for longer notes than the single
            // ellipsis-styled display cell shows.
            inner.AddComponentParameter(1, "Rows", 3);
            inner.AddComponentParameter(2, "UpdateOn", EvviviaUpdateOn.Input);
            inner.AddComponentParameter(3, "Multiline", true);
            inner.AddComponentParameter(4, "Value", system.Notes);
            inner.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { system.Notes = value; }));
            inner.CloseComponent();
        }));
        builder.AddAttribute(57, "FilterCellTemplate", FilterCell(() => FilterValString2, value => FilterValString2 = value));
        builder.CloseComponent();

        builder.OpenComponent<GridColumn>(60);
        builder.AddComponentParameter(61, "Field", "TenantsString");
        builder.AddComponentParameter(62, "Title", L["Tenants"].Value);
        builder.AddComponentParameter(63, "Width", "auto");
        // Display and filtering use the TenantsString text, while the editor below works on the
        // Tenants list.
        builder.AddAttribute(64, "Template", TextCell(system => system.TenantsString));
        builder.AddAttribute(65, "EditorTemplate", new RenderFragment<object>(context => inner =>
        {
            var externalSystem = context as ExternalSystemViewModel;
            inner.OpenComponent<PortalMultiSelect<string>>(0);
            inner.AddComponentParameter(1, "Placeholder", L["PlaceHolder_Select_Tenants"].Value);
            // Options are rebuilt from AllTenantStrings each time the editor renders. The selected
            // values are the row's Tenants list, which ValuesChanged replaces with the newly
            // chosen list.
            inner.AddComponentParameter(2, "Options", PortalOptions.From<string>(AllTenantStrings));
            inner.AddComponentParameter(3, "Values", externalSystem.Tenants);
            inner.AddComponentParameter(4, "ValuesChanged", EventCallback.Factory.Create<List<string>>(this, value => { externalSystem.Tenants = value; }));
            inner.CloseComponent();
        }));
        builder.AddAttribute(66, "FilterCellTemplate", FilterCell(() => FilterValString3, value => FilterValString3 = value));
        builder.CloseComponent();

        // The command column shows Edit and Delete in read mode and Cancel and Save in edit mode.
        // Each button gets ten sequence numbers for its up to seven frames.
        builder.OpenComponent<GridCommandColumn>(70);
        builder.AddComponentParameter(71, "Width", "114px");
        builder.AddComponentParameter(72, "Title", L["Actions"].Value);
        builder.AddAttribute(73, "ChildContent", new RenderFragment<object>(context => inner =>
        {
            inner.OpenElement(0, "div");
            inner.AddAttribute(1, "style", "display: inline-flex; flex-wrap:nowrap;");
            AddCommandButton(inner, 10, "Edit", L["Button_ExternalSystem_Modify"], "icon-edit", false);
            AddCommandButton(inner, 20, "Cancel", L["Button_ExternalSystem_Discard"], "icon-cancel", true);
            // Only Delete gets an explicit OnClick, which routes it to DeleteHandler; Edit, Cancel
            // and Save rely on the grid's handling of their command names.
            AddCommandButton(inner, 30, "Delete", L["Button_ExternalSystem_Delete"], "icon-delete", false,
                EventCallback.Factory.Create<GridCommandEventArgs>(this, DeleteHandler));
            AddCommandButton(inner, 40, "Save", L["Button_ExternalSystem_Save"], "icon-save", true);
            inner.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Offsets 3 and 4 are added only when ShowInEdit is true or a click handler is given, so the
    /// base must reserve base to base plus 6 either way. With base 30 for Delete: Command at 31,
    /// Class 32, OnClick 34, Title 35 and the icon at 36.
    /// </summary>
    private static void AddCommandButton(RenderTreeBuilder builder, int sequence, string command, string title, string icon, bool showInEdit, EventCallback<GridCommandEventArgs> onClick = default)
    {
        builder.OpenComponent<GridCommandButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Command", command);
        builder.AddComponentParameter(sequence + 2, "Class", "iconbutton");
        if (showInEdit)
        {
            builder.AddComponentParameter(sequence + 3, "ShowInEdit", true);
        }
        // A default EventCallback has no delegate, so omitting onClick leaves OnClick unset
        // instead of passing an empty callback.
        if (onClick.HasDelegate)
        {
            builder.AddComponentParameter(sequence + 4, "OnClick", onClick);
        }
        builder.AddComponentParameter(sequence + 5, "Title", title);
        // The icon is a use reference to a symbol id in IconMarkup; the id is concatenated into
        // raw markup, and the only values passed in are the fixed ids from RenderColumns.
        builder.AddAttribute(sequence + 6, "ChildContent", new RenderFragment(inner =>
            inner.AddMarkupContent(0, "<svg class=\"icon\"><use xlink:href=\"#" + icon + "\"></use></svg>")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared read-mode cell: the getter picks the property, and the same value fills both the
    /// tooltip and the visible text, so text cut short by the ellipsis class can still be read on
    /// hover.
    /// </summary>
    private static RenderFragment<object> TextCell(Func<ExternalSystemViewModel, object> getValue) =>
        context => builder =>
        {
            var system = context as ExternalSystemViewModel;
            var value = getValue(system);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "grid-cell-ellipsis");
            builder.AddAttribute(2, "title", value);
            builder.AddContent(3, value);
            builder.CloseElement();
        };

    /// <summary>
    /// Static because it needs no callback; the checkbox is disabled and only reflects the value.
    /// </summary>
    private static RenderFragment<object> CheckboxCell(Func<ExternalSystemViewModel, bool> getValue) =>
        context => builder =>
        {
            var system = context as ExternalSystemViewModel;
            builder.OpenComponent<EvviviaCheckbox>(0);
            builder.AddComponentParameter(1, "Value", getValue(system));
            builder.AddComponentParameter(2, "Disabled", true);
            builder.CloseComponent();
        };

    /// <summary>
    /// An instance method because the ValueChanged callback needs this page as its receiver; the
    /// setter closure writes the toggled value into the same row the getter read.
    /// </summary>
    private RenderFragment<object> CheckboxEditor(Func<ExternalSystemViewModel, bool> getValue, Action<ExternalSystemViewModel, bool> setValue) =>
        context => builder =>
        {
            var system = context as ExternalSystemViewModel;
            builder.OpenComponent<EvviviaCheckbox>(0);
            builder.AddComponentParameter(1, "Value", getValue(system));
            builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => setValue(system, value)));
            builder.CloseComponent();
        };

    /// <summary>
    /// Renders the filter text box for one column. Typing updates that column's backing field
    /// through setValue, and a key press inside the wrapping div goes to FilterOnEnter.
    /// </summary>
    private RenderFragment<FilterCellTemplateContext> FilterCell(Func<string> getValue, Action<string> setValue) =>
        context => builder =>
        {
            // Every render of any filter cell overwrites theFilterContext, so the field holds the
            // context of whichever filter cell rendered last.
            theFilterContext = context;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "flex-grow: 1;");
            // The key handler sits on the wrapping div rather than on the input, so it receives
            // key presses that bubble up from the text box.
            builder.AddAttribute(2, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => FilterOnEnter(args)));
            builder.OpenComponent<EvviviaTextInput>(3);
            builder.AddComponentParameter(4, "UpdateOn", EvviviaUpdateOn.Input);
            builder.AddComponentParameter(5, "Value", getValue());
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => setValue(value)));
            builder.CloseComponent();
            builder.CloseElement();
        };
}
