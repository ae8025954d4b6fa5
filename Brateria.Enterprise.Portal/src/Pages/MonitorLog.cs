/*
 * Renders the service-log monitoring page at /monitorlog, drawing its state (SelectedService,
 * ServiceColl, AutoScrollToBottom, LogText, LogWindow) and ShowServiceLog from the MonitorLogModel
 * base. The markup is a submenu linking the monitor list and this page, then a toolbar with a
 * service dropdown and an auto-scroll checkbox, then a read-only textarea holding LogText. Picking
 * a service passes the value to ShowServiceLog, and the textarea's element reference is stored in
 * LogWindow on each render for the base to use.
 */
using System.Threading;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using ITfoxtec.Identity.Saml2;
using Microsoft.JSInterop;
using Brateria.Components.Components.EvviviaCheckbox;
using Brateria.Components.Components.EvviviaField;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Enterprise.Portal.Shared;
using Brateria.Enterprise.Portal.Shared.Components;

namespace Brateria.Enterprise.Portal.Pages;

/// <summary>
/// The two Authorize attributes are combined, so a user must be signed in and also meet the
/// AppMonitorLog policy.
/// </summary>
[Authorize]
[Layout(typeof(MainLayout))]
[Authorize(Policy = "AppMonitorLog")]
[Route("/monitorlog")]
public class MonitorLog : MonitorLogModel
{
    /// <summary>
    /// Keys are looked up in the resources for MonitorList, not MonitorLog.
    /// </summary>
    [Inject]
    private IStringLocalizer<MonitorList> L { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals tied to each call's place in the code; Blazor's diff
    /// matches frames across renders by them, so they must not be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        builder.AddAttribute(2, "style", "padding-top: 66px;");
        // The stylesheet link is emitted inside the content div, so it loads with every render of
        // this page.
        builder.AddMarkupContent(3, "<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Monitor.css\">\r\n\r\n    ");

        builder.OpenElement(4, "nav");
        builder.AddAttribute(5, "class", "submenu");
        builder.AddAttribute(6, "aria-label", "Sub navigation");
        builder.OpenElement(7, "ul");

        builder.OpenElement(8, "li");
        builder.OpenElement(9, "a");
        builder.AddAttribute(10, "href", "/monitorlist");
        builder.AddContent(11, L["Monitor_Title"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n            ");

        builder.OpenElement(13, "li");
        // The "active" class marks this page's own tab in the submenu.
        builder.AddAttribute(14, "class", "active");
        builder.OpenElement(15, "a");
        builder.AddAttribute(16, "href", "/monitorlog");
        builder.AddContent(17, L["Logging_Title"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n\r\n            ");

        builder.OpenElement(19, "li");
        builder.AddAttribute(20, "class", "right");
        builder.OpenElement(21, "a");
        builder.AddAttribute(22, "class", "btn iconbutton");
        // The help link always passes the fixed language code "nl", whatever the current UI
        // culture.
        builder.AddAttribute(23, "href", GetHelpfileLocation("monitor", "nl"));
        builder.AddAttribute(24, "target", "_blank");
        builder.AddAttribute(25, "title", "help");
        builder.AddMarkupContent(26, "<svg class=\"icon\"><use xlink:href=\"#icon-help\"></use></svg>");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the ul and then the nav opened above.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n\r\n    ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "outer");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "first title");
        builder.AddContent(32, L["ServiceLogs_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n\r\n        ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "second");
        builder.OpenComponent<EvviviaField>(36);
        builder.AddComponentParameter(37, "Class", "portal-inline-field portal-toolbar-field");
        builder.AddComponentParameter(38, "Label", L["Services"].Value);
        builder.AddComponentParameter(39, "ControlId", "service");
        // The field's content is passed as a RenderFragment; the select inside it is built by the
        // child builder with its own sequence numbers.
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(childBuilder =>
        {
            childBuilder.OpenComponent<EvviviaSelect<string>>(41);
            childBuilder.AddComponentParameter(42, "Value", SelectedService);
            // Only ShowServiceLog receives the new value, so the dropdown shows the choice only if
            // ShowServiceLog updates SelectedService.
            childBuilder.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { ShowServiceLog(value); }));
            childBuilder.AddComponentParameter(44, "Options", PortalOptions.From<string>(ServiceColl));
            childBuilder.AddComponentParameter(45, "Placeholder", L["SelectService_Placeholder"].Value);
            childBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n\r\n        ");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "third");
        builder.OpenComponent<EvviviaCheckbox>(49);
        builder.AddComponentParameter(50, "Id", "chkscroll");
        builder.AddComponentParameter(51, "Label", L["AutoScroll"].Value);
        builder.AddComponentParameter(52, "Value", AutoScrollToBottom);
        // The callback sets AutoScrollToBottom directly; because it is created with this as
        // receiver, the page re-renders afterwards.
        builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { AutoScrollToBottom = value; }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n\r\n    ");

        builder.OpenElement(55, "textarea");
        builder.AddAttribute(56, "class", "usergrid logwindow");
        builder.AddAttribute(57, "readonly");
        // The value is written one way from LogText; with the readonly attribute, new text reaches
        // the box only when LogText changes in code.
        builder.AddAttribute(58, "value", BindConverter.FormatValue(LogText));
        builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => { LogText = value; }, LogText));
        // Tells the renderer the browser itself can change "value", so the diff handles it like a
        // bound input.
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(60, reference => { LogWindow = reference; });
        builder.CloseElement();

        builder.CloseElement();
    }
}
