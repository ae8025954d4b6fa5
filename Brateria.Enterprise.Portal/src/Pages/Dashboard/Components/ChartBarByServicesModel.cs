/*
 * Holds fixed data for a services chart: five category labels in Categories, paired by index with
 * the five values in Data, plus a label rotation setting of "auto".
 */
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages.Dashboard.Components;

public class ChartBarByServicesModel : DashboardChartBase
{
    public string[]     Categories  = { "Home", "Price", "Sign-up", "Product", "Blog" };
    public string       LabelsRotation = "auto";
    /// <summary>
    /// The values are boxed ints, and each one lines up with the entry at the same index in
    /// Categories: "Home" gets 90000 and "Blog" gets 10000.
    /// </summary>
    public List<object> Data        = new() { 90000, 60000, 40000, 30000, 10000 };

    public class ModelData
    {
        public double Series1 { get; set; }
        public double Series2 { get; set; }
        public double Series3 { get; set; }
        public double Series4 { get; set; }
    }
}
