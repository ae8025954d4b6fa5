using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml;
using Aspose.Cells.Rendering;
using Aspose.Cells;
using Aspose.Email;
using Brateria.Enterprise.Activities.Condition.Settings;
using Brateria.Enterprise.Activities.Extraction.Settings;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Activities.Inventory;
using Brateria.Enterprise.Activities.Inventory.Services;
using Brateria.Enterprise.Activities.ZoneSelection;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Core.Triggers;
using Attachment = Aspose.Email.Attachment;
using LinkedResource = System.Net.Mail.LinkedResource;
using MailAddress = System.Net.Mail.MailAddress;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    [SupportedOSPlatform("windows")]
    public abstract partial class BaseConnector : IDisposable
    {
        protected IProgress<ProgressMessage> Progress;
        public CancellationToken Ct;
        private BaseHandler _handler;
        protected System.Timers.Timer TimeoutNotificationTimer;

        private readonly bool _isTest;
        private const string LineEndingReplacement = " ";
        private readonly Importer _imp;
        private readonly object _thisLock = new object();


       public BaseConnector(Importer imp, bool isTest, IProgress<ProgressMessage> progress, CancellationToken ct)
        {
            _imp = imp;
            _isTest = isTest;
            Progress = progress;
            Ct = ct;
            BaseFieldPop = new FieldPopulator();
            ReportDataHandler = new ReportDataHandler(BaseFieldPop, progress, ct);
            if (CoreSettings.MainErrorHandlingSettings != null)
            {
                // The interval is ActivityTimeout in milliseconds, and the timer fires once per
                // start because AutoReset is false. Without error handling settings the timer
                // stays null, so users must check it.
                TimeoutNotificationTimer = new System.Timers.Timer(CoreSettings.MainErrorHandlingSettings.ActivityTimeout)
                {
                    AutoReset = false
                };
                TimeoutNotificationTimer.Elapsed += TimeoutNotificationTimer_Elapsed;
            }
        }

        /// <summary>
        /// The Importer object this connector is running in
        /// </summary>
        protected internal Importer BaseImporter { get { return _imp; } }

        /// <summary>
        /// Contains functions to populate document fields
        /// </summary>
        protected internal FieldPopulator BaseFieldPop { get; private set; }

        /// <summary>
        /// For the Import/Export DB
        /// </summary>
        protected ReportDataHandler ReportDataHandler { get; set; }

        /// <summary>
        /// Indicates if the Connector is only used for testing purposes
        /// </summary>
        public bool IsTest
        {
            get { return _isTest; }
        }

        public virtual void Disconnect()
        {}

        /// <summary>
        /// Captures the processing start timestamp (milliseconds since epoch)
        /// Returns null when running in test mode
        /// </summary>
        protected long? CaptureProcessingStart()
        {
            // Null in test mode or when no importer is set.
            return IsTest ? null : BaseImporter?.CaptureProcessingStart();
        }

        /// <summary>
        /// Marks the processing start timestamp on the importer
        /// </summary>
        protected void MarkProcessingStarted(long? startedAt = null)
        {
            if (!IsTest)
            {
                BaseImporter?.MarkProcessingStarted(startedAt);
            }
        }

        public void ParseMessageThreaded(BaseDocumentProcess docProcess, bool isResumeValidation, bool isResumeInternal, bool sendToError, bool isFinalizeFlow, ProcessStates processState)
        {
            try
            {
                var processId = docProcess.EntityProcess.Id;
                // Cleared at the start and again in finally, so a failure scope from an earlier
                // run of the same process object is never reused.
                docProcess.InventoryFailureScope = null;

                if (docProcess.SelectedWorkflow?.WorkflowType == WorkflowType.Inventory)
                {
                    var inventoryValidationErrors = docProcess.SelectedWorkflow.ValidateInventoryProcess();
                    if (inventoryValidationErrors.Any())
                    {
                        // Validation errors are joined with spaces into one exception. The general
                        // catch below then handles it like any other failure: archive, complete
                        // the inventory failure, finalize as error.
                        throw new InvalidOperationException(string.Join(" ", inventoryValidationErrors.Select(e => e.ErrString)));
                    }

                    // The scope covers child documents and attachments. Null children count as an
                    // empty list.
                    var inventoryDocuments = (docProcess.Info?.Children ?? new List<WorkflowDocument>())
                        .Concat(docProcess.Attachments);
                    docProcess.InventoryFailureScope = InventoryProcessFailureScope.Start(InventoryProcessPolicy.ResolveUpdateSettings(docProcess.SelectedWorkflow), inventoryDocuments, processId);
                }

                //If a processId is set, the eFlowML object comes from the TOI, so transfer to working folder
                if (!string.IsNullOrEmpty(docProcess.ProcessIdExternal))
                {
                    //Get only the first one as this should be the only document in the collection
                    Medium doc = docProcess.Info.Children[0].Media[0];
                    // This is a case-insensitive substring test. A file whose path already
                    // contains the working folder is left where it is.
                    if (!doc.FileName.Contains(docProcess.AttachmentWorkingFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        string dest = System.IO.Path.Combine(docProcess.AttachmentWorkingFolder, System.IO.Path.GetFileName(doc.FileName));

                        if (!File.Exists(dest))
                        {
                            if (!Directory.Exists(docProcess.AttachmentWorkingFolder))
                            {
                                //Account name and num are unknown so dummy values are passed
                                docProcess.GenerateWorkingFolder(docProcess.RootWorkingFolder, docProcess.Account.Name, "0");
                                // The destination is rebuilt because GenerateWorkingFolder sets
                                // the working folder again.
                                dest = System.IO.Path.Combine(docProcess.AttachmentWorkingFolder, System.IO.Path.GetFileName(doc.FileName));
                            }

                            // File.Copy does not overwrite. The File.Exists check above keeps it
                            // from throwing when the file is already there.
                            File.Copy(doc.FileName, dest);
                            doc.FileName = dest;
                        }
                    }
                }

                // Resumed processes skip ParseMessage and go straight to the workflow.
                if (isResumeInternal || isResumeValidation)
                {
                    //ProcessMessage and LogInitialProcess was already completed for this process so it can be started
                    Progress.Report(new ProgressMessage("Resuming workflow", processId));
                    ProcessWorkflow(new FileConverter(Progress, processId, Ct, docProcess.AccountSettings.SanitationMode), docProcess, this, isResumeValidation, isResumeInternal, sendToError, processState, false);
                }
                else
                {
                    Progress.Report(new ProgressMessage("Parsing message", processId));
                    ParseMessage(docProcess);
                }
            }
            catch (Common.Exceptions.UnsupportedTypeException ex)
            {
                // A document of an unsupported type still counts one unit against the document
                // volume.
                BaseImporter.BaseSettings.LicenseSettings.IncrementDocVolumeCounter(1, docProcess);

                docProcess.AddException(new ProcessException(new ActivityContainer(), ex));
                Progress.Report(new ProgressMessage(ex.Message, ex, docProcess));
                //The error handler must be executed after the exception is added, 
                //otherwise the the necessary log actions can not be taken
                try
                {
                    ArchiveMessageError(docProcess);
                }
                catch (Exception exArchive)
                {
                    Progress.Report(new ProgressMessage(exArchive.Message, exArchive, docProcess));
                }

                // Notes are appended with " | " between them, and an empty note takes the message
                // alone. "A" followed by "B" gives "A | B".
                docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote)
                    ? "" : " | ") + ex.Message;
                // The state is set before FinalizeProcess, so the finalize step sees the process
                // as suspended.
                docProcess.EntityProcess.ProcessState = ProcessStates.UserSuspendedExternal;

                try
                {
                    CompleteInventoryFailure(docProcess);
                    FinalizeProcess(docProcess, true);
                }
                catch (Exception exArchive)
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), exArchive));
                    Progress.Report(new ProgressMessage(exArchive.Message, exArchive, docProcess));

                    docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) 
                        ? "" : " | ") + exArchive.Message;
                    // When finalizing fails, error notification mails are sent.
                    SendNotificationMailsError(docProcess);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Memory failures are recognized only by this text in the message, and are
                    // counted on the importer.
                    if (ex.Message.Contains("Insufficient memory"))
                    {
                        this.BaseImporter.OutOfMemoryExceptionCounter++;
                    }

                    docProcess.AddException(new ProcessException(new ActivityContainer(), ex));

                    //The error handler must be executed after the exception is added, 
                    //otherwise the the necessary log actions can not be taken
                    try
                    {
                        ArchiveMessageError(docProcess);
                    }
                    catch (Exception exArchive)
                    {
                        Progress.Report(new ProgressMessage(exArchive.Message, exArchive, docProcess));
                    }

                    Progress.Report(new ProgressMessage(ex.Message, ex, docProcess));
                    CompleteInventoryFailure(docProcess);
                    FinalizeProcess(docProcess, true);
                }
                catch (Exception exArchive)
                {
                    docProcess.AddException(new ProcessException(new ActivityContainer(), exArchive));
                    Progress.Report(new ProgressMessage(exArchive.Message, exArchive, docProcess));

                    docProcess.EntityProcess.ProcessNote += (string.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote)
                        ? "" : " | ") + exArchive.Message;
                    SendNotificationMailsError(docProcess);

                    //OutOfVolumeExceptions are already catched, processed and handled by this point,
                    //but trigger the same exception again in the service so this service ends too
                    if (ex is Exceptions.OutOfVolumeException)
                        throw;
                }

                //OutOfVolumeExceptions are already catched, processed and handled by this point,
                //but trigger the same exception again in the service so this service ends too
                if (ex is Exceptions.OutOfVolumeException)
                {
                    // The OutOfVolumeException is rethrown only after the process was archived and
                    // finalized, so the service stops as well.
                    throw;
                }
            }
            finally
            {
                // This runs on every path, including the rethrow, so the end time is always set.
                docProcess.EndProcessTime = DateTime.Now;
                docProcess.InventoryFailureScope = null;
            }
        }

        private void MergeMetadataFieldsFromJson(BaseDocumentProcess docProcess)
        {
            // Eventuele extra json met metadata velden koppelen
            if (!string.IsNullOrWhiteSpace(docProcess.ProcessIdExternal))
            {
                // Side files are recognized by an original relative path of "json", not by their
                // extension.
                List<WorkflowDocument> jsonFiles =
                    docProcess.AllExportDocuments.Where(p => p.OriginalRelativePath != null && p.OriginalRelativePath.Equals("json", StringComparison.OrdinalIgnoreCase)).ToList();

                if (jsonFiles.Any())
                {
                    // Inventory documents are left out of the merge, as are the JSON files
                    // themselves.
                    List<WorkflowDocument> filesToMerge =
                        docProcess.AllExportDocuments.Where(p => (p.OriginalRelativePath == null || !p.OriginalRelativePath.Equals("json", StringComparison.OrdinalIgnoreCase))
                                                                 && !IsInventoryDocument(p)).ToList();

                    // foreach pdf/tiff/ocr, zoek match op json
                    foreach (WorkflowDocument doc in filesToMerge)
                    {
                        try
                        {
                            // Controleren of er een json bestand met metadata velden mee is gestuurd
                            var idStrDoc = doc.OriginalFileName.Split("_")[1].ToLower().Replace("id", "");
                            var docId = int.Parse(idStrDoc);
                            WorkflowDocument jsonFile = jsonFiles.FirstOrDefault(p => p.OriginalFileName.Equals(docId + ".json", StringComparison.OrdinalIgnoreCase))
                                ?? throw new Exception("No matching JSON found");

                            // Voeg resultaten toe indien aanwezig
                            string json = File.ReadAllText(jsonFile.Media[0].FileName);
                            // The JSON must be a flat object of string values. Any other shape
                            // makes the deserializer throw, and the catch below turns that into a
                            // progress message for this document only.
                            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);

                            foreach (var kvp in dict)
                            {
                                // A field already on the document keeps its value. A JSON key only
                                // adds a field whose name is not there yet, compared
                                // case-insensitively.
                                if (!doc.ExtractionResults.Results.Any(p => p.ExtractionField.Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase)))
                                {
                                    var newResult = new ExtractionResult
                                    {
                                        ExtractionField = new ExtractionField
                                        {
                                            Name = kvp.Key
                                        },
                                        Value = kvp.Value
                                    };
                                    doc.ExtractionResults.Results.Add(newResult);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            Progress.Report(new ProgressMessage("Json metadata field mapping could not be set for file: " + doc.OriginalFileName, docProcess.ProcessId));
                        }
                    }
                }

                // All JSON side files are removed from the batch, matched or not, so they never
                // reach export.
                jsonFiles.ForEach(p => docProcess.RemoveDocument(p, true));
            }
        }

        private static bool IsInventoryDocument(WorkflowDocument doc)
        {
            string baseName = Path.GetFileNameWithoutExtension(doc?.OriginalFileName);
            // Matches "Inventaris" and "Inventarislijst", alone or followed by " -",
            // case-insensitively and ignoring the extension. A null document or name never
            // matches.
            return !string.IsNullOrWhiteSpace(baseName)
                && (baseName.Equals("Inventaris", StringComparison.OrdinalIgnoreCase)
                    || baseName.StartsWith("Inventaris -", StringComparison.OrdinalIgnoreCase)
                    || baseName.Equals("Inventarislijst", StringComparison.OrdinalIgnoreCase)
                    || baseName.StartsWith("Inventarislijst -", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Processes an IMessage
        /// </summary>
        /// <returns>Whether the message is processed (false means the initial process could not be logged and no further processing is done)</returns>
        protected bool ProcessMessage(BaseDocumentProcess docProcess, IImportInfo mo)
        {
            BaseAccountSettings accountSettings = docProcess.AccountSettings;
            ActivityContainer a = docProcess.AccountSettings.SelectedExecutionContainer;
            var processId = docProcess.EntityProcess.Id;

            docProcess.EndProcessTime = DateTime.Now;
            // A run counts as an import object only when the type matches and an imported object
            // id is set. An id of 0 never does.
            bool isImportObject = docProcess.Info.ObjectType == ImportObjectTypes.BatchReImport && docProcess.ImportedObjectId != 0;

            //Determine if account was created to be finalized
            switch (a.ActivityType)
            {
                case ActivityTypes.CompletionProcessed:
                    // Only the Finalize path counts document volume; Ignore does not.
                    BaseImporter.BaseSettings.LicenseSettings.IncrementDocVolumeCounter(1, docProcess);
                    Progress.Report(new ProgressMessage(CreateLogMessage(LogMessages.RuleFinalize, mo, a), processId));
                    docProcess.InitProcessAction = InitProcessActions.MatchRuleFinalizeOnly;
                    
                    //No IMessage object exists in this process, log directly to database to avoid an unregistered message process in the DB
                    if (ReportDataHandler.LogInitialProcess(_imp.BaseSettings.DataBaseSettings, mo, docProcess, false, isImportObject))
                    {
                        LogRuleMatchingCompletedStep(docProcess);
                        FinalizeProcess(docProcess, false);
                        return true;
                    }

                    Progress.Report(new ProgressMessage("Object is a corrupted import and will not be processed until fixed", processId));
                    // Returns false without finalizing when the initial process cannot be logged,
                    // so the object stays unprocessed.
                    return false;
                case ActivityTypes.Ignore:
                    Progress.Report(new ProgressMessage(CreateLogMessage(LogMessages.RuleIgnore, mo, a), processId));
                    docProcess.InitProcessAction = InitProcessActions.MatchRuleIgnored;

                    //No IMessage object exists in this process, log directly to database to avoid an unregistered message process in the DB
                    if (ReportDataHandler.LogInitialProcess(_imp.BaseSettings.DataBaseSettings, mo, docProcess, false, isImportObject))
                    {
                        LogRuleMatchingCompletedStep(docProcess);
                        FinalizeProcess(docProcess, false);
                        return true;
                    }

                    Progress.Report(new ProgressMessage("Object is a corrupted import and will not be processed until fixed", processId));
                    return false;
                default:
                    Progress.Report(new ProgressMessage(CreateLogMessage(LogMessages.RuleImport, mo, a), processId));
                    // The processing start is marked only on the import path.
                    MarkProcessingStarted();
    
                    //Create working folder for this message (TempFolder -0f Service),
                    //Extract/Decode temp attachment, MtM and MSG files and classify the message
                    docProcess.GenerateWorkingFolder(BaseImporter.FolderSettings.TempFolder, accountSettings.Name.Replace(" ", ""), docProcess.IndexInMessageCollection.ToString());
                    BaseImporter.AddBlockMessage("Created message folder: " + docProcess.MsgWorkingFolder, processId);
   
                    docProcess.InitProcessAction = InitProcessActions.MatchRuleImported;

                    //No IMessage object exists in this process, log directly to database to avoid an unregistered message process in the DB
                    if (ReportDataHandler.LogInitialProcess(_imp.BaseSettings.DataBaseSettings, mo, docProcess, false, isImportObject))
                    {
                        LogRuleMatchingCompletedStep(docProcess);

                        //If the trigger was a XML file, change the bsy-file if necessary
                        var trigger = docProcess.AccountSettings.Trigger as TriggerFileXml;
                        // Only XPaths containing "/" are handled, because
                        // UpdateTriggerXmlProcessId splits the path at its last "/" to find the
                        // parent element.
                        if (trigger != null && (trigger.XPathProcessIdAttribute?.Contains("/") ?? false))
                        {
                            UpdateTriggerXmlProcessId(docProcess);
                        }

                        ReportDataHandler.LogInitialExecution(docProcess, _imp.BaseSettings.DataBaseSettings);

                        // ParseMessageThreaded runs on the calling thread here, so ProcessMessage
                        // returns only after parsing and its error handling end.
                        ParseMessageThreaded(docProcess, false, false, false, false, ProcessStates.Unknown);
                        return true;
                    }

                    Progress.Report(new ProgressMessage("Object is a corrupted import and will not be processed until fixed", processId));
                    return false;
            }
        }

        private void LogRuleMatchingCompletedStep(BaseDocumentProcess docProcess)
        {
            // Nothing is logged when rule matching never started. A missing end time is filled
            // with the current time.
            if (docProcess.StartRuleMatchTime == default)
                return;

            if (docProcess.EndRuleMatchTime == default)
                docProcess.EndRuleMatchTime = DateTime.Now;

            var serviceIndex = Global.ResolveServiceIndex();
            // The step is recorded against machine and service, for example "SRV01\Service_2".
            ReportDataHandler.LogRuleMatchProcessStep(_imp.BaseSettings.DataBaseSettings, docProcess, Environment.MachineName + "\\Service_" + serviceIndex, null, ActivityStates.Completed, null);
        }

        private void UpdateTriggerXmlProcessId(BaseDocumentProcess docProcess)
        {
            var trigger = docProcess.AccountSettings.Trigger as TriggerFileXml;
            var xmlDoc = new XmlDocument();
            // The busy copy of the trigger is edited, at the trigger path with ".bsy" appended:
            // "in.xml" becomes "in.xml.bsy".
            xmlDoc.Load(docProcess.CurrentFile.FullName + ".bsy");
            var currentNode = xmlDoc.SelectSingleNode(trigger.XPathProcessIdAttribute);
            if (currentNode == null)
            {
                // When the attribute does not exist yet, the parent is the XPath up to the last
                // "/" and the attribute name is the text after "@". "/Batch/@ProcessId" sets
                // ProcessId on /Batch. A missing parent node throws.
                var parentXPath = trigger.XPathProcessIdAttribute.Substring(0, trigger.XPathProcessIdAttribute.LastIndexOf("/"));
                var parentNode = xmlDoc.SelectSingleNode(parentXPath) ?? throw new Exception("Processed node " + parentXPath + " does not exist in the trigger file");
                ((XmlElement)parentNode).SetAttribute(trigger.XPathProcessIdAttribute.Substring(trigger.XPathProcessIdAttribute.IndexOf("@") + 1), docProcess.ProcessId.ToString());
            }
            else
            {
                currentNode.Value = docProcess.ProcessId.ToString();
            }
            xmlDoc.Save(docProcess.CurrentFile.FullName + ".bsy");
        }

        /// <summary>
        /// Stores the extInfo of this message before finalizing. Since Filter rules can store attachment documents outside the message,
        /// also those attachments need to be taken in the list and stored otherwise they will be out of scope for further processing
        /// and will be missing in the export eFlowML.
        /// </summary>
        protected void StoreExtInfo(BaseDocumentProcess docProcess)
        {
            //At this point all work has been done, so the extended info can be stored after all the splits, rule matching, etc.
            //Gather all extended infos in a list, store them all to the database at once and they can be accessed from the plugins later
            List<ExtInfo> list = new List<ExtInfo>();
            // DocIndex is 1-based and keeps counting across export and error documents. Three
            // export documents take 1 to 3, and the first error document takes 4.
            int docIndex = 1;
            foreach (var doc in docProcess.AllExportDocuments)
            {
                //Determine if the message from where the document is coming is a clean parent message for any error message to be created
                string messageId = null;

                var messageFrom = docProcess.GetDocInheritedMessageFrom(doc);
                if (messageFrom != null)
                {
                    // The inherited received date is cast from a nullable value and throws if a
                    // sender exists without a date.
                    doc.ExtInfoDateReceived = (DateTime)docProcess.GetDocInheritedMessageDateReceived(doc);
                    messageId = docProcess.GetDocInheritedMessageId(doc);
                    // A message id must be longer than four characters. Angle brackets are
                    // stripped, so "<abc@host>" is stored as "abc@host". A shorter or empty id
                    // throws and stops StoreExtInfo.
                    if (!string.IsNullOrWhiteSpace(messageId) && messageId.Length > 4)
                        messageId = messageId.Replace("<", "").Replace(">", "");
                    else
                        throw new Exception("MessageId should never be null or empty at this point");
                }
                else
                {
                    // Without an inherited message, the received date is the last write time of
                    // the first medium. A document with no media throws here.
                    doc.ExtInfoDateReceived = new FileInfo(doc.Media.First().FileName).LastWriteTime;
                }

                byte[] docHash = null;

                // Email documents are not hashed because their Hash is the message id.
                if (doc.OriginType != OriginTypes.Msg)
                    docHash = HashHelper.ComputeSha256(doc.StoredFullName);

                // Email and PubSub documents use the cleaned message id as Hash, all others the
                // SHA-256 of the stored file. A PubSub document without an inherited message
                // therefore has no Hash and fails the whole batch at the check below.
                list.Add(new ExtInfo
                {
                    ProcessId = docProcess.ProcessId,
                    DocIndex = docIndex++,
                    DateReceived = doc.ExtInfoDateReceived,
                    Hash = (doc.OriginType == OriginTypes.Msg) ? messageId : BytesToString(docHash),
                    DocumentId = doc.DocumentId,
                    ParentId = messageId ?? doc.OriginalFileName,
                    FileName = Path.GetFileName(doc.UserFileName) + Path.GetExtension(doc.OriginalFileName)
                });
            }

            foreach (var doc in docProcess.AllExportDocumentsError)
            {
                //Determine if the message from where the document is coming is a clean parent message for any error message to be created
                string messageId = null;

                var messageFrom = docProcess.GetDocInheritedMessageFrom(doc);
                if (messageFrom != null)
                {
                    doc.ExtInfoDateReceived = (DateTime)docProcess.GetDocInheritedMessageDateReceived(doc);
                    messageId = docProcess.GetDocInheritedMessageId(doc);
                    if (!string.IsNullOrWhiteSpace(messageId) && messageId.Length > 4)
                        messageId = messageId.Replace("<", "").Replace(">", "");
                    else
                        throw new Exception("MessageId should never be null or empty at this point");
                }
                else
                {
                    doc.ExtInfoDateReceived = new FileInfo(doc.Media.First().FileName).LastWriteTime;
                }

                byte[] docHash = null;

                if (doc.OriginType != OriginTypes.Msg)
                    docHash = HashHelper.ComputeSha256(doc.StoredFullName);

                list.Add(new ExtInfo
                {
                    ProcessId = docProcess.ProcessId,
                    DocIndex = docIndex++,
                    DateReceived = doc.ExtInfoDateReceived,
                    Hash = (doc.OriginType == OriginTypes.Msg) ? messageId : BytesToString(docHash),
                    DocumentId = doc.DocumentId,
                    ParentId = messageId ?? doc.OriginalFileName,
                    FileName = Path.GetFileName(doc.UserFileName) + Path.GetExtension(doc.OriginalFileName)
                });
            }

            // The batch is checked as a whole before anything is stored. One entry without a hash
            // throws, and no ExtInfo record is written.
            var invalidDoc = list.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.Hash));
            if (invalidDoc != null)
                throw new Exception("Batch contains invalid documents without hash and cannot be processed: " + invalidDoc.FileName);

            ReportDataHandler.StoreExtInfoList(BaseImporter.BaseSettings, docProcess.ProcessId, list);
        }

        /// <summary>
        /// Lower-case hex, two characters per byte: {0x0A, 0xFF} gives "0aff", and a 32-byte
        /// SHA-256 gives 64 characters.
        /// </summary>
        private string BytesToString(byte[] bytes)
        {
            var result = "";
            foreach (byte item in bytes)
            {
                result += item.ToString("x2");
            }
            return result;
        }

        /// <summary>
        /// Stores that a message is pending for rule matching. It can not be processed in this service so another service will have do this at a later can for a possible other service
        /// </summary>
        public void StoreRuleMatchPending(BaseDocumentProcess docProcess, BaseConnector conn)
        {
            // Both the next activity and the RuleMatching container use Guid.Empty, so no concrete
            // activity is attached to the pending step.
            docProcess.NextActivityId = Guid.Empty;

            ActivityContainer ac = new ActivityContainer
            {
                Name = "RuleMatching",
                Id = Guid.Empty
            };

            ReportDataHandler.LogInitialProcess(_imp.BaseSettings.DataBaseSettings, docProcess.Info, docProcess, true);

            if (docProcess.Info.CurrentMailMessage != null)
            {
                // The mail message is written in PST format, and the path returned by the save
                // replaces the generated one.
                docProcess.CurrentMessagePath = docProcess.GenerateMessageFileName("0");
                docProcess.CurrentMessagePath = SaveMessageToPath(docProcess.CurrentMessage as MailMessage, MessageSaveFormats.PstFormat, docProcess.CurrentMessagePath, docProcess.ProcessId);
            }

            // This runs before serialization, so what it stores on the process is part of
            // batch.json.
            docProcess.StoreProcessId();

            var messagePath = Path.Combine(docProcess.ApiImportFolder, "batch.json");
            Crypto.SerializeDocProcess(messagePath, docProcess);
            docProcess.EntityProcess.ExternalProcessObjectPath = messagePath;

            LogStartProcessStep(docProcess, ac, ActivityStates.Processing, true, true, false, null);
            // The process is logged with state RuleMatchPending.
            ReportDataHandler.LogRuleMatchPending(_imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Processing, ProcessStates.RuleMatchPending, null);

            Progress.Report(new ProgressMessage($"Batch stored with ID {docProcess.EntityProcess.Id} for later processing", docProcess.EntityProcess.Id, ProgressTypes.Normal));
            Progress.Report(new ProgressMessage($"Suspending batch for rule matching", docProcess.EntityProcess.Id, ProgressTypes.Block));
        }
    }
}
