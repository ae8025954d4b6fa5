using System.Text.Json.Serialization;
using Brateria.Enterprise.Portal.Pages.Dashboard.Components;

namespace Brateria.Enterprise.Portal.Data.Dashboard
{
    /// <summary>
    /// The charts a dashboard tile can show.
    /// </summary>
    public enum ChartTypes
    {
        PlaceHolder,
        BarByServices,
        BarByRule,
        DonutByAccount
    }

    /// <summary>
    /// One tile of the dashboard: its chart and its spans, as kept in the user's settings.
    /// </summary>
    public class DashboardTile
    {
        public ChartTypes ChartType { get; set; } = ChartTypes.PlaceHolder;
        public int RowSpan { get; set; } = 1;
        public int ColSpan { get; set; } = 1;

        [JsonIgnore]
        public string Header => ChartType.ToString();

        /// <summary>
        /// The tile's chart component, set by the page when it renders the tile.
        /// </summary>
        [JsonIgnore]
        public DashboardTileChart Chart { get; internal set; } = new DashboardTileChart(null);

        /// <summary>
        /// Saves the dashboard the tile belongs to.
        /// </summary>
        [JsonIgnore]
        internal Func<Task> Changed { get; set; }
    }

    /// <summary>
    /// Holds the chart component the page renders for a tile; the component gets the dashboard's figures as soon as it
    /// is captured, before it is drawn.
    /// </summary>
    public class DashboardTileChart
    {
        private readonly DashboardFigures _figures;
        private DashboardChartBase _chartRef;

        public DashboardTileChart(DashboardFigures figures)
        {
            _figures = figures;
        }

        public DashboardChartBase ChartRef
        {
            get => _chartRef;
            set
            {
                _chartRef = value;
                _figures?.Fill(value);
            }
        }
    }
}
