/*
 * Runs the Blazor page that manages department roles in a Telerik grid. On first render it loads
 * the current user's claims and requires the Administration module view. It then builds project
 * and account id/name lists, adding -1 "all" entries for global admins, and loads department
 * roles, turning their semicolon-separated id claims into display names. The create, update and
 * delete handlers turn the selected names back into ids through the same lists, call
 * SecurityService in a new DI scope and then patch Roles. The claims in _cg, loaded on first
 * render, are used by every handler and tenant helper.
 */
using Brateria.Enterprise.Common;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Portal.Data.Admin;

namespace Brateria.Enterprise.Portal.Pages
{
    public partial class AdminDepartmentsModel : CompBase<AdminRoles>
    {
        /// <summary>
        /// Grid reference that AddNewRole uses to put the grid into insert mode; disposed with the
        /// page.
        /// </summary>
        protected TelerikGrid<RoleViewModel>? GridRef;
        [Inject] private IServiceScopeFactory? ScopeFactory { get; set; }
        [Inject] private ModalService? ModalService { get; set; }
        [Inject] private SpinnerService? SpinnerService { get; set; }
        [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        /// <summary>
        /// Names taken from _projects and _accounts in the same order, so a chosen name can be
        /// found again in those lists to get its id.
        /// </summary>
        protected List<string>? AllProjects { get; set; }
        protected List<string>? AllAccounts { get; set; }

        /// <summary>
        /// Stays null! until first render has loaded the roles; create and delete then replace it
        /// with a fresh copy of the list.
        /// </summary>
        public List<RoleViewModel> Roles { get; set; } = null!;
        protected List<Tenants>? AllTenants { get; set; }
        protected List<ExternalSystems>? AllExternalSystems { get; set; }

        /// <summary>
        /// Claims of the signed-in user, set once in OnAfterRenderAsync; handlers and tenant
        /// helpers dereference it with !, so they depend on that load having finished.
        /// </summary>
        private ClaimsGroup? _cg;

        /// <summary>
        /// Id/name pairs used in both directions: claim ids become names for display, and chosen
        /// names become ids again with First, which takes the first entry with that name.
        /// </summary>
        private readonly List<ProjectComponent> _projects = [];
        private readonly List<ProjectComponent> _accounts = [];

        /// <summary>
		/// AdminDepartmentsModel
		/// </summary>
		public AdminDepartmentsModel()
        {
            // Property names handed to the base component's ColumnFilters; nameof keeps them in
            // step if a property is renamed.
            ColumnFilters =
            [
                nameof(SecurityRole.Name),
                nameof(RoleViewModel.ProjectsString),
                nameof(RoleViewModel.AccountsString),
                nameof(RoleViewModel.TenantName),
                nameof(RoleViewModel.ExternalSystemName)
            ];
        }

        /// <summary>
        /// OnAfterRenderAsync
        /// </summary>
        /// <param name="firstRender"></param>
        /// <returns>Task</returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            // Data is loaded only once; later renders stop after the base call.
            if (!firstRender)
            {
                return;
            }
            LogDebug("Start Department OnAfterRenderAsync");
            try
            {
                // Whichever way the method exits, the finally block hides this spinner.
                SpinnerService!.Show(GetTranslation("Message_Spinner_Departments_Loading"), 500);
                var authState = await AuthenticationStateTask!;
                var principal = authState.User;
                // Services come from a scope that is disposed at the end of the block, so scoped
                // services don't live as long as the component.
                using (var scope = ScopeFactory!.CreateScope())
                {

                    var svcProjects = scope.ServiceProvider.GetService<ProjectManager>()!;
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>()!;
                    _cg = await svcSecurity.LoadClaims(principal);
                    // The exception is caught below, logged and shown as an initialization error,
                    // and Roles is then never set.
                    if (!_cg.HasModuleView(Modules.Administration))
                    {
                        throw new UnauthorizedAccessException();
                    }

                    var temp = new List<RoleViewModel>();
                    var x = (await svcProjects.GetAllAccountsByTenantAsync(_cg)).ToList();
                    // Projects come only from the tenant's accounts, once per distinct Project
                    // value, ordered by name; a project with no accounts is not listed.
                    var prj = x.DistinctBy(r => r.Project).Select(p => p.Project).OrderBy(p => p.Name).ToList();
                    foreach (var acct in prj)
                    {
                        _projects.Add(new ProjectComponent { Id = acct.Id, Name = acct.Name });
                    }
                    // Global admins get a -1 entry at the front, which also lets a stored -1 claim
                    // id show as this name.
                    if (_cg.HasGlobalAdmin())
                        _projects.Insert(0, new ProjectComponent { Id = -1, Name = "[ALL PROJECTS]" });

                    // Accounts are ordered by project, then by name. Each is named after its project
                    // too, so accounts of the same name in different projects stay apart when a
                    // selected name is mapped back to its id. The -1 marker below has no ProjectName.
                    _accounts.AddRange(x.Select(p => new ProjectComponent { Id = p.Id, Name = $"{p.Project.Name} - {p.Name}", ProjectName = p.Project.Name })
                            .OrderBy(p => p.ProjectName)
                            .ThenBy(p => p.Name)
                            .ToList());

                    if (_cg.HasGlobalAdmin()) _accounts.Insert(0, new ProjectComponent { Id = -1, Name = "[ALL ACCOUNTS]" });

                    AllProjects = _projects.Select(p => p.Name).ToList();
                    AllAccounts = _accounts.Select(p => p.Name).ToList();

                    Roles = [];
                    // The roles are not returned; they are left in svcSecurity.Roles, so this call
                    // must come before the read below.
                    await svcSecurity.GetAllRolesAsync(_cg, true, false);

                    var tempRoles = svcSecurity.Roles.Where(p => p.RoleType == RoleTypes.Department).ToList();

                    AllTenants = await svcSecurity.GetAllTenantsAsync(_cg);

                    AllExternalSystems = await svcSecurity.GetAllExternalSystemsAsync();

                    foreach (var role in tempRoles)
                    {
                        // Tenant and external system names stay null when the role has none.
                        var r = new RoleViewModel
                        {
                            Name = role.Name,
                            Id = role.Id,
                            TenantName = role.Tenant?.Name,
                            ExternalSystemName = role.ExternalSystem?.Name
                        };
                        // Each claim fills either Projects or Accounts; any other claim type is
                        // ignored by the switch.
                        foreach (var claim in role.Claims)
                        {
                            IEnumerable<int>? val = null;
                            try
                            {
                                // A value such as "3;7;" splits to "3" and "7", since the empty
                                // entry is removed, giving ids 3 and 7. Select is lazy, so
                                // int.Parse runs in the loops below. A bad entry, or a claim type
                                // that Enum.Parse rejects, throws into the empty catch, which
                                // skips the rest of that claim but keeps names already added.
                                val = claim.ClaimValue.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(p => int.Parse(p));
                                switch ((ClaimGroups)Enum.Parse(typeof(ClaimGroups), claim.ClaimType))
                                {
                                    case ClaimGroups.Accounts:
                                        foreach (var i in val)
                                        {
                                            // Ids with no matching account in the list are dropped
                                            // without notice.
                                            var z = _accounts.FirstOrDefault(p => p.Id == i);
                                            if (z != null) r.Accounts.Add(z.Name);
                                        }
                                        break;

                                    case ClaimGroups.Projects:
                                        foreach (var i in val)
                                        {
                                            var z = _projects.FirstOrDefault(p => p.Id == i);
                                            if (z != null) r.Projects.Add(z.Name);
                                        }
                                        break;
                                }
                            }
                            catch (Exception) { }
                        }
                        temp.Add(r);
                    }
                    // Roles is assigned only once every role has been built, so the grid never
                    // sees a half-filled list.
                    Roles = temp;
                }
                // OnAfterRenderAsync does not re-render by itself, so the loaded data is shown
                // only after this call.
                StateHasChanged();
                LogDebug("End Department OnAfterRenderAsync");
            }
            catch (Exception ex)
            {
                LogError(ex, "UserManagementDepartments initialization failed");
                SendError("Message_Error_Role_Initializing");
            }
            finally
            {
                SpinnerService?.Hide();
            }
        }

