// Stand-in for Aspose.Email: save and load options of MailMessage. EML and MHTML are written by MimeKit; Outlook .msg can be
// read (MsgReader) but not written, so MsgSaveOptions throws NotSupportedException when a message is saved with it.
namespace Aspose.Email
{
    public enum MailMessageSaveType
    {
        EmlFormat,
        MHtmlFormat,
        OutlookMessageFormat,
        OutlookMessageFormatUnicode,
        HtmlFormat
    }

    public abstract class SaveOptions
    {
        protected SaveOptions(MailMessageSaveType saveType)
        {
            MailMessageSaveType = saveType;
        }

        public MailMessageSaveType MailMessageSaveType { get; set; }

        public static EmlSaveOptions DefaultEml => new EmlSaveOptions(MailMessageSaveType.EmlFormat);
        public static MsgSaveOptions DefaultMsg => new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormat);
        public static MsgSaveOptions DefaultMsgUnicode => new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode);
        public static MhtSaveOptions DefaultMhtml => new MhtSaveOptions();
        public static HtmlSaveOptions DefaultHtml => new HtmlSaveOptions();
    }

    public class EmlSaveOptions : SaveOptions
    {
        public EmlSaveOptions(MailMessageSaveType saveType) : base(saveType)
        {
        }

        public bool PreserveSignedContent { get; set; }
        public bool PreserveEmbeddedMessageFormat { get; set; }
    }

    public class MsgSaveOptions : SaveOptions
    {
        public MsgSaveOptions(MailMessageSaveType saveType) : base(saveType)
        {
        }

        public bool PreserveOriginalDates { get; set; }
        public bool PreserveSignature { get; set; }
    }

    public class MhtSaveOptions : SaveOptions
    {
        public MhtSaveOptions() : base(MailMessageSaveType.MHtmlFormat)
        {
        }

        public bool PreserveOriginalBoundaries { get; set; }
        public bool PreserveOriginalDate { get; set; }
    }

    public class HtmlSaveOptions : SaveOptions
    {
        public HtmlSaveOptions() : base(MailMessageSaveType.HtmlFormat)
        {
        }
    }

    public abstract class LoadOptions
    {
    }

    public class EmlLoadOptions : LoadOptions
    {
    }

    public class MsgLoadOptions : LoadOptions
    {
    }
}
