/*
 * Shows and edits the list of tenants in a Telerik grid, for users who have Administration module
 * view plus global admin. On first render it authorizes the user and loads every tenant from
 * SecurityService into Tenants as TenantViewModel rows. The grid's create, update and delete
 * commands each open their own DI scope, call SecurityService, and on success update the local
 * list and send a translated message. Delete runs only from the Yes callback of a confirm popup.
 * Create and delete then replace Tenants with a fresh copy, so the grid sees a new list reference.
 */
#region Using Directives

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;
using System.Linq;
using Telerik.Blazor.Components;

#endregion

namespace Brateria.Enterprise.Portal.Pages;

public class AdminTenantsModel : CompBase<AdminRoles>
{
    #region Public Properties

    [Inject] private ModalService ModalService { get; set; }

    [Inject] private SpinnerService SpinnerService { get; set; }

    /// <summary>
    /// Read and rewritten by AddNewTenant, so it must be assigned before that method is called.
    /// </summary>
    protected TelerikGrid<TenantViewModel> GridRef;

    [Inject] private IServiceScopeFactory ScopeFactory { get; set; }

    [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

    public List<TenantViewModel> Tenants { get; set; }

    #endregion Public Properties

    #region Constructors

    public AdminTenantsModel()
    {
        // Set in the constructor so it is in place before the first render.
        ColumnFilters = new List<string> { "Name", "TenantId" };
    }
    #endregion Constructors


    #region Async Task Methods

    /// <summary>
    /// Tenants stays null until the first-render load succeeds; if the authorization check or the
    /// load fails, it remains null.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender)
        {
            LogDebug("Start Tenants OnAfterRenderAsync");

            try
            {
                SpinnerService.Show(GetTranslation("Message_Spinner_Loading"), 500);

                // Create a scope to access scoped services
                using (var scope = ScopeFactory.CreateScope())
                {
                    // Resolve the services from the scoped service provider
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();
                    var projectManager = scope.ServiceProvider.GetService<ProjectManager>();

                    // Get our claims
                    var authState = await AuthenticationStateTask;
                    var claims = await svcSecurity.LoadClaims(authState.User);

                    // Make sure we have rights
                    if (!claims.HasModuleView(Modules.Administration) || !claims.HasGlobalAdmin())
                    { throw new UnauthorizedAccessException(); }

                    // Get the Tenants
                    var viewTenants = await svcSecurity.GetAllTenantsAsync();

                    // Convert to a list of the Tenant View
                    Tenants = new List<TenantViewModel>();
                    // Produces one row per tenant in the order the service returns them, copying
                    // Id, Name, TenantId and IsActive; an empty result gives an empty list.
                    foreach (var tenant in viewTenants)
                    {
                        var tenantView = new TenantViewModel
                        {
                            Id = tenant.Id,
                            Name = tenant.Name,
                            TenantId = tenant.TenantId,
                            IsActive = tenant.IsActive
                        };

                        Tenants.Add(tenantView);
                    }
                }

                LogDebug("End Tenants OnAfterRenderAsync");
            }
            catch (Exception ex)
            {
                LogError(ex, "UserManagementTenants initialization failed");

                SendError("Message_Error_InitializingTenants");
            }
            finally
            {
                SpinnerService?.Hide();
            }
        }

        StateHasChanged();
    }

    /// <summary>
    /// Cancels any edit in progress by clearing EditItem and OriginalEditItem, then puts a blank
    /// TenantViewModel in InsertedItem so the grid opens an insert row once SetStateAsync applies
    /// the state.
    /// </summary>
    protected async Task AddNewTenant()
    {
        var gridState = GridRef.GetState();
        gridState.EditItem = null;
        gridState.OriginalEditItem = null;
        gridState.InsertedItem = new TenantViewModel();
        await GridRef.SetStateAsync(gridState);
    }

