using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Serilog;
using Telerik.Blazor.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Admin;
using Brateria.Enterprise.Portal.Services;

namespace Brateria.Enterprise.Portal.Pages;

/// <summary>
/// Code-behind for the AdminServices page that manages application services.
/// </summary>
public class AdminServicesModel : CompBase<AdminRoles> 
{
    private Guid _selectedServer = Guid.Empty;
    /// <summary>
    /// Created only after a successful load and disposed in Dispose before Services is cleared, so
    /// later ticks do not touch the list.
    /// </summary>
    private System.Threading.Timer? _statusRefreshTimer;
    /// <summary>
    /// Used as both the due time and the period, so the first refresh runs 10 s after loading and
    /// then every 10 s. System.Threading.Timer does not wait for a callback to finish, so a slow
    /// refresh can overlap the next tick.
    /// </summary>
    private const int StatusRefreshIntervalMs = 10000; // Refresh status every 10 seconds
    
    [Inject] private ModalService? ModalService { get; set; }
    [Inject] private SpinnerService? SpinnerService { get; set; }
    [Inject] private IServiceScopeFactory? ScopeFactory { get; set; }
    [Inject] private NavigationManager? NavigationManager { get; set; }
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    /// <summary>
    /// Collection of available services with their configurations.
    /// </summary>
    public List<ServiceViewModel> Services { get; set; }

    /// <summary>
    /// Collection of available projects for assignment.
    /// </summary>
    public List<Services.ProjectComponent> ProjectsList { get; set; }
    
    /// <summary>
    /// Collection of available accounts for assignment
    /// </summary>
    public List<Services.ProjectComponent> AccountsList { get; set; }

    /// <summary>
    /// Collection of available accounts for preference system
    /// </summary>
    public List<Services.ProjectComponent> PreferredAccountsList { get; set; }

    /// <summary>
    /// List of all servers
    /// </summary>
    public List<ServerInfo> ServerList { get; set; } = [];
    
    public Guid SelectedServer
    {
        get => _selectedServer;
        set
        {
            // Re-renders at once so the grid follows the new filter.
            _selectedServer = value;
            StateHasChanged();
        }
    }
    
    /// <summary>
    /// Services filtered by the selected server and sorted by ServiceType and Name
    /// </summary>
    public List<ServiceViewModel> FilteredServices
    {
        get
        {
            // Sort and filter by server
            if (SelectedServer == Guid.Empty || Services == null)
            {
                // Guid.Empty means all servers. A null Services, before loading or after Dispose,
                // yields an empty list. A new sorted list is built on every read.
                return Services?
                    .OrderBy(s => s.ServiceType)
                    .ThenBy(s => s.Name)
                    .ToList() ?? [];
            }

            return Services
                .Where(s => s.ServerGuid == SelectedServer)
                .OrderBy(s => s.ServiceType)
                .ThenBy(s => s.Name)
                .ToList();
        }
    }

    /// <summary>
    /// OnAfterRender
    /// </summary>
    /// <param name="firstRender">first render</param>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
        
        // OnAfterRenderAsync runs after every render, including those triggered by StateHasChanged
        // below and by the timer, so loading happens only once.
        if (!firstRender) return;
        
