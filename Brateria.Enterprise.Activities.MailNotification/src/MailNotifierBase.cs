/*
 * Shared base for mail notification activities. Derived classes implement Execute and use these
 * helpers to build and store a mail message. GenerateLinkedResources turns local image references
 * in an HTML body into embedded resources. CreateAttachments collects original imported files,
 * exported document media and the main object, as the notification settings allow. The two
 * SaveMessageToPath overloads write the message to disk as EML, MSG or MHTML. The progress
 * reporter, process id and cancellation token are only stored here for derived classes, and
 * FieldPop must be set before document attachments are named.
 */
using Aspose.Email;
using Aspose.Email.Clients;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Brateria.Enterprise.Activities.MailNotification
{
    public abstract class MailNotifierBase : IActivity
    {
        protected IProgress<ProgressMessage> progress;
        protected int processId;
        protected CancellationToken ct;

        public abstract bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
        /// <summary>
        /// CreateAttachments uses this to build document attachment names; it stays null until
        /// assigned.
        /// </summary>
        public IFieldPopulator FieldPop { get; set; }

        public MailNotifierBase(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }


        internal protected string GenerateLinkedResources(MailMessage msg, string BodyHeader, EmailNotificationSettings settings)
        {
            // Matches only a double-quoted src written right after "<img ", for example <img
            // src="Logo.PNG". Single-quoted values, or other attributes placed before src, are not
            // matched.
            var strPattern = "<img src=\".*?\"";
            foreach (Match m in Regex.Matches(BodyHeader, strPattern, RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout)))
            {
                // Strips the prefix and quotes and lowercases the result, so <img src="Logo.PNG"
                // gives logo.png. File.Exists, the extension switch and ContentId all see this
                // lowercased path.
                var pic = m.Value.Replace("<img src=", "").Replace("'", "").Replace("\"", "").ToLower();
                // Remote images are left unchanged in the body and get no linked resource.
                if (!m.Value.ToLower().Contains("http://") && !m.Value.ToLower().Contains("https://"))
                {
                    //It is local file
                    if (!Path.IsPathRooted(pic) && settings.BodyType == NotificationBodyType.External)
                    {
                        // Relative paths are resolved against the folder of the external body
                        // file; for other body types they stay relative to the process working
                        // directory.
                        pic = Path.Combine(Path.GetDirectoryName(settings.OutgoingMailBody), pic);
                    }
                    if (!File.Exists(pic))
                    {
                        throw new Exception("Embedded image '" + pic + "' does not exist");
                    }

                    //https://www.w3schools.com/html/html_images.asp
                    var picType = Path.GetExtension(pic) switch
                    {
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".png" => "image/png",
                        ".bmp" => "image/bmp",
                        ".gif" => "image/gif",
                        ".tif" or ".tiff" => "image/tiff",
                        ".wmf" => "image/x-wmf",
                        _ => throw new Exception("Unknown embedded image type: " + pic),
                    };
                    // ContentId is the file name without its extension, so logo.png becomes logo.
                    var linkedResource = new LinkedResource(pic, picType)
                    {
                        ContentId = Path.GetFileNameWithoutExtension(pic)
                    };


                    // The whole matched text, closing quote included, is replaced everywhere it
                    // occurs, so the body ends up with an unquoted <img src=cid:logo.
                    BodyHeader = BodyHeader.Replace(m.Value, "<img src=cid:" + linkedResource.ContentId);
                    msg.LinkedResources.Add(linkedResource);
                }
            }
            return BodyHeader;
        }

        /// <summary>
        /// Only builds and returns a new list; the caller decides what message receives these
        /// attachments.
        /// </summary>
        protected virtual List<Attachment> CreateAttachments(IDocumentProcess docProcess, EmailNotificationSettings emailNotificationSettings, bool canIncludeOriginals)
        {
            var attachmentList = new List<Attachment>();
            //If we have original imported files, and we can, include these in file that already exist
            foreach (var originalfile in docProcess.OriginalImportedFiles)
            {
                // Originals are added only when the settings allow them and the caller passes
                // canIncludeOriginals. Each one is named after its original imported file name,
                // not its stored name.
                if (emailNotificationSettings.IncludeOriginalAttachments && canIncludeOriginals)
                {
                    var originalAttachment = new Attachment(originalfile.StoredFullName)
                    {
                        Name = Path.GetFileName(originalfile.OriginalFileName)
                    };
                    attachmentList.Add(originalAttachment);
                }
            }
            //If we have documents, we should include or append these
            if (emailNotificationSettings.IncludeDocuments)
            {
                foreach (var doc in docProcess.CurrentExportDocuments)
                {
                    // ConvertPath receives docProcess while this document is selected, and the
                    // selection is cleared after the document's media are named.
                    docProcess.SelectedDocument = doc;
                    var i = 0;
                    foreach (var med in doc.Media)
                    {
                        i++;
                        Attachment attachment = new Attachment(med.FileName);
                        // Definere navn
                        if (doc.Media.Count > 1)
                        {
                            // With several media files a 1-based counter is added. A format
                            // resolving to Invoice, with files a.pdf and b.tif, gives
                            // Invoice_1.pdf and Invoice_2.tif; a single a.pdf gives Invoice.pdf.
                            attachment.Name = FieldPop.ConvertPath(emailNotificationSettings.DocumentNameFormat, docProcess) + "_" + i + Path.GetExtension(med.FileName);
                        }
                        else
                        {
                            attachment.Name = FieldPop.ConvertPath(emailNotificationSettings.DocumentNameFormat, docProcess) + Path.GetExtension(med.FileName);
                        }
                        attachmentList.Add(attachment);
                    }
                    docProcess.SelectedDocument = null;
                }
            }

            //We just add the orignal file we read from, this is not split
            if (emailNotificationSettings.IncludeOrgObjectAsAttachment)
            {
                // File.GetAttributes throws if the path does not exist, and a directory is
                // rejected here before any attachment is created.
                var fileAttributes = File.GetAttributes(docProcess.CurrentMainObjectPath);
                if ((fileAttributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    throw new Exception("Original object is a directory and cannot be added");
                }
                // The attachment name takes its extension from CurrentMessagePath, not from the
                // attached CurrentMainObjectPath.
                Attachment attachment = new Attachment(docProcess.CurrentMainObjectPath)
                {
                    Name = docProcess.CurrentMainObjectName + Path.GetExtension(docProcess.CurrentMessagePath)
                };
                attachmentList.Add(attachment);
            }
            return attachmentList;
        }

        /// <summary>
        /// Saves the message.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        /// <param name="saveType">Type of the save.</param>
        protected internal void SaveMessageToPath(MailMessage msg, Aspose.Email.SaveOptions saveType, string fileName)
        {
            // Dispatches on the runtime type of the options and appends the matching extension;
            // any other SaveOptions type saves nothing.
            switch (saveType)
            {
                case EmlSaveOptions:
                    //We always save it as EML, since Outlook cannot open the Mhtml
                    msg.Save(fileName + ".eml", saveType);
                    break;
                case MsgSaveOptions:
                    msg.Save(fileName + ".msg", saveType);
                    break;
                case HtmlSaveOptions:
                    msg.Save(fileName + ".mhtml", saveType);
                    break;
            }
        }

        /// <summary>
        /// Builds fixed options for each format and returns the full path written, which is
        /// fileName plus the extension.
        /// </summary>
        protected internal string SaveMessageToPath(MailMessage msg, MessageSaveFormats saveType, string fileName)
        {
            switch (saveType)
            {
                case MessageSaveFormats.EML:
                    var optionseml = new EmlSaveOptions(MailMessageSaveType.EmlFormat)
                    {
                        PreserveSignedContent = true,
                        PreserveEmbeddedMessageFormat = true
                    };
                    //We always save it as EML, since Outlook cannot open the Mhtml
                    msg.Save(fileName + ".eml", optionseml);
                    return fileName + ".eml";
                case MessageSaveFormats.MSG:
                    var optionsmsg = new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode)
                    {
                        PreserveOriginalDates = true,
                        PreserveSignature = true
                    };
                    msg.Save(fileName + ".msg", optionsmsg);
                    return fileName + ".msg";
                case MessageSaveFormats.MHTML:
                    var optionsmht = new MhtSaveOptions()
                    {
                        MailMessageSaveType = MailMessageSaveType.MHtmlFormat,
                        PreserveOriginalBoundaries = true,
                        PreserveOriginalDate = true
                    };
                    msg.Save(fileName + ".mhtml", optionsmht);
                    return fileName + ".mhtml";
                default:
                    // Any format value without a case throws here instead of writing a file.
                    throw new NotImplementedException("Unknown message save format " + saveType);

            }
        }

        /// <summary>
        /// Holds nothing that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
