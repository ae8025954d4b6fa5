// Stand-in for Aspose.Email: MapiMessage, the Outlook (MAPI) view of a message. It is read from .msg by MsgReader or
// from .eml by MimeKit; the few MAPI properties the project asks for are taken from the message (headers, dates, flags).
namespace Aspose.Email.Mapi
{
    [Flags]
    public enum MapiMessageFlags : long
    {
        MSGFLAG_READ = 0x1,
        MSGFLAG_UNMODIFIED = 0x2,
        MSGFLAG_SUBMIT = 0x4,
        MSGFLAG_UNSENT = 0x8,
        MSGFLAG_HASATTACH = 0x10
    }

    public static class MapiPropertyTag
    {
        public const long PR_CREATION_TIME = 0x30070040;
        public const long PR_IN_REPLY_TO_ID_W = 0x1042001F;
        public const long PR_IN_REPLY_TO_ID_A = 0x1042001E;
        public const long PR_CONVERSATION_INDEX = 0x00710102;
        public const long PR_MESSAGE_FLAGS = 0x0E070003;
    }

    public class MapiMessage : IDisposable
    {
        private readonly Dictionary<long, object> _properties = new Dictionary<long, object>();

        internal MapiMessage(MailMessage message, MapiMessageFlags flags)
        {
            Message = message;
            Flags = flags;
            var inReplyTo = message.Headers["In-Reply-To"];
            if (inReplyTo != null)
            {
                _properties[MapiPropertyTag.PR_IN_REPLY_TO_ID_W] = inReplyTo.Trim();
            }
            var threadIndex = message.Headers["Thread-Index"];
            if (!string.IsNullOrWhiteSpace(threadIndex))
            {
                try
                {
                    _properties[MapiPropertyTag.PR_CONVERSATION_INDEX] = Convert.FromBase64String(threadIndex.Trim());
                }
                catch (FormatException)
                {
                }
            }
            if (message.Date != DateTime.MinValue)
            {
                _properties[MapiPropertyTag.PR_CREATION_TIME] = message.Date;
            }
            var keywords = message.Headers["Keywords"];
            Categories = string.IsNullOrWhiteSpace(keywords) ? null : keywords.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToArray();
        }

        internal MailMessage Message { get; }

        public MapiMessageFlags Flags { get; private set; }

        public string[] Categories { get; set; }

        public string Subject => Message.Subject;

        public MailAttachmentList Attachments => new MailAttachmentList(Message.Attachments);

        public static MapiMessage Load(string fileName)
        {
            var data = File.ReadAllBytes(fileName);
            return Load(data);
        }

        public static MapiMessage Load(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Load(ms.ToArray());
        }

        private static MapiMessage Load(byte[] data)
        {
            if (!MimeBridge.IsOutlookMessage(data))
            {
                // Flags start at zero for every loaded message, whether .eml or .msg, so
                // MSGFLAG_READ and the other flags read as unset. Aspose takes the message flags
                // stored in a .msg file.
                return new MapiMessage(MimeBridge.Load(data, null, null), 0);
            }
            using var ms = new MemoryStream(data);
            using var msg = new MsgReader.Outlook.Storage.Message(ms);
            var mapi = new MapiMessage(MimeBridge.FromOutlook(msg), 0);
            if (msg.CreationTime.HasValue)
            {
                mapi._properties[MapiPropertyTag.PR_CREATION_TIME] = msg.CreationTime.Value.LocalDateTime;
            }
            if (msg.ConversationIndex != null)
            {
                try
                {
                    mapi._properties[MapiPropertyTag.PR_CONVERSATION_INDEX] = Convert.FromHexString(msg.ConversationIndex);
                }
                catch (FormatException)
                {
                }
            }
            if (msg.Headers?.InReplyTo is { Count: > 0 } replyTo)
            {
                mapi._properties[MapiPropertyTag.PR_IN_REPLY_TO_ID_W] = "<" + replyTo[0].Trim('<', '>') + ">";
            }
            if (msg.Categories != null)
            {
                mapi.Categories = msg.Categories.ToArray();
            }
            return mapi;
        }

        public static MapiMessage FromMailMessage(MailMessage message) => new MapiMessage(message, 0);

        /// <summary>
        /// The options are ignored and the wrapped MailMessage itself comes back, so changes to it
        /// show through this MapiMessage and Dispose here disposes it. Aspose builds a new
        /// MailMessage under the given options.
        /// </summary>
        public MailMessage ToMailMessage(MailConversionOptions options) => Message;

        public void SetMessageFlags(MapiMessageFlags flags) => Flags = flags;

        public string GetPropertyString(long tag) => _properties.TryGetValue(tag, out var v) ? v as string : null;

        public byte[] GetPropertyBytes(long tag) => _properties.TryGetValue(tag, out var v) ? v as byte[] : null;

        public DateTime? GetPropertyDateTime(long tag) => _properties.TryGetValue(tag, out var v) && v is DateTime d ? d : null;

        public void Dispose() => Message.Dispose();
    }

    public class MailAttachmentList : List<Attachment>
    {
        internal MailAttachmentList(IEnumerable<Attachment> attachments) : base(attachments)
        {
        }
    }
}

namespace Aspose.Email
{
    public class MailConversionOptions
    {
    }
}
