// Stand-in for Aspose.Cells: OLE objects embedded in worksheets. ClosedXML does not model them, so they are read from
// the workbook file with DocumentFormat.OpenXml (embedding parts of each worksheet part); Clear() marks them to be left
// out when the workbook is saved.
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace Aspose.Cells.Drawing
{
    public class OleObject
    {
        internal OleObject(string sourceName, byte[] data)
        {
            ObjectSourceFullName = sourceName;
            ObjectData = data;
        }

        public string ObjectSourceFullName { get; }

        public byte[] ObjectData { get; }
    }

    public class OleObjectCollection : IEnumerable<OleObject>
    {
        private readonly Workbook _workbook;
        private readonly IXLWorksheet _sheet;
        private List<OleObject> _items;

        internal OleObjectCollection(Workbook workbook, IXLWorksheet sheet)
        {
            _workbook = workbook;
            _sheet = sheet;
        }

        private List<OleObject> Items => _items ??= Read();

        public int Count => _workbook.OleObjectsCleared ? 0 : Items.Count;

        public OleObject this[int index] => Items[index];

        public void Clear() => _workbook.OleObjectsCleared = true;

        private List<OleObject> Read()
        {
            var list = new List<OleObject>();
            if (_workbook.FileName == null)
            {
                return list;
            }
            using var doc = SpreadsheetDocument.Open(_workbook.FileName, false);
            var sheet = doc.WorkbookPart.Workbook.Descendants<S.Sheet>().FirstOrDefault(s => s.Name == _sheet.Name);
            if (sheet == null || doc.WorkbookPart.GetPartById(sheet.Id) is not WorksheetPart part)
            {
                return list;
            }
            foreach (var ole in part.Worksheet.Descendants<S.OleObject>())
            {
                if (ole.Id?.Value == null || !part.TryGetPartById(ole.Id.Value, out var embedded))
                {
                    continue;
                }
                using var s = embedded.GetStream(FileMode.Open, FileAccess.Read);
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                var name = Path.GetFileNameWithoutExtension(embedded.Uri.OriginalString) + AsposeStandIn.EmbeddedParts.Extension(embedded, ole.ProgId?.Value);
                list.Add(new OleObject(name, ms.ToArray()));
            }
            return list;
        }

        public IEnumerator<OleObject> GetEnumerator() => (_workbook.OleObjectsCleared ? new List<OleObject>() : Items).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// After ClosedXML has written <paramref name="target"/>: when the objects were cleared, removes any OLE object
        /// elements and embedded parts that are left in it.
        /// </summary>
        internal static void CopyOrRemoveOleObjects(string source, string target, bool cleared)
        {
            if (!cleared)
            {
                return;
            }
            using var doc = SpreadsheetDocument.Open(target, true);
            foreach (var part in doc.WorkbookPart.WorksheetParts)
            {
                foreach (var ole in part.Worksheet.Descendants<S.OleObjects>().ToList())
                {
                    ole.Remove();
                }
                foreach (var embedded in part.Parts.Where(p => p.OpenXmlPart is EmbeddedPackagePart or EmbeddedObjectPart).ToList())
                {
                    part.DeletePart(embedded.OpenXmlPart);
                }
            }
        }
    }
}

namespace Aspose.Cells.Rendering
{
    // Stand-in: the project imports this namespace but takes no type from it; the marker makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