        LogDebug("Start Services OnAfterRenderAsync");
        try
        {
            SpinnerService.Show(GetTranslation("Message_Spinner_Services_Loading"), 500);
            
            // Resolve scoped services from factory
            using var scope = ScopeFactory?.CreateScope();
            var svcSecurity = scope.ServiceProvider.GetService<SecurityService>();
            var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();
            
            // Check claims
            var claims = await svcSecurity.LoadClaims((await AuthenticationStateTask).User);
            // Both the Administration module view and global admin are required. Otherwise the
            // exception goes to the catch below, so Services stays null, the grid shows an empty
            // list and the refresh timer is never started.
            if(claims.HasModuleView(Modules.Administration) == false || claims.HasGlobalAdmin() == false)
                throw new UnauthorizedAccessException();
                
            // Get the current configuration
            var temp = await svcProjects.GetAllServicesAsync();
            // The return value is not used; the call fills svcProjects.Projects and
            // svcProjects.Accounts, which are read next, so it must run first.
            await svcProjects.GetAllActiveProjectsAndAccountsAsync(); // Load projects and accounts

            // Populate project and account lists for dropdowns
            ProjectsList = svcProjects.Projects;
            AccountsList = svcProjects.Accounts;

            // Id -1 marks the "no selection" entry at the top of each dropdown: an empty project,
            // and all accounts.
            ProjectsList.Insert(0, new Services.ProjectComponent() { Id = -1, Name = "" });
            AccountsList.Insert(0, new Services.ProjectComponent() { Id = -1, Name = "[ALL ACCOUNTS]" });
            // Services is assigned only after the lookups above succeed. If any of them throws, it
            // stays null and FilteredServices returns an empty list.
            this.Services = [];

            // Populate dropdowns for each service
            foreach (var s in temp)
            {
                // Name is HostName + "_" + ServiceIndex, e.g. host "srv01" with index 2 gives
                // "srv01_2". A null PollingDays is written back as seven "true" entries, one per
                // weekday. Each entry goes through bool.Parse, so
                // "true;false;true;true;true;false;false" becomes [true, false, true, true, true,
                // false, false], and any text other than true or false throws and aborts the whole
                // load into the catch below.
                var serviceViewModel = new ServiceViewModel
                    {
                    Id = s.Id,
                    Index = s.ServiceIndex,
                    ServerGuid = s.ServerGuid,
                    HostName = s.HostName,
                    State = s.State,
                    ServiceType = s.ServiceType,
                    IsBalanceDossiers = s.IsBalanceDossiers,
                    IsProcessNewObjects = s.IsProcessNewObjects,
                    IsProcessPendingBatches = s.IsProcessPendingBatches,
                    IsProcessPendingRuleMatching = s.IsProcessPendingRuleMatching,
                    AccountsList = AccountsList,  // Populate AccountsList from loaded data
                    ActivatedProjectId = s.ActivatedProject?.Name,
                    DisplayName = s.DisplayName,
                    Name = s.HostName + "_" + s.ServiceIndex,
                    PollingDays = (s.PollingDays ??= "true;true;true;true;true;true;true")
                        .Split(';')
                        .Select(p => bool.Parse(p))
                        .ToArray(),
                    PollingStartTime = s.PollingStartTime,
                    PollingEndTime = s.PollingEndTime,
                    PollingInterval = s.PollingInterval,
                    LastLogUpdated = s.LastLogUpdated,
                    LastConfigInitialized = s.LastConfigInitialized,
                    IsStartPending = s.IsStartPending,
                    IsStopPending = s.IsStopPending,
                    IsRestartPending = s.IsRestartPending,
                    IsAbortPending = s.IsAbortPending,
                    ActivatedAccounts = [],
                };
                
                // Convert semicolon-delimited database IDs to account name list
                serviceViewModel.PreferredAccounts = [];
                var preferredAccounts = s.PreferredAccounts ?? "";
                // Preferred accounts are resolved only when both the ID string and an activated
                // project exist; otherwise the list stays empty. Splitting drops empty entries, so
                // "3;;7;" yields 3 and 7. A non-numeric ID makes int.Parse throw and ends the
                // load. IDs with no matching account are dropped without notice.
                if (s.PreferredAccounts != null && s.ActivatedProject is not null)
                {
                     var preferenceIds = preferredAccounts.Split(";", StringSplitOptions.RemoveEmptyEntries);
                    foreach (var id in preferenceIds)
                    {
                        // Ensure the account belongs to the same project OR is an "all projects" account
                        var account = AccountsList.FirstOrDefault(p => p.Id == int.Parse(id) && 
                            (p.Name.Equals("[All accounts]", StringComparison.OrdinalIgnoreCase) || 
                            p.ProjectName.Equals(s.ActivatedProject?.Name)));
                        if (account != null)
                            serviceViewModel.PreferredAccounts.Add(account.Name);
                    }
                }
                    
                // Convert semicolon-delimited database IDs to account name list
                var accounts = s.ActivatedAccounts ?? "";
                // Follows the same rules as the preferred accounts above. The name check ignores
                // case, so the "[ALL ACCOUNTS]" entry inserted with Id -1 also passes it, and
                // because its name matches, its ProjectName is never read.
                if (s.ActivatedAccounts != null && s.ActivatedProject is not null)
                {
                    var accountIds = accounts.Split(";", StringSplitOptions.RemoveEmptyEntries);
                    foreach (var id in accountIds)
                    {
                        // Ensure the account belongs to the same project OR is an "all projects" account
                        var account = AccountsList.FirstOrDefault(p => p.Id == int.Parse(id) && 
                            (p.Name.Equals("[All accounts]", StringComparison.OrdinalIgnoreCase) || 
                            p.ProjectName.Equals(s.ActivatedProject?.Name)));
                        if (account != null)
                            serviceViewModel.ActivatedAccounts.Add(account.Name);
                    }
                }
                    
                this.Services.Add(serviceViewModel);
            }

            // Populate the ServerList for the filter dropdown
            ServerList = Services
                .GroupBy(s => new { s.ServerGuid, s.HostName })
                .Select(g => new ServerInfo { ServerGuid = g.Key.ServerGuid, HostName = g.Key.HostName, DisplayName = g.Key.HostName })
                .OrderBy(s => s.HostName)
                .ToList();
            // The "All" entry uses Guid.Empty, which FilteredServices treats as no filter.
            // Grouping uses both ServerGuid and HostName, so one GUID reported under two host
            // names appears twice.
            ServerList.Insert(0, new ServerInfo { ServerGuid = Guid.Empty, HostName = "All", DisplayName = Localize["Service_AllServers"] });

            // Set default SelectedServer
            if (ServerList.Any())
            {
                // ServerList always holds at least the "All" entry here, so the page opens
                // unfiltered.
                SelectedServer = ServerList[0].ServerGuid;
            }
            
            // Start background timer for periodic service status refresh
            _statusRefreshTimer = new System.Threading.Timer(
                async _ => await RefreshServiceStatusAsync(),
                null,
                StatusRefreshIntervalMs,
                StatusRefreshIntervalMs);
                
            LogDebug("End Services OnAfterRenderAsync");
        }
        catch (Exception ex)
        {
            LogError(ex, "AdminServices initialization failed");
            SendError("Message_Error_InitializingServices");
        }
        finally
        {
            SpinnerService?.Hide();
        }
        // Runs on both success and failure, so the grid shows either the loaded data or the empty
        // state.
        StateHasChanged();
    }

    /// <summary>
    /// HandleUpdates edits for internal validation before passing moving the data to the controller to process
    /// </summary>
    /// <param name="args">list view command arguments holding the edited service</param>
    protected async void UpdateHandler(ListViewCommandEventArgs args)
    {
        // Synchronous validation check for invalid input
        if (args.Item is ServiceViewModel svm && svm.HasInvalidInput)
        {
            // This is set before the first await because the handler is async void; the list view
            // reads IsCancelled as soon as the handler yields, so a flag set after an await would
            // arrive too late to keep the item in edit mode.
            args.IsCancelled = true;
            return;
        }

        LogDebug("Start Services UpdateHandler");
        try
        {
            SpinnerService.Show(GetTranslation("Message_Spinner_Service_Updating"), 500);
            var formItem = args.Item as ServiceViewModel;

            // Resolve scoped services from factory
            using (var scope = ScopeFactory?.CreateScope())
            {
                var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();
                
                var result = await svcProjects.UpdateServiceAsync(formItem.Id, formItem);
                // This is logged before the result is checked, so it is also written for updates
                // that fail.
                LogInformation("Update service " + formItem?.Name, "update", formItem?.Name);
                if (result.Succeeded == false)
                {
                    LogError(null, "Error processing Update service {0}", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
                    SendError("Message_Error_General_Parameter", string.Join(Environment.NewLine, result.Errors.Select(p=>p.Description)));
                }
                else
                {
                    // Update local collection
                    var updatedService = (ServiceViewModel)args.Item;
                    var localService = Services.FirstOrDefault(s => s.Id == updatedService.Id);
                    if (localService != null)
                    {
                        // Only the editable settings are copied. State, pending flags and
                        // timestamps are left to the timer refresh. Clearing IsEditing takes the
                        // item out of edit mode.
                        localService.Id = updatedService.Id;
                        localService.Index = updatedService.Index;
                        localService.IsBalanceDossiers = updatedService.IsBalanceDossiers;
                        localService.IsProcessNewObjects = updatedService.IsProcessNewObjects;
                        localService.IsProcessPendingBatches = updatedService.IsProcessPendingBatches;
                        localService.IsProcessPendingRuleMatching = updatedService.IsProcessPendingRuleMatching;
                        localService.ActivatedProjectId = updatedService.ActivatedProjectId;
                        localService.ActivatedAccounts = updatedService.ActivatedAccounts;
                        localService.PreferredAccounts = updatedService.PreferredAccounts;
                        localService.DisplayName = updatedService.DisplayName;
                        localService.Name = updatedService.Name;
                        localService.PollingDays = updatedService.PollingDays;
                        localService.PollingStartTime = updatedService.PollingStartTime;
                        localService.PollingEndTime = updatedService.PollingEndTime;
                        localService.PollingInterval = updatedService.PollingInterval;
                        localService.IsEditing = false;
                    }
                    
                    SendMessage("Message_Service_Updated", updatedService.DisplayName);
                }
            }
            StateHasChanged();
            LogDebug("End Services UpdateHandler");
        }
        catch (Exception ex)
        {
            LogError(ex, "Error processing Update service");
            SendError("Message_Error_General");
        }
        finally
        {
            SpinnerService?.Hide();
        }
    }
    
    /// <summary>
    /// Helper method to determine if a service option is currently checked.
    /// </summary>
    /// <param name="items">List of currently selected items</param>
    /// <param name="text">Text to check for</param>
    /// <returns>True if the text is found in the items list, false otherwise</returns>
    protected bool GetChecked(List<string> items, string text)
    {
        // This is an exact, case-sensitive match against account names, as stored in
        // ActivatedAccounts and PreferredAccounts.
        return items.Contains(text);
    }

    /// <summary>
    /// Shows confirmation dialog for starting a service.
    /// </summary>
    /// <param name="service">The service to start</param>
    protected void ConfirmStartService(ServiceViewModel service)
    {
        // The command runs only from the dialog's confirm callback, never directly.
        ModalService.ShowPopupConfirm(
            (Localize["Message_Service_Start_Title"]).Value,
            string.Format(Localize["Message_Service_Start_Confirm"], service.DisplayName),
            async () => await StartService(service.Id),
            true, false, false, false
        );
    }

    /// <summary>
    /// Shows confirmation dialog for stopping a service.
    /// </summary>
    /// <param name="service">The service to stop</param>
    protected void ConfirmStopService(ServiceViewModel service)
    {
        ModalService.ShowPopupConfirm(
            (Localize["Message_Service_Stop_Title"]).Value,
            string.Format(Localize["Message_Service_Stop_Confirm"], service.DisplayName),
            async () => await StopService(service.Id),
            false, false, false, true
        );
    }

    /// <summary>
    /// Shows confirmation dialog for restarting a service.
    /// </summary>
    /// <param name="service">The service to restart</param>
    protected void ConfirmRestartService(ServiceViewModel service)
    {
        ModalService.ShowPopupConfirm(
            (Localize["Message_Service_Restart_Title"]).Value,
            string.Format(Localize["Message_Service_Restart_Confirm"], service.DisplayName),
            async () => await RestartService(service.Id),
            false, false, false, false
        );
    }

    /// <summary>
    /// Shows confirmation dialog for aborting a service.
    /// </summary>
    /// <param name="service">The service to abort</param>
    protected void ConfirmAbortService(ServiceViewModel service)
    {
        ModalService.ShowPopupConfirm(
            (Localize["Message_Service_Abort_Title"]).Value,
            string.Format(Localize["Message_Service_Abort_Confirm"], service.DisplayName),
            async () => await AbortService(service.Id),
            false, false, false, true
        );
    }

    /// <summary>
    /// Sends start command to the specified service.
    /// </summary>
    /// <param name="serviceId">The ID of the service to start</param>
    protected async Task StartService(int serviceId)
    {
        try
        {
            SpinnerService.Show(GetTranslation("Message_Spinner_Service_Updating"), 500);

            // Resolve scoped ProjectManager from factory
            using var scope = ScopeFactory!.CreateScope();
            var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();
            
            var result = await svcProjects.StartServiceAsync(serviceId);
            
            // The local list is used only to find the name for the log and the message, and the
            // name is null if the Id is not loaded. The service state shown in the grid changes
            // only on the next timer refresh.
            if (result.Succeeded)
            {
                var service = Services.FirstOrDefault(s => s.Id == serviceId);
                LogInformation("Start service " + service?.Name, "start", service?.Name);
                SendMessage("Message_Service_Updated", service?.DisplayName);
            }
            else
            {
                SendError("Message_Error_General_Parameter", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
            }
            
            StateHasChanged();
        }
        catch (Exception ex)
        {
            LogError(ex, "Error starting service");
            SendError("Message_Error_General");
        }
        finally
        {
            SpinnerService?.Hide();
        }
    }

    /// <summary>
    /// Sends stop command to the specified service.
    /// </summary>
    /// <param name="serviceId">The ID of the service to stop</param>
    protected async Task StopService(int serviceId)
    {
        try
        {
            SpinnerService.Show(GetTranslation("Message_Spinner_Service_Updating"), 500);

            // Resolve scoped ProjectManager from factory
            using var scope = ScopeFactory!.CreateScope();
            var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();
            
            var result = await svcProjects.StopServiceAsync(serviceId);
            
            // Same handling as StartService: the grid shows the change only after the next
            // refresh.
            if (result.Succeeded)
            {
                var service = Services.FirstOrDefault(s => s.Id == serviceId);
                LogInformation("Stop service " + service?.Name, "stop", service?.Name);
                SendMessage("Message_Service_Updated", service?.DisplayName);
            }
            else
            {
                SendError("Message_Error_General_Parameter", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
            }
            
            StateHasChanged();
        }
        catch (Exception ex)
        {
            LogError(ex, "Error stopping service");
            SendError("Message_Error_General");
        }
        finally
        {
            SpinnerService?.Hide();
        }
    }

    /// <summary>
    /// Sends restart command to the specified service.
    /// </summary>
    /// <param name="serviceId">The ID of the service to restart</param>
    protected async Task RestartService(int serviceId)
    {
        try
        {
            SpinnerService.Show(GetTranslation("Message_Spinner_Service_Updating"), 500);

            // Resolve scoped ProjectManager from factory
            using var scope = ScopeFactory!.CreateScope();
            var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();
            
            var result = await svcProjects.RestartServiceAsync(serviceId);
            
            // Same handling as StartService: the grid shows the change only after the next
            // refresh.
            if (result.Succeeded)
            {
                var service = Services.FirstOrDefault(s => s.Id == serviceId);
                LogInformation("Restart service " + service?.Name, "restart", service?.Name);
                SendMessage("Message_Service_Updated", service?.DisplayName);
            }
            else
            {
                SendError("Message_Error_General_Parameter", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
            }
            
            StateHasChanged();
        }
        catch (Exception ex)
        {
            LogError(ex, "Error restarting service");
            SendError("Message_Error_General");
        }
        finally
        {
            SpinnerService?.Hide();
        }
    }

    /// <summary>
    /// Sends abort command to the specified service.
    /// </summary>
    /// <param name="serviceId">The ID of the service to abort</param>
    protected async Task AbortService(int serviceId)
    {
        try
        {
            SpinnerService.Show(GetTranslation("Message_Spinner_Service_Updating"), 500);

            // Resolve scoped ProjectManager from factory
            using var scope = ScopeFactory!.CreateScope();
            var svcProjects = scope.ServiceProvider.GetService<ProjectManager>();
            
            var result = await svcProjects.AbortServiceAsync(serviceId);
            
            // Same handling as StartService: the grid shows the change only after the next
            // refresh.
            if (result.Succeeded)
            {
                var service = Services.FirstOrDefault(s => s.Id == serviceId);
                LogInformation("Abort service " + service?.Name, "abort", service?.Name);
                SendMessage("Message_Service_Updated", service?.DisplayName);
            }
            else
            {
                SendError("Message_Error_General_Parameter", string.Join(Environment.NewLine, result.Errors.Select(p => p.Description)));
            }
            
            StateHasChanged();
        }
        catch (Exception ex)
        {
            LogError(ex, "Error aborting service");
            SendError("Message_Error_General");
        }
        finally
        {
            SpinnerService?.Hide();
        }
    }

    /// <summary>
    /// Refreshes the status fields of the loaded services from the database.
    /// Called periodically by background timer to keep the UI updated.
    /// </summary>
    protected async Task RefreshServiceStatusAsync()
    {
        try
        {
            // After Dispose, ScopeFactory is null, so a tick that is still in flight fails here
            // and ends in the catch, which only logs.
            using var scope = ScopeFactory?.CreateScope();
            var svcProjectsRefresh = scope.ServiceProvider.GetService<ProjectManager>();
            var updatedServices = await svcProjectsRefresh.GetAllServicesAsync();
            
            foreach (var updatedService in updatedServices)
            {
                // Only services that were present at load time are matched by Id. Services added
                // on the server later are ignored, and removed ones keep their last values until
                // the page is reloaded.
                var item = Services?.FirstOrDefault(s => s.Id == updatedService.Id);
                if (item != null)
                {
                    // Update only the status-related fields
                    item.State = updatedService.State;
                    // Only state, type, pending flags and timestamps are copied. Project, account
                    // and polling settings are left alone, so a refresh never overwrites values
                    // the user is editing.
                    item.ServiceType = updatedService.ServiceType;
                    item.IsStartPending = updatedService.IsStartPending;
                    item.IsStopPending = updatedService.IsStopPending;
                    item.IsRestartPending = updatedService.IsRestartPending;
                    item.IsAbortPending = updatedService.IsAbortPending;
                    item.LastLogUpdated = updatedService.LastLogUpdated;
                    item.LastConfigInitialized = updatedService.LastConfigInitialized;
                }
            }
            
            // Marshal StateHasChanged to Blazor's main synchronisation context
            // (Timer callbacks run on thread pool threads; InvokeAsync ensures UI is updated on the correct thread)
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            LogError(ex, "Error refreshing service status");
        }
    }

    /// <summary>
    /// Navigates to the monitor log page showing log entries from the specified service.
    /// </summary>
    /// <param name="service">The service to view its log</param>
    protected void NavigateToServiceLog(ServiceViewModel service)
    {
        // Navigate to MonitorLog with no source filter, filtering by this service's display name
        NavigationManager.NavigateTo($"/monitorlog?service={Uri.EscapeDataString(service.DisplayName)}");
    }

    /// <summary>
    /// LogInformation
    /// </summary>
    /// <param name="messageTemplate">message</param>
    /// <param name="Action">Action (create/edit etc)</param>
    /// <param name="Name">name of the service</param>
    internal new void LogInformation(string messageTemplate, string Action, string? Name)
    {
        var type = "Services";
        // Hides the base method to add a fixed prefix; e.g. action "start" and name "srv01_2" give
        // "[Services start srv01_2] Start service srv01_2".
        Log.Information("[{AdminType} {Action} {Name}] " + messageTemplate, type, Action, Name);
    }

    protected override void Dispose(bool disposing)
    {
        // The guard makes repeated Dispose calls no-ops. isDisposed is set only when disposing is
        // true.
        if (isDisposed) return;
        LogInfo("Dispose Services");
        base.Dispose(disposing);
        if (disposing)
        {
            // The timer goes first so no tick starts after Services is cleared and set to null.
            _statusRefreshTimer?.Dispose();
            _statusRefreshTimer = null;
            ScopeFactory = null;
            // The dialog is closed before the reference is dropped, so no confirm callback can
            // reach this disposed page.
            ModalService.Close();
            ModalService = null;
            SpinnerService?.Hide();
            SpinnerService = null;
            Services?.Clear();
            Services = null;
            isDisposed = true;
        }
    }
}
