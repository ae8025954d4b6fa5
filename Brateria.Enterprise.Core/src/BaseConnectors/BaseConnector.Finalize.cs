using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Xml;
using Aspose.Email;
using Aspose.Email.Outlook;
using Brateria.Enterprise.Activities.DocReview;
using Brateria.Enterprise.Activities.MailNotification;
using Brateria.Enterprise.Activities.Routing;
using Brateria.Enterprise.Activities.Stuf;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;
using Brateria.Enterprise.Structures;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
///     Class BaseConnector. Base abstract class for implementing concrete connectors
/// </summary>
public abstract partial class BaseConnector : IDisposable
{
    /// <summary>
    ///     Decides whether a rules flow matching failure should be finalized directly or routed through the rules
    ///     flow completion handover.
    /// </summary>
    /// <returns><c>true</c> when rules flow completion error handover was selected.</returns>
    protected bool FinalizeRuleMatchingErrorOrProcess(BaseDocumentProcess docProcess, BaseAccountSettings account,
        Exception ruleMatchingException = null)
    {
        var decision = DecideRuleMatchingErrorHandling(docProcess, account);
        // If the rules flow completion error cannot be selected, the decision stays
        // RunRulesflowCompletionError. The switch below then sends it to the default branch, so it
        // is finalized as no-rule.
        if (decision == RuleMatchingErrorHandlingDecision.RunRulesflowCompletionError &&
            docProcess.TrySelectRulesflowCompletionError(account))
        {
            if (ruleMatchingException != null)
                Progress.Report(new ProgressMessage(
                    "Rules flow completion error handling rule matching exception. Message: " +
                    ruleMatchingException.Message, ruleMatchingException, docProcess));

            Progress.Report(new ProgressMessage("Executing rules flow completion error", docProcess.ProcessId,
                ProgressTypes.Warning));
            // The completion error path finalizes as an error, so the on-error script and the
            // error markers are still applied.
            FinalizeProcess(docProcess, true);
            return true;
        }

        switch (decision)
        {
            case RuleMatchingErrorHandlingDecision.FinalizeApiProcessError:
            case RuleMatchingErrorHandlingDecision.FinalizeWorkflowError:
                // Keep the API/workflow paths explicit at the abstract decision point so their final
                // handling cannot be merged with the no-rule fallback.
                FinalizeProcess(docProcess, true);
                break;
            default:
                FinalizeImportNoRule(docProcess, true);
                break;
        }

        return false;
    }

    /// <summary>
    ///     Converts the rule matching failure into finalization input. Rules flow processes may be routed to the
    ///     rules flow completion error Completion only when their account rules flow has a non-default rules flow
    ///     completion error Completion. Otherwise the normal no-rule or workflow error flow is kept.
    /// </summary>
    internal static RuleMatchingErrorHandlingDecision DecideRuleMatchingErrorHandling(BaseDocumentProcess docProcess,
        BaseAccountSettings account)
    {
        // Public API processes finalize through the regular process error path.
        if (docProcess?.Info?.ObjectType == ImportObjectTypes.FileGroupApi ||
            account?.AccountType == AccountTypes.Api)
            return RuleMatchingErrorHandlingDecision.FinalizeApiProcessError;

        // Rules flow processes run the configured rules flow completion error when the account has one.
        if (docProcess != null && docProcess.InitProcessAction == InitProcessActions.RulesFlow &&
            HasRulesflowCompletionError(account))
            return RuleMatchingErrorHandlingDecision.RunRulesflowCompletionError;

        if (docProcess?.SelectedWorkflow == null)
            return RuleMatchingErrorHandlingDecision.FinalizeNoRuleError;

        return RuleMatchingErrorHandlingDecision.FinalizeWorkflowError;
    }

    private static bool HasRulesflowCompletionError(BaseAccountSettings account)
    {
        // Only a Rulesflow instance can supply the completion error container. Any other rules
        // flow type, or a null account, counts as having none.
        var completionContainer = (account?.Rulesflow as Rulesflow)?.GetCompletionErrorContainer();
        var completion = completionContainer?.ActivitySettings as CompletionSettings;
        return completion != null && !completion.IsDefault;
    }

