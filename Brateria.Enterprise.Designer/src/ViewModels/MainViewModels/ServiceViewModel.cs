/*
 * Manages the product's Windows services on the licensed server from a designer tree node. It
 * lists, creates, removes, starts, stops and upgrades these services, and shows their state and
 * event log entries. Setting EnableServiceCheck to true rebuilds Services from the local services
 * that carry one of three product prefixes, pairs each one with a stored record, and starts a
 * two-second timer whose ticks refresh every row in the background. Create, delete and configure
 * steps run as sc commands through ExecuteServiceRequest, which returns an empty string on success
 * and otherwise the error text. The add, remove and upgrade paths keep _serviceNames in step with
 * Services, and the event log refresh hands that string to the service handler.
 */
using Brateria.Enterprise.Common.Structures;
using Process = System.Diagnostics.Process;
using Brateria.Enterprise.Common.UI;
using Brateria.Enterprise.Common.UI.Gui;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Designer.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using MessageHandler = Brateria.Enterprise.Common.UI.Gui.MessageHandler;

namespace Brateria.Enterprise.Designer.ViewModels.MainViewModels;

public class ServiceViewModel : TreeViewHeaderViewModel
{
    // ReSharper disable InconsistentNaming
    internal CoreSettings Settings;

    /// <summary>
    /// Backing value for EnableServiceCheck. A rebuild sets it to true only when it found at least
    /// one service, and turning checking off sets it to false.
    /// </summary>
    private bool _enableServiceCheck;

    public bool isUpdatingEventLog;

    // ReSharper restore InconsistentNaming
    private readonly IServiceHandler _service;
    /// <summary>
    /// Polling timer for service state. It is created by each rebuild that finds services and set
    /// to null when checking is turned off, which also makes a queued Timer_Tick return without
    /// work.
    /// </summary>
    private DispatcherTimer _timer;
    /// <summary>
    /// Set by the background event log refresh while it runs, so a second refresh request returns
    /// at once.
    /// </summary>
    public bool IsEventLogUpdating { get; set; }
    /// <summary>
    /// Each name is appended followed by ";" to a list that starts with ";", so every entry sits
    /// between two semicolons, e.g. ";BrateriaProcessService_1;BrateriaMonitorService_1;". Removal
    /// and the event log handler both rely on this delimited form.
    /// </summary>
    private string _serviceNames = ";";

    private bool _canRemoveService;
    private bool _canAddService;

    private RadObservableCollection<EventLogInfo> _eventLogInfos;
    private RadObservableCollection<ServiceServerViewModel> _services;
    /// <summary>
    /// The selected row decides CanRemoveService and which row has its UI enabled.
    /// </summary>
    private ServiceServerViewModel _selectedService;

    private DelegateCommand _removeServiceCommand;
    private DelegateCommand _addServiceCommand;
    private DelegateCommand _addMonitorServiceCommand;
    private DelegateCommand _addClassBuilderServiceCommand;
    private DelegateCommand _stopAllServicesCommand;
    private DelegateCommand _startAllServicesCommand;
    private DelegateCommand _upgradeAllServicesCommand;
    private DelegateCommand _refreshEventLogCommand;

    public ServiceViewModel(
        CoreSettings settings,
        TreeViewItemViewModel parent)
        : base(false, Resources.ServiceView_Title, parent)
    {
        Settings = settings;
        var serviceName = "BrateriaProcessService";
        var serverName = LicenseSettings.ServerName;
        Icon = "/Brateria.Enterprise.Designer;component/Images/a.services.png";
        // This handler is bound to the fixed name "BrateriaProcessService" on the licensed server
        // and is used for the event log refresh.
        _service = new ServiceHandlerLocal(serverName, serviceName);
        // Adding is allowed from the start, while removal stays false until a selection sets it.
        _canAddService = true;
    }

    public bool CanRemoveService
    {
        get => _canRemoveService;

        set
        {
            // Equal values return early, so bindings are not notified when nothing changed.
            if (_canRemoveService == value)
            {
                return;
            }

            _canRemoveService = value;
            OnPropertyChanged(nameof(CanRemoveService));
        }
    }

    public bool CanAddService
    {
        get => _canAddService;

        set
        {
            if (_canAddService == value)
            {
                return;
            }

            _canAddService = value;
            OnPropertyChanged(nameof(CanAddService));
        }
    }

    /// <summary>
    /// Created on first read, and refilled by the event log refresh on the UI thread.
    /// </summary>
    public RadObservableCollection<EventLogInfo> EventLogInfos => _eventLogInfos ??= [];

