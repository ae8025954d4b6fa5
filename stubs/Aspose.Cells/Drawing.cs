// Stand-in for Aspose.Cells: pictures and tables (list objects) of a worksheet, handed on to ClosedXML.
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace Aspose.Cells.Drawing
{
    public class Picture
    {
        private readonly IXLPicture _picture;

        internal Picture(IXLPicture picture)
        {
            _picture = picture;
        }

        public int Width
        {
            get => _picture.Width;
            set => _picture.Width = value;
        }

        public int Height
        {
            get => _picture.Height;
            set => _picture.Height = value;
        }

        public int Top
        {
            get => _picture.Top;
            set => _picture.Top = value;
        }

        public int Left
        {
            get => _picture.Left;
            set => _picture.Left = value;
        }
    }

    public class PictureCollection
    {
        private readonly IXLWorksheet _sheet;

        internal PictureCollection(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public int Count => _sheet.Pictures.Count;

        public Picture this[int index] => new Picture(_sheet.Pictures.ElementAt(index));

        public int Add(int upperLeftRow, int upperLeftColumn, string fileName)
        {
            _sheet.AddPicture(fileName).MoveTo(_sheet.Cell(upperLeftRow + 1, upperLeftColumn + 1));
            return _sheet.Pictures.Count - 1;
        }
    }
}

namespace Aspose.Cells
{
    public enum TableStyleType
    {
        None,
        TableStyleLight1,
        TableStyleMedium2
    }

    public class ListObject
    {
        private readonly IXLTable _table;

        internal ListObject(IXLTable table)
        {
            _table = table;
        }

        public TableStyleType TableStyleType
        {
            // Every theme other than None reads back as TableStyleMedium2 here. Aspose.Cells
            // returns the style type that was set, so TableStyleLight1 does not survive a round
            // trip.
            get => _table.Theme == XLTableTheme.None ? TableStyleType.None : TableStyleType.TableStyleMedium2;
            set => _table.Theme = value switch
            {
                TableStyleType.None => XLTableTheme.None,
                TableStyleType.TableStyleLight1 => XLTableTheme.TableStyleLight1,
                _ => XLTableTheme.TableStyleMedium2
            };
        }
    }

    public class ListObjectCollection
    {
        private readonly IXLWorksheet _sheet;

        internal ListObjectCollection(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public ListObject this[int index] => new ListObject(_sheet.Tables.ElementAt(index));

        public int Add(string startCell, string endCell, bool hasHeaders)
        {
            var table = _sheet.Range(startCell + ":" + endCell).CreateTable();
            table.ShowHeaderRow = hasHeaders;
            return _sheet.Tables.Count() - 1;
        }
    }
}
