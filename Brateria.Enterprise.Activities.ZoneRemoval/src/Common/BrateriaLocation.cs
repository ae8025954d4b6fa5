/*
 * Holds one located piece of text, with its page number, position, size, text and three flags.
 * Top, Text, PageNumber and the shrink and PDF-coordinate flags are fixed at creation, while Left,
 * Width, Height and IsCorrected can still be changed afterwards.
 */
namespace Brateria.Enterprise.Activities.ZoneRemoval.Common
{
    internal record BrateriaLocation
    {
        public int PageNumber { get; init; }
        public double Top { get; init; }
        public double Left { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Text { get; init; }
        public bool ShrinkZone { get; init; }
        public bool IsCorrected { get; set; }
        public bool IsPdfCoordinate { get; init; }
    }
}
