/*
 * Imports mail from a PST file and later applies the per-message completion actions inside the
 * same store, sharing one opened client between the two phases. Import opens the store through
 * OpenClient and builds a sent-date and unread query. It collects matching message headers folder
 * by folder with GetFolderInfo and ListMessages, then either logs one record for the whole file or
 * walks the headers one by one. For each header it fetches the message, stores its attachments and
 * hands it to rule matching or the pending queue. FinalizeProcess finishes one message and,
 * through ApplyPstFinalizationActions, deletes it, flags it as read or moves it, reopening the
 * store from the recorded path when _client is not set. Folder paths given to GetFolderInfo are
 * '/'-separated display names, with any '/' inside a name written as '§§§'.
 */
using System.Runtime.Versioning;
using Aspose.Email.Storage.Pst;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Activity = Brateria.Enterprise.Core.Settings.ActivityContainer;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    /// <summary>
    /// Connector for importing messages from a PST file using Aspose.Email.
    /// Reads a PST from disk, filters messages by date and unread status,
    /// supports single-folder or recursive folder traversal, and (in
    /// production mode) extracts attachments and matches each message
    /// against configured rules. In test mode the same traversal runs but
    /// metadata and attachments are returned without committing anything.
    /// </summary>
    public class PstConnector : BaseConnector
    {
        /// <summary>
        /// Null when the public constructor is used, in which case OpenClient reads the file with
        /// Aspose; set only by the internal constructor so a fake client can be supplied.
        /// </summary>
        private readonly Func<string, IPstMailClient>? _clientFactory;
        /// <summary>
        /// Set by Import and reused by ApplyPstFinalizationActions, which opens the store itself
        /// when this is still null; Disconnect and the test-mode finally block dispose it.
        /// </summary>
        private IPstMailClient? _client;

        /// <summary>Initializes a new instance with required parameters.</summary>
        /// <param name="imp">The importer instance.</param>
        /// <param name="isTest">Whether the process runs in test mode.</param>
        /// <param name="progress">Progress reporter for status and logging.</param>
        /// <param name="ct">Cancellation token.</param>
        public PstConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
            : base(imp, isTest, progress, ct)
        {
            /// This constructor initializes the PstConnector with the importer instance, test mode flag,
            /// progress reporter, and cancellation token for managing background operations and user feedback
            /// throughout the PST import process.
        }

        /// <summary>Internal constructor for unit testing with a custom PST client factory.</summary>
        internal PstConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct,
            Func<string, IPstMailClient> clientFactory)
            : this(imp, isTest, progress, ct)
        {
            // OpenClient calls this factory with the PST path instead of opening the file from
            // disk.
            _clientFactory = clientFactory;
        }

        /// <summary>
        /// Processes a PST file, loading all messages and their attachments,
        /// and performing rule matching on each message.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public void Import(BaseAccountSettings baseAccount, int fileIndex, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports, string pstFileName)
        {
            // A token already cancelled before any work only reports and returns; the try block,
            // and with it the finally cleanup, is never entered.
            if (Ct.IsCancellationRequested)
            {
                Progress.Report(new ProgressMessage("Application was stopped! No processing was performed on this account", 0, ProgressTypes.Message));
                return;
            }

            Progress.Report(new ProgressMessage("Processing PST file: " + pstFileName, 0, ProgressTypes.Message));

            // The settings object is used directly; anything rule matching writes to it is seen by
            // later messages of the same file.
            BaseAccountSettings account = baseAccount;

            try
            {
                // Open the PST (production path uses Aspose; tests may inject a fake client).
                _client = OpenClient(pstFileName);

                // Get mail folder info
                List<MailFolder> mailFolders = [];

                // The folder tree is sent to the GUI only for the first file in test mode; in the
                // all-folders branch below the same list is built again if it is still empty.
                if (IsTest && fileIndex == 0)
                {
                    PopulateFoldersList(_client.RootFolder, mailFolders);

                    Progress.Report(new ProgressMessage("Loading mail folders list"));
                    Progress.Report(new ProgressMessage { Object = mailFolders });
                }
                // Checked after the folder walk, so a cancelled run throws here and is reported by
                // the OperationCanceledException handler at the end of Import.
                Ct.ThrowIfCancellationRequested();

                Progress.Report(new ProgressMessage("Retrieving mails..."));

                // Create a query to retrieve messages and post-filter by received time
                PersonalStorageQueryBuilder queryBuilder = new PersonalStorageQueryBuilder();
                // The query filters on the sent date, using MaxDateReceived as its lower bound.
                queryBuilder.SentDate.Since(account.MaxDateReceived);
                // An upper bound is added only when its year is 2050 or earlier, so a later
                // MaxDateReceivedTo means no upper limit at all.
                if (account.MaxDateReceivedTo.Year <= 2050)
                    queryBuilder.SentDate.Before(account.MaxDateReceivedTo);

                if (account.ImportUnreadOnly)
                {
                    // Keeps only messages whose MSGFLAG_READ flag is not set, that is, unread
                    // ones.
                    queryBuilder.HasNoFlags(Aspose.Email.Mapi.MapiMessageFlags.MSGFLAG_READ);
                }

                // One query object is shared by every folder searched below, including subfolders
                // reached recursively.
                var query = queryBuilder.GetQuery();

                // Each entry pairs a message header with the folder path it was found in; that
                // path is later used as SrcMailFolder when the message is finalized.
                List<PstMessageInfoExt> listMessages = [];
                // Collects the name of every folder ListMessages visits; in container-only mode
                // its count becomes TotalFolderCount.
                List<string> checkedFolders = [];


                // Without a folder list and without the all-folders option there is nothing to
                // search; this exception reaches the outer catch, which in production writes the
                // .err file.
                if (account.MailFolders.Count == 0 && account.ImportAllMailFolders == false)
                {
                    throw new Exception("No mail folder selected");
                }

                IPstFolderInfo folderInfo = null;

                // In all-folders mode each top-level folder is searched, and MailFolders works as
                // an exclusion list instead of a selection.
                if (account.ImportAllMailFolders) /// Traversing through 0 to get All Mailfolders
                {
                    // The list may already be filled by the test-mode branch above; otherwise it
                    // is built here.
                    if (!mailFolders.Any())
                    {
                        Progress.Report(new ProgressMessage("Loading mail folders list"));
                        PopulateFoldersList(_client.RootFolder, mailFolders);
                    }

                    Progress.Report(new ProgressMessage("Checking all folders..."));

                    // Top-level folders whose names are listed here exactly (case-sensitive) are
                    // never searched in all-folders mode.
                    List<string> ignoredFolders =   /// These folders are ignored, system folders in PST files
                        [
                            "Conversation Action Settings",
                            "Quick Step Settings",
                            "Contacts" ,
                            "News Feed",
                            "Notes",
                            "Suggested Contacts",
                            "Sync Issues",
                            "Tasks",
                            "Yammer Root",
                            "Conversation History",
                            "Calendar"
                        ];

                    // mailFolders holds only the root's direct children; deeper folders are
                    // reached only through ListMessages when ImportRecursive is set.
                    foreach (var f in mailFolders)
                    {
                        if (!ignoredFolders.Contains(f.Name))
                        {
                            // A folder is skipped when any configured entry starts with its name.
                            // For example, MailFolders ["Archive/2020"] excludes the top-level
                            // folders "Archive" and "Arch", because "Archive/2020" starts with
                            // both.
                            if (!account.MailFolders.Any(p => p.StartsWith(f.Name)))
                            {
                                Progress.Report(new ProgressMessage("Checking folder " + f.NameUnfiltered));
                                // f.Name already has '/' replaced by '§§§', matching how
                                // GetFolderInfo compares display names.
                                folderInfo = GetFolderInfo(f.Name);
                                listMessages.AddRange(ListMessages(account, folderInfo, f.Name, query!, account.ImportRecursive, checkedFolders));
                            }
                        }
                    }

                    //// Root Folder always included
                    Progress.Report(new ProgressMessage("Checking root folder: " + _client.RootFolder.DisplayName));
                    // The root folder is searched last and never recursively, so messages stored
                    // directly in it are included without its subfolders being searched a second
                    // time.
                    folderInfo = _client.RootFolder;
                    listMessages.AddRange(ListMessages(account, folderInfo, _client.RootFolder.DisplayName, query!, false, checkedFolders));

                }
                else
                {
                    /// Check for mail messages in each mail folder
                    foreach (string folder in account.MailFolders)
                    {
                        // Each configured path is resolved from the root; a missing folder makes
                        // GetFolderInfo throw and ends the whole import through the outer catch.
                        Progress.Report(new ProgressMessage("Checking folder " + folder));

                        folderInfo = GetFolderInfo(folder);
                        listMessages.AddRange(ListMessages(account, folderInfo, folder, query!, account.ImportRecursive, checkedFolders));
                    }
                }

                // In test mode every folder named by rule activities is resolved once, so a
                // missing rule folder surfaces as an error now rather than during processing.
                if (IsTest)
                {
                    /// Add folders used with the Mailfoldersetter activity
                    foreach (string mailFolder in account.GetStoredMailFolders(account, true).Select(p => p.Key).Distinct())
                    {
                        Progress.Report(new ProgressMessage("Checking rule folder " + mailFolder));
                        // Only the lookup matters here; GetFolderInfo throws when the folder does
                        // not exist.
                        _ = GetFolderInfo(mailFolder);
                    }
                }

                // Total before the MaxImportsPerPolling cap; container-only mode reports this full
                // count.
                int messageCount = listMessages.Count;

                Progress.Report(new ProgressMessage("Mail count: " + messageCount));

                // Container-only mode records the PST file as a single object and never processes
                // messages one by one.
                if (account.ExtractContainerDataOnly)
                {
                    // Index 0 and the file path stand in for a single message;
                    // ApplyPstFinalizationActions recognises this record by its PstObject type and
                    // does nothing with it.
                    BaseDocumentProcess docProcess = new(0, pstFileName, BaseImporter.BaseSettings?.DataBaseSettings) { AccountSettings = account };
                    ImportInfo impInfo = new Common.Structures.ImportInfo(Common.Structures.ImportObjectTypes.PstObject)
                    {
                        PstFileNameFull = pstFileName
                        ,
                        TotalMessageCount = messageCount
                        ,
                        TotalFolderCount = checkedFolders.Count
                        ,
                        MessageID = pstFileName
                    };

                    // Size and dates come from the PST file on disk, not from its contents.
                    FileInfo fi = new FileInfo(pstFileName);

                    impInfo.Size = fi.Length;
                    impInfo.DateCreated = fi.CreationTime;
                    impInfo.DateModified = fi.LastWriteTime;

                    docProcess.Info = impInfo;

                    // All four timestamps are set to the same instant, since no download or
                    // per-message processing happens on this path.
                    docProcess.StartProcessTime = DateTime.Now;
                    docProcess.StartDownloadTime = docProcess.StartProcessTime;
                    docProcess.EndDownloadTime = docProcess.StartProcessTime;
                    docProcess.EndProcessTime = docProcess.StartProcessTime;
                    if (!IsTest)
                    {
                        (bool IsFree, int DatabaseId) fileInfo = new ReportDataHandler(null!, Progress, Ct).LogInitialObject(BaseImporter.BaseSettings!.DataBaseSettings!, impInfo);

                        int counter = 0;

                        // Every collected message is opened to count its attachments, even when
                        // the file then turns out to be already in progress.
                        foreach (PstMessageInfoExt messageInfoExt in listMessages)
                        {
                            counter++;

                            try
                            {
                                Progress.Report(new ProgressMessage($"Processing mail {counter} of {messageCount}", 0, ProgressTypes.Normal));
                                // A message whose attachments cannot be counted adds one to
                                // TotalMessageErrorCount instead of stopping the loop.
                                impInfo.TotalAttachmentCount += _client.GetAttachmentCount(messageInfoExt.Info);
                            }
                            catch (Exception)
                            {
                                impInfo.TotalMessageErrorCount++;
                            }
                        }

                        // When another run already holds the file, the rule matching and pending
                        // storage below are skipped.
                        if (!fileInfo.IsFree)
                        {
                            Progress.Report(new ProgressMessage($"PST is already in progress with ID {fileInfo.DatabaseId} and will be ignored", 0, ProgressTypes.Warning));
                            return;
                        }

                        if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                        {
                            Progress.Report(new ProgressMessage("Performing rule matching..."));
                            // The boolean result is not used here, unlike in the per-message loop
                            // where false stops the import.
                            _ = ProcessRuleMatching(docProcess);
                        }
                        else
                        {
                            StoreRuleMatchPending(docProcess, this);
                        }
                    }

                    // Returning here ends Import before the .bsy to .imp rename at the end of the
                    // try block; the finally block still runs.
                    return;
                }

                // A positive MaxImportsPerPolling caps how many messages one call handles; zero or
                // a negative value means no cap. For example, 120 found and a limit of 50 gives
                // messageCount 50.
                if (account.MaxImportsPerPolling > 0)
                    messageCount = Math.Min(messageCount, account.MaxImportsPerPolling);

                // Sends the PST path to the GUI as an object message, before any message is
                // parsed.
                Progress.Report(new ProgressMessage {Object = pstFileName }); /// send pst file to gui

                if (messageCount > 0)
                {
                    Progress.Report(new ProgressMessage("Checking first " + messageCount + " messages..."));

                    // Loop through messages
                    for (int i = 0; i <= messageCount - 1; i++)
                    {
                        // In production a failed memory check stops the import quietly, without
                        // the rename to .imp; the finally block still runs.
                        if (!IsTest && !BaseImporter.CheckMemoryValid())
                        {
                            return;
                        }

                        // Cancellation between messages returns normally instead of throwing, so
                        // only messages not yet started are left out.
                        if (Ct.IsCancellationRequested)
                        {
                            Progress.Report(new ProgressMessage("Application was stopped! No further processing will be started.", 0, ProgressTypes.Message));
                            return;
                        }

                        // This check is outside the per-message try, so OutOfVolumeException ends
                        // the whole import through the outer catch, which in production writes the
                        // .err file.
                        if (!IsTest && !BaseImporter.BaseSettings!.LicenseSettings.CheckLicenseVolume())
                        {
                            throw new OutOfVolumeException();
                        }

                        // A new ImportInfo is built for every message, so no data carries over
                        // from the previous one.
                        ImportInfo importInfo = new ImportInfo(ImportObjectTypes.Pst) { PstFileNameFull = pstFileName };

                        /// Get the message to retrieve the download date
                        PstMessageInfoExt infoExt = listMessages[i];

                        // Stays null until one of the branches below builds it; the per-message
                        // catch checks for null before using it.
                        BaseDocumentProcess? docProcess = null!;

                        // Filled only once CaptureProcessingStart runs; the catch blocks call
                        // MarkProcessingStarted when it is set, so a start that was captured is
                        // also recorded when the message fails.
                        long? docProcessStartStopwatchTicks = null;
                        try
                        {
                            // The header already carries subject, sender and recipients, so a
                            // first ImportInfo can be filled without loading the full message.
                            var msgInfo = infoExt.Info;

                            DateTime startDownloadTime = DateTime.Now;
                            DateTime endDownloadTime = startDownloadTime;

                            Aspose.Email.MailMessage? mailFile = null;

                            importInfo.Subject = msgInfo.Subject ?? "";

                            // The message ID combines the PST file name and the entry id; for
                            // example, file C:\in\archive.pst and entry id 00AB give
                            // "archive.pst_00AB".
                            importInfo.MessageID = Path.GetFileName(pstFileName) + "_" + msgInfo.EntryIdString;
                            importInfo.UniqueUri = msgInfo.EntryIdString;
                            importInfo.ParentMailFolder = infoExt.MailFolder;
                            importInfo.From = msgInfo.SenderRepresentativeName;
                            importInfo.To = msgInfo.DisplayTo;
                            importInfo.Cc = msgInfo.DisplayCC;
                            int importedObjectId = 0;
                            // In production an id is reserved before the message is downloaded,
                            // and that step is also the duplicate check.
                            if (!IsTest)
                            {
                                /// Reserve id first: logs the info record. Checked for duplicate objects
                                (bool IsFree, int DatabaseId) duplicateObjectInfo = new ReportDataHandler(null!, Progress, Ct).LogInitialObjectFast(BaseImporter.BaseSettings!.DataBaseSettings!, importInfo);
                                // The message is already held by another run, so it is reported
                                // with warnings and skipped.
                                if (!duplicateObjectInfo.IsFree)
                                {
                                    Progress.Report(new ProgressMessage("=== Parsing message " + (i + 1) + " of " + messageCount + " ===", 0, ProgressTypes.Warning));
                                    Progress.Report(new ProgressMessage("MailFolder: " + importInfo.ParentMailFolder, 0, ProgressTypes.Warning));
                                    Progress.Report(new ProgressMessage("[*] Subject: " + importInfo.Subject, 0, ProgressTypes.Warning));
                                    Progress.Report(new ProgressMessage("From: " + importInfo.From, 0, ProgressTypes.Warning));
                                    Progress.Report(new ProgressMessage($"Message is already in progress with ID {duplicateObjectInfo.DatabaseId} and will be ignored", 0, ProgressTypes.Warning));

                                    // The loop bound is re-read on each pass, so raising
                                    // messageCount by one lets another message take the skipped
                                    // one's place, never past the end of the list. For example,
                                    // with 10 found, a cap of 3 and message 1 a duplicate,
                                    // messageCount becomes 4 and three new messages are still
                                    // handled.
                                    messageCount = Math.Min(listMessages.Count, messageCount + 1); // To counter failed import not progressing
                                    continue;
                                }

                                // This reserved id is later given to the production document
                                // process as ImportedObjectId.
                                importedObjectId = duplicateObjectInfo.DatabaseId;
                            }

                            // These lines report only after the duplicate check, so skipped
                            // messages are reported only by the warnings above.
                            Progress.Report(new ProgressMessage("=== Parsing message " + (i + 1) + " of " + messageCount + " ===", 0, ProgressTypes.Warning));
                            Progress.Report(new ProgressMessage("MailFolder: " + importInfo.ParentMailFolder, 0));
                            // Outside test mode the subject is logged only when IsStoreInfoSubject
                            // is set.
                            if (IsTest || BaseImporter.BaseSettings!.LoggingSettings.IsStoreInfoSubject)
                                Progress.Report(new ProgressMessage("[*] Subject: " + importInfo.Subject, 0));

                            // The test branch never commits anything; it fills ImportInfo for
                            // display and, when asked, runs rule matching in a throwaway working
                            // folder.
                            if (IsTest)
                            {
                                // No database settings are given to the test process, unlike the
                                // production one below.
                                docProcess = new BaseDocumentProcess(i, pstFileName) { AccountSettings = account };

                                /// Perform rule checking
                                if (includeRuleMatching)
                                {
                                    Progress.Report(new ProgressMessage("Downloading message " + (i + 1), 0, ProgressTypes.Message));
                                    mailFile = FetchMessage(msgInfo, i); /// msg is same as infoExt.Info

                                    // The full message replaces the header values: received date
                                    // in local time, sender, and below the recipients, body and
                                    // subject.
                                    importInfo.DateReceived = mailFile.Date.ToLocalTime();
                                    importInfo.From = mailFile.From != null ? mailFile.From.ToString() : "";
                                    Progress.Report(new ProgressMessage("From: " + importInfo.From, 0));

                                    docProcess.CurrentMessage = mailFile;
                                    docProcess.UniqueUri = msgInfo.EntryIdString;

                                    string toAddresses = "";
                                    for (int r = 0; r < mailFile.To.Count; r++)
                                    {
                                        toAddresses += (toAddresses.Equals("") ? "" : "|") + mailFile.To[r];
                                    }
                                    importInfo.To = toAddresses;

                                    toAddresses = "";
                                    for (int r = 0; r < mailFile.CC.Count; r++)
                                    {
                                        toAddresses += (toAddresses.Equals("") ? "" : "|") + mailFile.CC[r];
                                    }
                                    importInfo.Cc = toAddresses;

                                    // The working folder is placed under testWrkFolder, using a
                                    // second-resolution timestamp and the message index.
                                    docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), i.ToString());

                                    // Attachments are extracted into the working folder according
                                    // to the account's AttachmentType.
                                    StoreAttachments(mailFile, importInfo, docProcess, account.AttachmentType);

                                    importInfo.Body = mailFile.Body;
                                    importInfo.BodyHtml = mailFile.HtmlBody;
                                    importInfo.Subject = mailFile.Subject ?? "";
                                    importInfo.Priority = (MessagePriority)mailFile.Priority;
                                    importInfo.CurrentMailMessage = mailFile;

                                    Progress.Report(new ProgressMessage("Performing rule matching..."));

                                    (List<StatsRuleStep>? MatchedRules, ActivityContainer? MatchedContainer) matchingResult = docProcess.GetDocProcessExecutionBlock(
                                        importInfo,
                                        account,
                                        Progress,
                                        Ct,
                                        BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false,
                                        IsTest, ReportDataHandler);

                                    // The MailMessage reference is cleared before importInfo is
                                    // sent to the GUI below.
                                    importInfo.CurrentMailMessage = null;

                                    Progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));

                                    importInfo.MatchedRules = matchingResult.MatchedRules;
                                    importInfo.MatchedContainer = matchingResult.MatchedContainer;

                                    // Reports the matched container's name; MatchedContainer may
                                    // be null when nothing matched.
                                    Progress.Report(new ProgressMessage("Message matched to: " + string.Join("; ", importInfo.MatchedContainer?.Name!)));

                                    // The test working folder is deleted with all of its contents
                                    // once matching has finished.
                                    Directory.Delete(docProcess.AccountTempFolder, true);
                                }

                                // The GUI receives one ImportInfo per message, with or without
                                // rule results.
                                Progress.Report(new ProgressMessage { Object = importInfo });
                            }
                            else
                            {
                                // Process and move the messages
                                docProcess = new BaseDocumentProcess(i, pstFileName, BaseImporter.BaseSettings?.DataBaseSettings)
                                {
                                    AccountSettings = account,
                                    StartDownloadTime = DateTime.Now,
                                    StartProcessTime = DateTime.Now,
                                    ImportedObjectId = importedObjectId
                                };
                                // Failures in this block (fetch, license check, recipient and date
                                // reading) are handled by the catch below as a download error and
                                // the loop moves on to the next message.
                                try
                                {
                                    // The ticks variable is new for each message, so the
                                    // processing start is captured here for every message.
                                    if (docProcessStartStopwatchTicks == null)
                                    {
                                        docProcessStartStopwatchTicks = CaptureProcessingStart();
                                    }

                                    // mailFile is always null at this point, so the message is
                                    // always fetched; FetchMessage rethrows on failure.
                                    mailFile ??= FetchMessage(msgInfo, i);
                                    // A null result means the message can no longer be found, so
                                    // it is skipped without an error record.
                                    if (mailFile == null!)
                                    {
                                        Progress.Report(new ProgressMessage("Message was already moved by a user or another service and is no longer available.", 0, ProgressTypes.Warning));
                                        continue;
                                    }
                                    // Processing is marked as started only after the message has
                                    // been fetched.
                                    MarkProcessingStarted(docProcessStartStopwatchTicks);

                                    importInfo.From = mailFile.From != null ? mailFile.From.ToString() : "";
                                    importInfo.Subject = mailFile.Subject ?? "";

                                    importInfo.CurrentMailMessage = mailFile;

                                    // Outside test mode the sender is logged only when
                                    // IsStoreInfoFrom is set.
                                    if (IsTest || BaseImporter.BaseSettings!.LoggingSettings.IsStoreInfoFrom)
                                        Progress.Report(new ProgressMessage("From: " + importInfo.From, 0));

                                    // Licence volume is checked again after the download; a
                                    // failure here is caught below and logged as a download error.
                                    if (!BaseImporter.BaseSettings!.LicenseSettings.CheckLicenseVolume())
                                    {
                                        throw new OutOfVolumeException();
                                    }

                                    // Recipients are joined with '|' the same way as in the test
                                    // branch.
                                    string toAddresses = "";
                                    for (int r = 0; r < mailFile.To.Count; r++)
                                    {
                                        toAddresses += (toAddresses.Equals("") ? "" : "|") + mailFile.To[r];
                                    }
                                    importInfo.To = toAddresses;

                                    toAddresses = "";
                                    for (int r = 0; r < mailFile.CC.Count; r++)
                                    {
                                        toAddresses += (toAddresses.Equals("") ? "" : "|") + mailFile.CC[r];
                                    }
                                    importInfo.Cc = toAddresses;

                                    // Default Date from Properties
                                    importInfo.DateReceived = mailFile.Date.ToLocalTime();

                                    // Download time ends here; attachment extraction below is not
                                    // included in it.
                                    endDownloadTime = DateTime.Now;

                                }
                                catch (OperationCanceledException)
                                {
                                    // Cancellation is rethrown past the download handling so the
                                    // loop stops instead of logging an error.
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // Records the processing start even though the download
                                    // failed, so the error record carries it.
                                    if (docProcessStartStopwatchTicks != null)
                                    {
                                        MarkProcessingStarted(docProcessStartStopwatchTicks);
                                    }
                                    // The note names the entry id so the failing message can be
                                    // found in the PST.
                                    docProcess.InitProcessNote = "Error downloading message: " + msgInfo.EntryIdString + " - Error: " + ex.Message;
                                    Progress.Report(new ProgressMessage(docProcess.InitProcessNote, 0));

                                    // Do a simple log update
                                    if (!IsTest)
                                    {
                                        // importInfo is never null here, since it is created at
                                        // the top of each iteration.
                                        importInfo ??= new Common.Structures.ImportInfo(ImportObjectTypes.Pst) { PstFileNameFull = pstFileName };

                                        /// Log import info for email
                                        docProcess.StartProcessTime = startDownloadTime;
                                        // Both times are set to when the download began, as no
                                        // processing took place.
                                        docProcess.StartDownloadTime = startDownloadTime;

                                        // The exception text names the message index i, which
                                        // counts from zero.
                                        docProcess.AddException(new ProcessException(new Activity(), new Exception("Error downloading email with index" + i + " Error: " + ex.Message)));
                                        docProcess.AccountSettings = account;
                                        // ErrorDownload marks the record as a failed download
                                        // rather than a processing error.
                                        docProcess.InitProcessAction = InitProcessActions.ErrorDownload;

                                        // The failed message is logged once, with its exception,
                                        // through LogInitialProcess.
                                        ReportDataHandler.LogInitialProcess(BaseImporter.BaseSettings!.DataBaseSettings!, importInfo, docProcess, false, false);

                                        // An alert mail is sent only when
                                        // SendAlertMailOnInitialError is set.
                                        if (Settings.CoreSettings.MainErrorHandlingSettings.SendAlertMailOnInitialError)
                                        {
                                            BaseImporter.SendGlobalErrorMailOther(null!, docProcess, account);
                                        }
                                    }

                                    // A failed download skips only this message; the loop
                                    // continues with the next index.
                                    continue;
                                }

                                // From here on, failures are no longer download errors and reach
                                // the per-message catch further down.
                                docProcess.CurrentMessage = mailFile;
                                docProcess.UniqueUri = msgInfo.EntryIdString;

                                /// Create Working folder
                                docProcess.GenerateWorkingFolder(
                                    BaseImporter.FolderSettings.TempFolder,
                                    account.Name.Replace(" ", ""),
                                    i.ToString());

                                // Attachments are stored before body and subject are copied, both
                                // using the same fetched message.
                                StoreAttachments(mailFile, importInfo, docProcess, account.AttachmentType);

                                importInfo.Priority = (MessagePriority)mailFile.Priority;
                                importInfo.Body = mailFile.Body;
                                importInfo.BodyHtml = mailFile.HtmlBody;
                                importInfo.Subject = mailFile.Subject ?? "";

                                // The folder path the message was found in;
                                // ApplyPstFinalizationActions resolves it again with GetFolderInfo
                                // to find the message.
                                docProcess.SrcMailFolder = importInfo.ParentMailFolder;  // MailFolder of current email that is processed

                                docProcess.Info = importInfo;

                                docProcess.EndDownloadTime = endDownloadTime;

                                docProcess.ProcessTagDescription = "[FROM] " + docProcess.Info.From + " - [SUBJECT] " + docProcess.Info.Subject;

                                // IsProcessPendingRuleMatching decides whether rules run now or
                                // the message is queued through StoreRuleMatchPending.
                                if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                                {
                                    Progress.Report(new ProgressMessage("Performing rule matching..."));
                                    // False ends the whole import, not just this message: the .bsy
                                    // to .imp rename is skipped and only the finally block runs.
                                    if (!ProcessRuleMatching(docProcess))
                                    {
                                        // Cancelled Mail Process
                                        return;
                                    }
                                }
                                else
                                {
                                    StoreRuleMatchPending(docProcess, this);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure after the processing start was captured still records that
                            // start before the error is handled.
                            if (docProcessStartStopwatchTicks != null)
                            {
                                MarkProcessingStarted(docProcessStartStopwatchTicks);
                            }
                            // Cancellation and aggregate errors go to the handlers at the end of
                            // Import, which end the whole file.
                            if (ex is OperationCanceledException or AggregateException)
                            {
                                throw;
                            }

                            // In test mode a failed message is only reported, and the loop moves
                            // on.
                            if (IsTest)
                            {
                                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with PST file '{pstFileName}'. Message: {ex.Message}"));
                            }
                            else
                            {
                                // Out-of-memory conditions are recognised by their message text
                                // and counted on the importer.
                                if (ex.Message.Contains("Insufficient memory"))
                                {
                                    BaseImporter.OutOfMemoryExceptionCounter++;
                                }

                                // Only a message already in the MatchRuleImported state goes
                                // through rule-matching error finalization; other failures are
                                // reported below as a general error.
                                if (docProcess is not null && docProcess.InitProcessAction == InitProcessActions.MatchRuleImported)
                                {
                                    // The exception is added only if none is recorded yet, so
                                    // earlier exceptions are not joined by a second one.
                                    if (docProcess.Exceptions is null || !docProcess.Exceptions.Any())
                                    {
                                        docProcess.AddException(new ProcessException(new Activity(), ex));
                                    }

                                    // True means the failure was fully handled and the next
                                    // message can start; false falls through to the general error
                                    // report.
                                    if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, ex))
                                    {
                                        continue;
                                    }
                                }

                                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with PST file '{pstFileName}'. Message: {ex.Message}", ex, null!, false));
                                // A separate process object carries the error mail, with index 0
                                // and this message's ImportInfo.
                                BaseDocumentProcess doc = new(0, pstFileName, BaseImporter.BaseSettings!.DataBaseSettings) { Info = importInfo };

                                doc.AddException(new ProcessException(new Activity(), ex));
                                doc.AccountSettings = account;
                                BaseImporter.SendGlobalErrorMailOther(ex, doc, account);
                            }
                        }
                    }
                }

                // The rename is reached only when the loop ends on its own; File.Move throws if
                // the .bsy file does not exist, and that error lands in the catch below.
                if (!IsTest)
                {
                    /// Finally save file that we have looped through the PST
                    File.Move(pstFileName + ".bsy", pstFileName + ".imp");
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled import is only reported; no .err file is written and the .bsy file
                // stays in place.
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
            }
            catch (AggregateException ex)
            {
                //// Ignore operation cancelled errors
                if (ex.InnerException is not OperationCanceledException)
                {
                    // The .err file holds the inner message and stack trace, written in UTF-16
                    // (Encoding.Unicode).
                    File.WriteAllText(pstFileName + ".err", ex.InnerException.Message + " - " + ex.InnerException.StackTrace, System.Text.Encoding.Unicode);
                    File.Delete(pstFileName + ".bsy");

                    throw;
                }

                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
            }
            catch (Exception ex)
            {
                // In test mode errors are only reported; no files are written or deleted.
                if (IsTest)
                {
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with PST file '{pstFileName}'. Message: {ex.Message}"));
                }
                else
                {
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with PST file '{pstFileName}'. Message: {ex.Message}", ex, null!, false));
                    // The .err file receives the message and stack trace and the .bsy file is
                    // removed, so the outcome is visible on disk next to the PST.
                    File.WriteAllText(pstFileName + ".err", ex.Message + " - " + ex.StackTrace, System.Text.Encoding.Unicode);
                    File.Delete(pstFileName + ".bsy");
                    // A fresh process object at index 0 carries the file-level error into the
                    // global error mail.
                    BaseDocumentProcess doc = new(0, pstFileName, BaseImporter.BaseSettings!.DataBaseSettings);

                    doc.AddException(new ProcessException(new Activity(), ex));
                    doc.AccountSettings = account;
                    BaseImporter.SendGlobalErrorMailOther(ex, doc, account);
                }
            }
            finally
            {
                // Production hands the cleanup to FinalizeAccountProcess; test mode disposes the
                // client it opened, which may still be null if opening failed.
                if (!IsTest)
                {
                    FinalizeAccountProcess();
                }
                else
                {
                    _client?.Dispose();
                }
            }
        }

        /// <summary>
        /// Opens the PST file using the injected client factory (tests) or Aspose (production).
        /// </summary>
        internal IPstMailClient OpenClient(string pstFileName)
        {
            // Production reads the file from disk through Aspose's PersonalStorage.FromFile,
            // wrapped so the rest of the class only uses IPstMailClient.
            if (_clientFactory is null)
            {
                return new AsposePstMailClient(PersonalStorage.FromFile(pstFileName));
            }

            return _clientFactory(pstFileName);
        }

        /// <summary>
        /// Loads the full message for a header through the shared client, which must already be
        /// open.
        /// </summary>
        private Aspose.Email.MailMessage FetchMessage(IPstMessageInfo msgInfo, int messageIndex)
        {
            try
            {
                // Cancellation is checked before each fetch, and it too passes through the
                // reporting catch below before being rethrown.
                Ct.ThrowIfCancellationRequested();
                return _client!.ExtractMailMessage(msgInfo);
            }
            catch (Exception)
            {
                // The failing message is reported with its index and header fields, then the
                // exception is rethrown unchanged.
                Progress.Report(new ProgressMessage($"Error fetching message '{messageIndex}' -- From: {msgInfo.SenderRepresentativeName} -- To: {msgInfo.DisplayTo} -- Subject: {msgInfo.Subject}"));
                throw;
            }
        }

        /// <summary>
        /// Visits a folder and every subfolder below it, calling GetContents on each; the contents
        /// are not kept.
        /// </summary>
        private void DisplayFolderContents(IPstFolderInfo folderInfo)
        {
            // Get messages for current folder
            var messages = folderInfo.GetContents();

            /// Only high level folders can store sub folders
            if (folderInfo.HasSubFolders)
            {
                foreach (var subFolderInfo in folderInfo.GetSubFolders())
                {
                    /// Get sub folder contents 
                    DisplayFolderContents(subFolderInfo);
                }
            }
        }

        /// <summary>
        /// Collects the headers in one folder that match the query, tagging each with folderName,
        /// and with recursive set descends into subfolders.
        /// </summary>
        private List<PstMessageInfoExt> ListMessages(BaseAccountSettings account, IPstFolderInfo folderInfo, string folderName, Aspose.Email.Tools.Search.MailQuery query, bool recursive, List<string> checkedFolders)
        {
            List<PstMessageInfoExt> retList = [];
            try
            {
                Ct.ThrowIfCancellationRequested();

                // The name is added before the search, so a folder that fails still counts as
                // checked.
                checkedFolders.Add(folderName);

                var allMessages = folderInfo.GetContents(query);
                foreach (var info in allMessages)
                {
                    // Each header is stored with the path it was found under, for later use as
                    // SrcMailFolder.
                    retList.Add(new PstMessageInfoExt(folderName, info));
                }

                //// Add recursive folders
                if (recursive)
                {
                    var folders = folderInfo.GetSubFolders();
                    foreach (var fold in folders)
                    {
                        // Subfolder paths are built as parent + "/" + raw display name; for
                        // example, Inbox containing Projects gives "Inbox/Projects".
                        retList.AddRange(ListMessages(account, fold, folderName + "/" + fold.DisplayName, query, recursive, checkedFolders));
                    }
                }

            }
            catch (Exception)
            {
                // On any failure, including cancellation, the client is disposed before the
                // exception is rethrown.
                Disconnect();
                throw;
            }
            return retList;
        }

        /// <summary>
        /// Finalizes the processing of a PST document based on the specified outcome.
        /// </summary>
        /// <remarks>This method determines the appropriate post-processing actions to perform on the
        /// document, such as deleting or moving it, depending on whether the processing succeeded or encountered an
        /// error. The method ensures that relevant notifications are sent and that the processing state is
        /// updated accordingly.</remarks>
        /// <param name="isError">true to indicate that processing failed and error-specific finalization actions should be performed;
        /// otherwise, false to finalize successful processing.</param>
        /// <param name="docProcess"></param>
        [SupportedOSPlatform("windows")]
        public override void FinalizeProcess(BaseDocumentProcess docProcess, bool isError)
        {
            //// When error execute scripting error object
            if (isError)
            {
                // On error the error script activity runs first, before the result and licence
                // steps.
                ExecuteScriptErrorActivity(docProcess, true);
            }

            // The result path is passed on to the stats log at the end.
            string processResultPath = GenerateProcessResult(docProcess);

            // Decrement or Store license count
            FinalizeProcessLicense(docProcess, isError);

            // Set when completion actions in error mode fail; it also triggers the error
            // notification mails below.
            bool hasPstMailboxFinalizationError = false;
            BaseAccountSettings acc = docProcess.AccountSettings;
            Settings.Workflow? workflow = docProcess.SelectedWorkflow;

            // Process post admin action
            if (isError && workflow != null)
            {
                // Set error completion
                workflow.ActiveCompletionSettings = workflow.CompletionErrorSettings;
            }

            // ReSharper disable once ConvertIfStatementToSwitchStatement
            if ((workflow != null ? (object?)workflow.ActiveCompletionSettings : acc.SelectedExecutionContainer?.ActivitySettings) is Common.Structures.CompletionSettings comp)
            {
                // Errors in error mode come back as true; in normal mode failures are thrown out
                // of this method.
                hasPstMailboxFinalizationError = ApplyPstFinalizationActions(docProcess, comp, isError);
            }

            // Notification mails go out for a failed process or for failed completion actions.
            if (isError || hasPstMailboxFinalizationError)
            {
                try
                {
                    // A failure to send is added to the process exceptions instead of interrupting
                    // finalization.
                    SendNotificationMailsError(docProcess);
                }
                catch (Exception exc)
                {
                    docProcess.AddException(new ProcessException(new Activity(), exc));
                }
            }

            // Stats are logged after the completion actions, so a changed DestMailFolder and any
            // new exceptions are included.
            LogFinalizeProcessStats(docProcess, processResultPath);
            // The working folder is deleted last, after logging.
            DeleteFinalizedMessageFolder(docProcess);
        }

        /// <summary>
        /// Logs the final per-process stats after PST finalization.
        ///
        /// The status is logged as completed even if the finalization step
        /// itself hit an error during post-processing (e.g. "Error moving
        /// message to error mailfolder"). The data — <c>DestMailFolder</c>,
        /// <c>SrcMailFolder</c>, exceptions — is still persisted, so the
        /// stored record shows what went wrong.
        /// </summary>
        protected virtual void LogFinalizeProcessStats(BaseDocumentProcess docProcess, string processResultPath)
        {
            // The first argument is null and the fifth an empty string; the result path from
            // GenerateProcessResult goes last.
            ReportDataHandler.LogProcessStats(
                null,
                docProcess,
                docProcess.ProcessId,
                BaseImporter!.BaseSettings!.DataBaseSettings!,
                "",
                ProcessStates.Processed,
                false,
                processResultPath
            );
        }

        /// <summary>Deletes the working folder for a finalized message.</summary>
        protected virtual void DeleteFinalizedMessageFolder(BaseDocumentProcess docProcess)
        {
            // Passes the test flag and the IsNoDeletion setting so DeleteMsgFolder can decide
            // whether the folder is kept.
            docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings!.FolderSettings.IsNoDeletion);
        }

        /// <summary>
        /// Applies post-processing actions (move to mail folder, mark as read, or delete) to a PST message based on account
        /// settings.
        /// </summary>
        /// <remarks>The method opens the PST file when it is not yet open. Objects that are not messages
        /// are skipped. If the processing is in error mode, the method takes into account special settings for
        /// error scenarios. The method may throw exceptions if the PST cannot be opened, folders cannot be located,
        /// or move operations fail, depending on the error mode.</remarks>
        /// <param name="docProcess">A BaseDocumentProcess instance representing the message and its associated folder and account information to be
        /// processed.</param>
        /// <param name="comp">The completion settings that define the actions.</param>
        /// <param name="isError">A Boolean value indicating whether processing is performed in error mode. If set to <see langword="true"/>, the
        /// method uses error-specific folder and read status settings; otherwise, it uses standard post-processing
        /// settings.</param>
        internal bool ApplyPstFinalizationActions(BaseDocumentProcess docProcess, Common.Structures.CompletionSettings comp, bool isError)
        {
            // ImportObjectTypes.PstObject marks the container-only record that Import creates for a
            // whole PST, so there is no single message to act on.
            if (docProcess.Info.ObjectType == ImportObjectTypes.PstObject)
            {
                // Do nothing
                return false;
            }

            // Open PST and email if required
            try
            {
                // Finalization may run without Import having opened the store, so the PST is
                // opened from the recorded path when needed.
                if (_client == null)
                {
                    _client = OpenClient(ResolvePstFileName(docProcess, docProcess.AccountSettings));
                }
            }
            catch (Exception ex)
            {
                // The new exception keeps only the original message text.
                throw new Exception("Error opening PST, please make sure the PST file can be reached. Message: " + ex.Message);
            }

            IPstMessageInfo? msgInfo = null;
            IPstFolderInfo? srcFolder = null;
            // Cached once, since every progress message below refers to this process id.
            int docProcessProcessId = docProcess.EntityProcess.Id;

            // The plan turns the completion settings into the flags used below, with target paths
            // expanded through BaseFieldPop.ConvertPath.
            MailFinalizationPlan finalizationPlan = MailFinalizationPlan.Create(
                comp,
                docProcess,
                isError,
                p => BaseFieldPop.ConvertPath(p, docProcess));

            bool errorFlag = false;
            // srcFolder and msgInfo stay null unless NeedsMessageLookup is set, and the delete,
            // read and move branches below use them.
            if (finalizationPlan.NeedsMessageLookup)
            {
                srcFolder = GetFolderInfo(docProcess.SrcMailFolder);
                // The message is found again by comparing entry id strings with UniqueUri; First
                // throws when no message in the folder matches.
                msgInfo = srcFolder.EnumerateMessages().First(p => p.EntryIdString.Equals(docProcess.UniqueUri));
            }

            // Deletion ends finalization: no read flag is set, no move happens, and false is
            // returned.
            if (finalizationPlan.ShouldDelete)
            {
                Progress.Report(new ProgressMessage("Deleting message", docProcessProcessId));
                srcFolder!.DeleteChildItem(msgInfo!.EntryId);
                docProcess.ObjectDeleted = true;

                return false;
            }

            // Set only when a read-flagged copy is prepared for a move; the move step checks it to
            // choose between copying and moving.
            Aspose.Email.Mapi.MapiMessage mapiUnread = null!;

            //// Done separately as required by error and completed
            if (finalizationPlan.ShouldSetRead && finalizationPlan.ShouldMove)
            {
                try
                {
                    Progress.Report(new ProgressMessage(isError ? "Marking message as read (Error)" : "Marking message as read (Processed)", docProcessProcessId));
                    mapiUnread = ExtractMapiMessageAsRead(msgInfo!);
                }
                catch (Exception ex)
                {
                    // In error mode a failed copy is recorded and the move still runs, but as a
                    // plain move without the read flag.
                    if (isError)
                    {
                        errorFlag = true;
                        docProcess.AddException(new ProcessException(new Activity(), ex));
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            else if (!isError && finalizationPlan.ShouldSetRead)
            {
                Progress.Report(new ProgressMessage("Marking message as read (Processed)", docProcessProcessId));
                MarkMessageAsRead(srcFolder!, msgInfo!);
            }

            // Both sides are bool, so & gives the same result as &&; this branch runs only in
            // error mode, with read requested and no move.
            if (!finalizationPlan.ShouldMove & (isError && finalizationPlan.ShouldSetRead))
            {
                // Mark as read if isError, i.e. will not move and tag as read
                try
                {
                    Progress.Report(new ProgressMessage("Marking message as read (Error)", docProcessProcessId));
                    MarkMessageAsRead(srcFolder!, msgInfo!);
                }
                catch (Exception ex)
                {
                    errorFlag = true;
                    docProcess.AddException(new ProcessException(new Activity(), ex));
                }
            }

            // Moves run last, after any read-flag handling above.
            if (finalizationPlan.ShouldMove)
            {
                try
                {
                    Progress.Report(new ProgressMessage("Moving message to " + finalizationPlan.TargetFolderKind + " mail folder: " + finalizationPlan.TargetFolderPath, docProcessProcessId));
                    // DestMailFolder is set before the lookup, so a failed move still shows its
                    // intended target.
                    docProcess.DestMailFolder = finalizationPlan.TargetFolderPath;

                    IPstFolderInfo folderDest = GetFolderInfo(docProcess.DestMailFolder);

                    // With a prepared read-flagged copy the copy is added to the destination and
                    // the source deleted; otherwise the client moves the item unchanged.
                    if (mapiUnread is not null)
                    {
                        MoveMapiMessage(srcFolder!, msgInfo!, folderDest, mapiUnread);
                    }
                    else
                    {
                        _client!.MoveItem(msgInfo!, folderDest);
                    }
                }
                catch (Exception ex)
                {
                    // In error mode a failed move is recorded as an exception and reported through
                    // the return value; in normal mode it is thrown as MoveObjectFailedException.
                    if (isError)
                    {
                        errorFlag = true;
                        docProcess.AddException(new ProcessException(new Activity(), new Exception("Error moving message to error mailfolder '" + finalizationPlan.TargetFolderPath + "'. Message: " + ex.Message)));
                    }
                    else
                    {
                        throw new MoveObjectFailedException("Error moving message to mailfolder '" + finalizationPlan.TargetFolderPath + "'. Message: " + ex.Message);
                    }
                }
            }

            // True only when an error-mode action failed; failures in normal mode are thrown
            // instead.
            return errorFlag;
        }

        /// <summary>
        /// Returns an in-memory copy of the message with the read flag set; the source item in the
        /// PST is not changed.
        /// </summary>
        private Aspose.Email.Mapi.MapiMessage ExtractMapiMessageAsRead(IPstMessageInfo msgInfo)
        {
            var mapi = _client!.ExtractMapiMessage(msgInfo);
            // The flag is set only when it is missing; an already read message is returned as
            // extracted.
            if (!IsMessageRead(mapi))
            {
                /// Only set do this if message is not already set as read to limit I/O
                mapi.SetMessageFlags(mapi.Flags | Aspose.Email.Mapi.MapiMessageFlags.MSGFLAG_READ);
            }

            return mapi;
        }

        /// <summary>
        /// The copy is added before the source is deleted, so a failed add leaves the original in
        /// place.
        /// </summary>
        private static void MoveMapiMessage(IPstFolderInfo srcFolder, IPstMessageInfo msgInfo, IPstFolderInfo folderDest, Aspose.Email.Mapi.MapiMessage mapi)
        {
            //// First move mapi message with Read flag, to avoid having to move twice (respecting ordering)
            folderDest.AddMessage(mapi);

            /// Delete item from source after the mapi message has been added to the destination
            srcFolder.DeleteChildItem(msgInfo.EntryId);
        }

        /// <summary>
        /// The read flag is applied by adding a copy with the flag set and then deleting the
        /// source item. Nothing is written when the flag is already set.
        /// </summary>
        private void MarkMessageAsRead(IPstFolderInfo srcFolder, IPstMessageInfo msgInfo)
        {
            /// This is done this way since MarkMessageAsRead method generates error when Read flag is already set
            var mapi = _client!.ExtractMapiMessage(msgInfo);

            if (!IsMessageRead(mapi))
            {
                //// Only delete and set read flag if message is not already set as read to limit I/O
                mapi.SetMessageFlags(mapi.Flags | Aspose.Email.Mapi.MapiMessageFlags.MSGFLAG_READ);
                srcFolder.AddMessage(mapi);
                srcFolder.DeleteChildItem(msgInfo.EntryId);
            }
        }

        /// <summary>
        /// Checks only bit 0 of Flags; for example, Flags 0x11 gives true and 0x10 gives false.
        /// </summary>
        private static bool IsMessageRead(Aspose.Email.Mapi.MapiMessage mapi)
        {
            return ((long)mapi.Flags & 1) == 1;
        }

        /// <summary>
        /// Chooses which PST file to open: CurrentPstFileName first, then the ImportInfo's full
        /// path, and finally the account's HostName.
        /// </summary>
        private static string ResolvePstFileName(BaseDocumentProcess docProcess, BaseAccountSettings accountSettings)
        {
            if (!string.IsNullOrWhiteSpace(docProcess.CurrentPstFileName))
            {
                return docProcess.CurrentPstFileName;
            }

            if (!string.IsNullOrWhiteSpace(docProcess.Info?.PstFileNameFull))
            {
                return docProcess.Info.PstFileNameFull;
            }

            return accountSettings.HostName;
        }

        /// <summary>
        /// Resolves a '/'-separated path one level at a time from the root, comparing each part
        /// with display names in which '/' is replaced by '§§§'.
        /// </summary>
        private IPstFolderInfo? GetFolderInfo(string folderPath)
        {
            string[] folders = folderPath.Split('/');
            IPstFolderInfo currEntry = _client!.RootFolder;
            // A path equal to the root's display name returns the root, unless the root also has a
            // direct subfolder with that name, in which case the subfolder wins.
            if (folderPath.Equals(currEntry.DisplayName) && !currEntry.GetSubFolders().Any(p => p.DisplayName.Replace("/", "§§§").Equals(folderPath)))
            {
                return currEntry;
            }
            for (int i = 0; i < folders.Length; i++)
            {
                // Each step searches only the direct subfolders of the current one; for example,
                // "Inbox/Projects" finds Inbox under the root and then Projects under Inbox, and
                // any missing part throws.
                var currFolder = currEntry.GetSubFolders().FirstOrDefault(p => p.DisplayName.Replace("/", "§§§").Equals(folders[i])) ?? throw new Exception("Mailfolder '" + folderPath + "' does not exist!");

                // The folder reached by the last part of the path is returned.
                if (i == folders.Length - 1)
                {
                    /// Last folder in folderPath, thus return folder
                    return currFolder;
                }

                // Otherwise the search continues one level deeper.
                currEntry = currFolder;
            }


            return null;
        }

        /// <summary>
        /// Method for closing and deleting objects and closing connection to the PST file when Email test is complete
        /// </summary>
        public override void Disconnect()
        {
            // Any failure while disposing, including a client that was never opened, is swallowed,
            // so callers such as ListMessages can rethrow their own exception.
            try
            {
                _client!.Dispose();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Builds a tree of MailFolder entries below folderInfo, naming each by its display name
        /// with '/' replaced by '§§§'.
        /// </summary>
        private void PopulateFoldersList(IPstFolderInfo folderInfo, List<MailFolder> currFolders)
        {
            // The name check decides whether a folder's children are listed, not whether the
            // folder itself is added; a child named Calendar is still added by its parent, but
            // nothing below it is listed.
            if (!folderInfo.DisplayName.Equals("Conversation Action Settings", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Quick Step Settings", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Contacts", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("News Feed", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Notes", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Outbox", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Suggested Contacts", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Sync Issues", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Tasks", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Yammer Root", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Conversation History", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Conversation Action Settings", StringComparison.OrdinalIgnoreCase)
                && !folderInfo.DisplayName.Equals("Calendar", StringComparison.OrdinalIgnoreCase)
                && folderInfo.HasSubFolders)
            {
                // Each subfolder is added first and then filled with its own subfolders, so the
                // tree follows the PST order.
                foreach (var subFolderInfo in folderInfo.GetSubFolders())
                {
                    MailFolder mailFold = new(subFolderInfo.DisplayName.Replace("/", "§§§"), "");
                    currFolders.Add(mailFold);
                    //// Get sub folder contents 
                    PopulateFoldersList(subFolderInfo, mailFold.SubFolders);
                }
            }
        }
    }
}
