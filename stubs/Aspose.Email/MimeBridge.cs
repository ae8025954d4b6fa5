// Stand-in for Aspose.Email: not an Aspose type. Hands MailMessage reading and writing on to MimeKit (MIME/.eml/.mhtml),
// MsgReader (reading Outlook .msg) and MsgKit (writing Outlook .msg from the MIME form).
using ContentDisposition = Aspose.Email.Mime.ContentDisposition;
using ContentType = Aspose.Email.Mime.ContentType;
using MimeKit;

namespace Aspose.Email
{
    internal static class MimeBridge
    {
        private static readonly byte[] OleSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

        internal static bool IsOutlookMessage(byte[] data)
        {
            return data.Length >= 8 && data.AsSpan(0, 8).SequenceEqual(OleSignature);
        }

        internal static MailMessage Load(byte[] data, LoadOptions options, string fileName)
        {
            // A MsgLoadOptions only forces the .msg reader here and its PreferredTextEncoding is
            // never read. Aspose applies that encoding to non-Unicode text in the file.
            if (options is MsgLoadOptions || IsOutlookMessage(data))
            {
                using var ms = new MemoryStream(data);
                using var msg = new MsgReader.Outlook.Storage.Message(ms);
                return FromOutlook(msg);
            }
            using (var ms = new MemoryStream(data))
            {
                return FromMime(MimeMessage.Load(ms));
            }
        }

        internal static MailMessage FromOutlook(MsgReader.Outlook.Storage.Message msg)
        {
            var m = new MailMessage
            {
                Subject = msg.Subject ?? string.Empty,
                Body = msg.BodyText ?? string.Empty,
                HtmlBody = msg.BodyHtml ?? string.Empty,
                IsBodyHtml = !string.IsNullOrEmpty(msg.BodyHtml),
                Date = msg.SentOn?.ToLocalTime().DateTime ?? msg.ReceivedOn?.ToLocalTime().DateTime ?? DateTime.MinValue,
                MessageId = msg.Id ?? string.Empty
            };
            if (!string.IsNullOrEmpty(msg.Sender?.Email))
            {
                m.From = new MailAddress(msg.Sender.Email, msg.Sender.DisplayName);
            }
            foreach (var r in msg.Recipients)
            {
                if (string.IsNullOrEmpty(r.Email))
                {
                    continue;
                }
                var a = new MailAddress(r.Email, r.DisplayName);
                switch (r.Type)
                {
                    case MsgReader.Outlook.RecipientType.Cc:
                        m.CC.Add(a);
                        break;
                    case MsgReader.Outlook.RecipientType.Bcc:
                        m.Bcc.Add(a);
                        break;
                    default:
                        m.To.Add(a);
                        break;
                }
            }
            if (msg.Headers?.UnknownHeaders != null)
            {
                m.Headers.Add(msg.Headers.UnknownHeaders);
            }
            foreach (var item in msg.Attachments)
            {
                switch (item)
                {
                    case MsgReader.Outlook.Storage.Attachment att when att.IsInline && !string.IsNullOrEmpty(att.ContentId):
                        m.LinkedResources.Add(new LinkedResource(new MemoryStream(att.Data ?? Array.Empty<byte>()), att.MimeType ?? MimeTypes.GetMimeType(att.FileName ?? string.Empty)) { ContentId = att.ContentId });
                        break;
                    case MsgReader.Outlook.Storage.Attachment att:
                        m.Attachments.Add(new Attachment(new MemoryStream(att.Data ?? Array.Empty<byte>()), att.FileName ?? "attachment") { ContentId = att.ContentId });
                        break;
                    case MsgReader.Outlook.Storage.Message embedded:
                        var ems = new MemoryStream();
                        embedded.Save(ems);
                        ems.Position = 0;
                        m.Attachments.Add(new Attachment(ems, new ContentType("application/vnd.ms-outlook") { Name = (embedded.FileName ?? embedded.Subject ?? "message") + (Path.HasExtension(embedded.FileName) ? string.Empty : ".msg") }) { IsEmbeddedMessage = true });
                        break;
                }
            }
            return m;
        }

