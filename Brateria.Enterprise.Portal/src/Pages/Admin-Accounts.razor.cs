/*
 * Builds the admin account list once after the first render, and only for users whose loaded
 * claims grant both Administration module view and global admin. It maps every project account
 * into an AccountViewModel for the grid. Grid edits go to UpdateHandler, which resolves the tenant
 * through GetValidTenant, calls ProjectManager and, on success, copies the edited values into the
 * cached list. GetValidTenant relies on _cg and AllTenants, which the first-render load sets. Each
 * operation creates its own service scope rather than holding scoped services on the component.
 */
using Telerik.Blazor.Components;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Brateria.Enterprise.Portal.Pages
{
    public class AdminAccountsModel : CompBase<AdminRoles>
    {
        [Inject] private ModalService ModalService { get; set; }
        [Inject] private SpinnerService SpinnerService { get; set; }
        [Inject] private IServiceScopeFactory ScopeFactory { get; set; }
        [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }
        public List<AccountViewModel> Accounts { get; set; }
        protected TelerikGrid<AccountViewModel> GridRef;
        protected List<Tenants> AllTenants { get; set; }

        /// <summary>
        /// Claims loaded during the first render. GetValidTenant reads them, so an update only
        /// works after that load has succeeded.
        /// </summary>
        private ClaimsGroup _cg;

        public AdminAccountsModel()
        {
            ColumnFilters = new List<string> { "Name", "ProjectName", "TenantName" };
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            // Loading happens only once. Later renders return before any service is touched.
            if (!firstRender)
            {
                return;
            }

            LogDebug("Start Accounts OnAfterRenderAsync");
            try
            {
                SpinnerService.Show(GetTranslation("Message_Spinner_Accounts_Loading"));
                // A new scope gives SecurityService and ProjectManager a lifetime that ends when
                // this try block exits.
                using var serviceScope = ScopeFactory.CreateScope();
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>();
                var svcProjects = serviceScope.ServiceProvider.GetService<ProjectManager>();
                _cg = await svcSecurity.LoadClaims((await AuthenticationStateTask).User);
                // Both checks must pass, so Administration view without global admin is rejected.
                // The exception lands in the catch below, which logs it and shows the initializing
                // error, and Accounts stays null.
                if (!_cg.HasModuleView(Common.Modules.Administration) || !_cg.HasGlobalAdmin())
                {
                    throw new UnauthorizedAccessException();
                }
                var temp = await svcProjects.GetAllAccountsAsync(true);
                AllTenants = await svcSecurity.GetAllTenantsAsync();
                Accounts = new List<AccountViewModel>();
                foreach (var dr in temp)
                {
                    // TenantName is null for an account with no tenant. GetValidTenant later
                    // treats that as no tenant being requested.
                    var r = new AccountViewModel
                    {
                        Id = dr.Id,
                        Name = dr.Name,
                        ProjectName = dr.Project.Name,
                        IsActive = dr.IsActive,
                        IsGlobal = dr.IsGlobal,
                        IsVisible = dr.IsApiVisible,
                        TenantName = dr.Tenant?.Name
                    };
                    Accounts.Add(r);
                }
                LogDebug("End Accounts OnAfterRenderAsync");
            }
            catch (Exception ex)
            {
                LogError(ex, "UserManagementAccounts initialization failed");
                SendError("Message_Error_InitializingAccounts");
            }
            finally
            {
                SpinnerService?.Hide();
            }
            // Runs after both success and failure, so the page re-renders with the loaded list or
            // without it.
            StateHasChanged();
        }
        protected async void UpdateHandler(GridCommandEventArgs args)
        {
            LogDebug("Start Accounts UpdateHandler");
            try
            {
                SpinnerService.Show(GetTranslation("Message_Spinner_Account_Updating"));
                var r = args.Item as AccountViewModel;
                using var serviceScope = ScopeFactory.CreateScope();
                var mgr = serviceScope.ServiceProvider.GetService<ProjectManager>();
                // The tenant id comes from the edited TenantName. If GetValidTenant throws, the
                // catch below turns that into the general error message.
                var result = await mgr.UpdateAccountAsync(r.Id, GetValidTenant(r)?.Id, r.IsVisible, r.IsGlobal);
                LogInformation("Update Account " + r.Name, "update", r.Name);
                if (result.Succeeded)
                {
                    // The cached row is matched by Id and its fields are overwritten, so the grid
                    // shows the edit without a reload. If no row has that Id, only the message is
                    // sent.
                    var temp = Accounts.FirstOrDefault(c => c.Id == r.Id);
                    if (temp != null)
                    {
                        temp.IsActive = r.IsActive;
                        temp.IsGlobal = r.IsGlobal;
                        temp.IsVisible = r.IsVisible;
                        temp.Name = r.Name;
                        temp.ProjectName = r.ProjectName;
                        temp.TenantName = r.TenantName;
                    }
                    SendMessage("Message_Account_Updated", new[] { r.Name });
                }
                else
                {
                    // Error descriptions are joined with newlines, logged, and then passed to the
                    // user as the message parameter.
                    LogError(null, "Error processing Update Account {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                    SendError("Message_Error_General_Parameter", new[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                }
                // Requests a re-render after the awaited update so the copied values and the
                // message appear.
                StateHasChanged();
                LogDebug("End Accounts UpdateHandler");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error processing Update User");
                SendError("Message_Error_General");
            }
            finally
            {
                SpinnerService?.Hide();
            }
        }

        private Tenants GetValidTenant(AccountViewModel r)
        {
            // The caller's own tenant is matched by TenantId, ignoring case. If it is missing,
            // every update fails, including those by global admins.
            var accountTenant = AllTenants.FirstOrDefault(p => p.TenantId.Equals(_cg.User.TenantId, StringComparison.OrdinalIgnoreCase)) ?? throw new Exception("User tenant cannot be found. Please setup tenants first");
            // The requested tenant is matched by name, ignoring case. It is null when TenantName
            // is empty or matches nothing. For global admins that null is returned as is, which
            // gives UpdateAccountAsync a null tenant id.
            var lookupTenant = AllTenants.FirstOrDefault(p => p.Name.Equals(r.TenantName, StringComparison.OrdinalIgnoreCase));
            if (!_cg.HasGlobalAdmin())
            {
                //force passed tenant to the same user tenant - likely value is null
                lookupTenant ??= accountTenant;
                // Non-global admins may only name a tenant found in their own claims. For example,
                // a blank TenantName falls back to their tenant, which then passes this check.
                if (!_cg.HasTenantId(lookupTenant.TenantId))
                {
                    throw new Exception("User attempting to specify unauthorized tenant");
                }
            }
            return lookupTenant;
        }

        protected bool GetChecked(List<string> items, string text)
        {
            return items.Contains(text);
        }

        internal void LogInformation(string messageTemplate, string Action, string Name)
        {
            string AdminType = "Accounts";
            // The prefix becomes, for example, "[Accounts update Foo] " followed by
            // messageTemplate, with AdminType, Action and Name logged as structured properties.
            Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, AdminType, Action, Name);
        }

        protected override void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing after the first full disposal.
            if (isDisposed)
            {
                return;
            }
            LogInfo("Dispose Accounts");
            base.Dispose(disposing);
            // When disposing is false, only the base cleanup runs and the managed references below
            // are left alone.
            if (!disposing)
            {
                return;
            }

            // Dispose child-components
            GridRef?.Dispose(); GridRef = null;

            // Null-out singleton references
            ScopeFactory = null;

            ModalService.Close(); ModalService = null;
            SpinnerService?.Hide(); SpinnerService = null;

            // Tear down cached list state
            Accounts?.Clear(); Accounts = null;

            isDisposed = true;
        }
    }
}
