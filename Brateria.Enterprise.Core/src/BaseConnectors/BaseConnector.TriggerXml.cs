/*
 * Takes one XML trigger file for an account through claiming, downloading and rule matching.
 * Outside test mode it logs the file, renames it to `.bsy`, locks it and rewrites a process-id
 * attribute to `"0"`. It then parses the trigger into workflow documents and downloads each
 * referenced medium, and optionally every other file in the folder, into a working folder under
 * numbered names. Test runs skip the claim, optionally run rule matching and report the collected
 * import info. Production runs either match rules at once or store the process as pending.
 * Cancellation rolls the process back, while other errors are reported and finalized.
 */
using System.Xml.XPath;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Threading;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;
using File = System.IO.File;
using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Triggers;
using System.Diagnostics;
using Brateria.Enterprise.Common.Interfaces;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    public abstract partial class BaseConnector : IDisposable
    {
        /// <summary>
        /// Returns true only when a test or production pass runs to its end. Skipped,
        /// claimed-elsewhere, cancelled and failed files return false. `includeRuleMatching` and
        /// `testWrkFolder` are read only on the test path.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool ProcessTriggerXml(CEFileInfo triggerFile, BaseAccountSettings account, int indexInCollection,
            bool includeRuleMatching, CancellationToken ct, string testWrkFolder, int fileCount)
        {
            var triggerXml = account.Trigger as TriggerFileXml;

            // Created before the try body so the catch handlers always have a process to roll back
            // or attach exceptions to, even when the failure comes before the branch-specific
            // replacement below.
            var process = new BaseDocumentProcess
            {
                IndexInMessageCollection = indexInCollection,
                AccountSettings = account,
                CurrentFile = triggerFile
            };

            // Tracks the trigger's current path. After the rename it points at the `.bsy` file,
            // which the production path then parses and excludes from the folder scan.
            string activeTriggerFile = triggerFile.FullName;

            try
            {
                // Cancellation is checked once here, before any logging or renaming; later
                // cancellation surfaces as an exception handled by the catch blocks.
                if (ct.IsCancellationRequested)
                {
                    Progress.Report(new ProgressMessage(
                        "Application was stopped! No further processing will be started. Files in progress will be finished...",
                        0, ProgressTypes.Error));
                    return false;
                }

                Progress.Report(new ProgressMessage("Parsing xml trigger file: " + triggerFile.FullName));
                // `SizeString` divides by 1000, so 2500 bytes gives "2.50kb". `DateReceived`
                // reuses the creation date, and `ParentFolder` holds only the name of the
                // immediate containing folder.
                var info = new ImportInfo(ImportObjectTypes.File)
                {
                    FileName = triggerFile.Name,
                    FileNameFull = triggerFile.FullName,
                    DateCreated = triggerFile.DateCreated,
                    DateModified = triggerFile.DateModified,
                    DateReceived = triggerFile.DateCreated,
                    Size = triggerFile.Size,
                    SizeString = (triggerFile.Size / 1000.0).ToString("f2") + "kb",
                    ParentFolder = new DirectoryInfo(Path.GetDirectoryName(triggerFile.FullName)).Name
                };

                // Test runs leave the trigger file untouched: no logging entry, no rename and no
                // rewrite.
                if (!IsTest)
                {
                    //do insert in external logging table first
                    var result = ReportDataHandler.LogInitialObject(BaseImporter.BaseSettings.DataBaseSettings, info);
                    // A false `Item1` means the logging call did not accept the object; the
                    // message reports `Item2` as the id of the run already holding it.
                    if (!result.Item1)
                    {
                        Progress.Report(new ProgressMessage($"Trigger file is already in progress with ID {result.Item2} and will be ignored.", 0, ProgressTypes.Normal));
                        return false;
                    }

                    // move .xml to .xml.bsy (to flag the file as being processed)
                    try
                    {
                        // Another service may have claimed and renamed the file between its
                        // discovery and this check.
                        if (!File.Exists(triggerFile.FullName))
                        {
                            Progress.Report(new ProgressMessage(
                                "Trigger file was already processed by another service: " + triggerFile.FullName));
                            return false;
                        }

                        // The rename is the claim. If a competing process renames first, the move
                        // throws `FileNotFoundException`, which is caught below and ends with
                        // false.
                        File.Move(triggerFile.FullName, triggerFile.FullName + ".bsy");
                        activeTriggerFile = triggerFile.FullName + ".bsy";

                        // `FileShare.None` keeps every other process out of the `.bsy` file while
                        // the id is rewritten. A concurrent open fails with the sharing or lock
                        // violation handled below.
                        using (var fs = new FileStream(activeTriggerFile, FileMode.Open, FileAccess.ReadWrite,
                            FileShare.None))
                        {

                            MarkProcessingStarted();

                            var doc = new XmlDocument();
                            doc.Load(fs);
                            // The configured XPath addresses an attribute, e.g.
                            // "/Root/Header/@ProcessId"; a missing attribute is created below
                            // rather than treated as an error.
                            var node = doc.SelectSingleNode(triggerXml.XPathProcessIdAttribute);
                            if (node == null)
                            {
                              try
                              {
                                // Parent XPath is everything before the last '/' (the element containing the attribute)
                                string parentXPath = triggerXml.XPathProcessIdAttribute.Substring(0, triggerXml.XPathProcessIdAttribute.LastIndexOf("/"));

                                var parentNode = doc.SelectSingleNode(parentXPath) ??
                                                 throw new Exception("ProcessId node '" + parentXPath +
                                                                     "' does not exist in the trigger file");

                                // Everything after the first '@' becomes the attribute name,
                                // "ProcessId" in the example. If the parent node is not an
                                // element, the cast throws and is handled by the catch.
                                string attrName = triggerXml.XPathProcessIdAttribute.Substring(triggerXml.XPathProcessIdAttribute.IndexOf("@") + 1);
                                ((XmlElement)parentNode).SetAttribute(attrName, "0");
                              }
                              catch (Exception)
                              {
                                // Any failure to create the attribute renames the `.bsy` file to
                                // the original name plus ".err". It then returns false directly,
                                // so the general error handling at the end is not involved.
                                string msg = "ProcessId node '" + triggerXml.XPathProcessIdAttribute +
                                                            "' does not exist in the trigger file";
                                Progress.Report(new ProgressMessage(msg));
                                File.Move(activeTriggerFile, triggerFile.FullName + ".err");
                                return false;
                              }
                            } else node.Value = "0";

                            // Truncating first ensures a shorter rewritten document leaves no
                            // trailing bytes of the old content. Resetting `Position` makes `Save`
                            // write from the start of the file.
                            fs.SetLength(0);
                            fs.Flush();
                            fs.Position = 0;
                            doc.Save(fs);
                        }
                    }
                    //this could happen because of a race condition with another process processing the same trigger file at the same time
                    catch (FileNotFoundException)
                    {
                        return false;
                    }
                    catch (System.IO.IOException ex)
                    {
                        // An `IOException`'s HRESULT carries the Win32 error code in its low 16
                        // bits, e.g. 0x80070020 & 0xFFFF = 0x20 = 32.
                        int win32 = Marshal.GetHRForException(ex) & 0xFFFF;

                        // 32 = ERROR_SHARING_VIOLATION, 33 = ERROR_LOCK_VIOLATION
                        if (win32 == 32 || win32 == 33)
                        {
                            Progress.Report(new ProgressMessage(
                                "Trigger file is being processed by another service (2): " + triggerFile.FullName));
                            return false;
                        }

                        throw; // different I/O error → don’t swallow it
                    }

                }

                // The license volume is checked here before any download, and again after
                // downloading on the production path.
                if (!IsTest && !BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                {
                    throw new OutOfVolumeException();
                }

                // One timestamp serves as both the process start and the download start in the
                // timings set later.
                DateTime startProcess = DateTime.Now;
   
                // Source paths of media named in the trigger, so the `IncludeAllInFolder` scan
                // does not add them a second time.
                var addedFiles = new List<string>();

                if (IsTest)
                {
                    // The test process is built without account settings. `info.ImportFields`
                    // below shares its field list, so fields filled by `ParseTriggerXml` show up
                    // in the reported info.
                    process = new BaseDocumentProcess
                    {
                        IndexInMessageCollection = indexInCollection,
                        ImportBatchFields = new List<ImportField>()
                    };
                    info.ImportFields = process.ImportBatchFields;
                    //its possible that the media doesn't exist - during testing we didn't put trigger xml to test files
                    info.FileName = triggerFile.Name;
                    info.FileNameFull = triggerFile.FullName;
                    // Without rule matching, a test run only reports the import info, with no
                    // children or downloads.
                    if (includeRuleMatching)
                    {
                        // The test working folder is named from a second-precision timestamp and
                        // the collection index.
                        process.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"),
                            indexInCollection.ToString());

                        // One counter numbers every download across all documents, so local names
                        // stay unique within the attachment folder.
                        int ctr = 0;
                        // The test path parses the original name because test runs never rename
                        // the trigger.
                        List<WorkflowDocument> children = ParseTriggerXml(triggerFile.FullName, triggerXml, process.ImportBatchFields);
                        foreach (var medium in children)
                        {
                            var lstOfMedia = new List<Medium>();
                            foreach (var subMedium in medium.Media)
                            {
                                ctr++;
                                // Only the extension of the sanitized name is kept. "report.pdf"
                                // as the first medium becomes "1.pdf", and "README" as the second
                                // becomes "2.none".
                                var attachment = RemoveInvalidPathChars(subMedium.FileName);
                                var ext = Path.GetExtension(attachment);
                                if (string.IsNullOrEmpty(ext)) ext = ".none";
                                string path = Path.Combine(process.AttachmentWorkingFolder, ctr + ext);
                                _handler.DownloadFile(
                                    new CEFileInfo(subMedium.FileName),
                                    path);
                                lstOfMedia.Add(new Medium(path));
                                addedFiles.Add(subMedium.FileName);                                
                            }

                            // Each document's media list is replaced by the local copies, so rule
                            // matching works on downloaded paths.
                            medium.Media = lstOfMedia;
                            info.Children.Add(medium);
                        }

                        // Every other entry in the trigger's folder, except the trigger itself and
                        // already-added media, becomes its own workflow document.
                        if (triggerXml.IncludeAllInFolder)
                        {
                            var folder = new DirectoryInfo(Path.GetDirectoryName(triggerFile.FullName));
                            var allFiles = folder.GetFileSystemInfos();
                            foreach (var file in allFiles.Where(p =>
                                         !p.FullName.Equals(triggerFile.FullName) && !addedFiles.Contains(p.FullName)))
                            {
                                ctr++; 
                                var attachment = RemoveInvalidPathChars(file.Name);
                                var ext = Path.GetExtension(attachment);
                                if (string.IsNullOrEmpty(ext)) ext = ".none";
                                string path = Path.Combine(process.AttachmentWorkingFolder, ctr + ext);
                                _handler.DownloadFile(new CEFileInfo(file.FullName),
                                    path);
                                info.Children.Add(new WorkflowDocument(file.FullName, path));
                            }
                        }

                        process.CurrentFile = triggerFile;
                        
                        Progress.Report(new ProgressMessage("Files contained in trigger: " + ctr));
                        // Runs rule matching for the preview. A null `BaseSettings` makes the `==
                        // true` comparison pass false for no-deletion.
                        var executionBlock = process.GetDocProcessExecutionBlock(info, account, Progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion == true, IsTest, ReportDataHandler);

                        info.MatchedRules = executionBlock.checkedRules;
                        info.MatchedContainer = executionBlock.rulesFlowCompletionContainer;
                        Progress.Report(new ProgressMessage($"Advanced license count: {process.AdvLicenseCount}"));
                        // The account temp folder is removed after the test match so preview
                        // downloads do not remain on disk.
                        Directory.Delete(process.AccountTempFolder, recursive: true);
                    }

                    process.CurrentFile = triggerFile;
                    // The import info is sent as the progress object so the caller can present the
                    // test result.
                    Progress.Report(new ProgressMessage() { Object = info });
                }
                else
                {
                    process = new BaseDocumentProcess
                    {
                        IndexInMessageCollection = indexInCollection,
                        AccountSettings = account,
                        ImportBatchFields = new List<ImportField>()
                    };
                    info.ImportFields = process.ImportBatchFields;

                    process.CurrentFile = triggerFile;

                    int ctrDownload = 0;
                    // The renamed `.bsy` path is parsed here because the original name no longer
                    // exists after the claim.
                    List<WorkflowDocument> children = ParseTriggerXml(activeTriggerFile,
                        account.Trigger as TriggerFileXml, process.ImportBatchFields);

                    MarkProcessingStarted();

                    // The working folder is named after the account with spaces removed, e.g.
                    // "Main Account" becomes "MainAccount".
                    process.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder,
                        account.Name.Replace(" ", ""), indexInCollection.ToString());
                    foreach (var medium in children)
                    {
                        var lstOfMedia = new List<Medium>();
                        foreach (var subMedium in medium.Media)
                        {
                            ctrDownload++;
                            var attachment = RemoveInvalidPathChars(subMedium.FileName);
                            var ext = Path.GetExtension(attachment);
                            if (string.IsNullOrEmpty(ext)) ext = ".none";
                            string path = Path.Combine(process.AttachmentWorkingFolder, ctrDownload + ext);
                            _handler.DownloadFile(new CEFileInfo(subMedium.FileName),
                                path);
                            lstOfMedia.Add(new Medium(path));
                            addedFiles.Add(subMedium.FileName);
                        }

                        medium.Media = lstOfMedia;
                        info.Children.Add(medium);
                    }

                    if (triggerXml.IncludeAllInFolder)
                    {
                        // The `.bsy` file lies in the same folder as the original, and it is
                        // excluded by comparing against `activeTriggerFile`.
                        var folder = new DirectoryInfo(Path.GetDirectoryName(activeTriggerFile));
                        var allFiles = folder.GetFileSystemInfos();
                        foreach (var file in allFiles.Where(p =>
                                     !p.FullName.Equals(activeTriggerFile) && !addedFiles.Contains(p.FullName)))
                        {
                            ctrDownload++;
                            var attachment = RemoveInvalidPathChars(file.Name);
                            var ext = Path.GetExtension(attachment);
                            if (string.IsNullOrEmpty(ext)) ext = ".none";
                            string path = Path.Combine(process.AttachmentWorkingFolder, ctrDownload + ext);
                            _handler.DownloadFile(new CEFileInfo(file.FullName),
                                path);
                            info.Children.Add(new WorkflowDocument(file.FullName, path));
                        }
                    }

                    // The second volume check runs after all downloads, before the process is
                    // handed on.
                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                    {
                        throw new OutOfVolumeException();
                    }

                    process.ImportBatchFields = info.ImportFields;
                    process.StartProcessTime = startProcess;
                    process.StartDownloadTime = startProcess;
                    // The download end and the rule-match start are taken at almost the same
                    // moment because nothing runs between them.
                    process.EndDownloadTime = DateTime.Now;
                    process.StartRuleMatchTime = DateTime.Now;
                    process.CurrentFile = triggerFile;
                    process.Info = info;
                    process.ProcessTagDescription = process.Info.FileName;

                    // Rule matching runs now or the process is stored as pending. A false match
                    // result returns false without the error handling below.
                    if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                    {
                        Progress.Report(new ProgressMessage("Performing rule matching..."));
                        if (!ProcessRuleMatching(process, false))
                            return false;
                    }
                    else StoreRuleMatchPending(process, this);
                }

                return true;
            }
            catch (OperationCanceledException )
            {
                //DO NOT REMOVE THE EXCEPTION HANDLER - WE MUST HANDLE OCE HERE
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                // `CurrentFile` is set again so the rollback sees the trigger file, whichever
                // process instance is current when cancellation arrives.
                process.CurrentFile = triggerFile;
                RollBackProcess(process, true);
            }
            catch (AggregateException e)
            {
                // Only the first inner exception is inspected. An aggregate whose first inner
                // exception is not a cancellation is rethrown unchanged.
                if (e.InnerException is OperationCanceledException)
                {
                    //DO NOT REMOVE THE EXCEPTION HANDLER - WE MUST HANDLE OCE HERE
                    Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                    process.CurrentFile = triggerFile;
                    RollBackProcess(process, true);
                }
                else
                    throw;
            }
            catch (Exception ex)
            {
                //DO NOT PROCESS OCE - OCE should only be handled above
                Progress.Report(new ProgressMessage("===> the error: " + ex.Message + " : " + ex.StackTrace));
                // In test mode the error is only reported, with the account object first. Nothing
                // is finalized or mailed.
                if (IsTest)
                {
                    Progress.Report(new ProgressMessage() {Object = account});
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with xml trigger '{triggerFile.FullName}'. Message: {ex.Message}"));
                }
                else
                {
                    if (ex.Message.Contains("Insufficient memory"))
                    {
                        // The counter is raised only for failures whose message contains that
                        // exact text.
                        BaseImporter.OutOfMemoryExceptionCounter++;
                    }

                    // A generic exception is attached only when no earlier step recorded one, so
                    // an exception already stored by the process is kept.
                    if (process.Exceptions == null || !process.Exceptions.Any())
                        process.AddException(new ProcessException(
                            new ActivityContainer(), ex));
                    // When finalizing reports it has handled the failure, the method returns false
                    // without the error message or mail below.
                    if (FinalizeRuleMatchingErrorOrProcess(process, account, ex))
                        return false;
                    Progress.Report(new ProgressMessage(
                        $"Error processing account '{account.Name}' with xml trigger '{triggerFile.FullName}'. Message: {ex.Message}",
                        ex));
                    BaseImporter.SendGlobalErrorMailOther(ex, process, account);
                }
            }

            // Reached after any exception that was handled rather than rethrown.
            return false;
        }
    }
}
