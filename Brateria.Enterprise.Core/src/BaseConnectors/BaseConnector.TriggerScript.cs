/*
 * Turns a script trigger batch of documents and files into an ImportInfo with WorkflowDocument
 * children, reads XML trigger files into document lists and batch fields, and rolls back a started
 * process. ProcessTriggerScript first validates the batch. In test mode it optionally copies files
 * and runs rule matching at once. In normal mode it logs the object to the database, marks files
 * busy, copies each file into the process working folder, checks license volume, and then either
 * runs rule matching or stores it as pending. Cancellation ends in RollBackProcess, which undoes
 * busy markers by trigger type, removes the database record and resets API import folders; other
 * failures are recorded on the shared BaseDocumentProcess and passed to
 * FinalizeRuleMatchingErrorOrProcess.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Xml;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Triggers;
using Brateria.Enterprise.Scripting.Objects;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    /// <summary>
    /// UMP : UMP importer base class. Implements all routing functions needed to record successfully processed message and detect errors occured during the processing.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public abstract partial class BaseConnector : IDisposable
    {
        /// <summary>
        /// Processes and imports a script trigger batch and moves given SCFileImportBatch as UmpWorkflowDocument to processed (ruleMatched) items
        /// </summary>
        /// <param name="batch"></param>
        /// <param name="account"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        [SupportedOSPlatform("windows")]
        public bool ProcessTriggerScript(SCFileImportBatch batch, BaseAccountSettings account,
            int indexInCollection, bool includeRuleMatching, CancellationToken ct, string testWrkFolder, int fileCount)
        {
            // An empty batch returns false before anything is logged to the database or marked
            // busy, so nothing needs undoing.
            if (!batch.Documents.Any())
                {
                Progress.Report(new ProgressMessage("Batch has no documents and will be ignored", 0, ProgressTypes.Warning));
                return false;
            }

            // Prevent ConvertBatch from trying to process a batch where at least one file is already gone
            var missingFile = batch.Documents.SelectMany(doc => doc.Files ?? new System.Collections.Generic.List<string>())
                .FirstOrDefault(fileName => string.IsNullOrWhiteSpace(fileName) || !System.IO.File.Exists(fileName));

            // A blank or nonexistent path anywhere in the batch rejects the whole batch, and this
            // happens before any busy markers or database entries exist.
            if (missingFile != null)
            {
                Progress.Report(new ProgressMessage("Batch file no longer exists and prevents the script batch from being processed: " + missingFile, 0, ProgressTypes.Warning));
                return false;
            }

            // Created early so the catch handlers always have a process object; both the test and
            // the normal branch later replace it with a fuller instance.
            var docProcess = new Core.Settings.BaseDocumentProcess
            {
                IndexInMessageCollection = indexInCollection,
                AccountSettings = account
            };

            // Flattens every file of every document into one list; two documents with two files
            // and one file give three entries. It becomes CurrentFileGroup so that rollback can
            // find each file's .bsy marker.
            var filesToProcess = new List<Core.Handlers.CEFileInfo>();
            foreach (var doc in batch.Documents)
            {
                foreach (var f in doc.Files)
                {
                    filesToProcess.Add(new Core.Handlers.CEFileInfo(f));
                }
            }

            try
            {
                //check if application was stopped
                if (ct.IsCancellationRequested)
                {
                    Progress.Report(new ProgressMessage("Application was stopped! No further processing will be started. Files in progress will be finished...", 0, ProgressTypes.Normal));
                    return false;
                }

                // Both dates come from the creation time of the first file of the first document.
                // MessageID is a new GUID on each call, so repeated runs of the same batch get
                // different IDs.
                var importInfo = new ImportInfo(ImportObjectTypes.FileGroupScript)
                {
                    Subject = batch.Description,
                    FolderNameFull = batch.Documents.First().Files.First(),
                    DateCreated = new FileInfo(batch.Documents.First().Files.First()).CreationTime,
                    DateReceived = new FileInfo(batch.Documents.First().Files.First()).CreationTime,
                    MessageID = Guid.NewGuid().ToString()
                };

                // Sanitised with the second argument false and used only when the description is
                // non-blank; otherwise FolderNameFull keeps the first file path set above.
                var folderNameString= RemoveInvalidPathChars(batch.Description,false);
                //Add batch description with correct var name
                if (!string.IsNullOrWhiteSpace(batch.Description))
                {
                    importInfo.FolderNameFull=folderNameString;
                    importInfo.FolderName=folderNameString;
                }

                // Taken before the test/normal split, so the download timings recorded later
                // measure from this point.
                var startProcessTime = DateTime.Now;

                // Test mode never logs to the database and never marks files busy. It builds the
                // ImportInfo, optionally runs rule matching, and hands the result back as a
                // progress object.
                if (IsTest)
                {
                    // ReSharper disable once UseObjectOrCollectionInitializer
                    docProcess = new Core.Settings.BaseDocumentProcess
                    {
                        IndexInMessageCollection = indexInCollection,
                        ImportBatchFields = batch.ImportFields
                            .Select(p => new ImportField(p.Name, p.Value))
                            .ToList()
                    };
                    importInfo.ImportFields = docProcess.ImportBatchFields;

                    if (includeRuleMatching)
                    {
                        // Each test run gets its own working folder, keyed by a timestamp to the
                        // second and the collection index.
                        docProcess.GenerateWorkingFolder(testWrkFolder, DateTime.Now.ToString("yyyyMMddHHmmss"), indexInCollection.ToString());

                        // The counter is shared by all documents, so copied files are numbered 1,
                        // 2, 3 through the whole batch instead of restarting for each document.
                        var id = 0;
                        foreach (var doc in batch.Documents)
                        {
                            var attachments = new List<Medium>();
                            foreach (var item in doc.Files)
                            {
                                id++;
                                // The extension comes from the sanitised path, and a file without
                                // one gets ".none"; an extensionless third file is copied as
                                // "3.none".
                                var extension = Path.GetExtension(RemoveInvalidPathChars(item));

                                if (string.IsNullOrEmpty(extension))
                                {
                                    extension = ".none";
                                }
                                var filenameConv = Path.Combine(docProcess.AttachmentWorkingFolder, id + extension);
                                _handler.DownloadFile(new Core.Handlers.CEFileInfo(item), filenameConv);
                                attachments.Add(new Medium(filenameConv));
                            }
                            // The name joins the plain file names with '|', so "C:\in\a.pdf" and
                            // "C:\in\b.tif" give "a.pdf|b.tif". Because of attachments[0], each
                            // document needs at least one file.
                            var document = new WorkflowDocument(string.Join('|', doc.Files.Select(p => Path.GetFileName(p))), attachments[0])
                            {
                                ImportFields = doc.ImportFields.Select(p => new ImportField(p.Name, p.Value)).ToList(),
                                DocumentId = doc.ExternalDocumentIdGuid ?? Guid.NewGuid(),
                                DocumentIdExternalInt = doc.ExternalDocumentIdInt,
                                Media = attachments
                            };
                            // The ORF file is optional. A load failure only raises a warning and
                            // recognition continues as configured, but cancellation still
                            // propagates to the outer handlers.
                            if (!string.IsNullOrWhiteSpace(doc.OrfFileName))
                            {
                                try
                                {
                                    InventoryOrf.Load(document, doc.OrfFileName, doc.Files);
                                }
                                catch (Exception orfEx) when (orfEx is not OperationCanceledException)
                                {
                                    Progress.Report(new ProgressMessage(
                                        $"Inventory OCR could not be loaded for document {doc.ExternalDocumentIdInt}: {orfEx.Message}. Continuing with configured OCR recognition.",
                                        docProcess.ProcessId,
                                        ProgressTypes.Warning));
                                }
                            }
                            importInfo.Children.Add(document);
                        }
                        docProcess.CurrentFileGroup = filesToProcess;
                        Progress.Report(new ProgressMessage("Files contained in batch: " + id, 0));
                        // Deletion is suppressed when the folder settings say so, defaulting to
                        // false if BaseSettings is null. The returned tuple provides the checked
                        // rules and the flow container stored on importInfo.
                        var rulesMatch = docProcess.GetDocProcessExecutionBlock(importInfo, account, Progress, ct, BaseImporter.BaseSettings?.FolderSettings.IsNoDeletion ?? false, IsTest, this.ReportDataHandler);
                        importInfo.MatchedRules = rulesMatch.checkedRules;
                        importInfo.MatchedContainer = rulesMatch.rulesFlowCompletionContainer;
                        Progress.Report(new ProgressMessage($"Advanced license count: {docProcess.AdvLicenseCount}"));
                        //delete wrk folder
                        Directory.Delete(docProcess.AccountTempFolder, true);
                    }

                    docProcess.CurrentFileGroup = filesToProcess;
                    // The ImportInfo itself travels as the payload of this progress message, which
                    // is how test mode delivers its result.
                    Progress.Report(new ProgressMessage() { Object = importInfo });

                    return true;
                }

                // Unlike the test instance, this one carries AccountSettings and Info, which
                // database logging, rollback and rule matching below read.
                docProcess = new Core.Settings.BaseDocumentProcess
                {
                    IndexInMessageCollection = indexInCollection,
                    AccountSettings = account,
                    Info = importInfo,
                    ImportBatchFields = batch.ImportFields
                        .Select(p => new ImportField(p.Name, p.Value))
                        .ToList()
                };
                importInfo.ImportFields = docProcess.ImportBatchFields;

                if (!IsTest)
                {
                    // check for file being already processed
                    (bool isNewMessage, int processId) = ReportDataHandler.LogInitialObject(_imp.BaseSettings.DataBaseSettings, importInfo);
                    // A false isNewMessage means the object was already logged. Returning here
                    // comes before MarkProcessingStarted and before any busy marker is written, so
                    // there is nothing to roll back.
                    if (!isNewMessage)
                    {
                        Progress.Report(new ProgressMessage(
                            $"File is already in progress with ID {processId} and will be ignored",
                            0,
                            ProgressTypes.Warning));
                        return false;
                    }
                }

                // Processing is marked as started only after the object is known to be new.
                MarkProcessingStarted();

                foreach (var doc in batch.Documents)
                {
                    // don't mark the files as busy if the setting is on
                    if (!account.PreventBsyFile)
                    {
                        foreach (var filename in doc.Files)
                        {
                            // The marker path appends ".rdy" to the full file name, so "x.pdf"
                            // gives "x.pdf.rdy", and ChangeExtension then yields "x.pdf.bsy".
                            string readyFile = filename + ".rdy";

                            //clear state files for simple trigger
                            _handler.ClearStateFiles(readyFile);

                            // An existing ready marker is renamed to busy; otherwise a new busy
                            // marker is generated. Either way, each file ends up with a .bsy
                            // marker.
                            if (File.Exists(readyFile))
                            {
                                _handler.MoveFile(readyFile, Path.ChangeExtension(readyFile, ".bsy"));
                            }
                            else
                            {
                                _handler.GenerateBsyFile(Path.ChangeExtension(readyFile, ".bsy"));
                            }
                        }
                    }
                }

                // decided to remove the tempFolderName with blanks. Paths with blanks causes errors on Aspose usage - discovered it while handling signatures piping
                docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder,account.Name.Replace(" ",""), indexInCollection.ToString());


                var id1 = 0;

                foreach (var doc in batch.Documents)
                    {

                    var attachments = new List<Medium>();

                    foreach (var item in doc.Files)
                    {
                        id1++;
                        var extension = Path.GetExtension(RemoveInvalidPathChars(item));

                        if (string.IsNullOrEmpty(extension))
                        {
                            extension = ".none";
                        }


                        // Copies land in AttachmentWorkingFolder, which GenerateWorkingFolder sets
                        // above, so that call has to come first.
                        var filenameConv = Path.Combine(docProcess.AttachmentWorkingFolder, id1 + extension);


                        _handler.DownloadFile(new Core.Handlers.CEFileInfo(item), filenameConv);

                        attachments.Add(new Medium(filenameConv));
                    }

                    // Naming follows the same rule as the test branch: plain file names joined
                    // with '|', and the first copy becomes the primary medium.
                    var document = new WorkflowDocument(string.Join('|', doc.Files.Select(p => Path.GetFileName(p))), attachments[0])
                    {
                        DocumentId = doc.ExternalDocumentIdGuid ?? Guid.NewGuid(),
                        DocumentIdExternalInt = doc.ExternalDocumentIdInt,
                        Media = attachments
                    };
                    if (!string.IsNullOrWhiteSpace(doc.OrfFileName))
                    {
                        try
                        {
                            InventoryOrf.Load(document, doc.OrfFileName, doc.Files);
                        }
                        catch (Exception orfEx) when (orfEx is not OperationCanceledException)
                        {
                            Progress.Report(new ProgressMessage(
                                $"Inventory OCR could not be loaded for document {doc.ExternalDocumentIdInt}: {orfEx.Message}. Continuing with configured OCR recognition.",
                                docProcess.ProcessId,
                                    ProgressTypes.Warning));
                        }
                    }
                    // Document fields are appended to the list already on the document, after any
                    // ORF load, rather than replacing it as the test branch does.
                    document.ImportFields.AddRange(doc.ImportFields.Select(p => new ImportField(p.Name, p.Value)).ToList());
                    importInfo.Children.Add(document);
                }

                // Checked only after all files are copied. The exception goes to the general
                // handler, which records it on the process.
                if (!BaseImporter.BaseSettings.LicenseSettings.CheckLicenseVolume())
                {
                    throw new OutOfVolumeException();
                }

                // Download start is set equal to the process start, while download end and
                // rule-match start are both taken at this moment.
                docProcess.ImportBatchFields = importInfo.ImportFields;
                docProcess.StartProcessTime = startProcessTime;
                docProcess.StartDownloadTime = startProcessTime;
                docProcess.EndDownloadTime = DateTime.Now;
                docProcess.StartRuleMatchTime = DateTime.Now;
                docProcess.CurrentFileGroup = filesToProcess;
                docProcess.Info = importInfo;

                // Rule matching either runs inline, where a false result returns false with no
                // rollback here, or the process is stored as pending and the method returns true.
                if (BaseImporter.ActiveServiceSettings.IsProcessPendingRuleMatching)
                {
                    Progress.Report(new ProgressMessage("Performing rule matching..."));
                    if (!ProcessRuleMatching(docProcess))
                    {
                        return false;
                    }
                }
                else
                {
                    StoreRuleMatchPending(docProcess, this);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation restores markers and removes the database record through
                // RollBackProcess, except in test mode, where neither was created.
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFileGroup = filesToProcess;
                if (!IsTest)
                {
                    RollBackProcess(docProcess, true);
                }
                return false;
            }
            catch (AggregateException ex)
            when (ex.InnerException is OperationCanceledException)
            {
                // Handled the same way when the cancellation arrives as the inner exception of an
                // AggregateException.
                Progress.Report(new ProgressMessage("Rule matching was cancelled."));
                docProcess.CurrentFileGroup = filesToProcess;
                if (!IsTest)
                {
                    RollBackProcess(docProcess, true);
                }
                return false;
            }
            catch (Exception ex)
            {
                // In test mode the account object is reported first, then the error text, and
                // nothing is rolled back.
                if (IsTest)
                {
                    Progress.Report(new ProgressMessage() { Object = account });
                    Progress.Report(new ProgressMessage("Error processing account '" +
                                                        account.Name +
                                                        "' with script import. Message: " + ex.Message));
                }
                else
                {

                    // Counted on BaseImporter by matching this substring of the message only,
                    // whatever the exception type.
                    if (ex.Message.Contains("Insufficient memory"))
                    {
                        BaseImporter.OutOfMemoryExceptionCounter += 1;
                    }

                    // This exception is added only when none was recorded yet, so an earlier
                    // exception already stored on the process is kept.
                    if (docProcess.Exceptions == null ||
                        !docProcess.Exceptions.Any())
                    {
                        docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                    }

                    // A true result means the error has been dealt with there, so no report or
                    // global error mail follows.
                    if (FinalizeRuleMatchingErrorOrProcess(docProcess, account, ex))
                    {
                        return false;
                    }

                    Progress.Report(new ProgressMessage("Error processing account '" + account.Name + "' with script import. Message: " + ex.Message, ex));
                    BaseImporter.SendGlobalErrorMailOther(ex, docProcess, account);
                }

                return false;
            }

            return true;

        }


        /// <summary>
        /// UMP : Processes and imports an XML trigger import, giving out an UmpWorkflow object pre-processed.
        /// </summary>
        /// <param name="triggerFile">Trigger file full path.</param>
        /// <param name="settings">Settings analysed from XML Trigger file.</param>
        /// <param name="batchFields">Out parameter; returns import fields extracted from the messages.</param>
        /// <returns></returns>
        private List<WorkflowDocument> ParseTriggerXml(string triggerFile, TriggerFileXml settings, List<ImportField> batchFields)
        {
            var docList = new List<WorkflowDocument>();

            var doc = new XmlDocument();
            // With no resolver, external resources referenced from the trigger XML, such as DTDs,
            // are not fetched during loading.
            doc.XmlResolver = null;
            int i = 0;
            // Up to eleven load attempts, 100 ms apart. Only IOExceptions whose HRESULT low word
            // is 32 or 33 are retried; any other error is rethrown.
            while (i <= 10)
            {
                try
                {
                    // Outside the service, the trigger is read under its busy name, so "t.xml" is
                    // loaded from "t.xml.bsy".
                    doc.Load(triggerFile + (Global.ExecutingAssembly == ExecutingAssembly.Service ? "" : ".bsy"));
                }
                catch (IOException e)
                {
                    int hr = Marshal.GetHRForException(e) & 0xFFFF;
                    if (hr == 32 || hr == 33)
                    {
                        System.Threading.Thread.Sleep(100);
                        i++;
                        continue;
                    }
                    throw;
                }
                // Leaves the retry loop after a successful load.
                break;
            }
            var wsettings = new XmlWriterSettings();
            // Set after the first load, so it only affects later loads such as the LoadXml of the
            // transformed output.
            doc.PreserveWhitespace = true;
            Encoding strEncoding = Encoding.UTF8;
            wsettings.Indent = true;
            wsettings.Encoding = strEncoding;

            // The optional XSLT runs over the loaded XML, and its output replaces the document
            // content before any node lookup.
            if (!string.IsNullOrWhiteSpace(settings.XslFileName))
            {
                using (StringReader textReader = new StringReader(doc.InnerXml))
                {
                    using (XmlReader xmlReader = XmlReader.Create(textReader))
                    {
                        var myXslTransform = new System.Xml.Xsl.XslCompiledTransform();
                        myXslTransform.Load(settings.XslFileName);
                        using (StringWriter stringWriter = new StringWriter())
                        using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, wsettings))
                        {
                            myXslTransform.Transform(xmlReader, xmlWriter);
                            // A StringWriter reports UTF-16, so the declaration reads utf-16
                            // despite wsettings. This replace swaps it for strEncoding.BodyName,
                            // "utf-8", but only on that exact lowercase text.
                            string replacedoctoxml = stringWriter.ToString().Replace("encoding=\"utf-16\"?>", "encoding=\"" + strEncoding.BodyName + "\"?>");
                            doc.LoadXml(replacedoctoxml);
                        }
                    }
                }
            }

            // BrateriaImport and Batch are required. If either is absent, the next lookup throws.
            // Fields on the batch and Documents are optional.
            var brateriaImport = doc.SelectSingleNode("BrateriaImport");
            var batch = brateriaImport.SelectSingleNode("Batch");
            var batchFieldList = batch.SelectSingleNode("Fields");

            if (batchFieldList != null)
            {
                foreach (XmlNode f in batchFieldList.SelectNodes("Field"))
                {
                    // Each Field needs both Name and Value attributes; a missing one throws.
                    batchFields.Add(new ImportField(f.Attributes["Name"].Value, f.Attributes["Value"].Value));
                }
            }

            var batchDocumentList = batch.SelectSingleNode("Documents");
            if (batchDocumentList != null)
                foreach (XmlNode doc1 in batchDocumentList.SelectNodes("Document"))
                {

                    // Media is cleared so that the document holds only the File entries read
                    // below.
                    var umpDocument = new WorkflowDocument("", "");
                    umpDocument.Media.Clear();
                    umpDocument.ImportFields ??= new List<ImportField>();
                    var fieldNode = doc1.SelectSingleNode("Fields");
                    if (fieldNode != null)
                    {
                        foreach (XmlNode f in fieldNode.SelectNodes("Field"))
                        {
                            umpDocument.ImportFields.Add(new ImportField(f.Attributes["Name"].Value, f.Attributes["Value"].Value));
                        }
                    }
                    // Unlike Fields, Files is required on each Document, and its absence throws.
                    // The first File's ImportFileName becomes OriginalFileName, and every File,
                    // the first included, is added as a medium.
                    var fileNode = doc1.SelectSingleNode("Files");
                    var firstMedium = true;
                    foreach (XmlNode f in fileNode.SelectNodes("File"))
                    {
                        if (firstMedium)
                        {
                            umpDocument.OriginalFileName = f.Attributes["ImportFileName"].Value;
                            firstMedium = false;
                        }
                        umpDocument.Media.Add(new Medium(f.Attributes["ImportFileName"].Value));
                    }

                    docList.Add(umpDocument);
                }
            // Returns an empty list when Documents is absent. Batch fields reach the caller
            // through the batchFields list, which is filled in place.
            return docList;
        }

        /// <summary>
        /// Roll back the processing of an object
        /// </summary>
        /// <param name="docProcess">Instance of Settings.UmpDocumentProcess</param>
        public virtual void RollBackProcessToLastStep(Core.Settings.BaseDocumentProcess docProcess)
        {
            // A true result means the last stored state was restored and nothing else happens.
            // Otherwise FileGroupApi objects throw, and all others get a full rollback that also
            // removes the process record.
            if (!this.ReportDataHandler.RollBackToLastState(docProcess, BaseImporter.BaseSettings.DataBaseSettings))
            {
                if (docProcess.Info.ObjectType == ImportObjectTypes.FileGroupApi)
                {
                    throw new NotImplementedException("Object type FileGroupApi has no stored state which is invalid");
                }

                RollBackProcess(docProcess);
            }
        }

        /// <summary>
        /// Roll back the processing of an object
        /// </summary>
        /// <param name="docProcess">Instance of Settings.UmpDocumentProcess</param>
        /// <param name="removeProcess">Remove process from database. Set to false when rollback to last step should be done</param>
        public virtual void RollBackProcess(Core.Settings.BaseDocumentProcess docProcess, bool removeProcess = true)
        {
            // Progress may be null here, so the report is skipped rather than failing.
            Progress?.Report(new ProgressMessage($"Performing full rollback - removeProcess: {removeProcess}",
                docProcess.ProcessId));

            // Reconnect bsy files
            if (docProcess.CurrentFile != null && File.Exists(docProcess.CurrentFile.FullName + ".bsy"))
            {
                // MinTimeModified deletes the marker. TriggerSimple renames "x.pdf.bsy" back to
                // "x.pdf.rdy". TriggerXml renames it back to the trigger's own name. Any other
                // type throws before the database record is touched.
                switch (docProcess.AccountSettings.TriggerType)
                {
                    case TriggerTypes.MinTimeModified:
                        File.Delete(docProcess.CurrentFile.FullName + ".bsy");
                        break;
                    case TriggerTypes.TriggerSimple:
                        File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName + ".rdy");
                        break;
                    case TriggerTypes.TriggerXml:
                        File.Move(docProcess.CurrentFile.FullName + ".bsy", docProcess.CurrentFile.FullName);
                        break;
                    default:
                        throw new Exception("Unhandled trigger type: " + docProcess.AccountSettings.TriggerType);
                }


            }

            if (docProcess.CurrentFolder != null && File.Exists(docProcess.CurrentFolder.FullName + ".bsy"))
            {
                // Folders handle only MinTimeModified and TriggerSimple; TriggerXml falls to the
                // default case and throws.
                switch (docProcess.AccountSettings.TriggerType)
                {
                    case TriggerTypes.MinTimeModified:
                        File.Delete(docProcess.CurrentFolder.FullName + ".bsy");
                        break;
                    case TriggerTypes.TriggerSimple:
                        File.Move(docProcess.CurrentFolder.FullName + ".bsy", docProcess.CurrentFolder.FullName + ".rdy");
                        break;
                    default:
                        throw new Exception("Unhandled triggertype: " + docProcess.AccountSettings.TriggerType);
                }
            }

            // Runs only after marker handling, so an exception above leaves the database record in
            // place.
            if (removeProcess)
            {
                this.ReportDataHandler.RemoveProcess(docProcess.ProcessId, BaseImporter.BaseSettings.DataBaseSettings);
            }

            // Group markers are deleted rather than renamed back to .rdy, whatever the trigger
            // type.
            if (docProcess.CurrentFileGroup != null)
            {
                // Reconnect bsy files of file groups
                foreach (CEFileInfo f in docProcess.CurrentFileGroup)
                {
                    if (System.IO.File.Exists(f.FullName + ".bsy"))
                    {
                        System.IO.File.Delete(f.FullName + ".bsy");
                    }
                }
            }

            // Move xml files that were generated in Export of real trigger
            if (docProcess.Info.ObjectType == ImportObjectTypes.FileGroupApi)
            {
                // Reached only for FileGroupApi objects; docProcess.Info must be set, since its
                // ObjectType is read for every rollback.
                docProcess.ResetApiImportFolders();
            }
        }
    }
}
