/*
 * Backs a monitor grid of external processes (batches). It pages rows from IMonitorService, using
 * conditions parsed from the free search text plus the grid's column filters. It marks rows whose
 * object file is gone as Missing and masks notes for users without global admin. Bulk actions
 * (reprocess, delete, force deletion, state, activity and priority changes) run mostly inside
 * ModalService confirmation callbacks, each opening its own DI scope and acting on the selection
 * or, with ApplyToAllMatching, on every matching row, then reporting ids through the message
 * callbacks and calling RefreshCollectionAction. RefreshCollection stores LastColumnFilters and
 * LastSortConditions, so bulk queries repeat the grid's query.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.BaseConnectors;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Processing.Contracts;
using Serilog;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ActivityStates = Brateria.Enterprise.Common.ActivityStates;
using Crypto = Brateria.Enterprise.Common.Crypto;
using Exception = System.Exception;
using Global = Brateria.Enterprise.Common.Global;
using ProcessStates = Brateria.Enterprise.Common.ProcessStates;

namespace Brateria.Enterprise.Portal.Data.Monitor.MainViewModels
{
    /// <summary>
    /// Holds the selection, search text and last filter and sort state of one grid, plus the
    /// callbacks through which it talks back to the page; Dispose drops its references to those
    /// callbacks and services.
    /// </summary>
    public class MonitorListViewModel : IDisposable
    {
        /// <summary>
        /// Optional; when null, CleanBatchFilter cannot resolve the configured ProcessTag names,
        /// and only enum names and localized captions work as filter keys.
        /// </summary>
        private readonly IConfiguration _configuration;

        #region Properties

        /// <summary>
        /// Rows the actions work on while ApplyToAllMatching is false. OnSelect replaces the
        /// sequence, RefreshCollection resets it to empty and Dispose sets it to null.
        /// </summary>
        public IEnumerable<ExternalProcessInfo> SelectedItems { get; set; } = new List<ExternalProcessInfo>();
        private IServiceScopeFactory ScopeFactory { get; set; }
        private ModalService ModalService { get; set; }
        internal SpinnerService SpinnerService { get; set; }

        /// <summary>
        /// Asks the page to re-render. ShowHistory invokes it without a null check, the bulk
        /// actions with one.
        /// </summary>
        internal Action StateHasChanged { get; set; }

        /// <summary>
        /// Asks the page to reload the grid. Every bulk action invokes it without a null check once
        /// its row loop has finished, so it must be assigned before any action runs.
        /// </summary>
        internal Action RefreshCollectionAction { get; set; }

        /// <summary>
        /// Receives the title, the message key and its parameters. SendMessage forwards to it and
        /// does nothing while it is null.
        /// </summary>
        internal Action<string, string, string[]> SendMessageAction { get; set; }

        /// <summary>
        /// Same shape as SendMessageAction and used by both SendError overloads; failed ids and
        /// lock messages arrive here.
        /// </summary>
        internal Action<string, string, string[]> SendErrorAction { get; set; }

        internal Action<string, string[]> LogInfo { get; set; }

        internal Action<string, string[]> LogDebug { get; set; }

        /// <summary>
        /// Invoked by the bulk actions' outer catch blocks with null arguments, for failures
        /// outside the per-row handling.
        /// </summary>
        internal Action<string, string[], Exception> LogError { get; set; }

        /// <summary>
        /// Supplies the texts for GetTranslation and the column captions that CleanBatchFilter
        /// accepts as filter keys.
        /// </summary>
        internal IStringLocalizer<MonitorList> Localize { get; set; }

        /// <summary>
        /// The current user's claims. They are sent with every list query, HasGlobalAdmin decides
        /// whether notes and log traces are masked, and UserDisplayName is written into the state
        /// changes and steps recorded here.
        /// </summary>
        private ClaimsGroup ClaimsGroup { get; set; }

        internal bool IsHistoryDialogVisible { get; set; }

        /// <summary>
        /// Steps shown in the history dialog, in the order GetAllProcessStepsDesc returns them,
        /// with notes already masked by ShowHistory.
        /// </summary>
        internal IEnumerable<ProcessStep> HistoryProcessSteps { get; set; }

        /// <summary>
        /// Only stores its arguments. The configuration may be omitted, which turns off the
        /// ProcessTag key lookup in CleanBatchFilter.
        /// </summary>
        public MonitorListViewModel(ClaimsGroup cg, ModalService modalService, IServiceScopeFactory scopeFactory, IConfiguration configuration = null)
        {
            ModalService = modalService;
            ScopeFactory = scopeFactory;
            ClaimsGroup = cg;
            _configuration = configuration;
        }

        /// <summary>
        /// Current search text to filter the list
        /// </summary>
        public string SearchText { get; set; }

        /// <summary>
        /// When true, the actions that go through GetEffectiveItemsAsync (reprocess, delete, state
        /// and priority changes) load every row matching the current search and column filters
        /// instead of using the selection. ForceDeletion and ChangeActivity read SelectedItems
        /// directly. A bulk run that completes sets the flag back to false.
        /// </summary>
        public bool ApplyToAllMatching { get; set; }

        /// <summary>
        /// Stores the sequence from the grid's selection as given, replacing the previous
        /// selection.
        /// </summary>
        public void OnSelect(IEnumerable<ExternalProcessInfo> items)
        {
            SelectedItems = items;
        }

        #endregion

        /// <summary>
        /// Null until RefreshCollection receives column filters. Later refreshes that pass null
        /// keep the previous value.
        /// </summary>
        private List<FilterCondition> LastColumnFilters { get; set; }

        /// <summary>
        /// Sort sent with every list query, including the paged loads in GetEffectiveItemsAsync;
        /// null until a refresh supplies one.
        /// </summary>
        private List<SortCondition> LastSortConditions { get; set; }

        /// <summary>
        /// Search-text conditions come first, then the stored column filters. CleanBatchFilter
        /// returns a new list on each call, so AddRange never changes LastColumnFilters itself.
        /// Example: the search "invoice" plus one column filter gives two conditions: All "invoice"
        /// with no comparison, then the column condition.
        /// </summary>
        private List<FilterCondition> BuildCombinedFilters()
        {
            var combinedFilters = CleanBatchFilter(SearchText);
            if (LastColumnFilters != null)
            {
                combinedFilters.AddRange(LastColumnFilters);
            }

            return combinedFilters;
        }

        /// <summary>
        /// Null arguments mean "keep the previous filters or sort". To clear them, a caller must
        /// pass an empty list, not null. The returned page is the same object the service produced,
        /// with its notes and states adjusted in place.
        /// </summary>
        public async Task<PagedResult<ExternalProcessInfo>> RefreshCollection(int page, int pageSize, List<FilterCondition> columnFilters = null, List<SortCondition> sortConditions = null)
        {
            // The selection is cleared because the rows it pointed to belong to the page being
            // replaced.
            SelectedItems = Enumerable.Empty<ExternalProcessInfo>();

            // Store filter/sorting for future calls
            if (columnFilters != null)
            {
                LastColumnFilters = columnFilters;
            }
            if (sortConditions != null)
            {
                LastSortConditions = sortConditions;
            }

            // The scope, and the service resolved from it, live until the method returns, which is
            // after the awaited query.
            using var scope = ScopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetService<IMonitorService>();
            var filters = BuildCombinedFilters();

            var pagedBatches = await svc.GetAllExternalProcesses(ClaimsGroup, filters, LastSortConditions, page, pageSize);

            // Mask or not
            foreach (var item in pagedBatches.Items)
            {
                // Users without global admin see notes with stack traces hidden and file paths
                // replaced; global admins get the raw note.
                item.ExternalProcessNote = FilterLine(item.ExternalProcessNote, !ClaimsGroup.HasGlobalAdmin());

                // Batches marked Missing are skipped by RemoveAndReprocess and RemoveAndDelete.
                if (IsProcessObjectMissing(item))
                {
                    // Only the in-memory row changes; nothing is written back through the service.
                    item.ActivityState = ActivityStates.Missing;
                }
            }
            return pagedBatches;
        }

        /// <summary>
        /// Determines whether the batch object no longer exists on disk. A folder is also considered missing when only
        /// its temporary save file remains after the batch was created.
        /// </summary>
        private static bool IsProcessObjectMissing(ExternalProcessInfo process)
        {
            // With no path there is nothing to probe, so the row keeps its state.
            if (string.IsNullOrWhiteSpace(process.ExternalProcessObjectPath))
            {
                return false;
            }

            if (File.Exists(process.ExternalProcessObjectPath))
            {
                return false;
            }

            // Outside Validating, a missing object file alone marks the batch missing. Only
            // Validating batches get the folder check below.
            if (process.ProcessState != ProcessStates.Validating)
            {
                return true;
            }

            // Any I/O, permission, invalid-path or unsupported-path error while probing the folder
            // counts as missing instead of failing the whole refresh.
            try
            {
                var directory = Path.GetDirectoryName(process.ExternalProcessObjectPath);
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    return true;
                }

                // A saved batch folder always contains a persisted batch definition after the first save.
                // If the folder only contains the temporary save file, the batch is no longer operational.
                var hasPersistedObject = Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly)
                    .Any(file => !file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));

                // Example: the object file is gone and the folder holds only save.tmp, so nothing
                // is found and the row is missing. If a state.json file remains, the batch still
                // counts as existing.
                return !hasPersistedObject;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch (ArgumentException)
            {
                return true;
            }
            catch (NotSupportedException)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns SelectedItems as-is unless ApplyToAllMatching is set. Then it reruns the grid's
        /// query (current search text, stored column filters and sort) page by page, 500 rows per
        /// page, and concatenates the results. Example: 1,203 matches give TotalPages 3, so pages
        /// 1, 2 and 3 return 500, 500 and 203 rows, and the loop stops when page reaches 3.
        /// </summary>
        internal async Task<IEnumerable<ExternalProcessInfo>> GetEffectiveItemsAsync(IMonitorService svc)
        {
            if (!ApplyToAllMatching)
            {
                return SelectedItems;
            }

            var all = new List<ExternalProcessInfo>();
            int page = 1;
            while (true)
            {
                // Filters are rebuilt on each page from the current SearchText and the stored
                // column filters, the same way BuildCombinedFilters does for the grid.
                var filters = BuildCombinedFilters();
                var result = await svc.GetAllExternalProcesses(ClaimsGroup, filters, LastSortConditions, page, 500);
                all.AddRange(result.Items);
                // Either check ends the loop. An empty page stops it even if TotalPages reports
                // more pages, and a query with no results ends after the first call.
                if (page >= result.TotalPages || !result.Items.Any())
                {
                    break;
                }

                page++;
            }
            return all;
        }

        /// <summary>
        /// Turns free search text into filter conditions. The text is lowercased, every character
        /// other than letters, digits, space, = &amp; ! . @ _ - and a few accented letters is
        /// removed, and the rest is split on &amp;. A part without = or ! matches anything;
        /// key=value gives Equal and key!value gives NotEqual. Example: "Invoice &amp; priority=2
        /// &amp; account!acme" yields All "invoice", Priority Equal "2" and Account NotEqual
        /// "acme".
        /// </summary>
        internal List<FilterCondition> CleanBatchFilter(string filter)
        {
            var toRet = new List<FilterCondition>();
            try
            {
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Checked on the whole lowercased text before cleaning, so "order=desc"
                    // anywhere in the search puts a descending-order condition at the front of the
                    // list.
                    if (filter.ToLower().Contains("order=desc"))
                    {
                        toRet.Add(new FilterCondition(FilterCondition.Fields.Order, "desc", FilterCondition.Conditions.Equal));
                    }

                    Regex rgx = new Regex("[^a-zA-Z0-9 =&!.@àéèùëêç_-]");
                    // RemoveEmptyEntries drops the empty text between "&&". Parts made only of
                    // spaces survive the split but produce no condition, because their single
                    // split piece fails the two-piece check.
                    var split = rgx.Replace(filter.ToLower(), "").Split(new string[] { "&" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in split)
                    {
                        if (!item.Contains("=") && !item.Contains("!") && (item.Trim().Any()))
                        {
                            toRet.Add(new FilterCondition(FilterCondition.Fields.All, item.Trim(), FilterCondition.Conditions.None));
                        }
                        else
                        {
                            // A part containing = is Equal even if it also contains !. Splitting
                            // on both characters then turns "a!=b" into three pieces, which fails
                            // the two-piece check, so the part is dropped.
                            var condition = item.Contains("=") ? FilterCondition.Conditions.Equal : FilterCondition.Conditions.NotEqual;
                            var pair = item.Trim().Split(new char[] { '=', '!' });
                            // Parts with an empty value, such as "user=", add nothing.
                            if (pair.Length == 2 && !string.IsNullOrWhiteSpace(pair[1]))
                            {
                                // The key is first tried as a FilterCondition.Fields name,
                                // ignoring case.
                                if (Enum.TryParse<FilterCondition.Fields>(pair[0].Trim(), true, out FilterCondition.Fields field))
                                {
                                    toRet.Add(new FilterCondition(field, pair[1].Trim(), condition));
                                }
                                else
                                {
                                    // Otherwise the key is compared, ignoring case, with the
                                    // configured ProcessTag display names and then with the
                                    // localized column captions. Each match adds its own
                                    // condition, so a key equal to two of these names adds two
                                    // conditions with the same value.
                                    if (_configuration?.GetSection("ProcessTags:ProcessTag1")?.Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ProcessTag1, pair[1].Trim(), condition));
                                    if (_configuration?.GetSection("ProcessTags:ProcessTag2")?.Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ProcessTag2, pair[1].Trim(), condition));
                                    if (_configuration?.GetSection("ProcessTags:ProcessTag3")?.Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ProcessTag3, pair[1].Trim(), condition));
                                    if (_configuration?.GetSection("ProcessTags:ProcessTag4")?.Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ProcessTag4, pair[1].Trim(), condition));
                                    if (_configuration?.GetSection("ProcessTags:ProcessTag5")?.Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ProcessTag5, pair[1].Trim(), condition));
                                    if (_configuration?.GetSection("ProcessTags:ProcessTagDesc")?.Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ProcessTagDesc, pair[1].Trim(), condition));
                                    // A caption can only match if all its characters survive the
                                    // cleaning above, since the key was taken from the cleaned,
                                    // lowercased text.
                                    if (Localize?["List_Activity"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ActivityName, pair[1].Trim(), condition));
                                    if (Localize?["List_Id"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ProcessId, pair[1].Trim(), condition));
                                    if (Localize?["List_Note"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.Note, pair[1].Trim(), condition));
                                    if (Localize?["List_Account"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.Account, pair[1].Trim(), condition));
                                    if (Localize?["List_Flow"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.Workflow, pair[1].Trim(), condition));
                                    if (Localize?["List_ActivityState"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.ActivityState, pair[1].Trim(), condition));
                                    if (Localize?["List_User"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.User, pair[1].Trim(), condition));
                                    if (Localize?["List_Priority"].Value?.Equals(pair[0], StringComparison.OrdinalIgnoreCase) == true)
                                        toRet.Add(new FilterCondition(FilterCondition.Fields.Priority, pair[1].Trim(), condition));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            // Any exception during parsing is swallowed, and the conditions built before it are
            // returned, so a malformed search never stops the refresh.
            return toRet;
        }

        /// <summary>
        /// Masks a note for display. Null stays null, and with isFilter false the text comes back
        /// unchanged. Otherwise a note containing a stack-trace line ("  at ") becomes "****",
        /// three fixed product names are removed, and file paths are replaced with "[PATH]".
        /// </summary>
        private string FilterLine(string line, bool isFilter)
        {
            if (line is null)
            {
                return null;
            }

            if (!isFilter)
            {
                return line;
            }

            if (line.Contains("  at "))
            {
                return "****";
            }

            line = line.Replace("Aspose", "");
            line = line.Replace("Foxit", "");
            line = line.Replace("Abbyy", "");

            // A path starts at a drive root, a double backslash or a slash, continues through
            // folder segments of word characters, spaces, dots or hyphens, and ends in a name with
            // an extension. Example: "Cannot open C:\in\scan 01.pdf" becomes "Cannot open [PATH]",
            // and "see /tmp/a.log" becomes "see [PATH]".
            var pattern = @"(?:[A-Za-z]:\\|\\\\|/)(?:[\w\s\-.]+[\\/])*[\w\s\-.]+\.\w+";
            string replaceWith = "[PATH]";
            // Matching is bounded by Global.RegexTimeout milliseconds. Exceeding it throws
            // RegexMatchTimeoutException to the caller, which RefreshCollection and ShowHistory do
            // not catch separately.
            var result = Regex.Replace(
                line,
                pattern,
                replaceWith,
                RegexOptions.None,
                    TimeSpan.FromMilliseconds(Global.RegexTimeout));

            // Example: a note made only of the removed product names is blank at this point and is
            // shown as "****".
            if (string.IsNullOrWhiteSpace((result)))
            {
                return "****";
            }

            return result;
        }

        /// <summary>
        /// Reads the rollback steps of the first selected row and expects a selection. On failure
        /// it logs, sends Message_Error_ProcessSteps_Load with the id and returns null, so callers
        /// must handle a null list.
        /// </summary>
        public async Task<List<ProcessStep>> LoadRollbackSteps(int processId)
        {
            var batch = SelectedItems.FirstOrDefault();
            try
            {
                using var scope = ScopeFactory.CreateScope();
                var processDal = scope.ServiceProvider.GetService<IMonitorService>();
                var steps = await processDal.GetAllRollbackSteps(batch.ProcessId);
                return steps.ToList();
            }
            catch (Exception exc)
            {
                LogErrorWithId(exc, "LoadRollbackSteps error", batch.ProcessId);
                SendError("Message_Error_ProcessSteps_Load", new string[] { batch.ProcessId.ToString() });
            }
            return null;
        }

        /// <summary>
        /// Builds a log trace for exactly one selected batch and sends it to the browser as a text
        /// file. No selection returns false, and with several selected rows SingleOrDefault throws
        /// before the try. Failures inside the try are logged and sent as
        /// Message_Error_DownloadLog, and the method still returns true.
        /// </summary>
        public async Task<bool> DownloadLog(IJSRuntime js)
        {
            var batch = SelectedItems.SingleOrDefault();
            if (batch is null)
            {
                return false;
            }

            try
            {
                using var scope = ScopeFactory.CreateScope();
                var svc = scope.ServiceProvider.GetService<IMonitorService>();
                // Reversed so the steps are walked oldest first, which is the order the file list
                // is built in.
                var res = (await svc.GetAllProcessStepsDesc(batch.ProcessId)).Reverse();

                var logFolder = await svc.GetProcessLogFolder(batch.ProcessId);
                var logFileList = new List<LogTracer.LogTraceFile>();
                foreach (var process in res)
                {
                    // Only steps run by an account containing \service_ add an entry, and each
                    // host\service pair appears once per start day. Example: three steps by
                    // HOST1\service_ocr, two on one day and one on the next, give two entries
                    // whose Date is the yyyyMMdd day; steps by ordinary users add none. A step
                    // without StartProcessTime makes .Value throw, and the catch reports it.
                    if (process.User != null && process.User.ToLower().Contains("\\service_")
                         && !logFileList.Any(p => process.User.Equals(p.Host + "\\" + p.Service)
                                               && p.Date.Equals(process.StartProcessTime.Value.ToString("yyyyMMdd"))))
                    {
                        // The user is split on backslashes: the first part is the host, the second
                        // the service, and any further parts are ignored.
                        logFileList.Add(new LogTracer.LogTraceFile()
                        {
                            Host = process.User.Split('\\')[0],
                            Service = process.User.Split('\\')[1],
                            Date = process.StartProcessTime.Value.ToString("yyyyMMdd"),
                        });

                    }
                }

                // The trace is masked unless the user is a global admin, with the same test that
                // masks notes in the grid.
                var log = new LogTracer(logFolder).Trace(logFileList, batch.ProcessId, !ClaimsGroup.HasGlobalAdmin());
                string fileName = "LogTrace_" + batch.ProcessId.ToString() + ".txt";
                // The text is sent as UTF-8 bytes. Both streams are disposed when the method
                // returns, after the awaited browser call.
                using var fileStream = new MemoryStream(Encoding.UTF8.GetBytes(log));
                using var streamRef = new DotNetStreamReference(fileStream);
                // Calls the page's JavaScript function downloadFileFromStream with the name
                // LogTrace_<id>.txt and the stream reference.
                await js.InvokeVoidAsync("downloadFileFromStream", Path.GetFileName(fileName), streamRef);
            }
            catch (Exception exc)
            {
                LogErrorWithId(exc, "DownloadLog error", batch.ProcessId);
                SendError("Message_Error_DownloadLog", new string[] { batch.ProcessId.ToString() });
            }

            return true;
        }

        /// <summary>
        /// Loads all steps of the first selected batch, masks their notes unless the user is a
        /// global admin, stores them in HistoryProcessSteps and asks the page to re-render. Errors
        /// are logged and sent as Message_Error_ShowHistory; the result is true either way.
        /// </summary>
        public async Task<bool> ShowHistory()
        {
            var batch = SelectedItems.FirstOrDefault();
            try
            {
                using var scope = ScopeFactory.CreateScope();
                var processDal = scope.ServiceProvider.GetService<IMonitorService>();
                var steps = await processDal.GetAllProcessStepsDesc(batch.ProcessId);
                foreach (var item in steps)
                {
                    //Check if global
                    item.Note = FilterLine(item.Note, !ClaimsGroup.HasGlobalAdmin());
                }
                HistoryProcessSteps = steps;
                StateHasChanged.Invoke();
            }
            catch (Exception exc)
            {
                LogErrorWithId(exc, "ShowHistory error", batch.ProcessId);
                SendError("Message_Error_ShowHistory", new string[] { batch.ProcessId.ToString() });
            }
            return true;
        }

        /// <summary>
        /// Puts the batch source back. With a processing mail folder, a mail (Exchange) account
        /// moves the message back to its source folder, and other account types do nothing.
        /// Otherwise file-system imports, matched by object type or account type, roll back
        /// through FileSystemConnector, and anything else throws.
        /// </summary>
        protected void RollbackProcess(BaseDocumentProcess docProcess)
        {

            if (!string.IsNullOrEmpty(docProcess.ProcessingMailFolder))
            {
                switch (docProcess.AccountSettings.AccountType)
                {
                    case Core.Settings.AccountTypes.Exchange:
                        var conn = Core.BaseConnectors.MailConnectorFactory.Create(docProcess.AccountSettings, null);
                        // Finds the account's user entry matching the process's current user by
                        // both name and mailbox. FindIndex gives -1 when none matches, and that
                        // index is passed on to the connector as is.
                        var userIndex = docProcess.AccountSettings.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
                        conn.MoveMessageManualAction(docProcess, docProcess.AccountSettings, userIndex, docProcess.UniqueUri, docProcess.ProcessingMailFolder, docProcess.SrcMailFolder, docProcess.ProcessId, isMailFolderWatched: true, retrySend: true);
                        break;
                }
            }
            else
            {
                if (docProcess.Info.ObjectType == Common.Structures.ImportObjectTypes.File)
                {
                    // The connector is built with null and default arguments and is used here only
                    // to call RollBackProcess.
                    var importer = new FileSystemConnector(null, false, null, System.Threading.CancellationToken.None);
                    importer.RollBackProcess(docProcess);
                }
                else
                {
                    switch (docProcess.AccountSettings.AccountType)
                    {
                        case Core.Settings.AccountTypes.FileSystem:
                            var importer = new FileSystemConnector(null, false, null, System.Threading.CancellationToken.None);
                            importer.RollBackProcess(docProcess);
                            break;

                        default:
                            throw new NotSupportedException("Rollback is not supported for this account type");
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation, then handles each effective row. Missing rows are skipped and
        /// counted neither as done nor as failed. API file-group batches are rolled back and
        /// re-queued here; every other batch is flagged ReprocessPending through
        /// UpdatePendingFinalize. Per-row failures are collected and reported together, then the
        /// grid reloads and ApplyToAllMatching resets. An error outside the per-row handling goes
        /// to LogError and Message_Error_Reprocess without resetting the flag.
        /// </summary>
        internal void RemoveAndReprocess()
        {
            ModalService.ShowPopupConfirm(GetTranslation("Confirm_Reprocess_Title"), GetTranslation("Confirm_Reprocess_Message"), async () =>
            {
                try
                {
                    var idsRemoved = new List<int>();
                    var idsFailed = new List<int>();
                    // The scope is opened inside the callback, so it exists only while the
                    // confirmed work runs.
                    using var scope = ScopeFactory.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IMonitorService>();
                    var items = await GetEffectiveItemsAsync(svc);
                    foreach (var selectedItem in items)
                    {
                        if (selectedItem.ActivityState != Common.ActivityStates.Missing)
                        {
                            BaseDocumentProcess docProcess = null;
                            try
                            {
                                if (selectedItem.ImportObjectType == Common.Structures.ImportObjectTypes.FileGroupApi)
                                {
                                    try
                                    {
                                        // A missing or unreadable object file is not an error
                                        // here; docProcess stays null and is rebuilt from the
                                        // initial step below.
                                        docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(selectedItem.ExternalProcessObjectPath);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    var steps = await svc.GetAllProcessStepsDesc(selectedItem.ProcessId);
                                    // Steps come newest first, so Last() is the oldest, initial
                                    // step. A batch without steps makes Last() throw, and the row
                                    // is reported as failed.
                                    var initStep = steps.Last();
                                    if (docProcess is null)
                                    {
                                        docProcess = new BaseDocumentProcess();
                                        // The batch folder is two levels above the initial step's
                                        // object file. Example: D:\batches\42\API\obj.json gives
                                        // D:\batches\42, and each working folder becomes a fixed
                                        // subfolder of it, such as D:\batches\42\A.
                                        var batchFolder = Path.GetDirectoryName(Path.GetDirectoryName(initStep.ObjectPath));
                                        docProcess.AttachmentWorkingFolder = Path.Combine(batchFolder, "A");
                                        docProcess.ValidationWorkingFolder = Path.Combine(batchFolder, "V");
                                        docProcess.ZoneSelectionWorkingFolder = Path.Combine(batchFolder, "Z");
                                        docProcess.InsertedFilesFolder = Path.Combine(batchFolder, "I");
                                        docProcess.BatchStatesFolder = Path.Combine(batchFolder, "P");
                                        docProcess.ApiImportFolder = Path.Combine(batchFolder, "API");
                                        docProcess.DocumentReviewWorkingFolder = Path.Combine(batchFolder, "DR");
                                        docProcess.Info = new Common.Structures.ImportInfo()
                                        {
                                            ObjectType = Common.Structures.ImportObjectTypes.FileGroupApi
                                        };
                                    }

                                    // Whether loaded or rebuilt, the process is given this row's
                                    // id and the WorkflowPending state before any step is logged.
                                    docProcess.EntityProcess = new Common.Structures.Process()
                                    {
                                        ProcessState = ProcessStates.WorkflowPending,
                                        Id = selectedItem.ProcessId,
                                    };

                                    //Log start process step
                                    var addStep = await svc.LogStartProcessStep(docProcess, new Core.Settings.ActivityContainer()
                                    {
                                        Name = "Monitor",
                                        ActivityType = Common.ActivityTypes.ModuleMonitor,
                                    }, ClaimsGroup.UserDisplayName, isManual: true);
                                    if (!addStep.Succeeded)
                                    {
                                        throw new Exception("LogStartProcessStep error:  " + string.Join("; ", addStep.Errors.Select(p => p.Description)));
                                    }

                                    // The rollback runs only after the start step was logged, so a
                                    // failed start step leaves the batch files untouched.
                                    var rollbackImporter = new FileSystemConnector(null, false, null, System.Threading.CancellationToken.None);
                                    rollbackImporter.RollBackProcess(docProcess);

                                    BaseDocumentProcess docProcessInit = null;
                                    try
                                    {
                                        // The initial step's object is what gets re-queued. If it
                                        // cannot be read, the batch is still rolled back and its
                                        // end step logged, but it is not re-queued.
                                        docProcessInit = Crypto.DeserializeDocProcess<BaseDocumentProcess>(initStep.ObjectPath);
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    //Log end process step it fail falseif File open its an probleme
                                    var endStep = await svc.LogEndProcessStep(docProcess, ActivityStates.Completed, ("[Reprocessed by " + ClaimsGroup.UserDisplayName + "] " + selectedItem.ExternalProcessNote).Trim(), Common.ActivityTypes.ModuleMonitor);
                                    if (!endStep.Succeeded)
                                    {
                                        throw new Exception("LogEndProcessStep error:  " + string.Join("; ", endStep.Errors.Select(p => p.Description)));
                                    }


                                    // Only when the initial object is available is the batch
                                    // handed to ReprocessApiBatch and its stats set to
                                    // WorkflowPending. Otherwise the row still counts as
                                    // reprocessed in the summary.
                                    if (docProcessInit is not null)
                                    {
                                        await svc.ReprocessApiBatch(selectedItem.ProcessId, docProcessInit, initStep);

                                        //Update stats
                                        var processStatsRes = await svc.LogProcessStats(docProcess, docProcess.ProcessId, null, Common.ProcessStates.WorkflowPending);
                                        if (!processStatsRes.Succeeded)
                                        {
                                            throw new Exception("LogProcessStats error:  " + string.Join("; ", processStatsRes.Errors.Select(p => p.Description)));
                                        }
                                    }
                                    docProcessInit = null;

                                }
                                else
                                {
                                    //Reinit date for updates (User second can update for finalize monitor fail)
                                    var newDateTime = DateTime.Now;

                                    //Add pending update flag
                                    var updateProcessState = await svc.UpdatePendingFinalize(selectedItem.ProcessId, Common.ProcessStates.ReprocessPending, selectedItem.LastUpdateTime, newDateTime, true, "Reprocess", ClaimsGroup.UserDisplayName);
                                    // The service receives the timestamp loaded with the row and
                                    // the new one. On success the row keeps the new timestamp, so
                                    // a later action on the same in-memory row sends that value.
                                    if (updateProcessState.Succeeded)
                                    {
                                        selectedItem.LastUpdateTime = newDateTime;
                                    } //If update has failed
                                    else
                                    {
                                        throw new Exception("UpdatePendingFinalize error");
                                    }
                                }
                                LogInformation("RemoveAndReprocess", selectedItem.ProcessId);
                                idsRemoved.Add(selectedItem.ProcessId);
                            }
                            catch (Exception exc)
                            {
                                idsFailed.Add(selectedItem.ProcessId);
                                LogErrorWithId(exc, "RemoveAndReprocess error", selectedItem.ProcessId);
                            }
                            docProcess = null;
                        }
                    }
                    if (idsRemoved.Any())
                    {
                        // The joined ids go through the object overload of SendMessage, so they
                        // arrive as one parameter. Example: rows 4 and 9 give the single parameter
                        // "4, 9".
                        SendMessage("Message_Process_Removal_Success", string.Join(", ", idsRemoved));
                    }
                    if (idsFailed.Any())
                    {
                        SendError("Message_Error_Process_Removal", string.Join(", ", idsFailed));
                    }
                    // The grid reloads before the flag is reset and the page re-renders, so the
                    // reload still runs under the old flag value.
                    RefreshCollectionAction.Invoke();
                    ApplyToAllMatching = false;
                    StateHasChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    LogError("Error RemoveAndReprocess", null, ex);
                    SendError("Message_Error_Reprocess");
                }
            }, true, false, false, false);
        }

        /// <summary>
        /// After confirmation, works only on SelectedItems: ApplyToAllMatching is ignored and
        /// Missing rows are included. For each row it deletes the process stats, writes fresh stats
        /// in the Validating state, then removes the batch's files. A stats failure marks the row
        /// failed and skips its file removal.
        /// </summary>
        internal void ForceDeletion()
        {
            ModalService.ShowPopupConfirm(GetTranslation("Confirm_ForceDeletion_Title"), GetTranslation("Confirm_ForceDeletion_Message"), async () =>
            {
                try
                {
                    var idsDeleted = new List<int>();
                    var idsFailed = new List<int>();

                    using var scope = ScopeFactory.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IMonitorService>();
                    foreach (var selectedItem in SelectedItems)
                    {
                        BaseDocumentProcess docProcess = null;
                        try
                        {
                            // The object is read only for API file groups whose object file still
                            // exists. A read failure leaves docProcess null, and LogProcessStats
                            // then receives null.
                            if (selectedItem.ImportObjectType == Common.Structures.ImportObjectTypes.FileGroupApi && File.Exists(selectedItem.ExternalProcessObjectPath))
                            {
                                try
                                {
                                    docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(selectedItem.ExternalProcessObjectPath);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            //Delete process stats
                            try
                            {
                                var deleteStats = await svc.DeleteProcessStats(selectedItem.ProcessId);
                                if (!deleteStats.Succeeded)
                                {
                                    throw new Exception("DeleteProcessStats error:  " + string.Join("; ", deleteStats.Errors.Select(p => p.Description)));
                                }

                                //Log process stats
                                var processStatsRes = await svc.LogProcessStats(docProcess, selectedItem.ProcessId, null, Common.ProcessStates.Validating);
                                if (!processStatsRes.Succeeded)
                                {
                                    throw new Exception("LogProcessStats error:  " + string.Join("; ", processStatsRes.Errors.Select(p => p.Description)));
                                }
                                LogInformation("ForceDeletion", selectedItem.ProcessId);
                                // The row counts as deleted once its stats are rewritten, before
                                // any of its files are touched.
                                idsDeleted.Add(selectedItem.ProcessId);
                            }
                            catch (Exception exc)
                            {
                                LogErrorWithId(exc, "ForceDeletion error", selectedItem.ProcessId);
                                idsFailed.Add(selectedItem.ProcessId);
                                continue;
                            }

                            //Delete directory
                            try
                            {
                                // For API file groups, the whole FileName directory is deleted
                                // recursively; for any other batch, only its object file is
                                // deleted.
                                if (selectedItem.ImportObjectType == Common.Structures.ImportObjectTypes.FileGroupApi)
                                {
                                    if (Directory.Exists(selectedItem.FileName))
                                    {
                                        Directory.Delete(selectedItem.FileName, true);
                                    }
                                }
                                else
                                {
                                    if (File.Exists(selectedItem.ExternalProcessObjectPath))
                                    {
                                        File.Delete(selectedItem.ExternalProcessObjectPath);
                                    }
                                    docProcess?.DeleteMsgFolder(false, false);
                                }
                            }
                            catch (Exception)
                            {
                                //Dont fail just process remaining part
                            }
                        }
                        catch (Exception)
                        {

                        }
                        docProcess = null;
                    }

                    if (idsDeleted.Any())
                    {
                        SendMessage("Message_Success_ForceDelete", string.Join(", ", idsDeleted));
                    }
                    if (idsFailed.Any())
                    {
                        SendError("Message_Error_File_Deletion", string.Join(", ", idsFailed));
                    }
                    RefreshCollectionAction.Invoke();
                    ApplyToAllMatching = false;
                    StateHasChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    LogError("Error ForceDeletion", null, ex);
                    SendError("Message_Error_ForceDelete");
                }
            }, true, false, false, false);
        }

        /// <summary>
        /// After confirmation, handles each effective row that is not Missing. API file-group
        /// batches are rolled back, their API directory removed, start and end steps logged and
        /// stats set to UserDeleted. Every other batch is flagged DeletionPending through
        /// UpdatePendingFinalize. Outcomes are collected and reported together, then the grid
        /// reloads and ApplyToAllMatching resets.
        /// </summary>
        internal void RemoveAndDelete()
        {
            ModalService.ShowPopupConfirm(GetTranslation("Confirm_Delete_Title"), GetTranslation("Confirm_Delete_Message"), async () =>
            {
                var deleteSuccess = new List<int>();
                var deleteError = new List<int>();
                try
                {
                    using var scope = ScopeFactory.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<IMonitorService>();
                    var items = await GetEffectiveItemsAsync(svc);
                    foreach (var selectedItem in items)
                    {
                        if (selectedItem.ActivityState != ActivityStates.Missing)
                        {
                            BaseDocumentProcess docProcess = null;
                            try
                            {
                                if (selectedItem.ImportObjectType == Common.Structures.ImportObjectTypes.FileGroupApi)
                                {
                                    try
                                    {
                                        docProcess = Crypto.DeserializeDocProcess<BaseDocumentProcess>(selectedItem.ExternalProcessObjectPath);
                                        // A stored object without a process id gets the row's id
                                        // as ProcessIdTemp.
                                        if (docProcess.ProcessId == 0)
                                        {
                                            docProcess.ProcessIdTemp = selectedItem.ProcessId;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    var steps = await svc.GetAllProcessStepsDesc(selectedItem.ProcessId);
                                    // As in reprocessing, Last() is the initial step. Its object
                                    // path locates the batch folder when the stored object could
                                    // not be read.
                                    var initStep = steps.Last();
                                    if (docProcess is null)
                                    {
                                        docProcess = new BaseDocumentProcess();
                                        var batchFolder = Path.GetDirectoryName(Path.GetDirectoryName(initStep.ObjectPath));
                                        docProcess.AttachmentWorkingFolder = Path.Combine(batchFolder, "A");
                                        docProcess.ValidationWorkingFolder = Path.Combine(batchFolder, "V");
                                        docProcess.ZoneSelectionWorkingFolder = Path.Combine(batchFolder, "Z");
                                        docProcess.DocumentReviewWorkingFolder = Path.Combine(batchFolder, "DR");
                                        docProcess.InsertedFilesFolder = Path.Combine(batchFolder, "I");
                                        docProcess.BatchStatesFolder = Path.Combine(batchFolder, "P");
                                        docProcess.ApiImportFolder = Path.Combine(batchFolder, "API");
                                        docProcess.Info = new Common.Structures.ImportInfo()
                                        {
                                            ObjectType = Common.Structures.ImportObjectTypes.FileGroupApi
                                        };
                                    }

                                    // The UserDeleted state is set before the rollback and the
                                    // logging calls that receive docProcess.
                                    docProcess.EntityProcess = new Common.Structures.Process()
                                    {
                                        ProcessState = ProcessStates.UserDeleted,
                                        Id = selectedItem.ProcessId,
                                    };

                                    //Rollback docs
                                    var rollbackImporter = new FileSystemConnector(null, false, null, System.Threading.CancellationToken.None);
                                    // Here the rollback runs before any step is logged, so a later
                                    // logging failure reports the row as failed after its files
                                    // were already rolled back.
                                    rollbackImporter.RollBackProcess(docProcess);

                                    //Delete directory
                                    try
                                    {
                                        // The directory is deleted only when it exists and its
                                        // parent folder is named exactly API, compared
                                        // case-sensitively. Example: D:\batches\42\API\7
                                        // qualifies, D:\batches\42\api\7 does not. Deletion errors
                                        // are ignored.
                                        if (Directory.Exists(selectedItem.FileName) && Directory.GetParent(selectedItem.FileName).Name.Equals("API"))
                                        {
                                            Directory.Delete(selectedItem.FileName, true);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    //Log start process step
                                    var addStep = await svc.LogStartProcessStep(docProcess, new Core.Settings.ActivityContainer()
                                    {
                                        Name = "Monitor",
                                        ActivityType = Common.ActivityTypes.ModuleMonitor,
                                    }, ClaimsGroup.UserDisplayName, isManual: true);
                                    if (!addStep.Succeeded)
                                    {
                                        throw new Exception("LogStartProcessStep error:  " + string.Join("; ", addStep.Errors.Select(p => p.Description)));
                                    }

                                    //Log end process step it fail falseif File open its an probleme
                                    var endStep = await svc.LogEndProcessStep(docProcess, ActivityStates.Completed, ("[Deleted by " + ClaimsGroup.UserDisplayName + "] " + selectedItem.ExternalProcessNote).Trim(), Common.ActivityTypes.ModuleMonitor);
                                    if (!endStep.Succeeded)
                                    {
                                        throw new Exception("LogEndProcessStep error:  " + string.Join("; ", endStep.Errors.Select(p => p.Description)));
                                    }

                                    //Update stats
                                    var processStatsRes = await svc.LogProcessStats(docProcess, selectedItem.ProcessId, null, ProcessStates.UserDeleted);
                                    if (!processStatsRes.Succeeded)
                                    {
                                        throw new Exception("LogProcessStats error:  " + string.Join("; ", processStatsRes.Errors.Select(p => p.Description)));
                                    }
                                }
                                else
                                {
                                    //Reinit date for updates (User second can update for finalize monitor fail)
                                    var newDateTime = DateTime.Now;

                                    //Add pending update flag
                                    var updateProcessState = await svc.UpdatePendingFinalize(selectedItem.ProcessId, ProcessStates.DeletionPending, selectedItem.LastUpdateTime, newDateTime, true, "Delete", ClaimsGroup.UserDisplayName);
                                    // Same timestamp handling as in reprocessing, with
                                    // DeletionPending as the requested state and "Delete" as the
                                    // action text.
                                    if (updateProcessState.Succeeded)
                                    {
                                        selectedItem.LastUpdateTime = newDateTime;
                                    } //If update has failed
                                    else
                                    {
                                        throw new Exception("UpdatePendingFinalize error");
                                    }
                                }
                                LogInformation("RemoveAndDelete", selectedItem.ProcessId);
                                deleteSuccess.Add(selectedItem.ProcessId);
                            }
                            catch (Exception exc)
                            {
                                // Each id is recorded at most once, even if the same row appears
                                // twice among the effective items.
                                if (!deleteError.Contains(selectedItem.ProcessId))
                                {
                                    deleteError.Add(selectedItem.ProcessId);
                                }
                                LogErrorWithId(exc, "RemoveAndDelete error", selectedItem.ProcessId);
                            }
                            docProcess = null;
                        }
                    }
                    if (deleteSuccess.Any())
                    {
                        SendMessage("Message_Success_Delete", string.Join(", ", deleteSuccess));
                    }
                    if (deleteError.Any())
                    {
                        SendError("Message_Error_File_Deletion", string.Join(", ", deleteError));
                    }
                    RefreshCollectionAction.Invoke();
                    ApplyToAllMatching = false;
                    StateHasChanged?.Invoke();
                }
                catch (Exception ex)
                {
                    LogError("Error RemoveAndDelete", null, ex);
                    SendError("Message_Error_Delete");
                }
            }, true, false, false, false);
        }

        /// <summary>
        /// With ApplyToAllMatching, the whole change runs inside a confirmation callback, and the
        /// flag resets after it; otherwise the change runs at once. The method returns true in both
        /// cases, in the first right after ShowPopupConfirm returns, without awaiting the change
        /// itself.
        /// </summary>
        internal async Task<bool> ChangeState(ActivityStates newState)
        {
            if (ApplyToAllMatching)
            {
                ModalService.ShowPopupConfirm(GetTranslation("Confirm_ChangeState_Title"), GetTranslation("Confirm_ChangeState_Message"), async () =>
                {
                    await ExecuteChangeState(newState);
                    ApplyToAllMatching = false;
                    StateHasChanged?.Invoke();
                }, true, false, false, false);
                return true;
            }

            await ExecuteChangeState(newState);
            return true;
        }

        /// <summary>
        /// Loads the effective rows once, updates the rows that are not Processing straight away
        /// and defers the Processing rows to a second confirmation. Both paths send the same
        /// timestamp pair, activity id 0 and the translated note "Changed state from {0} to {1}",
        /// filled with the row's current state text and the new state name.
        /// </summary>
        private async Task ExecuteChangeState(ActivityStates newState)
        {
            var idsUpdated = new List<int>();
            var idsFailed = new List<int>();
            using var scope = ScopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IMonitorService>();
            var allItems = (await GetEffectiveItemsAsync(svc)).ToList();
            var itemsProcessing = allItems.Where(p => p.ActivityState == ActivityStates.Processing).ToList();
            // One timestamp is shared by every row of this run.
            var newDateTime = DateTime.Now;

            if (itemsProcessing.Any())
            {
                // The callback opens its own scope, so it does not depend on the outer one, which
                // is disposed when this method returns. It appends to the same idsUpdated and
                // idsFailed lists as the loop below, so its summary includes whatever both parts
                // have recorded by the time it runs.
                ModalService.ShowPopupConfirm(GetTranslation("Confirm_ChangeState_Title"), GetTranslation("Confirm_ChangeState_Message"), async () =>
                {
                    using var callbackScope = ScopeFactory.CreateScope();
                    var callbackSvc = callbackScope.ServiceProvider.GetRequiredService<IMonitorService>();
                    foreach (var selectedItem in itemsProcessing)
                    {
                        try
                        {
                            // Processing rows are sent with priority 0, while the loop below
                            // passes each row's own priority.
                            var updateProcessState = await callbackSvc.UpdateStateChangedMonitor(selectedItem.ProcessId, newState, 0, 0, selectedItem.LastUpdateTime, newDateTime, true, string.Format(GetTranslation("Changed state from {0} to {1}"), selectedItem.ActivityStateString, newState.ToString()), ClaimsGroup.UserDisplayName);
                            if (updateProcessState.Succeeded)
                            {
                                selectedItem.LastUpdateTime = newDateTime;
                            }
                            else
                                throw new Exception(updateProcessState.Errors?.FirstOrDefault()?.Description ?? "");
                            idsUpdated.Add(selectedItem.ProcessId);
                            LogInformation("Changed state from {0} to {1}", selectedItem.ActivityStateString, newState.ToString(), selectedItem.ProcessId);
                        }
                        catch (Common.Exceptions.StateOutOfSynchException)
                        {
                            idsFailed.Add(selectedItem.ProcessId);
                            LogErrorWithId(new Exception("StateOutOfSynchException"), "ChangeState error", selectedItem.ProcessId);
                        }
                        catch (Common.Exceptions.StateLockedException)
                        {
                            idsFailed.Add(selectedItem.ProcessId);
                            LogErrorWithId(new Exception("StateLockedException"), "ChangeState error", selectedItem.ProcessId);
                            SendError("Message_Error_BatchLocked", selectedItem.ProcessId);
                        }
                        catch (Exception exc)
                        {
                            idsFailed.Add(selectedItem.ProcessId);
                            LogErrorWithId(exc, "ChangeState error", selectedItem.ProcessId);
                        }
                    }
                    if (idsUpdated.Any())
                    {
                        SendMessage("Message_Status_Updated", string.Join(", ", idsUpdated));
                    }
                    if (idsFailed.Any())
                    {
                        SendError("Message_Error_Status_Update", string.Join(", ", idsFailed));
                    }
                    RefreshCollectionAction.Invoke();
                }, true, false, false, false);
            }

            // Rows outside Processing are updated without further confirmation.
            var itemsNotProcessing = allItems.Where(p => p.ActivityState != ActivityStates.Processing).ToList();
            foreach (var selectedItem in itemsNotProcessing)
            {
                try
                {
                    var updateProcessState = await svc.UpdateStateChangedMonitor(selectedItem.ProcessId, newState, 0, selectedItem.Priority, selectedItem.LastUpdateTime, newDateTime, true, string.Format(GetTranslation("Changed state from {0} to {1}"), selectedItem.ActivityStateString, newState.ToString()), ClaimsGroup.UserDisplayName);
                    if (updateProcessState.Succeeded)
                    {
                        selectedItem.LastUpdateTime = newDateTime;
                    }
                    else
                        throw new Exception(updateProcessState.Errors?.FirstOrDefault()?.Description ?? "");
                    idsUpdated.Add(selectedItem.ProcessId);
                    LogInformation("Changed state from {0} to {1}", selectedItem.ActivityStateString, newState.ToString(), selectedItem.ProcessId);
                }
                catch (Common.Exceptions.StateOutOfSynchException)
                {
                    // An out-of-sync row is counted as failed without logging, and the loop
                    // continues.
                    idsFailed.Add(selectedItem.ProcessId);
                }

                catch (Common.Exceptions.StateLockedException)
                {
                    // A locked row gets its own locked message and also appears in the failure
                    // summary.
                    idsFailed.Add(selectedItem.ProcessId);
                    SendError("Message_Error_BatchLocked", selectedItem.ProcessId);
                }

                catch (Exception exc)
                {
                    idsFailed.Add(selectedItem.ProcessId);
                    LogErrorWithId(exc, "ChangeState error", selectedItem.ProcessId);
                    // Any other error stops the loop, so later rows are neither updated nor listed
                    // in either summary.
                    break;
                }
            }

            if (idsUpdated.Any())
            {
                SendMessage("Message_Status_Updated", string.Join(", ", idsUpdated));
            }
            if (idsFailed.Any())
            {
                SendError("Message_Error_Status_Update", string.Join(", ", idsFailed));
            }
            RefreshCollectionAction.Invoke();
        }

        /// <summary>
        /// Moves the first selected row to another activity, keeping its state and priority. It
        /// goes to confirmation only when the row is Completed or its object file still exists;
        /// otherwise it logs and sends Message_Error_BatchNotExist. The confirmation text is the
        /// translated Confirm_ChangeActivity_Message with the activity name in place of {0}.
        /// </summary>
        internal void ChangeActivity(string activityName, int activityId)
        {
            var selectedItem = SelectedItems.FirstOrDefault();
            //Reinit date for updates (User second can update for finalize monitor fail)
            var newDateTime = DateTime.Now;
            try
            {
                if (selectedItem.ActivityState == ActivityStates.Completed || File.Exists(selectedItem.ExternalProcessObjectPath))
                {
                    ModalService.ShowPopupConfirm(GetTranslation("Confirm_ChangeActivity_Title"), string.Format(GetTranslation("Confirm_ChangeActivity_Message"), activityName), async () =>
                    {
                        using var scope = ScopeFactory.CreateScope();
                        var svc = scope.ServiceProvider.GetRequiredService<IMonitorService>();
                        try
                        {
                            // Passes false where state changes pass true, and the chosen activity
                            // id where they pass 0.
                            var updateProcessState = await svc.UpdateStateChangedMonitor(selectedItem.ProcessId, selectedItem.ActivityState, activityId, selectedItem.Priority, selectedItem.LastUpdateTime, newDateTime, false, string.Format(GetTranslation("Changed activity from {0} to {1}"), selectedItem.ActivityName, activityName), ClaimsGroup.UserDisplayName);
                            if (updateProcessState.Succeeded)
                            {
                                selectedItem.LastUpdateTime = newDateTime;
                                SendMessage("Message_Success_ChangeActivity", new[] { selectedItem.ProcessId.ToString(), activityName });
                                RefreshCollectionAction.Invoke();
                            }
                            else
                                throw new Exception("UpdateStateChangedMonitor error");
                        }
                        catch (Common.Exceptions.StateOutOfSynchException)
                        {
                            // Out-of-sync and locked rows get their own messages, and the grid
                            // reloads so the user sees the current state.
                            SendError("Message_Error_BatchOutofSync", selectedItem.ProcessId);
                            RefreshCollectionAction.Invoke();
                        }
                        catch (Common.Exceptions.StateLockedException)
                        {
                            SendError("Message_Error_BatchLocked", selectedItem.ProcessId);
                            RefreshCollectionAction.Invoke();
                        }
                        catch (Exception exc)
                        {
                            LogErrorWithId(exc, "ChangeActivity error", selectedItem.ProcessId);
                            SendError("Message_Error_ChangeActivity_batch", selectedItem.ProcessId);
                            RefreshCollectionAction.Invoke();
                        }
                    }, true, false, false, false);
                }
                else
                {
                    LogErrorWithId(new Exception($"Batch '{selectedItem.ProcessId}' no longer exists at {selectedItem.ExternalProcessObjectPath}"), "ChangeActivity error", selectedItem.ProcessId);
                    SendError("Message_Error_BatchNotExist", selectedItem.ProcessId);
                }
            }
            catch (Exception exc)
            {
                LogErrorWithId(exc, "ChangeActivity error", selectedItem.ProcessId);
                SendError("Message_Error_ChangeActivity_batch", selectedItem.ProcessId);
            }
        }

        /// <summary>
        /// Same flow as ChangeState: with ApplyToAllMatching it confirms first, using the
        /// state-change title and message, and resets the flag afterwards; otherwise it runs at
        /// once.
        /// </summary>
        internal async Task<bool> ChangePriority(int newPriority)
        {
            if (ApplyToAllMatching)
            {
                ModalService.ShowPopupConfirm(GetTranslation("Confirm_ChangeState_Title"), GetTranslation("Confirm_ChangeState_Message"), async () =>
                {
                    await ExecuteChangePriority(newPriority);
                    ApplyToAllMatching = false;
                    StateHasChanged?.Invoke();
                }, true, false, false, false);
                return true;
            }

            await ExecuteChangePriority(newPriority);
            return true;
        }

        /// <summary>
        /// Updates each effective row whose object file still exists, keeping its state and sending
        /// activity id 0. Rows without the file get Message_Error_BatchNotExist and appear in
        /// neither summary list. The first exception of any kind marks that row failed and stops
        /// the loop.
        /// </summary>
        private async Task ExecuteChangePriority(int newPriority)
        {
            var idsUpdated = new List<int>();
            var idsFailed = new List<int>();
            using var scope = ScopeFactory.CreateScope();
            var svc = scope.ServiceProvider.GetRequiredService<IMonitorService>();
            var items = await GetEffectiveItemsAsync(svc);
            foreach (var selectedItem in items)
            {
                try
                {
                    if (File.Exists(selectedItem.ExternalProcessObjectPath))
                    {
                        //Reinit date for updates (User second can update for finalize monitor fail)
                        var newDateTime = DateTime.Now;
                        // Each row gets a fresh timestamp, unlike state changes, which share one
                        // for the whole run.
                        var updateProcessState = await svc.UpdateStateChangedMonitor(selectedItem.ProcessId, selectedItem.ActivityState, 0, newPriority, selectedItem.LastUpdateTime, newDateTime, false, string.Format(GetTranslation("Changed priority from {0} to {1}"), selectedItem.Priority, newPriority), ClaimsGroup.UserDisplayName);
                        if (updateProcessState.Succeeded)
                        {
                            selectedItem.LastUpdateTime = newDateTime;
                            LogInformation<int, int>("Changed priority from {0} to {1}", selectedItem.Priority, newPriority, selectedItem.ProcessId);
                        }
                        else
                            throw new Exception("UpdateStateChangedMonitor error");
                        idsUpdated.Add(selectedItem.ProcessId);
                    }
                    else
                    {
                        LogErrorWithId(new Exception($"Batch '{selectedItem.ProcessId}' no longer exists at {selectedItem.ExternalProcessObjectPath}"), "ChangePriority error", selectedItem.ProcessId);
                        SendError("Message_Error_BatchNotExist", selectedItem.ProcessId);
                    }
                    continue;
                }
                catch (Common.Exceptions.StateOutOfSynchException)
                {
                    LogErrorWithId(new Exception("StateOutOfSynchException"), "ChangePriority error", selectedItem.ProcessId);
                    idsFailed.Add(selectedItem.ProcessId);
                    break;
                }
                catch (Common.Exceptions.StateLockedException)
                {
                    LogErrorWithId(new Exception("StateLockedException"), "ChangePriority error", selectedItem.ProcessId);
                    SendError("Message_Error_BatchLocked", selectedItem.ProcessId);
                    idsFailed.Add(selectedItem.ProcessId);
                    break;
                }
                catch (Exception exc)
                {
                    LogErrorWithId(exc, "ChangePriority error", selectedItem.ProcessId);
                    idsFailed.Add(selectedItem.ProcessId);
                    break;
                }
            }
            if (idsUpdated.Any())
            {
                SendMessage("Message_Status_Updated", string.Join(", ", idsUpdated));
            }
            if (idsFailed.Any())
            {
                SendError("Message_Error_Status_Update", string.Join(", ", idsFailed));
            }
            RefreshCollectionAction.Invoke();
        }
        /// <summary>
        /// use to get the language file item
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string GetTranslation(string text)
        {
            // Uses the localizer's indexer. IStringLocalizer returns the key itself when no
            // translation exists, so a key such as "Changed state from {0} to {1}" still formats
            // correctly without a translation.
            return Localize[text];
        }

        internal void SendMessage(string message, string[] parameters = null, string title = "")
        {
            // Does nothing while the page has not assigned SendMessageAction, and after Dispose.
            SendMessageAction?.Invoke(title, message, parameters);
        }

        internal void SendError(string message, string[] parameters = null, string title = "")
        {
            SendErrorAction?.Invoke(title, message, parameters);
        }

        internal void SendError(string message, object param, string title = "")
        {
            // Wraps a single value, such as a process id or a comma-joined id list, into a
            // one-element parameter array. The value must not be null, because ToString is called
            // on it.
            SendErrorAction?.Invoke(title, message, new[] { param.ToString() });
        }

        internal void SendMessage(string message, object param, string title = "")
        {
            SendMessageAction?.Invoke(title, message, new[] { param.ToString() });
        }

        internal void LogErrorWithId(Exception ex, string messageTemplate, int processId)
        {
            // Prepends a [PID:...] prefix so every entry carries the process id as the structured
            // ProcessId property; a null exception logs the message alone.
            if (ex is not null)
            {
                Log.Error(ex, "[PID:{ProcessId}] " + messageTemplate, processId);
            }
            else
            {
                Log.Error("[PID:{ProcessId}] " + messageTemplate, processId);
            }
        }

        internal void LogInformation(string messageTemplate, int processId)
        {
            Log.Information(" [PID:{ProcessId}] " + messageTemplate, processId);
        }

        internal void LogInformation<T0>(string messageTemplate, T0 prop0, int processId)
        {
            Log.Information("[PID:{ProcessId}] " + messageTemplate, processId, prop0);
        }

        /// <summary>
        /// The prefixed template starts with {ProcessId}, so the process id is passed first and the
        /// remaining values follow in placeholder order. Example: "Changed priority from {0} to
        /// {1}" with 3 and 5 logs ProcessId, then 3, then 5.
        /// </summary>
        internal void LogInformation<T0, T1>(string messageTemplate, T0 prop0, T1 prop1, int processId)
        {
            Log.Information("[PID:{ProcessId}] " + messageTemplate, processId, prop0, prop1);
        }

        #region IDisposable

        /// <summary>
        /// Makes Dispose idempotent: a second call returns immediately.
        /// </summary>
        private bool _isDisposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path does work: it drops the references to the selection, page
        /// callbacks, services and localizer. SelectedItems becomes null, so members that read it
        /// must not run after disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            if (disposing)
            {
                SelectedItems = null;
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

            _isDisposed = true;
        }

        #endregion

    }
}
