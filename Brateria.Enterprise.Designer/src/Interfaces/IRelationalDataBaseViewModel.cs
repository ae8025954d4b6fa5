namespace Brateria.Enterprise.Designer.Interfaces;

/// <summary>
/// The page that holds a relational database connection (the configuration page or a relational database):
/// its connection view models mark the connection valid or not and let it preview the table.
/// </summary>
public interface IRelationalDataBaseViewModel
{
    bool IsDatabaseValid { get; set; }

    void UpdateDataGrid();
}
