// Stand-in for Telerik UI for Blazor: a drawn point of a series, as the tooltip template gets it.
using Telerik.Blazor.Components;

namespace Telerik.Blazor.Components.Common.Charts.Series
{
    public class ChartSeriesPoint : ChartSeriesTooltipTemplateContext
    {
        /// <summary>The point's share of the series total (0 to 1), for pie and donut series.</summary>
        public double Percentage { get; internal set; }
    }
}