    /// <summary>
    /// Created on first read. SetEnabledServiceServerView and Timer_Tick read the _services field
    /// directly, and that field stays null until this property has been read once.
    /// </summary>
    public RadObservableCollection<ServiceServerViewModel> Services => _services ??= [];

    public ServiceServerViewModel SelectedService
    {
        get => _selectedService;

        set
        {
            if (_selectedService == value)
            {
                return;
            }

            _selectedService = value;
            OnPropertyChanged(nameof(SelectedService));
            // Recomputes whether removal is allowed and which row is enabled each time the
            // selection changes.
            SetEnabledServiceServerView();
        }
    }

    public bool EnableServiceCheck
    {
        get => _enableServiceCheck;

        set
        {
            // Turning checking on always starts a rebuild from scratch, even when checking is
            // already on. Turning it off only stops the timer.
            if (value)
            {
                try
                {
                    // The name list and the rows are reset together, so no entry from an earlier
                    // rebuild survives.
                    _serviceNames = ";";
                    Services.Clear();
                    var serverName = LicenseSettings.ServerName;
                    var licensedServer = LicenseSettings.Servers.FirstOrDefault(p => p.Name.Equals(serverName, StringComparison.InvariantCultureIgnoreCase));
                    // Without a licence entry for this server, the list stays empty, no timer is
                    // started and _enableServiceCheck keeps its prior value.
                    if (licensedServer == null)
                    {
                        return;
                    }

                    // Loads the stored service records from the database. Each installed service
                    // is matched against them by host name, index and type.
                    var services = new ReportDataHandler(null, null, CancellationToken.None).GetAllServices(Settings.DataBaseSettings);

                    // Lists only services on the local machine whose names carry one of the three
                    // product prefixes, sorted by name.
                    var res = ServiceController.GetServices()
                                               .Where(p => p.ServiceName.StartsWith("BrateriaProcessService")
                                               || p.ServiceName.StartsWith("BrateriaClassbuilderService")
                                               || p.ServiceName.StartsWith("BrateriaMonitorService"))
                                               .OrderBy(p => p.ServiceName)
                                               .ToList();
                    foreach (var sv in res)
                    {
                        Services service = null;
                        var serviceIndex = 0;
                        if (sv.ServiceName.StartsWith("BrateriaProcessService", StringComparison.OrdinalIgnoreCase))
                        {
                            // As for the monitor, a name with no suffix, or a non-numeric one,
                            // gets index 1, so "BrateriaProcessService" maps to index 1.
                            var parts = sv.ServiceName.Split('_');
                            // For "BrateriaProcessService_3" the parts are
                            // "BrateriaProcessService" and "3", so the index is 3.
                            serviceIndex = parts.Length > 1 && int.TryParse(parts[1], out var parsedIndex) ? parsedIndex : 1;
                            // Reuses a stored record for this host, index and type, or creates one
                            // and adds it to the loaded list. A later name with the same index
                            // then finds that record: "BrateriaProcessService" and
                            // "BrateriaProcessService_1" both map to index 1 and share one record.
                            service = services.FirstOrDefault(p => p.HostName.Equals(serverName, StringComparison.InvariantCultureIgnoreCase) && p.ServiceIndex == serviceIndex && p.ServiceType == ServiceTypes.Process);
                            if (service == null)
                            {
                                service = new Services(ServiceTypes.Process) { ServiceIndex = serviceIndex, HostName = serverName };
                                services.Add(service);
                            }

                            service.ServiceType = ServiceTypes.Process;
                        }
                        else if (sv.ServiceName.StartsWith("BrateriaClassbuilderService", StringComparison.OrdinalIgnoreCase))
                        {
                            var parts = sv.ServiceName.Split('_');
                            // Uses the same index rule as the other branches, matched here against
                            // Classifier records.
                            serviceIndex = parts.Length > 1 && int.TryParse(parts[1], out var parsedIndex) ? parsedIndex : 1;
                            service = services.FirstOrDefault(p => p.HostName.Equals(serverName, StringComparison.InvariantCultureIgnoreCase) && p.ServiceIndex == serviceIndex && p.ServiceType == ServiceTypes.Classifier);
                            if (service == null)
                            {
                                service = new Services(ServiceTypes.Classifier) { ServiceIndex = serviceIndex, HostName = serverName };
                                services.Add(service);
                            }

                            service.ServiceType = ServiceTypes.Classifier;
                        }
                        else if (sv.ServiceName.StartsWith("BrateriaMonitorService", StringComparison.OrdinalIgnoreCase))
                        {
                            var parts = sv.ServiceName.Split('_');
                            // A monitor name with no suffix, or a non-numeric one, gets index 1,
                            // so "BrateriaMonitorService" maps to index 1.
                            serviceIndex = parts.Length > 1 && int.TryParse(parts[1], out var parsedIndex) ? parsedIndex : 1;
                            service = services.FirstOrDefault(p => p.HostName.Equals(serverName, StringComparison.InvariantCultureIgnoreCase) && p.ServiceIndex == serviceIndex && p.ServiceType == ServiceTypes.TransferService);
                            if (service == null)
                            {
                                service = new Services(ServiceTypes.TransferService) { ServiceIndex = serviceIndex, HostName = serverName };
                                services.Add(service);
                            }

                            service.ServiceType = ServiceTypes.TransferService;
                        }
                        else
                        {
                            continue;
                        }

                        // The row takes the machine name that the service controller reports,
                        // while the record uses the licensed server name.
                        var ssViewModel = new ServiceServerViewModel(sv.MachineName, sv.ServiceName, service, this);
                        _serviceNames = _serviceNames + sv.ServiceName + ";";
                        Services.Add(ssViewModel);
                    }

                    // The timer is created only when at least one service was found. With none,
                    // _enableServiceCheck is left as it was.
                    if (Services.Any())
                    {
                        // The timer ticks every two seconds on the dispatcher thread, so
                        // Timer_Tick can touch the bound collections directly.
                        _timer = new DispatcherTimer
                        {
                            Interval = new TimeSpan(0, 0, 0, 2)
                        };
                        _timer.Tick += Timer_Tick;
                        _enableServiceCheck = true;
                        _timer.Start();
                        // Loads the event log once right away. The returned task is not awaited,
                        // so the setter returns before the refresh ends.
                        UpdateEventLog();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during the rebuild, including one from the database load or the
                    // service enumeration, is shown as a popup, and the list stays as far as it
                    // got.
                    MessageHandler.SendPopupError(Resources.Message_Error_ServiceEnableCheck_Title, ex.Message);
                }
            }
            else
            {
                _enableServiceCheck = value;
                // Unsubscribing and dropping the timer lets a later enable create a fresh timer
                // without the old handler still attached.
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Tick -= Timer_Tick;
                    _timer = null;
                }
            }
        }
    }

