/*
 * Backs a paged overview of external processes. It turns free search text into filter conditions,
 * fetches a page through a scoped monitor service, and sets a masked note and a localized status
 * text on each row. A process result download runs through confirmation popups and is streamed to
 * the browser by a JavaScript call. Files above a size limit are split into zip segments, sent one
 * by one and then deleted. The host assigns Localize, SpinnerService and the message delegates
 * after construction, and Dispose clears them again so late popup callbacks find them null.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Pages;
using Index = Brateria.Enterprise.Portal.Pages.Index;
using Brateria.Enterprise.Portal.Services;
using Brateria.Enterprise.Repository;
using Serilog;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Portal.Data.Overview
{
    /// <summary>
    /// Caches no rows: each refresh rebuilds the filters from SearchText and maps the results
    /// again, so only the search text and the injected services carry over between calls.
    /// </summary>
    public class OverviewViewModel : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so its cleanup runs at most once.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// SpinnerService, Localize and the UI delegates are not set here and stay null until the
        /// host assigns them.
        /// </summary>
        public OverviewViewModel(ClaimsGroup cg, ModalService modalService, IServiceScopeFactory scopeFactory, ZipHandlingService zipHandlingService, IConfiguration configuration)
        {
            ClaimsGroup = cg;
            ScopeFactory = scopeFactory;
            ModalService = modalService;
            ZipHandlingService = zipHandlingService;
            _configuration = configuration;
        }

        IConfiguration _configuration { get; set; }
        /// <summary>
        /// Used only by the download flow, which calls Show and Update on it directly, so it has to
        /// be assigned before a download is confirmed.
        /// </summary>
        internal SpinnerService SpinnerService { get; set; }
        ModalService ModalService { get; set; }
        ZipHandlingService ZipHandlingService { get; set; }
        IServiceScopeFactory ScopeFactory { get; set; }
        ClaimsGroup ClaimsGroup { get; set; }
        public String NumberOfBatches { get; set; }
        /// <summary>
        /// Raw search box text, parsed into filter conditions by CleanBatchFilter on every
        /// RefreshCollection call.
        /// </summary>
        public String SearchText { get; set; }



        /// <summary>
        /// Returns one page of rows for the caller's claims. Page, pageSize and sortConditions pass
        /// straight to GetUserProcessOverview, while the filter list joins the parsed SearchText
        /// with the column filters.
        /// </summary>
        internal async Task<PagedResult<ExternalProcessInfo>> RefreshCollection(int page, int pageSize, List<FilterCondition>? columnFilters = null, List<SortCondition>? sortConditions = null)
        {

            // Without a scope factory, an empty PagedResult is returned and no query is made.
            if (ScopeFactory == null)
            {
                return new PagedResult<ExternalProcessInfo>();
            }
            using (var scope = ScopeFactory.CreateScope())
            {
                // The monitor service comes from a fresh scope, so it lives only until this method
                // returns.
                var svc = scope.ServiceProvider.GetService<IMonitorService>();


                // Search box conditions come first and column filters are appended after them, so
                // both sets reach the service in one list.
                var filters = CleanBatchFilter(SearchText);

                if (columnFilters != null)
                {
                    filters.AddRange(columnFilters);
                }

                // Activity state filters hold the status text the user sees, so the matching
                // OverviewState is attached to each of them alongside that text.
                foreach (var filter in filters.Where(p => p.FieldName == FilterCondition.Fields.ActivityState))
                {
                    filter.OverviewState = GetOverviewStateFromFilter(filter.Value);
                }

                var result = await svc.GetUserProcessOverview(ClaimsGroup, filters, sortConditions, page, pageSize);


                foreach (ExternalProcessInfo item in result.Items)
                {
                    // Error rows get an empty note whatever the caller's rights. Other notes go
                    // through FilterLine, which masks them unless the caller has global admin, in
                    // which case they stay unchanged.
                    if (item.ActivityState == ActivityStates.Error)
                    {
                        item.ExternalProcessNote = "";
                    }
                    else
                    {
                        item.ExternalProcessNote = FilterLine(item.ExternalProcessNote, !ClaimsGroup.HasGlobalAdmin());
                    }


                    string translation = "";

                    // Status precedence: a downloadable result always reads as completed. An
                    // unprocessed process reads as error, as imported (an Import still in Ready),
                    // or as one of two processing texts depending on whether its external activity
                    // has finished. Only processed items reach the state switch below.
                    if (item.IsDownloadable)
                    {
                        translation = GetTranslation("Activity_Status_Completed");
                    }
                    else if (item.ProcessState != ProcessStates.Processed)
                    {
                        if (item.ActivityState == ActivityStates.Error)
                        {
                            translation = GetTranslation("Activity_Status_Error");
                        }
                        else if (!item.IsExternalActivityFinished)
                        {
                            if (item.ActivityType == ActivityTypes.Import && item.ActivityState == ActivityStates.Ready)
                            {
                                translation = GetTranslation("Activity_Status_Imported");
                            }
                            else
                            {
                                translation = GetTranslation("Activity_Status_Processing1");
                            }
                        }
                        else
                        {
                            translation = GetTranslation("Activity_Status_Processing2");
                        }
                    }
                    else
                    {
                        // For a processed item the state and type pick the text. For example,
                        // Completed with Validation gives Activity_Status_Processing3 and
                        // Suspended with ZoneSelection gives ModuleZoneSelection_Ready. Ready,
                        // Suspended or Completed with any other type keep the empty string set
                        // above.
                        translation = item.ActivityState switch
                        {
                            ActivityStates.Ready => item.ActivityType switch
                            {
                                ActivityTypes.ModuleZoneSelection or ActivityTypes.ZoneSelection => GetTranslation("ModuleZoneSelection_Ready"),
                                ActivityTypes.ModuleValidation or ActivityTypes.Validation => GetTranslation("ModuleValidation"),
                                ActivityTypes.ModuleDocReview or ActivityTypes.DocReview => GetTranslation("ModuleDocReview"),
                                _ => translation,
                            },
                            ActivityStates.Suspended => item.ActivityType switch
                            {
                                ActivityTypes.ModuleZoneSelection or ActivityTypes.ZoneSelection => GetTranslation("ModuleZoneSelection_Ready"),
                                ActivityTypes.ModuleValidation or ActivityTypes.Validation => GetTranslation("ModuleValidation"),
                                ActivityTypes.ModuleDocReview or ActivityTypes.DocReview => GetTranslation("ModuleDocReview"),
                                _ => translation,
                            },
                            ActivityStates.Error => GetTranslation("Activity_Status_Error"),
                            ActivityStates.Processing => GetTranslation("Activity_Status_Processing2"),
                            ActivityStates.Rejected => GetTranslation("Activity_Status_Rejected"),
                            ActivityStates.Completed => item.ActivityType switch
                            {
                                ActivityTypes.ModuleZoneSelection or ActivityTypes.ZoneSelection => GetTranslation("Activity_Status_Processing3"),
                                ActivityTypes.ModuleValidation or ActivityTypes.Validation => GetTranslation("Activity_Status_Processing3"),
                                ActivityTypes.ModuleDocReview or ActivityTypes.DocReview => GetTranslation("Activity_Status_Processing3"),
                                _ => translation,
                            },
                            _ => GetTranslation("Activity_Status_Processing1"),
                        };
                    }

                    // GetOverviewStateFromFilter later matches typed text against these
                    // translations, so both methods must use the same resource keys.
                    item.ActivityStateTranslated = translation;
                }

                return result;
            }
        }

        /// <summary>
        /// Maps typed status text back to an OverviewState by comparing it with the current
        /// translations, ignoring case. Null, blank or unmatched text gives Undefined.
        /// </summary>
        private OverviewStates GetOverviewStateFromFilter(string? searchText)
        {
            var filter = searchText?.ToLower();

            // Checks run in order and the first match wins. ZoneSelection rows in Ready and in
            // Suspended both show the ModuleZoneSelection_Ready text, and typing that text selects
            // ZoneSelectionModule.
            if (String.IsNullOrWhiteSpace(filter))
            {
                return OverviewStates.Undefined;
            }
            else if (filter.Equals(GetTranslation("Activity_Status_Processing3"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.InUse;
            }
            else if (filter.Equals(GetTranslation("Activity_Status_Processing2"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.Completing;
            }
            else if (filter.Equals(GetTranslation("Activity_Status_Processing1"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.Processing;
            }
            else if (filter.Equals(GetTranslation("Activity_Status_Error"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.Error;
            }
            else if (filter.Equals(GetTranslation("Activity_Status_Imported"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.Queue;
            }
            else if (filter.Equals(GetTranslation("ModuleZoneSelection_Suspended"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.Suspended;
            }
            else if (filter.Equals(GetTranslation("Activity_Status_Completed"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.Downloadable;
            }
            else if (filter.Equals(GetTranslation("ModuleZoneSelection_Ready"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.ZoneSelectionModule;
            }
            else if (filter.Equals(GetTranslation("ModuleValidation"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.ValidationModule;
            }
            else if (filter.Equals(GetTranslation("ModuleDocReview"), StringComparison.OrdinalIgnoreCase))
            {
                return OverviewStates.DocReviewModule;
            }
            return OverviewStates.Undefined;
        }




        /// <summary>
        /// Parses '&amp;'-separated terms. A bare word becomes a match on all fields, 'name=value'
        /// an Equal condition and 'name!value' a NotEqual condition. For example,
        /// 'invoice&amp;user!bob' gives All/'invoice'/None and User/'bob'/NotEqual. Null or blank
        /// text gives an empty list.
        /// </summary>
        internal List<FilterCondition> CleanBatchFilter(string filter)
        {

            List<FilterCondition> filters = new List<FilterCondition>();

            // Any exception ends parsing quietly and returns the conditions gathered so far, so a
            // malformed search still lets the refresh run.
            try
            {

                if (!String.IsNullOrWhiteSpace(filter))
                {
                    // 'order=desc' anywhere in the text, in any case, adds a descending Order
                    // condition ahead of the term conditions.
                    if (filter.ToLower().Contains("order=desc"))
                    {
                        filters.Add(new FilterCondition(FilterCondition.Fields.Order, "desc", FilterCondition.Conditions.Equal));
                    }

                    // Every character outside letters, digits, space and the listed punctuation
                    // and accented letters is deleted before splitting, so '(invoice)' searches
                    // for 'invoice'. The '=' and '!' separators survive.
                    Regex reg = new Regex(@"[^a-zA-Z0-9 =&!.@àéèùëêç_-]");
                    // Empty pieces from '&&' or from a leading or trailing '&' are dropped by the
                    // split option.
                    string[] keywords = reg.Replace(filter.ToLower(), "").Split("&", StringSplitOptions.RemoveEmptyEntries);

                    foreach (var keyword in keywords)
                    {
                        // A term with neither '=' nor '!' and at least one non-blank character is
                        // free text. A whitespace-only term falls into the else branch and yields
                        // nothing, because its split below gives a single part.
                        if (!keyword.Contains("=") && !keyword.Contains("!") && keyword.Trim().Any())
                        {
                            filters.Add(new FilterCondition(FilterCondition.Fields.All, keyword.Trim(), FilterCondition.Conditions.None));
                        }
                        else
                        {

                            // '=' takes precedence: any term containing '=' is Equal, even if it
                            // also contains '!'.
                            FilterCondition.Conditions condition = keyword.Contains("=") ? FilterCondition.Conditions.Equal : FilterCondition.Conditions.NotEqual;
                            // The name and value must split into exactly two parts with a
                            // non-blank value. 'a!=b' splits into three parts and 'a=' has a blank
                            // value, so both are ignored.
                            string[] sTmp = keyword.Trim().Split('=', '!');
                            if (sTmp.Length == 2 && !string.IsNullOrWhiteSpace(sTmp[1]))
                            {
                                // A name that matches an enum field name, ignoring case, is used
                                // directly, e.g. 'priority=3' gives Priority/'3'/Equal.
                                if (Enum.TryParse(sTmp[0].Trim(), true, out FilterCondition.Fields fieldName))
                                {
                                    filters.Add(new FilterCondition(fieldName, sTmp[1].Trim(), condition));
                                }
                                else
                                {
                                    // Otherwise the name is compared with the configured process
                                    // tag labels and the localized column headers. These checks
                                    // are independent, so a name equal to several labels adds one
                                    // condition per match, and a name that matches none adds
                                    // nothing.
                                    if (_configuration.GetSection("ProcessTags:ProcessTag1").Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ProcessTag1, sTmp[1].Trim(), condition));
                                    }
                                    if (_configuration.GetSection("ProcessTags:ProcessTag2").Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ProcessTag2, sTmp[1].Trim(), condition));
                                    }
                                    if (_configuration.GetSection("ProcessTags:ProcessTag3").Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ProcessTag3, sTmp[1].Trim(), condition));
                                    }
                                    if (_configuration.GetSection("ProcessTags:ProcessTag4").Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ProcessTag4, sTmp[1].Trim(), condition));
                                    }
                                    if (_configuration.GetSection("ProcessTags:ProcessTag5").Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ProcessTag5, sTmp[1].Trim(), condition));
                                    }
                                    if (_configuration.GetSection("ProcessTags:ProcessTagDesc").Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ProcessTagDesc, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["List_ActivityName"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ActivityName, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["List_Id"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ProcessId, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["List_Note"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.Note, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["Account"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.Account, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["Workflow"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.Workflow, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["List_ActivityState"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.ActivityState, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["List_TypeString"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.TypeString, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["List_User"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.User, sTmp[1].Trim(), condition));
                                    }
                                    if (Localize["List_Priority"].Value.Equals(sTmp[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        filters.Add(new FilterCondition(FilterCondition.Fields.Priority, sTmp[1].Trim(), condition));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            return filters;
        }


        /// <summary>
        /// Nothing happens until the user confirms. The callback then looks up the result path for
        /// the process and streams the file to the browser through the JavaScript function
        /// downloadFileFromStream.
        /// </summary>
        internal void DownloadBatchResult(ExternalProcessInfo item, IJSRuntime js)
        {
            ModalService.ShowPopupConfirm(GetTranslation("Confirm_Download_Title"), GetTranslation("Confirm_Download"), async () =>
            {

                try
                {
                    using (var scope = ScopeFactory.CreateScope())
                    {
                        // Taken before any transfer, so the download log gets the start time, also
                        // on the split path, which logs later.
                        var startDownloadTime = DateTime.Now;

                        var svc = scope.ServiceProvider.GetService<IMonitorService>();

                        var path = await svc.GetProcessResultPath(ClaimsGroup, item.ProcessId);

                        // A blank path, or a path with no file on disk, reports Error_Download
                        // with the process id.
                        if (!String.IsNullOrWhiteSpace(path) && File.Exists(path))
                        {
                            Log.Information(" [PID:{ProcessId}] Download BatchResult", item.ProcessId);

                            // Check the size of the file and create parts
                            var fileInfo = new FileInfo(path);
                            long fileSize = fileInfo.Length;

                            // Global.DownloadMaxSize is treated as megabytes. Only files above it
                            // take the split path, which asks for a second confirmation.
                            if (fileSize > Global.DownloadMaxSize * 1024 * 1024)
                            {
                                ModalService.ShowPopupConfirm(GetTranslation("Confirm_LargeDownload_Title"), GetTranslation("Confirm_LargeDownload_Message"), async () =>
                                {
                                    try
                                    {
                                        // The part count shown is an integer estimate: with
                                        // DownloadPartSize 100 and a 250 MiB file it is 250 / 100
                                        // + 1 = 3. The loop below uses the real segment count.
                                        SpinnerService.Show(String.Format(GetTranslation("Message_Spinner_Download_CreateParts"), (fileSize / (Global.DownloadPartSize * 1024 * 1024)) + 1), 500);
                                        await Task.Delay(1000);

                                        SpinnerService.Update(String.Format(GetTranslation("Message_Spinner_Download_CreateParts"), (fileSize / (Global.DownloadPartSize * 1024 * 1024)) + 1));
                                        var zipFileName = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid() + ".zip");
                                        // The returned segment paths are sent in list order.
                                        var segments = await ZipHandlingService.SplitZipFile(path, Global.DownloadPartSize * 1024 * 1024);

                                        for (int i = 0; i < segments.Count; i++)
                                        {
                                            await Task.Delay(500);
                                            SpinnerService.Show(String.Format(GetTranslation("Message_Spinner_Download_DownloadParts"), i + 1, segments.Count), 500);
                                            using var fileStream = new FileStream(segments[i], FileMode.Open);
                                            using var streamRef = new DotNetStreamReference(stream: fileStream);
                                            // Each part is named from the process tag description
                                            // with invalid file name characters removed, then the
                                            // formatted process id, then '.zip' and a three-digit
                                            // index starting at 000, so the second part ends in
                                            // '.zip001'.
                                            await js.InvokeVoidAsync("downloadFileFromStream", CancellationToken.None, RemoveInvalidPathChars(item.ProcessTagDescription) + "_" + item.ProcessId.ToString("{00000000}") + ".zip" + i.ToString("D3"), streamRef);
                                        }

                                        SpinnerService.Update(GetTranslation("Message_Spinner_Zip_Cleanup"));
                                        await Task.Delay(4000);
                                        // Segment files are deleted only after every part has been
                                        // sent, and a file that is already gone is skipped.
                                        for (int i = 0; i < segments.Count; i++)
                                        {
                                            if (File.Exists(segments[i]))
                                            {
                                                File.Delete(segments[i]);
                                            }
                                        }
                                        // Opens a new scope instead of reusing svc, whose scope
                                        // belongs to the outer callback and may already be
                                        // disposed when this second confirmation is answered.
                                        using (var logScope = ScopeFactory.CreateScope())
                                        {
                                            var logSvc = logScope.ServiceProvider.GetService<IMonitorService>();
                                            await logSvc.LogProcessResultDownload(ClaimsGroup, item.ProcessId, startDownloadTime);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(ex, "Error downloading Preview");
                                        SendError("Message_Error_GeneratingPreview");
                                    }
                                    finally
                                    {
                                        // Hides the spinner after the split download succeeds or
                                        // fails. The null check also covers a view model disposed
                                        // while the popup was open.
                                        SpinnerService?.Hide();
                                    }
                                }, true, false, false, false);
                            }
                            else
                            {
                                // A file within the limit is streamed straight from disk as a
                                // single '.zip' and logged through the outer scope's service.
                                SpinnerService.Show(String.Format(GetTranslation("Message_Spinner_Downloading"), item.ProcessId), 500);
                                using var fileStream = new FileStream(path, FileMode.Open);
                                using var streamRef = new DotNetStreamReference(stream: fileStream);
                                await js.InvokeVoidAsync("downloadFileFromStream", CancellationToken.None, RemoveInvalidPathChars(item.ProcessTagDescription) + "_" + item.ProcessId.ToString("{00000000}") + ".zip", streamRef);

                                await svc.LogProcessResultDownload(ClaimsGroup, item.ProcessId, startDownloadTime);

                                SpinnerService.Update(GetTranslation("Message_Spinner_Files_Retry"));
                            }
                        }
                        else
                        {
                            SendError("Error_Download", new[] { item.ProcessId.ToString() });
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    // Cancellation ends the download without a message. Any other failure is
                    // logged and reported as Error_Download with the process id.
                    Log.Error(e, "Error DownloadBatchResult");
                    SendError("Error_Download", new[] { item.ProcessId.ToString() });
                }
                finally
                {
                    // Runs for every outcome of the first confirmation callback, and is harmless
                    // after Dispose because of the null check.
                    SpinnerService?.Hide();
                }
            }, true, false, false, false);
        }

        /// <summary>
        /// Compresses one file into a chain of separate zip files named zipFileName.NNN, numbered
        /// from segmentsCreated + 1. A new zip holding the same entry starts whenever the current
        /// file on disk grows past DownloadPartSize megabytes. Returns the advanced counter.
        /// </summary>
        private static int CreateZipSegments(string path, string zipFileName, int segmentsCreated)
        {
            int size = Global.DownloadPartSize * 1024 * 1024;

            // D3 pads the number to three digits, so with segmentsCreated 0 the first file ends in
            // '.001'.
            string segmentZipFileName = $"{zipFileName}.{(segmentsCreated + 1):D3}";   //create new one to be downloaded lateron
            FileStream? fileStream = null;
            ZipOutputStream? zipOutputStream = null;
            try
            {
                fileStream = new FileStream(segmentZipFileName, FileMode.Create);
                // With Dynamic, SharpZipLib writes Zip64 headers only when a segment's sizes need
                // them.
                zipOutputStream = new ZipOutputStream(fileStream)
                {
                    UseZip64 = UseZip64.Dynamic
                };
                zipOutputStream.SetLevel(9); //Best compression

                using (var inputStream = File.OpenRead(path))
                {
                    // Every segment's entry keeps the source file name and its last write time.
                    string entryName = Path.GetFileName(path);
                    var entry = new ZipEntry(entryName)
                    {
                        DateTime = File.GetLastWriteTime(path),
                        Size = inputStream.Length
                    };
                    zipOutputStream.PutNextEntry(entry);

                    // Write the file in blocks
                    byte[] buffer = new byte[4096]; // 4KB buffer size
                    int bytesRead;
                    // Reads the source in 4 KB blocks. The size check after each write compares
                    // the length of the segment file, not the number of bytes read.
                    while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        zipOutputStream.Write(buffer, 0, bytesRead);

                        //if size of zip>  Size
                        if (fileStream.Length > size)
                        {
                            //save zipoutputstream

                            zipOutputStream.CloseEntry();
                            // The full segment is closed as a finished zip before the next one is
                            // opened, so each segment is a standalone archive holding its share of
                            // the data under the same entry name.
                            zipOutputStream.Finish();
                            zipOutputStream.Close();

                            fileStream.Close();


                            //create a rew zip
                            segmentsCreated++;
                            segmentZipFileName = $"{zipFileName}.{(segmentsCreated + 1):D3}";   //create new one to be downloaded lateron
                            fileStream = new FileStream(segmentZipFileName, FileMode.Create);
                            zipOutputStream = new ZipOutputStream(fileStream)
                            {
                                UseZip64 = UseZip64.Dynamic
                            };
                            zipOutputStream.SetLevel(9); //Best compression
                            zipOutputStream.PutNextEntry(entry);
                        }
                    }

                    zipOutputStream.CloseEntry();
                }

                segmentsCreated++;
            }
            finally
            {
                // Finishes and disposes whichever segment is still open, also when reading or
                // writing throws.
                zipOutputStream?.Finish();
                zipOutputStream?.Dispose();
                fileStream?.Dispose();
            }

            segmentsCreated++;
            return segmentsCreated;
        }



        /// <summary>
        /// Keeps each character of s that is not in the platform's invalid file name set, so on
        /// Windows 'A/B:C' becomes 'ABC'.
        /// </summary>
        private string RemoveInvalidPathChars(string s)
        {
            string invalidChars = "";
            var illegal = Path.GetInvalidFileNameChars();

            foreach (char c in s)
            {
                if (!illegal.Contains(c))
                {
                    invalidChars = invalidChars + c;
                }
            }

            return invalidChars;
        }

        /// <summary>
        /// Masks a process note for callers who may not see internals. Null input, or isFilter
        /// false, returns the line unchanged.
        /// </summary>
        private string FilterLine(string line, bool isFilter)
        {
            if (line == null)
            {
                return null;
            }
            if (isFilter)
            {
                // Two spaces before 'at ' mark a .NET stack trace frame, so the whole note is
                // replaced by '****'.
                if (line.Contains("  at "))
                {
                    return "****";
                }

                //remove aspose dll and other private data in stack
                line = line.Replace("Aspose", "");
                line = line.Replace("Foxit", "");
                line = line.Replace("Abbyy", "");

                // Matches a drive root, a UNC prefix or a slash, then any directories, then a file
                // name with an extension. For example, 'Failed C:\in\a.pdf' becomes 'Failed
                // [PATH]'.
                string pathPattern = @"(?:[A-Za-z]:\\|\\\\|/)(?:[\w\s\-.]+[\\/])*[\w\s\-.]+\.\w+";
                // Matching is limited to Global.RegexTimeout milliseconds. Going past it throws
                // RegexMatchTimeoutException to the caller, which is RefreshCollection here.
                string newLine = Regex.Replace(line, pathPattern, "[PATH]", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));

                // A note left blank after the removals is shown as '****' instead of empty.
                if (String.IsNullOrWhiteSpace(newLine))
                {
                    return "****";
                }
                else
                {
                    return newLine;
                }
            }
            else
            {
                return line;
            }
        }




        #region Action delegate to update UI

        /// <summary>
        /// Returns the localized text for a key, or the key itself while Localize is unset,
        /// including after Dispose.
        /// </summary>
        public String GetTranslation(String text)
        {
            if (Localize != null)
            {
                return Localize[text];
            }
            return text;
        }

        /// <summary>
        /// Forwards to the host's delegate as (title, message, parameters). It does nothing while
        /// no delegate is set, such as after Dispose.
        /// </summary>
        internal void SendMessage(string message, string[] parameters = null, string title = "")
        {
            SendMessageAction?.Invoke(title, message, parameters);
        }
        /// <summary>
        /// Works like SendMessage but through SendErrorAction. Callers here pass resource keys such
        /// as Error_Download, not translated text.
        /// </summary>
        internal void SendError(string message, string[] parameters = null, string title = "")
        {
            SendErrorAction?.Invoke(title, message, parameters);
        }

        internal Action StateHasChanged { get; set; }
        internal Action<String, String, string[]> SendMessageAction { get; set; } = null;
        internal Action<String, String, string[]> SendErrorAction { get; set; } = null;
        /// <summary>
        /// Resource lookup for all status and popup texts. While it is null, GetTranslation falls
        /// back to the keys.
        /// </summary>
        internal IStringLocalizer<Index> Localize { get; set; }

        #endregion

        /// <summary>
        /// Runs the managed cleanup and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Log.Information($"Disposing Overview");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Logs on every call, repeated ones included, before the guard returns.
            Log.Information("Disposing Overview {disposing}", disposing);
            if (_isDisposed)
            {
                return;
            }

            // Clearing the delegates and UI services turns late callbacks, such as a confirmation
            // answered after the page closed, into no-ops wherever they are called
            // null-conditionally.
            if (disposing)
            {
                StateHasChanged = null;
                SendMessageAction = null;
                SendErrorAction = null;
                SpinnerService = null;
                ModalService = null;
                Localize = null;
            }

            _isDisposed = true;
        }
    }
}
