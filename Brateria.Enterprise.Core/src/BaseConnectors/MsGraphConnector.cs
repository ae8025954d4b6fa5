/*
 * Imports mail from one mailbox through the Microsoft Graph API and carries each message through
 * download, rule matching and completion handling. Import builds a client, reads the mailbox's
 * root and inbox ids, and lists messages from the configured folders. Each folder path is resolved
 * segment by segment through a cached lookup of child folders. The listed messages are
 * deduplicated and filtered, and then up to the polling limit are downloaded and processed.
 * ProcessRuleMatchingMail and FinalizeProcess continue that work later, reusing the current client
 * or rebuilding it. The shared _client field is replaced on every retry and cleared by Disconnect,
 * which also empties the folder cache, so any folder lookup needs a live client first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email;
using Azure.Core;
using Azure.Identity;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    /// <summary>
    /// Mail connector for Graph mailboxes; Progress, Ct, IsTest, BaseImporter and ReportDataHandler
    /// used throughout come from the base class. Most mailbox calls are wrapped in loops that make
    /// up to three attempts, waiting and building a fresh client between attempts.
    /// </summary>
    public class MsGraphConnector : BaseMailConnector
    {
        /// <summary>
        /// Endpoint handed to every MsGraphMailClient that InitializeClient builds itself; a client
        /// supplied by _clientFactory does not receive it.
        /// </summary>
        private const string GraphBaseUrl = "https://graph.microsoft.com/v1.0";
        /// <summary>
        /// When set through the internal constructor, this factory replaces all credential building
        /// in InitializeClient. It receives the user index, the account and the allowCancellation
        /// flag.
        /// </summary>
        private readonly Func<int, BaseAccountSettings, bool, IMsGraphMailClient> _clientFactory;
        /// <summary>
        /// Wait used between retry attempts; it is given the connector's cancellation token with
        /// each call.
        /// </summary>
        private readonly Action<TimeSpan, CancellationToken> _delay;
        /// <summary>
        /// Current Graph client. It is null after Disconnect, and EnsureClient builds a new one
        /// only in that case, so anything that calls Disconnect forces a reconnect on the next use.
        /// </summary>
        private IMsGraphMailClient _client;
        /// <summary>
        /// Maps a mail folder id to its display path for nested folders whose messages were
        /// processed during Import. RemoveEmptyParentFolders later checks each entry. The map is
        /// cleared at the start of every Import, so it only covers the last run.
        /// </summary>
        private readonly Dictionary<string, string> _removableMailfolderIdList = new Dictionary<string, string>();
        /// <summary>
        /// Child folders keyed by parent folder id, compared case-insensitively. GetFolderChildren
        /// fills it. The parent's entry is dropped after a folder is created under it. The whole
        /// map is cleared by Disconnect, by a folder deletion and at the start of Import.
        /// </summary>
        private readonly Dictionary<string, List<GraphMailFolderInfo>> _folderChildrenCache = new Dictionary<string, List<GraphMailFolderInfo>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Picks the completion settings in three steps: the selected workflow's active completion
        /// settings, then the activity settings of docProcess's own account container, then those
        /// of the passed account. Because as binds tighter than ??, a step whose activity settings
        /// are not CompletionSettings yields null and falls through to the next step. The result is
        /// null when all three fail.
        /// </summary>
        private static CompletionSettings GetActiveCompletionSettings(BaseDocumentProcess docProcess, BaseAccountSettings accountSettings = null)
        {
            return docProcess?.SelectedWorkflow?.ActiveCompletionSettings
                   ?? docProcess?.AccountSettings?.SelectedExecutionContainer?.ActivitySettings as CompletionSettings
                   ?? accountSettings?.SelectedExecutionContainer?.ActivitySettings as CompletionSettings;
        }

        /// <summary>
        /// Production constructor: there is no client factory, so InitializeClient builds real
        /// Azure.Identity credentials, and retries wait through MailRetryPolicy.Delay.
        /// </summary>
        public MsGraphConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
            : base(imp, isTest, progress, ct)
        {
            _delay = MailRetryPolicy.Delay;
        }

        /// <summary>
        /// Injection constructor. It chains to the public one so _delay already holds
        /// MailRetryPolicy.Delay, and a null delay argument keeps that default.
        /// </summary>
        internal MsGraphConnector(
            Importer imp,
            bool isTest,
            IProgress<ProgressMessage> progress,
            CancellationToken ct,
            Func<int, BaseAccountSettings, bool, IMsGraphMailClient> clientFactory,
            Action<TimeSpan, CancellationToken> delay = null)
            : this(imp, isTest, progress, ct)
        {
            _clientFactory = clientFactory;
            _delay = delay ?? _delay;
        }

        /// <summary>
        /// Every retry loop waits through this method, so an injected delay replaces real waiting
        /// in all of them.
        /// </summary>
        private void DelayRetry(TimeSpan delay)
        {
            _delay(delay, Ct);
        }

        /// <summary>
        /// Runs one polling pass for one mailbox user. It connects, checks rule folders in test
        /// mode, lists and filters messages, and then either previews each message (test) or
        /// downloads it and hands it to rule matching or pending storage. Failures of a single
        /// message are handled inside the loop, and the loop moves on. Failures outside the loop
        /// reach the outer catch blocks. Outside test mode FinalizeAccountProcess always runs, even
        /// after an early return.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override void Import(BaseAccountSettings baseAccount, int userIndex, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports)
        {
            var account = baseAccount;
            // Per-run state is reset so folder ids and cached children from an earlier account or
            // run are never reused.
            _removableMailfolderIdList.Clear();
            _folderChildrenCache.Clear();
            Progress.Report(new ProgressMessage("***** Connecting to mailbox: " + account.MailAccountUsers[userIndex].MailboxFilled + " *****"));
            // Sits outside the try, so an unknown auth type throws straight to the caller without
            // reporting or account finalization.
            ReportMsGraphAuthentication(account, userIndex);

            try
            {
                try
                {
                    // Cancellation disconnects and propagates. Any other failure is rethrown as a
                    // plain Exception carrying only the message, and the outer catch reports it.
                    _client = InitializeClient(userIndex, account);
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating MS Graph client, please make sure the mailbox can be reached. Message: " + ex.Message);
                }

                // Returning here still runs the finally block, so account finalization happens
                // even though nothing was listed.
                if (Ct.IsCancellationRequested)
                {
                    Progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Block));
                    return;
                }

                GraphMailboxInfo info = null;
                try
                {
                    // Supplies RootId and InboxId, the starting points for every folder resolution
                    // below. Outside test mode a failure after the retries is only reported and
                    // the pass ends. In test mode it is rethrown so the outer catch records a
                    // Failed test result.
                    info = GetMailboxInfo(userIndex, account);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    if (IsTest) throw;
                    Progress.Report(new ProgressMessage($"Error loading mailbox info: {ex.Message}", ex));
                    return;
                }

                // Test-only step: sends the folder tree to the progress listener and confirms that
                // every folder referenced by rules exists.
                if (IsTest)
                {
                    Progress.Report(new ProgressMessage("Loading mail folders list"));
                    var temppoplist = PopulateFoldersList(userIndex, account, info);
                    Progress.Report(new ProgressMessage { Object = temppoplist });

                    // The distinct keys of this collection form the set of folders to check. The
                    // second call, with false, supplies key and value pairs whose value is
                    // reported as the rule that uses a missing folder.
                    var ruleFolders = account.GetStoredMailFolders(account);
                    Exception ruleFolderException = null;
                    var foldersByRule = account.GetStoredMailFolders(account, false);
                    foreach (string f in ruleFolders.Select(p => p.Key).Distinct())
                    {
                        Progress.Report(new ProgressMessage($"Checking rule folder {f}"));
                        try
                        {
                            // The default folder maps to the inbox and has no path to resolve.
                            if (!f.Equals(MailFolder.DefaultFolder))
                            {
                                // Resolves without creating anything, so a missing folder throws
                                // and lands in the catch below.
                                GetFolderId(f, info.RootId, account.MailFolderAliases, out var _, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the first failure is kept, so every folder is still checked and
                            // reported before the test fails.
                            if (ruleFolderException == null)
                            {
                                ruleFolderException = ex;
                            }
                            foreach (var rule in foldersByRule.Where(p => p.Key.Equals(f)))
                            {
                                Progress.Report(new ProgressMessage($"Rule folder '{rule.Key}' does not exist. Rule '{rule.Value}'"));
                            }
                        }
                    }

                    if (ruleFolderException != null)
                    {
                        // Rethrows the first failure with its original stack; the outer catch then
                        // marks the test result as Failed.
                        ExceptionDispatchInfo.Capture(ruleFolderException).Throw();
                    }
                }

                Ct.ThrowIfCancellationRequested();
                Progress.Report(new ProgressMessage("Retrieving mails..."));
                // One query, built from the received-date range and the unread-only flag, applies
                // to every folder listed below.
                var query = new MsGraphMailQuery(account.MaxDateReceived, account.MaxDateReceivedTo, account.ImportUnreadOnly);
                var messageList = new List<MsGraphMessageInfoExt>();
                // Prevents listing the same folder twice when two configured entries resolve to
                // one id, for example the default entry and a path that resolves to the inbox.
                var seenMailFolderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!account.MailFolders.Any())
                {
                    // With no folders configured, only the inbox is listed, labelled "Inbox".
                    messageList = ListMessages(userIndex, account, info.InboxId, "Inbox", query, account.ImportRecursive);
                }
                else
                {
                    foreach (string s in account.MailFolders)
                    {
                        Progress.Report(new ProgressMessage($"Checking folder {s}"));
                        string id;
                        string name;
                        if (s.Equals(MailFolder.DefaultFolder))
                        {
                            id = info.InboxId;
                            name = "Default";
                        }
                        else
                        {
                            // Resolves the path without creating it, so a missing configured
                            // folder throws and aborts the whole pass through the outer catch.
                            id = GetFolderId(s, info.RootId, account.MailFolderAliases, out name, false);
                        }

                        if (seenMailFolderIds.Add(id))
                        {
                            messageList.AddRange(ListMessages(userIndex, account, id, name, query, account.ImportRecursive));
                        }
                    }
                }

                // Keeps the first entry per Graph id. With recursion on, configuring "A" and "A/B"
                // lists A/B's messages twice under different folder ids, which seenMailFolderIds
                // cannot catch.
                messageList = messageList.GroupBy(p => p.Info.Id).Select(p => p.First()).ToList();

                // Drops messages whose Internet message id the database reports as already
                // processed.
                if (account.IgnorePreviouslyProcessed)
                {
                    var reportDataHandler = new ReportDataHandler(null, Progress, Ct);
                    var ignoreIds = reportDataHandler.FilterObjectsList(messageList.Select(p => p.Info.MessageId).ToList(), BaseImporter.BaseSettings.DataBaseSettings);
                    messageList = messageList.Where(p => !ignoreIds.Contains(p.Info.MessageId)).ToList();
                }

                // The count is reported before the cap. For example, 40 listed with
                // MaxImportsPerPolling 25 processes 25; a value of 0 or less means no cap.
                var messageCount = messageList.Count;
                Progress.Report(new ProgressMessage("Mail count: " + messageCount));
                if (account.MaxImportsPerPolling > 0)
                {
                    messageCount = Math.Min(messageCount, account.MaxImportsPerPolling);
                }

                // Success is recorded before any message is handled; a per-message failure in test
                // mode overwrites it later.
                account.MailAccountUsers[userIndex].TestResult = "Success";
                Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });

                if (messageCount > 0)
                {
                    Progress.Report(new ProgressMessage($"Checking first {messageCount} messages..."));
                    // The condition reads messageCount on every pass, so raising it inside the
                    // loop, as happens at the skip below, lengthens the loop.
                    for (var i = 0; i <= messageCount - 1; i++)
                    {
                        // On low memory the pass ends, leaving the remaining messages for a later
                        // polling. The finally block still finalizes the account.
                        if (!IsTest && !BaseImporter.CheckMemoryValid()) return;

                        if (Ct.IsCancellationRequested)
                        {
                            Progress.Report(new ProgressMessage("Application was stopped! No further processing will be started.", 0, ProgressTypes.Block));
                            return;
                        }

                        // License volume is checked before each message outside test mode; running
                        // out aborts the pass through the outer catch.
                        if (!IsTest && !BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                        {
                            throw new OutOfVolumeException();
                        }

                        // Graph messages are tagged with the Ews object type; FinalizeProcess
                        // relies on that type to handle completion itself instead of passing it to
                        // the base class.
                        var io = new ImportInfo(ImportObjectTypes.Ews);
                        BaseDocumentProcess docProcess = null;
                        long? processingStart = null;
                        DateTime startimportdate, endimportdate;
                        MailMessage myMail = null;

                        try
                        {
                            var msgInfo = messageList[i].Info;
                            // Both timestamps start at the same moment; endimportdate is moved
                            // forward only after a successful download.
                            startimportdate = DateTime.Now;
                            endimportdate = DateTime.Now;
                            FillImportInfoFromMessage(io, msgInfo, account, userIndex, messageList[i]);

                            // When the listing lacks a message id or sender, the full message is
                            // downloaded now so the database check below has identifiers.
                            // processingStart and myMail are then reused through ??= in the live
                            // branch.
                            if (string.IsNullOrEmpty(io.MessageID) || string.IsNullOrEmpty(io.From))
                            {
                                Progress.Report(new ProgressMessage($"MessageID is empty, Downloading message {i + 1}", 0, ProgressTypes.Block));
                                processingStart = CaptureProcessingStart();
                                myMail = FetchMessage(userIndex, account, msgInfo, i);
                                io.From = myMail.From?.ToString() ?? "";
                                io.MessageID = myMail.MessageId;
                            }

                            if (!IsTest)
                            {
                                var reportDataHandler = new ReportDataHandler(null, Progress, Ct);
                                // Returns whether this message may be processed and, if not, the
                                // id of the processing that already holds it.
                                var (isMessageProcessing, processingId) = reportDataHandler.LogInitialObject(BaseImporter.BaseSettings.DataBaseSettings, io);
                                if (!isMessageProcessing)
                                {
                                    Progress.Report(new ProgressMessage($"=== Parsing message {i + 1} of {messageCount} ===", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"MailFolder: {io.ParentMailFolder}", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"[*] Subject: {io.Subject}", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"[*] From: {io.From}", 0, ProgressTypes.Obsolete));
                                    Progress.Report(new ProgressMessage($"Message is already in progress with ID {processingId} and will be ignored", 0, ProgressTypes.Obsolete));
                                    // A skipped message widens the window by one, capped at the
                                    // list size. For example, with 30 listed and a cap of 10,
                                    // skipping message 3 raises messageCount to 11, so ten
                                    // messages are still attempted; it never exceeds 30.
                                    messageCount = Math.Min(messageList.Count, messageCount + 1);
                                    continue;
                                }
                            }

                            Progress.Report(new ProgressMessage($"=== Parsing message {i + 1} of {messageCount} ===", 0, ProgressTypes.Obsolete));
                            Progress.Report(new ProgressMessage($"MailFolder: {io.ParentMailFolder}"));
                            // Only folders with a '/' in their path, meaning subfolders, are
                            // remembered for the empty-folder cleanup after the run.
                            if (!_removableMailfolderIdList.ContainsKey(messageList[i].MailFolderId) && messageList[i].MailFolder.Contains("/"))
                            {
                                _removableMailfolderIdList.Add(messageList[i].MailFolderId, messageList[i].MailFolder);
                            }

                            if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoSubject)
                            {
                                Progress.Report(new ProgressMessage($"[*] Subject: {io.Subject}"));
                            }

                            // Test branch: the docProcess has no database settings. When
                            // includeRuleMatching is set, the message is downloaded and matched in
                            // a temporary working folder that is deleted afterwards.
                            if (IsTest)
                            {
                                docProcess = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex]) { AccountSettings = account };
                                if (includeRuleMatching)
                                {
                                    Progress.Report(new ProgressMessage($"Downloading message {i + 1}", 0, ProgressTypes.Block));
                                    myMail = FetchMessage(userIndex, account, msgInfo, i);
                                    io.From = myMail.From?.ToString() ?? "";
                                    Progress.Report(new ProgressMessage($"[*] From: {io.From}"));
                                    docProcess.CurrentMessage = myMail;
                                    docProcess.UniqueUri = msgInfo.Id;
                                    // The working folder sits under testWrkFolder and is named
                                    // from a timestamp and the message index.
                                    docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), i.ToString());

                                    StoreAttachments(myMail, io, docProcess, account.AttachmentType);

                                    io.Body = myMail.Body;
                                    io.BodyHtml = myMail.HtmlBody;
                                    io.Subject = myMail.Subject ?? "";
                                    io.Priority = (MessagePriority)myMail.Priority;
                                    io.CurrentMailMessage = myMail;

                                    Progress.Report(new ProgressMessage("Performing rule matching..."));
                                    // A missing settings object counts as IsNoDeletion false.
                                    var (rules, activityContainer) = docProcess.GetDocProcessExecutionBlock(io, account, Progress, Ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);
                                    // The message object is detached after matching, so the
                                    // ImportInfo sent to the progress listener below no longer
                                    // carries it.
                                    io.CurrentMailMessage = null;
                                    Progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));
                                    io.MatchedRules = rules;
                                    io.MatchedContainer = activityContainer;

                                    // Joining a single string returns it unchanged; a null
                                    // container name prints as an empty string.
                                    Progress.Report(new ProgressMessage("Message matched to: " + string.Join("; ", io.MatchedContainer?.Name)));
                                    // Removes the whole temporary working folder, including stored
                                    // attachments.
                                    Directory.Delete(docProcess.AccountTempFolder, true);
                                }

                                Progress.Report(new ProgressMessage { Object = io });
                            }
                            else
                            {
                                // Live branch: this docProcess carries database settings, and both
                                // download and process start are stamped now.
                                docProcess = new BaseDocumentProcess(i, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings)
                                {
                                    AccountSettings = account,
                                    StartDownloadTime = DateTime.Now,
                                    StartProcessTime = DateTime.Now
                                };

                                try
                                {
                                    // Reuses the start time and message already taken in the
                                    // early-download branch, if that branch ran.
                                    processingStart ??= CaptureProcessingStart();
                                    myMail ??= FetchMessage(userIndex, account, msgInfo, i);
                                    // FetchMessage returns null only on ErrorItemNotFound, meaning
                                    // the item disappeared between listing and download; the
                                    // message is skipped without error logging.
                                    if (myMail == null)
                                    {
                                        Progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.Obsolete));
                                        continue;
                                    }

                                    // Marks processing as started only after the download
                                    // succeeded.
                                    MarkProcessingStarted(processingStart);
                                    io.From = myMail.From?.ToString() ?? "";
                                    io.Subject = myMail.Subject ?? "";
                                    io.CurrentMailMessage = myMail;

                                    if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoFrom)
                                    {
                                        Progress.Report(new ProgressMessage($"From: {io.From}"));
                                    }

                                    // Second license check, after the download and before any
                                    // processing.
                                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                                    {
                                        throw new OutOfVolumeException();
                                    }

                                    endimportdate = DateTime.Now;
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // Download failure: the start time is still marked, an
                                    // ErrorDownload initial process is logged with both start
                                    // times reset to startimportdate, an optional alert mail is
                                    // sent, and the loop moves on.
                                    if (processingStart.HasValue) MarkProcessingStarted(processingStart);
                                    docProcess.InitProcessNote = $"Error downloading message: {msgInfo.Id} - Error: {ex.Message}{Environment.NewLine}{ex.StackTrace}";
                                    Progress.Report(new ProgressMessage(docProcess.InitProcessNote));
                                    if (!IsTest)
                                    {
                                        docProcess.StartProcessTime = startimportdate;
                                        docProcess.StartDownloadTime = startimportdate;
                                        docProcess.AddException(new ProcessException(new ActivityContainer(),
                                            new Exception($"Error downloading email with index{i} Error: {ex.Message}{Environment.NewLine}{ex.StackTrace}")));
                                        docProcess.AccountSettings = account;
                                        docProcess.InitProcessAction = InitProcessActions.ErrorDownload;
                                        ReportDataHandler.LogInitialProcess(BaseImporter.BaseSettings.DataBaseSettings, io, docProcess, false, false);
                                        if (CoreSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError)
                                        {
                                            BaseImporter.SendGlobalErrorMailOther(null, docProcess, account);
                                        }
                                    }

                                    continue;
                                }

                                docProcess.CurrentMessage = myMail;
                                docProcess.UniqueUri = msgInfo.Id;
                                // The working folder sits under the temp folder and is named from
                                // the account name with spaces removed and the message index.
                                docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), i.ToString());

                                StoreAttachments(myMail, io, docProcess, account.AttachmentType);

                                io.Priority = (MessagePriority)myMail.Priority;
                                io.Body = myMail.Body;
                                io.BodyHtml = myMail.HtmlBody;
                                io.Subject = myMail.Subject ?? "";

                                docProcess.SrcMailFolder = io.ParentMailFolder;
                                docProcess.Info = io;
                                docProcess.EndDownloadTime = endimportdate;
                                // Builds the tag from the sender and subject stored just above in
                                // Info.
                                docProcess.ProcessTagDescription = "[FROM] " + docProcess.Info.From + " - [SUBJECT] " + docProcess.Info.Subject;

                                // Either matches rules immediately or stores the message as
                                // pending for a later pass through ProcessRuleMatchingMail.
                                if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                                {
                                    Progress.Report(new ProgressMessage("Performing rule matching..."));
                                    // Callback handed to ProcessRuleMatching. It moves the message
                                    // to the workflow's processing folder when one is set and is
                                    // not the default folder. It then records the success and
                                    // error target folders in MailFolderCollection.
                                    void PostRuleAction()
                                    {
                                        var executionBlock = docProcess.SelectedWorkflow;
                                        if (executionBlock != null)
                                        {
                                            if (!string.IsNullOrWhiteSpace(executionBlock.MailFolderProcessingPath) && !executionBlock.MailFolderProcessingPath.Equals(MailFolder.DefaultFolder))
                                            {
                                                MoveMessageToProcessingFolder(userIndex, account, msgInfo, executionBlock.MailFolderProcessingPath, docProcess);
                                            }

                                            // First throws InvalidOperationException when the
                                            // workflow has no CompletionProcessedSettings
                                            // activity, and the per-message catch then handles it.
                                            var comp = (CompletionProcessedSettings)executionBlock.Activities.First(p => p.ActivitySettings is CompletionProcessedSettings).ActivitySettings;
                                            docProcess.MailFolderCollection = new List<string> { comp.MailFolderTargetPath, executionBlock.CompletionErrorSettings.MailFolderTargetPath };
                                        }
                                    }

                                    // A false result ends the whole pass, not only this message;
                                    // the finally block still finalizes the account.
                                    if (!ProcessRuleMatching(docProcess, false, PostRuleAction)) return;
                                }
                                else
                                {
                                    // The connector passes itself, so the stored pending message
                                    // can be picked up later by this connector type.
                                    StoreRuleMatchPending(docProcess, this);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Per-message handler. Cancellation and AggregateException go on to
                            // the outer handlers. Any other error is recorded, and the loop
                            // continues with the next message.
                            if (processingStart.HasValue) MarkProcessingStarted(processingStart);
                            if (ex is OperationCanceledException or AggregateException) throw;
                            if (IsTest)
                            {
                                account.MailAccountUsers[userIndex].TestResult = "Failed: " + ex.Message;
                                Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });
                                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}"));
                            }
                            else
                            {
                                // Memory failures are recognised only by the message text and
                                // counted globally.
                                if (ex.Message.Contains("Insufficient memory")) BaseImporter.OutOfMemoryExceptionCounter++;

                                // If rule matching had already imported the message, at least one
                                // exception is attached. When FinalizeRuleMatchingErrorOrProcess
                                // reports the message as handled, the generic error path below is
                                // skipped.
                                if (docProcess?.InitProcessAction == InitProcessActions.MatchRuleImported)
                                {
                                    if (docProcess.Exceptions == null || !docProcess.Exceptions.Any())
                                    {
                                        docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                                    }

                                    if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, ex)) continue;
                                }

                                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}", ex));

                                try
                                {
                                    // Best-effort mark-as-read using the effective completion
                                    // settings; any failure is swallowed so the error reporting
                                    // continues.
                                    if (GetActiveCompletionSettings(docProcess, account)?.SetAsRead ?? false)
                                    {
                                        Progress.Report(new ProgressMessage("Attempting to set message as read", 0));
                                        _client.SetReadFlag(messageList[i].Info.Id, true, Ct);
                                    }
                                }
                                catch (Exception) { }

                                // A separate docProcess with index 0 carries the ImportInfo so the
                                // alert mail has the message details even when docProcess was
                                // never created.
                                var emptyDocProcess = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings) { Info = io };
                                emptyDocProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                                emptyDocProcess.AccountSettings = account;

                                BaseImporter.SendGlobalErrorMailOther(ex, emptyDocProcess, account);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the pass normally: it is reported but not rethrown.
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
            }
            catch (AggregateException ex)
            {
                // An AggregateException is swallowed only when its inner exception is a
                // cancellation; anything else propagates to the caller.
                if (ex.InnerException is not OperationCanceledException) throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
            }
            catch (Exception ex)
            {
                // Test mode records the failure in the user's test result; live mode reports it
                // with the exception and sends an alert mail.
                if (IsTest)
                {
                    account.MailAccountUsers[userIndex].TestResult = "Failed: " + ex.Message;
                    Progress.Report(new ProgressMessage { Object = account.MailAccountUsers[userIndex] });
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}"));
                }
                else
                {
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with user '{account.MailAccountUsers[userIndex].Description}' ({account.MailAccountUsers[userIndex].UserName}) and mailbox '{account.MailAccountUsers[userIndex].Mailbox}'. Message: {ex.Message}", ex));
                    var emptyDocProcess = new BaseDocumentProcess(0, account.MailAccountUsers[userIndex], BaseImporter.BaseSettings.DataBaseSettings);
                    emptyDocProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                    emptyDocProcess.AccountSettings = account;

                    BaseImporter.SendGlobalErrorMailOther(ex, emptyDocProcess, account);
                }
            }
            finally
            {
                // Runs however the pass ended, including the early returns, but never in test
                // mode.
                if (!IsTest)
                {
                    FinalizeAccountProcess();
                }
            }
        }

        /// <summary>
        /// Matches rules for a docProcess prepared earlier, then processes it. It returns true only
        /// when ProcessMessage ran. With handleErrors false every exception propagates. With
        /// handleErrors true they are reported and the method returns false, except
        /// OutOfVolumeException, which always propagates.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override bool ProcessRuleMatchingMail(BaseDocumentProcess docProcess, bool handleErrors)
        {
            var account = docProcess.AccountSettings;
            try
            {
                // Keeps an existing client; a new one is built without the cancellation check.
                EnsureClient(docProcess, account);
                docProcess.StartRuleMatchTime = DateTime.Now;
                var (rules, activityContainer) = docProcess.GetDocProcessExecutionBlock(docProcess.Info, account, Progress, Ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);
                docProcess.Info.CurrentMailMessage = null;
                docProcess.Info.MatchedRules = rules;
                docProcess.Info.MatchedContainer = activityContainer;
                // A workflow that depends on an unreachable component is rolled back and left for
                // the next polling.
                if (activityContainer != null && BaseImporter.UnprocessableWorkflowIds.Contains(activityContainer.Id))
                {
                    RollBackProcess(docProcess, false);
                    Progress.Report(new ProgressMessage("Workflow requires a component currently not reachable and will be ignored and reprocessed next polling"));
                    return false;
                }

                if (activityContainer?.ActivitySettings is Workflow workflow)
                {
                    docProcess.SelectedWorkflow = workflow;
                }
                // Stores the matched rules and container on the docProcess; it runs whether or not
                // the container's settings are a Workflow.
                docProcess.SetDocProcessRules(account, rules, activityContainer);
                    
                docProcess.AccountSettings = ObjectCopier.Clone(docProcess.AccountSettings);

                docProcess.EndRuleMatchTime = DateTime.Now;

                ProcessMessage(docProcess, docProcess.Info);
                return true;
            }
            catch (OperationCanceledException)
            {
                if (!handleErrors) throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (AggregateException ex)
            {
                if (!handleErrors) throw;
                if (ex.InnerException is not OperationCanceledException) throw;
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (Exception ex)
            {
                if (!handleErrors) throw;
                if (ex is OutOfVolumeException) throw;
                // Memory failures are counted by message text, as in Import.
                if (ex.Message.Contains("Insufficient memory")) BaseImporter.OutOfMemoryExceptionCounter++;

                // Ensures at least one exception is attached before the finalizer decides whether
                // the error is already handled.
                if (docProcess.Exceptions == null || !docProcess.Exceptions.Any())
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                }

                // When the finalizer handles the error, the generic report, read flag and alert
                // mail below are skipped.
                if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, ex)) return false;
                Progress.Report(new ProgressMessage("Error processing account '" + account.Name + "'. Message: " + ex.Message, ex));

                try
                {
                    if (GetActiveCompletionSettings(docProcess, account)?.SetAsRead ?? false)
                    {
                        Progress.Report(new ProgressMessage("Attempting to set message as read", 0));
                        // Here the item is addressed through Info.UniqueUri, the id stored when
                        // the message was imported.
                        _client.SetReadFlag(docProcess.Info.UniqueUri, true, Ct);
                    }
                }
                catch (Exception) { }
                    
                BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
            }

            return false;
        }

        /// <summary>
        /// Saves one message to fileName. A given uniqueUri is fetched directly. Otherwise the
        /// message id is searched in the named folder and then in the whole mailbox from the root.
        /// The folder is resolved before the uniqueUri shortcut, so a folder name that does not
        /// exist throws even when uniqueUri is set.
        /// </summary>
        public override void DownloadMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string fileName)
        {
            try
            {
                Progress.Report(new ProgressMessage("Connecting to MS Graph"));
                _client = InitializeClient(userIndex, account);
            }
            catch (Exception ex)
            {
                throw new Exception("Error creating MS Graph client, please make sure the mailbox can be reached. Message: " + ex.Message);
            }

            Progress.Report(new ProgressMessage("Searching message in folder: " + folderName));
            var info = GetMailboxInfo(userIndex, account);
            // "Default" and the default folder name, in any case, both mean the inbox.
            string folderId = string.Equals(folderName, "Default", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(folderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                ? info.InboxId
                : GetFolderId(folderName, info.RootId, account.MailFolderAliases, out _, false);

            MsGraphMessageInfo msgInfo = null;
            if (!string.IsNullOrWhiteSpace(uniqueUri))
            {
                Progress.Report(new ProgressMessage("Saving message"));
                SaveMessage(_client.FetchMessage(uniqueUri, Ct), fileName);
                return;
            }

            if (!string.IsNullOrEmpty(folderId))
            {
                // A query built from the message id alone, without recursion; the first hit wins.
                msgInfo = _client.ListMessages(folderId, new MsGraphMailQuery(messageId), false, Ct).FirstOrDefault();
            }

            Ct.ThrowIfCancellationRequested();
            if (msgInfo == null)
            {
                Progress.Report(new ProgressMessage("Message not found... Searching all folders"));
                // Recursive search from the root covers every folder in the mailbox.
                msgInfo = _client.ListMessages(info.RootId, new MsGraphMailQuery(messageId), true, Ct).FirstOrDefault();
            }

            if (msgInfo != null)
            {
                Progress.Report(new ProgressMessage("Saving message"));
                SaveMessage(_client.FetchMessage(msgInfo.Id, Ct), fileName);
            }
            else
            {
                throw new Exception("Message cannot be found");
            }
        }

        /// <summary>
        /// Moves a message by Graph id, or by Internet message id found in the source folder. It
        /// marks the message unread before moving. Equal folder names, compared case-sensitively,
        /// mean there is nothing to do.
        /// </summary>
        public override void MoveMessage(BaseAccountSettings account, int userIndex, string uniqueUri, string messageId, string folderName, string targetFolderName)
        {
            try
            {
                // Returns before connecting, so no client is created for a no-op move.
                if (folderName.Equals(targetFolderName)) return;
                Ct.ThrowIfCancellationRequested();

                try
                {
                    Progress.Report(new ProgressMessage("Connecting to MS Graph"));
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating MS Graph client, please make sure the mailbox can be reached. Message: " + ex.Message);
                }

                var info = GetMailboxInfo(userIndex, account);
                // Both folder names map "Default" and the default folder to the inbox; other names
                // must already exist, since nothing is created.
                var folderId = string.Equals(folderName, "Default", StringComparison.OrdinalIgnoreCase)
                               || string.Equals(folderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                    ? info.InboxId
                    : GetFolderId(folderName, info.RootId, account.MailFolderAliases, out folderName, false);
                var targetFolderId = string.Equals(targetFolderName, "Default", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(targetFolderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                    ? info.InboxId
                    : GetFolderId(targetFolderName, info.RootId, account.MailFolderAliases, out _, false);

                // With a Graph id the source folder is not searched.
                if (!string.IsNullOrWhiteSpace(uniqueUri))
                {
                    _client.SetReadFlag(uniqueUri, false, Ct);
                    _client.MoveMessage(uniqueUri, targetFolderId, Ct);
                    return;
                }

                var msgInfo = !string.IsNullOrEmpty(folderId)
                    ? _client.ListMessages(folderId, new MsGraphMailQuery(messageId), false, Ct).FirstOrDefault()
                    : null;

                // Checked after the search, so a cancellation during the lookup still stops the
                // move.
                Ct.ThrowIfCancellationRequested();

                if (msgInfo != null)
                {
                    Progress.Report(new ProgressMessage("Moving message to folder: " + targetFolderName));
                    _client.SetReadFlag(msgInfo.Id, false, Ct);
                    if (targetFolderId != null)
                    {
                        _client.MoveMessage(msgInfo.Id, targetFolderId, Ct);
                    }
                }
                else
                {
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
        /// Manual move used outside the polling flow. It stores the id returned by the move in
        /// docProcess.UniqueUri so later actions address the moved item. The client is always
        /// disposed at the end.
        /// </summary>
        public override void MoveMessageManualAction(BaseDocumentProcess docProcess, BaseAccountSettings account, int userIndex, string messageUri, string folderName, string targetFolderName, int processId, bool ignoreNotFound, bool setReadFlag = true)
        {
            // A null folderName gives null, which is not true, so the move proceeds.
            if (folderName?.Equals(targetFolderName) == true) return;
            try
            {
                try
                {
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating MS Graph client, please make sure the mailbox can be reached. Message: " + ex.Message);
                }

                var info = GetMailboxInfo(userIndex, account);
                var targetFolderId = string.Equals(targetFolderName, MailFolder.DefaultFolder, StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(targetFolderName, "Default", StringComparison.OrdinalIgnoreCase)
                    ? info.InboxId
                    : GetFolderId(targetFolderName, info.RootId, account.MailFolderAliases, out _, false);

                // Unless the process is waiting for reprocessing, the read flag is set to the
                // effective SetAsRead value, so false marks the message unread. A move back for
                // reprocessing leaves the flag alone.
                if (docProcess.EntityProcess.ProcessState != ProcessStates.ReprocessPending)
                {
                    Progress?.Report(new ProgressMessage("Moving message to folder: " + targetFolderName, processId));
                    if (setReadFlag) _client.SetReadFlag(messageUri, GetActiveCompletionSettings(docProcess, account)?.SetAsRead ?? false, Ct);
                }
                else
                {
                    Progress?.Report(new ProgressMessage("Moving message to back to source folder folder: " + targetFolderName, processId));
                }

                docProcess.UniqueUri = _client.MoveMessage(messageUri, targetFolderId, Ct);
            }
            catch (OperationCanceledException)
            {
                Disconnect();
                throw;
            }
            catch (Exception ex)
            {
                // A not-found error, detected by its text, is ignored only when the caller asked
                // for that.
                if (ex.Message.Contains("ErrorItemNotFound") && ignoreNotFound) return;
                throw;
            }
            finally
            {
                // Runs after every outcome; on cancellation Disconnect runs twice, which is
                // harmless because it tolerates a null client.
                Disconnect();
            }
        }

        /// <summary>
        /// Manual delete: always a non-permanent delete, and the client is always disposed
        /// afterwards.
        /// </summary>
        public override void DeleteMessageManualAction(BaseDocumentProcess docProcess, int userIndex, BaseAccountSettings account, string messageUri, string folderName, int processId)
        {
            try
            {
                try
                {
                    _client = InitializeClient(userIndex, account);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating MS Graph client, please make sure the mailbox can be reached. Message: " + ex.Message);
                }

                Progress?.Report(new ProgressMessage("Deleting message", processId));
                _client.DeleteMessage(messageUri, false, Ct);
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
        /// Completes a processed message in the mailbox. Non-Ews objects go to the base
        /// implementation. The order is: result file and license first, then read flag, delete and
        /// move according to the completion plan, then error notifications, stats and removal of
        /// the local message folder.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public override void FinalizeProcess(BaseDocumentProcess docProcess, bool isError)
        {
            if (docProcess.Info.ObjectType != ImportObjectTypes.Ews)
            {
                base.FinalizeProcess(docProcess, isError);
                return;
            }

            var processResultPath = GenerateProcessResult(docProcess);

            FinalizeProcessLicense(docProcess, isError);

            var account = docProcess.AccountSettings;
            var executionBlock = docProcess.SelectedWorkflow;
            // On error the workflow's active completion becomes its error completion, so both comp
            // below and GetActiveCompletionSettings read the error settings.
            if (isError && executionBlock != null)
            {
                executionBlock.ActiveCompletionSettings = executionBlock.CompletionErrorSettings;
            }

            // Finds the user by user name and filled mailbox; the index is used for reconnects
            // inside the retry helpers.
            var userIndex = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            var docId = docProcess.EntityProcess.Id;
            var hadExceptions = false;
            // Uses the workflow's active completion when a workflow was selected, otherwise the
            // account container's settings; without CompletionSettings no mailbox action is taken.
            var comp = (executionBlock != null ? (object)executionBlock.ActiveCompletionSettings : account.SelectedExecutionContainer?.ActivitySettings) as CompletionSettings;

            if (comp != null)
            {
                try
                {
                    EnsureClient(docProcess, account);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error creating MS Graph client, please make sure the mailbox can be reached. Message: " + ex.Message);
                }

                // The plan decides read, delete and move from the settings and the error state;
                // every target path passes through BaseFieldPop.ConvertPath with this docProcess.
                var completionPlan = MailFinalizationPlan.Create(comp, docProcess, isError, path => BaseFieldPop.ConvertPath(path, docProcess));

                // On success a read-flag failure propagates after the retries; on error the same
                // failure is only recorded below.
                if (!isError && completionPlan.ShouldSetRead)
                {
                    Progress.Report(new ProgressMessage("Marking message as read (Processed)", docId));
                    SetReadFlag(userIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                }

                if (isError && completionPlan.ShouldSetRead)
                {
                    try
                    {
                        Progress.Report(new ProgressMessage("Marking message as read (Error)", docId));
                        SetReadFlag(userIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        hadExceptions = true;
                        docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Failed to set message as read (Error): " + ex.Message)));
                    }
                }

                // Delete runs before move; ObjectDeleted tells later steps the item is gone.
                if (completionPlan.ShouldDelete)
                {
                    Progress.Report(new ProgressMessage("Deleting message", docId));
                    DeleteMessage(userIndex, account, docProcess.UniqueUri, docProcess.EntityProcess.Id, comp, completionPlan.IsPermanentDelete);
                    docProcess.ObjectDeleted = true;
                }

                // On success the resolved folder name and the new item id returned by the move are
                // stored. A failed move is recorded on the error path and thrown as
                // MoveObjectFailedException on the success path.
                if (completionPlan.ShouldMove)
                {
                    // Mailbox info is read without the cancellation check, so completion can still
                    // resolve folders after a stop request.
                    var mailboxInfo = GetMailboxInfo(userIndex, account, false);
                    var targetFolderPath = completionPlan.TargetFolderPath;
                    try
                    {
                        Progress.Report(new ProgressMessage($"Moving message to {completionPlan.TargetFolderKind} mail folder: " + targetFolderPath, docId));
                        var id = GetFolderId(targetFolderPath, mailboxInfo.RootId, account.MailFolderAliases, out var folderName, completionPlan.CreateTargetFolderIfMissing, docId);
                        docProcess.DestMailFolder = folderName;
                        docProcess.UniqueUri = MoveItem(userIndex, account, docProcess.UniqueUri, id, docProcess.EntityProcess.Id);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (isError)
                        {
                            hadExceptions = true;
                            docProcess.AddException(new ProcessException(new ActivityContainer(), new Exception("Error moving message to error mailfolder '" + targetFolderPath + "'. Message: " + ex.Message)));
                        }
                        else
                        {
                            throw new MoveObjectFailedException("Error moving message to mailfolder '" + targetFolderPath + "'. Message: " + ex.Message);
                        }
                    }
                }
            }

            // Notification mails go out on error or when a mailbox action above failed; a failing
            // notification is itself recorded as an exception.
            if (isError || hadExceptions)
            {
                try
                {
                    SendNotificationMailsError(docProcess);
                }
                catch (Exception ex)
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                    hadExceptions = true;
                }
            }

            // Stats are logged with the Processed state on both success and error paths.
            LogFinalizeProcessStats(docProcess, processResultPath);
            DeleteFinalizedMessageFolder(docProcess);
        }

        /// <summary>
        /// Overridable hook around the stats logging.
        /// </summary>
        protected virtual void LogFinalizeProcessStats(BaseDocumentProcess docProcess, string processResultPath)
        {
            ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings, "", ProcessStates.Processed, false, processResultPath);
        }

        /// <summary>
        /// Overridable hook around removal of the local message folder, honouring test mode and the
        /// no-deletion setting.
        /// </summary>
        protected virtual void DeleteFinalizedMessageFolder(BaseDocumentProcess docProcess)
        {
            docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings.FolderSettings.IsNoDeletion);
        }

        /// <summary>
        /// Reports which login path is used; any unknown auth type throws before a client is built.
        /// </summary>
        private void ReportMsGraphAuthentication(BaseAccountSettings account, int userIndex)
        {
            switch (account.MsGraphAuthType)
            {
                case MsGraphAuthTypes.ClientCredentials:
                    Progress.Report(new ProgressMessage("Logging into mailbox: " + account.MailAccountUsers[userIndex].MailboxFilled + " using MS Graph client credentials"));
                    break;
                case MsGraphAuthTypes.Ropc:
                    Progress.Report(new ProgressMessage("Logging in with username: " + account.MailAccountUsers[userIndex].UserName + " using MS Graph ROPC"));
                    break;
                case MsGraphAuthTypes.DeviceCode:
                    Progress.Report(new ProgressMessage("Logging into mailbox: " + account.MailAccountUsers[userIndex].MailboxFilled + " using MS Graph device code"));
                    break;
                default:
                    throw new Exception("Unhandled MsGraphAuthType: " + account.MsGraphAuthType);
            }
        }

        /// <summary>
        /// Builds a Graph client for one user. When allowed, cancellation is checked first.
        /// Completion and rule-matching paths pass false, so a client can still be created after a
        /// stop request. A factory, when present, takes over completely.
        /// </summary>
        private IMsGraphMailClient InitializeClient(int userIndex, BaseAccountSettings account, bool allowCancellation = true)
        {
            if (allowCancellation) Ct.ThrowIfCancellationRequested();
            if (_clientFactory != null)
            {
                return _clientFactory(userIndex, account, allowCancellation);
            }

            var user = account.MailAccountUsers[userIndex];
            var mailbox = ResolveMailbox(account, user);
            // App-only client credentials use the .default scope; the delegated flows request
            // named mail permissions plus offline_access.
            var scopes = account.MsGraphAuthType == MsGraphAuthTypes.ClientCredentials
                ? new[] { "https://graph.microsoft.com/.default" }
                : new[] { "Mail.ReadWrite", "Mail.ReadWrite.Shared", "offline_access" };

            TokenCredential credential;
            switch (account.MsGraphAuthType)
            {
                case MsGraphAuthTypes.ClientCredentials:
                    // Tenant and client ids are trimmed; the secret is passed as stored.
                    credential = new ClientSecretCredential(
                        account.MsGraphTenantId?.Trim(),
                        account.MsGraphClientId?.Trim(),
                        account.MsGraphClientSecret,
                        new ClientSecretCredentialOptions
                        {
                            TokenCachePersistenceOptions = CreateTokenCacheOptions(account)
                        });
                    break;

                case MsGraphAuthTypes.Ropc:
                    // Signs in with the user's own name and password against the trimmed tenant
                    // and client ids.
                    credential = new UsernamePasswordCredential(
                        user.UserName,
                        user.PassWord,
                        account.MsGraphTenantId?.Trim(),
                        account.MsGraphClientId?.Trim(),
                        new UsernamePasswordCredentialOptions
                        {
                            TokenCachePersistenceOptions = CreateTokenCacheOptions(account)
                        });
                    break;

                case MsGraphAuthTypes.DeviceCode:
                    credential = CreateDeviceCodeCredential(account, scopes);
                    break;

                default:
                    throw new Exception("Unhandled MsGraphAuthType: " + account.MsGraphAuthType);
            }

            // The client gets the credential, scopes, resolved mailbox, base URL and auth type.
            return new MsGraphMailClient(credential, scopes, mailbox, GraphBaseUrl, account.MsGraphAuthType);
        }

        /// <summary>
        /// Device-code sign-in is interactive only in test mode. Outside test mode a saved
        /// authentication record must already exist, and any prompt for a code throws. In test mode
        /// a missing record triggers an immediate sign-in whose record is saved for later runs.
        /// </summary>
        private DeviceCodeCredential CreateDeviceCodeCredential(BaseAccountSettings account, string[] scopes)
        {
            var authenticationRecord = LoadAuthenticationRecord(account);
            if (!IsTest && authenticationRecord == null)
            {
                throw new InvalidOperationException("MS Graph device-code token is not available. Run the Designer connection test once to sign in and populate the delegated token cache.");
            }

            // The persistent token cache and the saved record let later runs get tokens silently.
            var credential = new DeviceCodeCredential(new DeviceCodeCredentialOptions
            {
                TenantId = account.MsGraphTenantId?.Trim(),
                ClientId = account.MsGraphClientId?.Trim(),
                TokenCachePersistenceOptions = CreateTokenCacheOptions(account),
                AuthenticationRecord = authenticationRecord,
                DeviceCodeCallback = (code, cancellation) =>
                {
                    // The callback runs only when a user must enter a code. Outside test mode that
                    // is an error, because nobody can respond.
                    if (!IsTest)
                    {
                        throw new InvalidOperationException("MS Graph device-code token is not available. Run the Designer connection test once to sign in and populate the delegated token cache.");
                    }

                    // The message from Azure.Identity tells the user where to enter the code; it
                    // is shown as a blocking progress message.
                    Progress?.Report(new ProgressMessage(code.Message, 0, ProgressTypes.Block));
                    return Task.CompletedTask;
                }
            });

            // Authenticate is called eagerly only when no record exists, so the record can be
            // written right away.
            if (IsTest && authenticationRecord == null)
            {
                try
                {
                    SaveAuthenticationRecord(account, credential.Authenticate(new TokenRequestContext(scopes), Ct));
                }
                catch (AuthenticationFailedException ex) when (IsPublicClientFlowDisabled(ex))
                {
                    throw new InvalidOperationException(GetPublicClientFlowDisabledMessage(), ex);
                }
                catch (AuthenticationFailedException ex)
                {
                    throw new InvalidOperationException("MS Graph device-code authentication failed: " + GetExceptionMessages(ex), ex);
                }
            }

            return credential;
        }

        /// <summary>
        /// Searches the whole exception chain for that error text.
        /// </summary>
        private static bool IsPublicClientFlowDisabled(Exception ex)
        {
            return ContainsExceptionText(ex, "AADSTS7000218");
        }

        private static string GetPublicClientFlowDisabledMessage()
        {
            return "MS Graph device-code authentication failed: Microsoft Entra ID returned AADSTS7000218 because the app registration is not enabled as a public client. In Azure Portal > Microsoft Entra ID > App registrations > Authentication > Advanced settings, set 'Allow public client flows' to 'Yes'. Device-code authentication does not use a client secret.";
        }

        /// <summary>
        /// Walks the inner-exception chain and joins the distinct non-blank messages with spaces.
        /// For example, messages "A", "A", "B" give "A B".
        /// </summary>
        private static string GetExceptionMessages(Exception ex)
        {
            var messages = new List<string>();
            while (ex != null)
            {
                if (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    messages.Add(ex.Message);
                }

                ex = ex.InnerException;
            }

            return string.Join(" ", messages.Distinct());
        }

        /// <summary>
        /// Case-insensitive substring search down the chain. A null Message makes the comparison
        /// null &gt;= 0, which is false, so the walk simply continues.
        /// </summary>
        private static bool ContainsExceptionText(Exception ex, string value)
        {
            while (ex != null)
            {
                if (ex.Message?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                ex = ex.InnerException;
            }

            return false;
        }

        /// <summary>
        /// The cache name combines account id and client id, so each account and app registration
        /// keeps its own cache. Unencrypted storage is allowed where the library finds no encrypted
        /// store.
        /// </summary>
        private static TokenCachePersistenceOptions CreateTokenCacheOptions(BaseAccountSettings account)
        {
            return new TokenCachePersistenceOptions
            {
                Name = "Brateria.MsGraph." + account.Id + "." + account.MsGraphClientId?.Trim(),
                UnsafeAllowUnencryptedStorage = true
            };
        }

        /// <summary>
        /// A missing file returns null, which leads to sign-in in test mode and to an exception
        /// otherwise.
        /// </summary>
        private static AuthenticationRecord LoadAuthenticationRecord(BaseAccountSettings account)
        {
            var file = GetAuthenticationRecordFile(account);
            if (!File.Exists(file)) return null;

            using var stream = File.OpenRead(file);
            return AuthenticationRecord.Deserialize(stream);
        }

        /// <summary>
        /// The directory is created first, because File.Create fails when it is missing; an
        /// existing file is overwritten.
        /// </summary>
        private static void SaveAuthenticationRecord(BaseAccountSettings account, AuthenticationRecord authenticationRecord)
        {
            var file = GetAuthenticationRecordFile(account);
            Directory.CreateDirectory(Path.GetDirectoryName(file));

            using var stream = File.Create(file);
            authenticationRecord.Serialize(stream);
        }

        /// <summary>
        /// The file lives under local application data. Characters of the client id that are not
        /// letters or digits become '_', so client id "ab-12" with account id 7 gives
        /// "7.ab_12.authrecord". The account id is used as is.
        /// </summary>
        private static string GetAuthenticationRecordFile(BaseAccountSettings account)
        {
            var clientId = new string((account.MsGraphClientId ?? "").Select(p => char.IsLetterOrDigit(p) ? p : '_').ToArray());
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brateria", "MsGraph");
            return Path.Combine(directory, account.Id + "." + clientId + ".authrecord");
        }

        /// <summary>
        /// Mailbox order: the explicit mailbox, then, for ROPC only, the user name, then the filled
        /// mailbox.
        /// </summary>
        private static string ResolveMailbox(BaseAccountSettings account, MailAccountUser user)
        {
            if (!string.IsNullOrWhiteSpace(user.Mailbox)) return user.Mailbox;
            if (account.MsGraphAuthType == MsGraphAuthTypes.Ropc && !string.IsNullOrWhiteSpace(user.UserName)) return user.UserName;
            return user.MailboxFilled;
        }

        /// <summary>
        /// Reuses the current client. Otherwise it finds the user by user name and filled mailbox,
        /// then by filled mailbox alone, and builds a client without the cancellation check. It
        /// throws when neither lookup finds the user.
        /// </summary>
        private void EnsureClient(BaseDocumentProcess docProcess, BaseAccountSettings account)
        {
            if (_client != null) return;
            var userIndex = account.MailAccountUsers.FindIndex(p => p.UserName.Equals(docProcess.CurrentMailAccountUser.UserName) && p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            if (userIndex < 0) userIndex = account.MailAccountUsers.FindIndex(p => p.MailboxFilled.Equals(docProcess.CurrentMailAccountUser.MailboxFilled));
            if (userIndex < 0) throw new Exception("Mail account user cannot be resolved for MS Graph action");
            _client = InitializeClient(userIndex, account, false);
        }

        /// <summary>
        /// Live mode makes three calls at most. A failure with attempt 0 moves to 1, waits 2 s and
        /// reconnects; 1 moves to 2 and repeats; 2 moves to 3 and rethrows. Test mode rethrows on
        /// the first failure. Cancellation disconnects and propagates.
        /// </summary>
        private GraphMailboxInfo GetMailboxInfo(int userIndex, BaseAccountSettings account, bool allowCancellation = true)
        {
            var attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    if (allowCancellation) Ct.ThrowIfCancellationRequested();
                    return _client.GetMailboxInfo(Ct);
                }
                catch (OperationCanceledException)
                {
                    Disconnect();
                    throw;
                }
                catch (Exception)
                {
                    // Every failure disposes the client first, so a retry always starts from a
                    // fresh connection.
                    Disconnect();
                    if (!IsTest)
                    {
                        Progress.Report(new ProgressMessage("Retrieving mailbox info failed on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : "")));
                        attempt++;
                        if (attempt < 3)
                        {
                            DelayRetry(TimeSpan.FromSeconds(2));
                            _client = InitializeClient(userIndex, account);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else throw;
                }
            }

            throw new Exception("Mailbox information can not be read");
        }

        /// <summary>
        /// Lists one folder's messages, and with recursion those of every subfolder, tagging each
        /// with its folder path and id. A child "Orders" of "Inbox" is tagged "Inbox/Orders". Each
        /// recursive call has its own retry loop. Live mode retries up to three times with a 1 s
        /// wait; test mode fails at once.
        /// </summary>
        private List<MsGraphMessageInfoExt> ListMessages(int userIndex, BaseAccountSettings account, string folderId, string folderName, MsGraphMailQuery query, bool recursive)
        {
            var mReturn = new List<MsGraphMessageInfoExt>();
            var attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    foreach (var messageInfo in _client.ListMessages(folderId, query, false, Ct))
                    {
                        mReturn.Add(new MsGraphMessageInfoExt(folderName, folderId, messageInfo));
                    }

                    if (recursive)
                    {
                        foreach (var folder in _client.ListSubFolders(folderId, Ct))
                        {
                            mReturn.AddRange(ListMessages(userIndex, account, folder.Id, folderName + "/" + folder.DisplayName, query, recursive));
                        }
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
                        Progress.Report(new ProgressMessage("Listing message infos failed on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : "")));
                        attempt++;
                        if (attempt < 3)
                        {
                            DelayRetry(TimeSpan.FromSeconds(1));
                            _client = InitializeClient(userIndex, account);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else throw;
                }

                // Leaves the retry loop after a successful listing.
                break;
            }

            return mReturn;
        }

        /// <summary>
        /// Retry wrapper for listing direct children: three attempts with a 3 s wait in live mode;
        /// test mode fails at once.
        /// </summary>
        private List<GraphMailFolderInfo> ListSubFolders(int userIndex, BaseAccountSettings account, string folderId)
        {
            var attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    return _client.ListSubFolders(folderId, Ct);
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
                        Progress.Report(new ProgressMessage("Listing folder infos failed on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : "")));
                        attempt++;
                        if (attempt < 3)
                        {
                            DelayRetry(TimeSpan.FromSeconds(3));
                            _client = InitializeClient(userIndex, account);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else throw;
                }
            }

            return new List<GraphMailFolderInfo>();
        }

        /// <summary>
        /// Downloads the full message. ErrorItemNotFound returns null at once without a retry.
        /// Other errors retry up to three times with a 2 s wait and a new client, in test mode as
        /// well.
        /// </summary>
        private MailMessage FetchMessage(int userIndex, BaseAccountSettings account, MsGraphMessageInfo msgInfo, int i)
        {
            var attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    Ct.ThrowIfCancellationRequested();
                    return _client.FetchMessage(msgInfo.Id, Ct);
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
                        return null;
                    }

                    Disconnect();
                    Progress.Report(new ProgressMessage("Download failed on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : "")));
                    attempt++;
                    if (attempt < 3)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account);
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Marks the message as read with three attempts and a 2 s wait. It reconnects without the
        /// cancellation check, so it also works from completion after a stop request.
        /// </summary>
        internal void SetReadFlag(int userIndex, BaseAccountSettings account, string messageId, int processId)
        {
            var attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    _client.SetReadFlag(messageId, true, Ct);
                    break;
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
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the item and returns the id the server gives the moved message, with three
        /// attempts. The third failure is rethrown.
        /// </summary>
        private string MoveItem(int userIndex, BaseAccountSettings account, string itemId, string destinationFolderId, int processId)
        {
            var attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    return _client.MoveMessage(itemId, destinationFolderId, Ct);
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
                    {
                        throw;
                    }
                }
            }

            throw new NotImplementedException("This point should never be reached");
        }

        /// <summary>
        /// An explicit isPermanentDelete wins. Otherwise the delete is permanent for the two
        /// permanent-delete finalize logics. Deletion gets three attempts with a 2 s wait.
        /// </summary>
        internal void DeleteMessage(int userIndex, BaseAccountSettings account, string messageId, int processId, CompletionSettings comp, bool? isPermanentDelete = null)
        {
            var permanentDelete = isPermanentDelete ?? (comp.FinalizeLogicMail == FinalizeLogic.PermDeleteAlways || comp.FinalizeLogicMail == FinalizeLogic.PermDeleteSuccessOnly);
            Progress.Report(new ProgressMessage("Deleting message " + (permanentDelete ? "(permanently)" : ""), processId));
            var attempt = 0;
            while (attempt < 3)
            {
                try
                {
                    _client.DeleteMessage(messageId, permanentDelete, Ct);
                    break;
                }
                catch (Exception)
                {
                    Disconnect();
                    Progress.Report(new ProgressMessage("Failed to delete message " + (permanentDelete ? "(permanently)" : "") + " on attempt " + attempt + (attempt < 3 ? " ... Reconnecting client" : ""), processId));
                    attempt++;
                    if (attempt < 3)
                    {
                        DelayRetry(TimeSpan.FromSeconds(2));
                        _client = InitializeClient(userIndex, account, false);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the message into the workflow's processing folder, which must already exist. It
        /// stores the resolved folder name and the new item id. Failures other than cancellation
        /// become MoveObjectFailedException.
        /// </summary>
        private void MoveMessageToProcessingFolder(int userIndex, BaseAccountSettings account, MsGraphMessageInfo msgInfo, string mailFolderProcessingPath, BaseDocumentProcess docProcess)
        {
            var info = GetMailboxInfo(userIndex, account, false);
            try
            {
                Progress.Report(new ProgressMessage("Moving message to processing mail folder: " + mailFolderProcessingPath, docProcess.ProcessId));
                var targetFolderId = GetFolderId(mailFolderProcessingPath, info.RootId, account.MailFolderAliases, out var folderName, false);
                docProcess.ProcessingMailFolder = folderName;
                docProcess.UniqueUri = MoveItem(userIndex, account, docProcess.UniqueUri, targetFolderId, docProcess.EntityProcess.Id);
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

        /// <summary>
        /// Resolves a '/'-separated path from the root, segment by segment, skipping empty
        /// segments. Each segment is matched case-insensitively among the cached children of the
        /// current folder. When no child matches, every name in the first alias group containing
        /// the segment is tried. A segment with no match is then created when allowed, otherwise
        /// the method throws.
        /// </summary>
        internal string GetFolderId(string folderPath, string rootFolderId, List<MailFolderAlias> folderAliases, out string folderName, bool createFolderIfNotExists, int processId = 0)
        {
            GraphMailFolderInfo folder = null;
            var folders = folderPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var currentParent = rootFolderId;
            for (var index = 0; index < folders.Length; index++)
            {
                var childFolders = GetFolderChildren(currentParent);
                // A plain name match beats any alias; aliases are consulted only when this finds
                // nothing.
                folder = childFolders.FirstOrDefault(p => p.DisplayName.Equals(folders[index], StringComparison.InvariantCultureIgnoreCase));
                if (folder == null)
                {
                    var aliasFound = false;
                    // Only the first alias group that lists the segment is used, even if several
                    // do.
                    var userAliases = folderAliases.FirstOrDefault(p => p.Aliases.Any(q => q.Equals(folders[index], StringComparison.InvariantCultureIgnoreCase)));
                    if (userAliases != null)
                    {
                        foreach (var alias in userAliases.Aliases)
                        {
                            folder = childFolders.FirstOrDefault(p => p.DisplayName.Equals(alias, StringComparison.InvariantCultureIgnoreCase));
                            if (folder != null)
                            {
                                aliasFound = true;
                                // The matched alias replaces the segment in the returned name. For
                                // example, with aliases {"Done","Finished"}, path "Archive/Done"
                                // resolves to "Archive/Finished" when only Finished exists.
                                folders[index] = alias;
                                break;
                            }
                        }
                    }

                    if (!aliasFound)
                    {
                        if (createFolderIfNotExists)
                        {
                            Progress.Report(new ProgressMessage($"Creating mailfolder '{folders[index]}' of folderpath '{folderPath}'", processId));
                            folder = _client.CreateFolder(currentParent, folders[index], Ct);
                            // Drops the parent's cached children so the next lookup sees the new
                            // folder.
                            _folderChildrenCache.Remove(currentParent);
                        }
                        else
                        {
                            throw new Exception("Mailfolder '" + folderPath + "' does not exist!");
                        }
                    }
                }

                if (folder == null)
                {
                    throw new Exception("Mailfolder '" + folderPath + "' does not exist!");
                }

                currentParent = folder.Id;
            }

            // The returned name is rebuilt from the segments, with aliases substituted and empty
            // segments removed. An empty path leaves folder null, and the next line throws.
            folderName = string.Join("/", folders);
            return (folder ?? throw new Exception("Mailfolder '" + folderPath + "' does not exist!")).Id;
        }

        /// <summary>
        /// Lists a folder's children once per client lifetime and serves later lookups from the
        /// cache; it needs a live client when the entry is missing.
        /// </summary>
        private List<GraphMailFolderInfo> GetFolderChildren(string parentFolderId)
        {
            if (!_folderChildrenCache.TryGetValue(parentFolderId, out var folders))
            {
                if (_client == null)
                {
                    throw new InvalidOperationException("MS Graph client is not initialized.");
                }

                folders = _client.ListSubFolders(parentFolderId, Ct);
                _folderChildrenCache[parentFolderId] = folders;
            }

            return folders;
        }

        /// <summary>
        /// Disposes the client, clears it and the folder cache, and swallows any failure, so it can
        /// be called repeatedly.
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                _client?.Dispose();
                _client = null;
                _folderChildrenCache.Clear();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the test-mode folder tree: a default entry with an empty id, then the mailbox
        /// tree. Listed names are removed from the top level only; RemoveAll does not look into
        /// subfolders.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, GraphMailboxInfo info)
        {
            var mReturn = new List<MailFolder>();
            mReturn.Add(new MailFolder(MailFolder.DefaultFolder, ""));
            mReturn.AddRange(PopulateFoldersList(userIndex, account, info.RootId));
            mReturn.RemoveAll(p => p.Name.Equals("Tasks", StringComparison.InvariantCultureIgnoreCase));
            mReturn.RemoveAll(p => p.Name.Equals("Journal", StringComparison.InvariantCultureIgnoreCase));
            mReturn.RemoveAll(p => p.Name.Equals("Drafts", StringComparison.InvariantCultureIgnoreCase));
            mReturn.RemoveAll(p => p.Name.Equals("Contacts", StringComparison.InvariantCultureIgnoreCase));
            mReturn.RemoveAll(p => p.Name.Equals("Calendar", StringComparison.InvariantCultureIgnoreCase));
            return mReturn;
        }

        /// <summary>
        /// Recursively lists folders below folderId, skipping listed system folder names at every
        /// level, and descends only when the folder reports children.
        /// </summary>
        private List<MailFolder> PopulateFoldersList(int userIndex, BaseAccountSettings account, string folderId)
        {
            var folders = new List<MailFolder>();
            foreach (var folder in ListSubFolders(userIndex, account, folderId))
            {
                if (!folder.DisplayName.Equals("Conversation Action Settings", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("Quick Step Settings", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("Contacts", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("News Feed", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("Notes", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("Suggested Contacts", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("Sync Issues", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("Tasks", StringComparison.InvariantCultureIgnoreCase) &&
                    !folder.DisplayName.Equals("Calendar", StringComparison.InvariantCultureIgnoreCase))
                {
                    var mailFolder = new MailFolder(folder.DisplayName, folder.Id);
                    folders.Add(mailFolder);
                    if (folder.ChildFolderCount > 0)
                    {
                        mailFolder.SubFolders = PopulateFoldersList(userIndex, account, folder.Id);
                    }
                }
            }

            return folders;
        }

        /// <summary>
        /// For each nested folder recorded during Import, it deletes the folder when it has no
        /// subfolders and no messages; asking for one message is enough to tell. It uses the
        /// current client, so it must run before Disconnect. A failure for one folder is reported,
        /// and the loop continues.
        /// </summary>
        public override void RemoveEmptyParentFolders()
        {
            foreach (var folder in _removableMailfolderIdList)
            {
                Progress.Report(new ProgressMessage("Checking parent mailfolder '" + folder.Value + "' for deletion when empty", 0, ProgressTypes.Obsolete));
                try
                {
                    if (folder.Value.Contains("/") && !_client.ListSubFolders(folder.Key, Ct).Any() && !_client.ListMessages(folder.Key, MsGraphMailQuery.Empty, false, Ct, 1).Any())
                    {
                        Progress.Report(new ProgressMessage("Deleting empty parent mailfolder '" + folder.Value + "'"));
                        _client.DeleteFolder(folder.Key, Ct);
                        // A deletion makes any cached children lists stale, so the whole cache is
                        // cleared.
                        _folderChildrenCache.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Progress.Report(new ProgressMessage("Error deleting mailfolder '" + folder.Value + "' - Message: " + ex.Message));
                }
            }
        }

        /// <summary>
        /// Copies list metadata into the ImportInfo. Recipients are joined with '|', the received
        /// date is converted to local time, and null subject and sender become empty strings. The
        /// size is in thousands of bytes, shown with two decimals and the current culture's decimal
        /// separator; 1500 bytes gives "1.50kb".
        /// </summary>
        private static void FillImportInfoFromMessage(ImportInfo mo, MsGraphMessageInfo msgInfo, BaseAccountSettings account, int userIndex, MsGraphMessageInfoExt folderInfo)
        {
            mo.To = string.Join("|", msgInfo.To);
            mo.Cc = string.Join("|", msgInfo.Cc);
            mo.DateReceived = msgInfo.DateReceived.ToLocalTime();
            mo.Subject = msgInfo.Subject ?? "";
            mo.MessageID = msgInfo.MessageId;
            mo.UniqueUri = msgInfo.Id;
            mo.ParentMailFolder = folderInfo.MailFolder;
            mo.User = account.MailAccountUsers[userIndex].DescriptionFilled;
            mo.From = msgInfo.From ?? "";
            mo.Size = msgInfo.Size;
            mo.SizeString = (mo.Size / 1000d).ToString("f2") + "kb";
        }

        /// <summary>
        /// Writes the message as MSG or EML according to the extension, compared
        /// case-insensitively; any other extension writes nothing.
        /// </summary>
        private static void SaveMessage(MailMessage msg, string fileName)
        {
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".msg":
                    msg.Save(fileName, SaveOptions.DefaultMsgUnicode);
                    break;
                case ".eml":
                    msg.Save(fileName, SaveOptions.DefaultEml);
                    break;
            }
        }
    }
}
