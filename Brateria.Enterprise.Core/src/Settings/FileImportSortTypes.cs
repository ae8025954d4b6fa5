/*
 * Sort keys for file import, numbered 0 and 1 implicitly, each with a Description label.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    public enum FileImportSortTypes
    {
        [Description("File name")]
        FileName,
        [Description("File creation date")]
        DateCreated
    }
}
