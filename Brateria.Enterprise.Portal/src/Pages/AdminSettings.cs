/*
 * Renders the admin Settings page for users who pass both admin policies. The page has two parts:
 * a submenu linking to the other admin pages, and a small form. Some submenu links depend on
 * `Global.AuthenticationType`, `Global.EnableJwtViews` or an `AuthorizeView` policy check. The
 * form edits two values on the shared `AppSettings`: the log level, changed through the base
 * class's `OnLogLevelChanged`, and the show-claims flag, which is assigned directly. The
 * `logLevels` options list, `LogLevelItem` and `OnLogLevelChanged` come from `AdminSettingsModel`,
 * and the localizer `L` is injected before rendering.
 */
#pragma warning disable 1591

namespace Brateria.Enterprise.Portal.Pages
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.Extensions.Localization;
    using Brateria.Components.Components.EvviviaCheckbox;
    using Brateria.Components.Components.EvviviaField;
    using Brateria.Components.Components.EvviviaSelect;
    using Brateria.Components.Models;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Portal.Shared.Components;

    /// <summary>
    /// ASP.NET Core treats stacked `Authorize` attributes as cumulative. A user must be signed in
    /// and satisfy both the `AppAdmin` and `ClaimGlobalAdmin` policies to reach `/adminsettings`.
    /// </summary>
    [Authorize]
    [Authorize(Policy = "AppAdmin")]
    [Authorize(Policy = "ClaimGlobalAdmin")]
    [Route("/adminsettings")]
    public class AdminSettings : AdminSettingsModel
    {
        /// <summary>
        /// Each `OpenElement`/`OpenComponent` is matched by a later `Close` call in nesting order.
        /// Each sequence number is a fixed literal per call site, so Blazor's diff can match nodes
        /// across renders even when conditional blocks are skipped.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Raw markup is emitted as-is, so the stylesheet link comes before the page container
            // and is not escaped.
            __builder.AddMarkupContent(0, "<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Admin.css\">\r\n\r\n");
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "content admin-settings-page");
            __builder.AddAttribute(3, "style", "padding-top: 66px;");
            __builder.OpenElement(4, "nav");
            __builder.AddAttribute(5, "class", "submenu");
            __builder.AddAttribute(6, "aria-label", "Sub navigation");
            __builder.OpenElement(7, "ul");
            __builder.OpenElement(8, "li");
            __builder.OpenElement(9, "a");
            __builder.AddAttribute(10, "href", "/adminusers");
            // Each label is looked up by key through `L` and cast to string. With the standard
            // localizer, a key with no entry renders as the key text itself, for example `Users`.
            __builder.AddContent(11, (string)((IStringLocalizer)L)["Users"]);
            // The first close ends the anchor and the second ends the list item. Removing either
            // would nest every following link inside this one.
            __builder.CloseElement();
            __builder.CloseElement();
            // The Groups link appears only for Database, Windows and AzureAd sign-in. Its
            // numbers 12–15 stay reserved, so the links after it diff the same whether or not it
            // renders.
            if (Global.AuthenticationType == AuthenticationTypes.Database || Global.AuthenticationType == AuthenticationTypes.Windows || Global.AuthenticationType == AuthenticationTypes.AzureAd)
            {
                __builder.OpenElement(12, "li");
                __builder.OpenElement(13, "a");
                __builder.AddAttribute(14, "href", "/admingroups");
                __builder.AddContent(15, (string)((IStringLocalizer)L)["Groups"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(16, "li");
            __builder.OpenElement(17, "a");
            __builder.AddAttribute(18, "href", "/adminroles");
            __builder.AddContent(19, (string)((IStringLocalizer)L)["Roles"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\r\n        ");
            __builder.OpenElement(21, "li");
            __builder.OpenElement(22, "a");
            __builder.AddAttribute(23, "href", "/admindeps");
            __builder.AddContent(24, (string)((IStringLocalizer)L)["Departments"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n        ");
            __builder.OpenElement(26, "li");
            __builder.OpenElement(27, "a");
            __builder.AddAttribute(28, "href", "/admintenants");
            __builder.AddContent(29, (string)((IStringLocalizer)L)["Tenants"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\r\n        ");
            __builder.OpenElement(31, "li");
            __builder.OpenElement(32, "a");
            __builder.AddAttribute(33, "href", "/adminprojects");
            __builder.AddContent(34, (string)((IStringLocalizer)L)["Projects"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\r\n        ");
            __builder.OpenElement(36, "li");
            __builder.OpenElement(37, "a");
            __builder.AddAttribute(38, "href", "/adminaccounts");
            __builder.AddContent(39, (string)((IStringLocalizer)L)["Accounts"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\r\n        ");
            __builder.OpenElement(41, "li");
            __builder.OpenElement(42, "a");
            __builder.AddAttribute(43, "href", "/adminworkflows");
            __builder.AddContent(44, (string)((IStringLocalizer)L)["Workflows"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\r\n        ");
            __builder.OpenElement(46, "li");
            __builder.OpenElement(47, "a");
            __builder.AddAttribute(48, "href", "/adminservices");
            __builder.AddContent(49, (string)((IStringLocalizer)L)["Services"]);
            __builder.CloseElement();
            __builder.CloseElement();
            // The External Systems link renders only when `Global.EnableJwtViews` is true. Like
            // the Groups block, its numbers 50–53 stay reserved so the Settings and Models items
            // keep stable sequence numbers.
            if (Global.EnableJwtViews)
            {
                __builder.OpenElement(50, "li");
                __builder.OpenElement(51, "a");
                __builder.AddAttribute(52, "href", "/adminexternalsystems");
                __builder.AddContent(53, (string)((IStringLocalizer)L)["ExternalSystems"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // The Settings item gets the `active` class because it links to this page. The other
            // items carry no class.
            __builder.OpenElement(54, "li");
            __builder.AddAttribute(55, "class", "active");
            __builder.OpenElement(56, "a");
            __builder.AddAttribute(57, "href", "/adminsettings");
            __builder.AddContent(58, (string)((IStringLocalizer)L)["Settings"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\r\n\t\t");
            __builder.OpenElement(60, "li");
            __builder.OpenElement(61, "a");
            __builder.AddAttribute(62, "href", "/adminmodels");
            __builder.AddContent(63, (string)((IStringLocalizer)L)["Models"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(64, "\r\n        ");
            // The Inventories item renders inside `AuthorizeView`, which re-checks the
            // `ClaimGlobalAdmin` policy against the current authentication state. Its label is
            // literal markup rather than a localizer lookup.
            __builder.OpenComponent<AuthorizeView>(65);
            __builder.AddComponentParameter(66, "Policy", "ClaimGlobalAdmin");
            // `ChildContent` is a `RenderFragment<AuthenticationState>`. The `context` argument is
            // passed in but not read, and the fragment always emits the same single list item.
            __builder.AddAttribute(67, "ChildContent", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (__builder2) =>
            {
                __builder2.AddMarkupContent(68, "<li><a href=\"/admininventories\">Inventories</a></li>");
            }
            ));
            __builder.CloseComponent();
            // These two closes end the `ul` and then the `nav`, in that order, after the
            // `AuthorizeView` component is closed.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\r\n\r\n");
            __builder.OpenElement(70, "div");
            __builder.AddAttribute(71, "class", "outer");
            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "first title");
            __builder.AddContent(74, (string)((IStringLocalizer)L)["Settings_Title"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(75, "\r\n\r\n");
            __builder.OpenElement(76, "div");
            __builder.AddAttribute(77, "class", "admin-settings-form");
            __builder.OpenElement(78, "div");
            // The field wrapper receives the localized `LogLevel` label and the id
            // `logLevelSelect`. Its only child content is the select built below.
            __builder.OpenComponent<EvviviaField>(79);
            __builder.AddComponentParameter(80, "Class", "portal-inline-field portal-toolbar-field");
            __builder.AddComponentParameter(81, "Label", (string)((IStringLocalizer)L)["LogLevel"]);
            __builder.AddComponentParameter(82, "ControlId", "logLevelSelect");
            __builder.AddAttribute(83, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<EvviviaSelect<Serilog.Events.LogEventLevel>>(84);
                // The select shows `AppSettings.CurrentLogLevel` as read on each render. A new
                // choice goes through `OnLogLevelChanged` rather than a direct assignment, so
                // whatever that method does runs on every change.
                __builder2.AddComponentParameter(85, "Value", AppSettings.CurrentLogLevel);
                // The callback is created with `this` as receiver, so after it runs this component
                // re-renders and reads the log level again.
                __builder2.AddComponentParameter(86, "ValueChanged", EventCallback.Factory.Create<Serilog.Events.LogEventLevel>((object)this, (Action<Serilog.Events.LogEventLevel>)((Serilog.Events.LogEventLevel e) =>
                                {
                                    OnLogLevelChanged(e);
                                })));
                // The options are projected from `logLevels`: each item's `Value` becomes the
                // option value and its `Text` the visible label. An empty `logLevels` yields a
                // select with no choices.
                __builder2.AddComponentParameter(87, "Options", Brateria.Enterprise.Portal.Shared.Components.PortalOptions.From(logLevels, (AdminSettingsModel.LogLevelItem item) => item.Value, (AdminSettingsModel.LogLevelItem item) => item.Text));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(88, "\r\n\r\n    ");
            __builder.OpenElement(89, "div");
            __builder.OpenComponent<EvviviaCheckbox>(90);
            __builder.AddComponentParameter(91, "Id", "showClaimsCheckbox");
            __builder.AddComponentParameter(92, "Label", (string)((IStringLocalizer)L)["ShowLoginUserClaims"]);
            __builder.AddComponentParameter(93, "Value", AppSettings.ShowLoginUserClaims);
            // The inferred callback writes the checkbox's new bool straight into
            // `AppSettings.ShowLoginUserClaims` and then re-renders. For example, ticking the box
            // sets the flag to true, and the next render passes true back through `Value`.
            __builder.AddComponentParameter(94, "ValueChanged", EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this, __value => AppSettings.ShowLoginUserClaims = __value, AppSettings.ShowLoginUserClaims)));
            __builder.CloseComponent();
            __builder.CloseElement();
            // These closes end the `admin-settings-form` div and then the outer `content
            // admin-settings-page` div opened at the top.
            __builder.CloseElement();
            __builder.CloseElement();
        }

        /// <summary>
        /// `L` is filled by dependency injection before the first render; `default!` only silences
        /// the nullable warning. It is typed on `AdminRoles`, so the keys resolve against that
        /// type's resources rather than this page's.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IStringLocalizer<AdminRoles> L { get; set; } = default!;
    }
}
#pragma warning restore 1591
