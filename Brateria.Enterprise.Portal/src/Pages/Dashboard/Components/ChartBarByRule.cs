/*
 * Renders a Telerik chart with a single series taken from the inherited Data list, plotting each
 * item's Value against its Date. The chart is built directly with RenderTreeBuilder calls. The
 * finished TelerikChart instance is captured into ChartRef, so DashboardChartBase.Refresh can
 * redraw it later. ChartBarByRuleModel supplies the data points and the label rotation setting as
 * public fields, and the render reads them on each pass. Changing them takes effect on the next
 * render or refresh.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages.Dashboard.Components;

/// <summary>
/// This class holds only the chart markup. The points it plots and the label rotation come from
/// ChartBarByRuleModel, and the ChartRef it fills comes from DashboardChartBase.
/// </summary>
[Authorize]
public class ChartBarByRule : ChartBarByRuleModel
{
    /// <summary>
    /// The integer passed first to each builder call is a sequence number that Blazor's diffing
    /// uses to match frames between renders. Each position keeps a fixed, distinct number, so a
    /// newly added element needs a new number rather than one reused from elsewhere.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikChart>(0);
        // A height of "100%" makes the chart take its container's height, so the surrounding
        // markup has to give that container a height.
        __builder.AddComponentParameter(1, "Height", (object)"100%");
        __builder.AddAttribute(2, "ChildContent", (RenderFragment) (__builder2 =>
        {
            __builder2.OpenComponent<ChartLegend>(3);
            // The legend is hidden because there is only one series to tell apart.
            __builder2.AddComponentParameter(4, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(5, "\r\n\r\n    ");
            __builder2.OpenComponent<ChartSeriesItems>(6);
            __builder2.AddAttribute(7, "ChildContent", (RenderFragment) (__builder3 =>
            {
                __builder3.OpenComponent<ChartSeries>(8);
                __builder3.AddComponentParameter(9, "Type", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ChartSeriesType?>((ChartSeriesType)7));
                // Data is a List<ModelData>, and it passes as IEnumerable<object> because
                // ModelData is a class and IEnumerable<T> is covariant. Field and CategoryField
                // name the ModelData properties as strings, so renaming Value or Date breaks the
                // binding without any compile error.
                __builder3.AddComponentParameter(10, "Data", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<IEnumerable<object>>(this.Data));
                __builder3.AddComponentParameter(11, "Field", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Value"));
                __builder3.AddComponentParameter(12, "CategoryField", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Date"));
                // ChartSeriesStyle.Smooth sets how the series is drawn between points. The markers
                // are hidden just below, so no dot appears at each data point.
                __builder3.AddComponentParameter(13, "Style", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ChartSeriesStyle?>(ChartSeriesStyle.Smooth));
                __builder3.AddAttribute(14, "ChildContent", (RenderFragment) (__builder4 =>
                {
                    __builder4.OpenComponent<ChartSeriesMarkers>(15);
                    __builder4.AddComponentParameter(16, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(17, "\r\n\r\n    ");
            __builder2.OpenComponent<ChartCategoryAxes>(18);
            __builder2.AddAttribute(19, "ChildContent", (RenderFragment) (__builder3 =>
            {
                __builder3.OpenComponent<ChartCategoryAxis>(20);
                __builder3.AddComponentParameter(21, "BaseUnit", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<ChartCategoryAxisBaseUnit?>((ChartCategoryAxisBaseUnit)7));
                __builder3.AddAttribute(22, "ChildContent", (RenderFragment) (__builder4 =>
                {
                    __builder4.OpenComponent<ChartCategoryAxisLabels>(23);
                    // This is a .NET-style composite format applied to each category date. A date
                    // on the 5th of a month is shown as "5" followed by the full month name.
                    __builder4.AddComponentParameter(24, "Format", (object)"{0:d MMMM}");
                    __builder4.AddAttribute(25, "ChildContent", (RenderFragment) (__builder5 =>
                    {
                        __builder5.OpenComponent<ChartCategoryAxisLabelsRotation>(26);
                        // Angle is typed as object, so the model's string "auto" is passed through
                        // as is.
                        __builder5.AddComponentParameter(27, "Angle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>(LabelsRotation));
                        __builder5.CloseComponent();
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(28, "\r\n            ");
                    __builder4.OpenComponent<ChartCategoryAxisMajorGridLines>(29);
                    __builder4.AddComponentParameter(30, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(31, "\r\n            ");
                    __builder4.OpenComponent<ChartCategoryAxisMajorTicks>(32);
                    __builder4.AddComponentParameter(33, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(false));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(34, "\r\n\r\n    ");
            __builder2.OpenComponent<ChartValueAxes>(35);
            __builder2.AddAttribute(36, "ChildContent", (RenderFragment) (__builder3 =>
            {
                __builder3.OpenComponent<ChartValueAxis>(37);
                // The value axis is fixed at 0 to 200000 instead of scaling to the data. The
                // largest value in Data is 190000, so every point fits, but any value above 200000
                // would fall outside the fixed range.
                __builder3.AddComponentParameter(38, "Min", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double?>(0d));
                __builder3.AddComponentParameter(39, "Max", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double?>(200000d));
                __builder3.AddAttribute(40, "ChildContent", (RenderFragment) (__builder4 =>
                {
                    __builder4.OpenComponent<ChartValueAxisLabels>(41);
                    // A step of 2 shows every second value label, which halves the number of
                    // labels along the axis.
                    __builder4.AddComponentParameter(42, "Step", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<double?>(2d));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        // The capture runs once the chart has rendered, so ChartRef is still null until the first
        // render finishes, and calling Refresh before then would dereference null.
        __builder.AddComponentReferenceCapture(43, __value => ChartRef = (TelerikChart)__value);
        __builder.CloseComponent();
    }

    [Inject] private IStringLocalizer<DashboardPage> L { get; set; }
}

public class ChartBarByRuleModel : DashboardChartBase
{
    public string LabelsRotation = "auto";

    /// <summary>
    /// The list holds seven points, each five days after the one before. The values climb from 2000
    /// to a peak of 190000 at the fifth point, then drop to 150000 and rise again to 160000.
    /// </summary>
    public List<ModelData> Data = new()
    {
        new ModelData()
        {
            Value = 2000,
            Date  = new DateTime(2020, 2, 29)
        },
        new ModelData()
        {
            Value = 80000,
            Date  = new DateTime(2020, 3, 5)
        },
        new ModelData()
        {
            Value = 130000,
            Date  = new DateTime(2020, 3, 10)
        },
        new ModelData()
        {
            Value = 170000,
            Date  = new DateTime(2020, 3, 15)
        },
        new ModelData()
        {
            Value = 190000,
            Date  = new DateTime(2020, 3, 20)
        },
        new ModelData()
        {
            Value = 150000,
            Date  = new DateTime(2020, 3, 25)
        },
        new ModelData()
        {
            Value = 160000,
            Date  = new DateTime(2020, 3, 30)
        }
    };

    public class ModelData
    {
        public int      Value { get; set; }
        public DateTime Date  { get; set; }
    }
}
