/*
 * Renders the role administration page at /adminroles: an admin sub-menu, a title row with an add
 * button, and an inline-editable grid over Roles. In that grid each role's workflows, validation
 * actions, modules, inventory access labels, inventories and, for global admins, tenant and
 * external system can be changed. The render method reads inherited state and handlers (Roles, the
 * All* option lists, FilterValString1 to 6, theFilterContext, GridRef and the Add, Update, Create
 * and Delete handlers) and writes user input back into RoleViewModel rows or those fields. Editor
 * templates bind straight to properties of the row being edited, except tenant and inventory
 * choices, which pass through RoleTenantChanged and InventoriesChanged. Which menu links and
 * columns appear depends on Global.AuthenticationType, Global.EnableJwtViews, the ClaimGlobalAdmin
 * policy and HasGlobalAdmin().
 */
using System;
using Brateria.Enterprise.Common;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Brateria.Enterprise.Portal.Data.Admin;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common.Structures;
using Brateria.Components.Components.EvviviaCombobox;
using Brateria.Components.Components.EvviviaTextInput;
using Brateria.Enterprise.Portal.Shared.Components;
using Brateria.Enterprise.Portal.Services.SelectionList;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Brateria.Components.Components.EvviviaButton;
using Brateria.Components.Styles;
using Brateria.Components.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Routing;

namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// Both Authorize attributes apply, so the page is reachable only by an authenticated user who
    /// also satisfies the AppAdmin policy.
    /// </summary>
    [Authorize]
    [Authorize(Policy = "AppAdmin")]
    [Microsoft.AspNetCore.Components.Route("/adminroles")]
    public class AdminRoles : AdminRolesModel
    {
        /// <summary>
        /// Builds the whole page on every render in a fixed order: the hidden icon sprite and
        /// stylesheet, the sub-menu, the title row, then the grid when Roles is set. Each Open call
        /// is matched by a Close call in the same branch, so adding or removing an element must
        /// keep the pairs balanced. The integer passed to each builder call is a Blazor sequence
        /// number that the renderer uses to match this render against the previous one. Each number
        /// must stay constant and unique for its place in the code, even inside conditional
        /// branches.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Writes a hidden SVG sprite whose symbols, with ids icon-edit, icon-delete,
            // icon-save, icon-cancel and icon-add_circle_outline, are drawn elsewhere through svg
            // use references to those ids, as the grid's command buttons do below. The zero-size
            // absolute positioning keeps the sprite from taking up layout space. The same static
            // block also links the css/Admin.css stylesheet.
            __builder.AddMarkupContent(0, "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs><symbol id=\"icon-edit\" viewBox=\"0 0 32 32\"><path d=\"M4 23v5h5l14.747-14.747-5-5-14.747 14.747zM27.613 9.387c0.52-0.52 0.52-1.36 0-1.880l-3.12-3.12c-0.52-0.52-1.36-0.52-1.880 0l-2.440 2.440 5 5 2.440-2.440z\"></path></symbol>\r\n        <symbol id=\"icon-delete\" viewBox=\"0 0 32 32\"><path d=\"M8 25.333c0 1.467 1.2 2.667 2.667 2.667h10.667c1.467 0 2.667-1.2 2.667-2.667v-16h-16v16zM25.333 5.333h-4.667l-1.333-1.333h-6.667l-1.333 1.333h-4.667v2.667h18.667v-2.667z\"></path></symbol>\r\n        <symbol id=\"icon-save\" viewBox=\"0 0 32 32\"><path d=\"M22.667 4h-16c-1.48 0-2.667 1.2-2.667 2.667v18.667c0 1.467 1.187 2.667 2.667 2.667h18.667c1.467 0 2.667-1.2 2.667-2.667v-16l-5.333-5.333zM16 25.333c-2.213 0-4-1.787-4-4s1.787-4 4-4 4 1.787 4 4-1.787 4-4 4zM20 12h-13.333v-5.333h13.333v5.333z\"></path></symbol>\r\n        <symbol id=\"icon-cancel\" viewBox=\"0 0 32 32\"><path d=\"M16 2.667c-7.373 0-13.333 5.96-13.333 13.333s5.96 13.333 13.333 13.333 13.333-5.96 13.333-13.333-5.96-13.333-13.333-13.333zM22.667 20.787l-1.88 1.88-4.787-4.787-4.787 4.787-1.88-1.88 4.787-4.787-4.787-4.787 1.88-1.88 4.787 4.787 4.787-4.787 1.88 1.88-4.787 4.787 4.787 4.787z\"></path></symbol>\r\n        <symbol id=\"icon-add_circle_outline\" viewBox=\"0 0 32 32\"><path d=\"M17.333 9.333h-2.667v5.333h-5.333v2.667h5.333v5.333h2.667v-5.333h5.333v-2.667h-5.333v-5.333zM16 2.667c-7.36 0-13.333 5.973-13.333 13.333s5.973 13.333 13.333 13.333 13.333-5.973 13.333-13.333-5.973-13.333-13.333-13.333zM16 26.667c-5.88 0-10.667-4.787-10.667-10.667s4.787-10.667 10.667-10.667 10.667 4.787 10.667 10.667-4.787 10.667-10.667 10.667z\"></path></symbol></defs></svg>\r\n\r\n<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n");
            // Wraps the sub-menu, the title row and the grid. Everything up to the matching
            // CloseElement at the end of the method sits inside this div.
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "content");
            __builder.AddAttribute(3, "style", "padding-top: 66px;");
            // The sub-menu is one nav holding one ul. Each link is an li/a pair closed in turn,
            // and the ul and the nav close together after the last AuthorizeView.
            __builder.OpenElement(4, "nav");
            __builder.AddAttribute(5, "class", "submenu");
            __builder.AddAttribute(6, "aria-label", "Sub navigation");
            __builder.OpenElement(7, "ul");
            __builder.OpenElement(8, "li");
            __builder.OpenElement(9, "a");
            __builder.AddAttribute(10, "href", "/adminusers");
            // Link texts come from the injected localizer L by resource key. The cast to the
            // non-generic IStringLocalizer selects its string indexer, and the LocalizedString it
            // returns is written as text content, which the renderer escapes.
            __builder.AddContent(11, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Users"]);
            __builder.CloseElement();
            __builder.CloseElement();
            // The Groups link appears only for the InternalJwtToken, JwtToken and Saml2 login types. With
            // any other login type the menu goes straight from Users to Roles.
            if (Global.AuthenticationType == AuthenticationTypes.InternalJwtToken || Global.AuthenticationType == AuthenticationTypes.JwtToken || Global.AuthenticationType == AuthenticationTypes.Saml2)
            {
                __builder.OpenElement(12, "li");
                __builder.OpenElement(13, "a");
                __builder.AddAttribute(14, "href", "/admingroups");
                __builder.AddContent(15, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Groups"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Roles is the current page, so only its item gets the active class; moving this class
            // to another li would highlight a different menu entry.
            __builder.OpenElement(16, "li");
            __builder.AddAttribute(17, "class", "active");
            __builder.OpenElement(18, "a");
            __builder.AddAttribute(19, "href", "/adminroles");
            __builder.AddContent(20, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Roles"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n\r\n            ");
            __builder.OpenElement(22, "li");
            __builder.OpenElement(23, "a");
            __builder.AddAttribute(24, "href", "/admindeps");
            __builder.AddContent(25, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Departments"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\r\n        ");
            // The links in this fragment render only for users who satisfy the ClaimGlobalAdmin
            // policy, which AuthorizeView evaluates against the current authentication state; the
            // context parameter is not used. Users who fail the policy see the menu end at
            // Departments.
            __builder.OpenComponent<AuthorizeView>(27);
            __builder.AddAttribute(28, "Policy", "ClaimGlobalAdmin");
            __builder.AddAttribute(29, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<AuthenticationState>)((AuthenticationState context) => (__builder2) => {
                __builder2.OpenElement(30, "li");
                __builder2.OpenElement(31, "a");
                __builder2.AddAttribute(32, "href", "/admintenants");
                __builder2.AddContent(33, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Tenants"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(34, "\r\n                ");
                __builder2.OpenElement(35, "li");
                __builder2.OpenElement(36, "a");
                __builder2.AddAttribute(37, "href", "/adminprojects");
                __builder2.AddContent(38, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Projects"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(39, "\r\n                ");
                __builder2.OpenElement(40, "li");
                __builder2.OpenElement(41, "a");
                __builder2.AddAttribute(42, "href", "/adminaccounts");
                __builder2.AddContent(43, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Accounts"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(44, "\r\n                ");
                __builder2.OpenElement(45, "li");
                __builder2.OpenElement(46, "a");
                __builder2.AddAttribute(47, "href", "/adminworkflows");
                __builder2.AddContent(48, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Workflows"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(49, "\r\n                ");
                __builder2.OpenElement(50, "li");
                __builder2.OpenElement(51, "a");
                __builder2.AddAttribute(52, "href", "/adminservices");
                __builder2.AddContent(53, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Services"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                // ExternalSystems appears between Services and Settings only when
                // Global.EnableJwtViews is true. The same flag gates the external system column in
                // the grid.
                if (Global.EnableJwtViews)
                {
                    __builder2.OpenElement(54, "li");
                    __builder2.OpenElement(55, "a");
                    __builder2.AddAttribute(56, "href", "/adminexternalsystems");
                    __builder2.AddContent(57, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["ExternalSystems"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(58, "li");
                __builder2.OpenElement(59, "a");
                __builder2.AddAttribute(60, "href", "/adminsettings");
                __builder2.AddContent(61, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Settings"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(62, "\r\n\t\t\t\t\t");
                __builder2.OpenElement(63, "li");
                __builder2.OpenElement(64, "a");
                __builder2.AddAttribute(65, "href", "/adminmodels");
                __builder2.AddContent(66, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Models"]);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(67, "\r\n        ");
            // A second AuthorizeView with the same ClaimGlobalAdmin policy adds the Inventories
            // entry after Models. It uses ChildContent instead of Authorized, which AuthorizeView
            // also renders only for authorized users, so the result is the same as placing the
            // item in the fragment above.
            __builder.OpenComponent<AuthorizeView>(68);
            __builder.AddAttribute(69, "Policy", "ClaimGlobalAdmin");
            __builder.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<AuthenticationState>)((AuthenticationState context) => (__builder2) => {
                // Static markup: this entry's text is fixed rather than looked up through L, and
                // it links to /admininventories.
                __builder2.AddMarkupContent(71, "<li><a href=\"/admininventories\">Inventories</a></li>");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(72, "\r\n\r\n");
            // Title row: the localized Roles_Title text in a div with the classes first and title,
            // next to a div classed third that holds the add button.
            __builder.OpenElement(73, "div");
            __builder.AddAttribute(74, "class", "outer");
            __builder.OpenElement(75, "div");
            __builder.AddAttribute(76, "class", "first title");
            __builder.AddContent(77, ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Roles_Title"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(78, "\r\n    ");
            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "third");
            // The add button calls AddNewRole. Because the callback is created with this page as
            // its receiver, Blazor re-renders the page after the handler finishes, so any state
            // AddNewRole changes shows up in the next render.
            __builder.OpenComponent<EvviviaButton>(81);
            __builder.AddAttribute(82, "ButtonText", ((Microsoft.Extensions.Localization.IStringLocalizer)L)["Button_Role_Add"]);
            __builder.AddAttribute(83, "OnButtonClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, AddNewRole));
            __builder.AddAttribute(84, "Variant", EvviviaVariant.Primary);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            // While Roles is null nothing is drawn after the title row; the grid first appears on
            // the render after Roles is set, and only then is GridRef captured. An empty
            // collection still draws the grid, with no rows.
            if (Roles != null)
            {
                // Opens a TelerikGrid of RoleViewModel bound to Roles, with reorderable but not
                // resizable columns, no paging, inline editing and a filter row. OnUpdate goes to
                // UpdateHandler and OnCreate to CreateHandler. The height is calc(100vh - 258px),
                // so in a 900px tall window the grid takes 900 - 258 = 642px, and because there is
                // no paging all rows sit in that space. The final argument stores the grid
                // instance in GridRef once it is rendered.
                __Blazor.Brateria.Enterprise.Portal.Pages.AdminRoles.TypeInference.CreateTelerikGrid_0(__builder, 85, 86, Roles, 87, "calc(100vh - 258px)", 88, false, 89, true, 90, false, 91, GridEditMode.Inline, 92, "bottomBorder usergrid",
                    93, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.GridCommandEventArgs>(this, UpdateHandler),
                    94, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.GridCommandEventArgs>(this, CreateHandler),
                    95, GridFilterMode.FilterRow, 96, (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    // Name column: a string field with a custom filter cell but no EditorTemplate,
                    // so in edit mode the grid uses its default editor for a string.
                    __builder2.OpenComponent<GridColumn>(97);
                    __builder2.AddAttribute(98, "Field", "Name");
                    __builder2.AddAttribute(99, "FieldType", typeof(string));
                    __builder2.AddAttribute(100, "Title", L["Name"]);
                    __builder2.AddAttribute(101, "Width", "auto");
                    // Display template. Each row arrives as object and is cast with as to
                    // RoleViewModel. The name is written both as cell text and as the title
                    // attribute, which browsers show as a tooltip on hover.
                    __builder2.AddAttribute(102, "Template", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = context as RoleViewModel;
                        __builder3.OpenElement(103, "div");
                        __builder3.AddAttribute(104, "class", "grid-cell-ellipsis");
                        __builder3.AddAttribute(105, "title", role.Name);
                        __builder3.AddContent(106, role.Name);
                        __builder3.CloseElement();
                    }
                    ));
                    // Custom filter cell. It first stores its context in the shared
                    // theFilterContext field. Every filter cell template on this page does the
                    // same, so after a render the field holds the context of whichever filter cell
                    // rendered last, not necessarily the one the user is typing in.
                    __builder2.AddAttribute(107, "FilterCellTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Telerik.Blazor.Components.FilterCellTemplateContext>)((context) => (__builder3) => {
                        theFilterContext = context;
                        __builder3.OpenElement(108, "div");
                        __builder3.AddAttribute(109, "style", "flex-grow: 1;");
                        // Key presses bubbling up from the text input reach this wrapper div and
                        // are passed, with their KeyboardEventArgs, to FilterOnEnter. The
                        // flex-grow style lets the div take the free width when its container is a
                        // flex box.
                        __builder3.AddAttribute(110, "onkeypress", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (args) => { return FilterOnEnter(args); }));
                        __builder3.OpenComponent<EvviviaTextInput>(111);
                        __builder3.AddAttribute(112, "UpdateOn", EvviviaUpdateOn.Change);
                        __builder3.AddAttribute(113, "Value", FilterValString1);
                        // Binds the input to FilterValString1: the current value flows in through
                        // Value, and ValueChanged writes the new text back into the field and
                        // re-renders this page. The third argument of CreateInferredEventCallback
                        // only fixes the callback's value type.
                        __builder3.AddAttribute(114, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString1 = __value, FilterValString1)));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(115, "\r\n\r\n            ");
                    // Workflows column. Its Field and its display use WorkflowsString, while its
                    // editor changes the Workflows list, so both RoleViewModel properties must
                    // describe the same data for the cell to match what was chosen.
                    __builder2.OpenComponent<GridColumn>(116);
                    __builder2.AddAttribute(117, "Field", "WorkflowsString");
                    __builder2.AddAttribute(118, "Title", L["Workflows"]);
                    __builder2.AddAttribute(119, "Width", "auto");
                    __builder2.AddAttribute(120, "Template", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = context as RoleViewModel;
                        __builder3.OpenElement(121, "div");
                        __builder3.AddAttribute(122, "class", "grid-cell-ellipsis");
                        __builder3.AddAttribute(123, "title", role.WorkflowsString);
                        __builder3.AddContent(124, role.WorkflowsString);
                        __builder3.CloseElement();
                    }
                    ));
                    // Editor: a multi-select whose options are built from AllWorkflows with
                    // PortalOptions.From of string, so its value type is string. The selection is
                    // two-way bound to role.Workflows, and each change replaces the row's list
                    // with the one the component reports.
                    __builder2.AddAttribute(125, "EditorTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = context as RoleViewModel;
                        __Blazor.Brateria.Enterprise.Portal.Pages.AdminRoles.TypeInference.CreatePortalMultiSelect_1(__builder3, 126, 127, L["PlaceHolder_Select_Workflows"], 128, PortalOptions.From<string>(AllWorkflows), 129, role.Workflows,
                            130, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.List<System.String>>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => role.Workflows = __value, role.Workflows)));
                    }
                    ));
                    // Same filter cell pattern as the Name column, bound to FilterValString2; it
                    // too overwrites theFilterContext.
                    __builder2.AddAttribute(131, "FilterCellTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Telerik.Blazor.Components.FilterCellTemplateContext>)((context) => (__builder3) => {
                        theFilterContext = context;
                        __builder3.OpenElement(132, "div");
                        __builder3.AddAttribute(133, "style", "flex-grow: 1;");
                        __builder3.AddAttribute(134, "onkeypress", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (args) => { return FilterOnEnter(args); }));
                        __builder3.OpenComponent<EvviviaTextInput>(135);
                        __builder3.AddAttribute(136, "UpdateOn", EvviviaUpdateOn.Change);
                        __builder3.AddAttribute(137, "Value", FilterValString2);
                        __builder3.AddAttribute(138, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString2 = __value, FilterValString2)));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(139, "\r\n\r\n            ");
                    // Validation actions column: it displays OtherActionsString and edits the
                    // OtherActions list, with the same display, editor and filter shape as the
                    // workflows column. Its title comes from the Validation_Actions key.
                    __builder2.OpenComponent<GridColumn>(140);
                    __builder2.AddAttribute(141, "Field", "OtherActionsString");
                    __builder2.AddAttribute(142, "Title", L["Validation_Actions"]);
                    __builder2.AddAttribute(143, "Width", "auto");
                    __builder2.AddAttribute(144, "Template", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = context as RoleViewModel;
                        __builder3.OpenElement(145, "div");
                        __builder3.AddAttribute(146, "class", "grid-cell-ellipsis");
                        __builder3.AddAttribute(147, "title", role.OtherActionsString);
                        __builder3.AddContent(148, role.OtherActionsString);
                        __builder3.CloseElement();
                    }
                    ));
                    // Options come from AllOther, and each change is written back to
                    // role.OtherActions as a new list.
                    __builder2.AddAttribute(149, "EditorTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = context as RoleViewModel;
                        __Blazor.Brateria.Enterprise.Portal.Pages.AdminRoles.TypeInference.CreatePortalMultiSelect_2(__builder3, 150, 151, L["PlaceHolder_Select_Actions"], 152, PortalOptions.From<string>(AllOther), 153, role.OtherActions,
                            154, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.List<System.String>>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => role.OtherActions = __value, role.OtherActions)));
                    }
                    ));
                    // Filter cell bound to FilterValString3; like the others it overwrites
                    // theFilterContext when it renders.
                    __builder2.AddAttribute(155, "FilterCellTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Telerik.Blazor.Components.FilterCellTemplateContext>)((context) => (__builder3) => {
                        theFilterContext = context;
                        __builder3.OpenElement(156, "div");
                        __builder3.AddAttribute(157, "style", "flex-grow: 1;");
                        __builder3.AddAttribute(158, "onkeypress", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (args) => { return FilterOnEnter(args); }));
                        __builder3.OpenComponent<EvviviaTextInput>(159);
                        __builder3.AddAttribute(160, "UpdateOn", EvviviaUpdateOn.Change);
                        __builder3.AddAttribute(161, "Value", FilterValString3);
                        __builder3.AddAttribute(162, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString3 = __value, FilterValString3)));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(163, "\r\n\r\n\r\n            ");
                    // Modules column: it displays ModulesString and edits the Modules list chosen
                    // from AllModules, with FilterValString4 as its filter text.
                    __builder2.OpenComponent<GridColumn>(164);
                    __builder2.AddAttribute(165, "Field", "ModulesString");
                    __builder2.AddAttribute(166, "Title", L["Role_Modules"]);
                    __builder2.AddAttribute(167, "Width", "auto");
                    __builder2.AddAttribute(168, "Template", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = context as RoleViewModel;
                        __builder3.OpenElement(169, "div");
                        __builder3.AddAttribute(170, "class", "grid-cell-ellipsis");
                        __builder3.AddAttribute(171, "title", role.ModulesString);
                        __builder3.AddContent(172, role.ModulesString);
                        __builder3.CloseElement();
                    }
                    ));
                    // PortalOptions.From of string turns each module string into an option, and
                    // role.Modules receives the new list on each change.
                    __builder2.AddAttribute(173, "EditorTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = context as RoleViewModel;
                        __Blazor.Brateria.Enterprise.Portal.Pages.AdminRoles.TypeInference.CreatePortalMultiSelect_3(__builder3, 174, 175, L["PlaceHolder_Select_Modules"], 176, PortalOptions.From<string>(AllModules), 177, role.Modules,
                            178, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.List<System.String>>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => role.Modules = __value, role.Modules)));
                    }
                    ));
                    // Fourth filter cell of the same pattern, bound to FilterValString4.
                    __builder2.AddAttribute(179, "FilterCellTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Telerik.Blazor.Components.FilterCellTemplateContext>)((context) => (__builder3) => {
                        theFilterContext = context;
                        __builder3.OpenElement(180, "div");
                        __builder3.AddAttribute(181, "style", "flex-grow: 1;");
                        __builder3.AddAttribute(182, "onkeypress", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (args) => { return FilterOnEnter(args); }));
                        __builder3.OpenComponent<EvviviaTextInput>(183);
                        __builder3.AddAttribute(184, "UpdateOn", EvviviaUpdateOn.Change);
                        __builder3.AddAttribute(185, "Value", FilterValString4);
                        __builder3.AddAttribute(186, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString4 = __value, FilterValString4)));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(187, "\r\n\r\n            ");
                    // Access label column. It has no Template, so the grid shows
                    // InventoryAccessLabelsString as it is, and Filterable false gives it no
                    // filter cell. The title and the fixed 260px width are literal, not localized.
                    __builder2.OpenComponent<GridColumn>(188);
                    __builder2.AddAttribute(189, "Field", "InventoryAccessLabelsString");
                    __builder2.AddAttribute(190, "Title", "InventoryAccessLabel");
                    __builder2.AddAttribute(191, "Width", "260px");
                    __builder2.AddAttribute(192, "Filterable", false);
                    // Editor for the row's access labels. Unlike the templates above it uses a
                    // direct cast, so a row that is not a RoleViewModel throws
                    // InvalidCastException here instead of giving null. Options come from
                    // LabelsFor(role), so each role can be offered its own list. Each option's
                    // value is the label Id and its text is DisplayName, and the chosen Ids are
                    // written straight back to role.InventoryAccessLabelIds.
                    __builder2.AddAttribute(193, "EditorTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = (RoleViewModel)context;
                        __builder3.OpenComponent<PortalMultiSelect<Guid>>(194);
                        __builder3.AddAttribute(195, "Placeholder", "Selecteer accesslabels");
                        __builder3.AddAttribute(196, "Options", PortalOptions.From<InventoryAccessLabelChoice, Guid>(
                            LabelsFor(role), item => item.Id, item => item.DisplayName));
                        __builder3.AddAttribute(197, "Values", role.InventoryAccessLabelIds);
                        __builder3.AddAttribute(198, "ValuesChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.List<System.Guid>>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => role.InventoryAccessLabelIds = __value, role.InventoryAccessLabelIds)));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(199, "\r\n            ");
                    // Inventories column: same layout as the access label column, 220px wide, not
                    // filterable, showing InventoriesString without a template.
                    __builder2.OpenComponent<GridColumn>(200);
                    __builder2.AddAttribute(201, "Field", "InventoriesString");
                    __builder2.AddAttribute(202, "Title", "Inventories");
                    __builder2.AddAttribute(203, "Width", "220px");
                    __builder2.AddAttribute(204, "Filterable", false);
                    __builder2.AddAttribute(205, "EditorTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                        var role = (RoleViewModel)context;
                        __builder3.OpenComponent<PortalMultiSelect<Guid>>(206);
                        __builder3.AddAttribute(207, "Values", role.InventoryIds);
                        // A change is not assigned to role.InventoryIds here; the new Guid list is
                        // handed with the row to InventoriesChanged. Because the selector's Values
                        // reads role.InventoryIds, a selection stays visible only if that method
                        // stores the list there. This page re-renders after the method returns.
                        __builder3.AddAttribute(208, "ValuesChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Collections.Generic.List<System.Guid>>(this, value => InventoriesChanged(role, value)));
                        __builder3.AddAttribute(209, "Placeholder", "Selecteer inventories");
                        // Options come from InventoriesFor(role), valued by inventory Id and
                        // labeled by RepositoryName. Two inventories that share a repository name
                        // would look the same in the list but still keep distinct Ids.
                        __builder3.AddAttribute(210, "Options", PortalOptions.From<SelectionListInventoryEdit, Guid>(
                            InventoriesFor(role), item => item.Id, item => item.RepositoryName));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                    // The tenant column, and the external system column inside this branch, exist
                    // only when HasGlobalAdmin() is true at render time. Otherwise the grid has no
                    // tenant or external system column, so those fields cannot be seen or edited
                    // on this page.
                    if (HasGlobalAdmin())
                    {
                        __builder2.OpenComponent<GridColumn>(211);
                        __builder2.AddAttribute(212, "Field", "TenantName");
                        __builder2.AddAttribute(213, "Title", L["Tenant"]);
                        __builder2.AddAttribute(214, "Width", "auto");
                        __builder2.AddAttribute(215, "Template", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                            var role = context as RoleViewModel;
                            __builder3.OpenElement(216, "div");
                            __builder3.AddAttribute(217, "class", "grid-cell-ellipsis");
                            __builder3.AddAttribute(218, "title", role.TenantName);
                            __builder3.AddContent(219, role.TenantName);
                            __builder3.CloseElement();
                        }
                        ));
                        // Tenant editor: a single-choice combobox over AllTenants in which both
                        // the value and the text are the tenant Name, so the selection is
                        // identified by name rather than by an id. Clearable is false, so the user
                        // cannot clear the choice once one is set.
                        __builder2.AddAttribute(220, "EditorTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                            var role = context as RoleViewModel;
                            __builder3.OpenComponent<EvviviaCombobox<string>>(221);
                            __builder3.AddAttribute(222, "Value", role.TenantName);
                            // A new tenant name goes to RoleTenantChanged together with the row
                            // instead of being assigned to role.TenantName. The combobox's Value
                            // reads role.TenantName, so the choice shows only if that method
                            // stores it there.
                            __builder3.AddAttribute(223, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, value => RoleTenantChanged(role, value)));
                            __builder3.AddAttribute(224, "Options", PortalOptions.From<Tenants, string>(
                                AllTenants, item => item.Name, item => item.Name));
                            __builder3.AddAttribute(225, "Clearable", false);
                            __builder3.CloseComponent();
                        }
                        ));
                        // Filter cell for the tenant column, bound to FilterValString5.
                        __builder2.AddAttribute(226, "FilterCellTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Telerik.Blazor.Components.FilterCellTemplateContext>)((context) => (__builder3) => {
                            theFilterContext = context;
                            __builder3.OpenElement(227, "div");
                            __builder3.AddAttribute(228, "style", "flex-grow: 1;");
                            __builder3.AddAttribute(229, "onkeypress", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (args) => { return FilterOnEnter(args); }));
                            __builder3.OpenComponent<EvviviaTextInput>(230);
                            __builder3.AddAttribute(231, "UpdateOn", EvviviaUpdateOn.Change);
                            __builder3.AddAttribute(232, "Value", FilterValString5);
                            __builder3.AddAttribute(233, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString5 = __value, FilterValString5)));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                        }
                        ));
                        __builder2.CloseComponent();
                        // The external system column needs both HasGlobalAdmin() and
                        // Global.EnableJwtViews; if either is false the column is left out.
                        if (Global.EnableJwtViews)
                        {
                            __builder2.OpenComponent<GridColumn>(234);
                            __builder2.AddAttribute(235, "Field", "ExternalSystemName");
                            __builder2.AddAttribute(236, "Title", L["ExternalSystemColumn"]);
                            __builder2.AddAttribute(237, "Width", "auto");
                            __builder2.AddAttribute(238, "Template", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                                var role = context as RoleViewModel;
                                __builder3.OpenElement(239, "div");
                                __builder3.AddAttribute(240, "class", "grid-cell-ellipsis");
                                __builder3.AddAttribute(241, "title", role.ExternalSystemName);
                                __builder3.AddContent(242, role.ExternalSystemName);
                                __builder3.CloseElement();
                            }
                            ));
                            // External system editor: options come from AllExternalSystems, keyed
                            // and labeled by Name, and the value is bound straight to
                            // role.ExternalSystemName. Unlike the tenant box, Clearable is true
                            // here, so a role may end up with no external system, and the cleared
                            // value the combobox reports is what gets stored.
                            __builder2.AddAttribute(243, "EditorTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Object>)((context) => (__builder3) => {
                                var role = context as RoleViewModel;
                                __builder3.OpenComponent<EvviviaCombobox<string>>(244);
                                __builder3.AddAttribute(245, "Options", PortalOptions.From<ExternalSystems, string>(
                                    AllExternalSystems, item => item.Name, item => item.Name));
                                __builder3.AddAttribute(246, "Clearable", true);
                                __builder3.AddAttribute(247, "Value", role.ExternalSystemName);
                                __builder3.AddAttribute(248, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => role.ExternalSystemName = __value, role.ExternalSystemName)));
                                __builder3.CloseComponent();
                            }
                            ));
                            // Last filter cell, bound to FilterValString6.
                            __builder2.AddAttribute(249, "FilterCellTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Telerik.Blazor.Components.FilterCellTemplateContext>)((context) => (__builder3) => {
                                theFilterContext = context;
                                __builder3.OpenElement(250, "div");
                                __builder3.AddAttribute(251, "style", "flex-grow: 1;");
                                __builder3.AddAttribute(252, "onkeypress", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (args) => { return FilterOnEnter(args); }));
                                __builder3.OpenComponent<EvviviaTextInput>(253);
                                __builder3.AddAttribute(254, "UpdateOn", EvviviaUpdateOn.Change);
                                __builder3.AddAttribute(255, "Value", FilterValString6);
                                __builder3.AddAttribute(256, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => FilterValString6 = __value, FilterValString6)));
                                __builder3.CloseComponent();
                                __builder3.CloseElement();
                            }
                            ));
                            __builder2.CloseComponent();
                        }
                    }
                    // Command column, 114px wide, holding four icon buttons in a non-wrapping
                    // inline flex row. The grid shows Edit and Delete on rows in read mode, and
                    // shows Cancel and Save, which are marked ShowInEdit, on the row being edited.
                    __builder2.OpenComponent<GridCommandColumn>(257);
                    __builder2.AddAttribute(258, "Width", "114px");
                    __builder2.AddAttribute(259, "Title", L["Actions"]);
                    __builder2.AddAttribute(260, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)((context) => (__builder3) => {
                        __builder3.OpenElement(261, "div");
                        __builder3.AddAttribute(262, "style", "display: inline-flex; flex-wrap:nowrap;");
                        // Edit puts the row into inline edit, which swaps each column's display
                        // for its EditorTemplate or the default editor. Its icon is the icon-edit
                        // symbol from the sprite at the top.
                        __builder3.OpenComponent<GridCommandButton>(263);
                        __builder3.AddAttribute(264, "Command", "Edit");
                        __builder3.AddAttribute(265, "Class", "iconbutton");
                        __builder3.AddAttribute(266, "Title", L["Button_Role_Modify"]);
                        __builder3.AddAttribute(267, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddMarkupContent(268, "<svg class=\"icon\"><use xlink:href=\"#icon-edit\"></use></svg>");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(269, "\r\n                    ");
                        // Cancel leaves edit mode. No OnCancel handler is set on the grid, so no
                        // code on this page runs when it is pressed.
                        __builder3.OpenComponent<GridCommandButton>(270);
                        __builder3.AddAttribute(271, "Command", "Cancel");
                        __builder3.AddAttribute(272, "Class", "iconbutton");
                        __builder3.AddAttribute(273, "ShowInEdit", true);
                        __builder3.AddAttribute(274, "Title", L["Button_Role_Discard"]);
                        __builder3.AddAttribute(275, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddMarkupContent(276, "<svg class=\"icon\"><use xlink:href=\"#icon-cancel\"></use></svg>");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(277, "\r\n                    ");
                        // Delete runs DeleteHandler through the button's own OnClick, since the
                        // grid parameters here set only OnUpdate and OnCreate. The
                        // GridCommandEventArgs passed to it carries the clicked row in its Item.
                        __builder3.OpenComponent<GridCommandButton>(278);
                        __builder3.AddAttribute(279, "Command", "Delete");
                        __builder3.AddAttribute(280, "Class", "iconbutton");
                        __builder3.AddAttribute(281, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.GridCommandEventArgs>(this, DeleteHandler));
                        __builder3.AddAttribute(282, "Title", L["Button_Role_Delete"]);
                        __builder3.AddAttribute(283, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddMarkupContent(284, "<svg class=\"icon\"><use xlink:href=\"#icon-delete\"></use></svg>");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(285, "\r\n                    ");
                        // Save ends the inline edit. The grid raises OnUpdate for an existing row
                        // or OnCreate for a row being inserted, and these reach UpdateHandler and
                        // CreateHandler.
                        __builder3.OpenComponent<GridCommandButton>(286);
                        __builder3.AddAttribute(287, "Command", "Save");
                        __builder3.AddAttribute(288, "Class", "iconbutton");
                        __builder3.AddAttribute(289, "ShowInEdit", true);
                        __builder3.AddAttribute(290, "Title", L["Button_Role_Save"]);
                        __builder3.AddAttribute(291, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddMarkupContent(292, "<svg class=\"icon\"><use xlink:href=\"#icon-save\"></use></svg>");
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ), 293, new System.Action<Telerik.Blazor.Components.TelerikGrid<Brateria.Enterprise.Portal.Data.Admin.RoleViewModel>>((value) => GridRef = value));
            }
            // Closes the content div opened at the top of the method; this runs whether or not the
            // grid was drawn.
            __builder.CloseElement();
        }

        /// <summary>
        /// The localizer is injected before the first render; the null! initializer only tells the
        /// nullable checker that it will be set. Every resource key on this page, such as
        /// Roles_Title or Button_Role_Add, is looked up through it.
        /// </summary>
        [Microsoft.AspNetCore.Components.Inject]
        private IStringLocalizer<AdminRoles> L { get; set; } = null!;
    }
}
namespace __Blazor.Brateria.Enterprise.Portal.Pages.AdminRoles
{
    /// <summary>
    /// Generic helpers that open the grid and multi-select components with their type parameter
    /// inferred from the arguments, so the calls above need not spell out RoleViewModel or string.
    /// Each helper takes as parameters the sequence numbers for its component and attributes, so
    /// the render tree keeps the numbers chosen at the call site.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Opens a TelerikGrid of TItem, with TItem inferred from the Data argument's IEnumerable
        /// and from the reference callback's type; on this page that is RoleViewModel. The
        /// attributes are added in parameter order, and the GridColumns fragment supplies the
        /// columns.
        /// </summary>
        public static void CreateTelerikGrid_0<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.Boolean __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::System.Boolean __arg4, int __seq5, global::Telerik.Blazor.GridEditMode __arg5, int __seq6, global::System.String __arg6, int __seq7, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.GridCommandEventArgs> __arg7, int __seq8, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.GridCommandEventArgs> __arg8, int __seq9, global::Telerik.Blazor.GridFilterMode __arg9, int __seq10, global::Microsoft.AspNetCore.Components.RenderFragment __arg10, int __seq11, global::System.Action<global::Telerik.Blazor.Components.TelerikGrid<TItem>> __arg11)
        {
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikGrid<TItem>>(seq);
        __builder.AddAttribute(__seq0, "Data", __arg0);
        __builder.AddAttribute(__seq1, "Height", __arg1);
        __builder.AddAttribute(__seq2, "Resizable", __arg2);
        __builder.AddAttribute(__seq3, "Reorderable", __arg3);
        __builder.AddAttribute(__seq4, "Pageable", __arg4);
        __builder.AddAttribute(__seq5, "EditMode", __arg5);
        // RuntimeHelpers.TypeCheck of string only makes the argument be checked as a string; it
        // passes the value through unchanged.
        __builder.AddAttribute(__seq6, "Class", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(__arg6));
        __builder.AddAttribute(__seq7, "OnUpdate", __arg7);
        __builder.AddAttribute(__seq8, "OnCreate", __arg8);
        __builder.AddAttribute(__seq9, "FilterMode", __arg9);
        __builder.AddAttribute(__seq10, "GridColumns", __arg10);
        // Once the grid instance exists, the renderer calls this capture with it. The cast hands
        // the callback the typed grid, which on this page assigns it to GridRef; until then
        // GridRef keeps whatever value it had.
        __builder.AddComponentReferenceCapture(__seq11, (__inst) => {
        __arg11((global::Telerik.Blazor.Components.TelerikGrid<TItem>)__inst);
        }
        );
        __builder.CloseComponent();
        }
        /// <summary>
        /// Opens PortalMultiSelect of TValue, with TValue taken from the list of EvviviaOption
        /// passed as options. The workflows editor passes string options, so TValue is string
        /// there.
        /// </summary>
        public static void CreatePortalMultiSelect_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<TValue>> __arg1, int __seq2, global::System.Collections.Generic.List<TValue> __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.List<TValue>> __arg3)
        {
        __builder.OpenComponent<global::Brateria.Enterprise.Portal.Shared.Components.PortalMultiSelect<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Placeholder", __arg0);
        __builder.AddAttribute(__seq1, "Options", __arg1);
        // Values and ValuesChanged are set as a pair, so the component both shows and reports back
        // the same List<TValue>.
        __builder.AddAttribute(__seq2, "Values", __arg2);
        __builder.AddAttribute(__seq3, "ValuesChanged", __arg3);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Same body as CreatePortalMultiSelect_1. The validation actions editor calls it with
        /// string options built from AllOther.
        /// </summary>
        public static void CreatePortalMultiSelect_2<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<TValue>> __arg1, int __seq2, global::System.Collections.Generic.List<TValue> __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.List<TValue>> __arg3)
        {
        __builder.OpenComponent<global::Brateria.Enterprise.Portal.Shared.Components.PortalMultiSelect<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Placeholder", __arg0);
        __builder.AddAttribute(__seq1, "Options", __arg1);
        __builder.AddAttribute(__seq2, "Values", __arg2);
        __builder.AddAttribute(__seq3, "ValuesChanged", __arg3);
        __builder.CloseComponent();
        }
        /// <summary>
        /// Same body again. The modules editor calls it with string options built from AllModules.
        /// </summary>
        public static void CreatePortalMultiSelect_3<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.String __arg0, int __seq1, global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<TValue>> __arg1, int __seq2, global::System.Collections.Generic.List<TValue> __arg2, int __seq3, global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.List<TValue>> __arg3)
        {
        __builder.OpenComponent<global::Brateria.Enterprise.Portal.Shared.Components.PortalMultiSelect<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Placeholder", __arg0);
        __builder.AddAttribute(__seq1, "Options", __arg1);
        __builder.AddAttribute(__seq2, "Values", __arg2);
        __builder.AddAttribute(__seq3, "ValuesChanged", __arg3);
        __builder.CloseComponent();
        }
    }
}
