/*
 * Replies to the sender of the message that the process imported. Execute chooses one of three
 * paths from ReplyMessageHandling: generate and send, generate and store, or send a reply stored
 * earlier. Sending always reloads the EML file at CurrentReplyMessagePath, so GenerateReplyMessage
 * must have run, in this step or an earlier one, before anything is sent.
 * SendNotificationMailReply disposes the message it is given and marks on the process whether a
 * normal or an error reply went out.
 */
using Aspose.Email;
using MailAddress = Aspose.Email.MailAddress;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.IO;
using System.Threading;

namespace Brateria.Enterprise.Activities.MailNotification
{
    /// <summary>
    /// Replies to the originator of the imported message. The reply is first generated and stored
    /// as EML at CurrentReplyMessagePath, then sent now or later, as ReplyMessageHandling says.
    /// </summary>
    public class MailNotifierReply : MailNotifierBase
    {
        public MailNotifierReply(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        public override bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            FieldPop = pop;
            var settings = baseSettings as EmailNotificationSettings
                           ?? throw new ArgumentException("Mail reply notification requires EmailNotificationSettings.", nameof(baseSettings));
            // Disabled settings return true without generating a reply or touching
            // CurrentReplyMessagePath.
            if (!settings.Enabled)
            {
                return true;
            }

            switch (settings.ReplyMessageHandling)
            {
                // The reply is reloaded from the saved EML rather than sent from the message just
                // built, so what goes out is exactly what was stored.
                case ReplyMsgHandling.SendReply:
                    GenerateReplyMessage(docProcess, settings, false);
                    SendNotificationMailReply(docProcess, settings, false, MailMessage.Load(docProcess.CurrentReplyMessagePath));
                    break;
                case ReplyMsgHandling.StoreReply:
                    GenerateReplyMessage(docProcess, settings, false);
                    break;
                // Sends without generating, so an earlier GenerateReplyMessage must have set the
                // path, and the file must still exist.
                case ReplyMsgHandling.SendStoredReply:
                    if (string.IsNullOrEmpty(docProcess.CurrentReplyMessagePath) || !File.Exists(docProcess.CurrentReplyMessagePath))
                    {
                        throw new Exception("No stored reply message to send");
                    }
                    SendNotificationMailReply(docProcess, settings, false, MailMessage.Load(docProcess.CurrentReplyMessagePath));
                    break;
            }
            // A handling value not listed in the switch falls through, so nothing is generated or
            // sent.
            return true;
        }

        /// <summary>
        /// Builds the reply to the imported message's sender (its Reply-To when set) and saves it
        /// as EML; CurrentReplyMessagePath points at it afterwards.
        /// </summary>
        public void GenerateReplyMessage(IDocumentProcess docProcess, EmailNotificationSettings settings, bool isError)
        {
            // CurrentMessagePath must name an existing file, which MailMessage.Load then reads as
            // the imported message.
            if (string.IsNullOrEmpty(docProcess.CurrentMessagePath) || !File.Exists(docProcess.CurrentMessagePath))
            {
                throw new Exception("Cannot reply: the imported object is not a message");
            }

            using var original = MailMessage.Load(docProcess.CurrentMessagePath);
            // The first Reply-To address takes precedence over From; a message with a Reply-To
            // list is answered to that list's first entry.
            var originator = original.ReplyToList.Count > 0 ? original.ReplyToList[0] : original.From;
            if (originator == null)
            {
                throw new Exception("Cannot reply: the imported message has no sender");
            }

            progress.Report(new ProgressMessage((isError ? "Generating error" : "Generating") + " reply to " + originator.Address, processId));
            using var msg = new MailMessage
            {
                From = new MailAddress(settings.OutgoingMailSettings.UserName),
                Subject = FieldPop.ConvertText(settings.OutgoingMailSubject, docProcess)
            };
            msg.To.Add(originator.Address);
            // Both headers carry the original Message-ID so that mail clients can thread the
            // reply; a message without one gets neither header.
            if (!string.IsNullOrEmpty(original.MessageId))
            {
                msg.Headers.Add("In-Reply-To", original.MessageId);
                msg.Headers.Add("References", original.MessageId);
            }
            msg.HtmlBody = GenerateLinkedResources(msg, FieldPop.ConvertText(settings.GetOutgoingMailBody(FieldPop, docProcess), docProcess), settings);
            // Attachments are created with false as the last argument, unlike the forward and
            // other-recipient notifiers.
            foreach (var attachment in CreateAttachments(docProcess, settings, false))
            {
                msg.Attachments.Add(attachment);
            }

            // The saved path replaces CurrentReplyMessagePath, so later sends use the file just
            // saved.
            docProcess.CurrentReplyMessagePath = SaveMessageToPath(msg, MessageSaveFormats.EML, docProcess.GenerateReplyMessageFileName());

            // When enabled, the stored EML is also added to the process attachments as a document
            // named Reply.eml.
            if (settings.AddReplyMsgToFlow)
            {
                var wd = new WorkflowDocument("Reply.eml", docProcess.CurrentReplyMessagePath)
                {
                    OriginType = OriginTypes.Other
                };
                docProcess.Attachments.Add(wd);
            }
        }

        public void SendNotificationMailReply(IDocumentProcess docProcess, EmailNotificationSettings settings, bool isError, MailMessage msg)
        {
            // The message is disposed here even when Send throws, so callers must not use it
            // afterwards.
            using (msg)
            {
                OutgoingMailSender.Send(settings.OutgoingMailSettings, msg, ct, s => progress.Report(new ProgressMessage(s, processId)));
            }

            // The flags are set only after Send returns; if Send throws, neither flag changes.
            if (isError)
            {
                docProcess.NotificationRepliedErrorToSender = true;
            }
            else
            {
                docProcess.NotificationRepliedToSender = true;
            }
        }
    }
}
