/*
 * Handles mail attachments for import. StoreAttachments writes each attachment and linked resource
 * of a MailMessage into the process's attachment working folder under a running number. Where the
 * extension is missing or too long, it identifies the file type. It then records the files as
 * WorkflowDocument children of the ImportInfo. ProcessAttachment later decides for each document
 * whether the selected workflow's content settings skip, accept, import anyway or reject it, and
 * renames files on disk to match. The remaining members send error notification mails, run the
 * script error activity and build log text for rule matches, all reporting through the shared
 * Progress.
 */
namespace Brateria.Enterprise.Core.BaseConnectors;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Exceptions;
using static Common.FileSanitizer;
using Settings;
using Brateria.Enterprise.Activities.MailNotification;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures;
using Aspose.Cells;
using Aspose.Email;
using Aspose.Email.Outlook;
using Microsoft.EntityFrameworkCore;
using Common;
using Brateria.Enterprise.Activities.FileConverter;

public abstract partial class BaseConnector : IDisposable {
    /// <summary>
    /// Returns false when the document is skipped (ignored format or the Ignore logic), true when
    /// it stays for import, and throws for the ThrowError logic. The extension repair runs between
    /// two ignore checks, so a name that only gets an extension during repair is still filtered.
    /// </summary>
    protected virtual bool ProcessAttachment(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fileConverter)
    {
        var processId = docProcess.EntityProcess.Id;
        var curWorkflow = docProcess.SelectedWorkflow;

        // Upper-case extension without the dot, e.g. "report.pdf" gives "PDF" and "scan" gives an
        // empty string.
        var fileExtention = Path
            .GetExtension(doc.OriginalFileName)
            .ToUpper()
            .Replace(".", "");

        string safeDocumentName;
        // The display name used in every progress message and note depends on this setting. When
        // it is set, "a.pdf" shows as "[*]a[*].pdf"; otherwise only the stored file name on disk
        // is shown.
        if (BaseImporter.BaseSettings?.LoggingSettings?.IsStoreInfoAttachments == true)
        {
            safeDocumentName = $"[*]{Path.GetFileNameWithoutExtension(doc.OriginalFileName)}[*]{Path.GetExtension(doc.OriginalFileName)}";
        }
        else
        {
            safeDocumentName = Path.GetFileName(doc.StoredFullName);
        }

        // check if filetype is ignored
        if (curWorkflow.ContentSettings.IsIgnoredFileFormat(doc.OriginalFileName))
        {
            // First check, made on the original name before any extension repair.
            Progress.Report(new ProgressMessage("\t\tIgnoring file format: " + safeDocumentName, processId));
            return false;
        }

        // Check if file extension exists
        if (string.IsNullOrWhiteSpace(fileExtention) || fileExtention.Length > 4)
        {
            // An empty extension or one longer than four characters (e.g. "BACKUP") counts as
            // missing. A sibling of the stored file with the stored name plus a short extension is
            // looked for; SingleOrDefault throws if more than one such file matches.
            var info = new DirectoryInfo(Path.GetDirectoryName(doc.StoredFullName)).GetFiles(Path.GetFileName(doc.StoredFullName) + ".???", SearchOption.TopDirectoryOnly).SingleOrDefault();

            if (info != null && !string.IsNullOrWhiteSpace(info.Extension))
            {
                // Only the original name gains the sibling's extension, e.g. "scan" becomes
                // "scan.pdf"; the stored file and Media[0] are left unchanged on this branch.
                doc.OriginalFileName = doc.OriginalFileName + info.Extension;
                // Set the new safe document name
                if (BaseImporter.BaseSettings!.LoggingSettings!.IsStoreInfoAttachments)
                {
                    safeDocumentName = $"[*]{Path.GetFileNameWithoutExtension(doc.OriginalFileName)}[*]{Path.GetExtension(doc.OriginalFileName)}";
                }
                else
                {
                    safeDocumentName = Path.GetFileName(doc.StoredFullName);
                }
            }
            else
            {
                var oldName = doc.StoredFullName;
                // With no usable sibling, the type is identified from the file content and the
                // result is used as the new extension.
                fileExtention = new FileConverter(Progress, docProcess.EntityProcess.Id, Ct, docProcess.AccountSettings.SanitationMode).IdentifyUnknownFileType(oldName);
                Progress.Report(new ProgressMessage("Attachment " + safeDocumentName + " has no extension and was identified as '" + fileExtention + "'", processId));
                // Path.ChangeExtension adds the dot when the identified type has none; File.Move
                // throws if a file with the new name already exists.
                System.IO.File.Move(oldName, System.IO.Path.ChangeExtension(oldName, fileExtention));

                doc.OriginalFileName = Path.ChangeExtension(doc.OriginalFileName, fileExtention);

                // redetermine safe document name
                if (BaseImporter.BaseSettings!.LoggingSettings!.IsStoreInfoAttachments)
                {
                    safeDocumentName = $"[*]{Path.GetFileNameWithoutExtension(doc.OriginalFileName)}[*]{Path.GetExtension(doc.OriginalFileName)}";
                }
                else
                {
                    safeDocumentName = Path.GetFileName(doc.StoredFullName);
                }

                // Media[0] is pointed at the renamed file so later steps read the file that now
                // exists on disk.
                doc.Media[0].FileName = System.IO.Path.ChangeExtension(doc.StoredFullName, fileExtention);
            }
        }

        // check if filetype is ignored
        if (curWorkflow.ContentSettings.IsIgnoredFileFormat(doc.OriginalFileName))
        {
            // Repeated because the repair above may have given the name an extension that is on
            // the ignore list.
            Progress.Report(new ProgressMessage("\t\tIgnoring file format: " + safeDocumentName, processId));
            return false;
        }

        if (curWorkflow.ContentSettings.IsValidContent(doc.OriginalFileName))
        {
            Progress.Report(new ProgressMessage("Setting attachment for import: " + safeDocumentName, processId));

            var fullName = doc.StoredFullName;

            // The file is renamed only when the target name does not exist yet and the source is
            // still there. Media[0], and the original recorded under the old name, are updated
            // only when the move happens.
            if (!System.IO.File.Exists(curWorkflow.ContentSettings.ReplaceExtension(fullName)))
            {
                var oldFullName = fullName;
                fullName = curWorkflow.ContentSettings.ReplaceExtension(fullName);
                Progress.Report(new ProgressMessage("Changing '" + safeDocumentName + "' extension to '" + Path.GetExtension(fullName) + "'", processId));

                if (File.Exists(oldFullName))
                {
                    File.Move(oldFullName, fullName);
                    doc.Media[0].FileName = fullName;
                    docProcess.OriginalImportedFiles.Where(p => p.StoredFullName == oldFullName).ToList().ForEach(p => p.Media[0].FileName = fullName);
                }
            }
        }
        else
        {
            // Only the three handled logics have an effect here; any other value leaves the
            // attachment for import without a note.
            switch (curWorkflow.ContentSettings.UnsupportedContentLogic)
            {
                // Ignore attachment
                case UnsupportedContentLogics.Ignore:
                    Progress.Report(new ProgressMessage("\t\tIgnoring attachment: " + safeDocumentName, processId));
                    // The note is joined with " | " only when one already exists, e.g. "" becomes
                    // "Attachment ignored: x" and "A" becomes "A | Attachment ignored: x".
                    docProcess.EntityProcess.ProcessNote += (String.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + "Attachment ignored: " + safeDocumentName;
                    return false;

                // Throw exception
                case UnsupportedContentLogics.ThrowError:
                    throw new UnsupportedTypeException("Unsupported attachment type " + safeDocumentName);

                // Change import state
                case UnsupportedContentLogics.ImportAll:
                    Progress.Report(new ProgressMessage("Setting attachment for import (Unsupported type): " + safeDocumentName, processId));
                    // The attachment is kept for import even though IsValidContent rejected it;
                    // only the note records this.
                    docProcess.EntityProcess.ProcessNote += (String.IsNullOrEmpty(docProcess.EntityProcess.ProcessNote) ? "" : " | ") + "Unsupported attachment imported: " + safeDocumentName;
                    break;
            }
        }

        return true;
        
    }
    
    /// <summary>
    /// Aspose attachments save themselves; any other object is handled as a FileInfo and copied.
    /// FileInfo.CopyTo without overwrite throws if the target already exists.
    /// </summary>
    protected void SaveBaseObject(object a, string fileName) {
        if (a is AttachmentBase att) {
            att.Save(fileName);
        } else {
            (a as FileInfo)!.CopyTo(fileName);
        }
    }

/// <summary>
/// Each of the three error notifications is sent only when its activity is configured and enabled,
/// and each is independent of the others. CancellationToken.None keeps them from being cancelled by
/// the connector's token.
/// </summary>
protected void SendNotificationMailsError(BaseDocumentProcess docProcess) {

        var errorForward = docProcess?.SelectedWorkflow?.GetActivityByType<EmailNotificationSettingsErrorForward>();
        if (errorForward != null && errorForward.Enabled) {
            var mailNotifierFw = new MailNotifierFw(Progress, docProcess.EntityProcess.Id, CancellationToken.None) { FieldPop = BaseFieldPop };
            mailNotifierFw.SendNotificationMailForward(docProcess, errorForward, true);
        }
        var errorOriginator = docProcess?.SelectedWorkflow?.GetActivityByType<EmailNotificationSettingsErrorOriginator>();
        if (errorOriginator != null && errorOriginator.Enabled) {
            var mailNotifierRp = new MailNotifierReply(Progress, docProcess.EntityProcess.Id, CancellationToken.None) { FieldPop = BaseFieldPop };
            // The reply must be generated before the send below, because the send loads the
            // message from CurrentReplyMessagePath.
            mailNotifierRp.GenerateReplyMessage(docProcess, docProcess.SelectedWorkflow.GetActivityByType<EmailNotificationSettingsErrorOriginator>(), true);
            mailNotifierRp.SendNotificationMailReply(docProcess, errorOriginator, true, MailMessage.Load(docProcess.CurrentReplyMessagePath));
        }
        var errorGeneral = docProcess?.SelectedWorkflow?.GetActivityByType<EmailNotificationSettingsErrorOther>();
        if (errorGeneral != null && errorGeneral.Enabled) {
            var mailNotifierO = new MailNotifierOther(Progress, docProcess.EntityProcess.Id, CancellationToken.None) { FieldPop = BaseFieldPop };
            mailNotifierO.SendNotificationMailOther(docProcess, errorGeneral, true);
        }
    }
    /// <summary>
    /// Uses the last recorded exception and its container. With none recorded, it falls back to an
    /// Import container named "Unknown" and a generic exception, so the script activity always
    /// receives both.
    /// </summary>
    protected void ExecuteScriptErrorActivity(BaseDocumentProcess docProcess, bool isGlobalError) {
        var ex = docProcess.Exceptions?.LastOrDefault();
        var cont = ex?.ActivityContainer ?? new ActivityContainer { ActivityType = ActivityTypes.Import, Name = "Unknown" };
        var exception = ex?.Exception ?? new Exception("Workflow entered error state");
        ActivityContainer.ExecuteScriptErrorActivity(docProcess, cont, exception, isGlobalError, BaseFieldPop, Progress, CancellationToken.None, docProcess.ProcessId);
    }

    /// <summary>
    /// importInfo is cast to ImportInfo, so any other implementation throws InvalidCastException.
    /// Log types not listed return an empty string.
    /// </summary>
    protected string CreateLogMessage(LogMessages type, IImportInfo importInfo, ActivityContainer cont)
    {
        var msg = "";
        string? subject, fileName;

        switch (((ImportInfo)importInfo).ObjectType)
        {
            case ImportObjectTypes.Ews:
            case ImportObjectTypes.Pst:
                // Only the part of the message id before '@' is logged, e.g. "abc123@host" gives
                // "abc123".
                subject = ((ImportInfo)importInfo).MessageID?.Split('@')[0];
                msg = type switch
                {
                    LogMessages.RuleDelete      => $"Message '{subject}' is matched to container '{cont.Name}' ({cont.Id}) and is set for deletion without import",
                    LogMessages.RuleIgnore      => $"Message '{subject}' is matched to container '{cont.Name}' ({cont.Id}) and will be ignored",
                    LogMessages.RuleImport      => $"Message '{subject}' is matched to container '{cont.Name}' ({cont.Id}) and will be processed.",
                    LogMessages.RuleFinalize    => $"Message '{subject}' is matched to container '{cont.Name}' ({cont.Id}) and will be finalized only.",
                    LogMessages.NoRuleIgnored   => "Message '" + subject + "' does not match any containers and will be ignored",
                    _                           => msg
                };
                break;
            default:
                // When attachment info may not be stored, only the extension is logged, e.g.
                // ".pdf" instead of "invoice.pdf".
                fileName = BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments
                    ? ((ImportInfo)importInfo).FileName
                    : Path.GetExtension(((ImportInfo)importInfo).FileName);

                msg = type switch
                {
                    LogMessages.RuleDelete      => $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and is set for deletion without import",
                    LogMessages.RuleIgnore      => $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and will be ignored",
                    LogMessages.RuleImport      => $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and will be processed",
                    LogMessages.RuleFinalize    => $"File '{fileName}' is matched to container '{cont.Name}' ({cont.Id}) and will be finalized only",
                    LogMessages.NoRuleIgnored   => "File '" + fileName + "' does not match any containers and will be ignored",
                    _                           => msg
                };
                break;
        }

        return msg;
    }

    public void ArchiveMessageReplyError(BaseDocumentProcess docProcess) {

    }

    /// <summary>
    /// Hook for derived connectors to add data to the import info; the base does nothing.
    /// </summary>
    protected virtual void ExtendImportInfo(ImportInfo info) { }

    /// <summary>
    /// One counter runs across all three loops, so every saved file gets a distinct number. For
    /// example, two attachments and then one linked resource become "1.pdf", "2.docx" and "3.png".
    /// An attachment type of -1 accepts all types. Files are saved even when the type filter then
    /// leaves them out of Children.
    /// </summary>
    protected void StoreAttachments(MailMessage msg, ImportInfo mo, BaseDocumentProcess docProcess, MailAttachmentTypes attachmentType) {
        int i = 0;
        if (docProcess?.AccountSettings == null)
            throw new InvalidOperationException("AccountSettings must be set before StoreAttachments is called.");
        int procId = docProcess.EntityProcess?.Id ?? 0;
        SanitationModes sm = docProcess.AccountSettings.SanitationMode;
        foreach (Attachment a in msg.Attachments) {
            // Every attachment name is recorded, including embedded messages that are not saved
            // here.
            mo.RootAttachmentNames.Add(a.Name);
            i++; 
            string ext = Path.GetExtension(RemoveInvalidPathChars(a.Name));
            // Embedded mails (message/rfc822, .msg or .eml) are skipped by this loop.
            if (!(a.ContentType.MediaType.Equals("message/rfc822") || ext.ToLower().Equals(".msg") || ext.ToLower().Equals(".eml"))) {
                string fileName = Path.Combine(docProcess.AttachmentWorkingFolder, i + ext);
                a.Save(fileName);
                string attachmentName = RemoveInvalidPathChars(a.Name);
                // A missing extension or one longer than five characters including the dot
                // triggers type identification from the saved content; the file is then renamed to
                // match.
                if (string.IsNullOrWhiteSpace(ext) || ext.Length > 5) {
                        ext = new FileConverter(Progress, procId, Ct, sm).IdentifyUnknownFileType(fileName);
                        Progress.Report(new ProgressMessage("Attachment '" + attachmentName + "' has no extension and was identified as '" + ext + "'"));
                    System.IO.File.Move(fileName, System.IO.Path.ChangeExtension(fileName, ext));
                        attachmentName = a.Name + ext;
                        fileName = System.IO.Path.ChangeExtension(fileName, ext);
                }
                if ((int)attachmentType == -1 || attachmentType == MailAttachmentTypes.Regular) {
                    mo.Children.Add(new WorkflowDocument(attachmentName, fileName, MailAttachmentTypes.Regular));
                }
            }
        }

        // Inline resources without a resolvable name are skipped but still use up a counter value.
        foreach (LinkedResource linkedResource in msg.LinkedResources) {
            i++;
            string? resolvedName = ResolveLinkedResourceName(linkedResource);
            if (resolvedName != null) {
                string ext = Path.GetExtension(RemoveInvalidPathChars(resolvedName));
                string fileName = Path.Combine(docProcess.AttachmentWorkingFolder, i + ext);
                linkedResource.Save(fileName);
                if (string.IsNullOrEmpty(ext) || ext.Length > 5) {
                    // Embedded messages keep their extension-less name and are not identified.
                    if (!linkedResource.ContentType.MediaType.Equals("message/rfc822")) {
                        ext = new FileConverter(Progress, procId, Ct, sm).IdentifyUnknownFileType(fileName);
                        Progress.Report(new ProgressMessage("Inline attachment " + resolvedName + " has no extension and was identified as '" + ext + "'"));
                        resolvedName += ext;
                        System.IO.File.Move(fileName, System.IO.Path.ChangeExtension(fileName, ext));
                        fileName = System.IO.Path.ChangeExtension(fileName, ext);
                    }
                }
                // A PDF is always added and typed Regular regardless of the filter; other
                // resources are added as Inline only when the filter allows.
                if ((int)attachmentType == -1 || attachmentType == MailAttachmentTypes.Inline || Path.GetExtension(fileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase)) {
                    mo.Children.Add(new WorkflowDocument(resolvedName, fileName, Path.GetExtension(fileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase) ? MailAttachmentTypes.Regular : MailAttachmentTypes.Inline));
                }
            }
        }
        // Applies the same linked-resource handling to resources nested in each alternate view.
        foreach (AlternateView av in msg.AlternateViews) {
            foreach (LinkedResource a in av.LinkedResources) {
                i++;
                string? resolvedName = ResolveLinkedResourceName(a);
                if (resolvedName != null) {
                    string ext = Path.GetExtension(RemoveInvalidPathChars(resolvedName));
                    string fileName = Path.Combine(docProcess.AttachmentWorkingFolder, i + ext);
                    a.Save(fileName);
                    if (string.IsNullOrEmpty(ext) || ext.Length > 5) {
                        if (!a.ContentType.MediaType.Equals("message/rfc822")) {
                            ext = new FileConverter(Progress, procId, Ct, sm).IdentifyUnknownFileType(fileName);
                            Progress.Report(new ProgressMessage("Inline attachment " + resolvedName + " has no extension and was identified as '" + ext + "'"));
                            resolvedName += ext;
                            System.IO.File.Move(fileName, System.IO.Path.ChangeExtension(fileName, ext));
                            fileName = System.IO.Path.ChangeExtension(fileName, ext);
                        }
                    }
                    if ((int)attachmentType == -1 || attachmentType == MailAttachmentTypes.Inline || Path.GetExtension(fileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase)) {
                        mo.Children.Add(new WorkflowDocument(resolvedName, fileName, Path.GetExtension(fileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase) ? MailAttachmentTypes.Regular : MailAttachmentTypes.Inline));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Prefers the content type name. Otherwise it takes the content id before '@', e.g.
    /// "image001.png@01AB" gives "image001.png". A content id without '@' yields null after a
    /// progress report.
    /// </summary>
    private string? ResolveLinkedResourceName(LinkedResource resource) {
        if (!string.IsNullOrWhiteSpace(resource.ContentType?.Name)) {
            return RemoveInvalidPathChars(resource.ContentType.Name);
        }

        if (!string.IsNullOrWhiteSpace(resource.ContentId) && resource.ContentId.Contains("@")) {
            return RemoveInvalidPathChars(resource.ContentId.Substring(0, resource.ContentId.IndexOf("@")));
        }

        Progress.Report(new ProgressMessage("Inline attachment has no filename and will be ignored. ContentID: " + resource.ContentId));
        return null;
    }
}
