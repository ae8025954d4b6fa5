/*
 * Two download modes, Default and Script, each with a Description text.
 */
using Brateria.Enterprise.Common;
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.FileInsertion.Settings
{
    public enum DownloadTypes
    {
        [Description("Default")]
        Default,
        [Description("Script")]
        Script,
    }
}
