/*
 * Imports one file through a connector and removes processed sources afterwards. ProcessFile
 * claims the file with sidecar markers: .err, .erp or .imp mean it was already handled, and a .bsy
 * created with CreateNew acts as an exclusive lock. It then builds an ImportInfo, reading
 * .msg/.eml files as mail to fill sender, recipients, subject and message ID. In test mode it
 * matches rules in a scratch folder and reports the info object. Otherwise it logs the object to
 * the database, may skip by period or reuse an earlier .orf, copies the file to a working folder,
 * and either matches rules inline or stores the job as pending. DeleteBatch later deletes the
 * sources and their .bsy markers.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Aspose.Email;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;

// ReSharper disable once CheckNamespace
namespace Brateria.Enterprise.Core.BaseConnectors;

public abstract partial class BaseConnector : IDisposable
{
    /// <summary>
    ///     Processes a specified file.
    /// </summary>
    /// <param name="fi">The file to process</param>
    /// <param name="account">The account configuration to be used for the processing</param>
    /// <param name="indexInCollection">The index of the file in any collection it might be in</param>
    /// <param name="includeRuleMatching">True if rule matching should be performed on the file. Used for testing only</param>
    /// <param name="ct">The cancellation token</param>
    /// <param name="testWrkFolder">Folder to be used for a test process. Only used when running tests</param>
    /// <returns>True if the process was successful</returns>
    [SupportedOSPlatform("windows")]
    public bool ProcessFile(CEFileInfo fi, BaseAccountSettings account, int indexInCollection, bool includeRuleMatching, CancellationToken ct, string testWrkFolder, int fileCount)
    {
        // Created before the try so that the catch blocks can use the same process state for
        // rollback and for recording exceptions.
        var b = new BaseDocumentProcess();


        // Only mail files get a value, from CaptureProcessingStart; the general catch checks
        // whether it has one.
        long? pLogId = null;
        try
        {
            b.IndexInMessageCollection = indexInCollection;
            b.AccountSettings = account;
            // Cancellation thrown from here or later goes to the OperationCanceledException
            // handler, which rolls back through RollBackProcess.
            ct.ThrowIfCancellationRequested();

            // The volume check is skipped in tests. Outside tests the general catch rethrows
            // OutOfVolumeException, so the caller gets the exception rather than false.
            if (!IsTest && !BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                throw new OutOfVolumeException();

            // Covers a file that disappeared after it was listed; this is warning "(1)", and
            // warning "(2)" comes from a failed download.
            if (!File.Exists(fi.FullName))
            {
                Progress!.Report(new ProgressMessage("File no longer exists and will be ignored (1): " + Path.GetFileNameWithoutExtension(fi.FullName), 0, ProgressTypes.Warning));
                return false;
            }

            // The claiming protocol with marker files runs only outside tests.
            if (!IsTest)
            {
                var rdyFileName = fi.FullName + ".rdy";
                try
                {
                    // Any of these three sidecars next to the file means another run already
                    // finished or failed it.
                    if (File.Exists(fi.FullName + ".err") || File.Exists(fi.FullName + ".erp") || File.Exists(fi.FullName + ".imp"))
                    {
                        Progress!.Report(new ProgressMessage($"File was already removed or processed by another service: {Path.GetFileName(fi.FullName)}\t({Path.GetDirectoryName(fi.FullName)})", type: ProgressTypes.Warning));
                        return false;
                    }

                    // FileMode.CreateNew throws if the .bsy already exists, so only one process
                    // can create it, and that throw lands in the catch below. The stream is closed
                    // at once because the file's existence is the lock. The state is checked again
                    // after creation because another service may have finished the file between
                    // the first check and the claim.
                    var processedElsewhere = false;
                    // ReSharper disable once UseAwaitUsing
                    using (new FileStream($"{fi.FullName}.bsy", FileMode.CreateNew))
                    {
                        if (!File.Exists(fi.FullName) || File.Exists(fi.FullName + ".err") || File.Exists(fi.FullName + ".erp") || File.Exists(fi.FullName + ".imp"))
                            processedElsewhere = true;
                    }

                    // Only in this case does the code delete its own new .bsy; the catch below
                    // leaves any existing .bsy alone.
                    if (processedElsewhere)
                    {
                        Progress!.Report(new ProgressMessage($"File is already being processed and will be ignored (1): {Path.GetFileName(fi.FullName)}\t({Path.GetDirectoryName(fi.FullName)}) ", type: ProgressTypes.Warning));
                        File.Delete($"{fi.FullName}.bsy");
                        return false;
                    }
                }
                catch (Exception)
                {
                    // Reached when CreateNew fails because the .bsy exists or when any file check
                    // throws; the file is skipped with warning "(2)".
                    Progress!.Report(new ProgressMessage($"File is already being processed and will be ignored (2): {Path.GetFileName(fi.FullName)}\t({Path.GetDirectoryName(fi.FullName)})", type: ProgressTypes.Warning));
                    return false;
                }

                // Once the file is claimed, its .rdy marker is removed.
                if (File.Exists(rdyFileName)) File.Delete(rdyFileName);
            }

            // Tests and the info-attachment logging setting print the full name with [*] markers;
            // otherwise only the directory and extension are printed, so the base file name stays
            // out of the log.
            if (IsTest || BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
                Progress!.Report(new ProgressMessage($"Parsing file: [*]{Path.GetFileNameWithoutExtension(fi.FullName)}[*]{Path.GetExtension(fi.FullName)}\t({Path.GetDirectoryName(fi.FullName)})"));
            else
                Progress!.Report(new ProgressMessage("Parsing file: " + Path.Combine(Path.GetDirectoryName(fi.FullName), Path.GetExtension(fi.Name)), 0));
            // This one timestamp later becomes both StartProcessTime and StartDownloadTime.
            var startDownloadTime = DateTime.Now;

            // SizeString divides by 1000, so 2500 bytes gives "2.50kb". ParentFolder is only the
            // last segment of the directory path.
            var info = new ImportInfo(ImportObjectTypes.File)
            {
                FileName = fi.Name,
                FileNameFull = fi.FullName,
                DateCreated = fi.DateCreated,
                DateModified = fi.DateModified,
                Size = fi.Size,
                ParentFolder = new DirectoryInfo(Path.GetDirectoryName(fi.FullName)).Name,
                SizeString = (fi.Size / 1000.00).ToString("f2") + "kb"
            };

            // Filled from an earlier .orf when one exists, so that its OCR results can be carried
            // over to the new working copy.
            List<WorkflowDocument> previousChildren = null;

            b.CurrentFile = fi;

            b.IndexInMessageCollection = indexInCollection;

            MailMessage m = null;
            // Lowercased here for mail detection. The indexing check further down still sees this
            // value, because ext is only reassigned after that check.
            var ext = Path.GetExtension(fi.Name).ToLower();
            if (ext.Equals(".msg") || ext.Equals(".eml"))
            {
                // Processing-log capture happens only for mail files.
                pLogId = CaptureProcessingStart();

                // The load options follow the extension: EmlLoadOptions for .eml and
                // MsgLoadOptions for .msg.
                m = ext switch
                {
                    ".eml" => MailMessage.Load(fi.FullName, new EmlLoadOptions()),
                    ".msg" => MailMessage.Load(fi.FullName, new MsgLoadOptions()),
                    _ => m
                };

                info.ObjectType = ImportObjectTypes.FileMsg;
                info.UniqueUri = fi.FullName;

                // Resolve mail date using configured priority order and extract metadata date
                var resolvedDate = MailMessageDateResolver.Resolve(m, fi.FullName);
                // A date the message already carries is kept; the resolved date fills in only when
                // the message has none (MinValue).
                if (m.Date == DateTime.MinValue && resolvedDate != DateTime.MinValue)
                    m.Date = resolvedDate;

                var toString = "";
                // Null senders become an empty string.
                info.From = m.From?.ToString() ?? "";

                toString = "";
                // Recipients are joined with '|', so two addresses give "a|b" and an empty list
                // gives "".
                for (var i = 0; i < m.To.Count; i++)
                    toString += (toString.Equals("") ? "" : "|") + m.To[i];
                info.To = toString;

                toString = "";
                for (var i = 0; i < m.CC.Count; i++)
                    toString += (toString.Equals("") ? "" : "|") + m.CC[i];
                info.Cc = toString;
                info.ParentMailFolder = Path.GetDirectoryName(fi.FullName);

                // DateReceived always takes the resolved date converted to local time, even when
                // the message kept its own Date.
                info.DateReceived = resolvedDate.ToLocalTime();

                info.Subject = m.Subject;

                // IDs that are null, blank or shorter than 4 characters are replaced with
                // "DUMMY_I_" plus a new GUID, so every such message gets a distinct ID. The
                // replacement is logged under the process ID.
                if (m.MessageId == null || string.IsNullOrWhiteSpace(m.MessageId) || m.MessageId.Length < 4)
                {
                    info.MessageID = "DUMMY_I_" + Guid.NewGuid();
                    BaseImporter.AddMessage($"---> Message ID not found, using random value: {info.MessageID}", b.ProcessId);
                }
                else
                {
                    info.MessageID = m.MessageId;
                }

                info.Body = m.Body;
                info.BodyHtml = m.HtmlBody;
                info.Priority = (MessagePriority)m.Priority;
                info.MessageFileNameFull = fi.FullName;
                // Later steps, such as attachment storage and rule matching, read the loaded
                // message from here.
                b.CurrentMessage = m;
            }

            if (IsTest)
            {
                if (includeRuleMatching)
                {
                    // Each test run gets its own working folder under testWrkFolder, named from a
                    // timestamp and the index.
                    b.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), indexInCollection.ToString());
                    // The extension comes from the sanitised name, and ".none" is used when there
                    // is none; index 3 with "README" gives working file "3.none".
                    ext = Path.GetExtension(RemoveInvalidPathChars(fi.Name));
                    if (string.IsNullOrEmpty(ext)) ext = ".none";
                    var workingFileName = Path.Combine(b.AttachmentWorkingFolder, indexInCollection + ext);

                    if (ext.Equals(".msg") || ext.Equals(".eml"))
                    {
                        // Mail files are not copied as a whole; StoreAttachments extracts their
                        // content into the working folder.
                        StoreAttachments(m, info, b, b.AccountSettings.AttachmentType);
                    }
                    else if (string.IsNullOrWhiteSpace(b.AccountSettings.OrfMirrorFolder) || !info.Children.Any(p => p.OriginalFileName.Equals(fi.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        _handler!.DownloadFile(fi, workingFileName);
                        info.Children.Add(new WorkflowDocument(fi.Name, workingFileName));
                    }

                    Progress!.Report(new ProgressMessage("=== Parsing file " + indexInCollection + " of " + fileCount + " ===", 0, ProgressTypes.Warning));

                    Progress.Report(new ProgressMessage("Performing rule matching..."));

                    // Returns the matched rules and the chosen container. The no-deletion flag
                    // defaults to false when settings are missing.
                    var (matchedRules, container) = b.GetDocProcessExecutionBlock(info, account, Progress!, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, ReportDataHandler);
                    // The mail reference is cleared before the info object is reported.
                    info.CurrentMailMessage = null;


                    Progress.Report(new ProgressMessage($"Advanced license count: {b.AdvLicenseCount}"));
                    info.MatchedRules = matchedRules;
                    info.MatchedContainer = container;
                    Progress.Report(new ProgressMessage("File matched to: " + string.Join("; ", info.MatchedContainer.Name)));

                    // The scratch folder is deleted recursively once matching is done.
                    Directory.Delete(b.AccountTempFolder, true);
                }

                // The info object is reported in every test run, even when matching was not
                // requested.
                Progress!.Report(new ProgressMessage { Object = info });
            }
            else
            {
                // A false flag means the database already holds this file as in progress under
                // processId. In that case this run releases its own .bsy and gives up.
                var (inProgress, processId) = ReportDataHandler.LogInitialObject(_imp.BaseSettings.DataBaseSettings, info);
                if (!inProgress)
                {
                    var bsyFileName = fi.FullName + ".bsy";
                    if (File.Exists($"{bsyFileName}")) File.Delete($"{bsyFileName}");
                    Progress.Report(new ProgressMessage($"File is already in progress with ID {processId} and will be ignored", 0));
                    return false;
                }

                // Container and mail formats are left out of file indexing and period skipping.
                var fileExtensionsAllowRecordPeriodSkipping = new List<string> { ".msg", ".eml", ".pst", ".zip" };

                if (account.EnableFileIndexing && !fileExtensionsAllowRecordPeriodSkipping.Contains(ext))
                {
                    var fileIndex = ReportDataHandler.LogExtFileIndex(_imp.BaseSettings.DataBaseSettings, info, account);
                    // The period filter applies only when MaxDateReceivedTo is set and its year is
                    // 2050 or less. The file is skipped when it has a created date and neither
                    // that date nor its last-changed date falls in [MaxDateReceived,
                    // MaxDateReceivedTo). A date equal to the upper bound counts as outside.
                    if (account.MaxDateReceivedTo.Year <= 2050 && account.MaxDateReceivedTo != new DateTime())
                        if (fileIndex.MetaDateCreated != null &&
                            !(fileIndex.MetaDateCreated >= account.MaxDateReceived && fileIndex.MetaDateCreated < account.MaxDateReceivedTo ||
                              fileIndex.MetaDateLastChanged >= account.MaxDateReceived && fileIndex.MetaDateLastChanged < account.MaxDateReceivedTo))
                        {
                            Progress.Report(new ProgressMessage("File falls outside of specified period and will be skipped", 0));
                            // A skip counts as success. The .bsy is renamed to .imp so later scans
                            // treat the file as done; with PreventImpFile the .bsy stays in place.
                            if (!account.PreventImpFile)
                                File.Move($"{fi.FullName}.bsy", $"{fi.FullName}.imp");
                            return true;
                        }

                    // If the index points to an existing .orf, its children are loaded for OCR
                    // reuse. Otherwise the file is flagged so that a new .orf and an index update
                    // are written after rule matching.
                    if (File.Exists(fileIndex?.OrfFileName))
                    {
                        Progress.Report(new ProgressMessage($"Orf file found at {fileIndex.OrfFileName} and will be loaded", 0));
                        var ii = Crypto.DeserializeImportInfo(fileIndex.OrfFileName);
                        previousChildren = ii.Children;
                    }
                    else
                    {
                        info.NeedsReindexing = true;
                    }
                }

                MarkProcessingStarted(pLogId);
                // The working folder sits under the global temp folder, named from the account
                // name without spaces and the index.
                b.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""), indexInCollection.ToString());
                ext = Path.GetExtension(RemoveInvalidPathChars(fi.Name));
                if (string.IsNullOrEmpty(ext)) ext = ".none";
                var workFileName = Path.Combine(b.AttachmentWorkingFolder, indexInCollection + ext);

                if (ext.Equals(".msg") || ext.Equals(".eml"))
                {
                    StoreAttachments(m, info, b, b.AccountSettings.AttachmentType);
                }
                else
                {
                    try
                    {
                        // If the download fails and the source has vanished, the file is skipped.
                        // Any other failure is rethrown to the general catch.
                        _handler!.DownloadFile(fi, workFileName);
                    }
                    catch (Exception)
                    {
                        if (!File.Exists(fi.FullName))
                        {
                            Progress.Report(new ProgressMessage("File no longer exists and will be ignored (2): " + Path.GetFileNameWithoutExtension(fi.FullName), 0, ProgressTypes.Warning));
                            return false;
                        }

                        throw;
                    }

                    // SingleOrDefault allows at most one earlier child; more than one throws, and
                    // that exception goes to the general catch.
                    var previousIdxFile = previousChildren?.SingleOrDefault();
                    // Children are reset so only the fresh working copy remains. OCR results from
                    // the earlier index are copied onto its first media entry.
                    info.Children.Clear();
                    var doc = new WorkflowDocument(fi.Name, workFileName);
                    info.Children.Add(doc);
                    if (previousIdxFile?.Media?.FirstOrDefault()?.OcrResults != null)
                    {
                        doc.Media[0].OcrResults = previousIdxFile.Media[0].OcrResults;
                    }
                }

                // Volume is checked again after the download and before matching.
                if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                    throw new OutOfVolumeException();

                Progress.Report(new ProgressMessage("=== Processing file " + indexInCollection + " of " + fileCount + " ===", 0, ProgressTypes.Warning));

                // Download end and rule-match start both take the current time, so the download
                // duration is measured from the timestamp taken after parsing began.
                b.StartProcessTime = startDownloadTime;
                b.StartDownloadTime = startDownloadTime;
                b.EndDownloadTime = DateTime.Now;
                b.StartRuleMatchTime = DateTime.Now;
                b.CurrentFile = fi;
                b.Info = info;
                // Plain files are tagged with their file name and mail files with the full message
                // path; other types keep the existing tag.
                b.ProcessTagDescription = b.Info.ObjectType switch
                {
                    ImportObjectTypes.File => b.Info.FileName,
                    ImportObjectTypes.Folder => b.Info.FolderName,
                    ImportObjectTypes.FileMsg => b.Info.MessageFileNameFull,
                    _ => b.ProcessTagDescription
                };
                // Matching runs inline only when the service setting is on; otherwise
                // StoreRuleMatchPending queues the job.
                if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                {
                    Progress.Report(new ProgressMessage("Performing rule matching..."));
                    var success = ProcessRuleMatching(b);
                    if (b.AccountSettings.EnableFileIndexing && b.Info.NeedsReindexing)
                    {
                        // OrfMirrorFolder is used when the alias is active or empty; otherwise the
                        // alias path is used.
                        var orfPath = (account.OrfMirrorFolderAliasActive || string.IsNullOrWhiteSpace(b.AccountSettings.OrfMirrorFolderAlias) ? b.AccountSettings.OrfMirrorFolder : b.AccountSettings.OrfMirrorFolderAlias);

                        if (Directory.Exists(orfPath))
                        {
                            // The extension is normalised for comparison with
                            // SupportedFileFormatsOrf names: ".tiff" becomes "TIF" and ".jpeg"
                            // becomes "JPG".
                            var e = Path.GetExtension(b.Info.FileNameFull).ToUpper().Replace(".", "").Replace("TIFF", "TIF").Replace("JPEG", "JPG");
                            // With GenerateLastOrfOnAllFiles an .orf named "{guid}_name.orf" is
                            // always written. Otherwise the format must be supported and the first
                            // child must have OCR results.
                            if (b.AccountSettings.GenerateLastOrfOnAllFiles)
                            {
                                orfPath = Path.Combine(orfPath, $"{{{info.PropGuid}}}_{Path.GetFileName(b.Info.FileNameFull)}.orf");
                                Crypto.SerializeImportInfo(orfPath, info);
                            }
                            else if (Enum.GetNames(typeof(SupportedFileFormatsOrf)).Where(p => p.Equals(e)).Any() && info.Children.FirstOrDefault()?.Media[0].OcrResults?.Any() == true)
                            {
                                orfPath = Path.Combine(orfPath, $"{{{info.PropGuid}}}_{Path.GetFileName(b.Info.FileNameFull)}.orf");
                                Crypto.SerializeImportInfo(orfPath, info);
                            }
                            else
                            {
                                // A null path tells UpdateExtFileIndex that no .orf was written.
                                orfPath = null;
                            }
                        }

                        // The hash from HashHelper.ComputeSha256 is turned into a string with
                        // BytesToString and stored with the index entry.
                        var hash = HashHelper.ComputeSha256(b.Info.FileNameFull);
                        ReportDataHandler.UpdateExtFileIndex(BaseImporter.BaseSettings.DataBaseSettings, b.Info, orfPath, BytesToString(hash), account);
                    }

                    // The index update above runs even when matching failed; only after it does
                    // failure return false.
                    if (!success)
                        return false;
                }
                else
                {
                    StoreRuleMatchPending(b, this);
                }
            }

            // Success is returned for test runs as well.
            return true;
        }
        catch (OperationCanceledException)
        {
            Progress!.Report(new ProgressMessage("Rule matching was cancelled."));
            // The rollback receives the file through CurrentFolder.
            b.CurrentFolder = fi;
            RollBackProcess(b, true);
        }
        catch (AggregateException ae)
        {
            // Only cancellations wrapped in an AggregateException are handled here; any other
            // inner error propagates.
            if (ae.InnerException is not OperationCanceledException)
                throw;
            Progress!.Report(new ProgressMessage("Rule matching was cancelled."));
            b.CurrentFolder = fi;
            RollBackProcess(b, true);
        }
        catch (Exception e)
        {
            if (pLogId.HasValue)
                MarkProcessingStarted(pLogId);

            // The message and the stack trace are reported together as one string.
            Progress!.Report(new ProgressMessage("====>The error message: " + e.Message + e.StackTrace));

            // In test mode errors are only reported, along with the account object, and the method
            // returns false.
            if (IsTest)
            {
                Progress!.Report(new ProgressMessage { Object = account });
                Progress!.Report(new ProgressMessage($"Error processing account '{account.Name}' with file '{fi.FullName}'. Message: {e.Message}"));
            }
            else
            {
                if (e is OutOfVolumeException)
                    throw;
                // Out-of-memory failures are detected by their message text and counted globally.
                if (e.Message.Contains("Insufficient memory")) BaseImporter.OutOfMemoryExceptionCounter++;

                // The exception is recorded only when the process has none yet, so any earlier
                // recorded exceptions take precedence.
                if (b.Exceptions == null || !b.Exceptions.Any())
                    b.AddException(new ProcessException(new ActivityContainer(), e));

                if (b.Exceptions == null || !b.Exceptions.Any())
                    b.AddException(new ProcessException(new ActivityContainer(), e));

                // When the finalizer handles the error, the method returns false without the
                // report and global error mail below.
                if (FinalizeRuleMatchingErrorOrProcess(b, account, e))
                    return false;

                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with file '{fi.FullName}'. Message: {e.Message}", e));

                BaseImporter.SendGlobalErrorMailOther(e, b, account);
            }
        }

        // Reached after a cancellation or an error handled by the catch blocks.
        return false;
    }
    /// <summary>
    /// Removes a processed source and its .bsy marker. Normal triggers delete the current file, the
    /// folder or every file of a group. The XML trigger deletes the trigger file and each original
    /// imported file whose name has an extension.
    /// </summary>
    public void DeleteBatch(BaseDocumentProcess docProcess)
    {
        var fsHandler = new FileSystemHandler(Progress, Ct, docProcess.ProcessId);

        var toBeDeletedFile = "";
        var processId = docProcess.ProcessId;
        if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
        {
            if (docProcess.CurrentFile != null) toBeDeletedFile = docProcess.CurrentFile.FullName + ".bsy";
            // When both a file and a folder are set, the folder's marker is deleted and the file's
            // is not.
            if (docProcess.CurrentFolder != null) toBeDeletedFile = docProcess.CurrentFolder.FullName + ".bsy";
            if (docProcess.CurrentFileGroup != null)
            {
                // For a group every marker is deleted, and toBeDeletedFile ends as the last
                // member's marker, which the ClearStateFiles calls below receive.
                foreach (var fi in docProcess.CurrentFileGroup)
                {
                    toBeDeletedFile = fi.FullName + ".bsy";
                    if (File.Exists(toBeDeletedFile)) File.Delete(toBeDeletedFile);
                }
            }
            else
            {
                if (File.Exists(toBeDeletedFile))
                    File.Delete(toBeDeletedFile);
            }
        }
        else
        {
            File.Delete(docProcess.CurrentFile.FullName);
        }

        if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
        {
            if (docProcess.CurrentFile != null)
            {
                // The parent is captured before the delete so it can be removed afterwards if now
                // empty.
                var parentDir = Directory.GetParent(docProcess.CurrentFile.FullName);
                Progress!.Report(new ProgressMessage("Deleting file from folder: " + docProcess.CurrentFile.FullName, processId));
                File.Delete(docProcess.CurrentFile.FullName);
                fsHandler.ClearStateFiles($"{toBeDeletedFile}");

                docProcess.ObjectDeleted = true;
                // The parent folder is removed only when the setting is on, the folder is empty
                // and it is not HostName; Delete(false) is non-recursive.
                if (docProcess.AccountSettings.RemoveEmptyParentFolder && parentDir.GetFileSystemInfos().Length == 0 && !docProcess.AccountSettings.HostName.Equals(parentDir.FullName)) parentDir.Delete(false);
            }

            if (docProcess.CurrentFolder != null)
            {
                Progress!.Report(new ProgressMessage("Deleting folder: " + docProcess.CurrentFolder.FullName, processId));
                // Folders with subfolders are not deleted; this is reported as an exception and
                // ObjectDeleted stays unset.
                if (Directory.EnumerateDirectories(docProcess.CurrentFolder.FullName).Count() == 0)
                {
                    fsHandler.DeleteFolder(docProcess.CurrentFolder.FullName);
                    fsHandler.ClearStateFiles($"{toBeDeletedFile}");

                    docProcess.ObjectDeleted = true;
                }
                else
                {
                    var e = "Folder '" + docProcess.CurrentFolder.FullName + "' contains subfolders and will not be deleted";
                    Progress!.Report(new ProgressMessage(e, new Exception(e), docProcess, true));
                }
            }

            if (docProcess.CurrentFileGroup != null)
            {
                foreach (var fi in docProcess.CurrentFileGroup)
                {
                    Progress!.Report(new ProgressMessage("Deleting file from group: " + fi.FullName, processId));
                    File.Delete(fi.FullName);
                    // Every group member passes the same marker path to ClearStateFiles.
                    fsHandler.ClearStateFiles($"{toBeDeletedFile}");

                    docProcess.ObjectDeleted = true;
                }
            }
        }
        else
        {
            var parentDir = Directory.GetParent(docProcess.CurrentFile.FullName);

            Progress!.Report(new ProgressMessage("Deleting imported files", processId));
            File.Delete(docProcess.CurrentFile.FullName);

            // Only names with an extension are deleted, so entries without one are kept.
            foreach (var f in docProcess.OriginalImportedFiles)
                if (!string.IsNullOrEmpty(Path.GetExtension(f.OriginalFileName)))
                    File.Delete(f.OriginalFileName);

            docProcess.ObjectDeleted = true;
            if (docProcess.AccountSettings.RemoveEmptyParentFolder && parentDir.GetFileSystemInfos().Length == 0 && !docProcess.AccountSettings.HostName.Equals(parentDir.FullName)) parentDir.Delete(false);
        }
    }
}
