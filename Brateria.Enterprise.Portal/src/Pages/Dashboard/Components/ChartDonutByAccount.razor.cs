/*
 * Draws a donut chart of the base model's Data with a localized title and a legend below the
 * chart. Each data item supplies its size and its name through properties named Value and
 * Category. Each slice shows its share in two places: a server-side tooltip template, and a label
 * placed outside the ring whose template the chart evaluates in the browser. The rendered chart
 * instance is stored in ChartRef.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.Blazor.Components.Common.Charts.Series;

namespace Brateria.Enterprise.Portal.Pages.Dashboard.Components
{
    [Authorize]
    public class ChartDonutByAccount : ChartDonutByAccountModel
    {
        [Inject] private IStringLocalizer<DashboardPage> L { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikChart>(0);
            builder.AddComponentParameter(1, "Height", "100%");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(chart =>
            {
                chart.OpenComponent<ChartTitle>(3);
                // The title is looked up in the localizer on every render, so it follows the
                // current UI culture.
                chart.AddComponentParameter(4, "Text", L["Chart_ByAccount_Title"].Value);
                chart.CloseComponent();
                chart.AddMarkupContent(5, "\r\n    ");

                chart.OpenComponent<ChartLegend>(6);
                chart.AddComponentParameter(7, "Visible", (bool?)true);
                chart.AddComponentParameter(8, "Position", (ChartLegendPosition?)ChartLegendPosition.Bottom);
                chart.CloseComponent();
                chart.AddMarkupContent(9, "\r\n\r\n    ");

                chart.OpenComponent<ChartSeriesItems>(10);
                chart.AddAttribute(11, "ChildContent", (RenderFragment)(seriesItems =>
                {
                    seriesItems.OpenComponent<ChartSeries>(12);
                    seriesItems.AddComponentParameter(13, "Type", (ChartSeriesType?)ChartSeriesType.Donut);
                    seriesItems.AddComponentParameter(14, "Data", Data);
                    // The chart resolves these field names against the properties of each Data
                    // item. Renaming Value or Category on the item type breaks the binding without
                    // any compile error.
                    seriesItems.AddComponentParameter(15, "Field", "Value");
                    seriesItems.AddComponentParameter(16, "CategoryField", "Category");
                    seriesItems.AddAttribute(17, "ChildContent", (RenderFragment)(series =>
                    {
                        series.OpenComponent<ChartSeriesTooltip>(18);
                        series.AddComponentParameter(19, "Visible", (bool?)true);
                        series.AddAttribute(20, "Template", (RenderFragment<ChartSeriesTooltipTemplateContext>)(context => tooltip =>
                        {
                            // The context is cast to ChartSeriesPoint, and Percentage is a
                            // fraction formatted with "P". For example, 0.25 shows as 25.00% under
                            // a culture that formats it that way. Any other context type would
                            // throw InvalidCastException.
                            tooltip.AddContent(21, ((ChartSeriesPoint)context).Percentage.ToString("P"));
                        }));
                        series.CloseComponent();
                        series.AddMarkupContent(22, "\r\n            ");
                        series.OpenComponent<ChartSeriesLabels>(23);
                        series.AddComponentParameter(24, "Position", (ChartSeriesLabelsPosition?)ChartSeriesLabelsPosition.OutsideEnd);
                        series.AddComponentParameter(25, "Visible", (bool?)true);
                        series.AddComponentParameter(26, "Background", "transparent");
                        // This template string is evaluated by the chart script in the browser,
                        // not by C#. With Category "Sales" and percentage 0.25 it renders "Sales -
                        // 25%".
                        series.AddComponentParameter(27, "Template", "#= dataItem.Category # - #= percentage*100 #%");
                        series.CloseComponent();
                    }));
                    seriesItems.CloseComponent();
                }));
                chart.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(28, value => ChartRef = (TelerikChart)value);
            builder.CloseComponent();
        }
    }
}
