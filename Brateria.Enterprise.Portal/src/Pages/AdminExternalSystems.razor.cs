/*
 * Backs a Blazor admin page that lists, creates, updates and deletes external systems and their
 * tenant assignments through a Telerik grid. After the first render it checks the user's claims,
 * loads all external systems and tenants, and turns each system into a view model that holds a
 * sorted list of tenant names. The grid's create, update and delete commands each create a DI
 * scope, call SecurityService, and on success change the in-memory ExternalSystems list to match,
 * so the grid updates without a reload. A spinner covers each service call and is hidden in
 * finally blocks. Failures are logged and shown to the user through SendError.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Security;
using Brateria.Enterprise.Portal.Services;
using Serilog;
using System.Security.Claims;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Security;
using Telerik.Blazor.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Brateria.Enterprise.Portal.Pages;

public class AdminExternalSystemsModel : CompBase<AdminRoles>
{
    /// <summary>
    /// AddNewExternalSystem uses this to read and replace the grid state. Dispose disposes it and
    /// sets it to null.
    /// </summary>
    protected TelerikGrid<ExternalSystemViewModel>? GridRef;
    
    [Inject]
    private ModalService? ModalService { get; set; }
    
    [Inject]
    private SpinnerService? SpinnerService { get; set; }
    
    /// <summary>
    /// Each load or command resolves SecurityService from a scope it creates here and disposes at
    /// the end of its using block.
    /// </summary>
    [Inject]
    private IServiceScopeFactory? ScopeFactory { get; set; }
    
    [CascadingParameter] 
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    
    public List<ExternalSystemViewModel>? ExternalSystems { get; set; }
    
    protected List<Tenants>? AllTenants { get; set; }
    /// <summary>
    /// Builds a new list on every call, in AllTenants order. Because of the null-forgiving access,
    /// calling it before the tenants are loaded throws.
    /// </summary>
    protected List<string> AllTenantStrings => AllTenants!.Select(p => p.Name).ToList();


    public AdminExternalSystemsModel()
    {
        ColumnFilters = ["Name", "Notes"];
    }
    
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        // Loading happens only after the first render, so that render runs while ExternalSystems
        // is still null. Later renders skip the load.
        if (!firstRender) return;

        LogDebug("Start External Systems OnAfterRenderAsync");
        try
        {
            SpinnerService!.Show(Localize["Message_Spinner_ExternalSystems_Loading"], 500);
            using (var serviceScope = ScopeFactory!.CreateScope())
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>()!;
                var claims = await svcSecurity.LoadClaims((await AuthenticationStateTask!).User);
                // The user needs both Administration module view and global admin. Otherwise the
                // exception is caught below, the initialization error is shown, and the lists stay
                // as they were.
                if (!claims.HasModuleView(Modules.Administration) || !claims.HasGlobalAdmin())
                    throw new UnauthorizedAccessException();

                var temp = await svcSecurity.GetAllExternalSystemsAsync();
                AllTenants = await svcSecurity.GetAllTenantsAsync();
                ExternalSystems = [];

                foreach (var system in temp)
                {
                    var view = new ExternalSystemViewModel
                    {
                        Id = system.Id,
                        Name = system.Name,
                        AllowUserCreation = system.AllowUserCreation,
                        IsActive = system.IsActive,
                        Notes = system.Notes ?? string.Empty
                    };
                    ExternalSystems.Add(view);

                    view.Tenants = [];
                    // Tenant ids with no match among the loaded tenants are dropped. For example,
                    // a system linked to ids 3 and 7, where only 7 exists, lists one name.
                    foreach (var tenant in system.ExternalSystemTenants)
                    {
                        var iTenant = AllTenants.FirstOrDefault(p => p.Id == tenant.TenantId);
                        if (iTenant != null)
                            view.Tenants.Add(iTenant.Name);
                    }
                    // Sorting the names keeps the display order independent of the order of the
                    // links.
                    view.Tenants.Sort();
                }
            }

            LogDebug("End External Systems OnAfterRenderAsync");
        }
        catch (Exception ex)
        {
            LogError(ex, "External Systems initialization failed");
            SendError("Message_Error_ExternalSystem_Initializing");
        }
        finally
        {
            SpinnerService?.Hide();
        }

        // OnAfterRenderAsync does not re-render the component by itself, so without this call the
        // loaded data would not appear.
        StateHasChanged();
    }
    
    protected async Task AddNewExternalSystem()
    {
        // Clearing EditItem and OriginalEditItem ends any open edit, so only the new insert row is
        // open. New rows start active, with user creation off.
        var state = GridRef!.GetState();
        state.EditItem = null;
        state.OriginalEditItem = null;
        state.InsertedItem = new ExternalSystemViewModel
        {
            IsActive = true,
            AllowUserCreation = false
        };
        await GridRef.SetStateAsync(state);
    }

    /// <summary>
    /// As an async void grid handler nothing awaits it, so every exception has to be caught inside.
    /// </summary>
    protected async void UpdateHandler(GridCommandEventArgs args)
    {
        LogDebug("Start External Systems UpdateHandler");
        try
        {
            SpinnerService!.Show(Localize["Message_Spinner_ExternalSystem_Updating"], 500);
            var es = (args.Item as ExternalSystemViewModel)!;

            using (var serviceScope = ScopeFactory!.CreateScope())
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>()!;
                var response = await svcSecurity.UpdateExternalSystemAsync(es.Id, es.Name, es.ClientSecret,
                    es.AllowUserCreation, es.IsActive, es.Notes, es.Tenants!);

                LogInformation("Update External System " + es.Name, "update", es.Name);

                if (response.Succeeded)
                {
                    // The list entry is matched by Id rather than by reference, and the edited
                    // fields are copied onto it. ClientSecret is not copied into the list.
                    var updateItem = ExternalSystems!.FirstOrDefault(c => c.Id == es.Id);
                    if (updateItem != null)
                    {
                        updateItem.Name = es.Name;
                        updateItem.AllowUserCreation = es.AllowUserCreation;
                        updateItem.IsActive = es.IsActive;
                        updateItem.Notes = es.Notes;
                        updateItem.Tenants = es.Tenants;
                    }

                    SendMessage("Message_ExternalSystem_Updated", [es.Name]);
                }
                else
                {
                    // The service's error descriptions are joined with newlines, and the same text
                    // goes to both the log and the user message.
                    LogError(null, "Error processing Update External System {0}",
                        [string.Join(Environment.NewLine, response.Errors.Select(p => p.Description))]);
                    SendError("Message_Error_ExternalSystem_Updating",
                        [string.Join(Environment.NewLine, response.Errors.Select(p => p.Description))]);
                }
            }

            StateHasChanged();
            LogDebug("End External Systems UpdateHandler");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error processing Update External System");
            SendError("Message_Error_ExternalSystem_Updating");
            // The finally block still hides the spinner, but this return skips StateHasChanged and
            // the end log.
            return;
        }
        finally
        {
            SpinnerService?.Hide();
        }
    }

    /// <summary>
    /// Returns true when text is an exact, case-sensitive member of items.
    /// </summary>
    protected bool GetChecked(List<string> items, string text)
    {
        return items.Contains(text);
    }

    protected void DeleteHandler(GridCommandEventArgs args)
    {
        LogDebug("Start External Systems DeleteHandler");

        var es = (args.Item as ExternalSystemViewModel)!;
        // The delete call runs only inside this callback, after the user confirms. Until then
        // nothing is sent to the service.
        ModalService!.ShowPopupConfirm(Localize["Message_ExternalSystem_Delete_Title"],
            string.Format(Localize["Message_ExternalSystem_Delete_Confirm"], es.Name), async () =>
            {
                try
                {
                    SpinnerService!.Show(Localize["Message_Spinner_ExternalSystem_Deleting"], 500);
                    using (var serviceScope = ScopeFactory!.CreateScope())
                    {
                        var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>()!;
                        var response = await svcSecurity.DeleteExternalSystemAsync(es.Id);

                        LogInformation("Delete External System " + es.Name, "delete", es.Name);

                        if (response.Succeeded)
                        {
                            // Remove uses the view model's equality. If no entry matches, the list
                            // stays unchanged.
                            ExternalSystems!.Remove(es);
                            SendMessage("Message_ExternalSystem_Deleted", [es.Name]);
                        }
                        else
                        {
                            LogError(null, "Error processing Delete External System {0}",
                                [string.Join(Environment.NewLine, response.Errors.Select(p => p.Description))]);
                            SendError("Message_Error_ExternalSystem_Deleting",
                                [string.Join(Environment.NewLine, response.Errors.Select(p => p.Description))]);
                        }

                        // A new list instance replaces the old one on both outcomes, so any
                        // binding that compares references sees a change.
                        ExternalSystems = [.. ExternalSystems!];
                    }

                    LogDebug("End External Systems DeleteHandler");
                }
                catch (Exception ex)
                {
                    LogError(ex, "Error processing Delete External System");
                    SendError("Message_Error_ExternalSystem_Deleting");
                }
                finally
                {
                    SpinnerService?.Hide();
                }

                // This runs from the modal callback, not from the grid event, so the re-render is
                // requested here.
                StateHasChanged();
            }, true);
    }

    protected async void CreateHandler(GridCommandEventArgs args)
    {
        LogDebug("Start External Systems CreateHandler");
        try
        {
            var es = (args.Item as ExternalSystemViewModel)!;
            SpinnerService!.Show(Localize["Message_Spinner_ExternalSystem_Creating"], 500);
            LogInformation("Create External System " + es.Name, "create", es.Name);

            var externalSystem = new ExternalSystems
            {
                Name = es.Name,
                ClientSecret = es.ClientSecret,
                AllowUserCreation = es.AllowUserCreation,
                IsActive = es.IsActive,
                Notes = es.Notes,
            };

            using (var serviceScope = ScopeFactory!.CreateScope())
            {
                var svcSecurity = serviceScope.ServiceProvider.GetService<SecurityService>()!;

                var response = await svcSecurity.CreateExternalSystemAsync(externalSystem, es.Tenants!);

                if (response.Succeeded)
                {
                    // Id is read from the entity after the create call, so it is whatever value
                    // the service left on that object.
                    es.Id = externalSystem.Id;
                    // New systems go to the top of the list rather than into sorted order.
                    ExternalSystems!.Insert(0, es);
                    SendMessage("Message_ExternalSystem_Added", [es.Name]);
                }
                else
                {
                    LogError(null, "Error processing Create External System {0}",
                        [string.Join(Environment.NewLine, response.Errors.Select(p => p.Description))]);
                    // Unlike update, the create error shown to the user carries no error
                    // descriptions. They are only logged.
                    SendError("Message_Error_ExternalSystem_Create");
                }

                ExternalSystems = [.. ExternalSystems!];
            }

            LogDebug("End External Systems CreateHandler");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error processing Create External System");
            SendError("Message_Error_ExternalSystem_Create");
        }
        finally
        {
            SpinnerService?.Hide();
        }

        StateHasChanged();
    }

    internal void LogInformation(string messageTemplate, string Action, string Name)
    {
        string Type = "ExternalSystems";

        // Adds AdminType, Action and Name as structured properties ahead of the given message.
        // AdminType is always "ExternalSystems".
        Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, Type, Action, Name);
    }

    protected override void Dispose(bool disposing)
    {
        // The isDisposed check makes repeated disposal a no-op, but the flag is set only on the
        // disposing path below.
        if (isDisposed)
            return;

        LogInfo("Dispose External Systems");

        // The base class is disposed before the disposing check, so it runs even when disposing is
        // false. The page's own managed cleanup runs only when disposing is true.
        base.Dispose(disposing);
        if (!disposing)
            return;

        GridRef?.Dispose();
        GridRef = null;

        ScopeFactory = null;
        // Closes any modal still open, such as a pending delete confirmation, before the reference
        // is dropped.
        ModalService?.Close();
        ModalService = null;
        SpinnerService?.Hide();
        SpinnerService = null;

        // The list is emptied before it is set to null, so anything still holding the same list
        // instance sees it as empty.
        ExternalSystems?.Clear();
        ExternalSystems = null;

        isDisposed = true;
    }
}
