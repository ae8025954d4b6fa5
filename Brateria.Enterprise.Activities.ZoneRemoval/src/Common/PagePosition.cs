/*
 * A mutable holder for one text hit on a page: its original, redacted and replacement text, edge
 * coordinates, start and end indexes, optional Mcid, aligned top and owning RemovalZone.
 */
namespace Brateria.Enterprise.Activities.ZoneRemoval.Common
{
    internal class PagePosition
    {
        public int PageIndex;
        public long Position;
        public string OriginalText;
        public float Left;
        public float Top;
        public float Bottom;
        public float Right;
        public string RedactedPart;
        public string ReplacementPart;
        public RemovalZone RemovalZone;
        public int? Mcid;
        public int StartIndex;
        public int EndIndex;
        public double AlignedTop;
        public bool IsZoneResized;
    }
}
