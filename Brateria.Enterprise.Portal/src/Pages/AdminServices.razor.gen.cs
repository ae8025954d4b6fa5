/*
 * Renders the admin Services page, which is reachable only by users who are authenticated and meet
 * both the AppAdmin and ClaimGlobalAdmin policies. The page shows a sub-navigation bar linking the
 * other admin pages, a server selector, and a Telerik list view with one block per service. The
 * AdminServicesModel base supplies the data and handlers. ServerList and SelectedServer feed the
 * selector, and FilteredServices feeds the list. UpdateHandler receives the list's Save command,
 * and NavigateToServiceLog and the Confirm methods receive the per-service button clicks. Picking
 * a server writes SelectedServer back through a two-way callback, and the base decides which
 * services FilteredServices yields.
 */
#pragma warning disable 1591

namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// Stacked Authorize attributes are combined, so a request must pass every one of them: an
    /// authenticated user who satisfies both named policies.
    /// </summary>
    [Microsoft.AspNetCore.Authorization.Authorize]
    [Microsoft.AspNetCore.Authorization.Authorize(Policy="AppAdmin")]
    [Microsoft.AspNetCore.Authorization.Authorize(Policy="ClaimGlobalAdmin")]
    [Microsoft.AspNetCore.Components.RouteAttribute("/adminservices")]
    public class AdminServices : AdminServicesModel
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole page on every render. Each Open call must be matched by a Close call in
        /// the same order, or every later frame nests wrongly. The sequence numbers stay fixed per
        /// position so the renderer can match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // A zero-size, absolutely positioned SVG sprite takes no layout space but defines
            // symbols by id. The buttons below reference icon-cancel, icon-save and icon-edit
            // through use elements. The same markup also pulls in Admin.css for the page classes.
            __builder.AddMarkupContent(0, "<svg aria-hidden=\"true\" style=\"position: absolute; width: 0; height: 0; overflow: hidden;\" version=\"1.1\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\"><defs><symbol id=\"icon-edit\" viewBox=\"0 0 32 32\"><path d=\"M4 23v5h5l14.747-14.747-5-5-14.747 14.747zM27.613 9.387c0.52-0.52 0.52-1.36 0-1.88l-3.12-3.12c-0.52-0.52-1.36-0.52-1.88 0l-2.44 2.44 5 5 2.44-2.44z\"></path></symbol>\r\n        <symbol id=\"icon-delete\" viewBox=\"0 0 32 32\"><path d=\"M8 25.333c0 1.467 1.2 2.667 2.667 2.667h10.667c1.467 0 2.667-1.2 2.667-2.667v-16h-16v16zM25.333 5.333h-4.667l-1.333-1.333h-6.667l-1.333 1.333h-4.667v2.667h18.667v-2.667z\"></path></symbol>\r\n        <symbol id=\"icon-save\" viewBox=\"0 0 32 32\"><path d=\"M22.667 4h-16c-1.48 0-2.667 1.2-2.667 2.667v18.667c0 1.467 1.187 2.667 2.667 2.667h18.667c1.467 0 2.667-1.2 2.667-2.667v-16l-5.333-5.333zM16 25.333c-2.213 0-4-1.787-4-4s1.787-4 4-4 4 1.787 4 4-1.787 4-4 4zM20 12h-13.333v-5.333h13.333v5.333z\"></path></symbol>\r\n        <symbol id=\"icon-cancel\" viewBox=\"0 0 32 32\"><path d=\"M16 2.667c-7.373 0-13.333 5.96-13.333 13.333s5.96 13.333 13.333 13.333 13.333-5.96 13.333-13.333-5.96-13.333-13.333-13.333zM22.667 20.787l-1.88 1.88-4.787-4.787-4.787 4.787-1.88-1.88 4.787-4.787-4.787-4.787 1.88-1.88 4.787 4.787 4.787-4.787 1.88 1.88-4.787 4.787 4.787 4.787z\"></path></symbol>\r\n        <symbol id=\"icon-add_circle_outline\" viewBox=\"0 0 32 32\"><path d=\"M17.333 9.333h-2.667v5.333h-5.333v2.667h5.333v5.333h2.667v-5.333h5.333v-2.667h-5.333v-5.333zM16 2.667c-7.36 0-13.333 5.973-13.333 13.333s5.973 13.333 13.333 13.333 13.333-5.973 13.333-13.333-5.973-13.333-13.333-13.333zM16 26.667c-5.88 0-10.667-4.787-10.667-10.667s4.787-10.667 10.667-10.667 10.667 4.787 10.667 10.667-4.787 10.667-10.667 10.667z\"></path></symbol></defs></svg>\r\n\r\n<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n");
