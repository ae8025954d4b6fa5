using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Aspose.Email;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Activities.FileConverter.Settings;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Removal.Settings;
using Brateria.Enterprise.Activities.Routing.Settings;
using Brateria.Enterprise.Activities.Stuf;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Handlers;
using Brateria.Enterprise.Core.Settings;
using IO = System.IO;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    public abstract partial class BaseConnector : IDisposable
    {
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        protected void ParseMessage(BaseDocumentProcess docProcess)
        {

            // The start step is logged before the empty-folder check, so a rejected folder still
            // has a start entry.
            LogStartProcessStep(docProcess, new ActivityContainer() { ActivityType = ActivityTypes.Import, Name = "StartProcess", Id = new Guid("33333333-3333-3333-3333-333333333333") }, ActivityStates.Completed, false, false, false, docProcess.EntityProcess.ExternalProcessObjectPath);

            var selectedWorkflow = docProcess.SelectedWorkflow;
            int processId = docProcess.EntityProcess.Id;

            // One converter is shared by every ProcessDoc call and is handed on to
            // ProcessWorkflow.
            FileConverter fileConverter = new FileConverter(Progress, processId, Ct, docProcess.AccountSettings.SanitationMode);

            // An empty folder is rejected before the message is saved or any document is
            // converted.
            if (docProcess.CurrentFolder != null && !docProcess.Info.Children.Any())
            {
                throw new Exception("Folder does not contain any documents and cannot be processed");
            }

            List<WorkflowDocument> docsBodyNoAttachments = new List<WorkflowDocument>();
            if (docProcess.CurrentMessage != null)
            {
                docProcess.CurrentMessagePath = docProcess.GenerateMessageFileName("0");
                var contentSettings = (docProcess.ISelectedWorkflow as Workflow).ContentSettings;
                // The path returned by the save replaces the generated one, and every later step
                // uses the returned path.
                docProcess.CurrentMessagePath = SaveMessageToPath(docProcess.CurrentMessage as MailMessage, contentSettings.MessageSaveFormat, docProcess.CurrentMessagePath, processId);

                // The original imported files are recorded before Info.Children is cleared,
                // because afterwards that information exists nowhere else.
                docProcess.OriginalImportedFiles.Clear();
                foreach (var doc in docProcess.Info.Children)
                {
                    docProcess.OriginalImportedFiles.Add(new WorkflowDocument(doc.OriginalFileName, doc.StoredFullName) { OriginType = doc.OriginType });
                }

                // find doc with body after extracting from message and not before
                foreach (var d in docProcess.Info.Children)
                {
                    // Documents whose first media already holds OCR results are kept here.
                    // Info.Children is replaced below, so this list is their only remaining
                    // reference.
                    if (d.Media.FirstOrDefault()?.OcrResults?.Any() == true)
                    {
                        docsBodyNoAttachments.Add(d);
                    }
                }

                //have to remove old info for subsequent save of extinfo
                docProcess.Info.Children.Clear();
                // From here on the message document is the only child, so the loop below starts
                // from this one entry.
                docProcess.Info.Children.Add(new WorkflowDocument("MainMessage.msg", docProcess.CurrentMessagePath) { OriginType = OriginTypes.Msg });

            }
            else
            {
                docProcess.OriginalImportedFiles.Clear();
                foreach (var doc in docProcess.Info.Children)
                {
                    docProcess.OriginalImportedFiles.Add(new WorkflowDocument(doc.OriginalFileName, doc.StoredFullName) { OriginType = doc.OriginType });
                }
            }

            docProcess.Attachments.Clear();
            // Count is read on every pass, so any children appended to Info.Children while
            // ProcessDoc runs are visited too.
            for (int x = 0; x < docProcess.Info.Children.Count; x++)
            {
                WorkflowDocument attachment = docProcess.Info.Children[x];

                try
                {
                    // Only documents for which ProcessDoc returns true become attachments.
                    if (ProcessDoc(attachment, docProcess, fileConverter))
                    {
                        docProcess.Attachments.Add(attachment);
                    }
                }
                catch (Exception e)
                {
                    // if workflow error handling is ignore error documents then add it as is, let it continue
                    if (selectedWorkflow.IgnoreErrorDocuments)
                    {
                        Progress.Report(new ProgressMessage($"Error processing doc: {attachment.Media[0].FileName}. Doc will be ignored from further processing. Message: {e.Message}", docProcess.ProcessId, ProgressTypes.Warning));
                        // A failed document is still added to the attachments, but it is marked as
                        // Error.
                        docProcess.Attachments.Add(attachment);

                        // set correct docstate, this doc is error, continue import, add to list of wiped documents, check at the end if no more valid docs, finish import with error
                        attachment.DocumentState.State = DocumentState.DocumentStates.Error;
                        attachment.DocumentState.Note = $"General error: {e.Message}";

                        // if none of the documents in list are valid, set BatchResult invalid, and throw exception
                        // done later in ParseMessage() method
                        if (selectedWorkflow.WorkflowType == Brateria.Enterprise.Common.Interfaces.WorkflowType.Routing)
                            continue;

                        // For any workflow type other than Routing, processing also continues with
                        // the next document.
                        continue;
                    }
                    //else regular exception handling
                    else
                    {
                        //update document manager with error!
                        UpdateDossierManagerState(docProcess, attachment, ActivityStates.Error, e.Message);

                        // A bare throw keeps the original exception and its stack trace.
                        throw;
                    }
                }
            }

            // the documents/batches/folder with children are processed, can be passed though the validation and so on
            // we have to check here if there are any valid documents available
            if (selectedWorkflow.IgnoreErrorDocuments)
            {
                // Children of failed documents are cleared so that nothing below an error document
                // is processed further.
                var docsError = docProcess.AllDocumentsAllLevelsError;

                // clear all the children in the error documents
                foreach (var d in docsError)
                {
                    d.Children.Clear();
                }

                if (!docProcess.AllExportDocuments.Any())
                {
                    // The note of the first error document becomes the dossier error message.
                    UpdateDossierManagerState(docProcess, docProcess.Attachments.FirstOrDefault(), ActivityStates.Error, docProcess.AllExportDocumentsError.First().DocumentState.Note);
                    throw new Exception("Batch has no valid documents and cannot be processed");
                }
            }

            // update extinfo about whole message
            if (docProcess.SelectedWorkflow.ContentSettings.ImportMessageFile)
            {
                Progress.Report(new ProgressMessage("Adding message file as first page to the batch", docProcess.EntityProcess.Id));
                
                // The message document is inserted after the valid-document check and placed first
                // in the list.
                docProcess.Attachments.Insert(0, new WorkflowDocument(docProcess.CurrentMessagePath, docProcess.CurrentMessagePath)
                {
                    OriginType = OriginTypes.Msg
                });
            }


            // Process basic tag, AFTER we have truly appended the message as a file to the document list...
            docProcess.ProcessTag1 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag1) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag1, docProcess) : string.Empty;
            docProcess.ProcessTag2 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag2) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag2, docProcess) : string.Empty;
            docProcess.ProcessTag3 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag3) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag3, docProcess) : string.Empty;
            docProcess.ProcessTag4 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag4) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag4, docProcess) : string.Empty;
            docProcess.ProcessTag5 = !string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTag5) ? BaseFieldPop.ConvertText(selectedWorkflow.ProcessTag5, docProcess) : string.Empty;


            // processing of the tagdescription
            if (!string.IsNullOrWhiteSpace(selectedWorkflow.ProcessTagDescription))
                docProcess.ProcessTagDescription = BaseFieldPop.ConvertText(selectedWorkflow.ProcessTagDescription, docProcess);
            else
            {
                // implicit replace depending on type is from is default, folder, file or message
                // the ProcessTagDescriptionWasNull == false flag is not needed anymore in the adapter, because we are setting it here!
                switch (docProcess.Info.ObjectType)
                {
                    // With no configured description, a default is chosen from the import object
                    // type.
                    case ImportObjectTypes.Ews:
                        docProcess.ProcessTagDescription = $"[FROM] {docProcess.Info.From} - [SUBJECT] {docProcess.Info.Subject}";
                        break;
                    case ImportObjectTypes.File:
                        docProcess.ProcessTagDescription = docProcess.Info.FileName;
                        break;
                    case ImportObjectTypes.Folder:
                        docProcess.ProcessTagDescription = docProcess.Info.FolderName;
                        break;
                    case ImportObjectTypes.StufMessage:
                        docProcess.ProcessTagDescription = docProcess.Info.MessageFileNameFull;
                        break;
                    case ImportObjectTypes.DatabaseRecord:
                        docProcess.ProcessTagDescription = docProcess.Info.FileName;
                        break;
                    default:
                        // For other types the current description is left unchanged.
                        docProcess.ProcessTagDescription = docProcess.ProcessTagDescription;
                        break;
                }
            }

            // Copy ocrs from no attachments to merged sorting message
            if (docProcess.CurrentMessage != null)
            {
                // get list of all documents (Includes message doc)
                var list = docProcess.AllDocumentsAllLevels;

                foreach (var d in docsBodyNoAttachments)
                {
                    foreach (var d2 in list)
                    {
                        foreach (var m in d2.Media)
                        {
                            // A body document matches when its original name is equal and its
                            // stored path equals the saved one with "\A\" replaced by "\A\0\". For
                            // example, "C:\w\A\body.html" matches "C:\w\A\0\body.html".
                            if (d2.OriginalFileName.Equals(d.OriginalFileName) && d2.StoredFullName.Equals(d.StoredFullName.Replace("\\A\\", "\\A\\0\\")))
                            {
                                // Only media without OCR results are filled, so results already
                                // present are kept.
                                if (m.OcrResults == null || !m.OcrResults.Any())
                                    m.OcrResults = d.Media[0].OcrResults;
                            }
                        }

                    }
                }
            }


            if (docProcess.SelectedWorkflow.StoreExtInfo)
            {
                StoreExtInfo(docProcess);
            }

            // Materialize Import_Field values registered by v7 scripting adapters
            // into DocumentProcess.ExtInfo.Children so downstream workflow activities (classification
            // skip forms, RuleMatching requirements/conditions, etc.) can read them by Id via GetExtInfoValue.
            ImportedMetadataMaterializer.Materialize(docProcess);

            // Merge metadata fields the importer wrote as JSON (e.g.
            // _DMHandlerIndices_FileResult.json) into this process's metadata
            // by *FielID (stamping each field's OriginatingDocumentID). Without
            // this the adapter's db.DocumentBatchInsert for the batch doc no-ops.
            MergeMetadataFieldsFromJson(docProcess);

            // When pending batches are processed, the step is logged as Completed and the workflow
            // runs at once. Otherwise it is logged as Pending and only stored.
            if (BaseImporter.ActiveServiceSettings.IsProcessPendingBatches)
            {
                ReportDataHandler.LogEndProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Suspended, ActivityStates.Completed, "", false, ActivityTypes.Import);

                // Call start workflow only when active, otherwise graceful shutdown will not work...
                ProcessWorkflow(fileConverter, docProcess, this);
            }
            else
            {
                ReportDataHandler.LogEndProcessStep(null, _imp.BaseSettings.DataBaseSettings, docProcess, ActivityStates.Suspended, ActivityStates.Suspended, "", false, ActivityTypes.Import);

                StoreWorkflow(docProcess, this);
            }
        }

        /// <summary>
        /// All imported zip documents are appended first, then all imported msg documents, each in
        /// attachment order. Other origin types are skipped, and sortedList is extended, not
        /// replaced.
        /// </summary>
        private void AddZipAndMsgToList(List<WorkflowDocument> sortedList, List<WorkflowDocument> attachments)
        {
            //the zip file needs be be included if it was set to be included during file conversion, and this to be correctly packaged
            foreach (var a in attachments)
            {
                if (a.OriginType == OriginTypes.Archive)
                {
                    sortedList.Add(a);
                }
            }

            //the msg file needs be be included if it was set to be included during file conversion, and this to be correctly packaged
            foreach (var a in attachments)
            {
                if (a.OriginType == OriginTypes.Msg)
                {
                    sortedList.Add(a);
                }
            }
        }

     
        /// <summary>
        /// Returns 1 when a body document was added to doc, otherwise 0. A body is saved only for
        /// the four structures below. Any failure is rethrown as a plain Exception carrying only
        /// the inner message.
        /// </summary>
        private int CheckSaveEmailBody(BaseDocumentProcess docProcess, WorkflowDocument doc, MailMessage msg, FileConverter fileConverter)
        {
            var selectedWorkflow = docProcess.SelectedWorkflow;
            var contentSettings = selectedWorkflow.ContentSettings;
            int processId = docProcess.ProcessId;

            int addedBodyCount = 0;

            if (contentSettings.ImportContentStructure == MailImportContentStructures.AttachmentsAndBody
                || contentSettings.ImportContentStructure == MailImportContentStructures.AttachmentsAndBodyAndMsg
                || contentSettings.ImportContentStructure == MailImportContentStructures.Body
                || contentSettings.ImportContentStructure == MailImportContentStructures.BodyAndAttachments)
            {
                Progress.Report(new ProgressMessage("Saving email body", processId));
                try
                {
                    //embed the body file in the document name itself, so that operations like separate and validate do not throw away the body file

                    string path = IO.Path.Combine(IO.Path.GetDirectoryName(doc.StoredFullName), IO.Path.GetFileNameWithoutExtension(doc.StoredFullName));
                    // The body name is built from the message's stored path without its extension.
                    // For example, "C:\p\A\mail.msg" becomes "C:\p\A\mail" before the body name is
                    // generated.
                    string bodyFileName = fileConverter.ConvertHtmlBody(msg, docProcess.GenerateBodyFileNameEmbedded(path), selectedWorkflow.GetActivityByType<ConvertSettings>(), contentSettings.BodyWithMessageHeader);

                    WorkflowDocument bodyDoc = new WorkflowDocument(bodyFileName, bodyFileName)
                    {
                        OriginType = OriginTypes.Body,
                        Parent = doc,
                        PropAuthor = doc.PropAuthor,
                        PropDateCreated = doc.PropDateCreated,
                        PropDateLastSaved = doc.PropDateLastSaved,
                        PropLastSavedBy = doc.PropLastSavedBy,
                        PropTitle = doc.PropTitle,
                        PropLanguage = doc.PropLanguage,
                        PropTags = doc.PropTags,
                        OriginalObjectFileName = doc.StoredFullName
                    };
                    // The body document is flagged as generated, not imported.
                    bodyDoc.Media[0].IsGenerated = true;

                    doc.Children.Add(bodyDoc);
                    // The count is set only after the body has been attached. A failure in the
                    // switch below still throws through the catch.
                    addedBodyCount = 1;

                    switch (contentSettings.UserFileNameContentType)
                    {
                        case UserFileNameContentTypes.Subject: //the email subject
                            string subject = RemoveInvalidPathChars(msg.Subject);
                            // Subjects are cut to 200 characters, so a 250-character subject keeps
                            // its first 200.
                            if (subject.Length > 200)
                            {
                                bodyDoc.UserFileName = subject.Substring(0, 200);
                            }
                            else
                            {
                                bodyDoc.UserFileName = subject;
                            }
                            // The parent message takes the same name as its body document.
                            doc.UserFileName = bodyDoc.UserFileName;
                            break;
                        case UserFileNameContentTypes.FileName:
                            // For origins other than messages and imported msg files, the body
                            // keeps the name it was constructed with, and the parent receives that
                            // name.
                            if (doc.OriginType == OriginTypes.Msg)
                            {
                                bodyDoc.UserFileName = RemoveInvalidPathChars(IO.Path.GetFileNameWithoutExtension(doc.OriginalFileName));
                            }
                            doc.UserFileName = bodyDoc.UserFileName;
                            break;
                        default:
                            // An unknown content type throws here and is rewrapped by the catch
                            // below.
                            throw new Exception("Unhandled UserFileNameContentType: " + contentSettings.UserFileNameContentType);
                        case UserFileNameContentTypes.ExistingName: //keep the existing
                            // The body's current name is copied onto the parent unchanged.
                            doc.UserFileName = bodyDoc.UserFileName;
                            break;
                    }
                }

                catch (Exception e)
                {
                    throw new Exception("Error saving message to memorystream for embedded message: " + e.Message);
                }
                
                

            }

            return addedBodyCount;
        }

    }

}
