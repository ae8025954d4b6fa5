namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// How a mail attachment is attached. Regular and Inline have the numbers of the
    /// script-facing copy in SCDocument; Regular is also named File and Attachment. All is the
    /// choice that takes every attachment, Unknown an attachment whose kind was not read.
    /// </summary>
    public enum MailAttachmentTypes
    {
        Unknown = -1,
        Regular = 0,
        Inline = 1,
        EmbedUrlZoneSelect = 2,
        All = 3
    }
}
