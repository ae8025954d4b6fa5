// Stand-in for Aspose.Cells: workbooks, worksheets, cells and styles, handed on to ClosedXML (.xlsx). Rows and columns
// are 0-based as in Aspose.Cells; ClosedXML's are 1-based.
using System.Data;
using Aspose.Cells.Drawing;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class Workbook : IDisposable
    {
        internal XLWorkbook Book { get; }

        internal string FileName { get; }

        internal bool OleObjectsCleared { get; set; }

        public Workbook()
        {
            Book = new XLWorkbook();
            Book.AddWorksheet("Sheet1");
            Worksheets = new WorksheetCollection(this);
        }

        public Workbook(string fileName)
        {
            using var copy = AsposeStandIn.OfficeFiles.ReadCopy(fileName);
            XLWorkbook book = null;
            if (AsposeStandIn.OfficeFiles.IsZip(copy))
            {
                try
                {
                    book = new XLWorkbook(copy);
                    FileName = fileName;
                }
                catch (Exception)
                {
                    // A zip that is not SpreadsheetML (for example .ods): converted below.
                }
            }
            if (book != null)
            {
                Book = book;
            }
            else
            {
                // Legacy .xls, .ods, .csv and the like: LibreOffice turns them into .xlsx first.
                var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
                try
                {
                    AsposeStandIn.OfficeFiles.Convert("Aspose.Cells", fileName, tmp, ".xlsx");
                    Book = new XLWorkbook(AsposeStandIn.OfficeFiles.ReadCopy(tmp));
                }
                finally
                {
                    File.Delete(tmp);
                }
            }
            Worksheets = new WorksheetCollection(this);
        }

        public Workbook(string fileName, LoadOptions loadOptions)
        {
            // Only text (CSV) loading is handled. Any other LoadOptions, null included, throws
            // here, whereas Aspose.Cells loads whichever format its options name.
            if (loadOptions is not TxtLoadOptions txt)
            {
                throw new NotSupportedException("Aspose.Cells stand-in: loading with " + loadOptions?.GetType().Name + " is not supported.");
            }
            Book = new XLWorkbook();
            var ws = Book.AddWorksheet(Path.GetFileNameWithoutExtension(fileName) is { Length: > 0 and <= 31 } n ? n : "Sheet1");
            var rows = CsvText.Parse(File.ReadAllText(fileName, txt.Encoding ?? System.Text.Encoding.UTF8), string.IsNullOrEmpty(txt.Separator) ? "," : txt.Separator);
            for (var r = 0; r < rows.Count; r++)
            {
                for (var c = 0; c < rows[r].Count; c++)
                {
                    ws.Cell(r + 1, c + 1).Value = rows[r][c];
                }
            }
            Worksheets = new WorksheetCollection(this);
        }

        public WorksheetCollection Worksheets { get; }

        public Aspose.Cells.Properties.BuiltInDocumentPropertyCollection BuiltInDocumentProperties => new Aspose.Cells.Properties.BuiltInDocumentPropertyCollection(Book.Properties);

        public Aspose.Cells.Properties.CustomDocumentPropertyCollection CustomDocumentProperties => new Aspose.Cells.Properties.CustomDocumentPropertyCollection(Book.CustomProperties);

        public Style DefaultStyle
        {
            // Each read returns a fresh, empty Style, not the workbook's current default as in
            // Aspose.Cells. Reading it, changing one setting and assigning it back therefore
            // applies only that one setting.
            get => new Style();
            set
            {
                value?.ApplyTo(Book.Style);
                foreach (var ws in Book.Worksheets)
                {
                    value?.ApplyTo(ws.Style);
                }
            }
        }

        public DataSorter DataSorter { get; } = new DataSorter();

        public Style CreateStyle() => new Style();

        public void Save(string fileName, SaveOptions saveOptions)
        {
            switch (saveOptions)
            {
                case TxtSaveOptions txt:
                {
                    // Like a text save of the real library: the active sheet only.
                    var ws = Book.Worksheet(Worksheets.ActiveSheetIndex + 1);
                    var sb = new System.Text.StringBuilder();
                    var lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
                    var lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
                    for (var r = 1; r <= lastRow; r++)
                    {
                        sb.Append(string.Join(txt.SeparatorString, Enumerable.Range(1, lastCol).Select(c => CsvText.Quote(ws.Cell(r, c).GetFormattedString(), txt.SeparatorString))));
                        sb.Append("\r\n");
                    }
                    File.WriteAllText(fileName, sb.ToString(), txt.Encoding);
                    break;
                }
                // Compliance, ExportDocumentStructure and the SetImageResample values are never
                // read here. The PDF is converted from the saved .xlsx with none of them passed
                // on, whereas Aspose.Cells applies them.
                case PdfSaveOptions:
                {
                    var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
                    try
                    {
                        Save(tmp);
                        AsposeStandIn.OfficeFiles.Convert("Aspose.Cells", tmp, fileName, ".pdf");
                    }
                    finally
                    {
                        File.Delete(tmp);
                    }
                    break;
                }
                // Any other kind of SaveOptions is dropped, and the save goes through the
                // .xlsx/.xlsm-only Save below.
                default:
                    Save(fileName);
                    break;
            }
        }

        public void Save(string fileName)
        {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext != ".xlsx" && ext != ".xlsm")
            {
                throw new NotSupportedException("Aspose.Cells stand-in: saving a workbook as '" + ext + "' is not supported; only .xlsx/.xlsm (ClosedXML).");
            }
            Book.SaveAs(fileName);
            if (FileName != null)
            {
                OleObjectCollection.CopyOrRemoveOleObjects(FileName, fileName, OleObjectsCleared);
            }
        }

        public void Dispose() => Book.Dispose();
    }

    public class WorksheetCollection : IEnumerable<Worksheet>, System.Collections.IEnumerable
    {
        private readonly Workbook _workbook;

        internal WorksheetCollection(Workbook workbook)
        {
            _workbook = workbook;
        }

        public int Count => _workbook.Book.Worksheets.Count;

        public int ActiveSheetIndex
        {
            get => (_workbook.Book.Worksheets.FirstOrDefault(w => w.TabActive)?.Position ?? 1) - 1;
            set
            {
                foreach (var w in _workbook.Book.Worksheets)
                {
                    w.TabActive = w.Position == value + 1;
                    w.TabSelected = w.TabActive;
                }
            }
        }

        public Worksheet this[int index] => new Worksheet(_workbook, _workbook.Book.Worksheet(index + 1));

        public Worksheet this[string name] => _workbook.Book.TryGetWorksheet(name, out var ws) ? new Worksheet(_workbook, ws) : null;

        public IEnumerator<Worksheet> GetEnumerator() => _workbook.Book.Worksheets.Select(ws => new Worksheet(_workbook, ws)).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Worksheet
    {
        internal IXLWorksheet Sheet { get; }

        internal Worksheet(Workbook workbook, IXLWorksheet sheet)
        {
            Sheet = sheet;
            OleObjects = new OleObjectCollection(workbook, sheet);
            Cells = new Cells(sheet);
            Pictures = new PictureCollection(sheet);
            ListObjects = new ListObjectCollection(sheet);
        }

        public string Name
        {
            get => Sheet.Name;
            set => Sheet.Name = value;
        }

        public Cells Cells { get; }

        public int Index => Sheet.Position - 1;

        public bool IsVisible
        {
            get => Sheet.Visibility == XLWorksheetVisibility.Visible;
            set => Sheet.Visibility = value ? XLWorksheetVisibility.Visible : XLWorksheetVisibility.Hidden;
        }

        /// <summary>
        /// ignoreError is not used. Hiding the last visible sheet is not checked here, which
        /// Aspose.Cells treats as an error unless ignoreError is true.
        /// </summary>
        public void SetVisible(bool isVisible, bool ignoreError) => IsVisible = isVisible;

        public ShapeCollection Shapes => new ShapeCollection(Sheet);

        public PageSetup PageSetup => new PageSetup(Sheet.PageSetup);

        public OleObjectCollection OleObjects { get; }

        public PictureCollection Pictures { get; }

        public ListObjectCollection ListObjects { get; }

        public void AutoFitColumns() => Sheet.ColumnsUsed().AdjustToContents();
    }

    public class Cells : IEnumerable<Cell>
    {
        private readonly IXLWorksheet _sheet;

        internal Cells(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public Cell this[string cellName] => new Cell(_sheet.Cell(cellName));

        public Cell this[int row, int column] => new Cell(_sheet.Cell(row + 1, column + 1));

        public int MaxDataRow => (_sheet.LastRowUsed()?.RowNumber() ?? 0) - 1;

        /// <summary>The range from A1 to the last used cell, or null on an empty sheet.</summary>
        public Range MaxDisplayRange
        {
            get
            {
                var used = _sheet.RangeUsed(XLCellsUsedOptions.All);
                return used == null ? null : new Range(_sheet.Range(1, 1, used.RangeAddress.LastAddress.RowNumber, used.RangeAddress.LastAddress.ColumnNumber));
            }
        }

        public void DeleteBlankColumns()
        {
            var last = _sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
            for (var c = last; c >= 1; c--)
            {
                if (_sheet.Column(c).IsEmpty())
                {
                    _sheet.Column(c).Delete();
                }
            }
        }

        public Cell Find(object what, Cell previousCell, FindOptions findOptions)
        {
            var text = what?.ToString() ?? string.Empty;
            var comparison = StringComparison.OrdinalIgnoreCase;
            var regex = findOptions?.RegexKey == true ? new System.Text.RegularExpressions.Regex(text, System.Text.RegularExpressions.RegexOptions.IgnoreCase) : null;
            var started = previousCell == null;
            foreach (var cell in this)
            {
                if (!started)
                {
                    started = cell.Row == previousCell.Row && cell.Column == previousCell.Column;
                    continue;
                }
                // Comments, ValuesExcludeFormulaCell and OriginalValues all search the formatted
                // value here. So comments are never searched and formula cells are not skipped,
                // unlike Aspose.Cells; OnlyFormulas acts the same as Formulas.
                var value = findOptions?.LookInType is LookInType.Formulas or LookInType.OnlyFormulas ? cell.Formula : cell.StringValue;
                if (value == null)
                {
                    continue;
                }
                var hit = regex != null ? regex.IsMatch(value) : (findOptions?.LookAtType ?? LookAtType.Contains) switch
                {
                    LookAtType.StartWith => value.StartsWith(text, comparison),
                    LookAtType.EndWith => value.EndsWith(text, comparison),
                    LookAtType.EntireContent => value.Equals(text, comparison),
                    _ => value.Contains(text, comparison)
                };
                if (hit)
                {
                    return cell;
                }
            }
            return null;
        }

        public void SetRowHeight(int row, double height) => _sheet.Row(row + 1).Height = height;

        public void HideColumn(int column) => _sheet.Column(column + 1).Hide();

        public int ImportData(DataTable table, int firstRow, int firstColumn, ImportTableOptions options)
        {
            var row = firstRow + 1;
            if (options?.IsFieldNameShown != false)
            {
                for (var c = 0; c < table.Columns.Count; c++)
                {
                    _sheet.Cell(row, firstColumn + c + 1).Value = table.Columns[c].ColumnName;
                }
                row++;
            }
            foreach (DataRow dr in table.Rows)
            {
                for (var c = 0; c < table.Columns.Count; c++)
                {
                    _sheet.Cell(row, firstColumn + c + 1).Value = XLCellValue.FromObject(dr[c] == DBNull.Value ? null : dr[c]);
                }
                row++;
            }
            return table.Rows.Count;
        }

        internal IXLWorksheet Sheet => _sheet;

        /// <summary>The cells that hold a value, row by row.</summary>
        public IEnumerator<Cell> GetEnumerator() => _sheet.CellsUsed(XLCellsUsedOptions.Contents).OrderBy(c => c.Address.RowNumber).ThenBy(c => c.Address.ColumnNumber).Select(c => new Cell(c)).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum CellValueType
    {
        IsBool,
        IsDateTime,
        IsError,
        IsNull,
        IsNumeric,
        IsString,
        IsUnknown
    }

    public class Cell
    {
        private readonly IXLCell _cell;

        internal Cell(IXLCell cell)
        {
            _cell = cell;
        }

        /// <summary>
        /// This is always a string, or null for a blank cell. Aspose.Cells gives the typed value
        /// instead, such as a double for a number or a bool for a boolean.
        /// </summary>
        public object Value => _cell.Value.IsBlank ? null : _cell.Value.ToString();

        public int Row => _cell.Address.RowNumber - 1;

        public int Column => _cell.Address.ColumnNumber - 1;

        public CellValueType Type => _cell.Value.Type switch
        {
            XLDataType.Blank => CellValueType.IsNull,
            XLDataType.Boolean => CellValueType.IsBool,
            XLDataType.Number => CellValueType.IsNumeric,
            XLDataType.Text => CellValueType.IsString,
            XLDataType.Error => CellValueType.IsError,
            XLDataType.DateTime => CellValueType.IsDateTime,
            XLDataType.TimeSpan => CellValueType.IsNumeric,
            _ => CellValueType.IsUnknown
        };

        public string GetStringValue() => _cell.Value.IsText ? _cell.Value.GetText() : _cell.GetFormattedString();

        internal string StringValue => _cell.GetFormattedString();

        internal string Formula => _cell.HasFormula ? "=" + _cell.FormulaA1 : null;

        public void PutValue(object value) => _cell.Value = XLCellValue.FromObject(value);

        public Style GetStyle() => Style.From(_cell.Style);

        public void SetStyle(Style style) => style.ApplyTo(_cell.Style);
    }

    public class ImportTableOptions
    {
        public bool IsFieldNameShown { get; set; } = true;
    }

    public struct CellArea
    {
        public int StartRow { get; set; }
        public int StartColumn { get; set; }
        public int EndRow { get; set; }
        public int EndColumn { get; set; }
    }

    public enum SortOrder
    {
        Ascending,
        Descending
    }

    public class DataSorter
    {
        public SortOrder Order1 { get; set; }
        public int Key1 { get; set; }

        public void Sort(Cells cells, CellArea area)
        {
            var range = cells.Sheet.Range(area.StartRow + 1, area.StartColumn + 1, area.EndRow + 1, area.EndColumn + 1);
            range.Sort(Key1 - area.StartColumn + 1, Order1 == SortOrder.Ascending ? XLSortOrder.Ascending : XLSortOrder.Descending);
        }
    }
}

namespace Aspose.Cells.Properties
{
    public class BuiltInDocumentPropertyCollection
    {
        private readonly XLWorkbookProperties _properties;

        internal BuiltInDocumentPropertyCollection(XLWorkbookProperties properties)
        {
            _properties = properties;
        }

        public string Title
        {
            get => _properties.Title;
            set => _properties.Title = value;
        }

        public string Subject
        {
            get => _properties.Subject;
            set => _properties.Subject = value;
        }

        public string Author
        {
            get => _properties.Author;
            set => _properties.Author = value;
        }

        public string LastSavedBy
        {
            get => _properties.LastModifiedBy;
            set => _properties.LastModifiedBy = value;
        }

        public string Keywords
        {
            get => _properties.Keywords;
            set => _properties.Keywords = value;
        }

        public string Category
        {
            get => _properties.Category;
            set => _properties.Category = value;
        }

        public string Comments
        {
            get => _properties.Comments;
            set => _properties.Comments = value;
        }

        public string Company
        {
            get => _properties.Company;
            set => _properties.Company = value;
        }

        public string Manager
        {
            get => _properties.Manager;
            set => _properties.Manager = value;
        }

        public DateTime CreatedTime
        {
            get => _properties.Created;
            set => _properties.Created = value;
        }

        public DateTime LastSavedTime
        {
            get => _properties.Modified;
            set => _properties.Modified = value;
        }
    }

    public class DocumentProperty
    {
        internal DocumentProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }

    public class CustomDocumentPropertyCollection : IEnumerable<DocumentProperty>
    {
        private readonly IXLCustomProperties _properties;

        internal CustomDocumentPropertyCollection(IXLCustomProperties properties)
        {
            _properties = properties;
        }

        public int Count => _properties.Count();

        public DocumentProperty this[string name] => _properties.Where(p => p.Name == name).Select(p => new DocumentProperty(p.Name, p.Value)).FirstOrDefault();

        public DocumentProperty Add(string name, string value)
        {
            _properties.Add(name, value);
            return this[name];
        }

        public void Remove(string name) => _properties.Delete(name);

        public void Clear()
        {
            foreach (var name in _properties.Select(p => p.Name).ToList())
            {
                _properties.Delete(name);
            }
        }

        public IEnumerator<DocumentProperty> GetEnumerator() => _properties.Select(p => new DocumentProperty(p.Name, p.Value)).ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
