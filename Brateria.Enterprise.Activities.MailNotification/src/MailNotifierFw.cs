/*
 * Sends a forward notification for the current process when the settings enable it. Execute stores
 * the field populator, then SendNotificationMailForward expands subject, recipient and body
 * through it, adds linked resources to the HTML body and the created attachments, and hands the
 * message to OutgoingMailSender.
 */
using Aspose.Email;
using MailAddress = Aspose.Email.MailAddress;
using Brateria.Enterprise.Activities.MailNotification.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using System;
using System.Threading;

namespace Brateria.Enterprise.Activities.MailNotification
{
    /// <summary>
    /// Forwards a notification about the batch to the configured recipient, with the attachments
    /// the settings ask for (originals included).
    /// </summary>
    public class MailNotifierFw : MailNotifierBase
    {
        public MailNotifierFw(IProgress<ProgressMessage> progress, int processId, CancellationToken ct) : base(progress, processId, ct)
        {
        }

        /// <summary>
        /// Returns true also when sending is disabled; a settings profile of another type throws
        /// ArgumentException instead.
        /// </summary>
        public override bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // FieldPop must be set before sending, because SendNotificationMailForward expands all
            // its texts through it.
            FieldPop = pop;
            var settings = baseSettings as EmailNotificationSettings
                           ?? throw new ArgumentException("Mail forward notification requires EmailNotificationSettings.", nameof(baseSettings));
            if (settings.Enabled)
            {
                SendNotificationMailForward(docProcess, settings, false);
            }
            return true;
        }

        public void SendNotificationMailForward(IDocumentProcess docProcess, EmailNotificationSettings settings, bool isError)
        {
            // isError changes only the progress text; the message built below is the same either
            // way.
            progress.Report(new ProgressMessage((isError ? "Sending error" : "Sending") + " forward notification to " + settings.OutgoingMailTo, processId));
            using var msg = new MailMessage
            {
                From = new MailAddress(settings.OutgoingMailSettings.UserName),
                Subject = FieldPop.ConvertText(settings.OutgoingMailSubject, docProcess)
            };
            msg.To.Add(FieldPop.ConvertText(settings.OutgoingMailTo, docProcess));
            msg.HtmlBody = GenerateLinkedResources(msg, FieldPop.ConvertText(settings.GetOutgoingMailBody(FieldPop, docProcess), docProcess), settings);
            // Attachments are created with true as the last argument, as in the other-recipient
            // notifier, whereas the reply passes false.
            foreach (var attachment in CreateAttachments(docProcess, settings, true))
            {
                msg.Attachments.Add(attachment);
            }

            // The message is disposed when the method ends, after Send has returned; progress
            // strings from the sender are reported under this process id.
            OutgoingMailSender.Send(settings.OutgoingMailSettings, msg, ct, s => progress.Report(new ProgressMessage(s, processId)));
        }
    }
}
