/*
 * Saves mail messages as EML, MSG or MHTML, and expands archives and documents with embedded files
 * into child workflow documents that go back through ProcessDoc. CheckExtractZipFile acts only on
 * supported archive extensions under a recursive zip setting: it extracts into a "ZT" folder
 * beside the stored file and then processes doc.ExportDocuments. CheckExtractEmbeddedFiles picks
 * an extractor by extension and links each result to the source document as a child. It recurses
 * into each child unless the child's path is the source itself, then increments the license volume
 * counter. Both report progress under the entity process id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using Aspose.Email;
using Brateria.Enterprise.Activities.FileConverter;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using MhtSaveOptions = Aspose.Email.MhtSaveOptions;
using SaveOptions = Aspose.Email.SaveOptions;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    /// <summary>
    /// Base connector class that contains base functions like importing, viewing and exporting files.
    /// </summary>
    public abstract partial class BaseConnector : IDisposable
    {
        /// <summary>
        /// The three type checks are independent, and each appends its own extension to fileName.
        /// Any other SaveOptions subtype writes nothing, and no path is returned, so the caller
        /// must already know which extension was used.
        /// </summary>
        protected internal void SaveMessageToPath(MailMessage msg, SaveOptions saveType, string fileName)
        {
            if (saveType is EmlSaveOptions)
            {
                msg.Save(fileName + ".eml", saveType);
            }

            if (saveType is MsgSaveOptions)
            {
                msg.Save(fileName + ".msg", saveType);
            }

            if (saveType is MhtSaveOptions)
            {
                msg.Save(fileName + ".mhtml", saveType);
            }
        }

        /// <summary>
        /// Saves the email message to the path.
        /// </summary>
        /// <param name="msg">The message.</param>
        /// <param name="saveType">Type of the save option for email using Aspose library.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <exception cref="System.NotImplementedException"></exception>
        protected internal string SaveMessageToPath(MailMessage msg, MessageSaveFormats saveType, string fileName, int processId)
        {
            string retval;
            // Each case returns the written path, which is fileName plus the extension. Callers
            // should use this value, because the MSG case may fall back to EML and end in ".eml"
            // instead.
            switch (saveType)
            {
                case MessageSaveFormats.EML:
                    EmlSaveOptions save = new EmlSaveOptions(MailMessageSaveType.EmlFormat);
                    save.PreserveSignedContent = true;
                    save.PreserveEmbeddedMessageFormat = true;
                    msg.Save(fileName + ".eml", save);
                    return fileName + ".eml";
                case MessageSaveFormats.MSG:
                    // Any exception from the MSG save is reported and the message is saved as EML
                    // with the same options as the EML case. A failure in that second save is not
                    // caught and propagates to the caller.
                    try
                    {
                        MsgSaveOptions msgsave = new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode);
                        msgsave.PreserveOriginalDates = true;
                        msgsave.PreserveSignature = true;
                        msg.Save(fileName + ".msg", msgsave);
                        retval = fileName + ".msg";
                    }

                    catch (Exception e)
                    {
                        Progress.Report(new ProgressMessage("--> Error saving message as MSG... Attempting save as EML : " + e.Message, processId));
                        save = new EmlSaveOptions(MailMessageSaveType.EmlFormat);
                        save.PreserveSignedContent = true;
                        save.PreserveEmbeddedMessageFormat = true;
                        msg.Save(fileName + ".eml", save);
                        retval = fileName + ".eml";
                    }

                    return retval;
                case MessageSaveFormats.MHTML:
                    // The MHTML output keeps the message's original MIME boundaries and date.
                    MhtSaveOptions mhtsave = new MhtSaveOptions{ MailMessageSaveType = MailMessageSaveType.MHtmlFormat, PreserveOriginalBoundaries = true, PreserveOriginalDate = true };
                    msg.Save(fileName + ".mhtml", mhtsave);
                    return fileName + ".mhtml";
                default:
                    // Any MessageSaveFormats value without a case ends here instead of silently
                    // writing nothing.
                    throw new NotImplementedException("Unknown message save format " + saveType.ToString());
            }
        }

        [SupportedOSPlatform("windows")]
        private void CheckExtractZipFile(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fc)
        {
            int processId = docProcess.EntityProcess.Id;
            Workflow workflow = docProcess.SelectedWorkflow;

            string guiname;
            // Null-conditionals make missing settings count as false here. With storage on,
            // "report.zip" is shown as "[*]report[*].zip"; otherwise it is shown as "1.zip", so
            // the original name stays out of progress messages.
            if (BaseImporter.BaseSettings?.LoggingSettings?.IsStoreInfoAttachments ?? false)
            {
                guiname = "[*]" + Path.GetFileNameWithoutExtension(doc.OriginalFileName) + "[*]" + Path.GetExtension(doc.OriginalFileName);
            }
            else
            {
                guiname = "1" + Path.GetExtension(doc.OriginalFileName);
            }

            // The extension is taken from the stored file and the dot is removed, for example
            // "a.zip" gives "zip".
            string ext = Path.GetExtension(doc.StoredFullName).Replace(".", "");

            // The first part of a split 7z set, for example "data.7z.001", has the extension
            // "001". It is detected through the original name and treated as "7z".
            if (doc.OriginalFileName.EndsWith(".7z.001", StringComparison.OrdinalIgnoreCase))
                ext = "7z";

            if (ZipExtractor.IsSupportedArchiveExtension(ext))
            {
                // Only the two recursive modes extract. Every other ZipFileHandling value leaves
                // the archive untouched.
                switch (workflow.ContentSettings.ZipFileHandling)
                {
                    case ZipFileHandling.Recursive:
                    case ZipFileHandling.NotCombinedRecursive:
                        Progress.Report(new ProgressMessage("Extracting zip file: " + guiname, processId));

                        // For a stored file "C:\w\a.zip" the folder is "C:\w\a", and extraction
                        // goes into "C:\w\a\ZT".
                        string directory = Path.Combine(Path.GetDirectoryName(doc.StoredFullName), Path.GetFileNameWithoutExtension(doc.StoredFullName));
                        if (!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        string outputdir = Path.Combine(directory, "ZT");
                        Directory.CreateDirectory(outputdir);
                        ZipExtractor ze = new ZipExtractor(Progress, processId);
                        int hasFiles = ze.ExtractZip(doc.StoredFullName, outputdir, workflow.ContentSettings, doc);

                        // When the returned count is positive, every entry in doc.ExportDocuments
                        // is sent back through ProcessDoc, so nested archives are expanded in
                        // turn.
                        if (hasFiles > 0)
                        {
                            // if the file has media, loop through it and process
                            foreach (WorkflowDocument d in doc.ExportDocuments)
                            {
                                ProcessDoc(d, docProcess, fc);
                            }
                        }
                        else
                        {
                            Progress.Report(new ProgressMessage("ZIP file is empty", docProcess.ProcessId, ProgressTypes.Normal));
                        }


                        break;
                }
            }
        }

        /// <summary>
        /// Returns true when either name is blank. Otherwise it returns false only when both
        /// resolve to the same full path, compared case-insensitively; "C:\w\a.pdf" against
        /// "c:\W\A.pdf" gives false. This keeps a document from being processed again as its own
        /// child and recursing without end.
        /// </summary>
        internal static bool ShouldProcessEmbeddedFileRecursively(string sourceFileName, string extractedFileName)
        {
            if (string.IsNullOrWhiteSpace(sourceFileName) || string.IsNullOrWhiteSpace(extractedFileName))
            {
                return true;
            }

            return !Path.GetFullPath(sourceFileName).Equals(Path.GetFullPath(extractedFileName), StringComparison.OrdinalIgnoreCase);
        }

        [SupportedOSPlatform("windows")]
        private void CheckExtractEmbeddedFiles(WorkflowDocument doc, BaseDocumentProcess docProcess, FileConverter fc)
        {
            int processId = docProcess.EntityProcess.Id;
            Workflow workflow = docProcess.SelectedWorkflow;
            // Ignore exits before any progress report or license counting.
            if (workflow.ContentSettings.EmbeddedFileHandling == EmbeddedFileHandling.Ignore)
                return;
            string guiname;

            // Unlike the archive path, these settings are dereferenced without null checks.
            if (BaseImporter.BaseSettings.LoggingSettings.IsStoreInfoAttachments)
                guiname = "[*]" + Path.GetFileNameWithoutExtension(doc.OriginalFileName) + "[*]" + Path.GetExtension(doc.OriginalFileName);
            else
                guiname = "1" + Path.GetExtension(doc.OriginalFileName);

            string ext = Path.GetExtension(doc.StoredFullName).Replace(".", "");

            Progress.Report(new ProgressMessage("Checking file: " + guiname, processId));

            EmbeddedFileExtractor mfe = new EmbeddedFileExtractor(Progress, processId, docProcess.AccountSettings.SanitationMode);

            List<KeyValuePair<string, string>> newFiles;

            // The extension is compared in lower case. Every extractor receives doc.Media[0], so
            // the document needs at least one media entry. Any extension without a case throws
            // before any extraction or counting.
            switch (ext.ToLower())
            {
                case "pdf":
                    newFiles = mfe.ExtractFilesPdfAspose(doc.StoredFullName, workflow.ContentSettings.EmbeddedFileHandling, doc.OriginalFileName, doc.Media[0]);
                    break;
                case "rtf":
                case "doc":
                case "docx":
                    newFiles = mfe.ExtractFilesWord(doc.StoredFullName, workflow.ContentSettings.EmbeddedFileHandling, doc.OriginalFileName, doc.Media[0]);
                    break;
                case "xls":
                case "xlsx":
                    newFiles = mfe.ExtractFilesExcel(doc.StoredFullName, workflow.ContentSettings.EmbeddedFileHandling, doc.OriginalFileName, doc.Media[0]);
                    break;
                case "ppt":
                case "pptx":
                    newFiles = mfe.ExtractFilesPpt(doc.StoredFullName, workflow.ContentSettings.EmbeddedFileHandling, doc.OriginalFileName, doc.Media[0]);
                    break;
                default:
                    throw new Exception("Unhandled extension: " + ext);
            }

            int numAttachments = newFiles.Count;

            if (numAttachments > 0)
            {
                // if the file has media, loop through it and process
                foreach (KeyValuePair<string, string> kvp in newFiles)
                {
                    // The pair's Value is the path compared with the source below, and Key is
                    // passed first to the constructor. Each file is marked as archive-origin and
                    // linked both ways before the recursion check, so skipped files still appear
                    // as children.
                    WorkflowDocument newDoc = new WorkflowDocument(kvp.Key, kvp.Value);
                    newDoc.OriginType = OriginTypes.Archive;
                    newDoc.Parent = doc;
                    doc.Children.Add(newDoc);

                    if (ShouldProcessEmbeddedFileRecursively(doc.StoredFullName, kvp.Value))
                    {
                        ProcessDoc(newDoc, docProcess, fc);
                    }
                }
            }
            else
            {
                Progress.Report(new ProgressMessage("File has no embedded files", docProcess.ProcessId));
            }

            // The volume counter is incremented once per checked file, whether or not anything was
            // found, and only after all children are processed. A false result aborts with
            // OutOfVolumeException.
            if (!BaseImporter.BaseSettings.LicenseSettings.IncrementVolumeCounterFile(docProcess))
            {
                throw new OutOfVolumeException("Insufficient license counter");
            }
        }
    }
}
