// Stand-in for Telerik UI for Blazor: the chart configuration tags. Each sets its values on the chart part
// around it; TelerikChart draws the result as SVG.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telerik.Blazor.Components
{
    /// <summary>A configuration tag: it renders its child tags (with itself cascaded to them) and nothing else.</summary>
    public abstract class ChartPart : ComponentBase
    {
        [CascadingParameter] internal TelerikChart Chart { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void OnInitialized() => Chart?.PartAdded();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (ChildContent == null)
            {
                return;
            }
            builder.OpenComponent<CascadingValue<ChartPart>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", ChildContent);
            builder.CloseComponent();
        }
    }

    /// <summary>A tag nested in another chart part.</summary>
    public abstract class ChartChildPart : ChartPart
    {
        [CascadingParameter] internal ChartPart Parent { get; set; }
    }

    public class ChartTitle : ChartPart
    {
        [Parameter] public string Text { get; set; }

        protected override void OnParametersSet() => Chart.Title = Text;
    }

    public class ChartLegend : ChartPart
    {
        [Parameter] public bool? Visible { get; set; }
        [Parameter] public ChartLegendPosition? Position { get; set; }

        protected override void OnParametersSet()
        {
            Chart.LegendVisible = Visible ?? true;
            Chart.LegendPosition = Position ?? ChartLegendPosition.Right;
        }
    }

    public class ChartSeriesItems : ChartPart
    {
    }

    public class ChartSeries : ChartChildPart, IDisposable
    {
        [Parameter] public ChartSeriesType? Type { get; set; }
        [Parameter] public IEnumerable<object> Data { get; set; }

        /// <summary>The member of each data item with the value; without it the items are the values.</summary>
        [Parameter] public string Field { get; set; }
        [Parameter] public string CategoryField { get; set; }
        [Parameter] public string Name { get; set; }
        [Parameter] public ChartSeriesStyle? Style { get; set; }

        internal bool MarkersVisible { get; set; } = true;
        internal bool TooltipVisible { get; set; }
        internal RenderFragment<ChartSeriesTooltipTemplateContext> TooltipTemplate { get; set; }
        internal bool LabelsVisible { get; set; }
        internal string LabelsTemplate { get; set; }
        internal ChartSeriesLabelsPosition LabelsPosition { get; set; }

        protected override void OnInitialized()
        {
            Chart?.Series.Add(this);
            base.OnInitialized();
        }

        public void Dispose() => Chart?.Series.Remove(this);
    }

    public class ChartSeriesMarkers : ChartChildPart
    {
        [Parameter] public bool? Visible { get; set; }

        protected override void OnParametersSet()
        {
            if (Parent is ChartSeries series)
            {
                series.MarkersVisible = Visible ?? true;
            }
        }
    }

    public class ChartSeriesTooltip : ChartChildPart
    {
        [Parameter] public bool? Visible { get; set; }
        [Parameter] public RenderFragment<ChartSeriesTooltipTemplateContext> Template { get; set; }

        protected override void OnParametersSet()
        {
            if (Parent is ChartSeries series)
            {
                series.TooltipVisible = Visible ?? true;
                series.TooltipTemplate = Template;
            }
        }
    }

    public class ChartSeriesLabels : ChartChildPart
    {
        [Parameter] public bool? Visible { get; set; }
        [Parameter] public ChartSeriesLabelsPosition? Position { get; set; }
        /// <summary>
        /// Background is stored but never read, so labels get no background box here, while Telerik
        /// fills the label box with this colour.
        /// </summary>
        [Parameter] public string Background { get; set; }

        /// <summary>A label template such as "#= dataItem.Category # - #= percentage*100 #%".</summary>
        [Parameter] public string Template { get; set; }

        protected override void OnParametersSet()
        {
            if (Parent is ChartSeries series)
            {
                series.LabelsVisible = Visible ?? true;
                series.LabelsTemplate = Template;
                series.LabelsPosition = Position ?? ChartSeriesLabelsPosition.OutsideEnd;
            }
        }
    }

    public class ChartCategoryAxes : ChartPart
    {
    }

    public class ChartCategoryAxis : ChartChildPart
    {
        [Parameter] public object[] Categories { get; set; }
        /// <summary>
        /// BaseUnit is never read, so date categories are drawn one per value as given and are not
        /// grouped into days, months or years as Telerik does.
        /// </summary>
        [Parameter] public ChartCategoryAxisBaseUnit? BaseUnit { get; set; }

        internal string LabelFormat { get; set; }
        internal object LabelAngle { get; set; }
        /// <summary>
        /// TelerikChart never reads GridLinesVisible or TicksVisible and draws no category grid
        /// lines or ticks, so hiding them changes nothing here, while Telerik draws them and hides
        /// them on request.
        /// </summary>
        internal bool GridLinesVisible { get; set; } = true;
        internal bool TicksVisible { get; set; } = true;

        protected override void OnInitialized()
        {
            Chart.CategoryAxis = this;
            base.OnInitialized();
        }
    }

    public class ChartCategoryAxisLabels : ChartChildPart
    {
        /// <summary>A composite format such as "{0:d MMMM}".</summary>
        [Parameter] public string Format { get; set; }

        protected override void OnParametersSet()
        {
            if (Parent is ChartCategoryAxis axis)
            {
                axis.LabelFormat = Format;
            }
        }
    }

    public class ChartCategoryAxisLabelsRotation : ChartChildPart
    {
        /// <summary>Degrees, or "auto".</summary>
        [Parameter] public object Angle { get; set; }

        protected override void OnParametersSet()
        {
            if ((Parent as ChartChildPart)?.Parent is ChartCategoryAxis axis)
            {
                axis.LabelAngle = Angle;
            }
        }
    }

    public class ChartCategoryAxisMajorGridLines : ChartChildPart
    {
        [Parameter] public bool? Visible { get; set; }

        protected override void OnParametersSet()
        {
            if (Parent is ChartCategoryAxis axis)
            {
                axis.GridLinesVisible = Visible ?? true;
            }
        }
    }

    public class ChartCategoryAxisMajorTicks : ChartChildPart
    {
        [Parameter] public bool? Visible { get; set; }

        protected override void OnParametersSet()
        {
            if (Parent is ChartCategoryAxis axis)
            {
                axis.TicksVisible = Visible ?? true;
            }
        }
    }

    public class ChartValueAxes : ChartPart
    {
    }

    public class ChartValueAxis : ChartChildPart
    {
        [Parameter] public double? Min { get; set; }
        [Parameter] public double? Max { get; set; }
        [Parameter] public double? MajorUnit { get; set; }

        internal double? LabelStep { get; set; }

        protected override void OnInitialized()
        {
            Chart.ValueAxis = this;
            base.OnInitialized();
        }
    }

    public class ChartValueAxisLabels : ChartChildPart
    {
        /// <summary>Shows every Step-th label.</summary>
        [Parameter] public double? Step { get; set; }

        protected override void OnParametersSet()
        {
            if (Parent is ChartValueAxis axis)
            {
                axis.LabelStep = Step;
            }
        }
    }

    /// <summary>What a series tooltip template gets: one point of the series.</summary>
    public class ChartSeriesTooltipTemplateContext
    {
        public object DataItem { get; internal set; }
        public object Category { get; internal set; }
        public object Value { get; internal set; }
        public string SeriesName { get; internal set; }
    }
}
