/*
 * Per-key sort order; the member names are spliced verbatim into DataView sort expressions.
 */
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Sort.Settings
{
    public enum SortDirections
    {
        [Description("Asc")]
        Asc,
        [Description("Desc")]
        Desc
    }
}
