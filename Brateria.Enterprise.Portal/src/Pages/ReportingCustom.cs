/*
 * Renders the custom-reports page at /reportingcustom for users who are signed in and meet the
 * AppReportingCustom policy. It shows a submenu linking general tracing and this page, then hosts
 * a DynamicReportRunner. The runner gets the localized CustomReports title and the PortalReporting
 * context, and its errors go to HandleReportError from the ReportingCustomModel base.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data.Reporting;
using Brateria.Enterprise.Portal.Pages.Reporting;
using Brateria.Enterprise.Portal.Shared;

namespace Brateria.Enterprise.Portal.Pages;

[Authorize]
[Layout(typeof(MainLayout))]
[Authorize(Policy = "AppReportingCustom")]
[Route("/reportingcustom")]
public class ReportingCustom : ReportingCustomModel
{
    /// <summary>
    /// Keys come from the resources for ReportingGeneral, so both reporting pages share their tab
    /// labels.
    /// </summary>
    [Inject]
    private IStringLocalizer<ReportingGeneral> L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The query string on the stylesheet href makes browsers treat each new value as a new URL
        // and fetch the file again.
        builder.AddMarkupContent(0, "<link rel=\"stylesheet\" type=\"text/css\" href=\"css/Reporting.css?v=polish-20261012\">\r\n\r\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "content");
        builder.AddAttribute(3, "style", "padding-top: 66px;");

        builder.OpenElement(4, "nav");
        builder.AddAttribute(5, "class", "submenu");
        builder.AddAttribute(6, "aria-label", "Sub navigation");
        builder.OpenElement(7, "ul");

        builder.OpenElement(8, "li");
        builder.OpenElement(9, "a");
        builder.AddAttribute(10, "href", "/reportinggeneral");
        builder.AddContent(11, L["GeneralTracing"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");

        builder.OpenElement(13, "li");
        builder.AddAttribute(14, "class", "active");
        builder.OpenElement(15, "a");
        builder.AddAttribute(16, "href", "/reportingcustom");
        builder.AddContent(17, L["CustomReports"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n\r\n");

        builder.OpenComponent<DynamicReportRunner>(19);
        builder.AddComponentParameter(20, "Title", L["CustomReports"].Value);
        builder.AddComponentParameter(21, "ReportContext", DynamicReportContext.PortalReporting);
        // Wrapping HandleReportError as a Func<string, Task> lets the callback await it; with this
        // as receiver, the page re-renders once it completes.
        builder.AddComponentParameter(22, "OnError", EventCallback.Factory.Create<string>(this, new Func<string, Task>(HandleReportError)));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
