/*
 * Renders the account administration page as a hand-built Blazor render tree: a submenu of admin
 * links, a title, and an inline-editable Telerik grid of AccountViewModel rows bound to Accounts.
 * BuildRenderTree lays out the page and passes BuildColumns to the grid, which uses small factory
 * methods to build each cell, editor, filter and command-button fragment. Editors write straight
 * into the row item the grid hands them, and saving goes through the grid's Save command to
 * UpdateHandler. The three filter cells read and write FilterValString1 to FilterValString3 and
 * record their filter context in theFilterContext, which FilterOnEnter runs on keypress.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Components.Models;
using Brateria.Components.Styles;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Shared.Components;
using Brateria.Enterprise.Structures;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// ASP.NET Core requires every stacked Authorize attribute to pass, so a user needs an
    /// authenticated identity and must satisfy both the AppAdmin and ClaimGlobalAdmin policies to
    /// reach this route.
    /// </summary>
    [Authorize]
    [Authorize(Policy = "AppAdmin")]
    [Authorize(Policy = "ClaimGlobalAdmin")]
    [Route("/adminaccounts")]
    public class AdminAccounts : AdminAccountsModel
    {
        #region Dependencies
        [Inject]
        private IStringLocalizer<AdminRoles> L { get; set; }
        #endregion

        /// <summary>
        /// Whitespace markup placed between some submenu items; it only affects the emitted HTML
        /// text, not the layout.
        /// </summary>
        private const string NavSeparator = "\r\n        ";

        /// <summary>
        /// Hidden zero-size SVG sprite sheet followed by the page stylesheet link; each symbol id
        /// here is referenced by AddCommandButton through an svg use element, so renaming an id
        /// means changing the icon argument passed there too.
        /// </summary>
        private const string IconSprites =
            "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs>"
            + "<symbol id=\"icon-edit\" viewBox=\"0 0 32 32\"><path d=\"M4 23v5h5l14.747-14.747-5-5-14.747 14.747zM27.613 9.387c0.52-0.52 0.52-1.36 0-1.880l-3.12-3.12c-0.52-0.52-1.36-0.52-1.88 0l-2.44 2.44 5 5 2.44-2.44z\"></path></symbol>\r\n        "
            + "<symbol id=\"icon-delete\" viewBox=\"0 0 32 32\"><path d=\"M8 25.333c0 1.467 1.2 2.667 2.667 2.667h10.667c1.467 0 2.667-1.2 2.667-2.667v-16h-16v16zM25.333 5.333h-4.667l-1.333-1.333h-6.667l-1.333 1.333h-4.667v2.667h18.667v-2.667z\"></path></symbol>\r\n        "
            + "<symbol id=\"icon-save\" viewBox=\"0 0 32 32\"><path d=\"M22.667 4h-16c-1.48 0-2.667 1.2-2.667 2.667v18.667c0 1.467 1.187 2.667 2.667 2.667h18.667c1.467 0 2.667-1.2 2.667-2.667v-16l-5.333-5.333zM16 25.333c-2.213 0-4-1.787-4-4s1.787-4 4-4 4 1.787 4 4-1.787 4-4 4zM20 12h-13.333v-5.333h13.333v5.333z\"></path></symbol>\r\n        "
            + "<symbol id=\"icon-cancel\" viewBox=\"0 0 32 32\"><path d=\"M16 2.667c-7.373 0-13.333 5.96-13.333 13.333s5.96 13.333 13.333 13.333 13.333-5.96 13.333-13.333-5.96-13.333-13.333-13.333zM22.667 20.787l-1.88 1.88-4.787-4.787-4.787 4.787-1.88-1.88 4.787-4.787-4.787-4.787 1.88-1.88 4.787 4.787 4.787-4.787 1.88 1.88-4.787 4.787 4.787 4.787z\"></path></symbol>\r\n        "
            + "<symbol id=\"icon-add_circle_outline\" viewBox=\"0 0 32 32\"><path d=\"M17.333 9.333h-2.667v5.333h-5.333v2.667h5.333v5.333h2.667v-5.333h5.333v-2.667h-5.333v-5.333zM16 2.667c-7.36 0-13.333 5.973-13.333 13.333s5.973 13.333 13.333 13.333 13.333-5.973 13.333-13.333-5.973-13.333-13.333-13.333zM16 26.667c-5.88 0-10.667-4.787-10.667-10.667s4.787-10.667 10.667-10.667 10.667 4.787 10.667 10.667-4.787 10.667-10.667 10.667z\"></path></symbol>"
            + "</defs></svg>\r\n\r\n"
            + "<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n";

        /// <summary>
        /// Sequence numbers are fixed literals rather than counters, so Blazor's diff can match the
        /// same frame across renders even when conditional nav items appear or vanish.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Emitted first so the sprite symbols exist in the document before any grid button
            // references them.
            builder.AddMarkupContent(0, IconSprites);

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "content");
            builder.AddAttribute(3, "style", "padding-top: 66px;");
            builder.OpenElement(4, "nav");
            builder.AddAttribute(5, "class", "submenu");
            builder.AddAttribute(6, "aria-label", "Sub navigation");
            builder.OpenElement(7, "ul");

            // AddNavItem wraps each entry in its own region, which is why each call needs only one
            // outer sequence number.
            AddNavItem(builder, 8, "/adminusers", L["Users"].Value);
            // The Groups link is shown only for the Database, Windows and AzureAd authentication
            // types; for any other type, sequence 9 is skipped and the remaining items keep their
            // numbers.
            if (Global.AuthenticationType == AuthenticationTypes.Database
                || Global.AuthenticationType == AuthenticationTypes.Windows
                || Global.AuthenticationType == AuthenticationTypes.AzureAd)
            {
                AddNavItem(builder, 9, "/admingroups", L["Groups"].Value);
            }
            AddNavItem(builder, 10, "/adminroles", L["Roles"].Value);
            builder.AddMarkupContent(11, NavSeparator);
            AddNavItem(builder, 12, "/admindeps", L["Departments"].Value);
            builder.AddMarkupContent(13, NavSeparator);
            AddNavItem(builder, 14, "/admintenants", L["Tenants"].Value);
            builder.AddMarkupContent(15, NavSeparator);
            AddNavItem(builder, 16, "/adminprojects", L["Projects"].Value);
            builder.AddMarkupContent(17, NavSeparator);
            // The final true marks this page's own entry with the active class.
            AddNavItem(builder, 18, "/adminaccounts", L["Accounts"].Value, true);
            builder.AddMarkupContent(19, NavSeparator);
            AddNavItem(builder, 20, "/adminworkflows", L["Workflows"].Value);
            builder.AddMarkupContent(21, NavSeparator);
            AddNavItem(builder, 22, "/adminservices", L["Services"].Value);
            // The external systems link depends on the Global.EnableJwtViews flag and, like
            // Groups, keeps its slot number when absent.
            if (Global.EnableJwtViews)
            {
                AddNavItem(builder, 23, "/adminexternalsystems", L["ExternalSystems"].Value);
            }
            AddNavItem(builder, 24, "/adminsettings", L["Settings"].Value);
            builder.AddMarkupContent(25, NavSeparator);
            AddNavItem(builder, 26, "/adminmodels", L["Models"].Value);
            builder.AddMarkupContent(27, NavSeparator);

            // Adds the Inventories entry only when the ClaimGlobalAdmin policy passes; the
            // authentication state passed to ChildContent is not used, and the markup is a fixed
            // string that is not localized.
            builder.OpenComponent<AuthorizeView>(28);
            builder.AddComponentParameter(29, "Policy", "ClaimGlobalAdmin");
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment<AuthenticationState>)(state => item =>
                item.AddMarkupContent(0, "<li><a href=\"/admininventories\">Inventories</a></li>")));
            builder.CloseComponent();

            // Closes the ul and then the nav; the content div opened at sequence 1 stays open
            // until the end of the method so the title and grid sit inside it.
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n\r\n");

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "outer");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "first title");
            builder.AddContent(36, L["Accounts_Title"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(37, "\r\n\r\n");

            // The grid gets its rows from Accounts; paging and grouping are off, so every row sits
            // in one scrolling body whose height is the viewport minus a fixed 258px.
            builder.OpenComponent<TelerikGrid<AccountViewModel>>(38);
            builder.AddComponentParameter(39, "Data", Accounts);
            builder.AddComponentParameter(40, "Height", "calc(100vh - 258px)");
            builder.AddComponentParameter(41, "Pageable", false);
            builder.AddComponentParameter(42, "Sortable", true);
            builder.AddComponentParameter(43, "Groupable", false);
            builder.AddComponentParameter(44, "EditMode", GridEditMode.Inline);
            builder.AddComponentParameter(45, "Class", "bottomBorder usergrid");
            // Inline edits are committed only through this callback: the Save command raises
            // OnUpdate, and UpdateHandler receives the edited item in GridCommandEventArgs.
            builder.AddComponentParameter(46, "OnUpdate", EventCallback.Factory.Create<GridCommandEventArgs>(this, new Action<GridCommandEventArgs>(UpdateHandler)));
            builder.AddComponentParameter(47, "FilterMode", GridFilterMode.FilterRow);
            // Columns are supplied as a fragment so the grid can render them inside its own column
            // context.
            builder.AddComponentParameter(48, "GridColumns", (RenderFragment)BuildColumns);
            // The grid instance is stored in GridRef when rendering completes, so GridRef stays
            // null until after the first render.
            builder.AddComponentReferenceCapture(49, component => GridRef = (TelerikGrid<AccountViewModel>)component);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Each column uses its own block of ten sequence numbers (0, 10, 20 and so on), so adding
        /// a parameter to one column does not shift the numbers of any other.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder columns)
        {
            // Name, ProjectName, IsActive and Id are read-only in edit mode, while IsGlobal,
            // IsVisible and TenantName get editor templates.
            columns.OpenComponent<GridColumn>(0);
            columns.AddComponentParameter(1, "Field", "Name");
            columns.AddComponentParameter(2, "Title", L["Name"].Value);
            columns.AddComponentParameter(3, "Width", "300px");
            columns.AddComponentParameter(4, "Editable", false);
            columns.AddComponentParameter(5, "Template", TextCell(account => account.Name));
            // Name, ProjectName and TenantName share the FilterCell builder, and each column is
            // bound to its own FilterValString field through a getter and setter pair.
            columns.AddComponentParameter(6, "FilterCellTemplate", FilterCell(() => FilterValString1, value => FilterValString1 = value));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(10);
            columns.AddComponentParameter(11, "Field", "ProjectName");
            columns.AddComponentParameter(12, "Title", L["Project"].Value);
            columns.AddComponentParameter(13, "Editable", false);
            columns.AddComponentParameter(14, "Width", "auto");
            columns.AddComponentParameter(15, "Template", TextCell(account => account.ProjectName));
            columns.AddComponentParameter(16, "FilterCellTemplate", FilterCell(() => FilterValString2, value => FilterValString2 = value));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(20);
            columns.AddComponentParameter(21, "Field", "IsActive");
            columns.AddComponentParameter(22, "Title", L["Active"].Value);
            columns.AddComponentParameter(23, "Width", "114px");
            columns.AddComponentParameter(24, "Editable", false);
            // The checkbox columns turn filtering off, so they show no filter cell; the Id column
            // sets no filter template, so it keeps the grid's built-in filter cell.
            columns.AddComponentParameter(25, "Filterable", false);
            columns.AddComponentParameter(26, "Template", CheckboxCell(account => account.IsActive));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(30);
            columns.AddComponentParameter(31, "Field", "IsGlobal");
            columns.AddComponentParameter(32, "Title", L["Global"].Value);
            columns.AddComponentParameter(33, "Width", "114px");
            columns.AddComponentParameter(34, "Filterable", false);
            columns.AddComponentParameter(35, "Template", CheckboxCell(account => account.IsGlobal));
            // The getter and setter lambdas let one CheckboxEditor implementation serve both
            // boolean columns.
            columns.AddComponentParameter(36, "EditorTemplate", CheckboxEditor(account => account.IsGlobal, (account, value) => account.IsGlobal = value));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(40);
            columns.AddComponentParameter(41, "Field", "IsVisible");
            columns.AddComponentParameter(42, "Title", L["Visible"].Value);
            columns.AddComponentParameter(43, "Width", "114px");
            columns.AddComponentParameter(44, "Filterable", false);
            columns.AddComponentParameter(45, "Template", CheckboxCell(account => account.IsVisible));
            columns.AddComponentParameter(46, "EditorTemplate", CheckboxEditor(account => account.IsVisible, (account, value) => account.IsVisible = value));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(50);
            columns.AddComponentParameter(51, "Field", "TenantName");
            columns.AddComponentParameter(52, "Title", L["Tenant"].Value);
            columns.AddComponentParameter(53, "Width", "auto");
            columns.AddComponentParameter(54, "Template", TextCell(account => account.TenantName));
            // TenantName is the only editable text column, and it uses a combobox limited to known
            // tenants instead of free text.
            columns.AddComponentParameter(55, "EditorTemplate", TenantEditor());
            columns.AddComponentParameter(56, "FilterCellTemplate", FilterCell(() => FilterValString3, value => FilterValString3 = value));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(60);
            columns.AddComponentParameter(61, "Field", "Id");
            columns.AddComponentParameter(62, "Title", L["Id"].Value);
            columns.AddComponentParameter(63, "Editable", false);
            columns.AddComponentParameter(64, "Template", TextCell(account => account.Id));
            columns.CloseComponent();

            columns.OpenComponent<GridCommandColumn>(70);
            columns.AddComponentParameter(71, "Width", "114px");
            columns.AddComponentParameter(72, "Title", L["Actions"].Value);
            // The command column ignores the row context; the grid decides which buttons are
            // visible from each button's ShowInEdit flag and the row's edit state.
            columns.AddComponentParameter(73, "ChildContent", (RenderFragment<object>)(context => buttons =>
            {
                buttons.OpenElement(0, "div");
                buttons.AddAttribute(1, "style", "display: inline-flex; flex-wrap:nowrap;");
                // Edit leaves ShowInEdit at its default, so it is shown outside edit mode, while
                // Cancel and Save appear only while the row is being edited.
                AddCommandButton(buttons, 2, "Edit", false, L["Button_Project_Modify"].Value, "icon-edit");
                AddCommandButton(buttons, 3, "Cancel", true, L["Button_Project_Discard"].Value, "icon-cancel");
                AddCommandButton(buttons, 4, "Save", true, L["Button_Project_Save"].Value, "icon-save");
                buttons.CloseElement();
            }));
            columns.CloseComponent();
        }

        /// <summary>
        /// Opens a region so the element sequence numbers inside (0 to 4) are scoped to this call
        /// and can repeat safely for every nav item.
        /// </summary>
        private static void AddNavItem(RenderTreeBuilder builder, int sequence, string href, string text, bool active = false)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "li");
            // The class attribute is added only for the active item; other items get no class
            // attribute at all.
            if (active)
            {
                builder.AddAttribute(1, "class", "active");
            }
            builder.OpenElement(2, "a");
            builder.AddAttribute(3, "href", href);
            builder.AddContent(4, text);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses a region for the same reason as AddNavItem: the button's inner sequence numbers
        /// repeat across the three calls.
        /// </summary>
        private static void AddCommandButton(RenderTreeBuilder builder, int sequence, string command, bool showInEdit, string title, string icon)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<GridCommandButton>(0);
            builder.AddComponentParameter(1, "Command", command);
            builder.AddComponentParameter(2, "Class", "iconbutton");
            // ShowInEdit is set only when true, leaving the grid's default for other buttons.
            if (showInEdit)
            {
                builder.AddComponentParameter(3, "ShowInEdit", true);
            }
            builder.AddComponentParameter(4, "Title", title);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(0, $"<svg class=\"icon\"><use xlink:href=\"#{icon}\"></use></svg>")));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a read-only cell that shows the selected value both as text and as a hover title,
        /// so a value cut off by the ellipsis class can still be read in full.
        /// </summary>
        private static RenderFragment<object> TextCell(Func<AccountViewModel, object> selector)
        {
            return context => cell =>
            {
                // The grid passes each row as object; the as cast yields null for any other type,
                // and the selector then receives that null.
                var account = context as AccountViewModel;
                var text = selector(account);
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "class", "grid-cell-ellipsis");
                cell.AddAttribute(2, "title", text);
                cell.AddContent(3, text);
                cell.CloseElement();
            };
        }

        /// <summary>
        /// The checkbox is always disabled here; changes happen only through CheckboxEditor while a
        /// row is in edit mode.
        /// </summary>
        private static RenderFragment<object> CheckboxCell(Func<AccountViewModel, bool> selector)
        {
            return context => cell =>
            {
                var account = context as AccountViewModel;
                cell.OpenComponent<EvviviaCheckbox>(0);
                cell.AddComponentParameter(1, "Value", selector(account));
                cell.AddComponentParameter(2, "Disabled", true);
                cell.CloseComponent();
            };
        }

        /// <summary>
        /// The setter writes into the row item given as the editor context, so the change is held
        /// on that item until Save raises OnUpdate or Cancel discards the edit.
        /// </summary>
        private RenderFragment<object> CheckboxEditor(Func<AccountViewModel, bool> getValue, Action<AccountViewModel, bool> setValue)
        {
            return context => cell =>
            {
                var account = context as AccountViewModel;
                cell.OpenComponent<EvviviaCheckbox>(0);
                cell.AddComponentParameter(1, "Value", getValue(account));
                cell.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) => setValue(account, value)));
                cell.CloseComponent();
            };
        }

        /// <summary>
        /// The account stores only the tenant name, so the combobox uses Name as both option value
        /// and label; two tenants with the same name cannot be told apart.
        /// </summary>
        private RenderFragment<object> TenantEditor()
        {
            return context => cell =>
            {
                var account = context as AccountViewModel;
                cell.OpenComponent<EvviviaCombobox<string>>(0);
                // Options are rebuilt from AllTenants every time the editor renders, so a change
                // to AllTenants shows up the next time the cell renders.
                cell.AddComponentParameter(1, "Options", PortalOptions.From<Tenants, string>(AllTenants, item => item.Name, item => item.Name));
                // Clearable is false, so an account in edit mode cannot be left without a tenant.
                cell.AddComponentParameter(2, "Clearable", false);
                cell.AddComponentParameter(3, "Value", account.TenantName);
                cell.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { account.TenantName = value; }));
                cell.CloseComponent();
            };
        }

        /// <summary>
        /// Returns a filter fragment whose text box reads and writes one filter field through the
        /// given delegates; the grid's own filtering is not applied here.
        /// </summary>
        private RenderFragment<FilterCellTemplateContext> FilterCell(Func<string> getValue, Action<string> setValue)
        {
            return context => cell =>
            {
                // Every filter cell writes its context to the same theFilterContext field while
                // rendering, so after a render the field holds the context of whichever filter
                // cell rendered last.
                theFilterContext = context;
                cell.OpenElement(0, "div");
                cell.AddAttribute(1, "style", "flex-grow: 1;");
                // The keypress handler sits on the wrapping div, so key presses that bubble up
                // from the text input reach FilterOnEnter.
                cell.AddAttribute(2, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs args) => FilterOnEnter(args)));
                cell.OpenComponent<EvviviaTextInput>(3);
                cell.AddComponentParameter(4, "UpdateOn", EvviviaUpdateOn.Input);
                cell.AddComponentParameter(5, "Value", getValue());
                // Typed text goes only into the bound filter field; the filter is run later by
                // FilterOnEnter, not by this callback.
                cell.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => setValue(value)));
                cell.CloseComponent();
                cell.CloseElement();
            };
        }
    }
}