    /// <summary>
    /// The grid's update command; everything that is awaited sits inside the try block, so failures
    /// are logged and shown instead of escaping.
    /// </summary>
    protected async void UpdateHandler(GridCommandEventArgs args)
    {
        LogDebug("Start Tenants UpdateHandler");

        try
        {
            SpinnerService.Show(GetTranslation("Message_Spinner_Updating"), 500);

            // If the grid item is not a TenantViewModel, this yields null and the next dereference
            // throws into the catch.
            var user = args.Item as TenantViewModel;

            // Create a scope to access scoped services
            using (var scope = ScopeFactory.CreateScope())
            {
                var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();

                // Sends all four edited fields; the result's Succeeded flag decides between the
                // local update and the error report.
                var result = await svcSecurity.UpdateTenantAsync(user.Id, user.Name, user.TenantId, user.IsActive);

                // Written before the result is checked, so it is also logged when the update
                // fails.
                LogInformation("Update Tenant " + user.Name, "update", user.Name);

                if (result.Succeeded)
                {
                    // The local row is found by Id and its fields are overwritten; if no row
                    // matches, the list stays as it is but the success message is still sent.
                    var _tenant = Tenants.FirstOrDefault(c => c.Id == user.Id);
                    if (_tenant != null)
                    {
                        _tenant.IsActive = user.IsActive;
                        _tenant.Name = user.Name;
                        _tenant.TenantId = user.TenantId;
                    }
                    SendMessage("Message_Tenant_Updated", new string[] { user.Name });
                }
                else
                {
                    // The service errors are joined by newlines into one string, so the errors "A"
                    // and "B" become "A\nB" in both the log and the message.
                    LogError(null, "Error processing Update Tenant {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                    SendError("Message_Error_General_Parameter", new string[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                }
            }

            // Reached only when no exception was thrown; the catch path does not request a
            // re-render.
            StateHasChanged();
            LogDebug("End Tenants UpdateHandler");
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

    /// <summary>
    /// Nothing reaches the server until the user confirms; the lambda captures this tenant and
    /// handles its own spinner, errors and re-render.
    /// </summary>
    protected void DeleteHandler(GridCommandEventArgs args)
    {
        LogDebug("Start Tenants DeleteHandler");

        var tenant = args.Item as TenantViewModel;

        // The translated confirm template receives the tenant name as its {0} argument.
        ModalService.ShowPopupConfirm(GetTranslation("Message_Tenant_Delete_Title"), string.Format(GetTranslation("Message_Tenant_Delete_Confirm"), tenant.Name), async () =>
        { // Yes callback delegate
            try
            {
                SpinnerService.Show(GetTranslation("Message_Spinner_Deleting"), 500);

                // Create a scope to access scoped services
                using (var scope = ScopeFactory.CreateScope())
                {
                    var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();

                    var result = await svcSecurity.DeleteTenantAsync(tenant.Id);

                    LogInformation("Delete Tenant " + tenant.Name, "update", tenant.Name);

                    // On success the row is removed with List.Remove, which uses TenantViewModel's
                    // default equality against the grid item; either way the list is copied
                    // afterwards so the grid refreshes.
                    if (result.Succeeded)
                    {
                        // Remove us from the local tenants list
                        Tenants.Remove(tenant);

                        SendMessage("Message_Tenant_Deleted", new string[] { tenant.Name });
                    }
                    else
                    {
                        LogError(null, "Error processing Delete Tenant {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                        SendError("Message_Error_General_Parameter", new string[] { string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)) });
                    }

                    // Lastly, convert our Tenants list back a collection so it refreshes the View
                    Tenants = new List<TenantViewModel>(Tenants);
                }

                LogDebug("End Tenants DeleteHandler");
            }
            catch (Exception ex)
            {
                LogError(ex, "Error processing Delete Tenant");
                SendError("Message_Error_General");
            }
            finally
            {
                SpinnerService?.Hide();
            }

            // Sits after the finally block, so the view re-renders whether or not the delete
            // succeeded.
            StateHasChanged();
        });
    }

    /// <summary>
    /// The grid's insert command: it saves a new tenant and adds it to the top of the local list
    /// only when the save succeeds.
    /// </summary>
    protected async void CreateHandler(GridCommandEventArgs args)
    {
        LogDebug("Start Tenants CreateHandler");

        try
        {
            var tenant = args.Item as TenantViewModel;

            SpinnerService.Show(GetTranslation("Message_Spinner_Creating"), 500);

            LogInformation("Create Tenant " + tenant.Name, "update", tenant.Name);

            // Id is not set here; after the create call, whatever Id this entity then holds is
            // copied onto the grid row.
            var Tenant = new Common.Structures.Tenants
            {
                Name = tenant.Name,
                TenantId = tenant.TenantId,
                IsActive = tenant.IsActive
            };

            // Create a scope to access scoped services
            using (var scope = ScopeFactory.CreateScope())
            {
                var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();

                // Save our Tenant
                var result = await svcSecurity.CreateTenantAsync(Tenant);

                // The flag keeps the failure path from inserting the row; on failure the user sees
                // a generic create error without the service's error text.
                var success = true;
                if (result.Succeeded)
                {
                    tenant.Id = Tenant.Id; // Get the newly-inserted Id
                }
                else
                {
                    LogError(null, "Error processing Create Tenant {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                    SendError("Message_Error_Tenant_Create");
                    success = false;
                }

                // Only add to local set if we saved to the DB without erors
                if (success)
                {
                    // Index 0 puts the new tenant at the top of the grid rather than at the end.
                    Tenants.Insert(0, tenant);
                    SendMessage("Message_Tenant_Added", new string[] { tenant.Name });
                }

                // Lastly, convert our Tenants list back a collection so it refreshes the View
                Tenants = new List<TenantViewModel>(Tenants);
            }

            LogDebug("End Tenants CreateHandler");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error processing Create Tenant");
            SendError("Message_Error_Tenant_Create");
        }
        finally
        {
            SpinnerService?.Hide();
        }

        // Runs after the finally block on both the success and the failure path.
        StateHasChanged();
    }

    #endregion

    #region Protected Control Events

    protected bool GetChecked(List<string> items, string text)
    {
        // Compares with default string equality, so a match is case-sensitive and exact.
        return items.Contains(text);
    }

    #endregion

    internal void LogInformation(string messageTemplate, string Action, string Name)
    {
        string adminType = "Tenants";
        // The same prefixed log format as the settings page: AdminType is fixed to "Tenants", and
        // Action and Name come from the caller.
        Serilog.Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, adminType, Action, Name);
    }

    // Control Dispose
    protected override void Dispose(bool disposing)
    {
        #region Dispose Pattern

        // Guards against a second Dispose call doing the teardown again.
        if (isDisposed)
        { return; }

        LogInfo("Dispose Tenants");
        base.Dispose(disposing);

        // On the non-disposing path only the base class is disposed.
        if (!disposing)
        { return; }

        #endregion

        // The grid is disposed before its reference is dropped, and the null check covers a grid
        // that was never assigned.
        GridRef?.Dispose();
        GridRef = null;

        ScopeFactory = null;

        ModalService.Close();
        ModalService = null;

        SpinnerService?.Hide();
        SpinnerService = null;

        // The list is emptied before being dropped, so any other holder of the same list also sees
        // it empty.
        Tenants?.Clear();
        Tenants = null;

        isDisposed = true;
    }
}
