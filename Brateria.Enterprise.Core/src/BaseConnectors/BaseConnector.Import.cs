/*
 * Runs one import poll for a file system account. A FileSystemHandler is created and connected,
 * the account's HostName is split into root folders, and each root is listed according to the
 * trigger type and the structure type. Each listed batch (script result, trigger file, folder or
 * file) goes to its matching Process method, and those returning true are counted. One import
 * counter spans all root folders, so the per-poll limit and the cancellation check in
 * CanImportMore stop the whole poll, not just the current root.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    public abstract partial class BaseConnector : IDisposable
    {
        /// <summary>
        /// Runs the workflow of a new batch from its first activity.
        /// </summary>
        protected bool ProcessWorkflow(FileConverter fileConverter, BaseDocumentProcess docProcess, BaseConnector conn)
        {
            // The three flags (false) and ProcessStates.Unknown are passed unchanged to the full
            // overload.
            return ProcessWorkflow(fileConverter, docProcess, conn, false, false, false, ProcessStates.Unknown);
        }

        /// <summary>
        /// Imports what the file system account offers this poll: the files or folders its trigger
        /// marks as ready in each import root folder (HostName, several separated by "||"), each as
        /// one batch. At most MaxImportsPerPolling objects are taken (0: all). Returns the number of
        /// batches that went into rule matching or were queued for it.
        /// </summary>
        [SupportedOSPlatform("windows")]
        public int Import(BaseAccountSettings account, bool includeRuleMatching, string testWrkFolder, List<ImportedObject> corruptedImports)
        {
            // A new handler replaces _handler on each call and is connected before any listing.
            _handler = new FileSystemHandler(Progress, Ct, 0);
            _handler.Connect(account);

            var processedCount = 0;
            var importedCount = 0;
            // Example: "D:\in || ||E:\in" gives two roots. A blank HostName gives one root of that
            // value, or "" when null. A HostName of separators only gives no roots, and the method
            // returns 0.
            var rootFolders = string.IsNullOrWhiteSpace(account.HostName)
                ? new[] { account.HostName ?? "" }
                : account.HostName.Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            foreach (var rootFolder in rootFolders)
            {
                switch (account.TriggerType)
                {
                    case TriggerTypes.Script:
                        {
                            // The cast requires the account's Trigger to be a TriggerScript, or it
                            // throws InvalidCastException.
                            var batches = _handler.ListFilesByScript(account, rootFolder, ((TriggerScript)account.Trigger).ScriptClass, IsTest);
                            for (var i = 0; i < batches.Count; i++)
                            {
                                // The post-increment passes the count before this batch, so with a
                                // limit of 2 the third batch is refused. The early return also
                                // skips any later root folders. Batches that are not processed
                                // still count toward the limit.
                                if (!CanImportMore(account, importedCount++))
                                {
                                    return processedCount;
                                }

                                if (ProcessTriggerScript(batches[i], account, i, includeRuleMatching, Ct, testWrkFolder, batches.Count))
                                {
                                    processedCount++;
                                }
                            }

                            break;
                        }

                    case TriggerTypes.TriggerXml:
                        {
                            // The cast requires the account's Trigger to be a TriggerFileXml.
                            var triggerFiles = _handler.ListFilesByTriggerXml(account, rootFolder, ((TriggerFileXml)account.Trigger).TriggerFilePattern, IsTest);
                            for (var i = 0; i < triggerFiles.Count; i++)
                            {
                                if (!CanImportMore(account, importedCount++))
                                {
                                    return processedCount;
                                }

                                if (ProcessTriggerXml(triggerFiles[i], account, i, includeRuleMatching, Ct, testWrkFolder, triggerFiles.Count))
                                {
                                    processedCount++;
                                }
                            }

                            break;
                        }

                    default:
                        {
                            // Every other trigger type lands here. TriggerSimple uses its own
                            // listing, and each remaining type lists by date modified.
                            if (account.StructureType == StructureTypes.FolderAsObject)
                            {
                                var folders = account.TriggerType == TriggerTypes.TriggerSimple
                                    ? _handler.ListFoldersByTriggerSimple(account, rootFolder)
                                    : _handler.ListFoldersByDateModified(account, rootFolder);
                                for (var i = 0; i < folders.Count; i++)
                                {
                                    if (!CanImportMore(account, importedCount++))
                                    {
                                        return processedCount;
                                    }

                                    // Unlike the other branches, ProcessFolder is not given the
                                    // total count.
                                    if (ProcessFolder(folders[i], account, i, includeRuleMatching, Ct, testWrkFolder))
                                    {
                                        processedCount++;
                                    }
                                }
                            }
                            else
                            {
                                var files = account.TriggerType == TriggerTypes.TriggerSimple
                                    ? _handler.ListFilesByTriggerSimple(account, rootFolder)
                                    : _handler.ListFilesByDateModified(account, rootFolder);
                                for (var i = 0; i < files.Count; i++)
                                {
                                    if (!CanImportMore(account, importedCount++))
                                    {
                                        return processedCount;
                                    }

                                    if (ProcessFile(files[i], account, i, includeRuleMatching, Ct, testWrkFolder, files.Count))
                                    {
                                        processedCount++;
                                    }
                                }
                            }

                            break;
                        }
                }
            }

            return processedCount;
        }

        /// <summary>
        /// False once the poll is cancelled or the account's import limit is reached.
        /// </summary>
        private bool CanImportMore(BaseAccountSettings account, int importedCount)
        {
            // Cancellation is checked before the limit. Its message is reported at most once per
            // Import call, since the false return ends the poll.
            if (Ct.IsCancellationRequested)
            {
                Progress.Report(new ProgressMessage("Application was stopped! No further files will be imported", 0, ProgressTypes.Message));
                return false;
            }

            // Example: a limit of 3 admits counts 0, 1 and 2, while a limit of 0 or below admits
            // everything.
            return account.MaxImportsPerPolling <= 0 || importedCount < account.MaxImportsPerPolling;
        }
    }
}
