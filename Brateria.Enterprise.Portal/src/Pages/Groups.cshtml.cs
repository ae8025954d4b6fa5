/*
 * Backs an admin page that lists security groups in a Telerik grid and lets the user create, edit,
 * delete and import them. On first render it loads the caller's claims into _cg, requires view
 * access to the Administration module, and then RefreshCollection fills Groups, Tenants,
 * Departments and Roles from SecurityService. Each operation resolves SecurityService from a fresh
 * service scope and passes _cg to every call. GetValidTenant uses those claims to decide which
 * tenant a group is saved under. Create, edit and delete patch the in-memory Groups list after a
 * successful call, while import reloads the whole list.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Web;
using Microsoft.Graph;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using Serilog;
using Brateria.Enterprise.Common;
using Telerik.Blazor.Components;

namespace Brateria.Enterprise.Portal.Pages;

public class AdminGroupsModel : CompBase<AdminRoles>
{
    /// <summary>
    /// Read and replaced by AddNewGroup to start an insert row, and disposed in Dispose.
    /// </summary>
    protected TelerikGrid<UserDataViewModel> GridRef = default!;

    [Inject]
    private ModalService ModalService { get; set; }
    [Inject]
    private SpinnerService SpinnerService { get; set; }
    /// <summary>
    /// Every operation creates its own scope from this factory, so each SecurityService instance
    /// lives only for that operation and is disposed with its scope.
    /// </summary>
    [Inject]
    private IServiceScopeFactory ScopeFactory { get; set; } = default!;

    /// <summary>
    /// Used only to resolve the Graph client lazily in ShowImportGroupsDialog.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; }

    // Taken when the import dialog opens, as on the users page: only the sign-in types this page
    // serves register a Graph client, and its own check refuses the others.
    private GraphServiceClient GraphServiceClient { get; set; }
    [Inject]
    private MicrosoftIdentityConsentAndConditionalAccessHandler ConsentHandler { get; set; }

    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationStateTask { get; set; } = default!;

    public List<string> Departments { get; set; } = default!;

    public List<string> Roles { get; set; } = default!;

    public List<UserDataViewModel> Groups { get; set; } = default!;

    public List<Common.Structures.Tenants> Tenants { get; set; } = default!;

    protected bool ShowExternalObjectId { get; set; } = false;

    /// <summary>
    /// Built by ShowImportGroupsDialog and set back to null at the start of HandleImportGroups, so
    /// the next open builds a new instance.
    /// </summary>
    public ImportGroupsDialogViewModel ImportGroupsDialogVm { get; set; }

    /// <summary>
    /// Copied from the signed-in user's claims on first render and handed to the import dialog view
    /// model.
    /// </summary>
    private string TenantId { get; set; }

    /// <summary>
    /// Stays null until first render loads the claims; GetValidTenant and the handlers dereference
    /// it without a null check, so they rely on that load having finished.
    /// </summary>
    private Common.Structures.ClaimsGroup? _cg;

    public AdminGroupsModel()
    {
        // Property names of UserDataViewModel, given to the inherited ColumnFilters.
        ColumnFilters = ["GroupName", "UserRolesString", "DepartmentRolesString", "AccessLabels", "TenantName", "GroupExtId"];
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        LogDebug("Start Groups OnAfterRenderAsync");

        await base.OnAfterRenderAsync(firstRender);
        // Claims and data are loaded only once; later renders only run the base class logic.
        if (firstRender == false)
            return;

        LogDebug("AdminGroups OnAfterRenderAsync");

        // This check sits outside the try below, so its exception is not caught or reported
        // through SendError, and the spinner has not been shown yet.
        if (Common.Global.AuthenticationType != AuthenticationTypes.Windows &&
            Common.Global.AuthenticationType != AuthenticationTypes.AzureAd &&
            Common.Global.AuthenticationType != AuthenticationTypes.Saml2)
        {
            throw new Exception("Groups are not available in this authentication type");
        }

        try
        {


            SpinnerService.Show(GetTranslation("Message_Spinner_Groups_Loading"));
            // The scope only needs to live while the claims load; RefreshCollection opens its own.
            using (IServiceScope serviceScope = ScopeFactory.CreateScope()) //create a service scope
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>();
                _cg = await svcSecurity!.LoadClaims((await AuthenticationStateTask).User);
                // Caught by the catch below and reported as an initialization error;
                // RefreshCollection is then skipped, so Groups keeps its default value.
                if (!_cg.HasModuleView(Common.Modules.Administration))
                    throw new UnauthorizedAccessException();

                TenantId = _cg.User.TenantId;

            }

            await RefreshCollection();

            LogDebug("End Groups OnAfterRenderAsync");
        }
        catch (Exception ex)
        {
            LogError(ex, "AdminGroups initialization failed");
            SendError("Message_Error_InitializingGroups");
        }
        finally
        {
            SpinnerService?.Hide();
        }

        // Runs on success and on failure, since the catch swallows the exception.
        StateHasChanged();
    }

    /// <summary>
    /// Always returns true; failures are only logged, and the list may then be left empty because
    /// it is cleared first.
    /// </summary>
    private async Task<bool> RefreshCollection()
    {
        Groups?.Clear();

        try
        {
            LogDebug("Start Groups RefreshCollection");
            using (var serviceScope = ScopeFactory.CreateScope()) //create a service scope
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>();

                var temp = new List<UserDataViewModel>();
                var tempUsers = await svcSecurity!.GetAllGroupsAsync(_cg, true);
                // Tenants must be loaded before the loop, because GetTenantName reads it while
                // building each row.
                Tenants = await svcSecurity.GetAllTenantsAsync(_cg);
                // Its return value is not used; the next two lines read svcSecurity.Roles on the
                // same instance, so this call must come before them.
                await svcSecurity.GetAllRolesAsync(_cg, false, false);
                // Departments and Roles are alphabetical name lists split by role type; the loop
                // below uses them to sort each group's roles into two columns.
                Departments = svcSecurity.Roles.Where(p => p.RoleType == Common.Structures.RoleTypes.Department).Select(p => p.Name).OrderBy(p => p).ToList();
                Roles = svcSecurity.Roles.Where(p => p.RoleType == Common.Structures.RoleTypes.Security).Select(p => p.Name).OrderBy(p => p).ToList();

                foreach (var item in tempUsers)
                {
                    // TenantName prefers the group's linked tenant record and otherwise looks up
                    // TenantId in Tenants, falling back to the raw id when nothing matches.
                    var tModel = new UserDataViewModel()
                    {
                        GroupName = item.Name,
                        GroupExtId = item.GroupExtId,
                        IsLocked = item.IsLocked,
                        Id = item.Id,
                        TenantId = item.TenantId,
                        AccessLabels = item.AccessLabels,
                        TenantName = item.TenantInt?.Name ?? GetTenantName(item.TenantId),
                    };
                    tModel.UserRoles = new List<string>();
                    // A role whose name appears in neither Roles nor Departments is left out of
                    // both lists; a name present in both would be added to both.
                    foreach (var role in item.GroupRoles.Where(p => Roles.Contains(p.Role.Name)))
                    {
                        tModel.UserRoles.Add(role.Role.Name);
                    }
                    tModel.UserRoles.Sort();
                    tModel.DepartmentRoles = new List<string>();
                    foreach (var role in item.GroupRoles.Where(p => Departments.Contains(p.Role.Name)))
                    {
                        tModel.DepartmentRoles.Add(role.Role.Name);
                    }
                    tModel.DepartmentRoles.Sort();
                    temp.Add(tModel);
                }

                // A new list reference is assigned rather than filling the old one.
                Groups = temp;

            }


            LogDebug("End Groups RefreshCollection");

        }
        catch (Exception ex)
        {
            LogError(ex, "Error refresh collection groups");
        }
        StateHasChanged();
        return true;
    }

    /// <summary>
    /// async void because it is a grid event handler; the caller cannot await it, so every
    /// exception has to be caught inside.
    /// </summary>
    protected async void UpdateHandler(GridCommandEventArgs args)
    {
        LogDebug("Start Groups UpdateHandler");

        try
        {
            var item = args.Item as UserDataViewModel;
            SpinnerService.Show(GetTranslation("Message_Spinner_Group_Updating"));

            using (var serviceScope = ScopeFactory.CreateScope())
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>();
                // Throws when the user's tenant is missing or a non-global admin names another
                // tenant; the catch below then shows the generic error.
                var tenant = GetValidTenant(item);
                var result = await svcSecurity.UpdateGroupAsync(_cg, item.Id, item.GroupName, item.GroupExtId, item.IsLocked, item.UserRoles, item.DepartmentRoles, item.AccessLabels, (int?)tenant.Id);
                LogInformation("Update group " + item.GroupName, "update", item.GroupName);
                if (result.Succeeded)
                {
                    // On success the existing row, found by Id, gets the edited values, but its
                    // tenant fields come from the resolved tenant rather than from what was typed,
                    // so a non-global admin always sees their own tenant.
                    var model = Groups.FirstOrDefault(c => c.Id == item.Id);
                    if (model != null)
                    {
                        model.GroupName = item.GroupName;
                        model.GroupExtId = item.GroupExtId;
                        model.TenantId = tenant.TenantId;
                        model.TenantName = tenant.Name;
                        model.IsLocked = item.IsLocked;
                        model.UserRoles = item.UserRoles;
                        model.DepartmentRoles = item.DepartmentRoles;
                        model.AccessLabels = item.AccessLabels;
                    }

                    SendMessage("Message_Group_Updated", [item.GroupName]);

                }
                else
                {
                    // All error descriptions are joined with newlines into one string, which is
                    // logged and shown to the user.
                    LogError(null, "Error processing Update Group {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                    SendError("Message_Error_General_Parameter", [string.Join(Environment.NewLine, result.Errors.Select(p => p.Description))]);
                }
            }

            StateHasChanged();

            LogDebug("End Groups UpdateHandler");

        }
        catch (Exception ex)
        {
            LogError(ex, "Error processing Update Group");

            SendError(GetTranslation("Message_Error_General"));
        }
        finally
        {
            SpinnerService?.Hide();
        }
    }

    /// <summary>
    /// Only opens a confirmation popup and returns at once; the delete runs in the callback when
    /// the user confirms.
    /// </summary>
    protected void DeleteHandler(GridCommandEventArgs args)
    {
        LogDebug("Start AdminGroups DeleteHandler");

        UserDataViewModel item = args.Item as UserDataViewModel;

        ModalService.ShowPopupConfirm(GetTranslation("Message_Group_Delete_Title"), string.Format(GetTranslation("Message_Group_Delete_Confirm"), item.GroupName), async () =>
        {
            try
            {
                SpinnerService.Show(GetTranslation("Message_Spinner_Group_Deleting"));

                using (var serviceScope = ScopeFactory.CreateScope())
                {
                    var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>();

                    var result = await svcSecurity.DeleteGroupAsync(_cg, item.Id);
                    LogInformation("Delete group " + item.GroupName, "delete", item.GroupName);
                    if (result.Succeeded)
                    {
                        Groups.Remove(item);
                        SendMessage("Message_Group_Deleted", [item.GroupName]);
                    }
                    else
                    {
                        LogError(null, "Error processing Delete Group {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                        SendError("Message_Error_General_Parameter", [string.Join(Environment.NewLine, result.Errors.Select(p => p.Description))]);
                    }

                    // Copying Groups into a new list gives the grid a new reference, whether or
                    // not the delete succeeded.
                    Groups = [.. Groups];
                }

                LogDebug("End AdminGroups DeleteHandler");

            }
            catch (Exception ex)
            {
                LogError(ex, "Error processing Delete Group");

                SendError(GetTranslation("Message_Error_General"));
            }
            finally
            {
                SpinnerService?.Hide();
            }

            StateHasChanged();
        });
    }

    /// <summary>
    /// Creation takes two service calls: AddGroupAsync stores the group without roles, then
    /// UpdateGroupAsync assigns the security and department roles using group.Id as read back from
    /// the object passed to AddGroupAsync.
    /// </summary>
    protected async void CreateHandler(GridCommandEventArgs args)
    {
        LogDebug("Start Groups CreateHandler");

        try
        {
            UserDataViewModel? item = args.Item as UserDataViewModel;
            SpinnerService.Show(GetTranslation("Message_Spinner_Group_Creating"));

            using (var serviceScope = ScopeFactory.CreateScope())
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>();

                var tenant = GetValidTenant(item);
                var group = new Common.Structures.SecurityGroup()
                {
                    Name = item.GroupName,
                    GroupExtId = item.GroupExtId,
                    TenantId = tenant.TenantId,
                    TenantIntId = tenant.Id,
                    IsLocked = item.IsLocked,
                    AccessLabels = item.AccessLabels,
                };

                LogInformation("Create group " + item.GroupName, "create", item.GroupName);
                var result = await svcSecurity.AddGroupAsync(_cg, group);
                if (result.Succeeded)
                {
                    var newResult = await svcSecurity.UpdateGroupAsync(_cg, group.Id, group.Name, group.GroupExtId, item.IsLocked, item.UserRoles, item.DepartmentRoles, item.AccessLabels, (int?)tenant.Id);
                    if (!newResult.Succeeded)
                    {
                        LogError(null, "Error processing Create Group roles {0}", string.Join(Environment.NewLine, newResult.Errors.Select(p => p.Description)));
                        SendError("Message_Error_General_Parameter", [string.Join(Environment.NewLine, newResult.Errors.Select(p => p.Description))]);
                        // At this point the group already exists in the store but is not added to
                        // Groups; the finally block still hides the spinner.
                        return;
                    }

                    item.Id = group.Id;
                    item.GroupName = group.Name;
                    item.GroupExtId = group.GroupExtId;
                    item.TenantId = tenant.TenantId;
                    item.TenantName = tenant.Name;
                    // Inserted at index 0, so the new group shows first until the next reload.
                    Groups.Insert(0, item);
                    SendMessage("Message_Group_Added", [item.GroupName]);

                }
                else
                {
                    LogError(null, "Error processing Create Group {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                    SendError("Message_Error_General_Parameter", [string.Join(Environment.NewLine, result.Errors.Select(p => p.Description))]);
                }

                Groups = [.. Groups];

                LogDebug("End Groups CreateHandler");

            }
        }
        catch (Exception ex)
        {
            LogError(ex, "Error processing Create Group");

            SendError("Message_Error_Group_Create");
        }
        finally
        {
            SpinnerService?.Hide();
        }

        StateHasChanged();
    }
    /// <summary>
    /// Clears any row being edited and starts an insert row already filled in with the signed-in
    /// user's tenant id and name.
    /// </summary>
    protected async Task AddNewGroup()
    {
        ShowExternalObjectId = true;
        var state = GridRef.GetState();
        state.EditItem = null;
        state.OriginalEditItem = null;
        state.InsertedItem = new UserDataViewModel() { TenantId = _cg?.User?.TenantId, TenantName = GetTenantName(_cg?.User?.TenantId) };
        await GridRef.SetStateAsync(state);
    }



    /// <summary>
    /// The Graph client and the dialog view model are created on the first call and reused on later
    /// calls until HandleImportGroups clears the view model.
    /// </summary>
    protected internal void ShowImportGroupsDialog()
    {

        try
        {
            GraphServiceClient ??= ServiceProvider.GetService<GraphServiceClient>();
            ImportGroupsDialogVm ??= new ImportGroupsDialogViewModel(GraphServiceClient, ConsentHandler, TenantId);
        }
        catch (Exception ex)
        {
            LogError(ex, "Error showing ImportGroupsDialog");
            // The exception message is passed to GetTranslation as a lookup key.
            SendError(GetTranslation(ex.Message));
        }
    }

    protected internal async Task<bool> HandleImportGroups(IEnumerable<ImportGroup> selectedGroups)
    {
        // Materialised once, so Count and the foreach below do not enumerate the source twice.
        selectedGroups = selectedGroups.ToList();
        LogDebug("Start Groups HandleImportGroups");

        try
        {
            LogDebug($"Groups HandleImportGroups - {selectedGroups.Count()} selected groups");

            ImportGroupsDialogVm = null;

            SpinnerService.Show(GetTranslation("Message_Spinner_AddingGroups"));

            using (var serviceScope = ScopeFactory.CreateScope()) //create a service scope
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>();
                foreach (var group in selectedGroups)
                {
                    LogDebug("Groups - Load " + group.GroupName);
                    // Every imported group is filed under the signed-in user's tenant: the view
                    // model passed to GetValidTenant carries only that tenant's id and name.
                    var tenant = GetValidTenant(new UserDataViewModel() { TenantId = _cg.User.TenantId, TenantName = GetTenantName(_cg.User.TenantId) });
                    var result = await svcSecurity.AddGroupAsync(_cg, new()
                    {
                        GroupExtId = group.ExtId,
                        Name = group.GroupName,
                        TenantId = tenant.TenantId,
                        TenantIntId = tenant.Id,
                    });
                    // A failed group is reported on its own and the loop carries on with the next
                    // one, so a partial import is possible.
                    if (!result.Succeeded)
                    {
                        LogError(null, "Error processing Add Group {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                        SendError("Message_Error_General_Parameter", [string.Join(Environment.NewLine, result.Errors.Select(p => p.Description))]);
                    }
                }
            }

            // A full reload follows because imported groups have no local view models to patch in.
            await RefreshCollection();

            LogDebug("End Groups HandleImportGroups");

        }
        catch (Exception ex)
        {
            LogError(ex, "Error processing Update Group");
            SendError("Message_Error_General");
        }

        finally
        {
            SpinnerService?.Hide();
        }

        return true;
    }
    protected bool HasGlobalAdmin()
    {
        // Returns false before the claims have loaded.
        return _cg?.HasGlobalAdmin() ?? false;
    }
    protected bool GetChecked(List<string> items, string text)
    {
        return items.Contains(text);
    }

    /// <summary>
    /// A blank id comes back unchanged (null stays null), and an id with no match comes back as is;
    /// for example, "abc" matching a tenant whose TenantId is "ABC" and whose name is "Main"
    /// returns "Main".
    /// </summary>
    private string GetTenantName(string tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            return tenantId;

        return Tenants?.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.TenantId) && p.TenantId.Equals(tenantId, StringComparison.OrdinalIgnoreCase))?.Name ?? tenantId;
    }

    /// <summary>
    /// The user's tenant is the first entry matching the user's TenantId (ignoring case) or
    /// TenantIntId, and the group's tenant is the first entry matching the group's TenantName or
    /// TenantId. A non-global admin always gets their own tenant and is refused another one: with
    /// user tenant Id 3, a group naming tenant Id 5 throws, while blank name and id give tenant 3.
    /// A global admin gets the group's tenant, or their own when none matches.
    /// </summary>
    private Common.Structures.Tenants GetValidTenant(UserDataViewModel group)
    {
        var userTenant = Tenants?.FirstOrDefault(p =>
            (!string.IsNullOrWhiteSpace(p.TenantId) && p.TenantId.Equals(_cg.User.TenantId, StringComparison.OrdinalIgnoreCase)) ||
            p.Id == _cg.User.TenantIntId);

        if (userTenant == null)
            throw new Exception("User tenant cannot be found. Please setup tenants first");

        var groupTenant = Tenants?.FirstOrDefault(p =>
            (!string.IsNullOrWhiteSpace(group.TenantName) && p.Name.Equals(group.TenantName, StringComparison.OrdinalIgnoreCase)) ||
               (!string.IsNullOrWhiteSpace(group.TenantId) && !string.IsNullOrWhiteSpace(p.TenantId) && p.TenantId.Equals(group.TenantId, StringComparison.OrdinalIgnoreCase)));

        if (!_cg.HasGlobalAdmin())
        {
            if (groupTenant != null && groupTenant.Id != userTenant.Id)
                throw new Exception("User attempting to specify unauthorized tenant");

            return userTenant;
        }

        return groupTenant ?? userTenant;
    }

    /// <summary>
    /// Prefixes each message with the admin type, action and name as Serilog structured properties,
    /// so these entries can be filtered by those fields.
    /// </summary>
    internal void LogInformation(string messageTemplate, string Action, string Name)
    {
        string AdminType = "Groups";
        Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, AdminType, Action, Name);
    }

    #region IDisposable
    /// <summary>
    /// The isDisposed guard makes repeat calls no-ops; managed state is released only when
    /// disposing is true, after the base class has cleaned up.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (isDisposed)
            return;

        LogInfo("Dispose Groups");

        // Call the base class to allow for any base class resources to be cleaned up.
        base.Dispose(disposing);

        if (!disposing)
            return;


        GridRef?.Dispose();
        GridRef = null!;
        Departments?.Clear();
        Departments = null!;
        Roles?.Clear();
        Roles = null!;
        Tenants?.Clear();
        Tenants = null!;
        ScopeFactory = null;
        // Closing any open modal and hiding the spinner stops popups from this page staying on
        // screen once the page is gone.
        ModalService.Close();
        ModalService = null;
        SpinnerService?.Hide();
        SpinnerService = null;
        Groups?.Clear();
        Groups = null!;

        // Flag as disposed
        isDisposed = true;
    }
    #endregion

}
