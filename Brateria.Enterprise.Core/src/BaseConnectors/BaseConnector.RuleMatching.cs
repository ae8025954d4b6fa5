/*
 * Imports one watched folder as a single object and runs rule matching on it to choose a workflow.
 * ProcessFolder claims the folder through sibling marker files and logs it to the report store. It
 * then copies the folder's files into a per-run working folder, and either calls
 * ProcessRuleMatching right away or queues the folder with StoreRuleMatchPending.
 * ProcessRuleMatching picks the workflow, fills the process tags and description, and passes the
 * result to ProcessMessage. In both methods a cancellation rolls the process back, an
 * OutOfVolumeException is rethrown, and other errors go to FinalizeRuleMatchingErrorOrProcess and
 * then to the global error mail. In test mode ProcessFolder skips the markers and logging and
 * works in a caller-supplied folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using Newtonsoft.Json;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    public abstract partial class BaseConnector : IDisposable
    {
        /// <summary>
        /// Returns true only when the folder was passed to rule matching, queued as pending, or
        /// finished a test run. It returns false when the folder is skipped, cancelled or fails
        /// with a handled error.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public bool ProcessFolder(CEFileInfo di, BaseAccountSettings account, int indexInCollection, bool includeRuleMatching, CancellationToken ct, string testWrkFolder)
        {
            // Created before the try block so that the catch handlers can roll it back or attach
            // exceptions to it.
            BaseDocumentProcess docProcess = new BaseDocumentProcess { IndexInMessageCollection = indexInCollection, AccountSettings = account };
            try
            {
                // Cancellation is checked only here, before any claim is made; once past this
                // point the folder is processed to the end.
                if (ct.IsCancellationRequested)
                {
                    Progress.Report(new ProgressMessage("Application was stopped! No further processing will be started. Files in progress will be finished...", 0, ProgressTypes.Warning));
                    return false;
                }
                if (!IsTest)
                {
                    string strRdyFi = di.FullName + ".rdy";
                    try
                    {
                        // A folder is eligible only while it still exists and has no .err, .erp or
                        // .imp sibling marker.
                        if (Directory.Exists(di.FullName) && !File.Exists(di.FullName + ".err") && !File.Exists(di.FullName + ".erp") && !File.Exists(di.FullName + ".imp"))

                        {
                            bool existed = false;
                            // FileMode.CreateNew throws if the .bsy file already exists, so
                            // creating it acts as an exclusive claim. A second process that loses
                            // the race ends up in the catch below.
                            using (FileStream fs = new FileStream(di.FullName + ".bsy", FileMode.CreateNew))
                            {
                                // Checked again after the claim, to catch a folder that was
                                // removed or marked between the first check and creating the .bsy
                                // file.
                                if (!Directory.Exists(di.FullName) || File.Exists(di.FullName + ".err") || File.Exists(di.FullName + ".erp") || File.Exists(di.FullName + ".imp"))
                                {
                                    existed = true;
                                }
                            }

                            if (existed)
                            {
                                Progress.Report(new ProgressMessage("Folder is already being processed and will be ignored (1): " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.Obsolete));
                                // The claim just created is removed, so it does not leave a stale
                                // busy marker on a folder this run is skipping.
                                File.Delete(di.FullName + ".bsy");
                                return false;
                            }
                        }
                        else
                        {
                            Progress.Report(new ProgressMessage("Folder was already removed or processed by another service: " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.Obsolete));
                            return false;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure while claiming, including an existing .bsy file, is read as
                        // "already in progress". No marker is deleted on this path.
                        Progress.Report(new ProgressMessage("Folder is already being processed and will be ignored (2):  " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.Obsolete));
                        return false;
                    }

                    // The .rdy marker is removed only after the claim has succeeded.
                    if (File.Exists(strRdyFi))
                    {
                        File.Delete(strRdyFi);
                    }

                    docProcess.CurrentFolder = new CEFileInfo(di.FullName);
                }

                // The license volume is checked before anything is downloaded; test runs skip this
                // check.
                if (!IsTest && !BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                {
                    throw new OutOfVolumeException();
                }
                Progress.Report(new ProgressMessage("Parsing folder: " + di.FullName, 0));
                
                DateTime dtStart = DateTime.Now;
                ImportInfo importInformation = new ImportInfo(ImportObjectTypes.Folder)
                {
                    FolderName = di.Name,
                    FolderNameFull = di.FullName,
                    DateCreated = di.DateCreated,
                    DateModified = di.DateModified,
                    DateReceived = di.DateCreated,
                    Size = di.Size
                };

                // Divides by 1000, not 1024. For example, Size 2500 gives 2.5 and then "2.50kb".
                // The "f2" format follows the current culture, so the decimal separator can be a
                // comma.
                importInformation.SizeString = (importInformation.Size / 1000.0).ToString("f2") + "kb";
                // Takes the name of the immediate parent directory; for C:\in\batch1 this gives
                // "in".
                importInformation.ParentFolder = new DirectoryInfo(Path.GetDirectoryName(di.FullName)).Name;
                
                docProcess.IndexInMessageCollection = indexInCollection;
                docProcess.CurrentFolder = di;

                // A test run swaps in a fresh process object without AccountSettings. It creates
                // no .bsy claim, makes no report-store entry and applies no license check.
                if (IsTest)

                {
                    docProcess = new BaseDocumentProcess { IndexInMessageCollection = indexInCollection };

                    if (includeRuleMatching)
                    {
                        // The test working folder is named after the current timestamp in
                        // yyyyMMddHHmmss form, under testWrkFolder.
                        docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), indexInCollection.ToString());
                        
                        
                        // handle the folder's files
                        int intAttCount = 0;
                        List<CEFileInfo> loFi = _handler.ListFilesByDateModified(account, di.FullName);
                        foreach (CEFileInfo fiAtt in loFi)
                        {
                            intAttCount += 1;
                            // Each file is saved under its position number plus its original
                            // extension, so the working names are unique. For example, the third
                            // file "scan.PDF" becomes "3.PDF", and "README" becomes "3.none".
                            // Unlike the live branch, this loop does not skip thumbs.db.
                            string strFileExt = Path.GetExtension(RemoveInvalidPathChars(fiAtt.Name));
                            if (string.IsNullOrEmpty(strFileExt))
                            {
                                strFileExt = ".none";
                            }
                            string strAttPath = Path.Combine(docProcess.AttachmentWorkingFolder, intAttCount.ToString() + strFileExt);
                            _handler.DownloadFile(fiAtt, strAttPath);
                            importInformation.Children.Add(new WorkflowDocument(fiAtt.FullName, strAttPath));
                        }

                        docProcess.CurrentFolder = di;
                        (List<StatsRuleStep> lRules, ActivityContainer iProps) = docProcess.GetDocProcessExecutionBlock(importInformation, account, Progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);

                        importInformation.MatchedRules = lRules;
                        importInformation.MatchedContainer = iProps;
                        
                        Progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));

                        importInformation.MatchedRules = lRules;
                        importInformation.MatchedContainer = iProps;
                        Directory.Delete(docProcess.AccountTempFolder, true);
                    }

                    docProcess.CurrentFolder = di;
                    // Sends the import info as the payload object so that a listener can show the
                    // test result.
                    Progress.Report(new ProgressMessage() {Object= importInformation});
                }
                else
                {
                    (bool folderCouldBeBlocked, int couldBeBlockedId) corID = ReportDataHandler.LogInitialObject(_imp.BaseSettings.DataBaseSettings, importInformation);

                    
                    if (!corID.folderCouldBeBlocked)
                    {
                        // The claim marker is released before skipping, so the folder is not left
                        // looking busy.
                        if (File.Exists(di.FullName + ".bsy"))
                        {
                            File.Delete(di.FullName + ".bsy");
                        }

                        Progress.Report(new ProgressMessage($"Folder is already in progress with ID {corID.couldBeBlockedId} and will be ignored", 0, ProgressTypes.Obsolete));
                        return false;
                    }
                    
                    try
                    {
                        int intAttCount = 0;
                        List<CEFileInfo> loFi = _handler.ListFilesByDateModified(account,di.FullName);

                        // An empty folder raises an error. The catch below rethrows it unless the
                        // folder has vanished meanwhile. thumbs.db is filtered after this check,
                        // so a folder holding only thumbs.db passes and gets no children.
                        if (!loFi.Any())
                        {
                            throw new Exception("Folder does not contain any files and cannot be processed");
                        }
                        
                        // Runs only after the folder is known to contain files, and before
                        // anything is downloaded.
                        MarkProcessingStarted();

                        // The working folder is keyed by the account name with spaces removed,
                        // plus the collection index.
                        docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, account.Name.Replace(" ", ""),
                            indexInCollection.ToString());

                        foreach(CEFileInfo fiAtt in loFi.Where(p=>!p.Name.ToLower().Equals("thumbs.db"))) 
                        {
                            intAttCount += 1;

                            string strFileExt = Path.GetExtension(RemoveInvalidPathChars(fiAtt.Name));
                            if (string.IsNullOrEmpty(strFileExt))
                            {
                                strFileExt = ".none";
                            }
                            string strAttPath = Path.Combine(docProcess.AttachmentWorkingFolder, intAttCount.ToString() + strFileExt);
                            _handler.DownloadFile(fiAtt,strAttPath);

                            importInformation.Children.Add(new WorkflowDocument(fiAtt.FullName, strAttPath));
                        }
                    }
                    catch (Exception)
                    {
                        // A folder that vanished during listing or download is skipped quietly.
                        // Any other failure propagates to the outer handlers.
                        if (!Directory.Exists(di.FullName))
                        {
                            Progress.Report(new ProgressMessage("Folder no longer exists and will be ignored (2): " + Path.GetFileNameWithoutExtension(di.FullName), 0, ProgressTypes.Obsolete));
                            return false;
                        }

                        throw;
                    }

                    // The license volume is checked again after the download and before rule
                    // matching.
                    if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                    {
                        throw new OutOfVolumeException();
                    }

                    // Process start and download start both use the time taken before parsing. The
                    // download window ends at this moment.
                    docProcess.StartProcessTime = dtStart;
                    docProcess.StartDownloadTime = dtStart;
                    docProcess.EndDownloadTime = DateTime.Now;

                    docProcess.StartRuleMatchTime = DateTime.Now;

                    docProcess.CurrentFolder = di;
                    docProcess.Info = importInformation;
                    docProcess.ProcessTagDescription = docProcess.Info.FolderName;
                    if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                    {
                        // handleErrors is false, so exceptions from matching and ProcessMessage
                        // reach this method's own catch blocks. A false result, such as an
                        // unreachable workflow that was rolled back, is passed straight through.
                        if (!ProcessRuleMatching(docProcess, false))
                        {
                            return false;
                        }

                        // This overwrites the end time that ProcessRuleMatching set, so the
                        // recorded span also covers ProcessMessage.
                        docProcess.EndRuleMatchTime = DateTime.Now;
                    }
                    else
                    {
                        // With immediate matching turned off, the prepared process is stored for
                        // later, and the method still returns true.
                        StoreRuleMatchPending(docProcess, this);
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFolder = di;
                // Rollback with true on cancellation, which this method's rollback for an
                // unreachable workflow does not use.
                RollBackProcess(docProcess, true);

                return false;
            }
            catch (AggregateException e)
            {
                // Work that runs through tasks wraps its errors. Only a wrapped cancellation is
                // treated like a direct cancel; anything else is rethrown.
                if (e.InnerException is OperationCanceledException)
                {
                    Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                    docProcess.CurrentFolder = di;
                    RollBackProcess(docProcess, true);
                }
                else
                {
                    throw;
                }

                return false;
            }
            catch (Exception e)
            {
                // Test runs report the account object and the message and stop there, with no
                // rollback, finalization or mail.
                if (IsTest)
                {
                    Progress.Report(new ProgressMessage() { Object = account });
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with folder '{di.FullName}'. Message: {e.Message}"));
                    return false;
                }

                // OutOfVolumeException always reaches the caller so that the caller can stop
                // further imports.
                if (e is OutOfVolumeException)
                {
                    throw;
                }

                // Counted by message text, so any exception whose message contains this phrase
                // raises the counter.
                if (e.Message.Contains("Insufficient memory"))
                {
                    BaseImporter.OutOfMemoryExceptionCounter++;
                }

                // Makes sure finalization sees at least one recorded exception, attached to an
                // empty ActivityContainer.
                if (docProcess.Exceptions == null || !docProcess.Exceptions.Any())
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), e));
                }

                // When finalization reports that it handled the error itself, the error is not
                // reported again and no mail is sent.
                if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, e))
                {
                    return false;
                }

                Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with folder '{di.FullName}'. Message: {e.Message}", e));
                BaseImporter.SendGlobalErrorMailOther(e, docProcess, account);
            }

            // Reached after the generic handler has reported and mailed the error.
            return false;
        }

        /// <summary>
        /// Matches rules against docProcess.Info using its AccountSettings and the connector's own
        /// cancellation token. With handleErrors false every exception is rethrown to the caller.
        /// moveMessageAction runs after the rules are set and before ProcessMessage.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public virtual bool ProcessRuleMatching(BaseDocumentProcess docProcess, bool handleErrors = true, Action moveMessageAction = null)
        {
            BaseAccountSettings account = docProcess.AccountSettings;
            try
            {
                docProcess.StartRuleMatchTime = DateTime.Now;
                (List<StatsRuleStep> lRules, ActivityContainer iProps) = docProcess.GetDocProcessExecutionBlock(docProcess.Info, account, Progress, Ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);

                // The current mail message reference is cleared once matching is done.
                docProcess.Info.CurrentMailMessage = null;
                docProcess.Info.MatchedRules = lRules;
                docProcess.Info.MatchedContainer = iProps;

                // A workflow that is listed as unreachable is rolled back with false and skipped,
                // so the same object is picked up again on the next poll.
                if (iProps != null && BaseImporter.UnprocessableWorkflowIds.Contains(iProps.Id))
                {
                    RollBackProcess(docProcess, false);
                    Progress.Report(new ProgressMessage("Workflow requires a component currently not reachable and will be ignored and reprocessed next polling", 0, ProgressTypes.Normal));
                    return false;
                }

                // Tags are set only when the matched settings are an IWorkflow. Each non-blank
                // template is expanded against docProcess by ConvertText; a blank template gives
                // an empty tag.
                if (iProps?.ActivitySettings is IWorkflow selWorkFlow)
                {
                    docProcess.ProcessTag1 = !string.IsNullOrWhiteSpace(((IWorkflow) iProps.ActivitySettings).ProcessTag1)
                        ? BaseFieldPop.ConvertText(((IWorkflow) iProps.ActivitySettings).ProcessTag1, docProcess)
                        : string.Empty;
                    docProcess.ProcessTag2 = !string.IsNullOrWhiteSpace(((IWorkflow) iProps.ActivitySettings).ProcessTag2)
                        ? BaseFieldPop.ConvertText(((IWorkflow) iProps.ActivitySettings).ProcessTag2, docProcess)
                        : string.Empty;
                    docProcess.ProcessTag3 = !string.IsNullOrWhiteSpace(((IWorkflow) iProps.ActivitySettings).ProcessTag3)
                        ? BaseFieldPop.ConvertText(((IWorkflow) iProps.ActivitySettings).ProcessTag3, docProcess)
                        : string.Empty;
                    docProcess.ProcessTag4 = !string.IsNullOrWhiteSpace(((IWorkflow) iProps.ActivitySettings).ProcessTag4)
                        ? BaseFieldPop.ConvertText(((IWorkflow) iProps.ActivitySettings).ProcessTag4, docProcess)
                        : string.Empty;
                    docProcess.ProcessTag5 = !string.IsNullOrWhiteSpace(((IWorkflow) iProps.ActivitySettings).ProcessTag5)
                        ? BaseFieldPop.ConvertText(((IWorkflow) iProps.ActivitySettings).ProcessTag5, docProcess)
                        : string.Empty;

                    if (!string.IsNullOrWhiteSpace(((IWorkflow) iProps.ActivitySettings).ProcessTagDescription))
                    {
                        docProcess.ProcessTagDescription = BaseFieldPop.ConvertText(((IWorkflow) iProps.ActivitySettings).ProcessTagDescription, docProcess);

                    }
                    else
                    {
                        // Fallback description by object type. For example, an Ews message from
                        // "Sales" with subject "Invoice" gives "[FROM] Sales - [SUBJECT] Invoice".
                        // Any other type keeps the description it already had.
                        docProcess.ProcessTagDescription = docProcess.Info.ObjectType switch
                        {
                            ImportObjectTypes.Ews => "[FROM] " + docProcess.Info.From + " - [SUBJECT] " +
                                                      docProcess.Info.Subject,
                            ImportObjectTypes.File => docProcess.Info.FileName,
                            ImportObjectTypes.Folder => docProcess.Info.FolderName,
                            ImportObjectTypes.FileMsg => docProcess.Info.MessageFileNameFull,
                            ImportObjectTypes.Attachment => docProcess.Info.FileName,
                            _ => docProcess.ProcessTagDescription
                        };
                    }
                    // WorkflowId is updated only when a workflow matched; otherwise it keeps its
                    // earlier value.
                    docProcess.WorkflowId = iProps.ActivitySettingsId;
                }

                Progress.Report(new ProgressMessage($"Rule matching workflow result: {docProcess.WorkflowId} - {docProcess.ISelectedWorkflow?.Name ?? ""}", docProcess.ProcessId, ProgressTypes.Obsolete));
                // Stores the matched rules and container on the process before any message move or
                // processing.
                docProcess.SetDocProcessRules(account, lRules, iProps);
                docProcess.EndRuleMatchTime = DateTime.Now;

                if (moveMessageAction != null)
                {
                    Progress.Report(new ProgressMessage("Before moveMessageActionInvoke",docProcess.ProcessId, ProgressTypes.Obsolete));
                    // Runs between matching and processing, with a progress report before and
                    // after the call.
                    moveMessageAction?.Invoke();
                    Progress.Report(new ProgressMessage("After moveMessageActionInvoke", docProcess.ProcessId, ProgressTypes.Obsolete));
                }

                // ProcessMessage runs inside the try block, so its failures go through the same
                // handlers as matching failures.
                ProcessMessage(docProcess, docProcess.Info);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Callers that pass handleErrors false, such as ProcessFolder, get the
                // cancellation itself.
                if (!handleErrors)
                {
                    throw;
                }
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                RollBackProcess(docProcess, true);
            }
            catch (AggregateException e)
            {
                if (!handleErrors)
                {
                    throw;
                }
                // Even with handleErrors true, only a wrapped cancellation is absorbed; other
                // aggregate errors propagate.
                if (e.InnerException is OperationCanceledException)
                {
                    Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                    RollBackProcess(docProcess, true);
                } else
                {
                    // With handled cancellations, control falls through to the final return false.
                    throw;
                }
            }
            catch (Exception e)
            {
                if (!handleErrors)
                {
                    throw;
                }

                if (e is OutOfVolumeException)
                {
                    throw;
                }

                if (e.Message.Contains("Insufficient memory"))
                {
                    BaseImporter.OutOfMemoryExceptionCounter++;
                }

                if (docProcess.Exceptions == null || !docProcess.Exceptions.Any())
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), e));
                }

                if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, e))
                {
                    return false;
                }

                // The error text depends on the structure type: folder imports name CurrentFolder,
                // and message imports name CurrentFile according to the trigger type.
                if (docProcess.AccountSettings.StructureType == StructureTypes.FolderAsObject)
                {
                    Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with folder '{docProcess.CurrentFolder.FullName}'. Message: {e.Message}", e));
                }

                if (docProcess.AccountSettings.StructureType == StructureTypes.MessageAsObject)

                {
                    switch (docProcess.AccountSettings.TriggerType)
                    {
                        case TriggerTypes.MinTimeModified:
                        case TriggerTypes.TriggerSimple:
                            Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with file '{docProcess.CurrentFile.FullName}'. Message: {e.Message}", e));
                            break;
                        case TriggerTypes.TriggerXml:
                            Progress.Report(new ProgressMessage($"Error processing account '{account.Name}' with xml trigger '{docProcess.CurrentFile.FullName}'. Message: {e.Message}", e));
                            break;
                        case TriggerTypes.Script:
                            Progress.Report(new ProgressMessage("Error processing account '" + account.Name + "' with script import. Message: " + e.Message, e));
                            break;
                        default:
                            // An unknown trigger type raises a new exception naming that type, so
                            // no global error mail is sent on this path.
                            throw new Exception("Unhandled trigger type: " + docProcess.AccountSettings.TriggerType.ToString());
                    }
                }

                // Mails the error and then reports failure to the caller.
                BaseImporter.SendGlobalErrorMailOther(e, docProcess, account);

                return false;
            }

            // Reached only after a cancellation has been handled and rolled back.
            return false;
        }

    }
}
