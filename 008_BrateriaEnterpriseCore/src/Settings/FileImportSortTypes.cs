using System.ComponentModel;

namespace Brateria.Enterprise.Core.Settings
{
    /// <summary>
    /// Values are implicit, so FileName is 0 and the default.
    /// </summary>
    public enum FileImportSortTypes
    {
        [Description("File name")]
        FileName,
        [Description("File creation date")]
        DateCreated,

        // The name the file system handler uses for the file-name order (it sorts by name there).
        None = FileName
    }
}
