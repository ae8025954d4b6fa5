/*
 * Holds one column's saved filter: a member, two operator/value pairs joined by a logic string,
 * and a flag marking date columns.
 */
namespace Brateria.Enterprise.Portal.Services;

public class GridColumnFilterSetting
{
    public string Member { get; set; }
    public string Operator1 { get; set; }
    public string? Value1 { get; set; }
    public string Logic { get; set; }
    public string Operator2 { get; set; }
    public string? Value2 { get; set; }
    public bool IsDate { get; set; }
}
