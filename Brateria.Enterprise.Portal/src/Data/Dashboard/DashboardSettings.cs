using System.Text.Json.Serialization;

namespace Brateria.Enterprise.Portal.Data.Dashboard
{
    /// <summary>
    /// The tiles of a user's dashboard, kept as JSON in the user's settings. Every change is saved at once.
    /// </summary>
    public class DashboardSettings
    {
        public int Columns { get; set; } = 3;
        public List<DashboardTile> Tiles { get; set; } = new();

        [JsonIgnore]
        private Func<Task> Changed { get; set; }

        [JsonIgnore]
        private DashboardFigures Figures { get; set; }

        /// <summary>
        /// A dashboard with one tile of each chart.
        /// </summary>
        internal static DashboardSettings CreateDefault() => new()
        {
            Tiles =
            {
                new DashboardTile { ChartType = ChartTypes.BarByServices },
                new DashboardTile { ChartType = ChartTypes.DonutByAccount },
                new DashboardTile { ChartType = ChartTypes.BarByRule },
            }
        };

        /// <summary>
        /// Gives the tiles the figures their charts show and the save of the settings.
        /// </summary>
        internal void Attach(DashboardFigures figures, Func<Task> changed)
        {
            Figures = figures;
            Changed = changed;
            foreach (var tile in Tiles)
            {
                AttachTile(tile);
            }
        }

        private void AttachTile(DashboardTile tile)
        {
            tile.Chart = new DashboardTileChart(Figures);
            tile.Changed = Changed;
        }

        public Task AddTile()
        {
            var tile = new DashboardTile();
            AttachTile(tile);
            Tiles.Add(tile);
            return Save();
        }

        public Task RemoveTile(DashboardTile tile)
        {
            Tiles.Remove(tile);
            return Save();
        }

        /// <summary>
        /// Saves the tiles after the page changed their spans.
        /// </summary>
        public Task RefreshTiles() => Save();

        private Task Save() => Changed?.Invoke() ?? Task.CompletedTask;
    }
}
