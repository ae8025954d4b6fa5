/*
 * Whether mail content is extracted: Extract is 0 and NoExtraction is 1.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum MailImportHandling
    {
        [Description("Extract mail content")]
        Extract = 0,

        [Description("No content extraction")]
        NoExtraction = 1
    }
}
