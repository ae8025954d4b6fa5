/*
 * Sources for a user file name: subject, file name or existing name, numbered 0 to 2.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum UserFileNameContentTypes
    {
        [Description("Subject")]
        Subject,            //0

        [Description("FileName")]
        FileName,           //1

        [Description("Existing name")]
        ExistingName,        //2
    }
}