        internal static MailMessage FromMime(MimeMessage mime)
        {
            var m = new MailMessage
            {
                Subject = mime.Subject ?? string.Empty,
                Body = mime.TextBody ?? string.Empty,
                HtmlBody = mime.HtmlBody ?? string.Empty,
                IsBodyHtml = mime.HtmlBody != null,
                Date = mime.Date == DateTimeOffset.MinValue ? DateTime.MinValue : mime.Date.LocalDateTime,
                MessageId = mime.MessageId == null ? string.Empty : "<" + mime.MessageId + ">",
                Priority = mime.Priority switch
                {
                    MessagePriority.Urgent => MailPriority.High,
                    MessagePriority.NonUrgent => MailPriority.Low,
                    _ => MailPriority.Normal
                }
            };
            var from = mime.From.Mailboxes.FirstOrDefault();
            if (from != null)
            {
                m.From = new MailAddress(from.Address, from.Name);
            }
            if (mime.Sender != null)
            {
                m.Sender = new MailAddress(mime.Sender.Address, mime.Sender.Name);
            }
            AddAll(m.To, mime.To);
            AddAll(m.CC, mime.Cc);
            AddAll(m.Bcc, mime.Bcc);
            AddAll(m.ReplyToList, mime.ReplyTo);
            foreach (var h in mime.Headers)
            {
                m.Headers.Add(h.Field, h.Value);
            }
            var attachments = mime.Attachments.ToList();
            foreach (var entity in attachments)
            {
                m.Attachments.Add(ToAttachment(entity));
            }
            foreach (var part in mime.BodyParts.OfType<MimePart>())
            {
                if (attachments.Contains(part) || part is TextPart)
                {
                    continue;
                }
                var lr = new LinkedResource(Decode(part), new ContentType(part.ContentType.ToString()))
                {
                    ContentId = part.ContentId
                };
                if (part.ContentLocation != null)
                {
                    lr.ContentLink = part.ContentLocation;
                }
                m.LinkedResources.Add(lr);
            }
            return m;
        }

        private static Attachment ToAttachment(MimeEntity entity)
        {
            if (entity is MessagePart mp)
            {
                var ms = new MemoryStream();
                mp.Message.WriteTo(ms);
                ms.Position = 0;
                var name = mp.ContentDisposition?.FileName ?? mp.ContentType.Name ?? ((mp.Message.Subject ?? "message") + ".eml");
                return new Attachment(ms, new ContentType("message/rfc822") { Name = name }) { IsEmbeddedMessage = true, ContentId = mp.ContentId };
            }
            var part = (MimePart)entity;
            var type = new ContentType(part.ContentType.MimeType) { Name = part.FileName ?? "attachment" };
            return new Attachment(Decode(part), type)
            {
                ContentId = part.ContentId,
                ContentDisposition = part.ContentDisposition == null ? null : new ContentDisposition(part.ContentDisposition.ToString().Substring("Content-Disposition:".Length).Trim())
            };
        }

        private static Stream Decode(MimePart part)
        {
            var ms = new MemoryStream();
            part.Content?.DecodeTo(ms);
            ms.Position = 0;
            return ms;
        }

        private static void AddAll(MailAddressCollection target, InternetAddressList source)
        {
            foreach (var mb in source.Mailboxes)
            {
                target.Add(new MailAddress(mb.Address, mb.Name));
            }
        }

        internal static MimeMessage ToMime(MailMessage m)
        {
            var mime = new MimeMessage();
            foreach (string key in m.Headers.AllKeys)
            {
                if (key == null || IsManagedHeader(key))
                {
                    continue;
                }
                foreach (var value in m.Headers.GetValues(key) ?? Array.Empty<string>())
                {
                    mime.Headers.Add(key, value);
                }
            }
            if (m.From != null)
            {
                mime.From.Add(new MailboxAddress(m.From.DisplayName, m.From.Address));
            }
            if (m.Sender != null)
            {
                mime.Sender = new MailboxAddress(m.Sender.DisplayName, m.Sender.Address);
            }
            mime.To.AddRange(m.To.Select(a => new MailboxAddress(a.DisplayName, a.Address)));
            mime.Cc.AddRange(m.CC.Select(a => new MailboxAddress(a.DisplayName, a.Address)));
            mime.Bcc.AddRange(m.Bcc.Select(a => new MailboxAddress(a.DisplayName, a.Address)));
            mime.ReplyTo.AddRange(m.ReplyToList.Select(a => new MailboxAddress(a.DisplayName, a.Address)));
            mime.Subject = m.Subject ?? string.Empty;
            mime.Date = m.Date == DateTime.MinValue ? DateTimeOffset.Now : new DateTimeOffset(m.Date);
            if (!string.IsNullOrEmpty(m.MessageId))
            {
                mime.MessageId = m.MessageId.Trim('<', '>');
            }
            mime.Priority = m.Priority switch
            {
                MailPriority.High => MessagePriority.Urgent,
                MailPriority.Low => MessagePriority.NonUrgent,
                _ => MessagePriority.Normal
            };

            var builder = new BodyBuilder();
            var html = !string.IsNullOrEmpty(m.HtmlBody) ? m.HtmlBody : (m.IsBodyHtml ? m.Body : m.AlternateViews.FirstOrDefault(v => v.ContentType.MediaType == "text/html")?.Text);
            var text = !string.IsNullOrEmpty(m.Body) ? m.Body : m.AlternateViews.FirstOrDefault(v => v.ContentType.MediaType == "text/plain")?.Text;
            if (html != null)
            {
                builder.HtmlBody = html;
            }
            if (!m.IsBodyHtml || !string.IsNullOrEmpty(m.HtmlBody))
            {
                if (!string.IsNullOrEmpty(text) || html == null)
                {
                    builder.TextBody = text ?? string.Empty;
                }
            }
            foreach (var lr in m.LinkedResources)
            {
                var entity = builder.LinkedResources.Add(string.IsNullOrEmpty(lr.ContentType.Name) ? (lr.ContentId.Length > 0 ? lr.ContentId : "resource") : lr.ContentType.Name, Bytes(lr), MimeKit.ContentType.Parse(lr.ContentType.MediaType));
                if (lr.ContentId.Length > 0)
                {
                    entity.ContentId = lr.ContentId;
                }
            }
            foreach (var a in m.Attachments)
            {
                builder.Attachments.Add(a.Name ?? "attachment", Bytes(a), MimeKit.ContentType.Parse(a.ContentType.MediaType));
            }
            mime.Body = builder.ToMessageBody();
            return mime;
        }

