/*
 * Groups an Mcid and page index with text, its optional redacted form and an optional Foxit
 * marked-content object.
 */
namespace Brateria.Enterprise.Activities.ZoneRemoval.Engines
{
    internal class MarkedContentTexts
    {
        internal int Mcid { get; set; }
        internal int PageIndex { get; set; }
        internal string Text { get; set; }
        internal string? TextRedacted { get; set; }
        internal foxit.pdf.graphics.MarkedContent? MarkedContent { get; set; }
    }
}
