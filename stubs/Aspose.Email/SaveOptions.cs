// Stand-in for Aspose.Email: save and load options of MailMessage. EML and MHTML are written by MimeKit, Outlook .msg by
// MsgKit (from the MIME form of the message).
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
        public static MsgSaveOptions DefaultMsgUnicode => new MsgSaveOptions(MailMessageSaveType.OutlookMessageFormatUnicode);
    }

    public class EmlSaveOptions : SaveOptions
    {
        public EmlSaveOptions(MailMessageSaveType saveType) : base(saveType)
        {
        }

        /// <summary>
        /// Saving reads neither of these, so the EML comes out the same either way. In Aspose they
        /// decide whether signed content and embedded message formats are kept.
        /// </summary>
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

        /// <summary>
        /// These four are not read when saving; only MhtFormatOptions and CssStyles change the
        /// output here, unlike Aspose.
        /// </summary>
        public bool PreserveOriginalBoundaries { get; set; }
        public bool PreserveOriginalDate { get; set; }
        public MhtFormatOptions MhtFormatOptions { get; set; }
        public bool CheckBodyContentEncoding { get; set; }

        /// <summary>The CSS put before the header block that WriteHeader adds.</summary>
        public string CssStyles { get; set; } = "div.brateria-header { display:inline-block; font-family: Arial, sans-serif; font-size: 10pt; }";
    }

    [Flags]
    public enum MhtFormatOptions
    {
        None = 0,
        WriteHeader = 1,
        WriteOutlineAttachments = 2,
        WriteCompleteEmailAddress = 4,
        NoEncodeCharacters = 8,
        HideExtraPrintHeader = 16,
        WriteCompleteToEmailAddress = 32,
        WriteCompleteFromEmailAddress = 64,
        WriteCompleteCcEmailAddress = 128,
        WriteCompleteBccEmailAddress = 256,
        RenderCalendarEvent = 512,
        SkipByteOrderMarkInBody = 1024,
        RenderVCardInfo = 2048,
        DisplayAsOutlook = 4096,
        RenderTaskFields = 8192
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
        public System.Text.Encoding PreferredTextEncoding { get; set; }
    }
}
