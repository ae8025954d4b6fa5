/*
 * How imported items are grouped into batches: one per file, one per folder or one per message,
 * numbered 0 to 2 implicitly.
 */
using System.ComponentModel;
using Brateria.Enterprise.Core.Triggers;

namespace Brateria.Enterprise.Core.Settings
{
    public enum StructureTypes
    {
        [Description("Each file as separate batch")]
        FolderSeparate,         //0

        [Description("Each folder as separate batch")]
        FolderAsObject,         //1

        [Description("Each message as separate batch")]
        MessageAsObject,        //2
    }
}
