/*
 * Holds one column's saved sort: the member name and a direction string.
 */
namespace Brateria.Enterprise.Portal.Services;

public class GridColumnSortSetting
{
    public string Member { get; set; }
    public string Direction { get; set; }
}
