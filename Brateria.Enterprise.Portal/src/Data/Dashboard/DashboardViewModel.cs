using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Data.Dashboard
{
    /// <summary>
    /// Backs the dashboard page: the user's tiles, kept in the user's settings, and the figures of the last
    /// <see cref="Days"/> days that their charts show. The page assigns the callbacks after construction.
    /// </summary>
    public class DashboardViewModel
    {
        internal const string SettingName = "Dashboard";
        internal const int Days = 30;

        private IServiceScopeFactory ScopeFactory { get; set; }
        private ModalService ModalService { get; set; }
        private ClaimsGroup ClaimsGroup { get; set; }
        internal SpinnerService SpinnerService { get; set; }
        internal Action StateHasChanged { get; set; }
        internal Action<string, string, string[]> SendMessageAction { get; set; }
        internal Action<string, string, string[]> SendErrorAction { get; set; }
        internal Action<string, string[]> LogInfo { get; set; }
        internal Action<string, string[]> LogDebug { get; set; }
        internal Action<string, string[], Exception> LogError { get; set; }
        internal IStringLocalizer<DashboardPage> Localize { get; set; }

        /// <summary>
        /// Empty until RefreshCollection has read the user's settings.
        /// </summary>
        public DashboardSettings SelectedDashboard { get; private set; } = new();

        public DashboardFigures Figures { get; private set; }

        public bool IsDashboardEditMode { get; set; }

        /// <summary>
        /// Tiles are kept per user, so only a user of the database can change them.
        /// </summary>
        public bool CanDashboardEditMode => ClaimsGroup.User != null;

        public DashboardViewModel(ClaimsGroup cg, ModalService modalService, IServiceScopeFactory scopeFactory)
        {
            ClaimsGroup = cg;
            ModalService = modalService;
            ScopeFactory = scopeFactory;
        }

        /// <summary>
        /// Counts the figures and reads the user's tiles (a tile of each chart when none are saved).
        /// </summary>
        public async Task RefreshCollection()
        {
            try
            {
                using var scope = ScopeFactory.CreateScope();
                var figures = await DashboardFigures.LoadAsync(scope.ServiceProvider.GetRequiredService<IDbContextFactory<SqlDbContext>>(), ClaimsGroup, DateTime.Today.AddDays(-Days));
                var stored = ClaimsGroup.User == null ? null
                    : await scope.ServiceProvider.GetRequiredService<IUserSettingsService>().GetAsync(ClaimsGroup.User.Id, SettingName);
                var dashboard = stored == null ? DashboardSettings.CreateDefault() : JsonSerializer.Deserialize<DashboardSettings>(stored);
                dashboard.Attach(figures, SaveSettings);
                Figures = figures;
                SelectedDashboard = dashboard;
            }
            catch (Exception ex)
            {
                LogError?.Invoke("Error RefreshCollection", null, ex);
                SendErrorAction?.Invoke("", ex.Message, null);
            }
            StateHasChanged?.Invoke();
        }

        private async Task SaveSettings()
        {
            if (ClaimsGroup.User == null)
            {
                return;
            }
            using var scope = ScopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IUserSettingsService>().SetAsync(ClaimsGroup.User.Id, SettingName, JsonSerializer.Serialize(SelectedDashboard));
            StateHasChanged?.Invoke();
        }
    }
}