        /// <summary>
        /// Handles the grid's update command. Names are turned back into ids, so Projects ["Alpha"]
        /// with Alpha as id 4 gives p1 "4", and an empty list gives "". A name missing from the
        /// lists makes First throw, which lands in the general error path.
        /// </summary>
        protected async Task UpdateHandler(GridCommandEventArgs args)
        {
            LogDebug("Start Department UpdateHandler");
            try
            {
                var role = args.Item as RoleViewModel;
                SpinnerService!.Show(GetTranslation("Message_Spinner_Department_Updating"), 500);
                using (var scope = ScopeFactory!.CreateScope())
                {
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>()!;
                    var p1 = string.Join(';', role!.Projects.Select(p => _projects.First(q => q.Name == p).Id));
                    var p2 = string.Join(';', role.Accounts.Select(p => _accounts.First(q => q.Name == p).Id));
                    // GetValidTenant throws for a tenant the user may not use.
                    // GetValidExternalSystem gives null for anyone who is not a global admin.
                    var result = await svcSecurity.UpdateDepartmentAsync(_cg!, role.Id, role.Name, p1, p2, GetValidTenant(role)?.Id, GetValidExternalSystem(role)?.Id);
                    
                    LogInformation("Update department " + role.Name, "update", role.Name);
                    if (result.Succeeded)
                    {
                        // On success the edited values are copied onto the matching entry in
                        // Roles, so the grid shows them without a reload.
                        var userRole = Roles!.FirstOrDefault(c => c.Id == role.Id);
                        if (userRole != null)
                        {
                            userRole.Name = role.Name;
                            userRole.Projects = role.Projects;
                            userRole.Accounts = role.Accounts;
                            userRole.TenantName = role.TenantName;
                            userRole.ExternalSystemName = role.ExternalSystemName;
                        }
                        SendMessage("Message_Department_Updated", new[] { role.Name });
                    }
                    else
                    {
                        LogError(null, "Error processing Update Department {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                        SendError("Message_Error_Department_Updating", new[] { role.Name });
                    }
                }
                LogDebug("End Department UpdateHandler");
            }
            catch (Exception e)
            {
                LogError(e, "Error processing Update Department");
                SendError("Message_Error_General");
            }
            finally
            {
                SpinnerService?.Hide();
            }
            // Called after finally so the grid is redrawn on success and on failure alike.
            StateHasChanged();
        }

        /// <summary>
        /// Only opens a confirm popup and returns; the delete itself runs in the callback once the
        /// user confirms.
        /// </summary>
        protected void DeleteHandler(GridCommandEventArgs args)
        {
            LogDebug("Start Department DeleteHandler");
            var role = args.Item as RoleViewModel;
      
            ModalService!.ShowPopupConfirm(
                GetTranslation("Message_Department_Delete_Title"),
                string.Format(GetTranslation("Message_Department_Delete_Confirm"), role!.Name),
                (async () =>
                {
                    try
                    {
                        SpinnerService!.Show(GetTranslation("Message_Spinner_Department_Deleting"), 500);
                        using (var scope = ScopeFactory!.CreateScope())
                        {
                            var svcSecurity = scope.ServiceProvider.GetService<SecurityService>()!;
                            // The role name used below comes from the closure, so it is the name
                            // shown in the confirm text.
                            var result = await svcSecurity.DeleteRoleAsync(_cg!, role.Id);
                            LogInformation("Delete department " + role.Name, "delete", role.Name);
                            if (result.Succeeded)
                            {
                                Roles!.Remove(role);
                                SendMessage("Message_Department_Deleted", new[] { role.Name });
                            }
                            else
                            {
                                LogError(null, "Error processing Delete Department {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                                SendError("Message_Error_General_Parameter", new[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                            }
                            // Roles is replaced by a new list instance even on failure, so the
                            // grid sees a changed reference and rebinds.
                            Roles = [.. Roles!];
                        }
                        LogDebug("End Department DeleteHandler");
                    }
                    catch (Exception e)
                    {
                        LogError(e, "Error processing Delete Department");
                        SendError("Message_Error_General");
                    }
                    finally
                    {
                        SpinnerService?.Hide();
                    }
                    StateHasChanged();
                }));
        }

        /// <summary>
        /// Because the method is async void, the caller cannot await it, and everything after the
        /// first log line sits inside the try so no exception escapes.
        /// </summary>
        protected async void CreateHandler(GridCommandEventArgs args)
        {
            LogDebug("Start Department CreateHandler");
      
            try
            {
                var role = args.Item as RoleViewModel;
                SpinnerService!.Show(GetTranslation("Message_Spinner_Department_Creating"), 500);
                using (var scope = ScopeFactory!.CreateScope())
                {
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>()!;

                    // Built the same way as in UpdateHandler: the normalized name is upper-cased
                    // and trimmed, and each claim is a semicolon-joined id list, which is empty
                    // when nothing is selected.
                    var secRole = new SecurityRole
                    {
                        Name = role!.Name,
                        NormalizedName = role.Name.ToUpper().Trim(),
                        RoleType = RoleTypes.Department,
                        TenantId = GetValidTenant(role)?.Id,
                        ExternalSystemId = GetValidExternalSystem(role)?.Id,
                        Claims =
                        [

                            new SecurityRoleClaim(ClaimGroups.Projects.ToString(), string.Join(';', role.Projects.Select(p => _projects.First(q => q.Name == p).Id))),
                            new SecurityRoleClaim(ClaimGroups.Accounts.ToString(), string.Join(';', role.Accounts.Select(p => _accounts.First(q => q.Name == p).Id)))
                        ]
                    };

                    LogInformation("Create department " + role.Name, "create", role.Name);
                    var result = await svcSecurity.CreateRoleAsync(_cg!, secRole);

                    var success = true;
                    if (result.Succeeded)
                    {
                        // The new id is read from secRole after the create call, so the grid row
                        // carries the stored id for later updates and deletes.
                        role.Id = secRole.Id;
                    }
                    else
                    {
                        LogError(null, "Error processing Create Department {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                        SendError("Message_Error_General_Parameter", new[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                        success = false;
                    }
                    if (success)
                    {
                        // The new role goes to the top of the list, which matches where the grid
                        // inserted the new row.
                        Roles!.Insert(0, role);
                        SendMessage("Message_Department_Added", new[] { role.Name });
                    }
                    // Recreate the source
                    Roles = [.. Roles!];
                }
                LogDebug("End Department CreateHandler");
            }
            catch (Exception e)
            {
                LogError(e, "Error processing Create Department");
                SendError("Message_Error_Role_Create");
            }
            finally
            {
                SpinnerService?.Hide();
            }
            StateHasChanged();
        }

        /// <summary>
        /// Clears any edit in progress and opens a new insert row with the user's own tenant
        /// already filled in.
        /// </summary>
        protected async Task AddNewRole()
        {
            var state = GridRef!.GetState();

            state.EditItem = null;
            state.OriginalEditItem = null;
            state.InsertedItem = new RoleViewModel { TenantName = GetUserTenant()?.Name };

            await GridRef.SetStateAsync(state);
        }

        /// <summary>
        /// Matches the user's tenant either by the string TenantId, ignoring case, or by the
        /// integer id; the first tenant that matches wins. Null if tenants are not loaded.
        /// </summary>
        private Tenants? GetUserTenant() => AllTenants?.FirstOrDefault(p => (!string.IsNullOrWhiteSpace(p.TenantId) && p.TenantId.Equals(_cg!.User.TenantId, StringComparison.OrdinalIgnoreCase))
                                    || (p.Id == _cg!.User.TenantIntId));
        
        /// <summary>
        /// Throws when the user's own tenant can't be found, even for global admins. A global admin
        /// gets the tenant matched by name, or null when the name is empty or unknown. Anyone else
        /// falls back to their own tenant and must hold a claim for whichever tenant results.
        /// </summary>
        private Tenants GetValidTenant(RoleViewModel r)
        {
            var defaultTenant = GetUserTenant() ?? throw new Exception("User tenant cannot be found. Please setup tenants first");
            var tenant = AllTenants!.FirstOrDefault(p => !string.IsNullOrWhiteSpace(r.TenantName) && p.Name.Equals(r.TenantName, StringComparison.OrdinalIgnoreCase));
            if (!_cg!.HasGlobalAdmin())
            {
                tenant ??= defaultTenant;
                if (!_cg!.HasTenantId(tenant.TenantId))
                {
                    throw new Exception("User attempting to specify unauthorized tenant");
                }
            }
            return tenant;
        }

        /// <summary>
        /// Only global admins can set an external system. A name that matches none, ignoring case,
        /// gives null, the same as no name at all.
        /// </summary>
        private ExternalSystems? GetValidExternalSystem(RoleViewModel r)
        {
            if (!_cg!.HasGlobalAdmin())
            {
                return null;
            }
            if (string.IsNullOrEmpty(r.ExternalSystemName))
            {
                return null;
            }
            return AllExternalSystems!.FirstOrDefault(p => p.Name.Equals(r.ExternalSystemName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns false until the claims have been loaded.
        /// </summary>
        protected bool HasGlobalAdmin()
        {
            return _cg?.HasGlobalAdmin() ?? false;
        }

        protected bool GetChecked(List<string> items, string text)
        {
            return items.Contains(text);
        }

        /// <summary>
        /// The role name is added to the message template itself, as well as being passed as the
        /// Name property.
        /// </summary>
        internal void LogInformation(string messageTemplate, string Action, string Name)
        {
            var AdminType = "Departments";
            Serilog.Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, AdminType, Action, Name);
        }

        /// <summary>
        /// The isDisposed guard makes repeat calls do nothing. Managed cleanup runs only when
        /// disposing: the grid is disposed, the lists are cleared, any modal is closed and the
        /// spinner is hidden before the references are dropped.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (isDisposed) return;
            LogInfo("Dispose Departments");
            base.Dispose(disposing);

            if (!disposing)
            {
                return;
            }
            
            GridRef?.Dispose();
            GridRef = null;
            AllProjects?.Clear();
            AllProjects = null;
            AllAccounts?.Clear();
            AllAccounts = null;
            AllTenants?.Clear();
            AllTenants = null;
            AllExternalSystems?.Clear();
            AllExternalSystems = null;
            ScopeFactory = null;
            ModalService?.Close();
            ModalService = null;
            SpinnerService?.Hide();
            SpinnerService = null;
            Roles?.Clear();
            Roles = null!;

            isDisposed = true;
        }
    }
}
