/*
 * Blazor admin page model that lists portal users with their security roles, department roles,
 * tenant and access labels. It also lets an administrator edit a user, import directory users
 * through a Graph-backed dialog and export the list as a semicolon-separated CSV. On first render
 * it loads the caller's claims and stops unless they grant Administration view, then builds the
 * grid list. The stored claims group is passed to later security service calls, so it has to be
 * loaded before them. Each operation opens its own DI scope to get a SecurityService, and load,
 * update and import report failures through logs and user messages rather than throwing.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using Microsoft.Identity.Web;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Serilog;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages
{
    public class AdminUsersModel : CompBase<AdminRoles>
    {
        [Inject]
        private ModalService ModalService { get; set; }

        [Inject]
        private SpinnerService SpinnerService { get; set; }

        [Inject]
        private IServiceScopeFactory ScopeFactory { get; set; }

        [Inject]
        private IJSRuntime JSRuntime { get; set; }

        [Inject]
        private IServiceProvider ServiceProvider { get; set; }

        // Taken when the import dialog opens: only the sign-in types that import directory users
        // register a Graph client, and the page opens under the others too.
        private GraphServiceClient GraphServiceClient { get; set; }

        [Inject]
        private MicrosoftIdentityConsentAndConditionalAccessHandler ConsentHandler { get; set; }

        [Inject]
        private IConfiguration Configuration { get; set; }

        [CascadingParameter]
        private Task<AuthenticationState> AuthenticationStateTask { get; set; }

        protected TelerikGrid<UserDataViewModel> GridRef;

        /// <summary>
        /// Claims group of the signed-in user, null until the first render loads it. The list load,
        /// CSV export, update check and import all read it, and HasGlobalAdmin treats null as no
        /// rights.
        /// </summary>
        private ClaimsGroup _cg;

        /// <summary>
        /// Sorted names of department-type roles, rebuilt on every load and used to pick each
        /// user's department roles out of their role list.
        /// </summary>
        public List<string> Departments { get; set; }

        /// <summary>
        /// Sorted names of security-type roles, rebuilt on every load and used to pick each user's
        /// security roles out of their role list.
        /// </summary>
        public List<string> Roles { get; set; }

        private bool _showInactiveUsers = false;
        public bool ShowInactiveUsers
        {
            get => _showInactiveUsers;
            // Locked users are filtered out while the list is built, not by the grid, so each
            // change starts a full reload; the setter does not wait for that reload to finish.
            set
            {
                _showInactiveUsers = value;
                RefreshCollection();
            }
        }

        public List<UserDataViewModel> Users { get; set; }

        public ImportUsersDialogViewModel ImportUsersDialogVm { get; set; }

        protected int CurrentPage { get; set; } = 1;
        protected int PageSize { get; set; } = 25;
        protected List<int?> PageSizes { get; set; } = [15, 25, 50, 100];

        public AdminUsersModel()
        {
            // Names UserDataViewModel properties, including the derived role strings and
            // TenantName, as the grid's filterable columns.
            ColumnFilters = ["UserName", "UserRolesString", "DepartmentRolesString", "AccessLabels", "TenantName"];
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                await base.OnAfterRenderAsync(firstRender);

                // Loading happens once, after the first render, when the cascading authentication
                // state is available.
                if (!firstRender)
                {
                    return;
                }

                LogDebug("AdminUsers OnAfterRenderAsync");

                try
                {
                    SpinnerService.Show(GetTranslation("Message_Spinner_Users_Loading"), 500);

                    using (var scope = ScopeFactory.CreateScope())
                    {
                        var svc = scope.ServiceProvider.GetService<SecurityService>();

                        // _cg must be set before RefreshCollection runs, because the user and role
                        // queries are scoped by it.
                        _cg = await svc.LoadClaims((await AuthenticationStateTask).User);

                        // Callers without Administration view get an exception that the catch
                        // below turns into an error message, and the user list is never loaded.
                        if (!_cg.HasModuleView(Modules.Administration))
                        {
                            throw new UnauthorizedAccessException();
                        }
                    }

                    await RefreshCollection();
                    LogDebug("End Users OnAfterRenderAsync");
                }
                catch (Exception ex)
                {
                    LogError(ex, "AdminUsers initialization failed");
                    SendError("Message_Error_InitializingLocalUsers");
                }
                finally
                {
                    // The spinner is hidden whether loading succeeded, was refused or failed.
                    SpinnerService?.Hide();
                }

                StateHasChanged();
            }
            catch (Exception ex)
            {
                // Covers failures in the base render step and in StateHasChanged, which sit
                // outside the inner try.
                LogError(ex, "AdminUsers initialization failed");
            }
        }

        private async Task<bool> RefreshCollection()
        {
            // Clears the current list first, so a failed load leaves the grid empty rather than
            // showing stale rows.
            Users?.Clear();

            try
            {
                LogDebug("Start Users RefreshCollection");

                using (var scope = ScopeFactory.CreateScope())
                {
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();

                    List<UserDataViewModel> temp = [];

                    var tempUsers = await svcSecurity.GetAllUsersAsync(_cg, true);
                    var tempTenants = await svcSecurity.GetAllTenantsAsync();
                    // Awaited for its effect: Departments and Roles below are read from
                    // svcSecurity.Roles after this call completes.
                    await svcSecurity.GetAllRolesAsync(_cg, false, false);

                    Departments = svcSecurity.Roles.Where(p => p.RoleType == RoleTypes.Department).Select(p => p.Name).OrderBy(p => p).ToList();
                    Roles = svcSecurity.Roles.Where(p => p.RoleType == RoleTypes.Security).Select(p => p.Name).OrderBy(p => p).ToList();

                    foreach (var item in tempUsers)
                    {
                        // Locked users are kept only when ShowInactiveUsers is on.
                        if (!item.IsLocked || ShowInactiveUsers)
                        {
                            var user = new UserDataViewModel()
                            {
                                UserName = item.UserName,
                                Email = item.Email,
                                IsLocked = item.IsLocked,
                                Id = item.Id,
                                TenantId = item.TenantId,
                                IsGlobalAdmin = item.IsGlobalAdmin,
                                AccessLabels = item.AccessLabels
                            };

                            // The tenant lookup ignores case; when no tenant matches, TenantName
                            // falls back to the raw TenantId, so an unknown id "t-9" is shown as
                            // "t-9".
                            user.TenantName = tempTenants.FirstOrDefault(p => p.TenantId.Equals(user.TenantId, StringComparison.OrdinalIgnoreCase))?.Name ?? user.TenantId;

                            user.UserRoles = [];

                            // A user's roles are split by name: with roles "Editor" (security) and
                            // "Sales" (department), UserRoles becomes ["Editor"] and
                            // DepartmentRoles ["Sales"]. A role name found in neither list is left
                            // out of both.
                            foreach (var role in item.UserRoles.Where(p => Roles.Contains(p.Role.Name)))
                            {
                                user.UserRoles.Add(role.Role.Name);
                            }

                            user.UserRoles.Sort();

                            user.DepartmentRoles = [];
                            foreach (var role in item.UserRoles.Where(p => Departments.Contains(p.Role.Name)))
                            {
                                user.DepartmentRoles.Add(role.Role.Name);
                            }

                            user.DepartmentRoles.Sort();

                            temp.Add(user);
                        }
                    }

                    // Users is swapped to the new list only after every user has been built.
                    Users = temp;
                }

                LogDebug("End Users RefreshCollection");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error refresh collection users");
            }

            StateHasChanged();
            // Always returns true, even after a logged failure, and re-renders either way.
            return true;
        }

        /*Called when updating an existing user*/

        protected async void UpdateHandler(GridCommandEventArgs args)
        {

            // Grid update handler declared async void, so callers cannot await it; every failure
            // is caught inside and reported through SendError.
            LogDebug("Start Users UpdateHandler");

            try
            {   
                try
                {
                    LogDebug("Users UpdateHandler");

                    var item = args.Item as UserDataViewModel;

                    SpinnerService.Show(GetTranslation("Message_Spinner_User_Updating"), 500);

                    using (var scope = ScopeFactory.CreateScope())
                    {
                        var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();

                        // Only a global admin may save a user whose IsGlobalAdmin flag is set. The
                        // check reads the edited value, so a non-global admin also cannot save
                        // changes to a user who is already a global admin.
                        if(item.IsGlobalAdmin && !_cg.HasGlobalAdmin())
                        {
                            throw new Exception($"User '{this._cg.User.UserName}' is not authorized to set user '{item.UserName}' to GlobalAdmin");
                        }

                        // Only the id, lock flag, global admin flag, both role lists and access
                        // labels go to the service; email, tenant and user name are copied to the
                        // local row only.
                        var result = await svcSecurity.UpdateUserAsync(item.Id, item.IsLocked, item.IsGlobalAdmin, item.UserRoles, item.DepartmentRoles, item.AccessLabels);

                        // Written before the result is checked, so it is logged for failed updates
                        // too.
                        LogInformation("Update user " + item.UserName, "update", item.UserName);

                        if (result.Succeeded)
                        {
                            // On success the matching row in Users is patched in place rather than
                            // reloading the whole list. TenantName is not recomputed.
                            var user = Users.FirstOrDefault(c => c.Id == item.Id);

                            if (user != null)
                            {
                                user.Email = item.Email;
                                user.TenantId = item.TenantId;
                                user.UserName = item.UserName;
                                user.IsLocked = item.IsLocked;
                                user.IsGlobalAdmin = item.IsGlobalAdmin;
                                user.UserRoles = item.UserRoles;
                                user.DepartmentRoles = item.DepartmentRoles;
                                user.AccessLabels = item.AccessLabels;
                            }

                            SendMessage("Message_User_Updated", new string[] { item.UserName });
                        }
                        else
                        {
                            // Each service error description goes on its own line in both the log
                            // and the message shown to the user.
                            LogError(null, "Error processing Update User {0}", new string[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                            SendError("Message_Error_General_Parameter", new string[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                        }
                    }

                    StateHasChanged();

                    LogDebug("End Users UpdateHandler");
                }
                catch (Exception ex)
                {
                    LogError(ex, "Error processing Update User");
                    SendError("Message_Error_General");
                }
            }
            finally
            {
                SpinnerService?.Hide();
            }
        }

        protected internal void ShowImportUsersDialog()
        {
            try
            {
                // The view model is built once and kept; HandleImportUsers clears it, so the next
                // open builds a fresh one.
                if (ImportUsersDialogVm == null)
                {
                    GraphServiceClient ??= ServiceProvider.GetService<GraphServiceClient>();
                    ImportUsersDialogVm = new ImportUsersDialogViewModel(this.GraphServiceClient, ConsentHandler);
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error showing ImportUsersDialog");
                // Shows the raw exception message, unlike the other handlers, which pass
                // translation keys.
                SendError(ex.Message);
            }
        }

        internal async void DownloadUsersCsv()
        {
            try
            {
                // Builds the same projection as RefreshCollection into a local list, so Users is
                // untouched, while Departments and Roles are rebuilt. The current
                // ShowInactiveUsers setting still decides whether locked users are exported.
                List<UserDataViewModel> temp = [];

                /*Load users*/
                using (var scope = ScopeFactory.CreateScope())
                {
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();

                    var tempUsers = await svcSecurity.GetAllUsersAsync(_cg, true);
                    var tempTenants = await svcSecurity.GetAllTenantsAsync();
                    await svcSecurity.GetAllRolesAsync(_cg, false, false);

                    Departments = svcSecurity.Roles.Where(p => p.RoleType == RoleTypes.Department).Select(p => p.Name).OrderBy(p => p).ToList();
                    Roles = svcSecurity.Roles.Where(p => p.RoleType == RoleTypes.Security).Select(p => p.Name).OrderBy(p => p).ToList();

                    foreach (var item in tempUsers)
                    {
                        if (!item.IsLocked || ShowInactiveUsers)
                        {
                            var user = new UserDataViewModel()
                            {
                                UserName = item.UserName,
                                Email = item.Email,
                                IsLocked = item.IsLocked,
                                Id = item.Id,
                                TenantId = item.TenantId,
                                IsGlobalAdmin = item.IsGlobalAdmin,
                                AccessLabels = item.AccessLabels
                            };

                            user.TenantName = tempTenants.FirstOrDefault(p => p.TenantId.Equals(user.TenantId, StringComparison.OrdinalIgnoreCase))?.Name ?? user.TenantId;

                            user.UserRoles = [];

                            foreach (var role in item.UserRoles.Where(p => Roles.Contains(p.Role.Name)))
                            {
                                user.UserRoles.Add(role.Role.Name);
                            }

                            user.UserRoles.Sort();

                            user.DepartmentRoles = [];
                            foreach (var role in item.UserRoles.Where(p => Departments.Contains(p.Role.Name)))
                            {
                                user.DepartmentRoles.Add(role.Role.Name);
                            }

                            user.DepartmentRoles.Sort();

                            temp.Add(user);
                        }
                    }
                }

                /*Generate csv*/
                var csv = new StringBuilder();
                var header = new string[] { GetTranslation("CSV_Header_Username"),
                                            GetTranslation("CSV_Header_Email"),
                                            GetTranslation("CSV_Header_Blocked"),
                                            GetTranslation("CSV_Header_Administrator"),
                                            GetTranslation("CSV_Header_Roles"),
                                            GetTranslation("CSV_Header_Departments"),
                                            GetTranslation("CSV_Header_TenantId"),
                                            GetTranslation("CSV_Header_AccessLabels")
                    };
                // Fields are separated by ";" and the header texts come from translations.
                csv.AppendLine(string.Join(";", header));

                foreach (var user in temp)
                {
                    // Columns follow the header order. TenantId is exported rather than
                    // TenantName, and semicolons in AccessLabels become ", " so the labels stay in
                    // one column; "A;B" is written as "A, B".
                    var rows = new string[] {
                        user.UserName,
                        user.Email,
                        user.IsLocked ? GetTranslation("CSV_Value_Yes") : GetTranslation("CSV_Value_No"),
                        user.IsGlobalAdmin ? GetTranslation("CSV_Value_Yes") : GetTranslation("CSV_Value_No"),
                        user.UserRolesString,
                        user.DepartmentRolesString,
                        user.TenantId,
                        user.AccessLabels?.Replace(";", ", ")
                    };

                    csv.AppendLine(string.Join(";", rows));
                }

                using (var memoryStream = new MemoryStream())
                {
                    using (var writer = new StreamWriter(memoryStream))
                    {
                        writer.Write(csv.ToString());
                        // Flush pushes the writer's buffered text into the memory stream, and
                        // rewinding to position 0 lets the browser read it from the start.
                        writer.Flush();
                        memoryStream.Seek(0, SeekOrigin.Begin);

                        // Wraps the stream so the JS side can read it; it is disposed before the
                        // memory stream and writer close.
                        using var streamRef = new DotNetStreamReference(stream: memoryStream);

                        // Calls the page's JavaScript "downloadFileFromStream" with a file name
                        // built from the local time as users_ followed by yyyyMMddHHmmss and
                        // ".csv".
                        await JSRuntime.InvokeVoidAsync("downloadFileFromStream", Path.GetFileName($"users_{DateTime.Now.ToString("yyyyMMddHHmmss")}.csv"), streamRef);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "Error downloading Users csv");
                SendError("Message_Error_DownloadUsers");
            }
            finally
            {
                SpinnerService?.Hide();
            }
        }

        protected internal async Task<bool> HandleImportUsers(IEnumerable<ImportUser> selectedUsers)
        {
            // Materialised once so the Count in the log and the loop below do not enumerate the
            // source twice.
            selectedUsers = selectedUsers.ToList();

            LogDebug("Start Users HandleImportUsers");

            try
            {
                LogDebug($"Users HandleImportUsers - {selectedUsers.Count()} selected users");

                // Clearing the view model closes the dialog before the imports start.
                ImportUsersDialogVm = null;

                SpinnerService.Show(GetTranslation("Message_Spinner_Users_Adding"), 500);

                using (var scope = ScopeFactory.CreateScope())
                {
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();

                    foreach (var user in selectedUsers)
                    {
                        LogDebug($"Users - Load {user.UserName}");

                        // Imported users always join the caller's tenant and are never created as
                        // global admins; roles are not assigned here.
                        var result = await svcSecurity.AddUserAsync(new SecurityUser()
                        {
                            UserExtId = user.ExtId,
                            Email = user.Email,
                            UserName = user.UserName,
                            TenantId = _cg.User.TenantId,
                            TenantIntId = _cg.User.TenantIntId,
                            IsGlobalAdmin = false
                        });

                        // A failed user raises an error message, but the loop goes on with the
                        // remaining users.
                        if (!result.Succeeded)
                        {
                            LogError(null, "Error processing Add User {0}", new string[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                            SendError("Message_Error_General_Parameter", new string[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                        }
                    }
                }

                // Reloads the grid so newly added users appear.
                await RefreshCollection();

                LogDebug("End Users HandleImportUsers");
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

            // Always returns true, including after a caught failure.
            return true;
        }

        protected bool HasGlobalAdmin()
        {
            // Returns false while the claims have not been loaded yet.
            return _cg?.HasGlobalAdmin() ?? false;
        }

        protected bool GetChecked(List<string> items, string text)
        {
            // Plain membership test; the comparison is exact and case-sensitive.
            return items.Contains(text);
        }

        internal void LogInformation(string messageTemplate, string Action, string Name)
        {
            var adminType = "Users";

            // The given text is appended to a Serilog template with a prefix, so
            // LogInformation("Update user alice", "update", "alice") logs "[Users update alice]
            // Update user alice".
            Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, adminType, Action, Name);
        }

        protected override void Dispose(bool disposing)
        {
            /*Release managed*/
            if (isDisposed)
            {
                // Repeated calls return here once the flag set at the end has been stored.
                return;
            }

            LogInfo("Dispose Users");

            // The base class is disposed first; on the finalizer path (disposing false) managed
            // members are left alone.
            base.Dispose(disposing);
            if (!disposing)
            {
                return;
            }

            // Managed state is released only on the explicit dispose path: the grid, the cached
            // lists and the injected services are released or set to null.
            GridRef?.Dispose();
            GridRef = null;

            Departments?.Clear();
            Departments = null;

            Roles?.Clear();
            Roles = null;

            // Closes any open modal so it does not outlive the page.
            ModalService.Close();

            ModalService = null;
            SpinnerService?.Hide();
            SpinnerService = null;

            ScopeFactory = null;

            GraphServiceClient = null;
            ConsentHandler = null;

            Users?.Clear();
            Users = null;

            isDisposed = true;
        }
    }
}
