/*
 * Holds a span of text together with its start and end indexes.
 */
namespace Brateria.Enterprise.Activities.ZoneRemoval.Common
{
    internal class RedactedBlock
    {
        internal int StartIndex { get; set; }
        internal int EndIndex { get; set; }
        internal string Text { get; set; }
    }
}