    /// <summary>
    ///     Completes the inventory failure scope with the last process error when the selected workflow is an
    ///     inventory workflow.
    /// </summary>
    private static void CompleteInventoryFailure(BaseDocumentProcess docProcess)
    {
        // The last recorded exception supplies the diagnostic. Without one, a fixed text is used
        // instead.
        var exception = docProcess.Exceptions?.LastOrDefault()?.Exception;
        if (docProcess.SelectedWorkflow?.WorkflowType == WorkflowType.Inventory)
            docProcess.InventoryFailureScope?.CompleteError(exception == null
                ? "Inventory processing failed before its final Inventory write."
                : Activities.Inventory.Services.InventoryExceptionDiagnostics.Describe(exception));
    }

    /// <summary>
    ///     Collects the licence statistics of a finalized process: its volume is charged to the
    ///     licence file as every suspension charges it, on success and on error alike. An
    ///     exhausted licence fails the process. A test run charges nothing.
    /// </summary>
    protected void FinalizeProcessLicense(BaseDocumentProcess docProcess, bool isError)
    {
        if (IsTest)
            return;

        if (!BaseImporter.BaseSettings.LicenseSettings.IncrementVolumeCounterFile(docProcess))
        {
            throw new Core.Exceptions.OutOfVolumeException("Insufficient license counter");
        }
    }

