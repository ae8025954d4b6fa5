/*
 * Defines the common base for the dashboard chart components, which keeps a reference to the
 * rendered TelerikChart and redraws it through Refresh. It also defines a donut chart model with
 * five fixed category shares that add up to 100.
 */
using Microsoft.AspNetCore.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages.Dashboard.Components;

public class DashboardChartBase : ComponentBase
{
    /// <summary>
    /// The null! initializer only silences the nullable warning. The value stays null until a
    /// component's reference capture assigns it during rendering.
    /// </summary>
    public TelerikChart ChartRef { get; set; } = null!;

    public void Refresh() => ChartRef.Refresh();
}

public class ChartDonutByAccountModel : DashboardChartBase
{
    public List<ModelData> Data = new()
    {
        new ModelData { Category = "Football",   Value = 35 },
        new ModelData { Category = "Basketball", Value = 25 },
        new ModelData { Category = "Volleyball", Value = 20 },
        new ModelData { Category = "Rugby",      Value = 10 },
        new ModelData { Category = "Tennis",     Value = 10 }
    };

    public class ModelData
    {
        public string Category { get; set; }
        public int    Value    { get; set; }
    }
}