    /// <summary>
    /// Commands are built on first read, and every one except RefreshEventLogCommand can always
    /// execute. RemoveService checks the selection itself.
    /// </summary>
    public DelegateCommand RemoveServiceCommand => _removeServiceCommand ??= new DelegateCommand(p => RemoveService(), p => true);

    /// <summary>
    /// Passes null, so no logon account is configured for the new service.
    /// </summary>
    public DelegateCommand AddServiceCommand => _addServiceCommand ??= new DelegateCommand(p => AddService(null), p => true);

    public DelegateCommand AddMonitorServiceCommand => _addMonitorServiceCommand ??= new DelegateCommand(p => AddMonitorService(), p => true);

    public DelegateCommand AddClassBuilderServiceCommand => _addClassBuilderServiceCommand ??= new DelegateCommand(p => AddClassBuilderService(), p => true);

    public DelegateCommand StopAllServicesCommand => _stopAllServicesCommand ??= new DelegateCommand(p => StopAllServices(), p => true);

    public DelegateCommand StartAllServicesCommand => _startAllServicesCommand ??= new DelegateCommand(p => StartAllServices(), p => true);

    public DelegateCommand UpgradeAllServicesCommand => _upgradeAllServicesCommand ??= new DelegateCommand(p => UpgradeAllServices(), p => true);

    /// <summary>
    /// Enabled whenever a service handler exists, and the constructor always sets one.
    /// </summary>
    public DelegateCommand RefreshEventLogCommand => _refreshEventLogCommand ??= new DelegateCommand(p => UpdateEventLog(), p => _service != null);

