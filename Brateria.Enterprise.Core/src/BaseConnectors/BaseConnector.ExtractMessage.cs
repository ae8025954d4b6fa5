/*
 * Turns an .eml or .msg workflow document into a parent with child documents. CheckExtractMessage
 * loads the mail with Aspose.Email and copies its ids, dates, sender and recipients onto the
 * document. It then has CheckSaveEmailBody store the body, saves attachments, inline resources and
 * alternate-view resources into a folder beside the stored file, and passes each one to
 * ProcessDoc. ProcessDoc routes a document by extension and calls back into CheckExtractMessage
 * for nested mails, so mails inside mails are handled recursively. It first gathers the volumes of
 * split .7z and .rar archives and drops every volume but the first. A child is kept only when
 * ProcessDoc returns true, and the children are finally reordered by the workflow's
 * ImportContentStructure.
 */
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Mime;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;
using MailAddress = Brateria.Enterprise.Common.Structures.MailAddress;

namespace Brateria.Enterprise.Core.BaseConnectors;

/// <summary>
/// Core method for the connector components
/// </summary>
public abstract partial class BaseConnector : IDisposable
{
    #region Check methods

    /// <summary>
    /// Check the document
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="docProcess"></param>
    /// <param name="fc"></param>
    /// <exception cref="UnsupportedTypeException"></exception>
    [SupportedOSPlatform("windows")]
    private void CheckExtractMessage(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fc)
    {
        // The selected workflow drives everything below: its ContentSettings choose what is
        // extracted, and IgnoreErrorDocuments decides whether a failure marks the document as an
        // error or propagates to the caller.
        var workflow = docProcess.SelectedWorkflow;

        var contentSettings = workflow.ContentSettings;
        // The extension comes from the first medium's file name in lowercase, so .EML and .Msg
        // match too; the method assumes Media holds at least one entry.
        var ext = Path.GetExtension(doc.Media[0].FileName.ToLower());

        var processID = docProcess.ProcessId;

        //*** Maak directory aan voor media van het bestand
        var directory = Path.Combine(Path.GetDirectoryName(doc.StoredFullName),
            Path.GetFileNameWithoutExtension(doc.StoredFullName));
        // Holds only text for progress messages, and it is reassigned for each regular attachment
        // later on.
        var fileName = "";

        // For any other extension, or when MailImportHandling is not Extract, the document is left
        // untouched and the method just returns.
        if (ext.Equals(".eml") || ext.Equals(".msg"))
        {
            if (contentSettings.MailImportHandling == MailImportHandling.Extract)
            {
                // The folder sits next to the stored file and is named after it without its
                // extension, so store\mail.eml gives store\mail; every saved attachment and
                // embedded message goes inside it.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                MailMessage mailMessage = null;

                // With IsStoreInfoAttachments on, the original name is shown wrapped in [*]
                // markers, so report.msg becomes [*]report[*].msg; the null-conditional chain
                // treats missing settings as off.
                if (BaseImporter?.BaseSettings?.LoggingSettings?.IsStoreInfoAttachments == true)
                {
                    fileName = "[*]" + Path.GetFileNameWithoutExtension(doc.OriginalFileName) + "[*]" +
                               Path.GetExtension(doc.OriginalFileName);
                }
                else
                {
                    fileName = Path.GetFileName(doc.StoredFullName);
                }

                Progress.Report(new ProgressMessage("Setting attachment for import: " + fileName, processID,
                    ProgressTypes.Obsolete));

                try
                {
                    // The load options are picked by extension; the default arm is never reached
                    // because the outer check already limits ext to .eml or .msg.
                    mailMessage = ext switch
                    {
                        ".eml" => MailMessage.Load(doc.Media[0].FileName, new EmlLoadOptions()),
                        ".msg" => MailMessage.Load(doc.Media[0].FileName, new MsgLoadOptions()),
                        _ => throw new Exception("Unhandled message file type: " + doc.Media[0].FileName)
                    };
                }
                catch (Exception ex)
                {
                    // A load failure marks the document as an errored Body document and stops, but
                    // only when the workflow ignores error documents and the document is not
                    // tagged Ignore; otherwise the exception goes up to the caller, such as
                    // ProcessDoc's own catch.
                    if (workflow.IgnoreErrorDocuments && doc.OriginType != OriginTypes.Ignore)
                    {
                        doc.OriginType = OriginTypes.Body;
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = ex.Message;
                        return;
                    }

                    throw;
                }

                var fileMessage = Path.GetFileName(doc.OriginalFileName);
                // Every extracted mail is tagged Body unless it was already tagged Ignore; the
                // child reordering at the end filters on these tags.
                if (doc.OriginType != OriginTypes.Ignore)
                {
                    doc.OriginType = OriginTypes.Body;
                }

                // An id that is empty, whitespace or shorter than four characters is replaced by
                // E_ followed by the text form of a SHA-256 hash of the stored file, computed when
                // the document is not tagged SourceImport, so identical stored content yields the
                // same id.
                if (string.IsNullOrWhiteSpace(mailMessage.MessageId) ||
                    (mailMessage.MessageId != null && mailMessage.MessageId.Length < 4))
                {
                    byte[] hash = null;
                    if (doc.OriginType != OriginTypes.SourceImport)
                    {
                        hash = HashHelper.ComputeSha256(doc.StoredFullName);
                    }

                    doc.MessageID = "E_" + BytesToString(hash);

                    // The generated id is also written to the importer's message log for this
                    // process.
                    BaseImporter.AddMessage(
                        "---> Message ID not found, using generated hash value: " + doc.MessageID,
                        docProcess.ProcessId);
                }
                else
                {
                    doc.MessageID = mailMessage.MessageId;
                }

                // Headers are matched without regard to case; when the header is absent, the value
                // is read from the MAPI properties of the media file instead, and whitespace-only
                // property values stay null.
                doc.MessageInReplyTo = SearchHeader(mailMessage.Headers, "in-reply-to");
                doc.MessageInReplyTo ??= GetPrInReplyToId(doc.Media[0].FileName);

                doc.MessageThreadIndex = SearchHeader(mailMessage.Headers, "thread-index");
                doc.MessageThreadIndex ??= GetPrThreadIndex(doc.Media[0].FileName);

                // The one resolved time fills the received, created and last-saved dates, each
                // converted to local time.
                var messageTime = MailMessageDateResolver.Resolve(mailMessage, doc.Media[0].FileName);

                doc.MessageDateReceived = messageTime.ToLocalTime();
                doc.Subject = mailMessage.Subject;

                doc.PropTitle = mailMessage.Subject;
                doc.PropDateCreated = messageTime.ToLocalTime();
                doc.PropDateLastSaved = messageTime.ToLocalTime();

                // The author prefers the sender's address and falls back to the display name; a
                // missing sender leaves an empty MailAddress rather than null and reports a
                // warning.
                if (mailMessage.From != null)
                {
                    doc.PropAuthor = mailMessage.From.Address ?? mailMessage.From.DisplayName;
                    doc.PropLastSavedBy = doc.PropAuthor;
                    doc.MessageFrom = new MailAddress
                    {
                        Address = mailMessage.From.Address,
                        DisplayName = mailMessage.From.DisplayName,
                        User = mailMessage.From.User
                    };
                }
                else
                {
                    doc.MessageFrom = new MailAddress { Address = "", DisplayName = "", User = "" };
                    Progress.Report(new ProgressMessage("Message FROM is empty", docProcess.ProcessId, ProgressTypes.Warning));
                }

                // To and CC are rebuilt from scratch, replacing any earlier lists, with each
                // address copied into the program's own MailAddress type.
                doc.MessageTo = [];
                foreach (var address in mailMessage.To)
                {
                    doc.MessageTo.Add(new MailAddress
                    {
                        Address = address.Address,
                        DisplayName = address.DisplayName,
                        User = address.User
                    });
                }

                doc.MessageCC = [];
                foreach (var address in mailMessage.CC)
                {
                    doc.MessageCC.Add(new MailAddress
                    {
                        Address = address.Address,
                        DisplayName = address.DisplayName,
                        User = address.User
                    });
                }

                try
                {
                    // The body is stored before any attachment is extracted; a failure here
                    // follows the same ignore-or-rethrow rule as the load above.
                    CheckSaveEmailBody(docProcess, doc, mailMessage, fc);
                }
                catch (Exception ex)
                {
                    if (workflow.IgnoreErrorDocuments && doc.OriginType != OriginTypes.Ignore)
                    {
                        doc.OriginType = OriginTypes.Body;
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = ex.Message;
                        return;
                    }

                    throw;
                }

                //*** Description messages that exceptions occurs when processing the message, but do not stop the workflow.
                try
                {
                    // Children are collected only for the four structures with attachments. For Body
                    // and None, this block is skipped and only the children already present are
                    // reordered below.
                    if (contentSettings.ImportContentStructure == MailImportContentStructures.Attachments ||
                        contentSettings.ImportContentStructure ==
                        MailImportContentStructures.AttachmentsAndBody ||
                        contentSettings.ImportContentStructure ==
                        MailImportContentStructures.BodyAndAttachments ||
                        contentSettings.ImportContentStructure ==
                        MailImportContentStructures.AttachmentsAndBodyAndMsg)
                    {
                        // contentCount numbers the files saved into the folder and is shared by
                        // attachments, inline resources and alternate-view resources, so each
                        // saved file gets its own name, such as 1.pdf, 2.png and 3.zip. It is
                        // raised before naming, so numbering starts at 1.
                        var contentCount = 0;

                        foreach (var a in mailMessage.Attachments)
                        {
                            // Parts without a content disposition are passed over without using up
                            // a number; with ImportAttachmentType set to EmbedUrlZoneSelect, no
                            // regular attachment is taken at all.
                            if (a.ContentDisposition == null || contentSettings.ImportAttachmentType ==
                                MailAttachmentTypes.EmbedUrlZoneSelect) continue;

                            contentCount++;

                            // The display name keeps the original name as cleaned by
                            // RemoveInvalidPathChars, or Unknown when nothing is left; the file on
                            // disk is named by number instead.
                            var attachFileName = RemoveInvalidPathChars(a.Name);

                            if (string.IsNullOrEmpty(attachFileName))
                            {
                                attachFileName = "Unknown";
                            }

                            var extension =
                                Path.GetExtension(RemoveInvalidPathChars(a.Name.ToLower()));

                            var originTypes = OriginTypes.EmbeddedFile;

                            // A part counts as a mail when its name ends in .msg or .eml or its
                            // media type is message/rfc822; an rfc822 part without such a name
                            // gets .msg appended, so Forwarded becomes Forwarded.msg.
                            if (extension.Equals(".msg") || extension.Equals(".eml") ||
                                a.ContentType.MediaType.Equals("message/rfc822"))
                            {
                                if (!extension.Equals(".msg") && !extension.Equals(".eml") &&
                                    a.ContentType.MediaType.Equals("message/rfc822"))
                                {
                                    attachFileName += ".msg";

                                    extension = ".msg";
                                }

                                // Ignore skips the part after its number was taken, which leaves a
                                // gap in the numbering. Error throws, and the surrounding catch
                                // then marks the document as an error or rethrows, depending on
                                // IgnoreErrorDocuments.
                                switch (contentSettings.EmbeddedMessageHandling)
                                {
                                    case EmbeddedMessageHandling.Ignore:
                                        Progress.Report(new ProgressMessage(
                                            "\t\tIgnoring embedded message: " + fileName, processID));
                                        continue;
                                    case EmbeddedMessageHandling.Error:
                                        throw new UnsupportedTypeException(
                                            "Embedded messages are not allowed: " + fileName);
                                    // ImportAsMessage re-saves the embedded mail through
                                    // SaveMessageFileEmbedded into a subfolder named by its
                                    // number, such as mail\2. It then adds the mail as a Body
                                    // child without processing it further.
                                    case EmbeddedMessageHandling.ImportAsMessage:
                                        Progress.Report(new ProgressMessage(
                                            "Setting embedded message for import without parsing: " + fileName,
                                            processID));

                                        originTypes = OriginTypes.Body;

                                        using (var mStream = new MemoryStream())
                                        {
                                            //*** Retrieve directory for attachments
                                            var dirMessage = Path.Combine(directory, (contentCount).ToString());
                                            // The attachment is written to memory and rewound to
                                            // the start so MailMessage.Load reads it from its
                                            // first byte.
                                            a.Save(mStream);
                                            mStream.Position = 0;

                                            var mailMessageEmbd = MailMessage.Load(mStream);
                                            var fileNameMessage = SaveMessageFileEmbedded(mailMessageEmbd, docProcess,
                                                dirMessage);
                                            // The child's display name is the attachment name, its
                                            // medium is the file written by
                                            // SaveMessageFileEmbedded, and its parent is the
                                            // current mail.
                                            var doccClone = new WorkflowDocument(attachFileName,
                                                new Medium(fileNameMessage))
                                            {
                                                Parent = doc,
                                                OriginType = OriginTypes.Body
                                            };

                                            doc.Children.Add(doccClone);
                                        }

                                        break;
                                    // Parse does the same save, then runs the child through
                                    // ProcessDoc so its own content is extracted in turn. The
                                    // child is kept only when ProcessDoc returns true.
                                    case EmbeddedMessageHandling.Parse:
                                        Progress.Report(new ProgressMessage(
                                            "Parsing embedded message file: " + fileName, processID,
                                            ProgressTypes.Normal));

                                        originTypes = OriginTypes.Body;

                                        using (var mStream = new MemoryStream())
                                        {
                                            //*** Retrieve directory for attachments
                                            var dirMessage = Path.Combine(directory, (contentCount).ToString());
                                            a.Save(mStream);
                                            mStream.Position = 0;

                                            var mailMessageEmbd = MailMessage.Load(mStream);
                                            var fileNameMessage = SaveMessageFileEmbedded(mailMessageEmbd, docProcess,
                                                dirMessage);

                                            var messageDoc = new WorkflowDocument(attachFileName,
                                                new Medium(fileNameMessage))
                                            {
                                                Parent = doc,
                                                OriginType = OriginTypes.Body
                                            };
                                            if (ProcessDoc(messageDoc, docProcess, fc))
                                            {
                                                doc.Children.Add(messageDoc);
                                            }
                                        }

                                        break;
                                }
                            }
                            else
                            {
                                // Here fileName only feeds the progress messages below: it is the
                                // numbered name, or the original name in [*] markers.
                                if (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments == false)
                                {
                                    fileName = $"{contentCount}{Path.GetExtension(attachFileName)}";
                                }
                                else
                                {
                                    fileName = "[*]" + Path.GetFileNameWithoutExtension(attachFileName) + "[*]" +
                                               Path.GetExtension(attachFileName);
                                }

                                // For archives, Ignore skips the part and Error throws. Any other
                                // ZipFileHandling value falls through, and the child is tagged
                                // Archive.
                                if (ZipExtractor.IsSupportedArchiveExtension(extension))
                                {
                                    originTypes = OriginTypes.Archive;
                                    switch (workflow.ContentSettings.ZipFileHandling)
                                    {
                                        case ZipFileHandling.Ignore:
                                            Progress.Report(new ProgressMessage(
                                                "\t\tIgnoring zip file: " + fileName, processID));
                                            continue;
                                        case ZipFileHandling.Error:
                                            throw new UnsupportedTypeException(
                                                "Zip files are not allowed: " + fileName);
                                    }
                                }

                                {
                                    // The file is saved as its number plus the lowercased
                                    // extension, so a third part named Report.PDF becomes 3.pdf in
                                    // the folder. It is saved before ProcessDoc so the processing
                                    // step finds it on disk.
                                    var attachFile = Path.Combine(directory, contentCount + extension);
                                    {
                                        var docClone = new WorkflowDocument(attachFileName, new Medium(attachFile))
                                            { OriginType = originTypes, Parent = doc };
                                        a.Save(attachFile);
                                        if (ProcessDoc(docClone, docProcess, fc))
                                        {
                                            doc.Children.Add(docClone);
                                        }
                                    }
                                }
                            }
                        }

                        // Inline resources take their name from the content type, or else from the
                        // Content-ID up to the @, so image001.png@01D2 gives image001.png. A
                        // resource with neither still uses up a number before it is skipped.
                        foreach (var att in mailMessage.LinkedResources)
                        {
                            string hefAttachFileName = null;

                            if (!string.IsNullOrWhiteSpace(att.ContentType.Name))
                            {
                                hefAttachFileName = RemoveInvalidPathChars(att.ContentType.Name);
                            }
                            else if (att.ContentId.Contains("@"))
                            {
                                hefAttachFileName = RemoveInvalidPathChars(
                                    att.ContentId.Substring(0, att.ContentId.IndexOf("@")));
                            }
                            else
                            {
                                contentCount++;
                                Progress.Report(new ProgressMessage(
                                    "Inline attachment has no filename and will be ignored. ContentID: " +
                                    att.ContentId));
                                continue;
                            }

                            // MailAttachmentClassifier decides from the message, the resource, the
                            // ImportAttachmentType setting and the name whether to import the
                            // resource; rejected resources use up no number.
                            if (!MailAttachmentClassifier.ShouldImportLinkedResource(
                                    mailMessage,
                                    att,
                                    contentSettings.ImportAttachmentType,
                                    hefAttachFileName))
                                continue;

                            contentCount++;

                            var extension =
                                Path.GetExtension(RemoveInvalidPathChars(hefAttachFileName.ToLower()));

                            var originTypes = OriginTypes.EmbeddedFile;
                            if (extension.Equals(".msg") || extension.Equals(".eml") ||
                                att.ContentType.MediaType.Equals("message/rfc822"))
                            {
                                // An rfc822 resource without a mail extension is given .msg, so
                                // both its display name and its saved file carry that extension.
                                if (!extension.Equals(".msg") && !extension.Equals(".eml") &&
                                    att.ContentType.MediaType.Equals("message/rfc822"))
                                {
                                    hefAttachFileName += ".msg";
                                    extension = ".msg";
                                }

                                //*** In tegenstelling met embedded messages wil hier de originele .msg opslaan en niet
                                //*** de parsed message opslaan.
                                originTypes = OriginTypes.Body;
                            }

                            // ZipFileHandling is not consulted here, so an archive among inline
                            // resources is always tagged Archive.
                            if (ZipExtractor.IsSupportedArchiveExtension(extension))
                            {
                                originTypes = OriginTypes.Archive;
                            }

                            // The resource is saved to the shared folder under the next number
                            // before ProcessDoc runs, just as regular attachments are.
                            var attachFile = Path.Combine(directory, contentCount + extension);

                            var attachmentDoc = new WorkflowDocument(hefAttachFileName, new Medium(attachFile))
                                { OriginType = originTypes, Parent = doc };
                            att.Save(attachFile);
                            if (ProcessDoc(attachmentDoc, docProcess, fc))
                            {
                                doc.Children.Add(attachmentDoc);
                            }
                        }

                        // Resources linked from alternate views go through the same naming,
                        // classification, numbering, tagging and saving steps as the message-level
                        // resources above, continuing the same counter.
                        foreach (var a in mailMessage.AlternateViews)
                        {
                            foreach (var att in a.LinkedResources)
                            {
                                string hefAttachFileName = null;

                                if (!string.IsNullOrWhiteSpace(att.ContentType.Name))
                                {
                                    hefAttachFileName = RemoveInvalidPathChars(att.ContentType.Name);
                                }
                                else if (att.ContentId.Contains("@"))
                                {
                                    hefAttachFileName = RemoveInvalidPathChars(
                                        att.ContentId.Substring(0, att.ContentId.IndexOf("@")));
                                }
                                else
                                {
                                    contentCount++;
                                    Progress.Report(new ProgressMessage(
                                        "Inline attachment has no filename and will be ignored. ContentID: " +
                                        att.ContentId));
                                    continue;
                                }

                                if (!MailAttachmentClassifier.ShouldImportLinkedResource(
                                        mailMessage,
                                        att,
                                        contentSettings.ImportAttachmentType,
                                        hefAttachFileName))
                                    continue;

                                contentCount++;

                                var extension =
                                    Path.GetExtension(RemoveInvalidPathChars(hefAttachFileName.ToLower()));

                                var originTypes = OriginTypes.EmbeddedFile;

                                if (extension.Equals(".msg") || extension.Equals(".eml") ||
                                    att.ContentType.MediaType.Equals("message/rfc822"))
                                {
                                    if (!extension.Equals(".msg") && !extension.Equals(".eml") &&
                                        att.ContentType.MediaType.Equals("message/rfc822"))
                                    {
                                        hefAttachFileName += ".msg";
                                        extension = ".msg";
                                    }

                                    //*** In tegenstelling met embedded messages wil hier de originele .msg opslaan en niet
                                    //*** de parsed message opslaan.
                                    originTypes = OriginTypes.Body;
                                }

                                // As with the message-level resources, ZipFileHandling is not
                                // checked here, so an archive in an alternate view is always
                                // tagged Archive.
                                if (ZipExtractor.IsSupportedArchiveExtension(extension))
                                {
                                    originTypes = OriginTypes.Archive;
                                }


                                var attachFile = Path.Combine(directory, contentCount + extension);

                                var attachmentDoc = new WorkflowDocument(hefAttachFileName, new Medium(attachFile))
                                    { OriginType = originTypes, Parent = doc };
                                att.Save(attachFile);
                                if (ProcessDoc(attachmentDoc, docProcess, fc))
                                {
                                    doc.Children.Add(attachmentDoc);
                                }
                            }
                        }
                    }

                    // The reordering runs for every structure, including Body and None, and
                    // depends on the OriginType tags given to the children above.
                    var mode = workflow.ContentSettings.ImportContentStructure;
                    var newChildren = new List<WorkflowDocument>();

                    switch (mode)
                    {
                        // None drops all children; since newChildren stays empty, the Clear and
                        // AddRange after the switch leave the list empty as well.
                        case MailImportContentStructures.None:
                            doc.Children.Clear();
                            break;

                        // Children that are neither AddMessage nor Archive keep their
                        // order, followed by whatever AddZipAndMsgToList takes from the original
                        // list.
                        case MailImportContentStructures.Attachments:
                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType != OriginTypes.Body &&
                                    child.OriginType != OriginTypes.Archive)
                                {
                                    newChildren.Add(child);
                                }
                            }
                            // AddZipAndMsgToList reads the original list, so it must run before
                            // doc.Children is cleared after the switch.
                            AddZipAndMsgToList(newChildren, doc.Children);

                            break;

                        // Here SourceImport children are held back and appended last, after the
                        // plain children and whatever AddZipAndMsgToList adds.
                        case MailImportContentStructures.AttachmentsAndBody:
                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType != OriginTypes.Body &&
                                    child.OriginType != OriginTypes.Archive &&
                                    child.OriginType != OriginTypes.SourceImport)
                                {
                                    newChildren.Add(child);
                                }
                            }
                            AddZipAndMsgToList(newChildren, doc.Children);

                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType == OriginTypes.SourceImport)
                                {
                                    newChildren.Add(child);
                                }
                            }

                            break;

                        // The order is plain children, then Archive, then SourceImport,
                        // then AddMessage.
                        case MailImportContentStructures.AttachmentsAndBodyAndMsg:
                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType != OriginTypes.Body &&
                                    child.OriginType != OriginTypes.Archive &&
                                    child.OriginType != OriginTypes.SourceImport)
                                {
                                    newChildren.Add(child);
                                }
                            }

                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType == OriginTypes.Archive)
                                {
                                    newChildren.Add(child);
                                }
                            }

                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType == OriginTypes.SourceImport)
                                {
                                    newChildren.Add(child);
                                }
                            }

                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType == OriginTypes.Body)
                                {
                                    newChildren.Add(child);
                                }
                            }
                            break;
                        // BodyAndAttachments builds the same order as Attachments.
                        case MailImportContentStructures.BodyAndAttachments:
                            foreach (var child in doc.Children)
                            {
                                if (child.OriginType != OriginTypes.Body &&
                                    child.OriginType != OriginTypes.Archive)
                                {
                                    newChildren.Add(child);
                                }
                            }

                            AddZipAndMsgToList(newChildren, doc.Children);

                            break;

                        // Only the first child tagged SourceImport or Body is kept, and all
                        // attachments are dropped.
                        case MailImportContentStructures.Body:
                            var bodyChild = doc.Children
                                .FirstOrDefault(p =>
                                    p.OriginType == OriginTypes.SourceImport ||
                                    p.OriginType == OriginTypes.Body);
                            newChildren.Add(bodyChild);
                            break;
                    }

                    // newChildren holds references taken from the old list, so clearing first and
                    // adding them back swaps in the new order without losing any kept child.
                    doc.Children.Clear();
                    doc.Children.AddRange(newChildren);
                }
                catch (Exception ex)
                {
                    // This handler applies whenever the workflow ignores error documents, whatever
                    // the document's current tag, and it logs a warning first. Children added
                    // before the failure stay in the list in their unsorted order.
                    if (workflow.IgnoreErrorDocuments)
                    {
                        Progress.Report(new ProgressMessage(
                            "Error processing message: " + doc.Media[0].FileName +
                            ". Message will be ignored from further processing. Message: " +
                            ex.Message, docProcess.ProcessId, ProgressTypes.Warning));
                        doc.OriginType = OriginTypes.Body;
                        doc.DocumentState.State = DocumentState.DocumentStates.Error;
                        doc.DocumentState.Note = "Message contains invalid content and cannot be processed" +
                                                 ex.Message;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compares each key without regard to case and returns the value of the first match, or null
    /// when no key matches, which lets callers chain a fallback with ??.
    /// </summary>
    private string SearchHeader(HeaderCollection headers, string headerToSearch)
    {
        foreach (var headerkey in headers.AllKeys)
        {
            if (headerkey.Equals(headerToSearch, StringComparison.OrdinalIgnoreCase))
            {
                return headers[headerkey];
            }
        }

        return null;
    }

    /// <summary>
    /// Retrieves the MAPI property PR_IN_REPLY_TO_ID from the specified .msg file.
    /// </summary>
    /// <param name="mail">Path to the .msg file.</param>
    /// <returns>The value of the PR_IN_REPLY_TO_ID property.</returns>
    private string GetPrInReplyToId(string mail)
    {
        // Opens the file as its own MAPI message, apart from the MailMessage already loaded, and
        // disposes it on return; the wide-string property is tried before the ANSI one.
        using var msgMApI = MapiMessage.Load(mail);
        var iDvalue = msgMApI.GetPropertyString(MapiPropertyTag.PR_IN_REPLY_TO_ID_W) ??
                      msgMApI.GetPropertyString(MapiPropertyTag.PR_IN_REPLY_TO_ID_A);

        return string.IsNullOrWhiteSpace(iDvalue) ? null : iDvalue;
    }

    private string GetPrThreadIndex(string mail)
    {
        using var msgMApI = MapiMessage.Load(mail);
        // The raw conversation index is stored as Base64 text, so bytes 01 02 03 give AQID; a
        // missing property gives null.
        var bytes = msgMApI.GetPropertyBytes(MapiPropertyTag.PR_CONVERSATION_INDEX);
        return bytes == null ? null : Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Routes one document by extension and returns whether the caller should keep it as a child.
    /// It returns false for split-archive volumes other than the first, and true for mails, office
    /// files, PDF, RTF and archives. Other types return ProcessAttachment's answer, and a failure
    /// the workflow ignores also returns true.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal bool ProcessDoc(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fc)
    {
        // Eerst kijken naar het oorspronkelijke bestandsnaam van het document
        var regexMultiSevenZip = ".7z.\\d{3}";
        var tempRegex = new Regex(regexMultiSevenZip);
        var isMutliZipFile = false;
        // The nested extraction calls run inside this try too, so a failure deep in a child can
        // become an errored document in the catch below.
        try
        {
            // Split 7-Zip volumes are named like archive.7z.003; only the .7z.001 volume goes on,
            // and every other volume returns false so no child is kept for it.
            if (tempRegex.IsMatch(doc.OriginalFileName))
            {
                isMutliZipFile = true;
                if (!doc.OriginalFileName.EndsWith(".7z.001", StringComparison.OrdinalIgnoreCase)) // Only handle the first one
                {
                    return false;
                }
            }
            else if (doc.OriginalFileName.EndsWith("rar", StringComparison.OrdinalIgnoreCase))
            {
                // RAR volumes named like archive.part2.rar are skipped the same way, with only
                // part1 going on; a .rar whose name has no part number passes through untouched.
                regexMultiSevenZip = ".part[0-9]{1,3}.rar"; //Het bestan eindigt altijd met een part(digit).rar
                tempRegex = new Regex(regexMultiSevenZip);

                if (tempRegex.IsMatch(doc.OriginalFileName))
                {
                    if (!doc.OriginalFileName.EndsWith("part1.rar", StringComparison.OrdinalIgnoreCase)) // Only handle the first one
                    {
                        return false;
                    }
                }

            }

            //Controleer of het bestand met .xxx eindigt, aangezien 7z meerdere bijlages kan extraheren uit bestand.
            var ext = Path.GetExtension(doc.Media[0].FileName.ToLower());

            // The first volume of either kind triggers gathering of its sibling volumes from the
            // folder so the extractor finds them side by side.
            var isFirstRar = doc.OriginalFileName.EndsWith(".7z.001", StringComparison.OrdinalIgnoreCase) ||
                             doc.OriginalFileName.EndsWith(".part1.rar", StringComparison.OrdinalIgnoreCase);

            var toDelete = new List<string>();

            if (isFirstRar)
            {
                if (isMutliZipFile)
                {
                    // The media file is named by attachment number plus .001, such as 3.001, so
                    // ext is forced to .7z for routing, and the last four characters are cut to
                    // get the base, here 3.
                    ext = ".7z";
                    Path.GetFileNameWithoutExtension(doc.OriginalFileName);
                    var doccPath = doc.Media[0].FileName;
                    var docPathWitoutEx = doccPath.Substring(0, doccPath.Length - 4);

                    var allFiles = Directory.GetFiles(Path.GetDirectoryName(doc.Media[0].FileName));
                    var multiCounter = 0;
                    // Each file in the folder whose extension is three digits above 001 is copied
                    // beside the base under the same suffix, so 5.002 becomes 3.002 unless that
                    // name already exists. Only volumes already on disk when this runs are found,
                    // and every copy is listed for deletion.
                    foreach (var filePath in allFiles)
                    {
                        var fileExt = Path.GetExtension(filePath).TrimStart('.'); // Verwijder de "." aan het begin

                        // Controleer of het bestand een geldige extensie heeft (001, 002, etc.)
                        if (fileExt.Length == 3 && int.TryParse(fileExt, out multiCounter) && multiCounter > 1)
                        {
                            var tempFilePath = docPathWitoutEx + filePath.Substring(filePath.Length - 4);
                            if (!File.Exists(tempFilePath))
                            {
                                File.Copy(filePath, tempFilePath);
                            }

                            toDelete.Add(tempFilePath);
                        }
                    }
                }
                else
                {
                    //Rar
                    Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(doc.OriginalFileName));
                    // For RAR, the media file is named like 4.rar, and cutting four characters
                    // gives the base 4.
                    var doccPath = doc.Media[0].FileName;
                    var docPathWitoutEx = doccPath.Substring(0, doccPath.Length - 4);
                    var allFiles = Directory.GetFiles(Path.GetDirectoryName(doc.Media[0].FileName));

                    var partCounter = 0;
                    regexMultiSevenZip = "[0-9]{1,3}.rar"; //Het bestan eindigt altijd met een part(digit).rar
                    tempRegex = new Regex(regexMultiSevenZip);
                    // Each file whose name has one to three digits, one character and rar is taken
                    // as a volume. Volumes are numbered in the order Directory.GetFiles returns
                    // them and copied to base.partN.rar, such as 4.part1.rar and 4.part2.rar. The
                    // first copy becomes the document's media file, and the rest are listed for
                    // deletion.
                    foreach (var file in allFiles)
                    {
                        if (tempRegex.IsMatch(file)) // is rar bestand
                        {
                            partCounter++;
                            var filePath = docPathWitoutEx + ".part" + partCounter + ".rar";
                            if (!File.Exists(filePath))
                            {
                                File.Copy(file, filePath, true);
                            }

                            if (partCounter == 1)
                            {
                                doc.Media[0].FileName = filePath;
                            }
                            else
                            {
                                toDelete.Add(filePath);
                            }
                        }
                    }
                }
            }

            // Routing uses ext, which is the media extension except for split 7-Zip sets, where it
            // was set to .7z above.
            switch (ext)
            {
                case ".eml":
                case ".msg":
                    // Nested mails recurse into CheckExtractMessage, which may call ProcessDoc
                    // again for their own attachments.
                    CheckExtractMessage(doc, docProcess, fc);
                    return true;
                case ".pdf":
                case ".rtf":
                case ".doc":
                case ".xls":
                case ".ppt":
                case ".docx":
                case ".xlsx":
                case ".pptx":
                    // Office formats, PDF and RTF are handed to CheckExtractEmbeddedFiles and
                    // always kept.
                    CheckExtractEmbeddedFiles(doc, docProcess, fc);
                    return true;
                default:
                    if (ZipExtractor.IsSupportedArchiveExtension(ext))
                    {
                        // The temporary volume copies are removed only after CheckExtractZipFile
                        // returns; the first RAR copy, which replaced the media file, is not in
                        // the list and stays.
                        CheckExtractZipFile(doc, docProcess, fc);

                        if (toDelete.Any())
                        {
                            foreach (var filePath in toDelete)
                            {
                                File.Delete(filePath);
                            }
                        }

                        return true;
                    }

                    // Any other type is kept or dropped by ProcessAttachment's result.
                    return ProcessAttachment(doc, docProcess, fc);
            }
        }
        catch (Exception ex)
        {
            // When the workflow ignores error documents, the failure is logged and the document is
            // marked Error with the message as its note. It then returns true so the caller still
            // adds it as a child; otherwise the exception propagates.
            if (docProcess.SelectedWorkflow.IgnoreErrorDocuments)
            {
                Progress.Report(
                    new ProgressMessage(
                        "Error processing message: " + doc.Media[0].FileName +
                        ". Message will be ignored from further processing. Message: " +
                        ex.Message, docProcess.ProcessId, ProgressTypes.Warning));
                doc.DocumentState.State = DocumentState.DocumentStates.Error;
                doc.DocumentState.Note = "File cannot be processed: " +
                                         ex.Message;
                return true;
            }

            throw;
        }
    }

    #endregion
}
