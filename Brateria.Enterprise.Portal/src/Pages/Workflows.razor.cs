/*
 * Admin page that lists every workflow in a grid and saves edits to each workflow's tenant,
 * visibility and global flags. After the first render it loads the user's claims, rejects anyone
 * without both administration view and global admin rights, then fills Workflows and AllTenants
 * from services in a fresh scope. UpdateHandler depends on that load, because GetValidTenant reads
 * _cg and AllTenants. Dispose chains to the base cleanup before it releases the grid, modal and
 * spinner.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages
{
    /// <summary>
    /// Takes its messages from the AdminRoles resource strings.
    /// </summary>
    public class AdminWorkflowsModel : CompBase<AdminRoles>
    {
        protected TelerikGrid<WorkflowViewModel>? GridRef;

        [Inject]
        private ModalService ModalService { get; set; } = null!;

        [Inject]
        private SpinnerService SpinnerService { get; set; } = null!;

        [Inject]
        private IServiceScopeFactory ScopeFactory { get; set; } = null!;

        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        public List<WorkflowViewModel> Workflows { get; set; }

        protected List<Common.Structures.Tenants> AllTenants { get; set; }
        /// <summary>
        /// Claims loaded on the first render; GetValidTenant reads them to decide which tenants the
        /// user may assign.
        /// </summary>
        private Common.Structures.ClaimsGroup? _cg;

        /// <summary>
        /// Column names for filter boxes 1 to 3 in SetupFilterRule; boxes 4 to 6 have no column on
        /// this page.
        /// </summary>
        public AdminWorkflowsModel()
        {
            ColumnFilters = [ "Name", "ProjectName", "TenantName"];
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            // Loading runs once; later renders only redraw.
            if (!firstRender) { return; }

            LogDebug("Start Workflows OnAfterRenderAsync", null);

            try
            {
                SpinnerService.Show(GetTranslation("Message_Spinner_Workflows_Loading"), 500);
                // The services come from a scope created here, so they and their scoped
                // dependencies are disposed when the method exits.
                using var serviceScope = ScopeFactory.CreateScope();
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>()!;
                var svcProjects = serviceScope.ServiceProvider.GetService<ProjectManager>()!;

                _cg = await svcSecurity.LoadClaims((await AuthenticationStateTask!).User);
                // The catch below handles this exception, so an unauthorized user sees the
                // initialization error toast and Workflows stays null.
                if (!_cg.HasModuleView(Common.Modules.Administration) || !_cg.HasGlobalAdmin())
                {
                    throw new UnauthorizedAccessException();
                }

                var temp = await svcProjects.GetAllWorkflowsAsync(true);
                await svcProjects.GetAllServicesAsync();
                Workflows = [];
                AllTenants = await svcSecurity.GetAllTenantsAsync();

                foreach (var item in temp)
                {
                    // TenantName is null for a workflow that has no tenant.
                    var newItem = new WorkflowViewModel
                    {
                        Id = item.Id,
                        Name = item.Name,
                        ProjectName = item.Project.Name,
                        IsActive = item.IsActive,
                        IsGlobal = item.IsGlobal,
                        IsVisible = item.IsApiVisible,
                        TenantName = item.Tenant?.Name
                    };
                    Workflows.Add(newItem);
                }
                LogDebug("End Workflows OnAfterRenderAsync", null);
            }
            catch (Exception ex)
            {
                LogError(ex, "UserManagementWorkflows initialization failed", null);
                SendError("Message_Error_InitializingWorkflows");
            }
            finally
            {
                SpinnerService?.Hide();
            }

            // OnAfterRenderAsync does not trigger a render of its own, so this call redraws the
            // grid with the loaded rows.
            StateHasChanged();
        }

        /// <summary>
        /// Grid event handler declared async void; every exception is caught inside because none
        /// could reach the caller.
        /// </summary>
        protected async void UpdateHandler(GridCommandEventArgs args)
        {
            LogDebug($"Start Workflows UpdateHandler", null);
            try
            {
                SpinnerService.Show(GetTranslation("Message_Spinner_Workflow_Updating"), 500);
                var item = args.Item as WorkflowViewModel ?? throw new Exception();
                using var serviceScope = ScopeFactory.CreateScope();
                var svcProjects = serviceScope.ServiceProvider.GetService<ProjectManager>()!;

                // Only the tenant id, IsVisible and IsGlobal are sent. If GetValidTenant throws,
                // control goes to the general error branch.
                var result = await svcProjects.UpdateWorkflowAsync(item.Id, GetValidTenant(item)?.Id, item.IsVisible, item.IsGlobal);
                LogInformation($"Update Workflow {item.Name}", "update", item.Name);
                if (result.Succeeded)
                {
                    // On success, the row in Workflows with the same Id takes all the edited
                    // values, so the grid shows the save without reloading.
                    var database = Workflows.FirstOrDefault(c => c.Id == item.Id);
                    if (database != null)
                    {
                        database.IsActive = item.IsActive;
                        database.IsGlobal = item.IsGlobal;
                        database.IsVisible = item.IsVisible;
                        database.Name = item.Name;
                        database.TenantName = item.TenantName;
                        database.ProjectName = item.ProjectName;
                    }
                    SendMessage("Message_Workflow_Updated", [item.Name]);
                }
                else
                {
                    // All error descriptions are joined with newlines into a single parameter.
                    LogError(null, "Error processing Update Workflow {0}", [string.Join(Environment.NewLine, result.Errors.Select(p => p.Description))]);
                    SendError("Message_Error_General_Parameter", [string.Join(Environment.NewLine, result.Errors.Select(p => p.Description))]);
                }
                StateHasChanged();
                LogDebug($"End Workflows UpdateHandler", null);
            }
            catch (Exception e)
            {
                LogError(e, "Error processing Update User", null);
                SendError("Message_Error_General");
            }
            finally
            {
                SpinnerService?.Hide();
            }
        }

        /// <summary>
        /// Finds the tenant named in the row by a case-insensitive name match. Global admins get
        /// that tenant or null. Other users fall back to their own tenant when no name matches and
        /// must hold a claim for the result. A user whose own TenantId is not in AllTenants fails
        /// before any of these checks.
        /// </summary>
        private Common.Structures.Tenants? GetValidTenant(WorkflowViewModel item)
        {
            var currentTenant = AllTenants.FirstOrDefault(p => p.TenantId.Equals(_cg!.User.TenantId, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("User tenant cannot be found. Please setup tenants first");

            var tenant = AllTenants.FirstOrDefault(p => p.Name.Equals(item.TenantName, StringComparison.OrdinalIgnoreCase));
            if (!_cg!.HasGlobalAdmin())
            {
                tenant ??= currentTenant;
                if (!_cg.HasTenantId(tenant.TenantId))
                {
                    throw new Exception("User attempting to specify unauthorized tenant");
                }
            }
            return tenant;
        }

        protected bool GetChecked(List<string> items, string text)
        {
            // Exact, case-sensitive membership test.
            return items.Contains(text);
        }

        /// <summary>
        /// Puts AdminType, Action and Name ahead of the message text as named structured
        /// properties, so admin actions can be searched by those values.
        /// </summary>
        internal void LogInformation(string messageTemplate, string Action, string Name)
        {
            var AdminType = "Workflows";
            Serilog.Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, AdminType, Action, Name);
        }

        /// <summary>
        /// Calls the base Dispose first, which clears toasts and detaches the page from the layout.
        /// It then releases this page's grid, modal, spinner and list, and sets isDisposed last so
        /// that any repeat call returns at the first check.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (isDisposed) { return; }
            LogInfo("Dispose Workflows");
            base.Dispose(disposing);
            if (!disposing) { return; }
            GridRef?.Dispose();
            GridRef = null!;
            ScopeFactory = null!;
            ModalService.Close();
            ModalService = null!;
            SpinnerService?.Hide();
            SpinnerService = null!;
            Workflows?.Clear();
            Workflows = null!;
            isDisposed = true;
        }
    }
}
