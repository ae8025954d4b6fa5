using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Pages.Dashboard.Components;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Data.Dashboard
{
    /// <summary>
    /// The figures of the dashboard's charts, counted over the statistics rows (StatsProcesses) of the batches that
    /// started in the period and that the user may see (account, workflow and project, as the reporting page checks).
    /// </summary>
    public class DashboardFigures
    {
        /// <summary>Documents per service that ran the batch, by service name.</summary>
        public List<KeyValuePair<string, int>> DocumentsByService { get; private set; } = new();

        /// <summary>Batches per account, by account name.</summary>
        public List<KeyValuePair<string, int>> BatchesByAccount { get; private set; } = new();

        /// <summary>Documents per day the batch started.</summary>
        public List<KeyValuePair<DateTime, int>> DocumentsByDay { get; private set; } = new();

        internal static async Task<DashboardFigures> LoadAsync(IDbContextFactory<SqlDbContext> factory, ClaimsGroup cg, DateTime since)
        {
            using var context = await factory.CreateDbContextAsync();
            var rows = (await context.StatsProcesses
                    .AsNoTracking()
                    .Include(p => p.Account)
                    .Include(p => p.Service)
                    .Where(p => p.StartProcessTime >= since)
                    .ToListAsync())
                .Where(p => cg.HasAccount(p.AccountId) && (p.WorkflowId == null || cg.HasWorkflow(p.WorkflowId)) && cg.HasProject(p.ProjectId))
                .ToList();

            return new DashboardFigures
            {
                DocumentsByService = rows.GroupBy(p => p.Service?.DisplayName ?? "")
                    .OrderBy(g => g.Key)
                    .Select(g => new KeyValuePair<string, int>(g.Key, g.Sum(p => p.DocCount)))
                    .ToList(),
                BatchesByAccount = rows.GroupBy(p => p.Account?.Name ?? "")
                    .OrderBy(g => g.Key)
                    .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
                    .ToList(),
                DocumentsByDay = rows.GroupBy(p => p.StartProcessTime!.Value.Date)
                    .OrderBy(g => g.Key)
                    .Select(g => new KeyValuePair<DateTime, int>(g.Key, g.Sum(p => p.DocCount)))
                    .ToList(),
            };
        }

        /// <summary>
        /// Gives a tile's chart component the figures it draws.
        /// </summary>
        internal void Fill(DashboardChartBase chart)
        {
            switch (chart)
            {
                case ChartBarByServicesModel services:
                    services.Categories = DocumentsByService.Select(p => p.Key).ToArray();
                    services.Data = DocumentsByService.Select(p => (object)p.Value).ToList();
                    break;
                case ChartBarByRuleModel days:
                    days.Data = DocumentsByDay.Select(p => new ChartBarByRuleModel.ModelData { Date = p.Key, Value = p.Value }).ToList();
                    break;
                case ChartDonutByAccountModel accounts:
                    accounts.Data = BatchesByAccount.Select(p => new ChartDonutByAccountModel.ModelData { Category = p.Key, Value = p.Value }).ToList();
                    break;
            }
        }
    }
}
