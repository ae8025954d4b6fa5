/*
 * Declares the colour choices and the removal modes for zone removal. Each mode carries a
 * Description attribute with its display text; three modes are marked Legacy and one is marked
 * Test.
 */
using System.ComponentModel;
using System.Runtime.Versioning;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Settings
{
    public enum ZoneRemovalColors
    {
        Black,
        Blue,
        Green,
        Grey,
        Orange,
        Red,
        Yellow,
        White,
        /// <summary>
        /// None and DarkGrey follow White, so their underlying values are 8 and 9.
        /// </summary>
        None,
        DarkGrey
    }

    public enum ZoneRemovalModes
    {
        [Description("Annotations only (Legacy)")]
        AnnotationsOnlyLegacy,

        [Description("Full zone redaction (Legacy)")]
        FullRedactionLegacy,

        [Description("Zone marking only (Legacy)")]
        MarkOnlyLegacy,

        [Description("Full redaction (Test)")]
        FullRedactionTest,

        [Description("Full redaction")]
        FullRedaction
    }
}
