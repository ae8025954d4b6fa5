namespace Brateria.Enterprise.Portal.Data.Dashboard
{
    /// <summary>
    /// The chart choice of one tile in the edit dialog; a choice is written to the tile and saved at once.
    /// </summary>
    public class EditTileDialogViewModel
    {
        private readonly DashboardTile _tile;

        public EditTileDialogViewModel(DashboardTile tile)
        {
            _tile = tile;
        }

        public List<string> ChartTypesList { get; } = Enum.GetNames<ChartTypes>().ToList();

        public string ChartType
        {
            get => _tile.ChartType.ToString();
            set
            {
                _tile.ChartType = Enum.Parse<ChartTypes>(value);
                _tile.Changed?.Invoke();
            }
        }
    }
}