// The top padding keeps the content below whatever sits above the page; this div stays open until
// the final close at the end of the method.
__builder.OpenElement(1, "div");
__builder.AddAttribute(2, "class", "content admin-services-page");
__builder.AddAttribute(3, "style", "padding-top: 66px;");
// Each submenu entry is an li holding one anchor; the text comes from the localizer L, so a
// missing resource key shows in place of a translated label.
__builder.OpenElement(4, "nav");
__builder.AddAttribute(5, "class", "submenu");
__builder.AddAttribute(6, "aria-label", "Sub navigation");
__builder.OpenElement(7, "ul");
__builder.OpenElement(8, "li");
__builder.OpenElement(9, "a");
__builder.AddAttribute(10, "href", "/adminusers");
// L is the localizer injected at the bottom of the class, keyed to AdminRoles, so every L[...]
// lookup on this page resolves against that resource set.
__builder.AddContent(11, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Users"]);
__builder.CloseElement();
__builder.CloseElement();
// The Groups link is shown only for Database, AzureAd and Saml2 authentication. Other
// authentication types omit it.
if (Brateria.Enterprise.Common.Global.AuthenticationType == Brateria.Enterprise.Common.AuthenticationTypes.Database || Brateria.Enterprise.Common.Global.AuthenticationType == Brateria.Enterprise.Common.AuthenticationTypes.AzureAd || Brateria.Enterprise.Common.Global.AuthenticationType == Brateria.Enterprise.Common.AuthenticationTypes.Saml2)
{
__builder.OpenElement(12, "li");
__builder.OpenElement(13, "a");
__builder.AddAttribute(14, "href", "/admingroups");
__builder.AddContent(15, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Groups"]);
__builder.CloseElement();
__builder.CloseElement();
}
__builder.OpenElement(16, "li");
__builder.OpenElement(17, "a");
__builder.AddAttribute(18, "href", "/adminroles");
__builder.AddContent(19, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Roles"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(20, "\r\n        ");
__builder.OpenElement(21, "li");
__builder.OpenElement(22, "a");
__builder.AddAttribute(23, "href", "/admindeps");
__builder.AddContent(24, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Departments"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(25, "\r\n        ");
__builder.OpenElement(26, "li");
__builder.OpenElement(27, "a");
__builder.AddAttribute(28, "href", "/admintenants");
__builder.AddContent(29, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Tenants"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(30, "\r\n        ");
__builder.OpenElement(31, "li");
__builder.OpenElement(32, "a");
__builder.AddAttribute(33, "href", "/adminprojects");
__builder.AddContent(34, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Projects"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(35, "\r\n        ");
__builder.OpenElement(36, "li");
__builder.OpenElement(37, "a");
__builder.AddAttribute(38, "href", "/adminaccounts");
__builder.AddContent(39, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Accounts"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(40, "\r\n        ");
__builder.OpenElement(41, "li");
__builder.OpenElement(42, "a");
__builder.AddAttribute(43, "href", "/adminworkflows");
__builder.AddContent(44, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Workflows"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(45, "\r\n        ");
// Only this entry carries the active class, marking Services as the current page among the submenu
// links.
__builder.OpenElement(46, "li");
__builder.AddAttribute(47, "class", "active");
__builder.OpenElement(48, "a");
__builder.AddAttribute(49, "href", "/adminservices");
__builder.AddContent(50, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Services"]);
__builder.CloseElement();
__builder.CloseElement();
// The External Systems link appears only while the global EnableJwtViews flag is set; otherwise
// the list skips from Services straight to Settings.
if (Brateria.Enterprise.Common.Global.EnableJwtViews)
{
__builder.OpenElement(51, "li");
__builder.OpenElement(52, "a");
__builder.AddAttribute(53, "href", "/adminexternalsystems");
__builder.AddContent(54, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["ExternalSystems"]);
__builder.CloseElement();
__builder.CloseElement();
}
__builder.OpenElement(55, "li");
__builder.OpenElement(56, "a");
__builder.AddAttribute(57, "href", "/adminsettings");
__builder.AddContent(58, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Settings"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(59, "\r\n\t\t\t");
__builder.OpenElement(60, "li");
__builder.OpenElement(61, "a");
__builder.AddAttribute(62, "href", "/adminmodels");
__builder.AddContent(63, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Models"]);
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(64, "\r\n        ");
// AuthorizeView evaluates the ClaimGlobalAdmin policy for the current user and renders its child
// content only when that policy succeeds. The Inventories entry inside it is plain, unlocalized
// markup.
__builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(65);
__builder.AddComponentParameter(66, "Policy", "ClaimGlobalAdmin");
__builder.AddAttribute(67, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) => {
__builder2.AddMarkupContent(68, "<li><a href=\"/admininventories\">Inventories</a></li>");
}
));
__builder.CloseComponent();
// These two closes end the ul and then the nav; the title row that follows sits directly inside
// the outer content div.
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(69, "\r\n\r\n");
// The title row splits into a left cell with the localized page title and a right cell holding the
// server selector.
__builder.OpenElement(70, "div");
__builder.AddAttribute(71, "class", "outer");
__builder.OpenElement(72, "div");
__builder.AddAttribute(73, "class", "first title");
__builder.AddContent(74, (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Services_Title"]);
__builder.CloseElement();
__builder.AddMarkupContent(75, "\r\n    ");
__builder.OpenElement(76, "div");
__builder.AddAttribute(77, "class", "second");
// EvviviaField wraps the selector with the localized Service_Server label and the inline toolbar
// styling classes.
__builder.OpenComponent<Brateria.Components.Components.EvviviaField.EvviviaField>(78);
__builder.AddComponentParameter(79, "Class", "portal-inline-field portal-toolbar-field");
__builder.AddComponentParameter(80, "Label", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Service_Server"]);
__builder.AddAttribute(81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
// PortalOptions.From maps each ServerList entry to an option whose value is its ServerGuid and
// whose label is its DisplayName, which makes the select's value type Guid. The current
// SelectedServer is passed in as Value, and the ValueChanged callback assigns the picked Guid back
// to SelectedServer. Any work in that property's setter therefore runs on each pick.
__Blazor.Brateria.Enterprise.Portal.Pages.AdminServices.TypeInference.CreateEvviviaSelect_0(__builder2, 82, 83, 
Brateria.Enterprise.Portal.Shared.Components.PortalOptions.From(ServerList, x => x.ServerGuid, x => x.DisplayName)
, 84, 
SelectedServer
, 85, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Guid>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => SelectedServer = __value, SelectedServer)));
}
));
__builder.CloseComponent();
__builder.CloseElement();
__builder.CloseElement();
__builder.AddMarkupContent(86, "\r\n\r\n");
// The container with id services holds the list view and is closed just before the outer content
// div.
__builder.OpenElement(87, "div");
__builder.AddAttribute(88, "id", "services");
// The positional arguments map in order to Data, Width, Height, Pageable, OnUpdate, EditTemplate
// and Template. The first fragment is therefore the edit layout and the second the read-only
// layout. Pageable is false, so every item of FilteredServices renders at once, and the Save
// command raises OnUpdate, which is routed to UpdateHandler.
__Blazor.Brateria.Enterprise.Portal.Pages.AdminServices.TypeInference.CreateTelerikListView_1(__builder, 89, 90, 
FilteredServices
, 91, "100%", 92, "100%", 93, 
false
, 94, Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Telerik.Blazor.Components.ListViewCommandEventArgs>(this, 
            UpdateHandler
), 95, (Microsoft.AspNetCore.Components.RenderFragment<Brateria.Enterprise.Portal.Data.Admin.ServiceViewModel>)((context) => (__builder2) => {
        // The edit layout for one ServiceViewModel has a header with the name plus Cancel and Save
        // buttons, followed by the service editor.
        __builder2.OpenElement(96, "div");
__builder2.AddAttribute(97, "class", "service-block");
__builder2.OpenElement(98, "header");
__builder2.OpenElement(99, "span");
__builder2.AddAttribute(100, "class", "title");
__builder2.AddContent(101, 
context.Name
);
__builder2.CloseElement();
__builder2.AddMarkupContent(102, "\r\n\r\n                    ");
__builder2.OpenElement(103, "span");
__builder2.AddAttribute(104, "class", "options");
__builder2.AddAttribute(105, "style", "display: inline-flex;");
// The Cancel command is left to the list view itself; no cancel callback is bound on this page.
__builder2.OpenComponent<Telerik.Blazor.Components.ListViewCommandButton>(106);
__builder2.AddComponentParameter(107, "Command", "Cancel");
__builder2.AddComponentParameter(108, "Class", "iconbutton");
__builder2.AddComponentParameter(109, "Title", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Button_Service_Discard"]);
__builder2.AddAttribute(110, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddMarkupContent(111, "<svg class=\"icon\"><use xlink:href=\"#icon-cancel\"></use></svg>");
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(112, "\r\n                        ");
// Save stays disabled while the item reports HasInvalidInput. For example, once the editor flags
// bad input, the button greys out until the input is valid again.
__builder2.OpenComponent<Telerik.Blazor.Components.ListViewCommandButton>(113);
__builder2.AddComponentParameter(114, "Command", "Save");
__builder2.AddComponentParameter(115, "Enabled", 
!context.HasInvalidInput
);
__builder2.AddComponentParameter(116, "Class", "iconbutton");
__builder2.AddComponentParameter(117, "Title", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Button_Service_Save"]);
__builder2.AddAttribute(118, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddMarkupContent(119, "<svg class=\"icon\"><use xlink:href=\"#icon-save\"></use></svg>");
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.AddMarkupContent(120, "\r\n\r\n                ");
// The editor receives the item itself plus ProjectsList, with IsEditing true. Its InvalidChanged
// callback re-renders this page so that the Save button's Enabled value is recomputed from the new
// HasInvalidInput.
__builder2.OpenComponent<Brateria.Enterprise.Portal.Pages.Components.ServiceComponent>(121);
__builder2.AddComponentParameter(122, "Service", 
context
);
__builder2.AddComponentParameter(123, "ProjectsList", 
ProjectsList
);
__builder2.AddComponentParameter(124, "IsEditing", 
true
);
__builder2.AddComponentParameter(125, "InvalidChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Boolean>(this, 
                                    _ => StateHasChanged()
));
__builder2.CloseComponent();
__builder2.CloseElement();
    }
), 126, (Microsoft.AspNetCore.Components.RenderFragment<Brateria.Enterprise.Portal.Data.Admin.ServiceViewModel>)((context) => (__builder2) => {
        // The read-only layout shows the name, state and pending badges, two timestamps, then
        // Edit, Log and state-dependent action buttons, followed by a read-only editor.
        __builder2.OpenElement(127, "div");
__builder2.AddAttribute(128, "class", "service-block");
__builder2.OpenElement(129, "header");
__builder2.OpenElement(130, "div");
__builder2.AddAttribute(131, "class", "header-left");
__builder2.OpenElement(132, "span");
__builder2.AddAttribute(133, "class", "title");
__builder2.AddContent(134, 
context.Name
);
__builder2.CloseElement();
__builder2.AddMarkupContent(135, "\r\n                        ");
__builder2.OpenElement(136, "span");
// The badge class is derived from the state name in lower case; a State of Stopped yields
// "status-badge status-stopped", so the CSS must have a rule for each state name.
__builder2.AddAttribute(137, "class", 
           "status-badge status-" + context.State.ToString().ToLower()
);
__builder2.AddContent(138, 
                                                                                   context.State.ToString()
);
__builder2.CloseElement();
                        // A second badge appears only when PendingStatus is neither null nor
                        // empty, showing that text as it stands.
                        if (!string.IsNullOrEmpty(context.PendingStatus))
                        {
__builder2.OpenElement(139, "span");
__builder2.AddAttribute(140, "class", "status-badge status-pending");
__builder2.AddContent(141, 
                                                 context.PendingStatus
);
__builder2.CloseElement();
                        }
__builder2.OpenElement(142, "span");
__builder2.AddAttribute(143, "class", "status-info");
__builder2.AddContent(144, "Last Log: ");
// A null LastLogUpdated prints Never. Otherwise the value prints in 24-hour form with seconds, so
// a time of 3:05 PM shows as 15:05:00 after the date.
__builder2.AddContent(145, 
                                           context.LastLogUpdated?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never"
);
__builder2.CloseElement();
__builder2.AddMarkupContent(146, "\r\n                        ");
__builder2.OpenElement(147, "span");
__builder2.AddAttribute(148, "class", "status-info");
__builder2.AddContent(149, "Config: ");
// The config timestamp uses the same format and the same Never fallback as the log timestamp
// above.
__builder2.AddContent(150, 
                                          context.LastConfigInitialized?.ToString("yyyy-MM-dd HH:mm:ss") ?? "Never"
);
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.AddMarkupContent(151, "\r\n\r\n                    ");
__builder2.OpenElement(152, "span");
__builder2.AddAttribute(153, "class", "options");
// The Edit command switches only this item into the edit layout defined first in the list view.
__builder2.OpenComponent<Telerik.Blazor.Components.ListViewCommandButton>(154);
__builder2.AddComponentParameter(155, "Command", "Edit");
__builder2.AddComponentParameter(156, "Class", "iconbutton");
__builder2.AddComponentParameter(157, "Title", (string)((Microsoft.Extensions.Localization.IStringLocalizer)L)["Button_Service_Modify"]);
__builder2.AddAttribute(158, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddMarkupContent(159, "<svg class=\"icon\"><use xlink:href=\"#icon-edit\"></use></svg>");
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(160, "\r\n                        ");
// Each lambda captures its own context, so the Log button of a block passes that block's service
// to NavigateToServiceLog.
__builder2.OpenElement(161, "button");
__builder2.AddAttribute(162, "class", "service-action-btn btn-log");
__builder2.AddAttribute(163, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                          () => NavigateToServiceLog(context)
));
__builder2.AddAttribute(164, "title", "View Service Log");
__builder2.AddMarkupContent(165, "<span>📋</span>\r\n                            ");
__builder2.AddMarkupContent(166, "<span>Log</span>");
__builder2.CloseElement();
                        // Start is offered only for a Stopped service with no start already
                        // pending. A stopped service with IsStartPending set shows no action
                        // buttons at all.
                        if (context.State == Brateria.Enterprise.Common.Structures.ServiceStates.Stopped && !context.IsStartPending)
                        {
__builder2.AddMarkupContent(167, "<span style=\"border-left: 1px solid #ccc; height: 24px; margin: 0 8px;\"></span>\r\n                            ");
__builder2.OpenElement(168, "button");
__builder2.AddAttribute(169, "class", "service-action-btn btn-start");
__builder2.AddAttribute(170, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                         () => ConfirmStartService(context)
));
__builder2.AddAttribute(171, "title", "Start Service");
__builder2.AddAttribute(172, "disabled", 
                context.IsStartPending
);
__builder2.AddMarkupContent(173, "<span>▶</span>\r\n                                ");
__builder2.AddMarkupContent(174, "<span>Start</span>");
__builder2.CloseElement();
                        }
                        else if (context.State == Brateria.Enterprise.Common.Structures.ServiceStates.Started || context.State == Brateria.Enterprise.Common.Structures.ServiceStates.Paused)
                        {
                            if (!context.IsStopPending && !context.IsRestartPending && !context.IsAbortPending)
                            {
__builder2.AddMarkupContent(175, "<span style=\"border-left: 1px solid #ccc; height: 24px; margin: 0 8px;\"></span>\r\n                            ");
__builder2.OpenElement(176, "button");
__builder2.AddAttribute(177, "class", "service-action-btn btn-stop");
__builder2.AddAttribute(178, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                        () => ConfirmStopService(context)
));
__builder2.AddAttribute(179, "title", "Stop Service");
__builder2.AddAttribute(180, "disabled", 
                                context.IsStopPending || context.IsRestartPending || context.IsAbortPending
);
__builder2.AddMarkupContent(181, "<span>⏹</span>\r\n                                ");
__builder2.AddMarkupContent(182, "<span>Stop</span>");
__builder2.CloseElement();
__builder2.AddMarkupContent(183, "\r\n                            ");
__builder2.OpenElement(184, "button");
__builder2.AddAttribute(185, "class", "service-action-btn btn-restart");
__builder2.AddAttribute(186, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                        () => ConfirmRestartService(context)
));
__builder2.AddAttribute(187, "title", "Restart Service");
__builder2.AddAttribute(188, "disabled", 
                                context.IsStopPending || context.IsRestartPending || context.IsAbortPending
);
__builder2.AddMarkupContent(189, "<span>🔄</span>\r\n                                ");
__builder2.AddMarkupContent(190, "<span>Restart</span>");
__builder2.CloseElement();
__builder2.AddMarkupContent(191, "\r\n                            ");
__builder2.OpenElement(192, "button");
__builder2.AddAttribute(193, "class", "service-action-btn btn-abort");
// Like Stop and Restart, Abort goes through its own Confirm method with the captured item rather
// than acting on the click directly.
__builder2.AddAttribute(194, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                                                        () => ConfirmAbortService(context)
));
__builder2.AddAttribute(195, "title", "Abort Service");
__builder2.AddAttribute(196, "disabled", 
                                context.IsStopPending || context.IsRestartPending || context.IsAbortPending
);
__builder2.AddMarkupContent(197, "<span>⏸</span>\r\n                                ");
__builder2.AddMarkupContent(198, "<span>Abort</span>");
__builder2.CloseElement();
                            }
                        }
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.AddMarkupContent(199, "\r\n\r\n                ");
// The read-only editor receives IsEditing false and no InvalidChanged callback, since no Save
// button here depends on its validity.
__builder2.OpenComponent<Brateria.Enterprise.Portal.Pages.Components.ServiceComponent>(200);
__builder2.AddComponentParameter(201, "Service", 
context
);
__builder2.AddComponentParameter(202, "ProjectsList", 
ProjectsList
);
__builder2.AddComponentParameter(203, "IsEditing", 
false
);
__builder2.CloseComponent();
__builder2.CloseElement();
    }
));
// These closes end the services container and the outer content div opened at the top, balancing
// the tree.
__builder.CloseElement();
__builder.CloseElement();
        }
        #pragma warning restore 1998

/// <summary>
/// The localizer is injected by the framework before the first render, so every L[...] lookup above
/// may rely on it being set.
/// </summary>
[global::Microsoft.AspNetCore.Components.InjectAttribute] private Microsoft.Extensions.Localization.IStringLocalizer<AdminRoles> L { get; set; }
    }
}
#pragma warning restore 1591
namespace __Blazor.Brateria.Enterprise.Portal.Pages.AdminServices
{
    /// <summary>
    /// The helpers the Razor compiler writes for the generic components of this page: they take
    /// the item or value type from the arguments.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// TValue is taken from the options and value arguments, so the caller never names it. The
        /// three seq parameters carry the caller's fixed sequence numbers for Options, Value and
        /// ValueChanged.
        /// </summary>
        public static void CreateEvviviaSelect_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IReadOnlyList<global::Brateria.Components.Models.EvviviaOption<TValue>> __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.EventCallback<TValue> __arg2)
        {
        __builder.OpenComponent<global::Brateria.Components.Components.EvviviaSelect.EvviviaSelect<TValue>>(seq);
        __builder.AddAttribute(__seq0, "Options", __arg0);
        __builder.AddAttribute(__seq1, "Value", __arg1);
        __builder.AddAttribute(__seq2, "ValueChanged", __arg2);
        __builder.CloseComponent();
        }
        /// <summary>
        /// TItem is taken from the Data sequence, and both templates must take the same TItem. Each
        /// seq parameter keeps the caller's fixed sequence number for the attribute it sets.
        /// </summary>
        public static void CreateTelerikListView_1<TItem>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, global::System.Collections.Generic.IEnumerable<TItem> __arg0, int __seq1, global::System.String __arg1, int __seq2, global::System.String __arg2, int __seq3, global::System.Boolean __arg3, int __seq4, global::Microsoft.AspNetCore.Components.EventCallback<global::Telerik.Blazor.Components.ListViewCommandEventArgs> __arg4, int __seq5, global::Microsoft.AspNetCore.Components.RenderFragment<TItem> __arg5, int __seq6, global::Microsoft.AspNetCore.Components.RenderFragment<TItem> __arg6)
        {
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikListView<TItem>>(seq);
        __builder.AddAttribute(__seq0, "Data", __arg0);
        __builder.AddAttribute(__seq1, "Width", __arg1);
        __builder.AddAttribute(__seq2, "Height", __arg2);
        __builder.AddAttribute(__seq3, "Pageable", __arg3);
        __builder.AddAttribute(__seq4, "OnUpdate", __arg4);
        __builder.AddAttribute(__seq5, "EditTemplate", __arg5);
        __builder.AddAttribute(__seq6, "Template", __arg6);
        __builder.CloseComponent();
        }
    }
}
