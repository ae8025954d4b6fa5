/*
 * Backs the service log page. On the first render it checks that the user may view the Monitor
 * module or is a global admin, loads and sorts the services, and preselects one named by the query
 * string. Choosing a service resolves a log file path, registers that path as a key in the
 * worker's Logs list and subscribes LogUpdated to the worker's event. Each event copies the
 * worker's text for that key into LogText and re-renders, and after each render the text area is
 * scrolled to the bottom while AutoScrollToBottom is set. Switching services, a changed path and
 * disposal remove the old key from the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Services;
using Serilog;

namespace Brateria.Enterprise.Portal.Pages
{
    using Services = Brateria.Enterprise.Common.Structures.Services;

    public class MonitorLogModel : CompBase<MonitorList>
    {
        [Inject] IServiceScopeFactory ScopeFactory { get; set; } = default!;
        [Inject] IMonitorLogWorker MonitorLogWorker { get; set; } = default!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
        [CascadingParameter] Task<AuthenticationState>? AuthenticationStateTask { get; set; } = default!;
        [SupplyParameterFromQuery(Name = "service")]
        public string? ServiceQueryParameter { get; set; }
        /// <summary>
        /// Captured by the text area when the page renders, so it holds a usable element only from
        /// the first after-render call on.
        /// </summary>
        protected ElementReference LogWindow;
        protected string? LogText { get; set; }
        protected List<Services>? Services { get; set; }
        protected List<string>? ServiceColl { get; set; }
        protected string? SelectedService { get; set; }
        /// <summary>
        /// Null means no service matched the selection, and an empty string means the matched
        /// service has no LogFolder.
        /// </summary>
        protected string? ActiveLogFileName { get; private set; }
        protected bool AutoScrollToBottom { get; set; } = true;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                LogDebug($"Start MonitorLog OnAfterRenderAsync");
                try
                {
                    var authstate = await AuthenticationStateTask!;
                    var user = authstate.User;
                    // Each lookup gets its own scope, so each scoped service is disposed as soon
                    // as its call returns.
                    using (var scope = ScopeFactory.CreateScope())
                    {
                        var svcsecurity = scope.ServiceProvider.GetService<SecurityService>();
                        var claimsgrp = await svcsecurity!.LoadClaims(user);
                        // Without Monitor view rights or global admin the exception goes to the
                        // catch below, which logs it and shows an error message, and Services
                        // stays null.
                        if (!(claimsgrp.HasModuleView(Modules.Monitor) || claimsgrp.HasGlobalAdmin()))
                            throw new System.UnauthorizedAccessException();
                    }
                    using (var scope = ScopeFactory.CreateScope())
                    {
                        var monitorService = scope.ServiceProvider.GetService<IMonitorService>();
                        this.Services = await monitorService!.GetAllServices();
                        // Sorted by ServiceType first and DisplayName second, and ServiceColl
                        // keeps this order for the select options.
                        this.Services = this.Services.OrderBy(s => s.ServiceType)
                                                     .ThenBy(s => s.DisplayName)
                                                     .ToList();
                    }
                    this.ServiceColl = this.Services.Select(p => p.DisplayName).ToList();

                    // Handle query parameter to auto-select service
                    if (!string.IsNullOrWhiteSpace(ServiceQueryParameter))
                    {
                        // The query value matches either the display name or
                        // HostName_ServiceIndex, both ignoring case. For host H1 and index 2,
                        // service=h1_2 selects it, and with no match nothing is selected.
                        var serviceToSelect = Services.FirstOrDefault(s =>
                            s.DisplayName.Equals(ServiceQueryParameter, StringComparison.OrdinalIgnoreCase) ||
                            $"{s.HostName}_{s.ServiceIndex}".Equals(ServiceQueryParameter, StringComparison.OrdinalIgnoreCase)
                        );

                        if (serviceToSelect != null)
                        {
                            ShowServiceLog(serviceToSelect.DisplayName);
                        }
                    }

                    // Changes made in OnAfterRenderAsync do not re-render by themselves, so the
                    // loaded list needs this call to appear.
                    StateHasChanged();

                    LogDebug($"End MonitorLog OnAfterRenderAsync");
                }
                catch (Exception e)
                {
                    LogError(e, "MonitorLog initialization failed");
                    SendError("Message_Error_MonitorLog_Initializing");
                }
            }
            // This runs after every render, not only the first, so each log update that re-renders
            // also scrolls. It runs even when initialization failed.
            if (AutoScrollToBottom)
            {
                await JSRuntime.InvokeVoidAsync("scrollToBottom", LogWindow);
            }
        }

        protected bool ShowServiceLog(string service)
        {
            // The old path's entry is dropped first, so the list no longer holds a key for the
            // previously shown service.
            RemoveLogFileFromWorker(ActiveLogFileName);

            LogDebug($"Show ServiceLog");
            this.SelectedService = service;
            UpdateActiveLogFileName();

            if (!string.IsNullOrWhiteSpace(ActiveLogFileName))
            {
                // An empty entry is added only when the key is absent, so choosing the same
                // service again does not duplicate it.
                if (!MonitorLogWorker.Logs.Any(p => p.Key is not null && p.Key.Equals(ActiveLogFileName)))
                    MonitorLogWorker.Logs.Add(new KeyValuePair<string, string>(ActiveLogFileName, ""));
                // Unsubscribing first keeps the handler attached once, however often a service is
                // chosen.
                MonitorLogWorker.OnLogUpdated -= LogUpdated;
                MonitorLogWorker.OnLogUpdated += LogUpdated;
            }
            else if (ActiveLogFileName == string.Empty)
            {
                // LogFolder is null or empty - service doesn't have log configuration
                LogText = "LogFolder is not configured for this service.\n\nMonitor and ClassBuilder services require the LogFolder to be set in the database.\nPlease ensure the service has been started at least once to initialize the LogFolder.";
                StateHasChanged();
            }
            else
            {
                // Service not found or not selected
                LogText = "Service not found or not selected.";
                StateHasChanged();
            }
            return true;
        }

        private void LogUpdated()
        {
            LogDebug($"LogUpdated");
            // The path is resolved again on every update. After the date changes or a newer file
            // appears, the old key is removed and the new one is used.
            UpdateActiveLogFileName();

            if (!string.IsNullOrWhiteSpace(ActiveLogFileName))
            {
                // A missing key, as right after a path change, is only added here. The text stays
                // as it is until the next update.
                if (!MonitorLogWorker.Logs.Any(p => p.Key is not null && p.Key.Equals(ActiveLogFileName)))
                {
                    MonitorLogWorker.Logs.Add(new KeyValuePair<string, string>(ActiveLogFileName, ""));
                }
                else
                {
                    this.LogText = MonitorLogWorker.Logs.First(p => p.Key is not null && p.Key.Equals(ActiveLogFileName)).Value;
                    // InvokeAsync queues the re-render on the renderer's context, so the worker
                    // may raise its event from another thread.
                    InvokeAsync(StateHasChanged);
                }
            }
            else
            {
                // Also shown for a service without a LogFolder, because an empty path counts as
                // blank here.
                this.LogText = "No service selected";
                InvokeAsync(StateHasChanged);
            }
        }

        private void UpdateActiveLogFileName()
        {
            var logFileName = ResolveActiveLogFileName();

            // Paths that differ only in case count as the same, so the entry is kept.
            if (string.Equals(ActiveLogFileName, logFileName, StringComparison.OrdinalIgnoreCase))
                return;

            RemoveLogFileFromWorker(ActiveLogFileName);
            ActiveLogFileName = logFileName;
        }

        private void RemoveLogFileFromWorker(string? logFileName)
        {
            if (!string.IsNullOrWhiteSpace(logFileName))
            {
                MonitorLogWorker.Logs.RemoveAll(p => p.Key is not null && p.Key.Equals(logFileName, StringComparison.OrdinalIgnoreCase));
            }
        }

        private string? ResolveActiveLogFileName()
        {
            // Display names match case-sensitively here. Services being null or having no match
            // gives null.
            var service = Services?.FirstOrDefault(p => p.DisplayName.Equals(SelectedService));
            if (service == null)
                return null;

            // Check if LogFolder is available
            if (string.IsNullOrWhiteSpace(service.LogFolder))
            {
                LogDebug($"LogFolder is null or empty for service {service.DisplayName} (Type: {service.ServiceType})");
                return string.Empty;
            }

            // Local time sets both the month folder and the date in the file name.
            var date = DateTime.Now;
            var fileName = GetLogFileName(service, date);
            // For a Process service with index 2 on host H1 the path is
            // LogFolder/H1/yyyyMM/Svc_2_H1_yyyyMMdd.txt, always built from the first prefix.
            var filePath = Path.Combine(service.LogFolder, service.HostName, date.ToString("yyyyMM"), fileName);

            if (File.Exists(filePath))
                return filePath;

            // When the expected file is absent, the newest matching file is used. With none found,
            // the expected path is returned even though it does not exist yet.
            return GetMostRecentLogFilePath(service) ?? filePath;
        }

        private static string? GetMostRecentLogFilePath(Services service)
        {
            var serviceLogFolder = Path.Combine(service.LogFolder!, service.HostName);
            if (!Directory.Exists(serviceLogFolder))
                return null;

            var prefixes = GetLogFileNamePrefixes(service);

            try
            {
                // The query is lazy, but FirstOrDefault runs it inside the try, so errors during
                // enumeration are caught. Both prefix spellings are searched in every subfolder,
                // newest name date first, then newest write time.
                return prefixes.SelectMany(prefix => Directory.EnumerateFiles(serviceLogFolder, $"{prefix}_*.txt", SearchOption.AllDirectories))
                               .Select(path => new FileInfo(path))
                               .DistinctBy(file => file.FullName)
                               .OrderByDescending(GetLogFileDate)
                               .ThenByDescending(file => file.LastWriteTimeUtc)
                               .FirstOrDefault()
                               ?.FullName;
            }
            catch(IOException)
            {
                // An unreadable folder gives null, and the caller falls back to the expected path.
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static DateTime GetLogFileDate(FileInfo file)
        {
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file.Name);
            // The date is the text after the last underscore, so underscores in the host name do
            // not matter. A name without a parseable yyyyMMdd date sorts by its last write time
            // instead.
            var separatorIndex = fileNameWithoutExtension.LastIndexOf('_');
            if (separatorIndex >= 0 &&
                DateTime.TryParseExact(fileNameWithoutExtension[(separatorIndex + 1)..],
                                       "yyyyMMdd",
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None,
                                       out var parsed))
            {
                return parsed;
            }

            return file.LastWriteTimeUtc;
        }

        /// <summary>
        /// Only the first prefix, the one with an underscore before the index, names the expected
        /// file.
        /// </summary>
        private static string GetLogFileName(Services service, DateTime date) =>
            $"{GetLogFileNamePrefixes(service)[0]}_{date:yyyyMMdd}.txt";

        /// <summary>
        /// Each type has two spellings, with and without an underscore before the index. Types not
        /// listed use the Process prefixes.
        /// </summary>
        private static string[] GetLogFileNamePrefixes(Services service) => service.ServiceType switch
        {
            ServiceTypes.Process =>
            [
                $"Svc_{service.ServiceIndex}_{service.HostName}",
                $"Svc{service.ServiceIndex}_{service.HostName}",
            ],
            ServiceTypes.Monitor =>
            [
                $"SvcMonitor_{service.ServiceIndex}_{service.HostName}",
                $"SvcMonitor{service.ServiceIndex}_{service.HostName}",
            ],
            ServiceTypes.Classifier =>
            [
                $"SvcClass_{service.ServiceIndex}_{service.HostName}",
                $"SvcClass{service.ServiceIndex}_{service.HostName}",
            ],
            _ =>
            [
                $"Svc_{service.ServiceIndex}_{service.HostName}",
                $"Svc{service.ServiceIndex}_{service.HostName}",
            ],
        };

        protected override void Dispose(bool disposing)
        {
            if (isDisposed) return;

            LogInfo("Dispose MonitorLog");

            base.Dispose(disposing);
            if (disposing)
            {
                // Detaching the handler and removing the entry leaves the worker with no reference
                // to this page and no key for its file.
                MonitorLogWorker.OnLogUpdated -= LogUpdated;
                RemoveLogFileFromWorker(ActiveLogFileName);
                isDisposed = true;
            }
        }
    }
}
