// Stand-in for Aspose.Cells: cell styles. A Style is a detached set of settings that SetStyle copies onto the
// ClosedXML style of a cell.
using System.Drawing;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum TextAlignmentType
    {
        General,
        Left,
        Center,
        Right,
        Top,
        Bottom,
        Justify
    }

    public enum BackgroundType
    {
        None,
        Solid
    }

    public class Font
    {
        public string Name { get; set; }
        public double? Size { get; set; }
        public bool? IsBold { get; set; }
        public Color? Color { get; set; }
    }

    public class Style
    {
        public Font Font { get; } = new Font();
        public TextAlignmentType? VerticalAlignment { get; set; }
        public TextAlignmentType? HorizontalAlignment { get; set; }
        public BackgroundType Pattern { get; set; }
        public Color ForegroundColor { get; set; }

        /// <summary>
        /// GetStyle here fills in only font name, size, bold and whether the fill is solid. Font
        /// colour, both alignments and the fill colour stay unset, whereas Aspose.Cells returns the
        /// cell's whole style.
        /// </summary>
        internal static Style From(IXLStyle xl)
        {
            var s = new Style();
            s.Font.Name = xl.Font.FontName;
            s.Font.Size = xl.Font.FontSize;
            s.Font.IsBold = xl.Font.Bold;
            s.Pattern = xl.Fill.PatternType == XLFillPatternValues.Solid ? BackgroundType.Solid : BackgroundType.None;
            return s;
        }

        internal void ApplyTo(IXLStyle xl)
        {
            if (Font.Name != null)
            {
                xl.Font.FontName = Font.Name;
            }
            if (Font.Size.HasValue)
            {
                xl.Font.FontSize = Font.Size.Value;
            }
            if (Font.IsBold.HasValue)
            {
                xl.Font.Bold = Font.IsBold.Value;
            }
            if (Font.Color.HasValue)
            {
                xl.Font.FontColor = XLColor.FromColor(Font.Color.Value);
            }
            if (VerticalAlignment.HasValue)
            {
                xl.Alignment.Vertical = VerticalAlignment.Value switch
                {
                    TextAlignmentType.Top => XLAlignmentVerticalValues.Top,
                    TextAlignmentType.Bottom => XLAlignmentVerticalValues.Bottom,
                    _ => XLAlignmentVerticalValues.Center
                };
            }
            if (HorizontalAlignment.HasValue)
            {
                xl.Alignment.Horizontal = HorizontalAlignment.Value switch
                {
                    TextAlignmentType.Left => XLAlignmentHorizontalValues.Left,
                    TextAlignmentType.Right => XLAlignmentHorizontalValues.Right,
                    TextAlignmentType.Center => XLAlignmentHorizontalValues.Center,
                    TextAlignmentType.Justify => XLAlignmentHorizontalValues.Justify,
                    _ => XLAlignmentHorizontalValues.General
                };
            }
            if (Pattern == BackgroundType.Solid)
            {
                xl.Fill.PatternType = XLFillPatternValues.Solid;
                xl.Fill.BackgroundColor = XLColor.FromColor(ForegroundColor);
            }
        }
    }
}