        private static bool IsManagedHeader(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "from":
                case "sender":
                case "to":
                case "cc":
                case "bcc":
                case "reply-to":
                case "subject":
                case "date":
                case "message-id":
                case "content-type":
                case "content-transfer-encoding":
                case "mime-version":
                case "x-priority":
                case "priority":
                case "importance":
                    return true;
                default:
                    return false;
            }
        }

        private static byte[] Bytes(AttachmentBase a)
        {
            using var ms = new MemoryStream();
            a.Save(ms);
            return ms.ToArray();
        }

        internal static void Save(MailMessage m, Stream stream, SaveOptions options)
        {
            switch (options)
            {
                // OutlookMessageFormat and OutlookMessageFormatUnicode go through MsgKit alike,
                // and PreserveOriginalDates and PreserveSignature are not read. Aspose writes an
                // ANSI or a Unicode .msg according to the save type.
                case MsgSaveOptions:
                {
                    using var eml = new MemoryStream();
                    ToMime(m).WriteTo(eml);
                    eml.Position = 0;
                    MsgKit.Converter.ConvertEmlToMsg(eml, stream);
                    break;
                }
                case HtmlSaveOptions:
                {
                    using var w = new StreamWriter(stream, leaveOpen: true);
                    w.Write(!string.IsNullOrEmpty(m.HtmlBody) ? m.HtmlBody : System.Net.WebUtility.HtmlEncode(m.Body ?? string.Empty));
                    break;
                }
                // WriteHeader is the only MhtFormatOptions flag acted on, and the header it adds
                // has fixed fields and a fixed date format. Aspose also honours the other flags,
                // such as WriteCompleteEmailAddress or HideExtraPrintHeader.
                case MhtSaveOptions mht when (mht.MhtFormatOptions & MhtFormatOptions.WriteHeader) != 0:
                {
                    // MHTML with a header block (From, Sent, To, CC, Subject) before the HTML body.
                    var mime = ToMime(m);
                    var e = (Func<string, string>)System.Net.WebUtility.HtmlEncode;
                    var header = "<style>" + mht.CssStyles + "</style><div class=\"brateria-header\">"
                        + "<b>From:</b> " + e(m.From?.ToString() ?? string.Empty) + "<br/>"
                        + "<b>Sent:</b> " + e((m.Date + m.TimeZoneOffset).ToString("dd/MM/yyyy HH:mm:ss")) + "<br/>"
                        + "<b>To:</b> " + e(m.To.ToString()) + "<br/>"
                        + (m.CC.Count > 0 ? "<b>CC:</b> " + e(m.CC.ToString()) + "<br/>" : string.Empty)
                        + "<b>Subject:</b> " + e(m.Subject ?? string.Empty) + "</div><hr/>";
                    var html = mime.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.IsHtml);
                    if (html != null)
                    {
                        var body = html.Text;
                        var idx = body.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
                        var end = idx >= 0 ? body.IndexOf('>', idx) : -1;
                        html.Text = end >= 0 ? body.Insert(end + 1, header) : header + body;
                    }
                    mime.WriteTo(stream);
                    break;
                }
                default:
                    // EML and MHTML are both written as MIME.
                    ToMime(m).WriteTo(stream);
                    break;
            }
        }
    }
}
