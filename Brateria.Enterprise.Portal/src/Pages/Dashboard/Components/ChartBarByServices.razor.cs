/*
 * Draws a single-series column chart from the base model's Data, with one category label per
 * column taken from Categories. The render tree is written by hand rather than in markup. The
 * legend and the vertical grid lines are hidden. The value axis is fixed from 0 to 100000, so the
 * scale stays the same whatever the data holds. The rendered chart instance is stored in ChartRef
 * for the base model's code to use.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Brateria.Components.Components.EvviviaSelect;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Shared.Components;
using Telerik.Blazor.Components;
using Telerik.Blazor;

namespace Brateria.Enterprise.Portal.Pages.Dashboard.Components
{
    [Authorize]
    public class ChartBarByServices : ChartBarByServicesModel
    {
        [Inject] private IStringLocalizer<DashboardPage> L { get; set; }

        /// <summary>
        /// Each sequence number is a literal tied to its place in this method, because the renderer
        /// diffs frames by sequence number. Numbering them from a counter or reusing one would make
        /// updates match the wrong frames. New frames need new, unused numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikChart>(0);
            builder.AddComponentParameter(1, "Height", "100%");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(chart =>
            {
                chart.OpenComponent<ChartLegend>(3);
                // With the legend hidden, only the bars and their axes are drawn.
                chart.AddComponentParameter(4, "Visible", (bool?)false);
                chart.CloseComponent();
                chart.AddMarkupContent(5, "\r\n\r\n    ");

                chart.OpenComponent<ChartSeriesItems>(6);
                chart.AddAttribute(7, "ChildContent", (RenderFragment)(seriesItems =>
                {
                    seriesItems.OpenComponent<ChartSeries>(8);
                    seriesItems.AddComponentParameter(9, "Type", (ChartSeriesType?)ChartSeriesType.Column);
                    // Elements of Data are paired by position with the entries of Categories given
                    // to the category axis below, so both sequences need the same order and
                    // length.
                    seriesItems.AddComponentParameter(10, "Data", Data);
                    seriesItems.CloseComponent();
                }));
                chart.CloseComponent();
                chart.AddMarkupContent(11, "\r\n\r\n    ");

                chart.OpenComponent<ChartCategoryAxes>(12);
                chart.AddAttribute(13, "ChildContent", (RenderFragment)(categoryAxes =>
                {
                    categoryAxes.OpenComponent<ChartCategoryAxis>(14);
                    categoryAxes.AddComponentParameter(15, "Categories", Categories);
                    categoryAxes.AddAttribute(16, "ChildContent", (RenderFragment)(categoryAxis =>
                    {
                        categoryAxis.OpenComponent<ChartCategoryAxisMajorGridLines>(17);
                        // Turning off major grid lines on the category axis removes the vertical
                        // lines between columns; the horizontal value-axis lines stay.
                        categoryAxis.AddComponentParameter(18, "Visible", (bool?)false);
                        categoryAxis.CloseComponent();
                        categoryAxis.AddMarkupContent(19, "\r\n            ");
                        categoryAxis.OpenComponent<ChartCategoryAxisLabels>(20);
                        categoryAxis.AddAttribute(21, "ChildContent", (RenderFragment)(labels =>
                        {
                            labels.OpenComponent<ChartCategoryAxisLabelsRotation>(22);
                            // LabelsRotation sets the tilt of the category labels. A rotation lets
                            // long service names fit under narrow columns.
                            labels.AddComponentParameter(23, "Angle", LabelsRotation);
                            labels.CloseComponent();
                        }));
                        categoryAxis.CloseComponent();
                    }));
                    categoryAxes.CloseComponent();
                }));
                chart.CloseComponent();
                chart.AddMarkupContent(24, "\r\n\r\n    ");

                chart.OpenComponent<ChartValueAxes>(25);
                chart.AddAttribute(26, "ChildContent", (RenderFragment)(valueAxes =>
                {
                    valueAxes.OpenComponent<ChartValueAxis>(27);
                    // The major unit of 10000 over the fixed range 0 to 100000 gives 11 horizontal
                    // grid lines, at 0, 10000, 20000 and so on up to 100000.
                    valueAxes.AddComponentParameter(28, "MajorUnit", (double?)10000d);
                    valueAxes.AddComponentParameter(29, "Min", (double?)0d);
                    valueAxes.AddComponentParameter(30, "Max", (double?)100000d);
                    valueAxes.AddAttribute(31, "ChildContent", (RenderFragment)(valueAxis =>
                    {
                        valueAxis.OpenComponent<ChartValueAxisLabels>(32);
                        // A step of 5 labels every fifth major tick, so only 0, 50000 and 100000
                        // get text; the lines in between stay unlabeled.
                        valueAxis.AddComponentParameter(33, "Step", (double?)5d);
                        valueAxis.CloseComponent();
                    }));
                    valueAxes.CloseComponent();
                }));
                chart.CloseComponent();
            }));
            // The capture runs after rendering, so ChartRef is null until the first render has
            // finished.
            builder.AddComponentReferenceCapture(34, value => ChartRef = (TelerikChart)value);
            builder.CloseComponent();
        }
    }
}
