/*
 * Holds one text's rectangle before and after a change on a single page, with the text and its
 * Aspose TextFragment.
 */
using Aspose.Pdf;
using Aspose.Pdf.Text;

namespace Brateria.Enterprise.Activities.ZoneRemoval.Legacy
{
    internal class TextBlockDifference
    {
        internal Rectangle RectBefore { get; set; }
        internal Rectangle RectAfter { get; set; }
        internal int PageIndex { get; set; }
        internal string Text { get; set; }
        internal TextFragment Fragment { get; set; }
    }
}