    /// <summary>
    /// Creates the next process service and records it in the list and the name string. It
    /// optionally sets the logon account, makes sure an event log source of the same name exists,
    /// and then rebuilds the list through EnableServiceCheck.
    /// </summary>
    public void AddService(string logonName)
    {
        // Make sure that we always start numbering services from 1.
        var template = @"sc create ""{0}"" binPath= ""\""{1}\"" \""{2}\""""";
        // Walks the process rows in name order and bumps the index each time a name ends with the
        // current one, so the first gap is used. With rows _1, _2 and _4, _1 and _2 match, _4 does
        // not end with _3, and the result is _3.
        var serviceIndex = 1;
        foreach (var service in Services.Where(p => p.ServiceType == ServiceTypes.Process).OrderBy(s => s.ServiceName))
        {
            if (service.ServiceName.EndsWith("_" + serviceIndex, StringComparison.OrdinalIgnoreCase))
            {
                serviceIndex++;
            }
        }

        var name = "BrateriaProcessService_" + serviceIndex;
        var assemblyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brateria.Enterprise.Core.Service.exe");
        // For index 2 this yields sc create "BrateriaProcessService_2" binPath=
        // "\"<base>\Brateria.Enterprise.Core.Service.exe\" \"2\"". The escaped quotes keep a path
        // with spaces whole and pass the index as the program's argument.
        var commandToRun = string.Format(template, name, assemblyFile, serviceIndex);
        // Passing the name also appends an sc failure line that sets restarts for this service. An
        // empty result means success.
        var error = ExecuteServiceRequest(commandToRun, name);
        if (string.IsNullOrEmpty(error))
        {
            // The new record carries only its type. The rebuild at the end of this method replaces
            // this row with one paired to a stored or newly built record.
            var model = new ServiceServerViewModel(LicenseSettings.ServerName, name, new Services(ServiceTypes.Process), this);
            Services.Add(model);
            _serviceNames = _serviceNames + name + ";";
            // The account is set only after a successful create, and an empty name or LocalSystem
            // leaves the service's account unchanged.
            if (!string.IsNullOrEmpty(logonName) && !logonName.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
            {
                // Quotes, percent signs and line breaks are stripped from the account before it
                // goes into the quoted obj= value. The empty service name keeps the failure line
                // out of this batch.
                var commandSetUser = $@"sc config ""{name}"" obj= ""{SanitizeCommandValue(logonName)}""";
                ExecuteServiceRequest(commandSetUser, "");
            }
        }
        else
        {
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingService_Title, string.Format(Resources.Message_Error_AddingService, error));
        }

        // Runs whether or not the create succeeded, and registers an Application log source under
        // the service's name.
        if (!EventLog.SourceExists(name))
        {
            EventLog.CreateEventSource(new EventSourceCreationData(name, "Application"));
        }

        // Rebuilds Services from the installed services, which replaces the row added above and
        // creates a new timer.
        EnableServiceCheck = true;
    }

    /// <summary>
    /// Follows the same steps as AddService for the class builder executable, without a logon
    /// account or an event log source.
    /// </summary>
    public void AddClassBuilderService()
    {
        // Make sure that we always start numbering services from 1.
        var template = @"sc create ""{0}"" binPath= ""\""{1}\"" \""{2}\""""";
        var serviceIndex = 1;
        // Uses the same first-gap numbering as AddService, over the Classifier rows.
        foreach (var service in Services.Where(p => p.ServiceType == ServiceTypes.Classifier).OrderBy(s => s.ServiceName))
        {
            if (service.ServiceName.EndsWith("_" + serviceIndex, StringComparison.OrdinalIgnoreCase))
            {
                serviceIndex++;
            }
        }

        var name = "BrateriaClassbuilderService_" + serviceIndex;
        var assemblyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brateria.Enterprise.ClassbuilderBert.Service.exe");
        var commandToRun = string.Format(template, name, assemblyFile, serviceIndex);
        var error = ExecuteServiceRequest(commandToRun, name);
        if (string.IsNullOrEmpty(error))
        {
            var model = new ServiceServerViewModel(LicenseSettings.ServerName, name, new Services(ServiceTypes.Classifier), this);
            Services.Add(model);
            _serviceNames = _serviceNames + name + ";";
        }
        else
        {
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingService_Title, string.Format(Resources.Message_Error_AddingService, error));
        }

        EnableServiceCheck = true;
    }

    /// <summary>
    /// Follows the same steps for the monitor executable, and its new record also gets the chosen
    /// ServiceIndex.
    /// </summary>
    public void AddMonitorService()
    {
        var template = @"sc create ""{0}"" binPath= ""\""{1}\"" \""{2}\""""";
        var serviceIndex = 1;
        foreach (var service in Services.Where(p => p.ServiceType == ServiceTypes.TransferService).OrderBy(s => s.ServiceName))
        {
            // This test uses Contains, so any name holding "_1", such as one ending in "_12", also
            // counts for index 1.
            if (service.ServiceName.Contains("_" + serviceIndex))
            {
                serviceIndex++;
            }
        }

        var name = "BrateriaMonitorService_" + serviceIndex;
        var assemblyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brateria.Enterprise.Monitor.Service.exe");
        var commandToRun = string.Format(template, name, assemblyFile, serviceIndex);
        var error = ExecuteServiceRequest(commandToRun, name);
        if (string.IsNullOrEmpty(error))
        {
            var model = new ServiceServerViewModel(LicenseSettings.ServerName, name, new Services(ServiceTypes.TransferService) { ServiceIndex = serviceIndex }, this);
            Services.Add(model);
            _serviceNames = _serviceNames + name + ";";
        }
        else
        {
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingService_Title, string.Format(Resources.Message_Error_AddingService, error));
        }

        EnableServiceCheck = true;
    }

    /// <summary>
    /// Deletes the selected service after a confirmation, and stops it first if it is running. The
    /// row and the name entry are removed only when sc delete reports no error.
    /// </summary>
    private void RemoveService()
    {
        if (SelectedService == null)
        {
            return;
        }

        if (!MessageHandler.SendConfirm(Resources.ServiceView_Title, Resources.ServiceView_RemoveService))
        {
            return;
        }

        if (SelectedService.ServiceRunning)
        {
            SelectedService.StopService(false);
        }

        var template = @"sc delete ""{0}""";
        var commandToRun = string.Format(template, SelectedService.ServiceName);
        // The empty service name keeps the sc failure line out of the batch for a service that is
        // being removed.
        var error = ExecuteServiceRequest(commandToRun, "");
        if (string.IsNullOrEmpty(error))
        {
            // Replacing "name;" with ";" keeps the delimited form. Removing the second entry from
            // ";BrateriaProcessService_1;BrateriaProcessService_2;" gives
            // ";BrateriaProcessService_1;;".
            _serviceNames = _serviceNames.Replace(SelectedService.ServiceName + ";", ";");
            Services.Remove(SelectedService);
            // Clearing the selection runs SetEnabledServiceServerView, which disables every row's
            // UI and sets CanRemoveService to true. The next line then forces CanRemoveService
            // back to false.
            SelectedService = null;
            CanRemoveService = false;
        }
        else
        {
            MessageHandler.SendPopupError(Resources.Message_Error_ProcessingService_Title, string.Format(Resources.Message_Error_RemovingService, error));
        }
    }

    /// <summary>
    /// Tries to stop every running row and reports one summary. A single failed stop turns the
    /// summary into an error popup, but the loop still tries the rest.
    /// </summary>
    private void StopAllServices()
    {
        var isOk = true;
        foreach (var service in Services)
        {
            if (service.ServiceRunning && !service.StopService(false))
            {
                isOk = false;
            }
        }

        if (isOk)
        {
            MessageHandler.SendPopupMessage(Resources.Message_StopService_Title, Resources.Message_StopService);
        }
        else
        {
            MessageHandler.SendPopupError(Resources.Message_Error_StopService_Title, Resources.Message_Error_StopService_NotAllStopped);
        }
    }

    /// <summary>
    /// Tries to start every stopped row. Any failed start turns the summary into an error popup.
    /// </summary>
    private void StartAllServices()
    {
        var isOk = true;
        foreach (var service in Services)
        {
            if (!service.ServiceRunning && !service.StartService(false))
            {
                isOk = false;
            }
        }

        if (isOk)
        {
            MessageHandler.SendPopupMessage(Resources.Message_StartService_Title, Resources.Message_StartService);
        }
        else
        {
            MessageHandler.SendPopupError(Resources.Message_Error_StartService_Title, Resources.Message_Error_StartService_NotAllStarted);
        }
    }

    /// <summary>
    /// Replaces each legacy CEImportService_n with a BrateriaProcessService_n: it stops the old
    /// service, reads its logon account, creates the new service with the same index and account,
    /// then deletes the old one. An error for one service is shown and the loop moves on. A final
    /// summary reports full, partial or no success.
    /// </summary>
    private void UpgradeAllServices()
    {
        if (!MessageHandler.SendConfirm("Upgrade all services", "Are you sure you want to upgrade all services? The existing services will be duplicated to new Brateria version and deleted. New services will require their password to be set."))
        {
            return;
        }

        // Find all services that start with CEImportService_
        var sourceServices = ServiceController.GetServices()
            .Where(p => p.ServiceName.StartsWith("CEImportService_"))
            .OrderBy(p => p.ServiceName)
            .ToList();

        if (!sourceServices.Any())
        {
            MessageHandler.SendPopupMessage("Services", "No CEImportService services found to upgrade.");
            return;
        }

        var allUpgradesSuccessful = true;
        var upgradedServices = new List<string>();

        foreach (var service in sourceServices)
        {
            try
            {
                // Stop the existing service if it's running
                if (service.Status == ServiceControllerStatus.Running)
                {
                    try
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.SendPopupError("Upgrade Error", $"Failed to stop service {service.ServiceName}: {ex.Message}");
                        allUpgradesSuccessful = false;
                        continue;
                    }
                }

                // Extract the service index
                var serviceName = service.ServiceName;
                var parts = serviceName.Split('_');
                if (parts.Length == 0 || string.IsNullOrEmpty(parts[^1]))
                {
                    MessageHandler.SendPopupError("Upgrade Error", $"Could not extract service index from {serviceName}");
                    allUpgradesSuccessful = false;
                    continue;
                }

                // The index is the text after the last underscore, kept as a string and not
                // parsed. "CEImportService_3" becomes "BrateriaProcessService_3" with argument
                // "3". A name ending in "_" is rejected above.
                var serviceIndex = parts[^1];

                // Get the logon name from the original service
                string logonName = null;
                try
                {
                    var originalService = new ServiceHandlerLocal(LicenseSettings.ServerName, serviceName);
                    // The account is read before the old service is deleted, because it is copied
                    // to the new service.
                    logonName = originalService.ServiceLogonName;
                }
                catch (Exception ex)
                {
                    MessageHandler.SendPopupError("Upgrade Warning", $"Could not retrieve logon name for {serviceName}: {ex.Message}. Will use LocalSystem.");
                    // Falling back to LocalSystem means the sc config step below is skipped.
                    logonName = "LocalSystem";
                }

                // Create new service
                var template = @"sc create ""{0}"" binPath= ""\""{1}\"" \""{2}\""""";
                var newServiceName = $"BrateriaProcessService_{serviceIndex}";
                var assemblyFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brateria.Enterprise.Core.Service.exe");
                var commandToRun = string.Format(template, newServiceName, assemblyFile, serviceIndex);
                // Passing the new name adds the failure restart line, as in AddService.
                var error = ExecuteServiceRequest(commandToRun, newServiceName);

                if (string.IsNullOrEmpty(error))
                {
                    // Add to UI
                    var model = new ServiceServerViewModel(
                        LicenseSettings.ServerName,
                        newServiceName,
                        new Services(ServiceTypes.Process),
                        this);

                    // The row is added to the UI right away, although the rebuild after the loop
                    // replaces the whole list.
                    Services.Add(model);
                    _serviceNames = _serviceNames + newServiceName + ";";

                    // Create event log source
                    if (!EventLog.SourceExists(newServiceName))
                    {
                        EventLog.CreateEventSource(new EventSourceCreationData(newServiceName, "Application"));
                    }

                    // Set the same logon name as the original service
                    if (!string.IsNullOrEmpty(logonName) && !logonName.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
                    {
                        var commandSetUser = $@"sc config ""{newServiceName}"" obj= ""{SanitizeCommandValue(logonName)}""";
                        ExecuteServiceRequest(commandSetUser, "");
                    }

                    // The service counts as upgraded once the new service exists, even if deleting
                    // the old one fails below.
                    upgradedServices.Add($"{service.ServiceName} -> {newServiceName}");

                    // Delete the old service
                    var deleteTemplate = @"sc delete ""{0}""";
                    var deleteCommand = string.Format(deleteTemplate, service.ServiceName);
                    var deleteError = ExecuteServiceRequest(deleteCommand, "");

                    if (!string.IsNullOrEmpty(deleteError))
                    {
                        // A failed delete is only a warning and does not clear
                        // allUpgradesSuccessful.
                        MessageHandler.SendPopupError("Upgrade Warning", $"New service created but failed to remove old service {service.ServiceName}: {deleteError}");
                    }
                }
                else
                {
                    MessageHandler.SendPopupError("Upgrade Error", $"Failed to create new service for {service.ServiceName}: {error}");
                    allUpgradesSuccessful = false;
                }
            }
            catch (Exception ex)
            {
                MessageHandler.SendPopupError("Upgrade Error", $"Error upgrading service {service.ServiceName}: {ex.Message}");
                allUpgradesSuccessful = false;
            }
            finally
            {
                // Each listed controller is disposed after its pass, whatever the outcome.
                service?.Dispose();
            }
        }

        // Refresh the service check
        EnableServiceCheck = true;

        // Show summary message
        if (allUpgradesSuccessful && upgradedServices.Any())
        {
            // Full success needs no error and at least one upgrade. With errors but some upgrades,
            // the list is shown as partial. Otherwise nothing was upgraded.
            var servicesList = string.Join("\n", upgradedServices);
            MessageHandler.SendPopupMessage("Services Upgraded", $"All services upgraded successfully:\n\n{servicesList}\n\nNote: You may need to set passwords for services that don't run as LocalSystem.");
        }
        else if (upgradedServices.Any())
        {
            var servicesList = string.Join("\n", upgradedServices);
            MessageHandler.SendPopupError("Partial Upgrade", $"Some services were upgraded but there were errors:\n\n{servicesList}\n\nPlease check the individual error messages above.");
        }
        else
        {
            MessageHandler.SendPopupError("Upgrade Failed", "No services were successfully upgraded. Please check the error messages above.");
        }
    }

    /// <summary>
    /// Removes double quotes, percent signs and line breaks, so the value cannot end its quoted sc
    /// argument, be read as a batch variable or start another batch line. Null and empty come back
    /// unchanged.
    /// </summary>
    private static string SanitizeCommandValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return new string(value.Where(ch => ch != '"' && ch != '%' && ch != '\r' && ch != '\n').ToArray());
    }

    /// <summary>
    /// Runs one sc command through a temporary batch file and returns an empty string on success or
    /// the error text otherwise. Callers treat any non-empty result as failure. The batch path is
    /// fixed, so calls share one file, and each call deletes it before and after use.
    /// </summary>
    internal string ExecuteServiceRequest(string commandToRun, string nameService)
    {
        if (string.IsNullOrEmpty(commandToRun))
        {
            // An empty command counts as success without running anything.
            return "";
        }

        var outPut = "";
        var stdOutput = new StringBuilder();
        var fileCommand = Path.Combine(Settings.FolderSettings.TempFolder, "cmdService.bat");
        // A leftover file that cannot be deleted stops the request before a new one is written.
        if (File.Exists(fileCommand) && !DeleteFile(fileCommand))
        {
            return "Error removing the batch process file";
        }

        var content = new StringBuilder();
        content.AppendLine(commandToRun);
        if (!string.IsNullOrEmpty(nameService))
        {
            // Sets the service to restart after 1000 ms on each of its first three failures, and
            // resets the failure count after 86400 seconds.
            content.AppendLine(@"SC failure " + nameService + " reset= 86400 actions= restart/1000/restart/1000/restart/1000");
        }

        File.WriteAllText(fileCommand, content.ToString());
        using (var pSvrPackageFile = new Process())
        {
            // UseShellExecute must be false for standard output to be redirected, and the window
            // stays hidden.
            pSvrPackageFile.StartInfo.UseShellExecute = false;
            pSvrPackageFile.StartInfo.CreateNoWindow = true;
            pSvrPackageFile.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pSvrPackageFile.StartInfo.RedirectStandardOutput = true;
            pSvrPackageFile.StartInfo.FileName = fileCommand;
            // Output lines are collected into stdOutput from a worker thread. A null Data at the
            // end of the stream adds an empty line.
            pSvrPackageFile.OutputDataReceived += (sender, args) => stdOutput.AppendLine(args.Data);

            try
            {
                pSvrPackageFile.Start();
                pSvrPackageFile.BeginOutputReadLine();
                // Waits at most five seconds. A batch still running after that is treated as a
                // failure below.
                pSvrPackageFile.WaitForExit(5000);
            }
            catch (Exception exp)
            {
                UpdateWindow("Error: " + exp.Message);
                outPut = exp.Message;
            }

            // HasExited is tested first, so ExitCode is read only from a finished process. The
            // captured output then becomes the error text, while a start exception has already set
            // outPut and is kept.
            if (string.IsNullOrEmpty(outPut) && (!pSvrPackageFile.HasExited || pSvrPackageFile.ExitCode != 0))
            {
                UpdateWindow("Error: " + stdOutput);
                outPut = stdOutput.ToString();
            }
        }

        // The file is deleted whatever the outcome, so the next request starts without a leftover.
        // The result of the delete is ignored here.
        DeleteFile(fileCommand);
        return outPut;
    }

    /// <summary>
    /// Returns false instead of throwing when the file cannot be deleted. File.Delete does not
    /// throw for a missing file.
    /// </summary>
    private bool DeleteFile(string filename)
    {
        try
        {
            File.Delete(filename);
            return true;
        }
        catch (Exception exp)
        {
            UpdateWindow("Error: " + exp.Message);
            return false;
        }
    }

    /// <summary>
    /// Allows removal of any selected row except the bare "BrateriaProcessService", and enables the
    /// UI of the selected row only.
    /// </summary>
    private void SetEnabledServiceServerView()
    {
        try
        {
            if (_selectedService != null)
            {
                // The ordinal, case-sensitive comparison blocks removal only for the exact name
                // "BrateriaProcessService" without a suffix.
                CanRemoveService = "BrateriaProcessService" != _selectedService.ServiceName;
            }
            else
            {
                // With nothing selected, removal is shown as allowed. RemoveService itself returns
                // early when nothing is selected.
                CanRemoveService = true;
            }

            // If Services was never read, _services is null here, so the loop throws and the empty
            // catch below absorbs it.
            foreach (var vm in _services)
            {
                if (_selectedService == null)
                {
                    vm.EnableUI = false;
                }
                else
                {
                    vm.EnableUI = _selectedService == vm;
                }
            }
        }
        catch (Exception)
        {
            // Do nothing.
        }
    }

    /// <summary>
    /// Stops the timer during the pass and restarts it afterwards, so ticks do not stack up while
    /// rows are being processed.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e)
    {
        // Checking may have been turned off after this tick was queued.
        if (_timer == null)
        {
            return;
        }

        _timer.Stop();
        try
        {
            foreach (var vm in _services)
            {
                // The returned task is not awaited, so each update runs in the background and the
                // loop and the timer restart do not wait for it.
                UpdateService(vm);
            }
        }
        catch (Exception ex)
        {
            MessageHandler.SendError(ex.Message);
        }

        _timer.Start();
    }

    /// <summary>
    /// Refreshes one row's data on the thread pool, and skips the row while a previous update of it
    /// still runs. The Progress instance is created on the calling thread, so its reports reach
    /// UpdateWindow through that thread's synchronization context.
    /// </summary>
    private async Task UpdateService(ServiceServerViewModel vm)
    {
        if (vm.IsServiceStateUpdating)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        var progress = new Progress<object>(data => UpdateWindow(data));
        try
        {
            await Task.Run(() => vm.UpdateAll(cts.Token, progress), cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Ignore.
        }
        catch (Exception ex)
        {
            UpdateWindow("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Follows the same pattern for the event log: it skips while a refresh runs, and otherwise
    /// runs the worker on the thread pool.
    /// </summary>
    private async Task UpdateEventLog()
    {
        if (IsEventLogUpdating)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        var progress = new Progress<object>(data => UpdateWindow(data));
        try
        {
            await Task.Run(() => UpdateEventLog(cts.Token, progress), cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Ignore.
        }
        catch (Exception ex)
        {
            UpdateWindow("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs off the UI thread. It hands the current name list to the handler and reloads its
    /// entries, then replaces EventLogInfos through the dispatcher, because that collection is
    /// bound to the view.
    /// </summary>
    private void UpdateEventLog(CancellationToken cancellationToken, IProgress<object> progress)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IsEventLogUpdating = true;
        try
        {
            // The handler receives the name string in the delimited form described on
            // _serviceNames.
            _service.ServiceNames = _serviceNames;
            _service.RefreshEventLogs();
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                EventLogInfos.Clear();
                EventLogInfos.AddRange(_service.EventLogInfos);
            });
            progress.Report(this);
        }
        finally
        {
            // Cleared in finally, so a failing refresh does not block later ones.
            IsEventLogUpdating = false;
        }
    }

    /// <summary>
    /// Raises change notifications for the row properties that a background update may have
    /// changed, so the bindings reread them. Data of any other type, strings included, matches no
    /// case and is ignored.
    /// </summary>
    private void UpdateWindow(object data)
    {
        switch (data)
        {
            case ServiceServerViewModel model:
            {
                var svm = model;
                svm.OnPropertyChanged("ServiceStateString");
                svm.OnPropertyChanged("ServiceLogonName");
                svm.OnPropertyChanged(nameof(ServiceServerViewModel.ServiceStartMode));
                svm.OnPropertyChanged(nameof(ServiceServerViewModel.ServiceName));
                svm.OnPropertyChanged(nameof(ServiceServerViewModel.ServiceStopped));
                svm.OnPropertyChanged(nameof(ServiceServerViewModel.ServiceRunning));
                break;
            }

            // An event log entry only raises a change for the name EventLogInfo on this view
            // model.
            case EventLogInfo:
                OnPropertyChanged(nameof(EventLogInfo));
                break;
        }
    }
}
