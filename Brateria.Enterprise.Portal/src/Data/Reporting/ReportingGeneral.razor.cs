/*
 * Backs a reporting page that searches processes, tracks one chosen process in ProcessId, and
 * downloads its log trace, shows its history or re-enables its download. Each operation opens its
 * own service scope to resolve ReportingService and passes the ClaimsGroup along. Failures are
 * caught, logged through LogError and shown through SendError rather than thrown. The hosting
 * component assigns the callbacks and Localize after construction, and SearchProcesses or
 * OnSelectSearchResult should set ProcessId before the per-process actions run. Dispose clears the
 * callbacks so that later null-conditional calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Microsoft.Identity.Web;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common;
using Microsoft.Extensions.Localization;
using LogTracer = Brateria.Enterprise.Portal.Data.Monitor.LogTracer;
using LogTraceFile = Brateria.Enterprise.Portal.Data.Monitor.LogTracer.LogTraceFile;

namespace Brateria.Enterprise.Portal.Data.Reporting;

public class ReportingGeneralViewModel : IDisposable
{
    /// <summary>
    /// Makes Dispose run its clearing step only once.
    /// </summary>
    private bool _isDisposed;
    /// <summary>
    /// Target of DownloadLog, ShowHistory and EnableDownload; stays 0 until a search with a process
    /// id or a single selection sets it.
    /// </summary>
    public int ProcessId { get; set; }
    public ReportingGeneralSearchCriteria SearchCriteria { get; } = new();
    public IEnumerable<ExternalProcessInfo> SelectedSearchResults { get; set; } = Enumerable.Empty<ExternalProcessInfo>();
    private IServiceScopeFactory ScopeFactory { get; set; } = default!;
    private ModalService ModalService { get; set; } = default!;
    internal SpinnerService SpinnerService { get; set; } = default!;
    /// <summary>
    /// These delegates are set by the hosting component, not the constructor; every call goes
    /// through ?.Invoke, so an unset or cleared one is skipped silently.
    /// </summary>
    internal Action StateHasChanged { get; set; } = default!;
    internal Action<string, string, string[]?> SendMessageAction { get; set; } = default!;
    internal Action<string, string, string[]?> SendErrorAction { get; set; } = default!;
    internal Action<string, string[]?> LogInfo { get; set; } = default!;
    internal Action<string, string[]?> LogDebug { get; set; } = default!;
    internal Action<string, string[]?, Exception> LogError { get; set; } = default!;
    /// <summary>
    /// GetTranslation reads this without a null check, so it must be assigned before any message is
    /// built.
    /// </summary>
    internal IStringLocalizer<ReportingGeneral> Localize { get; set; } = default!;

    /// <summary>
    /// Passed to every ReportingService call; DownloadLog also checks HasGlobalAdmin() on it.
    /// </summary>
    private ClaimsGroup ClaimsGroup { get; set; } = default!;

    internal bool IsHistoryDialogVisible { get; set; } = false;
    /// <summary>
    /// Filled by ShowHistory with the steps of the current ProcessId.
    /// </summary>
    internal IEnumerable<StatsProcessStep>? HistoryProcessSteps { get; set; }

    public ReportingGeneralViewModel(ClaimsGroup cg, ModalService modalService, IServiceScopeFactory scopeFactory)
    {
        ModalService = modalService;
        ScopeFactory = scopeFactory;

        ClaimsGroup = cg;
    }

    /// <summary>
    /// Resolves the service in a scope that ends with this call. If the criteria carry a process
    /// id, it becomes ProcessId before searching. On any failure the error is reported and an empty
    /// page with zero records and pages is returned.
    /// </summary>
    public async Task<PagedResult<ExternalProcessInfo>> SearchProcesses(int page, int pageSize)
    {
        try
        {
            using var scope = this.ScopeFactory.CreateScope();
            var reportingService = scope.ServiceProvider.GetService<ReportingService>();
            // A missing service throws so that the catch below handles it like any other failure.
            if (reportingService == null) throw new Exception();
            
            if (SearchCriteria.ProcessId is not null)
            {
                ProcessId = SearchCriteria.ProcessId.Value;
            }

            return await reportingService.SearchStatsProcesses(ClaimsGroup, SearchCriteria, page, pageSize);
        }
        catch (Exception ex)
        {
            LogError?.Invoke("Error SearchProcesses", null, ex);
            // A null literal binds to the string[] overload, so the message carries no parameters.
            SendError(GetTranslation("Error_SearchDescription"), null);
            return new PagedResult<ExternalProcessInfo> { Items = new List<ExternalProcessInfo>(), TotalRecords = 0, TotalPages = 0 };
        }
    }

    /// <summary>
    /// A null selection becomes empty. SingleOrDefault gives null for no items and throws for more
    /// than one, so only a single selection updates ProcessId; an empty one keeps the previous
    /// value.
    /// </summary>
    public void OnSelectSearchResult(IEnumerable<ExternalProcessInfo>? items)
    {
        SelectedSearchResults = items ?? Enumerable.Empty<ExternalProcessInfo>();
        var selected = SelectedSearchResults.SingleOrDefault();
        if (selected is null)
        {
            return;
        }
        
        ProcessId = selected.ProcessId;
        // Written back to the criteria so the next search filters on this process.
        SearchCriteria.ProcessId = selected.ProcessId;
    }

    /// <summary>
    /// Builds a text trace of the log files for ProcessId and streams it to the browser. Returns
    /// true in every case; failures are only reported.
    /// </summary>
    public async Task<bool> DownloadLog(IJSRuntime js)
    {
        try
        {
            using var scope = this.ScopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetService<ReportingService>();
            if (svc == null) throw new Exception();
            // Reverses the order that GetAllStatsProcessStepsDesc returns, so the list below gains
            // entries in the opposite order.
            var res = (await svc.GetAllStatsProcessStepsDesc(ClaimsGroup, ProcessId)).Reverse();
            var logRootFolder = await svc.GetStatsProcessLogFolder(ProcessId);
            var tracer = new LogTracer(logRootFolder);
            var services = new List<LogTraceFile>();
            foreach (var step in res)
            {
                // Takes only users containing "\service_" in any letter case, and adds one entry
                // per host, service and start day; three steps by the same user on one day give
                // one entry, on two days give two.
                if (step.User != null && step.User.ToLower().Contains("\\service_") && !services.Any(p => step.User.Equals(p.Host + "\\" + p.Service) && p.Date.Equals(step.StartProcessTime!.Value.ToString("yyyyMMdd"))))
                {
                    // Host is the text before the first backslash and Service the text after it.
                    services.Add(new LogTraceFile
                    {
                        Host = step.User.Split('\\')[0],
                        Service = step.User.Split('\\')[1],
                        Date = step.StartProcessTime!.Value.ToString("yyyyMMdd"),
                    });
                }
            }
            // The third argument is true for any user without global admin rights.
            var trace = tracer.Trace(services, ProcessId, !ClaimsGroup.HasGlobalAdmin());

            // For ProcessId 42 the name is "LogTrace_42.txt".
            var fileName = "LogTrace_" + ProcessId.ToString() + ".txt";
            // The trace is encoded as UTF-8 and handed to the page's JavaScript function
            // downloadFileFromStream; both streams are disposed once that call completes.
            using (var fileStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(trace)))
            using (var streamRef = new DotNetStreamReference(stream: fileStream))
            {
                await js.InvokeVoidAsync(
                    "downloadFileFromStream",
                    Path.GetFileName(fileName),
                    streamRef);
            }
        }
        catch (AccessDeniedException e)
        {
            LogError?.Invoke(e.Message ?? "", null, e);
            SendError(GetTranslation("Error_AccessDenied"), ProcessId);
        }
        catch (ResourceNotFoundException e)
        {
            LogError?.Invoke(e.Message ?? "", null, e);
            SendError(GetTranslation("Error_ProcessNotFound"), ProcessId);
        }
        catch (Exception ex)
        {
            LogError?.Invoke("Error DownloadLog", null, ex);
            SendError("Message_Error_DownloadLog", new[] { ProcessId.ToString() });
        }

        return true;
    }

    /// <summary>
    /// Loads the steps for ProcessId and asks the component to re-render; returns true whether or
    /// not the load succeeds.
    /// </summary>
    public async Task<bool> ShowHistory()
    {
        try
        {
            using var scope = this.ScopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetService<ReportingService>();
            if (svc == null) throw new Exception();
            HistoryProcessSteps = await svc.GetAllStatsProcessStepsDesc(ClaimsGroup, ProcessId);
            StateHasChanged?.Invoke();
        }
        catch (AccessDeniedException e)
        {
            LogError?.Invoke(e.Message ?? "", null, e);
            SendError(GetTranslation("Error_AccessDenied"), ProcessId);
        }
        catch (ResourceNotFoundException e)
        {
            LogError?.Invoke(e.Message ?? "", null, e);
            SendError(GetTranslation("Error_ProcessNotFound"), ProcessId);
        }
        catch (Exception ex)
        {
            LogError?.Invoke("Error ShowHistory", null, ex);
            SendError("Message_Error_ShowHistory", new[] { ProcessId.ToString() });
        }
        return true;
    }

    /// <summary>
    /// Returns false only when the service returns a blank path or a path that does not exist;
    /// success and caught exceptions both return true. The service is resolved outside the try, so
    /// its absence is not caught here.
    /// </summary>
    public async Task<bool> EnableDownload()
    {
        using var scope = this.ScopeFactory.CreateScope();
        var svc = scope.ServiceProvider.GetService<ReportingService>();
        try
        {
            var result = await svc!.EnableDownload(ClaimsGroup, ProcessId);

            if (!string.IsNullOrWhiteSpace(result))
            {
                // The returned path is checked on the file system of the machine running this
                // code.
                if (!File.Exists(result))
                {
                    SendError(GetTranslation("Error_DownloadNoLongerAvailable"), ProcessId);
                    return false;
                }
                else
                {
                    SendMessage(GetTranslation("Message_ProcessAvailableForDownload"), new []{ ProcessId.ToString() });
                }
            }
            else
            {
                SendError(GetTranslation("Error_NoDownloadAvailable"), ProcessId);
                return false;
            }
        }
        catch (AccessDeniedException e)
        {
            LogError?.Invoke(e.Message ?? "", null, e);
            SendError(GetTranslation("Error_AccessDenied"), ProcessId);
        }
        catch (ResourceNotFoundException e)
        {
            LogError?.Invoke(e.Message ?? "", null, e);
            SendError(GetTranslation("Error_ProcessNotFound"), ProcessId);
        }
        catch (Exception ex)
        {
            LogError?.Invoke($"Failed enabling download for process {ProcessId}", null, ex);
            // The process id appears twice: appended to the text and passed as the message
            // parameter.
            SendError(GetTranslation("Error_ReactivateDownload")+ " "+ ProcessId.ToString(), ProcessId);
            
        }
        return true;
    }

    public string GetTranslation(string text)
    {
        return Localize[text];
    }

    /// <summary>
    /// Passes the title first, then the message and its parameters, to the page callback; the title
    /// defaults to empty.
    /// </summary>
    internal void SendMessage(string message, string[]? parameters = null, string title = "")
    {
        this.SendMessageAction?.Invoke(title, message, parameters);
    }

    internal void SendError(string message, string[]? parameters = null, string title = "")
    {
        this.SendErrorAction?.Invoke(title, message, parameters);
    }

    /// <summary>
    /// Wraps a single value's ToString() into a one-element parameter array; an int ProcessId binds
    /// here.
    /// </summary>
    internal void SendError(string message, object param, string title = "")
    {
        this.SendErrorAction?.Invoke(title, message, new[] { param.ToString() });
    }
    internal void SendMessage(string message, object param, string title = "")
    {
        this.SendMessageAction?.Invoke(title, message, new[] { param.ToString() });
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Clears the callbacks and services so that async work finishing after disposal cannot reach
    /// the component; repeated calls return at the guard.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;

        if (disposing)
        {
            // Dispose managed objects
            StateHasChanged = null;
            SendMessageAction = null;
            SendErrorAction = null;
            ModalService = null;
            SpinnerService = null;
            Localize = null;
            LogInfo = null;
            LogDebug = null;
            LogError = null;
        }

        // Set even when called with false, so the cleanup is never attempted again.
        _isDisposed = true;
    }
}