    /// <summary>
    ///     Finalizes the process and generates the finished state
    /// </summary>
    /// <param name="docProcess"></param>
    /// <param name="isError">Indicator if the process went wrong</param>
    [SupportedOSPlatform("windows")]
    public virtual void FinalizeProcess(BaseDocumentProcess docProcess, bool isError = false)
    {
        // Multi-threaded process finalization must be skipped
        if (docProcess.IsFinalized)
            return;

        // Close the current inventory unit on error
        if (isError) CompleteInventoryFailure(docProcess);

        // Run on-error script before file handling
        if (isError)
            ExecuteScriptErrorActivity(docProcess, true);

        // This runs before IsFinalized is set. If it throws, the process stays unfinalized, and no
        // license, trigger or file handling takes place.
        string resultPath = GenerateProcessResult(docProcess);

        // Mark process as finalized
        docProcess.IsFinalized = true;

        // Collect license statistics
        FinalizeProcessLicense(docProcess, isError);

        // Now set the process info to the given state (imp or err depends on the error status)
        var preventImpFile = docProcess.AccountSettings.PreventImpFile;
        // These flags are read before the API branch but are only used by the file and trigger
        // handling below it.
        var preventErrFile = docProcess.AccountSettings.PreventErrFile;

        // API processes have a custom handling
        if (docProcess.Info.ObjectType == ImportObjectTypes.FileGroupApi)
        {
            // Handle notification mail in case of an error
            if (docProcess.SelectedWorkflow != null && isError)
                SendNotificationMailsError(docProcess);

            if (isError)
            {
                // On the error path at least one entry must be in Exceptions, because First()
                // throws on an empty list.
                ReportDataHandler.LogEndProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess,
                    ActivityStates.Error, ActivityStates.Error,
                    docProcess.Exceptions.First().Exception.Message, false);
                ReportDataHandler.UpdateStateChanged(null,
                    _imp.BaseSettings.DataBaseSettings, docProcess.ProcessId,
                    ActivityStates.Error, -1, 0,
                    docProcess.EntityProcess.LastUpdateTime.Value, DateTime.Now, true,
                    docProcess.Exceptions.First().Exception.Message);

                // When the workflow stores batch states, the stats and the message folder cleanup
                // are skipped on error. The success branch below always runs both.
                if (docProcess.SelectedWorkflow == null || !docProcess.SelectedWorkflow.StoreBatchStates)
                {
                    ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId,
                        _imp.BaseSettings.DataBaseSettings, "",
                        ProcessStates.Error, false);
                    // Clean up the message folder (if needed)
                    docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings?.FolderSettings?.IsNoDeletion ?? false);
                }
            }
            else
            {
                ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId,
                    _imp.BaseSettings.DataBaseSettings, "",
                    ProcessStates.Processed, false, resultPath);
                // Clean up the message folder (if needed)
                docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings?.FolderSettings?.IsNoDeletion ?? false);
            }

            // We don't need a trigger or another files for API processes
            return;
        }

        // The handler field is replaced on each non-API finalization, so the deletion steps below
        // use this process's id.
        _handler = new FileSystemHandler(Progress, Ct, docProcess.ProcessId);
        var bsyFileName = "";
        var processExtId = docProcess.EntityProcess.Id;

        if (docProcess.SelectedWorkflow != null && isError)
            SendNotificationMailsError(docProcess);

        // For non-XML triggers the busy file name is taken from the folder when one is set,
        // otherwise from the file. A file group replaces it per file. File errors are swallowed,
        // so a failure on one group file skips the files after it.
        if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
        {
            if (docProcess.CurrentFile != null)
                bsyFileName = docProcess.CurrentFile.FullName + ".bsy";
            if (docProcess.CurrentFolder != null)
                bsyFileName = docProcess.CurrentFolder.FullName + ".bsy";

            try
            {
                if (docProcess.CurrentFileGroup != null)
                    foreach (var file in docProcess.CurrentFileGroup)
                    {
                        bsyFileName = file.FullName + ".bsy";
                        // The error text is rendered again for each file in the group.
                        ApplyFinalizeBusyState(_handler, bsyFileName, isError, preventImpFile, preventErrFile,
                            BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess), Progress, processExtId,
                            docProcess.AccountSettings.PreventBsyFile);
                    }
                else
                {
                    if (docProcess.Info.ObjectType == ImportObjectTypes.FileGroupApi)
                    {
                        if (isError)
                            ReportDataHandler.UpdateStateChanged(null,
                                _imp.BaseSettings.DataBaseSettings, docProcess.ProcessId,
                                ActivityStates.Error, 0, 0, DateTime.Now, DateTime.Now, true,
                                docProcess.Exceptions.First().Exception.Message);
                        return;
                    }

                    ApplyFinalizeBusyState(_handler, bsyFileName, isError, preventImpFile, preventErrFile,
                        BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess), Progress, processExtId,
                        docProcess.AccountSettings.PreventBsyFile);
                }
            }
            catch (Exception)
            {
                // Ignore any file errors here, could be locked
            }
        }
        else
        {
            Progress.Report(new ProgressMessage("Updating trigger file", processExtId, ProgressTypes.Warning));
            // Trigger file contents need to specific to finalize file because this could contain the error message
            var fileTrigger = docProcess.AccountSettings.Trigger as TriggerFileXml;
            var retryCount = 0;
            // retry maximum of 3 times
            while (true)
            {
                try
                {
                    // On error, the error text is written into the trigger XML while the .bsy file
                    // is held exclusively. Only after that is it renamed. On success the file is
                    // only renamed.
                    if (isError)
                    {
                        // We need to this before finalize
                        using (var stream = new FileStream(docProcess.CurrentFile.FullName + ".bsy",
                                   FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            XmlDocument doc = new();
                            doc.Load(stream);
                            // Without an error XPath, the trigger XML is rewritten unchanged
                            // before it is renamed to .err.
                            if (!string.IsNullOrWhiteSpace(fileTrigger.XPathErrorAttribute))
                            {
                                var errorNode = doc.SelectSingleNode(fileTrigger.XPathErrorAttribute);
                                if (errorNode == null)
                                {
                                    // The error XPath is split into a parent path and an attribute
                                    // name. For example, "/Trigger/Job/@Error" gives the parent
                                    // "/Trigger/Job" and the attribute "Error". This assumes the
                                    // last "/" comes before the "@".
                                    var xPath = fileTrigger.XPathErrorAttribute.Substring(0,
                                        fileTrigger.XPathErrorAttribute.LastIndexOf("/"));
                                    var node = doc.SelectSingleNode(xPath) ??
                                               throw new Exception("Error node " + xPath +
                                                                   " does not exist in the trigger file");
                                    if (isError)
                                        ((XmlElement)node).SetAttribute(
                                            fileTrigger.XPathErrorAttribute.Substring(
                                                fileTrigger.XPathErrorAttribute.IndexOf("@") + 1),
                                            BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess));
                                }
                                else
                                {
                                    errorNode.Value = isError
                                        ? BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess)
                                        : "";
                                }
                            }

                            // Truncate before saving so that a shorter XML document leaves none of
                            // the old bytes behind. The position must be reset to 0 because the
                            // load left it at the end of the file.
                            stream.SetLength(0);
                            stream.Flush();
                            stream.Position = 0;
                            doc.Save(stream);
                        }

                        if (preventErrFile)
                        {
                            if (!docProcess.AccountSettings.PreventBsyFile)
                                Progress.Report(new ProgressMessage("Removing 'bsy' state", processExtId));
                            // With PreventErrFile the trigger file goes back to its original name,
                            // which drops the error marker. For example, "a.xml.bsy" becomes
                            // "a.xml" instead of "a.xml.err".
                            File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName);
                        }
                        else
                        {
                            File.Move(docProcess.CurrentFile.FullName + ".bsy",
                                docProcess.CurrentFile.FullName + ".err");
                        }
                    }
                    else if (preventImpFile)
                    {
                        if (!docProcess.AccountSettings.PreventBsyFile)
                            Progress.Report(new ProgressMessage("Removing 'bsy' state", processExtId));
                        File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName);
                    }
                    else
                    {
                        File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName + ".imp");
                    }
                }
                catch (Exception e)
                {
                    // Only sharing and lock violations (Win32 codes 32 and 33, taken from the low
                    // 16 bits of the HRESULT) are retried. There are at most 3 retries of 200 ms
                    // each, so 4 attempts in all. Any other failure is rethrown at once.
                    var errorCode = Marshal.GetHRForException(e) & 0xFFFF;

                    if (errorCode == 32 || errorCode == 33)
                    {
                        if (retryCount < 3)
                        {
                            Thread.Sleep(200);
                            retryCount++;
                            continue;
                        }

                        throw;
                    }

                    throw;
                }

                break;
            }
        }

        // `as` binds tighter than ??. The workflow's active completion is used first. Without a
        // workflow, the execution container's settings are used only when they are
        // CompletionSettings; otherwise the value is null and nothing is deleted.
        var compSettings = docProcess.SelectedWorkflow?.ActiveCompletionSettings ??
                           docProcess.AccountSettings.SelectedExecutionContainer.ActivitySettings as CompletionSettings;

        if (compSettings != null && !compSettings.IsDefault)
        {
            var fl = compSettings.FinalizeLogicMail;
            if (docProcess.Info.ObjectType != ImportObjectTypes.Ews)
                fl = compSettings.FinalizeLogicFile;

            // && binds tighter than ||, so !isError applies only to the two on-success values. The
            // "Always" values delete on error as well.
            if (fl == FinalizeLogic.DeleteAlways || fl == FinalizeLogic.PermDeleteAlways ||
                (fl == FinalizeLogic.DeleteSuccessOnly ||
                 fl == FinalizeLogic.PermDeleteSuccessOnly) && !isError)
            {
                if (docProcess.AccountSettings.TriggerType != TriggerTypes.TriggerXml)
                {
                    // CurrentFile can be null for tasks that start in the middle of the standard flow
                    // and that have no other input to a specify one, e.g. using the [{SZ6OsiId=123}]
                    // or [{FilePath=c:\temp1\test.txt}] in a trigger file or process attributes.
                    if (docProcess.CurrentFile != null)
                    {
                        // Path used to detect empty parent folders
                        var oldParentFolderPath = Directory.GetParent(docProcess.CurrentFile.FullName);

                        Progress.Report(new ProgressMessage(
                            "Deleting file from folder: " + docProcess.CurrentFile.FullName, processExtId));
                        File.Delete(docProcess.CurrentFile.FullName);
                        // The state files are cleared for the last busy name chosen above. When a
                        // folder is also set, that name is the folder's.
                        _handler.ClearStateFiles(bsyFileName);

                        // Mark the document as deleted, so we don't copy them to another folders
                        docProcess.ObjectDeleted = true;

                        // If selected and the parent folder is empty, delete it
                        if (docProcess.AccountSettings.RemoveEmptyParentFolder
                            && oldParentFolderPath.GetFileSystemInfos().Length == 0
                            && !docProcess.AccountSettings.HostName.Equals(oldParentFolderPath.FullName))
                            oldParentFolderPath.Delete();
                    }
                    if (docProcess.CurrentFolder != null)
                    {
                        Progress.Report(new ProgressMessage(
                            "Deleting folder: " + docProcess.CurrentFolder.FullName, processExtId));
                        // A folder with subfolders is kept and reported as an error. ObjectDeleted
                        // stays false, so later steps still treat the object as present.
                        if (Directory.EnumerateDirectories(docProcess.CurrentFolder.FullName).Count() != 0)
                        {
                            var msg =
                                $"Folder '{docProcess.CurrentFolder.FullName}' contains subfolders and will not be deleted";
                            Progress.Report(new ProgressMessage(msg, new Exception(msg), docProcess, true));
                        }
                        else
                        {
                            // ObjectDeleted is set only after the folder delete succeeds, so a
                            // failed delete leaves the object marked as present.
                            _handler.DeleteFolder(docProcess.CurrentFolder.FullName);
                            _handler.ClearStateFiles(bsyFileName);
                            // Mark the document as deleted, so we don't copy them to another folders
                            docProcess.ObjectDeleted = true;
                        }
                    }

                    if (docProcess.CurrentFileGroup != null)
                        foreach (var file in docProcess.CurrentFileGroup)
                        {
                            Progress.Report(new ProgressMessage(
                                "Deleting file from group: " + file.FullName, processExtId));
                            // The group's .imp or .err marker is deleted as well. File.Delete does
                            // not throw when the file is missing.
                            File.Delete(file.FullName);
                            if (isError)
                                File.Delete(file.FullName + ".err");
                            else
                                File.Delete(file.FullName + ".imp");
                            // Mark the document as deleted, so we don't copy them to another folders
                            docProcess.ObjectDeleted = true;
                        }
                }
                else
                {
                    // For XML triggers the marker file is deleted first, followed by each original
                    // imported file. Names without an extension are skipped so that EmailProcessor
                    // entries stay untouched.
                    var oldParentFolderPath = Directory.GetParent(docProcess.CurrentFile.FullName +
                                                                  (isError ? ".err" : ".imp"));
                    Progress.Report(new ProgressMessage("Deleting imported files", processExtId));
                    File.Delete(docProcess.CurrentFile.FullName + (isError ? ".err" : ".imp"));
                    foreach (var cFile in docProcess.OriginalImportedFiles)
                        // To support the EmailProcessor, we need to check if a file extension is present
                        if (!string.IsNullOrEmpty(Path.GetExtension(cFile.OriginalFileName)))
                            File.Delete(cFile.OriginalFileName);

                    // ObjectDeleted is set even when none of the imported files had an extension
                    // to delete.
                    docProcess.ObjectDeleted = true;

                    // If selected and the parent folder is empty, delete it
                    if (docProcess.AccountSettings.RemoveEmptyParentFolder
                        && oldParentFolderPath.GetFileSystemInfos().Length == 0
                        && !docProcess.AccountSettings.HostName.Equals(oldParentFolderPath.FullName))
                        oldParentFolderPath.Delete();
                }
            }
        }

        // Log the stats of the process (an error batch as Error, as the API branch above logs it)
        ReportDataHandler.LogProcessStats(null, docProcess, docProcess.ProcessId,
            _imp.BaseSettings.DataBaseSettings, "",
            isError ? ProcessStates.Error : ProcessStates.Processed, false, resultPath);

        // Clean up the message folder (if needed)
        if (!(docProcess.Info.ObjectType == ImportObjectTypes.FileGroupApi && isError))
            docProcess.DeleteMsgFolder(IsTest, BaseImporter.BaseSettings?.FolderSettings?.IsNoDeletion ?? false);
    }

    /// <summary>
    ///     Applies the success or error marker selected by the account finalize-logic boolean settings.
    ///     PreventImpFile removes the bsy state instead of creating an <c>.imp</c> file on success.
    ///     PreventErrFile removes the bsy state instead of creating an <c>.err</c> file on error.
    ///     PreventBsyFile may suppress only the "Removing 'bsy' state" progress message.
    /// </summary>
    internal static void ApplyFinalizeBusyState(BaseHandler handler, string bsyFileName, bool isError,
        bool preventImpFile, bool preventErrFile, string errorText, IProgress<ProgressMessage> progress, int processId,
        bool preventBsyFile = false)
    {
        // On success the .bsy file is renamed. For example, "c:\in\a.pdf.bsy" becomes
        // "c:\in\a.pdf.imp". File.Move throws if that .imp already exists.
        if (!isError)
        {
            if (preventImpFile)
            {
                // imp file creation is prevented for successful finalization.
                if (!preventBsyFile)
                    progress.Report(new ProgressMessage("Removing 'bsy' state", processId));
                File.Delete(bsyFileName);
                return;
            }

            progress.Report(new ProgressMessage("Setting 'bsy' state to 'imp'", processId));
            File.Move(bsyFileName, Path.ChangeExtension(bsyFileName, "imp"));
            return;
        }

        if (preventErrFile)
        {
            // err file creation is prevented for failed finalization.
            if (!preventBsyFile)
                progress.Report(new ProgressMessage("Removing 'bsy' state", processId));
            File.Delete(bsyFileName);
            return;
        }

        // On error a new .err file holding the error text is written, and only then is the .bsy
        // file removed. If writing the .err file fails, the .bsy file is kept.
        progress.Report(new ProgressMessage("Setting 'bsy' state to 'err'", processId));
        handler.GenerateErrFile(Path.ChangeExtension(bsyFileName, "err"), errorText);
        File.Delete(bsyFileName);
    }

    /// <summary>
    ///     Generates a ZIP file from the original process folder at source and returns the full path of the generated ZIP file.
    /// </summary>
    /// <returns>Path of the ZIP file if generated; null if not.</returns>
    protected string GenerateProcessResult(BaseDocumentProcess docProcess)
    {
        try
        {
            var processResultPath = docProcess.SelectedWorkflow?.ProcessResultPath;

            // A result zip is only built for processes without an external process id. The source
            // folder is ProcessResultPath\ProcessId.
            if (!string.IsNullOrWhiteSpace(processResultPath) &&
                string.IsNullOrEmpty(docProcess.ProcessIdExternal))
            {
                string sourcePath = Path.Combine(processResultPath, docProcess.ProcessId.ToString());

                if (Directory.Exists(sourcePath))
                {
                    // The braces in this format are copied literally. ProcessId 42 gives
                    // "Result_{00000042}.zip".
                    string destinationPath = Path.Combine(processResultPath,
                        "Result_" + docProcess.ProcessId.ToString("{00000000}") + ".zip");

                    Progress.Report(new ProgressMessage("Generating process result zip: " + destinationPath,
                        docProcess.ProcessId));

                    // Create and open the ZIP file for writing
                    using (FileStream zipToOpen = new(destinationPath, FileMode.Create))
                    using (ZipArchive archive = new(zipToOpen, ZipArchiveMode.Create, false, Encoding.UTF8))
                    {
                        // Enumerate files in the directory recursively
                        foreach (string filePath in Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories))
                        {
                            var file = new FileInfo(filePath);
                            // 4294967296 is 2^32 bytes. Larger files only produce a warning and
                            // are still added to the archive.
                            if (file.Length > 4294967296) // 4 GB
                                Progress.Report(new ProgressMessage(
                                    "Warning: File '" + filePath +
                                    "' exceeds 4 GB and may cause compatibility issues.",
                                    docProcess.ProcessId, ProgressTypes.Warning));

                            // Preserve folder structure within the ZIP relative to source folder
                            string entryName = Path.GetRelativePath(sourcePath, filePath);

                            ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);

                            // Open the file for reading and copy its content into the ZIP entry
                            using (Stream entryStream = entry.Open())
                            using (FileStream fileStream = File.OpenRead(filePath))
                            {
                                fileStream.CopyTo(entryStream);
                            }
                        }
                    }

                    // Clean up after the zip compression operation
                    try
                    {
                        Progress.Report(new ProgressMessage(
                            "Removing temporary process result folder: " + sourcePath,
                            docProcess.ProcessId));

                        // Delete all leftover data in the Process Result folder
                        Directory.Delete(sourcePath, true);
                    }
                    catch (Exception ex)
                    {
                        // A failure to remove the source folder is only reported. The zip path is
                        // still returned.
                        Progress.Report(new ProgressMessage(
                            "Error removing process result folder: " + ex.Message, docProcess.ProcessId,
                            ProgressTypes.Error));
                    }

                    return destinationPath;
                }

                // A configured result path whose process folder is missing counts as an error. The
                // outer catch reports it and rethrows it.
                throw new Exception("ProcessResultPath '" + sourcePath +
                                    "' was specified but cannot be found");
            }

            return null;
        }
        catch (Exception ex)
        {
            // Log as error in docproc
            Progress.Report(new ProgressMessage("Error generating process result: " + ex.Message,
                docProcess.ProcessId,
                ProgressTypes.Error));
            throw new Exception("Error generating process result: " + ex.Message);
        }
    }

    /// <summary>
    ///     Finalizes a process of type NoRule. This document will not be processed with a workflow
    /// </summary>
    /// <param name="docProcess">Process object</param>
    /// <param name="isError">Indicator if the process went wrong</param>
    public void FinalizeImportNoRule(BaseDocumentProcess docProcess, bool isError)
    {
        var handler = new FileSystemHandler(Progress, Ct, docProcess.ProcessId);
        var processExtId = docProcess.EntityProcess.Id;
        var preventImpFile = docProcess.AccountSettings.PreventImpFile;
        var preventErrFile = docProcess.AccountSettings.PreventErrFile;
        var errorText = BaseFieldPop.ConvertText("{CEErrorMessage}", docProcess);

        var bsyFileName = "";
        if (docProcess.CurrentFile != null)
            bsyFileName = docProcess.CurrentFile.FullName + ".bsy";
        if (docProcess.CurrentFolder != null)
            bsyFileName = docProcess.CurrentFolder.FullName + ".bsy";

        try
        {
            if (docProcess.CurrentFileGroup != null)
            {
                foreach (var file in docProcess.CurrentFileGroup)
                {
                    bsyFileName = file.FullName + ".bsy";

                    // On success, group files are finalized only when their .bsy file still
                    // exists. On error, the state change is applied without that check.
                    if (!isError)
                    {
                        if (File.Exists(bsyFileName))
                            ApplyFinalizeBusyState(handler, bsyFileName, isError, preventImpFile, preventErrFile, errorText, Progress, processExtId);
                    }
                    else
                    {
                        ApplyFinalizeBusyState(handler, bsyFileName, isError, preventImpFile, preventErrFile, errorText, Progress, processExtId);
                    }
                }
            }
            else
            {
                if (!isError)
                {
                    // The bsy state may already have been consumed; only finalize when it still exists.
                    if (File.Exists(bsyFileName))
                        ApplyFinalizeBusyState(handler, bsyFileName, isError, preventImpFile, preventErrFile, errorText, Progress, processExtId);
                }
                else if (docProcess.AccountSettings.TriggerType == TriggerTypes.TriggerXml)
                {
                    // The error attribute is normalized to "0" before the trigger file is renamed.
                    // It needs exclusive access to the .bsy file, which the rename would give up.
                    UpdateNoRuleTriggerXmlErrorAttribute(bsyFileName, docProcess);

                    if (preventErrFile)
                    {
                        if (!docProcess.AccountSettings.PreventBsyFile)
                            Progress.Report(new ProgressMessage("Removing 'bsy' state", processExtId));
                        // This move needs CurrentFile. If it is null, the exception is swallowed
                        // by the catch below and the .bsy file stays as it is.
                        File.Move(bsyFileName, docProcess.CurrentFile.FullName);
                    }
                    else
                    {
                        Progress.Report(new ProgressMessage("Setting 'bsy' state to 'err'", processExtId));
                        // ChangeExtension keeps the original name part. "a.xml.bsy" becomes
                        // "a.xml.err".
                        File.Move(bsyFileName, Path.ChangeExtension(bsyFileName, ".err"));
                    }
                }
                else
                {
                    ApplyFinalizeBusyState(handler, bsyFileName, isError, preventImpFile, preventErrFile, errorText, Progress, processExtId);
                }
            }
        }
        catch (Exception)
        {
            // Ignore any file errors here, could be locked
        }
    }

    private void UpdateNoRuleTriggerXmlErrorAttribute(string triggerFileName, BaseDocumentProcess docProcess)
    {
        try
        {
            // BRATERIA-284/BRATERIA-621: no-rule finalization must leave downstream watchers with a
            // trigger XML value of "0". An explicit error-node value is normalized when present;
            // the existing null-node fallback is retained for existing trigger files.
            var xPathErrorAttribute = (docProcess.AccountSettings.Trigger as TriggerFileXml).XPathErrorAttribute;

            using var stream = new FileStream(triggerFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var doc = new XmlDocument();
            doc.Load(stream);

            // A null XPath or a trigger that is not TriggerFileXml throws here. The outer catch
            // swallows it, and the file is left unwritten.
            var errorNode = doc.SelectSingleNode(xPathErrorAttribute);
            if (errorNode == null)
            {
                try
                {
                    var xPath = xPathErrorAttribute.Substring(0, xPathErrorAttribute.LastIndexOf("/"));
                    var node = doc.SelectSingleNode(xPath) ??
                               throw new Exception("Error node '" + xPath + "' does not exist in the trigger file");

                    ((XmlElement)node).SetAttribute(xPathErrorAttribute.Substring(xPathErrorAttribute.IndexOf("@") + 1), "0");
                }
                catch (Exception)
                {
                    // If the parent node cannot be resolved, this is only reported, with process
                    // id 0. The document is still saved back unchanged.
                    var msg = "Error node '" + xPathErrorAttribute + "' does not exist in the trigger file";
                    Progress.Report(new ProgressMessage(msg, 0));
                }
            }
            else
            {
                errorNode.Value = "0";
            }

            stream.SetLength(0);
            stream.Flush();
            stream.Position = 0;
            doc.Save(stream);
        }
        catch (Exception)
        {
            // Ignore any file errors here, could be locked
        }
    }

    /// <summary>
    /// Checks whether file is locked
    /// using IOException with error code is the only reliable way to detect a locked file. 
    /// Other methods involving FileStream or FileInfo "Length" work in most cases but are not reliable in all cases. 
    /// Using exception name like UnauthorizedAccessException can indicate a locked file but that may not be always true.
    /// </summary>
    /// <param name="filePath"></param>
    /// <returns></returns>
    public bool IsFileLocked(string filePath)
    {
        try
        {
            // File.Open with FileMode.Open asks for read/write access with no sharing, so any
            // other open handle makes the call fail.
            using (File.Open(filePath, FileMode.Open))
            {
            }
        }
        catch (IOException ex)
        {
            // Only sharing and lock violations count as locked. A missing file is also an
            // IOException, but with another code, so it returns false. UnauthorizedAccessException
            // is not caught.
            var errorCode = Marshal.GetHRForException(ex) & 0xFFFF;
            return errorCode == 32 || errorCode == 33;
        }

        return false;
    }

    protected string RemoveInvalidPathChars(string s, bool keepBackSlash)
    {
        var result = "";
        var c = Path.GetInvalidFileNameChars();
        if (!string.IsNullOrEmpty(s))
            foreach (var chr in s)
            {
                if (c.Contains(chr))
                {
                    // Backslash and colon are kept only when keepBackSlash is set. For example,
                    // "C:\a?b" gives "C:\ab" when it is true and "Cab" when it is false. Null or
                    // empty input returns "".
                    if (chr.Equals('\\') || chr.Equals(':'))
                    {
                        if (!keepBackSlash) continue;
                    }
                    else
                    {
                        continue;
                    }
                }

                result += chr;
            }

        return result;
    }

    protected string SaveMessageFileEmbedded(MailMessage msg, BaseDocumentProcess docProcess, string path)
    {
        var file = "";
        var processExtId = docProcess.EntityProcess.Id;
        // SelectedWorkflow must be set, because the save format comes from its content settings.
        var contentSettings = docProcess.SelectedWorkflow.ContentSettings;
        switch (contentSettings.MessageSaveFormat)
        {
            case MessageSaveFormats.EML:
                // Save EML format
                // Embedded messages are not supported properly, so save in EML first.
                Progress.Report(new ProgressMessage("Saving embedded message as EML", processExtId, ProgressTypes.Warning));
                EmlSaveOptions embEOpts = new(MailMessageSaveType.EmlFormat)
                {
                    PreserveSignedContent = true,
                    PreserveEmbeddedMessageFormat = true
                };
                SaveMessageToPath(msg, embEOpts, path);
                file = path + ".eml";
                break;
            case MessageSaveFormats.MSG:
                Progress.Report(new ProgressMessage("Saving embedded message as MSG", processExtId, ProgressTypes.Warning));
                try
                {
                    // The MSG name is assigned before saving, so the fallback below must overwrite
                    // it with the .eml name that was actually written.
                    file = path + ".msg";
                    MsgSaveOptions embMOpts = new(MailMessageSaveType.OutlookMessageFormatUnicode)
                    {
                        PreserveOriginalDates = true,
                        PreserveSignature = true
                    };
                    SaveMessageToPath(msg, embMOpts, path);
                }
                catch (Exception ex)
                {
                    // Hack to avoid "missingATTACH_DAR_STATUS_FLAGS" exception
                    Progress.Report(new ProgressMessage(
                        "Error saving embedded message as MSG... Attempting save as EML", ex, false, processExtId));
                    EmlSaveOptions fallbackOpts = new(MailMessageSaveType.EmlFormat)
                    {
                        PreserveSignedContent = true,
                        PreserveEmbeddedMessageFormat = true
                    };
                    SaveMessageToPath(msg, fallbackOpts, path);
                    file = path + ".eml";
                }

                break;
            case MessageSaveFormats.MHTML:
                Progress.Report(new ProgressMessage("Saving embedded message as MHTML", processExtId, ProgressTypes.Warning));
                var embMhtOpts = new MhtSaveOptions { MailMessageSaveType = MailMessageSaveType.MHtmlFormat, PreserveOriginalBoundaries = true, PreserveOriginalDate = true };
                SaveMessageToPath(msg, embMhtOpts, path);
                file = path + ".mhtml";
                break;
        }

        // An unknown save format writes nothing and returns "".
        return file;
    }
}
