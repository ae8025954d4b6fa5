/*
 * Imports mail from an Exchange Web Services mailbox into document processes and later completes
 * each process by marking, deleting or moving its source message. Import connects through
 * InitializeClient and reads the mailbox info. It then lists matching messages from the configured
 * folders, optionally recursively, and drops known or in-progress ones. Each remaining message is
 * downloaded, its attachments are stored, and it is either rule-matched at once or stored as
 * pending. The live client and a cache of folder children are shared by all methods: retry loops
 * dispose and rebuild the client, and Disconnect clears the cache. The manual download, move and
 * delete actions each build their own client.
 */
using Aspose.Email;
using Aspose.Email.Clients.Exchange.WebService;
using Aspose.Email.Tools.Search;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    /// <summary>
    /// Mail connector for an EWS mailbox. It holds one live client at a time in _client, and every
    /// helper may replace it after a failed call.
    /// </summary>
    public class EwsConnector : BaseMailConnector
    {
        /// <summary>
        /// Current EWS client. Retry loops dispose it and assign a new instance, so code must read
        /// the field again after any helper call instead of keeping a local copy.
        /// </summary>
        private IEwsMailClient _client;
        /// <summary>
        /// Optional client builder. When set, InitializeClient returns its result directly, with
        /// the user index, account and allowCancellation flag, and skips credential handling and
        /// retries. Only the internal constructor assigns it.
        /// </summary>
        private readonly Func<int, BaseAccountSettings, bool, IEwsMailClient> _clientFactory;
        /// <summary>
        /// Wait routine used between retry attempts. It receives the connector's cancellation
        /// token.
        /// </summary>
        private readonly Action<TimeSpan, CancellationToken> _delay;

        /// <summary>
        /// Maps a folder URI to its child folders, ignoring case in the key. GetFolderChildren and
        /// ListSubFolders fill it, and folder creation drops the parent's entry. Import, Disconnect
        /// and folder deletion clear it completely, so a reconnect in any retry loop forces the
        /// folders to be listed again.
        /// </summary>
        private readonly Dictionary<string, List<EwsFolderInfo>> _folderChildrenCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Public constructor. With no factory, InitializeClient builds a real Aspose client, and
        /// retries wait through MailRetryPolicy.Delay.
        /// </summary>
        public EwsConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
            : base(imp, isTest, progress, ct)
        {
            _delay = DefaultDelay;
        }

        /// <summary>
        /// Chains to the public constructor first, so _delay already holds DefaultDelay when the
        /// optional delay is applied. A null delay therefore keeps the default wait.
        /// </summary>
        internal EwsConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct, Func<int, BaseAccountSettings, bool, IEwsMailClient> clientFactory, Action<TimeSpan, CancellationToken>? delay = null)
            : this(imp, isTest, progress, ct)
        {
            _clientFactory = clientFactory;
            _delay = delay ?? _delay;
        }

        /// <summary>
        /// Default wait between retries. It forwards the delay and the token to
        /// MailRetryPolicy.Delay.
        /// </summary>
        private static void DefaultDelay(TimeSpan delay, CancellationToken ct)
        {
            MailRetryPolicy.Delay(delay, ct);
        }

        /// <summary>
        /// Every retry loop waits through this method, so an injected delay replaces all waits at
        /// once.
        /// </summary>
        private void DelayRetry(TimeSpan delay)
        {
            _delay.Invoke(delay, Ct);
        }

        /// <summary>
        /// Maps a folder URI to its slash-separated path, for folders that messages were imported
        /// from. Entries are added only when the path contains '/', so top-level folders never
        /// become candidates for RemoveEmptyParentFolders.
        /// </summary>
        private readonly Dictionary<string, string> _removableMailfolderUriList = new();

        /// <summary>
        /// Resolves completion settings in order: the selected workflow's active completion
        /// settings, then the process account's selected container settings if they are
        /// CompletionSettings, then the passed account's. A null at any step falls through to the
        /// next source, and the result is null when none applies. The caller reads SetAsRead from
        /// it.
        /// </summary>
        private static CompletionSettings? GetActiveCompletionSettings(BaseDocumentProcess docProcess, BaseAccountSettings? accountSettings = null)
        {
            return docProcess?.SelectedWorkflow?.ActiveCompletionSettings
                ?? docProcess?.AccountSettings?.SelectedExecutionContainer?.ActivitySettings as CompletionSettings
                ?? accountSettings?.SelectedExecutionContainer?.ActivitySettings as CompletionSettings;
        }

        /// <summary>
        /// Main polling entry for one mail account user. It connects and loads mailbox info; in
        /// test mode it also reports the folder tree and checks the rule folders. It then queries
        /// messages and processes at most MaxImportsPerPolling of them. A failure on one message is
        /// reported and mailed, and the loop moves on. A failure outside the loop ends this
        /// account's run. For non-test runs the finally block calls FinalizeAccountProcess,
        /// including after the early returns.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override void Import(BaseAccountSettings baseAccount, int userIndex, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports)
        {
            var account = baseAccount;
            // Both per-run collections are reset, so folder URIs and empty-folder candidates from
            // an earlier run are not carried into this one.
            _removableMailfolderUriList.Clear();
            _folderChildrenCache.Clear();
            
            // Shows the configured mailbox when it is set, otherwise the user name.
            Progress.Report(new ProgressMessage($"***** Connecting to mailbox: { (string.IsNullOrEmpty(account.MailAccountUsers[userIndex].Mailbox) ? account.MailAccountUsers[userIndex].UserName : account.MailAccountUsers[userIndex].Mailbox) } *****"));
            // The login message depends on the authentication mode. Windows authentication is
            // checked first. Any other type except client credentials shows the user name. Client
            // credentials show the mailbox, because no user signs in with them.
            if (account.MailAccountUsers[userIndex].IsWindowsAuthentication)
            {
                Progress.Report(new ProgressMessage("Logging in with default credentials"));
            }
            else if (account.ExchangeAuthType != ExchangeAuthTypes.ClientCreds)
            {
                Progress.Report(new ProgressMessage("Logging in with username: " + account.MailAccountUsers[userIndex].UserName));
            }
            else
            {
                Progress.Report(new ProgressMessage("Logging into mailbox: " + account.MailAccountUsers[userIndex].Mailbox));
            }
            
            try
            {
                try
                {
                    // A cancellation while the client is being built disposes any client and
                    // propagates. Any other failure is replaced by a generic exception that
                    // carries only the original message text.
                    _client = InitializeClient(userIndex, account);
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception e)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + e.Message);
                }

                // The proxy is set after the client is built and before the first mailbox call.
                if (!string.IsNullOrWhiteSpace(account.Proxy))
                    _client.Proxy = new WebProxy(account.Proxy);

                // A cancellation requested at this point returns quietly; the finally block still
                // runs.
                if (Ct.IsCancellationRequested)
                {
                    Progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Block));
                    return;
                }

                EwsMailboxInfo info = null;
                try
                {
                    // In test mode a failure here is rethrown, so the outer handler records a
                    // failed test result. In normal mode the error is reported and the account is
                    // skipped for this run.
                    info = GetMailboxInfo(userIndex, account, true);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception getMailBoxInfoEx)
                {
                    if (IsTest)
                    {
                        throw;
                    }
                    Progress.Report(new ProgressMessage($"Error loading mailbox info: {getMailBoxInfoEx.Message}", getMailBoxInfoEx, false));
                    return;
                }

                // Test mode sends the folder tree as a progress object. It then checks that every
                // distinct folder referenced by a rule resolves, without creating anything.
                if (IsTest)
                {
                    Progress.Report(new ProgressMessage("Loading mail folders list"));
                    List<MailFolder> folders = PopulateFoldersList(userIndex, account, info);
                    
                    Progress.Report(new ProgressMessage{Object = folders});

                    // Both lists hold pairs of folder path and rule name. The call with true
                    // supplies the folders to check; the other supplies every rule that uses each
                    // folder, so all affected rules can be named.
                    List<KeyValuePair<string, string>> srcStoreMailFolders = account.GetStoredMailFolders(account, true);
                    List<KeyValuePair<string, string>> allStoredMailFolders = account.GetStoredMailFolders(account);
                    Exception? ex = null;

                    // Each failing folder is reported, and only afterwards is an error thrown, so
                    // one test run lists all missing folders.
                    foreach (var f in srcStoreMailFolders.Select(p => p.Key).Distinct())
                    {
                        Progress.Report(new ProgressMessage($"Checking rule folder {f}"));
                        try
                        {
                            // The default folder maps to the inbox and needs no lookup.
                            if (!f.Equals(MailFolder.DefaultFolder))
                                GetFolderUri(f, info.RootUri, account.MailFolderAliases, out var _, false);
                        }
                        catch (Exception realEx)
                        {
                            // Only the first failure is kept. ExceptionDispatchInfo rethrows it
                            // after the loop with its original stack trace.
                            ex ??= realEx;
                            foreach (var ruleFolder in allStoredMailFolders.Where(p => p.Key.Equals(f)))
                                Progress.Report(new ProgressMessage($"Rule folder '{ruleFolder.Key}' does not exist. Rule '{ruleFolder.Value}'"));
                        }
                    }
                    if(ex != null)
                        ExceptionDispatchInfo.Capture(ex).Throw();
                }

                Ct.ThrowIfCancellationRequested();
                Progress.Report(new ProgressMessage("Retrieving mails..."));
                // List messages
                var queryBuilder = new Aspose.Email.Clients.Exchange.ExchangeQueryBuilder();
                // Messages received since MaxDateReceived are queried. The upper bound applies
                // only when MaxDateReceivedTo falls in 2050 or earlier. With a year of 9999, for
                // example, only the lower bound is used.
                queryBuilder.InternalDate.Since(account.MaxDateReceived);
                if (account.MaxDateReceivedTo.Year <= 2050)
                {
                    queryBuilder.InternalDate.Before(account.MaxDateReceivedTo);
                }

                // For unread-only imports, messages carrying the Read flag are excluded.
                if (account.ImportUnreadOnly) queryBuilder.HasNoFlags(Aspose.Email.Clients.Exchange.ExchangeMessageFlag.Read);
                var query = queryBuilder.GetQuery();
                var available_imports = new List<ExchangeMessageInfoExt>();
                var processedMailFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // With no configured folders, only the inbox is listed, labelled "Inbox".
                if (!account.MailFolders.Any())
                {
                    available_imports = ListMessages(userIndex, account, info.InboxUri, "Inbox", query, account.ImportRecursive);
                }
                else
                {
                    var folderUri = "";
                    // Each configured folder is resolved without creating it. The default entry
                    // maps to the inbox URI and is labelled "Default".
                    foreach (string mailFolder in account.MailFolders)
                    {
                        string folderName = null;
                        Progress.Report(new ProgressMessage("Checking folder " + mailFolder));
                        if (mailFolder.Equals(MailFolder.DefaultFolder))
                        {
                            folderUri = info.InboxUri;
                            folderName = "Default";
                        }
                        else
                        {
                            folderUri = GetFolderUri(mailFolder, info.RootUri, account.MailFolderAliases, out folderName, false);
                        }

                        // Two entries that resolve to the same URI, such as an alias and the
                        // folder's own name, are listed once. The URI comparison ignores case.
                        if (!processedMailFolders.Add(folderUri)) continue;
                        available_imports.AddRange(ListMessages(userIndex, account, folderUri, folderName, query, account.ImportRecursive));
                    }
                }

                // FilterObjectsList returns the IDs already known to the database, and messages
                // with those IDs are dropped before counting.
                if (account.IgnorePreviouslyProcessed)
                {
                    var handler = new ReportDataHandler(progress: Progress, ct: Ct);
                    var ignoreIds = handler.FilterObjectsList(available_imports.Select(p => p.Info.MessageId).ToList(), BaseImporter.BaseSettings.DataBaseSettings);
                    available_imports = available_imports.Where(p => !ignoreIds.Contains(p.Info.MessageId)).ToList();
                }
                
                // The count is reported before the cap. With 250 available messages and
                // MaxImportsPerPolling set to 100, 100 are processed; a value of 0 or less means
                // no cap.
                var mailscount = available_imports.Count;
                Progress.Report(new ProgressMessage("Mail count: " + mailscount));
                if (account.MaxImportsPerPolling > 0)
                    mailscount = Math.Min(mailscount, account.MaxImportsPerPolling);

                // The test result is set to Success before the loop; a failure in the loop
                // overwrites it with a Failed text.
                account.MailAccountUsers[userIndex].TestResult = "Success";
                Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });
                if (mailscount > 0)
                {
                    Progress.Report(new ProgressMessage("Checking first " + mailscount + " messages..."));
                    // The upper bound is read on every pass, because mailscount can grow inside
                    // the loop when a message is skipped.
                    for (var i = 0; i <= mailscount - 1; i++)
                    {
                        // Low memory stops the whole run only outside test mode. The license
                        // volume check throws OutOfVolumeException, which the outer handler
                        // catches.
                        if (!IsTest && !BaseImporter.CheckMemoryValid()) return;
                        if (Ct.IsCancellationRequested)
                        {
                            Progress.Report(new ProgressMessage("Application was stopped! No further processing will be started.", 0, ProgressTypes.Block));
                            return;
                        }
                        if (!IsTest && !BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                            throw new OutOfVolumeException();

                        // Create InfoObject
                        var import_info = new ImportInfo(ImportObjectTypes.Ews);
                        // Declared outside the try block, so the per-message handler can mark
                        // processing started and route rule-matching errors.
                        BaseDocumentProcess? procInfo = null;
                        long? processId = null;
                        try
                        {
                            var msginfo = available_imports[i].Info;

                            // Both times default to now. endtime is updated after a successful
                            // download, and starttime goes into the error record when the download
                            // fails.
                            DateTime starttime = DateTime.Now;
                            DateTime endtime = DateTime.Now;
                            MailMessage? msg = null;
                            var receivers = "";
                            
                            // Get from and to recipients
                            receivers = "";
                            // Recipients are joined with '|': two addresses a and b give "a|b",
                            // and an empty list gives "".
                            for (var it = 0; it < msginfo.To.Count; it++)
                                receivers += (receivers.Equals("") ? "" : "|") + msginfo.To[it];
                            import_info.To = receivers;
                            receivers = "";
                            for (var it = 0; it < msginfo.CC.Count; it++)
                                receivers += (receivers.Equals("") ? "" : "|") + msginfo.CC[it];
                            import_info.Cc = receivers;
                            // The received date is stored in local time.
                            import_info.DateReceived = msginfo.Date.ToLocalTime();
                            import_info.Subject = msginfo.Subject ?? "";
                            import_info.MessageID = msginfo.MessageId;
                            import_info.UniqueUri = msginfo.UniqueUri;
                            import_info.ParentMailFolder = available_imports[i].MailFolder;
                            import_info.User = account.MailAccountUsers[userIndex].DescriptionFilled;
                            import_info.From = msginfo.From != null ? msginfo.From.ToString() : "";
                            import_info.Size = msginfo.Size;
                            // The size is divided by 1000 and printed with two decimals: 15360
                            // bytes gives "15.36kb".
                            import_info.SizeString = (import_info.Size / 1000.0).ToString("f2") + "kb";

                            // Force fetch of the complete message when MessageID or sender is missing
                            if (string.IsNullOrEmpty(import_info.MessageID) || string.IsNullOrEmpty(import_info.From))
                            {
                                processId = CaptureProcessingStart();
                                Progress.Report(new ProgressMessage("MessageID is empty, Downloading message " + (i + 1), 0, ProgressTypes.Block));
                                msg = FetchMessage(userIndex, account, msginfo, i);
                                import_info.From = msg.From != null ? msg.From.ToString() : "";
                                import_info.MessageID = msg.MessageId;
                            }

                            // if not testing, check if already in progress
                            if (!IsTest)
                            {
                                // LogInitialObject registers the message in the database. A result
                                // that is not new means another process already handles the
                                // message.
                                var check = new ReportDataHandler(progress: Progress, ct: Ct).LogInitialObject(BaseImporter.BaseSettings.DataBaseSettings, import_info);
                                if (!check.IsNew)
                                {
                                    Progress.Report(new ProgressMessage("=== Parsing message " + (i + 1) + " of " + mailscount + " ===", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"MailFolder: {import_info.ParentMailFolder}", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"[*] Subject: {import_info.Subject}", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"[*] From: {import_info.From}", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"Message is already in progress with ID {check.ProcessId} and will be ignored", 0, ProgressTypes.Obsolete));
                                    // A skipped message does not count toward the cap: mailscount
                                    // rises by one, but never past the number available. With 3
                                    // available, a cap of 2 and message 0 already in progress,
                                    // mailscount becomes 3, so messages 1 and 2 are processed.
                                    mailscount = Math.Min(available_imports.Count, mailscount + 1);
                                    continue;
                                }
                            }
                            Progress.Report(new ProgressMessage("=== Parsing message " + (i + 1) + " of " + mailscount + " ===", 0, ProgressTypes.Obsolete));
                            Progress.Report(new ProgressMessage($"MailFolder: {import_info.ParentMailFolder}", 0));

                            // A message from a nested folder (a path with '/') registers that
                            // folder as a candidate for removal once it is empty.
                            if (!_removableMailfolderUriList.ContainsKey(available_imports[i].MailFolderUri) && available_imports[i].MailFolder.Contains("/"))
                                _removableMailfolderUriList.Add(available_imports[i].MailFolderUri, available_imports[i].MailFolder);

                            // The subject is logged only in test mode or when subject logging is
                            // enabled.
                            if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoSubject)
                                Progress.Report(new ProgressMessage($"[*] Subject: {import_info.Subject}", 0));

                            // The test branch writes no database record. With includeRuleMatching
                            // it downloads the message, stores attachments in a time-stamped
                            // working folder under testWrkFolder, runs rule matching, reports the
                            // match, and then deletes the temporary folder.
                            if (IsTest)
                            {
                                procInfo = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex]);
                                procInfo.AccountSettings = account;
                                if (includeRuleMatching)
                                {
                                    Progress.Report(new ProgressMessage($"Downloading message {i + 1}", 0, ProgressTypes.Block));
                                    // download message
                                    msg = FetchMessage(userIndex, account, msginfo, i);
                                    import_info.From = msg.From != null ? msg.From.ToString() : "";
                                    Progress.Report(new ProgressMessage($"[*] From: {import_info.From}", 0));
                                    procInfo.CurrentMessage = msg;
                                    procInfo.UniqueUri = msginfo.UniqueUri;
                                    procInfo.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), i.ToString());
                                    StoreAttachments(msg, import_info, procInfo, account.AttachmentType);
                                    import_info.Body = msg.Body;
                                    import_info.BodyHtml = msg.HtmlBody;
                                    import_info.Subject = msg.Subject ?? "";
                                    import_info.Priority = (MessagePriority)msg.Priority;
                                    import_info.CurrentMailMessage = msg;

                                    // Perform rule matching
                                    Progress.Report(new ProgressMessage("Performing rule matching..."));
                                    (var rules, var container) = procInfo.GetDocProcessExecutionBlock(import_info, account, Progress, Ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);
                                    // CurrentMailMessage is set only while rules are matched; it
                                    // is cleared before import_info is sent as a progress object.
                                    import_info.CurrentMailMessage = null;

                                    Progress.Report(new ProgressMessage($"Advanced license count: {procInfo.AdvLicenseCount}"));
                                    import_info.MatchedRules = rules;
                                    import_info.MatchedContainer = container;
                                    // Builds a one-element array from the matched container's
                                    // name. The join gives that name, or an empty text when
                                    // nothing matched.
                                    Progress.Report(new ProgressMessage("Message matched to: " + string.Join("; ", ((string?[])[import_info.MatchedContainer?.Name]))));
                                    // delete msgFolder
                                    Directory.Delete(procInfo.AccountTempFolder, true);
                                }
                                Progress.Report(new ProgressMessage {Object = import_info});
                            }
                            else
                            {
                                if (!_removableMailfolderUriList.ContainsKey(available_imports[i].MailFolderUri) && available_imports[i].MailFolder.Contains("/"))
                                    _removableMailfolderUriList.Add(available_imports[i].MailFolderUri, available_imports[i].MailFolder);

                                // Initialize Process
                                procInfo = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings)
                                {
                                    AccountSettings = account,
                                    StartDownloadTime = DateTime.Now,
                                    StartProcessTime = DateTime.Now                                
                                };
                                
                                // download Message
                                try
                                {
                                    // A start is captured once per message. If the missing-ID
                                    // branch already captured one, it is reused.
                                    if (processId == null) processId = CaptureProcessingStart();

                                    // The message may already have been downloaded by the
                                    // missing-ID branch.
                                    if (msg == null) 
                                        msg = FetchMessage(userIndex, account, msginfo, i);
                                    // FetchMessage returns null only when the server reported
                                    // ErrorItemNotFound, meaning the item left the folder between
                                    // listing and download; the message is skipped.
                                    if (msg == null)
                                    {
                                        Progress.Report(new ProgressMessage($"Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.Obsolete));
                                        continue;
                                    }

                                    // Marks processing as started once the download has succeeded.
                                    MarkProcessingStarted(processId);
                                    import_info.From = msg.From != null ? msg.From.ToString() : "";
                                    import_info.Subject = msg.Subject ?? "";
                                    import_info.CurrentMailMessage = msg;
                                    if(IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoFrom)
                                        Progress.Report(new ProgressMessage($"From: {import_info.From}", 0));
                                    // If mail was not loaded before, check license volume
                                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                                        throw new OutOfVolumeException();
                                    endtime = DateTime.Now;
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // After a failed download the captured start is still closed.
                                    // An ErrorDownload initial process is then logged, an alert
                                    // mail is sent if configured, and the loop moves to the next
                                    // message.
                                    if(processId != null)
                                        MarkProcessingStarted(processId);
                                    procInfo!.InitProcessNote = "Error downloading message: " + msginfo.UniqueUri + " - Error: " + ex.Message + Environment.NewLine + ex.StackTrace;
                                    Progress.Report(new ProgressMessage(procInfo.InitProcessNote, 0));
                                    if (!IsTest)
                                    {
                                        procInfo.StartProcessTime = starttime;
                                        procInfo.StartDownloadTime = starttime;
                                        procInfo.AddException(new ProcessException(new ActivityContainer(), new Exception("Error downloading email with index" + i + " Error: " + ex.Message + Environment.NewLine + ex.StackTrace)));
                                        procInfo.AccountSettings = account;
                                        procInfo.InitProcessAction = InitProcessActions.ErrorDownload;
                                        this.ReportDataHandler.LogInitialProcess(BaseImporter.BaseSettings.DataBaseSettings, import_info, procInfo, false, false);
                                        if (CoreSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError)
                                            BaseImporter.SendGlobalErrorMailOther(null, procInfo, account);
                                    }
                                    continue;
                                }
                                // set message identifier
                                procInfo.CurrentMessage = msg;
                                procInfo.UniqueUri = msginfo.UniqueUri;

                                // generate working folders
                                procInfo.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), i.ToString());

                                // Store attachments
                                StoreAttachments(msg, import_info, procInfo, account.AttachmentType);
                                import_info.Priority = (MessagePriority)msg.Priority;
                                import_info.Body = msg.Body;
                                import_info.BodyHtml = msg.HtmlBody;
                                import_info.Subject = msg.Subject ?? "";
                                procInfo.SrcMailFolder = import_info.ParentMailFolder;
                                procInfo.Info = import_info;
                                procInfo.EndDownloadTime = endtime;
                                // The process tag reads "[FROM] sender - [SUBJECT] subject".
                                procInfo.ProcessTagDescription = "[FROM] " + procInfo.Info.From + " - [SUBJECT] " + procInfo.Info.Subject;
                                // When pending rule matching is enabled, matching runs now.
                                // Otherwise the process is stored as pending through
                                // StoreRuleMatchPending.
                                if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                                {
                                    Progress.Report(new ProgressMessage("Performing rule matching..."));
                                    // Copies into locals, so the callback uses this message's
                                    // values.
                                    var currentDocProcess = procInfo;
                                    var currentMsgInfo = msginfo;
                                    var currentAccount = account;
                                    var currentUserIndex = userIndex;
                                    // Callback handed to ProcessRuleMatching. Once a workflow is
                                    // selected, it moves the message to the workflow's processing
                                    // folder unless that folder is empty or default. It then
                                    // records the success and error target folders for completion.
                                    Action movePending = () =>
                                    {// Move after rule match
                                        var workflow = currentDocProcess.SelectedWorkflow;
                                        if (workflow != null)
                                        {
                                            if (!string.IsNullOrWhiteSpace(workflow.MailFolderProcessingPath) && !workflow.MailFolderProcessingPath.Equals(MailFolder.DefaultFolder))
                                            {
                                                MoveMessageToProcessingFolder(currentUserIndex, currentAccount, currentMsgInfo, workflow.MailFolderProcessingPath, currentDocProcess);
                                            }
                                            // First throws InvalidOperationException when the
                                            // workflow has no CompletionProcessedSettings
                                            // activity; the per-message handler then deals with
                                            // it.
                                            var comp = (CompletionProcessedSettings)workflow.Activities.First(p => p.ActivitySettings is CompletionProcessedSettings).ActivitySettings;
                                            // MailFolderCollection holds the success target folder
                                            // first and the error target folder second.
                                            currentDocProcess.MailFolderCollection = [comp.MailFolderTargetPath, workflow.CompletionErrorSettings.MailFolderTargetPath];
                                        }
                                    };
                                    // A false result ends the whole Import run, not just this
                                    // message; the finally block still runs.
                                    if (!ProcessRuleMatching(currentDocProcess, false, movePending))
                                        return;
                                }
                                else
                                {
                                    StoreRuleMatchPending(procInfo, this);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Marks processing started even on failure, so a captured start is
                            // closed before the error is handled.
                            if (processId != null)
                                MarkProcessingStarted(processId);
                            // Cancellation and AggregateException leave the per-message handler,
                            // and the outer handler then stops the run.
                            if (ex is OperationCanceledException || ex is AggregateException)
                                throw;
                            if (IsTest)
                            {
                                account.MailAccountUsers[userIndex].TestResult = "Failed: " + ex.Message;
                                Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });
                                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}"));
                            }
                            else
                            {
                                // Errors whose text mentions insufficient memory are counted on
                                // the importer.
                                if (ex.Message.Contains("Insufficient memory"))
                                    BaseImporter.OutOfMemoryExceptionCounter++;
                                // If the process already reached the MatchRuleImported stage, the
                                // error goes through the rule-matching finalization. A true result
                                // means it was handled, and the loop continues without a global
                                // error mail.
                                if (procInfo != null && procInfo.InitProcessAction == InitProcessActions.MatchRuleImported)
                                {
                                    if (procInfo.Exceptions == null || !procInfo.Exceptions.Any())
                                        procInfo.AddException(new ProcessException(new ActivityContainer(), ex));
                                    if (FinalizeRuleMatchingErrorOrProcess(procInfo, account, ex))
                                        continue;
                                }
                                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}", ex));

                                // Attempt to set Mail as read
                                try
                                {
                                    // Marks the message as read on a best-effort basis when the
                                    // completion settings ask for it. Any failure is ignored, so
                                    // error reporting still happens.
                                    if (GetActiveCompletionSettings(procInfo, account)?.SetAsRead == true)
                                    {
                                        Progress.Report(new ProgressMessage("Attempting to set message as read", 0));
                                        _client.SetReadFlag(available_imports[i].Info.UniqueUri, true);
                                    }
                                }
                                catch (Exception) { }
                                // An error record with index 0 carries the import info and the
                                // exception for the global error mail.
                                var errorDocInfo = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings) { Info = import_info };
                                errorDocInfo.AddException(new ProcessException(new ActivityContainer(), ex));
                                errorDocInfo.AccountSettings = account;
                                BaseImporter.SendGlobalErrorMailOther(ex, errorDocInfo, account);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation anywhere in the run ends it with a message. An AggregateException
                // is treated the same way only when its inner exception is a cancellation;
                // otherwise it is rethrown.
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                return;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException is not OperationCanceledException) throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                return;
            }
            catch (Exception e)
            {
                // Test mode records a Failed result on the user. Normal mode reports the error and
                // sends a global error mail with a new error record.
                if (IsTest)
                {
                    account.MailAccountUsers[userIndex].TestResult = "Failed: " + e.Message;
                    Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {e.Message}"));
                }
                else
                {
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {e.Message}", e));
                    var wrkdocInfo = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings);
                    wrkdocInfo.AddException(new ProcessException(new ActivityContainer(), e));
                    wrkdocInfo.AccountSettings = account;
                    BaseImporter.SendGlobalErrorMailOther(e, wrkdocInfo, account);
                }
            }
            finally
            {
                // Runs for non-test runs on every exit path, including the early returns.
                if (!IsTest) FinalizeAccountProcess();
            }
        }

        /// <summary>
        /// Forwards to ProcessRuleMatchingMail unchanged.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool ProcessRuleMatchingEws(BaseDocumentProcess docProcess, bool handleErrors)
        {
            return ProcessRuleMatchingMail(docProcess, handleErrors);
        }

        /// <summary>
        /// Runs rule matching for a stored process and returns true only when a container was
        /// matched and ProcessMessage ran. With handleErrors false, every exception propagates.
        /// With handleErrors true, a cancellation rolls the process back. OutOfVolumeException and
        /// any AggregateException not caused by cancellation are rethrown. Other errors are
        /// recorded and mailed, and the method returns false.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override bool ProcessRuleMatchingMail(BaseDocumentProcess docProcess, bool handleErrors)
        {
            var account = docProcess.AccountSettings;
            try
            {
                docProcess.StartRuleMatchTime = DateTime.Now;
                (var rules, var container) = docProcess.GetDocProcessExecutionBlock(docProcess.Info, account, Progress, Ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);
                // Matching no longer needs the loaded message, so it is detached from the info.
                docProcess.Info.CurrentMailMessage = null;
                docProcess.Info.MatchedRules = rules;
                docProcess.Info.MatchedContainer = container;
                
                // A workflow listed as unprocessable is rolled back and returns false, so the next
                // polling run picks the message up again.
                if (container != null && BaseImporter.UnprocessableWorkflowIds.Contains(container.Id))
                {
                    RollBackProcess(docProcess);
                    Progress.Report(new ProgressMessage("Workflow requires a component currently not reachable and will be ignored and reprocessed next polling", 0, ProgressTypes.Normal));
                    return false;
                }
                
                var workflow = container?.ActivitySettings as Workflow;
                if (workflow != null) docProcess.SelectedWorkflow = workflow;

                docProcess.SetDocProcessRules(account, rules, container);
                // AccountSettings is replaced by a copy from ObjectCopier.Clone before
                // ProcessMessage runs.
                docProcess.AccountSettings = Common.ObjectCopier.Clone<BaseAccountSettings>(docProcess.AccountSettings!);
                docProcess.EndRuleMatchTime = DateTime.Now;
                ProcessMessage(docProcess, docProcess.Info);
                return true;
            }
            catch (OperationCanceledException)
            {
                if (!handleErrors)
                {
                    throw;
                }
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (AggregateException ex)
            {
                if (!handleErrors)
                {
                    throw;
                }
                if (ex.InnerException is not OperationCanceledException) throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (Exception ex)
            {
                if (!handleErrors)
                {
                    throw;
                }
                // OutOfVolumeException is always rethrown here, even when errors are otherwise
                // handled.
                if (ex is OutOfVolumeException)
                    throw;
                if(ex.Message.Contains("Insufficient memory"))
                    BaseImporter.OutOfMemoryExceptionCounter++;
                if (docProcess.Exceptions == null || !docProcess.Exceptions.Any())
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                
                // A true result means the error was already finalized as a process error, so the
                // method returns false without further reporting.
                if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, ex))
                    return false;

                Progress.Report(new ProgressMessage("Error processing account '" + account.Name + "'. Message: " + ex.Message, ex));

                // Attempt to set Mail as read
                try
                {
                    // Best-effort mark as read, controlled by the resolved completion settings;
                    // any failure is ignored.
                    if (GetActiveCompletionSettings(docProcess, account)?.SetAsRead == true)
                    {
                        Progress.Report(new ProgressMessage("Attempting to set message as read", 0));
                        _client.SetReadFlag(docProcess.Info.UniqueUri, true);
                    }
                }
                catch (Exception) { }
                BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
            }

            // All handled error paths end here with false.
            return false;
        }

        /// <summary>
        /// Download Message and Save to File
        /// </summary>
        /// <param name="account">Selected Account</param>
        /// <param name="userIndex"></param>
        /// <param name="messageId">MessageId</param>
        /// <param name="folderName">Mailfolder Name in which the message is located</param>
        /// <param name="fileName">Path to export the message to</param>
        public override void DownloadMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string fileName)
        {
            //Initialize Exchangeclient
            try
            {
                // A fresh client is built for this call, and any failure is rewrapped with a
                // reachability hint.
                Progress.Report(new ProgressMessage("Connecting to mailserver"));
                _client = InitializeClient(userIndex, account);
            }
            catch (Exception ex)
            {
                throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + ex.Message);
            }
            Progress.Report(new ProgressMessage("Searching message in folder: " + folderName));
            // The root URI is read first. The inbox is looked up separately when the folder is
            // "Default"; otherwise the path is resolved without creating it, and folderName
            // receives the resolved path.
            var rootfolderURI = GetMailboxInfo(userIndex, account, true).RootUri;
            string folderUri;
            if (folderName.Equals("Default"))
            {
                folderUri = GetMailboxInfo(userIndex, account, true).InboxUri;
            }
            else
            {
                folderUri = GetFolderUri(folderName, rootfolderURI, account.MailFolderAliases, out folderName, false);
            }

            EwsMessageInfo? msginfo = null;

            // A known unique URI fetches the message directly, with no folder search.
            if (!string.IsNullOrWhiteSpace(uniqueUri))
            {
                Progress.Report(new ProgressMessage("Saving message"));
                var fullMsg = _client.FetchMessage(uniqueUri);
                // The file extension picks the format: ".msg" saves as Unicode MSG and ".eml" as
                // EML, ignoring case. Any other extension saves nothing.
                switch (Path.GetExtension(fileName).ToLower())
                {
                    case ".msg":
                        fullMsg.Save(fileName, SaveOptions.DefaultMsgUnicode);
                        break;
                    case ".eml":
                        fullMsg.Save(fileName, SaveOptions.DefaultEml);
                        break;
                }
                _client.Dispose();
                return;
            }

            // Without a unique URI, the message is searched by MessageId, first in the resolved
            // folder and then from the root folder; the first hit is used.
            var queryBuilder = new Aspose.Email.Clients.Exchange.ExchangeQueryBuilder();
            queryBuilder.MessageId.Equals(messageId);
            var query = queryBuilder.GetQuery();
            _client.ListMessages(folderUri, false);
            if (!string.IsNullOrEmpty(folderUri))
            {
                msginfo = _client.ListMessages(folderUri, 1, query, true).FirstOrDefault();
            }

            Ct.ThrowIfCancellationRequested();

            if (msginfo == null)
            {
                Progress.Report(new ProgressMessage("Message not found... Searching all folders"));
                msginfo = _client.ListMessages(rootfolderURI, 1, query, true).FirstOrDefault();
            }

            if (msginfo != null)
            {
                Progress.Report(new ProgressMessage("Saving message"));
                var fullMsg = _client.FetchMessage(msginfo.UniqueUri);
                switch (Path.GetExtension(fileName).ToLower())
                {
                    case ".msg":
                        fullMsg.Save(fileName, SaveOptions.DefaultMsgUnicode);
                        break;
                    case ".eml":
                        fullMsg.Save(fileName, SaveOptions.DefaultEml);
                        break;
                }
                _client.Dispose();
                return;
            }
            _client.Dispose();
            // When neither search finds the message, the client is disposed and the call fails.
            throw new Exception("Message cannot be found");
        }

        /// <summary>
        /// Moves message from source folder to target folder
        /// </summary>
        /// <param name="account">relevant account</param>
        /// <param name="userIndex">userIndex</param>
        /// <param name="messageId">MessageId of message</param>
        /// <param name="folderName">Source folder</param>
        /// <param name="targetFolderName">Target folder</param>
        public override void MoveMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string targetFolderName)
        {
            try
            {
                // Identical source and target folders make the move a no-op, before any connection
                // is made.
                if (folderName.Equals(targetFolderName))
                {
                    return;
                }

                Ct.ThrowIfCancellationRequested();

                // Get mailbox info
                try
                {
                    Progress.Report(new ProgressMessage("Connecting to mailserver"));
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception e)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + e.Message);
                }

                // The root URI anchors both lookups. Folder names are resolved without creating
                // them, and a target of exactly "Default" maps to the inbox.
                var rootfolderUri = GetMailboxInfo(userIndex, account, true).RootUri;


                // Find Folderid for source folder
                var folderUri = GetFolderUri(folderName, rootfolderUri, account.MailFolderAliases, out folderName, false);
                string targetFolderUri = null;
                // Find Folderid for target folder
                if (string.Equals(targetFolderName, "Default", StringComparison.Ordinal))
                {
                    targetFolderUri = GetMailboxInfo(userIndex, account, true).InboxUri;
                }
                else
                {
                    targetFolderUri = GetFolderUri(targetFolderName, rootfolderUri, account.MailFolderAliases, out folderName, false);
                }
                EwsMessageInfo? msginfo = null;

                // A known unique URI is marked unread and moved directly, without searching by
                // MessageId.
                if (!string.IsNullOrWhiteSpace(uniqueUri))
                {
                    _client.SetReadFlag(uniqueUri, false);
                    _client.MoveItem(uniqueUri, targetFolderUri);
                    return;
                }

                var queryBuilder = new Aspose.Email.Clients.Exchange.ExchangeQueryBuilder();
                queryBuilder.MessageId.Equals(messageId);
                var query = queryBuilder.GetQuery();

                //Find message in source folder
                Progress.Report(new ProgressMessage("Searching message in folder: " + folderName));
                if (!string.IsNullOrEmpty(folderUri))
                {
                    msginfo = _client.ListMessages(folderUri, 1, query, true).FirstOrDefault();
                }

                Ct.ThrowIfCancellationRequested();

                // A found message is marked unread and moved. If it is not found, the client is
                // disconnected and the call fails.
                if (msginfo != null) // Move message to target folder
                {

                    Progress.Report(new ProgressMessage("Moving message to folder: " + targetFolderName));
                    _client.SetReadFlag(msginfo.UniqueUri, false);
                    if (targetFolderUri != null)
                    {
                        _client.MoveItem(msginfo.UniqueUri, targetFolderUri);
                    }

                    Disconnect();
                }
                else
                {
                    Disconnect();
                    throw new Exception("Message cannot be found");
                }
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Moves a message by URI as a manual action. Identical folders return before connecting.
        /// "&lt;Default&gt;" and "Default" map to the inbox. The process state decides the read
        /// flag: outside Validating it is set to the completion SetAsRead value (false when none
        /// applies) if setReadFlag is true; in Validating the message goes back without touching
        /// it. An error mentioning ErrorItemNotFound is ignored when ignoreNotFound is true. The
        /// client is disconnected in every case.
        /// </summary>
        public override void MoveMessageManualAction(BaseDocumentProcess? docProcess, BaseAccountSettings account, int userIndex, string messageUri, string? folderName, string targetFolderName, int processId, bool ignoreNotFound, bool setReadFlag = true)
        {
            if (folderName?.Equals(targetFolderName) == true)
            {
                return;
            }

            try
            {
                // Get mailbox info
                try
                {
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception e)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + e.Message);
                }

                var mailboxInfo = GetMailboxInfo(userIndex, account, true);
                var rootfolderUri = mailboxInfo.RootUri;

                // Find Folderid for target folder
                string? targetFolderUri = null;
                // Both spellings of the default folder resolve to the inbox URI.
                if (string.Equals(targetFolderName, "<Default>", StringComparison.Ordinal) || string.Equals(targetFolderName, "Default", StringComparison.Ordinal))
                {
                    targetFolderUri = mailboxInfo.InboxUri;
                }
                else
                {
                    targetFolderUri = GetFolderUri(targetFolderName, rootfolderUri, account.MailFolderAliases, out folderName, false);
                }

                if (docProcess.EntityProcess.ProcessState != ProcessStates.Validating)
                {
                    Progress?.Report(new ProgressMessage("Moving message to folder: " + targetFolderName, processId));
                    if (setReadFlag)
                        _client.SetReadFlag(messageUri, GetActiveCompletionSettings(docProcess, account)?.SetAsRead ?? false);
                }
                else
                {
                    Progress?.Report(new ProgressMessage("Moving message to back to source folder folder: " + targetFolderName, processId));
                }


                // EWS implementation of MoveItem doesn't throw an exception when the source item doesn't exist
                _client.MoveItem(messageUri, targetFolderUri);


                Disconnect();
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
            catch (Exception e)
            {
                if (e.Message.Contains("ErrorItemNotFound") & ignoreNotFound)
                {
                    return;
                }
                throw;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Deletes a message by URI into Deleted Items as a manual action. The folder lookup result
        /// is discarded, so it acts only as an existence check: a missing folder throws before
        /// anything is deleted.
        /// </summary>
        public override void DeleteMessageManualAction(BaseDocumentProcess? docProcess, int userIndex, BaseAccountSettings account, string messageUri, string folderName, int processId)
        {
            try
            {
                try
                {
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception e)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + e.Message);
                }

                // Find Folderid for source folder
                if (folderName.Equals("<Default>") || folderName.Equals("Default"))
                    _ = GetMailboxInfo(userIndex, account, true).InboxUri;
                else
                    GetFolderUri(folderName, GetMailboxInfo(userIndex, account, true).RootUri, account.MailFolderAliases, out folderName, false);

                // Delete message in source folder
                for (var attempts = 0; attempts < 3;)
                {
                    // Up to three attempts. Each failure disconnects, waits 2 seconds and
                    // reconnects without the cancellation check; the third failure rethrows.
                    try
                    {
                        _client.DeleteItem(messageUri, new DeletionOptions(DeletionType.MoveToDeletedItems));
                        break;
                    }
                    catch (Exception)
                    {
                        Disconnect();
                        Progress.Report(new ProgressMessage("Failed to delete message as read on attempt " + attempts + (attempts < 3 ? " ... Reconnecting client" : ""), processId));
                        attempts++;
                        if (attempts < 3)
                        {
                            DelayRetry(TimeSpan.FromSeconds(2));
                            _client = InitializeClient(userIndex, account, false);
                        }
                        else
                            throw;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
            finally
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Moves a message into a workflow's processing folder. The path is resolved without
        /// creating it, and the resolved name is stored on the process. UniqueUri is replaced with
        /// the URI that MoveItem returns, so later finalization steps address the moved item. Any
        /// failure except cancellation becomes a MoveObjectFailedException that carries only the
        /// message text.
        /// </summary>
        private void MoveMessageToProcessingFolder(int userIndex, BaseAccountSettings account, EwsMessageInfo msgInfo, string mailFolderProcessingPath, BaseDocumentProcess docProcess)
        {
            string rootUri = GetMailboxInfo(userIndex, account, false).RootUri;
            try
            {
                Progress.Report(new ProgressMessage("Moving message to processing mail folder: " + mailFolderProcessingPath, docProcess.ProcessId));
                // rootUri is reused to hold the target folder's URI.
                rootUri = GetFolderUri(mailFolderProcessingPath, rootUri, account.MailFolderAliases, out var mfName, false);
                docProcess.ProcessingMailFolder = mfName;
                docProcess.UniqueUri = MoveItem(userIndex, account, docProcess.UniqueUri, rootUri, docProcess.EntityProcess.Id);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new MoveObjectFailedException("Error moving message to processing folder '" + mailFolderProcessingPath + "'. Message: " + ex.Message);
            }
        }

        #region Helper_Functions

        /// <summary>
        /// Downloads the full message with up to three attempts. An error mentioning
        /// ErrorItemNotFound returns null at once, without a retry. Other errors disconnect, wait 2
        /// seconds and reconnect: failures on attempts 0 and 1 retry, and a failure on attempt 2
        /// rethrows.
        /// </summary>
        private MailMessage FetchMessage(int userIndex, BaseAccountSettings account, EwsMessageInfo msgInfo, int i)
        {
            MailMessage? fullMsg;
            var attempts = 0;
            while (true)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    fullMsg = _client.FetchMessage(msgInfo.UniqueUri);
                    break;
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("ErrorItemNotFound"))
                    {
                        fullMsg = null;
                        break;
                    }
                        
                    Disconnect();

                    Progress.Report(new ProgressMessage("Download failed on attempt " + attempts + (attempts < 3 ? " ... Reconnecting client" : ""), 0));
                    attempts++;
                    if (attempts < 3)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account);
                    }
                    else
                        throw;
                }
            }

            return fullMsg;
        }

        /// <summary>
        /// Builds a client for the indexed user. allowCancellation false skips the token check; the
        /// finalize and delete paths pass it so a cancelled run can still complete its cleanup.
        /// Outside test mode a failed build is tried twice with a 2-second wait. In test mode the
        /// first failure propagates.
        /// </summary>
        internal IEwsMailClient InitializeClient(int userIndex, BaseAccountSettings account, bool allowCancellation = true)
        {
            if (allowCancellation)
                Ct.ThrowIfCancellationRequested();

            // An injected factory replaces the whole build, including its retries.
            if (_clientFactory != null)
                return _clientFactory(userIndex, account, allowCancellation);

            IEwsMailClient? client = null;
            var user = account.MailAccountUsers[userIndex];
            for (var retries = 0; retries < 2;)
            {
                try
                {
                    NetworkCredential credential = null;
                    Aspose.Email.Clients.ITokenProvider oauthTokenProvider = null;
                    // Credentials depend on the auth type. Basic uses the default Windows
                    // credentials or the user name, password and domain. ROPC gets an OAuth token
                    // with the EWS.AccessAsUser.All scope. Client credentials get an app token.
                    // For both OAuth types the mailbox is the user name. An unknown type throws
                    // inside the try block, so it goes through the retry path.
                    switch (account.ExchangeAuthType)
                    {
                        case ExchangeAuthTypes.Basic:
                            if (user.IsWindowsAuthentication)
                                credential = CredentialCache.DefaultNetworkCredentials;
                            else
                                credential = new NetworkCredential(user.UserName, user.PassWord, account.Domain);
                            break;

                        case ExchangeAuthTypes.Ropc:
                            string[] RopcScopes = ["EWS.AccessAsUser.All"];
                            oauthTokenProvider = new Brateria.Enterprise.Activities.MailNotification.AzureROPCTokenProvider(user.TenantId?.Trim(), user.ClientId?.Trim(), user.ClientSecret?.Trim(), user.UserName, user.PassWord, RopcScopes);
                            credential = new Aspose.Email.Clients.OAuthNetworkCredential(oauthTokenProvider) {UserName = user.Mailbox};
                            break;

                        case ExchangeAuthTypes.ClientCreds:
                            oauthTokenProvider = new Brateria.Enterprise.Activities.MailNotification.AzureClientCredsTokenProvider(user.TenantId, user.ClientId, user.ClientSecret);
                            credential = new Aspose.Email.Clients.OAuthNetworkCredential(oauthTokenProvider) {UserName = user.Mailbox};
                            break;

                        default:
                            throw new Exception("Unhandled ExchangeAuthType: " + account.ExchangeAuthType.ToString());
                    }

                    client = new AsposeEwsMailClient(Aspose.Email.Clients.Exchange.WebService.EWSClient.GetEWSClient(account.HostName, credential));
                    // With client credentials no user signs in, so the configured mailbox is
                    // impersonated by its primary SMTP address when it is set.
                    if (
                        account.ExchangeAuthType == ExchangeAuthTypes.ClientCreds
                        &&
                        !string.IsNullOrWhiteSpace(user.Mailbox)
                        )
                    {
                        client.ImpersonateUser(ItemChoice.PrimarySmtpAddress, user.Mailbox);
                    }

                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    Disconnect();
                    if (!IsTest)
                    {
                        Progress.Report(new ProgressMessage("Recreating client failed on attempt " + retries + (retries < 5 ? " ... Reconnecting client" : ""), 0));
                        retries++;
                        if (retries < 2)
                        {
                            DelayRetry(TimeSpan.FromSeconds(2));
                        }
                        else
                            throw;
                    }
                    else
                        throw;
                    continue;
                }
                break;
            }

            return client;
        }

        /// <summary>
        /// Reads mailbox info: the configured mailbox when set, otherwise the mailbox of the
        /// connected credentials. Up to three attempts, with a 2-second wait and a reconnect
        /// between them. Errors mentioning that mailbox information cannot be read are not retried,
        /// and test mode rethrows the first failure.
        /// </summary>
        private EwsMailboxInfo GetMailboxInfo(int userIndex, BaseAccountSettings account, bool allowCancellation)
        {
            EwsMailboxInfo info = null;
            var user = account.MailAccountUsers[userIndex];
            for (var retries = 0; retries < 3;)
            {
                try
                {
                    if (allowCancellation)
                        Ct.ThrowIfCancellationRequested();
                    if (string.IsNullOrWhiteSpace(user.Mailbox))
                    {
                        info = _client.GetMailboxInfo();
                    }
                    else
                    {
                        info = _client.GetMailboxInfo(user.Mailbox);
                    }
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception e)
                {
                    Disconnect();
                    if (!IsTest)
                    {
                        Progress.Report(new ProgressMessage("Retrieving mailbox info failed on attempt " + retries + (retries < 3 ? " ... Reconnecting client" : ""), 0));
                        retries++;
                        if (retries < 3 && !e.Message.Contains("Mailbox information can not be read") )
                        {
                            DelayRetry(TimeSpan.FromSeconds(2));
                            _client = InitializeClient(userIndex, account);
                        }
                        else
                            throw;
                    }
                    else
                        throw;
                    continue;
                }
                break;
            }

            return info;
        }

        /// <summary>
        /// Lists the messages matching the query in one folder and tags each with the folder label
        /// and URI. With recursive set, it descends into subfolders and extends the label per
        /// level: "Inbox" with a child "Orders" gives "Inbox/Orders". Other failures are retried up
        /// to three times, with a 1-second wait and a reconnect.
        /// </summary>
        private List<ExchangeMessageInfoExt> ListMessages(int userIndex, BaseAccountSettings account, string folderUri,
                                                          string folderName, MailQuery query, bool recursive)
        {
            var availableImports = new List<ExchangeMessageInfoExt>();

            for (var retries = 0; retries < 3;)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    foreach (EwsMessageInfo msginfo in _client.ListMessages(folderUri, query, false))
                    {
                        availableImports.Add(new ExchangeMessageInfoExt(folderName, folderUri, msginfo));
                    }
                    if (recursive)
                    {
                        // check subfolders as well
                        foreach (var subFolder in ListSubFolders(userIndex, account, folderUri))
                        {
                            availableImports.AddRange(ListMessages(userIndex, account, subFolder.Uri,
                                                                   folderName + "/" + subFolder.DisplayName, query,
                                                                   recursive));
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception ex)
                {
                    // An InvalidOperationException mentioning MoveNext stops the listing of this
                    // folder without a retry. The messages gathered so far are kept, subfolders
                    // are still tried with their errors only reported, and the result is returned.
                    if (ex is InvalidOperationException && ex.Message.Contains(nameof(IEnumerator.MoveNext)))
                    {
                        if (recursive)
                        {
                            // check subfolders as well
                            try
                            {
                                foreach (var subFolder in ListSubFolders(userIndex, account, folderUri))
                                {
                                    availableImports.AddRange(ListMessages(userIndex, account, subFolder.Uri,
                                        folderName + "/" + subFolder.DisplayName, query,
                                        recursive));
                                }

                            }
                            catch (Exception subEx)
                            {
                                Progress?.Report(new ProgressMessage("Error processing subfolders: " + subEx.Message, 0));
                            }
                        }
                        return availableImports;
                    }
                    
                    Disconnect();
                    if(!IsTest)
                    {
                        Progress.Report(new ProgressMessage("Listing message infos failed on attempt " + retries + (retries < 3 ? " ... Reconnecting client" : ""), 0));
                        retries++;
                        if (retries < 3)
                        {
                            DelayRetry(TimeSpan.FromSeconds(1));
                            _client = InitializeClient(userIndex, account);
                        }
                        else
                            throw;
                    }
                    else
                        throw;
                    continue;
                }

                break;
            }

            return availableImports;
        }
        /// <summary>
        /// Returns a folder's child folders, from the cache when present. Otherwise they are listed
        /// with up to three attempts and a 3-second wait. Each failure disconnects, which clears
        /// the cache, so a retry always asks the server again.
        /// </summary>
        private List<EwsFolderInfo> ListSubFolders(int userIndex, BaseAccountSettings account, string folderUri)
        {
            if (_folderChildrenCache.TryGetValue(folderUri, out var cached))
                return cached;

            List<EwsFolderInfo> folders = null;
            for (var retries = 0; retries < 3;)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    folders = _client.ListSubFolders(folderUri).ToList();
                    _folderChildrenCache[folderUri] = folders;
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    Disconnect();
                    if (!IsTest)
                    {
                        Progress.Report(new ProgressMessage("Listing folder infos failed on attempt " + retries + (retries < 3 ? " ... Reconnecting client" : ""), 0));
                        retries++;
                        if (retries < 3)
                        {
                            DelayRetry(TimeSpan.FromSeconds(3));
                            _client = InitializeClient(userIndex, account);
                        }
                        else
                            throw;
                    }
                    else
                        throw;
                    continue;
                }
                break;
            }

            return folders;
        }

        /// <summary>
        /// Marks an item as read. FinalizeProcess passes the message's UniqueUri as folderUri. Up
        /// to three attempts, each failure followed by a 2-second wait and a reconnect without the
        /// cancellation check.
        /// </summary>
        internal void SetReadFlag(int userIndex, BaseAccountSettings account, string folderUri, int processId)
        {
            for (var attempt = 0; attempt < 3;)
            {
                try
                {
                    _client.SetReadFlag(folderUri);
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    Disconnect();
                    Progress.Report(new ProgressMessage("Failed to set message as read on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : ""), processId));
                    attempt++;
                    if (attempt < 3)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account, false);
                    }
                    else
                        throw;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Moves an item and returns the URI the client reports for it. Up to three attempts, with
        /// a 2-second wait and a reconnect without the cancellation check; the third failure
        /// rethrows.
        /// </summary>
        private string MoveItem(int userIndex, BaseAccountSettings account, string itemUri, string destinationFolderUri, int processId)
        {
            var attempt = 0;
            while (true)
            {
                try
                {
                   return _client.MoveItem(itemUri, destinationFolderUri);
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    Disconnect();
                    Progress.Report(new ProgressMessage("Failed to move message on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : ""), processId));
                    attempt++;
                    if (attempt < 3)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account, false);
                    }
                    else
                        throw;
                }
            }
        }

        internal void DeleteMessage(int userIndex, BaseAccountSettings account, string folderUri, int processId, CompletionSettings comp, bool? isPermanentDelete = null)
        {
            // An explicit isPermanentDelete wins. Otherwise the delete is permanent only for the
            // PermDeleteAlways and PermDeleteSuccessOnly finalize logic. Permanent means
            // DeletionType.Full; anything else moves the item to Deleted Items.
            var shouldDelete = isPermanentDelete ?? comp.FinalizeLogicMail is FinalizeLogic.PermDeleteAlways or FinalizeLogic.PermDeleteSuccessOnly;
            Progress.Report(new ProgressMessage("Deleting message " + (shouldDelete ? "(permanently)" : ""), processId));
            // Up to three attempts, each failure followed by a 2-second wait and a reconnect
            // without the cancellation check.
            for (var attempt = 0; attempt < 3;)
            {
                try
                {
                    _client.DeleteItem(folderUri, new DeletionOptions(shouldDelete ? DeletionType.Full : DeletionType.MoveToDeletedItems));
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    Disconnect();
                    Progress.Report(new ProgressMessage("Failed to delete message " + (shouldDelete ? "(permanently)" :"") + " on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : ""), processId));
                    attempt++;
                    if (attempt < 3)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account, false);
                    }
                    else
                        throw;
                    continue;
                }
                break;
            }
        }

        #endregion

        /// <summary>
        /// Completes one process. Objects that are not EWS go to the base implementation. On error
        /// it runs the error script and switches the workflow to its error completion settings. It
        /// then builds a finalization plan and applies it in the order read flag, delete, move.
        /// Failures on the error path are recorded on the process; a failed move after success
        /// throws MoveObjectFailedException. Finally it sends error notifications, logs statistics
        /// and removes the working folder.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override void FinalizeProcess(BaseDocumentProcess docProcess, bool isError)
        {
            if (docProcess.Info.ObjectType != ImportObjectTypes.Ews)
            {
                base.FinalizeProcess(docProcess, isError);
                return;
            }

            if (isError)
            {
                ExecuteScriptErrorActivity(docProcess, true);
            }

            var path = GenerateProcessResult(docProcess);
            FinalizeProcessLicense(docProcess, isError);

            var account = docProcess.AccountSettings;
            var workflow = docProcess.SelectedWorkflow;
            if (isError && workflow != null)
            {
                workflow.ActiveCompletionSettings = workflow.CompletionErrorSettings;
            }
            // The user is matched on both UserName and MailboxFilled, so entries with the same
            // user name but different mailboxes stay distinct.
            var currentUserIndex = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            var processId = docProcess.EntityProcess.Id;
            var isErrorHandling = false;
            
            // Without a workflow, the account's selected container settings are used if they are
            // CompletionSettings. When none apply, the mailbox is left untouched.
            var comp = workflow != null ? workflow.ActiveCompletionSettings : account.SelectedExecutionContainer?.ActivitySettings as CompletionSettings;
            if (comp != null)
            {
                // Determine cleanup/state steps once from workflow settings.
                try
                {
                    // A client left from Import is reused. Otherwise a new one is built without
                    // the cancellation check and given the proxy.
                    if (_client == null)
                    {
                        _client = InitializeClient(currentUserIndex, account, false);
                        
                        if (!string.IsNullOrWhiteSpace(account.Proxy))
                            _client.Proxy = new WebProxy(account.Proxy);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Error creating EWSClient, please make sure the mailserver can be reached. Message: " + e.Message);
                }
                // The plan is built from the completion settings, the process and the error state;
                // its paths go through BaseFieldPop.ConvertPath for this process.
                var finalizationPlan = MailFinalizationPlan.Create(comp, docProcess, isError, p => BaseFieldPop.ConvertPath(p, docProcess));
                // Mark message as read upon success
                if (!isError && finalizationPlan.ShouldSetRead)
                {
                    Progress.Report(new ProgressMessage("Marking message as read (Processed)", processId));
                    SetReadFlag(currentUserIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                }

                // Mark message as read upon error
                if (isError && finalizationPlan.ShouldSetRead)
                {
                    try
                    {
                        Progress.Report(new ProgressMessage("Marking message as read (Error)", processId));
                        SetReadFlag(currentUserIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        isErrorHandling = true;
                        docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Failed to set message as read (Error): " + ex.Message)));
                    }
                }

                // Delete message.
                if (finalizationPlan.ShouldDelete)
                {
                    // ObjectDeleted is set only after DeleteMessage returns without throwing.
                    Progress.Report(new ProgressMessage("Deleting message", processId));
                    DeleteMessage(currentUserIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id, comp, finalizationPlan.IsPermanentDelete);
                    docProcess.ObjectDeleted = true;
                }

                // Move mail to target folder.
                if (finalizationPlan.ShouldMove)
                {
                    // Find Folderid for target folder
                    var rootFolderUri = GetMailboxInfo(currentUserIndex, account, false).RootUri;

                    var targetFolder = finalizationPlan.TargetFolderPath;

                    try
                    {
                        Progress.Report(new ProgressMessage("Moving message to " + finalizationPlan.TargetFolderKind + " mail folder: " + targetFolder, processId));
                        // The target path is resolved from the root and created when the plan
                        // allows it. rootFolderUri is reused for the target, and UniqueUri takes
                        // the moved item's new URI.
                        rootFolderUri = GetFolderUri(targetFolder, rootFolderUri, account.MailFolderAliases, out var mfName, finalizationPlan.CreateTargetFolderIfMissing, processId);
                        docProcess.DestMailFolder = mfName;
                        docProcess.UniqueUri = MoveItem(currentUserIndex, account, docProcess.UniqueUri, rootFolderUri, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (isError)
                        {
                            isErrorHandling = true;
                            docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Error moving message to error mailfolder '" + targetFolder + "'. Message: " + ex.Message)));
                        }
                        else
                            throw new MoveObjectFailedException("Error moving message to mailfolder '" + targetFolder + "'. Message: " + ex.Message);
                    }
                }
            }

            // Error notifications go out when the process failed or any finalize step above
            // failed. A failed notification is recorded on the process and does not stop the
            // logging below.
            if (isError | isErrorHandling) 
            {
                try
                {
                    SendNotificationMailsError(docProcess); 
                }
                catch (Exception ex)
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                    isErrorHandling = true;
                }
            }
            
            LogFinalizeProcessStats(docProcess, path);
            DeleteFinalizedMessageFolder(docProcess);
        }

        /// <summary>
        /// Overridable hook that logs the process as Processed, together with the result file path.
        /// </summary>
        protected virtual void LogFinalizeProcessStats(BaseDocumentProcess docProcess, string processResultPath)
        {
            this.ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings, "", ProcessStates.Processed, false, processResultPath);
        }

        /// <summary>
        /// Overridable hook that removes the message working folder, honouring test mode and the
        /// no-deletion setting.
        /// </summary>
        protected virtual void DeleteFinalizedMessageFolder(BaseDocumentProcess docProcess)
        {
            docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings.FolderSettings.IsNoDeletion);
        }

        /// <summary>
        /// Walks a slash-separated path from the root folder, one segment per level, and compares
        /// display names ignoring case. A missing segment is looked up in an alias group containing
        /// that name, and every alias in the group is tried at that level. Failing that, the folder
        /// is created if allowed, or the method throws. With aliases {Bills, Invoices} and only
        /// "Invoices" present, "Inbox/Bills" returns the URI of Invoices and sets folderName to
        /// "Inbox/Invoices".
        /// </summary>
        internal string GetFolderUri(string folderPath, string rootFolderUri, List<MailFolderAlias>? folderAliases, out string folderName, bool createFolderIfNotExists, int processId = 0) // return SubFolder ID
        {
            EwsFolderInfo? folder = null;

            var folders = folderPath.Split('/');
            var parentFolderUri = rootFolderUri;
            for (var i = 0; i < folders.Length; i++)
            {
                var subFolders = GetFolderChildren(parentFolderUri);
                folder = subFolders.FirstOrDefault(p => p.DisplayName.Equals(folders[i], StringComparison.InvariantCultureIgnoreCase));
                if (folder == null)
                {
                    bool foundAlias = false;
                    var folderAlias = folderAliases.FirstOrDefault(p => p.Aliases.Any(q => q.Equals(folders[i], StringComparison.InvariantCultureIgnoreCase)));
                    if (folderAlias != null)
                    {
                        foreach (var alias in folderAlias.Aliases)
                        {
                            folder = subFolders.FirstOrDefault(p => p.DisplayName.Equals(alias, StringComparison.InvariantCultureIgnoreCase));
                            if (folder != null)
                            {
                                foundAlias = true;
                                // The segment is replaced with the alias actually found, so
                                // folderName reports the real path.
                                folders[i] = alias;
                                break;
                            }
                        }
                    }
                    if(!foundAlias)
                    {
                        if (createFolderIfNotExists)
                        {
                            Progress.Report(new ProgressMessage($"Creating mailfolder '{folders[i]}' of folderpath '{folderPath}'", processId));
                            folder = _client.CreateFolder(parentFolderUri, folders[i]);
                            // The parent's cache entry is dropped, so the next lookup lists the
                            // new folder.
                            _folderChildrenCache.Remove(parentFolderUri);
                        }
                        else
                            throw new Exception("Mailfolder '" + folderPath + "' does not exist!");
                    }
                }
                    

                if (folder == null)
                    throw new Exception("Mailfolder '" + folderPath + "' does not exist!");

                parentFolderUri = folder.Uri;
            }

            folderName = string.Join("/", folders);
            return (folder ?? throw new Exception("Mailfolder '" + folderPath + "' does not exist!")).Uri;
        }

        /// <summary>
        /// Returns a folder's children from the cache, or lists them once and caches them. There is
        /// no retry, and it throws when no client has been built yet.
        /// </summary>
        private List<EwsFolderInfo> GetFolderChildren(string parentFolderUri)
        {
            if (!_folderChildrenCache.TryGetValue(parentFolderUri, out var subFolders))
            {
                if (_client == null)
                    throw new InvalidOperationException("EWS client is not initialized.");

                subFolders = _client.ListSubFolders(parentFolderUri).ToList();
                _folderChildrenCache[parentFolderUri] = subFolders;
            }

            return subFolders;
        }

        /// <summary>
        /// Disposes the client and clears the folder cache; any exception is swallowed. The field
        /// keeps the disposed instance.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                _client?.Dispose();
                _folderChildrenCache.Clear();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Flattens a folder tree into leaf paths. A folder with children B (a leaf) and C (with a
        /// child D) under A gives "A/B" and "A/C/D". Parents with children are not listed
        /// themselves, and "&lt;Default&gt;" gives an empty list.
        /// </summary>
        private List<string> PopulateFolderListString(MailFolder mailFolder)
        {
            var folderlist = new List<string>();
            if(mailFolder.Name.Equals("<Default>"))
                return folderlist;

            if (mailFolder.SubFolders.Any())
            {
                foreach (var subFolder in mailFolder.SubFolders)
                {
                    folderlist.AddRange(PopulateFolderListString(subFolder));
                }

                for (int f = 0; f < folderlist.Count; f++)
                {
                    folderlist[f] = mailFolder.Name + "/" + folderlist[f];
                }
            }
            else
            {
                folderlist.Add(mailFolder.Name);
            }

            return folderlist;
        }

        /// <summary>
        /// Builds the folder tree for test mode: the default entry with an empty URI first, then
        /// the tree below the root. Top-level entries whose URI equals the tasks, journal, drafts,
        /// contacts or calendar folder are then removed; nested entries are not filtered here.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, EwsMailboxInfo info)
        {
            var list = new List<MailFolder>();
            var rootUri = info.RootUri;

            // Add Default Inbox foler
            list.Add(new MailFolder(MailFolder.DefaultFolder, ""));

            // Add root Subfolders
            list.AddRange(PopulateFoldersList(userIndex, account, rootUri));
            
            list.RemoveAll(p => p.FolderUri.Equals(info.TasksUri));
            list.RemoveAll(p => p.FolderUri.Equals(info.JournalUri));
            list.RemoveAll(p => p.FolderUri.Equals(info.DraftsUri));
            list.RemoveAll(p => p.FolderUri.Equals(info.ContactsUri));
            list.RemoveAll(p => p.FolderUri.Equals(info.CalendarUri));
            return list;
        }

        /// <summary>
        /// Builds the folder tree below one folder by recursion. Known non-mail folder names are
        /// skipped at every level, ignoring case, and the method descends only into folders that
        /// report child folders.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, string folderUri)
        {
            var list = new List<MailFolder>();
            var subFolders = ListSubFolders(userIndex, account, folderUri);
            foreach (var subFolder in subFolders)
            {
                if (!subFolder.DisplayName.Equals("Conversation Action Settings", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("Quick Step Settings", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("Contacts", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("News Feed", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("Notes", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("Suggested Contacts", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("Sync Issues", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("Tasks", StringComparison.InvariantCultureIgnoreCase) &&
                    !subFolder.DisplayName.Equals("Calendar", StringComparison.InvariantCultureIgnoreCase))
                {
                    var mailFolder = new MailFolder(subFolder.DisplayName, subFolder.Uri);
                    list.Add(mailFolder);
                    if(subFolder.ChildFolderCount > 0)
                        mailFolder.SubFolders = PopulateFoldersList(userIndex, account, subFolder.Uri);
                }
            }

            return list;
        }
        
        /// <summary>
        /// Deletes recorded nested folders that hold no subfolders and no messages. A message list
        /// asked for one item is enough to show the folder is not empty. An error on one folder is
        /// reported and the loop continues, and after a deletion the whole folder cache is cleared.
        /// </summary>
        public override void RemoveEmptyParentFolders()
        {
            foreach (var parentFolderUri in _removableMailfolderUriList)
            {
                Progress.Report(new ProgressMessage("Checking parent mailfolder '" + parentFolderUri.Value + "' for deletion when empty", 0, ProgressTypes.Obsolete));
                try
                {
                    if (parentFolderUri.Value.Contains("/"))
                    {
                        var subfolders = _client.ListSubFolders(parentFolderUri.Key);
                        if (!subfolders.Any() && !_client.ListMessages(parentFolderUri.Key,1).Any())
                        {
                            Progress.Report(new ProgressMessage("Deleting empty parent mailfolder '" + parentFolderUri.Value + "'"));
                            _client.DeleteFolder(parentFolderUri.Key);
                            _folderChildrenCache.Clear();

                        }

                    }
                }
                catch (Exception ex)
                {
                    Progress.Report(new ProgressMessage("Error deleting mailfolder '" + parentFolderUri.Value + "' - Message: " + ex.Message));
                }
            }
        }
    }
}
