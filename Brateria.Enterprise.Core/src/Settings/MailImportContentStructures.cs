/*
 * Orders in which mail body, attachments and embedded messages are imported, numbered 0 to 5
 * implicitly.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum MailImportContentStructures
    {
        [Description("Attachments only")]
        Attachments,

        [Description("Body first then attachments then embedded msg")]
        BodyAndAttachments,

        [Description("Attachments first then embedded msg then body")]
        AttachmentsAndBody,

        [Description("Body only")]
        Body,

        [Description("None")]    
        None,

        /// <summary>
        /// Declared last, so its value is 5; adding members above it would change that number.
        /// </summary>
        [Description("Attachments first then body then embedded msg")]
        AttachmentsAndBodyAndMsg        
    }
}
