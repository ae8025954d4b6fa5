// Stand-in for Aspose.Email: the mail message model (MailMessage, addresses, attachments, linked resources).
// Reading and writing are handed on to MimeKit (.eml/MIME) and MsgReader (.msg reading), see MimeBridge.
using System.Collections.Specialized;
using Aspose.Email.Mime;

namespace Aspose.Email
{
    public class MailMessage : IDisposable
    {
        public MailMessage()
        {
        }

        public MailMessage(string from, string to)
        {
            From = new MailAddress(from);
            To.Add(to);
        }

        public MailMessage(string from, string to, string subject, string body) : this(from, to)
        {
            Subject = subject;
            Body = body;
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public string HtmlBody { get; set; }
        public bool IsBodyHtml { get; set; }
        public Aspose.Email.Mapi.BodyContentType BodyType => string.IsNullOrEmpty(HtmlBody) ? Aspose.Email.Mapi.BodyContentType.PlainText : Aspose.Email.Mapi.BodyContentType.Html;
        public MailAddress From { get; set; }
        public MailAddress Sender { get; set; }
        public MailAddressCollection To { get; set; } = new MailAddressCollection();
        public MailAddressCollection CC { get; set; } = new MailAddressCollection();
        public MailAddressCollection Bcc { get; set; } = new MailAddressCollection();
        public MailAddressCollection ReplyToList { get; set; } = new MailAddressCollection();
        public DateTime Date { get; set; }
        public TimeSpan TimeZoneOffset { get; set; }
        public string MessageId { get; set; }
        public MailPriority Priority { get; set; } = MailPriority.Normal;
        public HeaderCollection Headers { get; } = new HeaderCollection();
        public AttachmentCollection Attachments { get; } = new AttachmentCollection();
        public LinkedResourceCollection LinkedResources { get; } = new LinkedResourceCollection();
        public AlternateViewCollection AlternateViews { get; } = new AlternateViewCollection();

        public void AddAttachment(Attachment attachment) => Attachments.Add(attachment);

        /// <summary>The text of the HTML body: tags, scripts and styles left out, entities decoded.</summary>
        public string GetHtmlBodyText(bool formatted)
        {
            if (string.IsNullOrEmpty(HtmlBody))
            {
                return string.Empty;
            }
            var text = System.Text.RegularExpressions.Regex.Replace(HtmlBody, "<(script|style)[^>]*>.*?</\\1>", string.Empty, System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (formatted)
            {
                text = System.Text.RegularExpressions.Regex.Replace(text, "<(br|/p|/div|/tr|/li|/h[1-6])[^>]*>", Environment.NewLine, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", formatted ? string.Empty : " ");
            return System.Net.WebUtility.HtmlDecode(text).Trim();
        }

        public static MailMessage Load(string fileName) => MimeBridge.Load(File.ReadAllBytes(fileName), null, fileName);

        public static MailMessage Load(string fileName, LoadOptions options) => MimeBridge.Load(File.ReadAllBytes(fileName), options, fileName);

        public static MailMessage Load(Stream stream) => Load(stream, null);

        public static MailMessage Load(Stream stream, LoadOptions options)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return MimeBridge.Load(ms.ToArray(), options, null);
        }

        public void Save(string fileName) => Save(fileName, SaveOptions.DefaultEml);

        public void Save(string fileName, SaveOptions options)
        {
            using var fs = File.Create(fileName);
            Save(fs, options);
        }

        public void Save(Stream stream) => Save(stream, SaveOptions.DefaultEml);

        public void Save(Stream stream, SaveOptions options) => MimeBridge.Save(this, stream, options ?? SaveOptions.DefaultEml);

        public void Dispose()
        {
            foreach (var a in Attachments)
            {
                a.Dispose();
            }
            foreach (var r in LinkedResources)
            {
                r.Dispose();
            }
        }
    }

    public enum MailPriority
    {
        Normal = 0,
        Low = 1,
        High = 2
    }

    public class HeaderCollection : NameValueCollection
    {
    }

    public class MailAddress
    {
        public MailAddress(string address)
        {
            var parsed = MimeKit.MailboxAddress.Parse(address);
            Address = parsed.Address;
            DisplayName = parsed.Name ?? string.Empty;
        }

        public MailAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName ?? string.Empty;
        }

        public string Address { get; set; }
        public string DisplayName { get; set; }
        public string User => Address?.Split('@')[0];
        public string Host => Address != null && Address.Contains('@') ? Address[(Address.IndexOf('@') + 1)..] : string.Empty;

        // The project reads From as a list (From.Count, From[i]); a single address is a list of one.
        public int Count => 1;

        public MailAddress this[int index] => index == 0 ? this : throw new ArgumentOutOfRangeException(nameof(index));

        public override string ToString() => string.IsNullOrEmpty(DisplayName) ? Address : "\"" + DisplayName + "\" <" + Address + ">";

        public static implicit operator MailAddress(string address) => new MailAddress(address);
    }

    public class MailAddressCollection : List<MailAddress>
    {
        public MailAddressCollection()
        {
        }

        public MailAddressCollection(string addresses)
        {
            Add(addresses);
        }

        public void Add(string addresses)
        {
            foreach (var a in MimeKit.InternetAddressList.Parse(addresses).Mailboxes)
            {
                Add(new MailAddress(a.Address, a.Name));
            }
        }

        public override string ToString() => string.Join(", ", this.Select(a => a.ToString()));

        public static implicit operator MailAddressCollection(string addresses) => new MailAddressCollection(addresses);
    }

    public abstract class AttachmentBase : IDisposable
    {
        protected AttachmentBase(Stream contentStream, ContentType contentType)
        {
            ContentStream = contentStream;
            ContentType = contentType ?? new ContentType("application/octet-stream");
        }

        internal Stream ContentStream { get; set; }
        public ContentType ContentType { get; set; }
        private string _contentId;

        public string ContentId
        {
            get => _contentId ?? string.Empty;
            set => _contentId = value;
        }

        public ContentDisposition ContentDisposition { get; set; }
        public HeaderCollection Headers { get; } = new HeaderCollection();

        public void Save(string fileName)
        {
            using var fs = File.Create(fileName);
            Save(fs);
        }

        public void Save(Stream stream)
        {
            if (ContentStream.CanSeek)
            {
                ContentStream.Position = 0;
            }
            ContentStream.CopyTo(stream);
            if (ContentStream.CanSeek)
            {
                ContentStream.Position = 0;
            }
        }

        public void Dispose() => ContentStream?.Dispose();

        internal static Stream ReadFile(string fileName) => new MemoryStream(File.ReadAllBytes(fileName));

        internal static string MediaTypeOf(string fileName)
        {
            return MimeKit.MimeTypes.GetMimeType(fileName ?? string.Empty);
        }
    }

    public class Attachment : AttachmentBase
    {
        public Attachment(string fileName) : base(ReadFile(fileName), new ContentType(MediaTypeOf(fileName)))
        {
            Name = Path.GetFileName(fileName);
            ContentDisposition = new ContentDisposition("attachment");
        }

        public Attachment(string fileName, string mediaType) : base(ReadFile(fileName), new ContentType(mediaType))
        {
            Name = Path.GetFileName(fileName);
            ContentDisposition = new ContentDisposition("attachment");
        }

        public Attachment(Stream contentStream, string name) : base(contentStream, new ContentType(MediaTypeOf(name)))
        {
            Name = name;
            ContentDisposition = new ContentDisposition("attachment");
        }

        public Attachment(Stream contentStream, ContentType contentType) : base(contentStream, contentType)
        {
            Name = contentType?.Name;
            ContentDisposition = new ContentDisposition("attachment");
        }

        public Attachment(Stream contentStream, string name, string mediaType) : base(contentStream, new ContentType(mediaType))
        {
            Name = name;
            ContentDisposition = new ContentDisposition("attachment");
        }

        public string Name
        {
            get => ContentType.Name;
            set => ContentType.Name = value;
        }

        /// <summary>True when the attachment is a whole message (message/rfc822 or an Outlook item).</summary>
        internal bool IsEmbeddedMessage { get; set; }
    }

    public class LinkedResource : AttachmentBase
    {
        public LinkedResource(string fileName) : base(ReadFile(fileName), new ContentType(MediaTypeOf(fileName)))
        {
        }

        public LinkedResource(string fileName, string mediaType) : base(ReadFile(fileName), new ContentType(mediaType))
        {
        }

        public LinkedResource(Stream contentStream, string mediaType) : base(contentStream, new ContentType(mediaType))
        {
        }

        public LinkedResource(Stream contentStream, ContentType contentType) : base(contentStream, contentType)
        {
        }

        public Uri ContentLink { get; set; }
    }

    public class AlternateView : AttachmentBase
    {
        public AlternateView(Stream contentStream, string mediaType) : base(contentStream, new ContentType(mediaType))
        {
        }

        public LinkedResourceCollection LinkedResources { get; } = new LinkedResourceCollection();

        public static AlternateView CreateAlternateViewFromString(string content, System.Text.Encoding contentEncoding, string mediaType)
        {
            var view = new AlternateView(new MemoryStream((contentEncoding ?? System.Text.Encoding.UTF8).GetBytes(content ?? string.Empty)), mediaType);
            view.ContentType.CharSet = (contentEncoding ?? System.Text.Encoding.UTF8).WebName;
            return view;
        }

        internal string Text
        {
            get
            {
                using var ms = new MemoryStream();
                Save(ms);
                return System.Text.Encoding.GetEncoding(ContentType.CharSet ?? "utf-8").GetString(ms.ToArray());
            }
        }
    }

    public class AttachmentCollection : List<Attachment>
    {
    }

    public class LinkedResourceCollection : List<LinkedResource>
    {
    }

    public class AlternateViewCollection : List<AlternateView>
    {
    }
}

namespace Aspose.Email.Mapi
{
    public enum BodyContentType
    {
        PlainText,
        Html,
        Rtf
    }
}

namespace Aspose.Email.Mime
{
    public class ContentDisposition
    {
        public ContentDisposition()
            : this("attachment")
        {
        }

        public ContentDisposition(string disposition)
        {
            var parsed = MimeKit.ContentDisposition.Parse(disposition);
            DispositionType = parsed.Disposition;
            FileName = parsed.FileName;
        }

        internal string DispositionType { get; set; }
        internal string FileName { get; set; }

        public override string ToString() => string.IsNullOrEmpty(FileName) ? DispositionType : DispositionType + "; filename=\"" + FileName + "\"";
    }

    public class ContentType
    {
        public ContentType()
            : this("application/octet-stream")
        {
        }

        public ContentType(string contentType)
        {
            var parsed = MimeKit.ContentType.Parse(contentType);
            MediaType = parsed.MimeType;
            Name = parsed.Name;
            CharSet = parsed.Charset;
        }

        public string MediaType { get; set; }
        public string Name { get; set; }
        internal string CharSet { get; set; }

        public override string ToString() => string.IsNullOrEmpty(Name) ? MediaType : MediaType + "; name=\"" + Name + "\"";
    }
}
