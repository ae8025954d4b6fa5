/*
 * Holds a page rectangle, the index of its page and the text found there.
 */
using Aspose.Pdf;
using Aspose.Pdf.Text;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Legacy
{
    internal class TextBlock
    {
        internal Rectangle Rect { get; set; }
        internal int PageIndex { get; set; }
        internal string Text { get; set; }
    }
}
