// Stand-in for DevExpress.Spreadsheet (not served by any registry): only the workbook, sheet, range and cell
// members that the project's files call. Loading, saving, values, styles and merges are handed to NPOI
// (xls, xlsx, xlsm); xlsb is read through ExcelDataReader (values only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.UDF;
using DevExpress.Spreadsheet.Functions;
using DevExpress.XtraSpreadsheet.Import;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Undefined, Xlsx, Xls, Xlsm, Xlsb }
    public enum BorderLineStyle { None, Thin, Medium, Thick }
    public enum SpreadsheetVerticalAlignment { Top, Center, Bottom }
    public enum SpreadsheetHorizontalAlignment { General, Left, Center, Right }
    public enum PageOrientation { Default, Portrait, Landscape }
    public enum WorkbookCalculationMode { Automatic, AutomaticExceptTables, Manual }
    public enum CalculationMode { Automatic, AutomaticExceptTables, Manual }

    public interface ISpreadsheetComponent
    {
        byte[] SaveDocument(DocumentFormat format);
        void SaveDocument(Stream stream, DocumentFormat format);
    }
    /// <summary>
    /// Both calculation modes are stored but never acted on; DevExpress recalculates by them.
    /// </summary>
    public class WorkbookOptions { public WorkbookCalculationMode CalculationMode { get; set; } }
    public class CalculationOptions
    {
        public CalculationMode Mode { get; set; }
        public bool FullCalculationOnLoad { get; set; }
        public bool RecalculateBeforeSaving { get; set; }
        public bool EnableMultiThreading { get; set; }
    }
    public class DocumentSettings { public CalculationOptions Calculation { get; } = new CalculationOptions(); }
    public class SpreadsheetBeforeImportEventArgs : EventArgs
    {
        public SpreadsheetBeforeImportEventArgs(DocumentImporterOptions options) { Options = options; }
        public DocumentImporterOptions Options { get; }
    }

    public interface IWorkbook : IDisposable, ISpreadsheetComponent
    {
        WorksheetCollection Worksheets { get; }
        void LoadDocument(Stream stream, DocumentFormat format);
        WorkbookOptions Options { get; }
        DocumentSettings DocumentSettings { get; }
        CustomFunctionCollection CustomFunctions { get; }
        object GetService(Type serviceType);
        void BeginUpdate();
        void EndUpdate();
        void CalculateFullRebuild();
        object MailMergeDataSource { get; set; }
        string MailMergeDataMember { get; set; }
        IList<IWorkbook> GenerateMailMergeDocuments();
        void ExportToPdf(Stream stream);
    }

    public class Workbook : IWorkbook
    {
        public event EventHandler<SpreadsheetBeforeImportEventArgs> BeforeImport;
        public WorkbookOptions Options { get; } = new WorkbookOptions();
        public DocumentSettings DocumentSettings { get; } = new DocumentSettings();
        public CustomFunctionCollection CustomFunctions { get; } = new CustomFunctionCollection();
        public object MailMergeDataSource { get; set; }
        public string MailMergeDataMember { get; set; }
        /// <summary>No document service is offered.</summary>
        public object GetService(Type serviceType) { return null; }
        /// <summary>
        /// Both do nothing here; DevExpress holds back recalculation and events between them.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() { }
        public void LoadDocument(byte[] bytes, DocumentFormat format) { using (var stream = new MemoryStream(bytes)) LoadDocument(stream, format); }
        public void LoadDocument(string path, DocumentFormat format) { using (var stream = File.OpenRead(path)) LoadDocument(stream, format); }
        public byte[] SaveDocument(DocumentFormat format) { using (var stream = new MemoryStream()) { SaveDocument(stream, format); return stream.ToArray(); } }

        /// <summary>The registered custom functions, as NPOI user functions for parsing and evaluating formulas.</summary>
        internal void RegisterFunctions()
        {
            if (CustomFunctions.Count > 0) Book.AddToolPack(new DefaultUDFFinder(CustomFunctions.Select(f => f.Name).ToArray(), CustomFunctions.Select(f => (FreeRefFunction)new SpreadsheetFunction(this, f)).ToArray()));
        }

        /// <summary>Evaluates every formula of every sheet; a formula that fails keeps its cached value.</summary>
        public void CalculateFullRebuild()
        {
            RegisterFunctions();
            var evaluator = Book.GetCreationHelper().CreateFormulaEvaluator();
            evaluator.ClearAllCachedResultValues();
            // A formula that throws keeps its old cached value; DevExpress shows an error value in
            // the cell instead.
            for (int s = 0; s < Book.NumberOfSheets; s++)
                foreach (IRow row in Book.GetSheetAt(s))
                    foreach (var cell in row.Cells)
                        if (cell.CellType == CellType.Formula) try { evaluator.EvaluateFormulaCell(cell); } catch (Exception) { }
        }

        /// <summary>One workbook per data row: FIELD("name") formulas take the row's value of that column.</summary>
        public IList<IWorkbook> GenerateMailMergeDocuments()
        {
            // Only a DataSet, DataTable or DataView is read, so any other source gives no
            // documents; DevExpress also takes object lists.
            var data = MailMergeDataSource as System.Data.DataSet;
            var table = data != null ? (string.IsNullOrEmpty(MailMergeDataMember) ? data.Tables[0] : data.Tables[MailMergeDataMember]) : MailMergeDataSource as System.Data.DataTable ?? (MailMergeDataSource as System.Data.DataView)?.ToTable();
            var result = new List<IWorkbook>();
            if (table == null) return result;
            byte[] template = SaveDocument(DocumentFormat.Xlsx);
            foreach (System.Data.DataRow record in table.Rows)
            {
                var copy = new Workbook(); copy.LoadDocument(template, DocumentFormat.Xlsx);
                for (int s = 0; s < copy.Book.NumberOfSheets; s++)
                    foreach (IRow row in copy.Book.GetSheetAt(s))
                        foreach (var cell in row.Cells)
                        {
                            if (cell.CellType != CellType.Formula) continue;
                            // Only a cell whose whole formula is one FIELD call gets the row's
                            // value; other formulas stay as written, unlike DevExpress.
                            var field = System.Text.RegularExpressions.Regex.Match(cell.CellFormula, @"^\s*FIELD\(\s*""([^""]*)""\s*\)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (!field.Success || !table.Columns.Contains(field.Groups[1].Value)) continue;
                            var value = record[field.Groups[1].Value];
                            cell.SetCellType(CellType.Blank);
                            if (value is DateTime) cell.SetCellValue((DateTime)value);
                            else if (value is decimal || value is double || value is float || value is int || value is long || value is short) cell.SetCellValue(Convert.ToDouble(value));
                            else if (value != null && value != DBNull.Value) cell.SetCellValue(Convert.ToString(value));
                        }
                result.Add(copy);
            }
            return result;
        }

        /// <summary>Each sheet's used range as a table of its displayed texts.</summary>
        public void ExportToPdf(Stream stream)
        {
            // The page is always A4 landscape, with plain cell texts and no styles, merges or
            // print options, unlike DevExpress's formatted export.
            var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4.Rotate(), 20, 20, 20, 20);
            var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, stream);
            writer.CloseStream = false;
            document.Open();
            var font = iTextSharp.text.FontFactory.GetFont(iTextSharp.text.FontFactory.HELVETICA, "Cp1254", 8);
            foreach (var sheet in Worksheets)
            {
                var used = sheet.GetUsedRange();
                var table = new iTextSharp.text.pdf.PdfPTable(used.ColumnCount) { WidthPercentage = 100 };
                for (int r = 0; r < used.RowCount; r++)
                    for (int c = 0; c < used.ColumnCount; c++) table.AddCell(new iTextSharp.text.Phrase(used[r, c].DisplayText, font));
                document.Add(table);
                document.NewPage();
            }
            document.Close();
        }

        /// <summary>The sheet's used range as an HTML table of its displayed texts.</summary>
        public void ExportToHtml(Stream stream, Worksheet sheet)
        {
            // Only texts are written, with no styles, widths or merges, unlike DevExpress's
            // formatted HTML.
            var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            var used = sheet.GetUsedRange();
            writer.Write("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + System.Net.WebUtility.HtmlEncode(sheet.Name) + "</title></head><body><table>");
            for (int r = 0; r < used.RowCount; r++)
            {
                writer.Write("<tr>");
                for (int c = 0; c < used.ColumnCount; c++) writer.Write("<td>" + System.Net.WebUtility.HtmlEncode(used[r, c].DisplayText) + "</td>");
                writer.Write("</tr>");
            }
            writer.Write("</table></body></html>");
            writer.Flush();
        }

        internal NPOI.SS.UserModel.IWorkbook Book = NewBook();
        static XSSFWorkbook NewBook() { var book = new XSSFWorkbook(); book.CreateSheet("Sheet1"); return book; }
        WorksheetCollection worksheets;
        public WorksheetCollection Worksheets { get { return worksheets ?? (worksheets = new WorksheetCollection(this)); } }

        public void LoadDocument(Stream stream, DocumentFormat format)
        {
            worksheets = null;
            var options = format == DocumentFormat.Xls ? new XlsDocumentImporterOptions() : format == DocumentFormat.Xlsb ? new XlsbDocumentImporterOptions() : (DocumentImporterOptions)new OpenXmlDocumentImporterOptions();
            // Handlers may change the options, but loading never reads them; DevExpress applies
            // them.
            BeforeImport?.Invoke(this, new SpreadsheetBeforeImportEventArgs(options));
            switch (format)
            {
                case DocumentFormat.Xls: Book = new HSSFWorkbook(stream); break;
                case DocumentFormat.Xlsx: case DocumentFormat.Xlsm: Book = new XSSFWorkbook(stream); break;
                case DocumentFormat.Xlsb: Book = ReadValues(stream); break;
                default: throw new ArgumentException("Unsupported document format.");
            }
        }

        public void SaveDocument(Stream stream, DocumentFormat format)
        {
            bool xls = format == DocumentFormat.Xls;
            // Xlsb cannot be saved here, though DevExpress writes it.
            if (format != DocumentFormat.Xls && format != DocumentFormat.Xlsx && format != DocumentFormat.Xlsm) throw new ArgumentException("Unsupported document format.");
            // Converting between xls and xlsx keeps only what Copy carries, so fills, font colours
            // and locks are lost; DevExpress keeps them.
            var target = xls == (Book is HSSFWorkbook) ? Book : SpreadsheetCopy.Copy(Book, xls ? (NPOI.SS.UserModel.IWorkbook)new HSSFWorkbook() : new XSSFWorkbook());
            if (target.NumberOfSheets == 0) target.CreateSheet("Sheet1");
            target.Write(stream, true);
        }

        public void Dispose() { Book.Close(); }

        // Only xlsb comes this way: its values are copied into an in-memory xlsx workbook.
        static NPOI.SS.UserModel.IWorkbook ReadValues(Stream stream)
        {
            var book = new XSSFWorkbook();
            using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
                do
                {
                    var sheet = book.CreateSheet(reader.Name);
                    for (int r = 0; reader.Read(); r++)
                    {
                        var row = sheet.CreateRow(r);
                        for (int c = 0; c < reader.FieldCount; c++)
                        {
                            var value = reader.GetValue(c);
                            if (value is double) row.CreateCell(c).SetCellValue((double)value);
                            else if (value is bool) row.CreateCell(c).SetCellValue((bool)value);
                            else if (value is DateTime) row.CreateCell(c).SetCellValue((DateTime)value);
                            else if (value != null) row.CreateCell(c).SetCellValue(value.ToString());
                        }
                    }
                } while (reader.NextResult());
            return book;
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        readonly Workbook workbook;
        internal WorksheetCollection(Workbook workbook) { this.workbook = workbook; }
        public int Count { get { return workbook.Book.NumberOfSheets; } }
        public Worksheet this[int index] { get { return new Worksheet(workbook, workbook.Book.GetSheetAt(index)); } }
        public IEnumerator<Worksheet> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public Worksheet ActiveWorksheet { get { return this[workbook.Book.ActiveSheetIndex]; } set { workbook.Book.SetActiveSheet(workbook.Book.GetSheetIndex(value.Sheet)); } }
    }

    public class WorksheetView { readonly Worksheet sheet; internal WorksheetView(Worksheet sheet) { this.sheet = sheet; } public PageOrientation Orientation { get { return sheet.Sheet.PrintSetup.Landscape ? PageOrientation.Landscape : PageOrientation.Portrait; } set { sheet.Sheet.PrintSetup.Landscape = value == PageOrientation.Landscape; } } }
    public class WorksheetPrintOptions
    {
        readonly Worksheet sheet;
        internal WorksheetPrintOptions(Worksheet sheet) { this.sheet = sheet; }
        public bool FitToPage { get { return sheet.Sheet.FitToPage; } set { sheet.Sheet.FitToPage = value; } }
        public int FitToWidth { get { return sheet.Sheet.PrintSetup.FitWidth; } set { sheet.Sheet.PrintSetup.FitWidth = (short)value; } }
        public int FitToHeight { get { return sheet.Sheet.PrintSetup.FitHeight; } set { sheet.Sheet.PrintSetup.FitHeight = (short)value; } }
    }
    public class ColumnCollection { readonly Worksheet sheet; internal ColumnCollection(Worksheet sheet) { this.sheet = sheet; } public Column this[int index] { get { return new Column(sheet, index); } } }
    public class Column
    {
        readonly Worksheet sheet; readonly int index;
        internal Column(Worksheet sheet, int index) { this.sheet = sheet; this.index = index; }
        public double WidthInCharacters { get { return sheet.Sheet.GetColumnWidth(index) / 256.0; } set { sheet.Sheet.SetColumnWidth(index, (int)Math.Min(255 * 256, value * 256)); } }
        public bool Visible { get { return !sheet.Sheet.IsColumnHidden(index); } set { sheet.Sheet.SetColumnHidden(index, !value); } }
    }
    public class Protection { readonly Cell cell; internal Protection(Cell cell) { this.cell = cell; } public bool Locked { get { return cell.Native.CellStyle.IsLocked; } set { cell.Style("locked" + value, (s, f) => s.IsLocked = value); } } }

    public class Worksheet
    {
        internal readonly Workbook Workbook;
        internal readonly ISheet Sheet;
        internal Worksheet(Workbook workbook, ISheet sheet) { Workbook = workbook; Sheet = sheet; }
        public string Name { get { return Sheet.SheetName; } set { Workbook.Book.SetSheetName(Workbook.Book.GetSheetIndex(Sheet), value); } }
        public ColumnCollection Columns { get { return new ColumnCollection(this); } }
        public WorksheetView ActiveView { get { return new WorksheetView(this); } }
        public WorksheetPrintOptions PrintOptions { get { return new WorksheetPrintOptions(this); } }
        public bool IsProtected { get { return Sheet.Protect; } }
        /// <summary>The sheet's active cell.</summary>
        public Cell SelectedCell
        {
            get { var address = Sheet.ActiveCell; return address == null ? Cells[0, 0] : Cells[address.Row, address.Column]; }
            set { Sheet.ActiveCell = new CellAddress(value.TopRowIndex, value.LeftColumnIndex); }
        }
        /// <summary>Writes the table from (firstRow, firstColumn), its column names first when asked.</summary>
        public void Import(System.Data.DataTable table, bool addHeader, int firstRow, int firstColumn)
        {
            int row = firstRow;
            if (addHeader) { for (int c = 0; c < table.Columns.Count; c++) Cells[row, firstColumn + c].SetValue(table.Columns[c].ColumnName); row++; }
            foreach (System.Data.DataRow record in table.Rows) { for (int c = 0; c < table.Columns.Count; c++) Cells[row, firstColumn + c].SetValue(record[c]); row++; }
        }
        public CellCollection Cells { get { return new CellCollection(this); } }
        public RowCollection Rows { get { return new RowCollection(this); } }
        public RangeProvider Range { get { return new RangeProvider(this); } }

        /// <summary>From the first used row and column to the last; A1 alone when the sheet is empty.</summary>
        public CellRange GetUsedRange()
        {
            var rows = Enumerable.Range(Sheet.FirstRowNum, Math.Max(0, Sheet.LastRowNum - Sheet.FirstRowNum + 1)).Select(i => Sheet.GetRow(i)).Where(r => r != null && r.Cells.Any(c => c.CellType != CellType.Blank || c.CellStyle.Index != 0)).ToList();
            if (rows.Count == 0) return new CellRange(this, 0, 0, 0, 0);
            var cells = rows.SelectMany(r => r.Cells).Where(c => c.CellType != CellType.Blank || c.CellStyle.Index != 0).ToList();
            return new CellRange(this, cells.Min(c => c.ColumnIndex), rows.Min(r => r.RowNum), cells.Max(c => c.ColumnIndex), rows.Max(r => r.RowNum));
        }

        internal ICell Cell(int row, int column)
        {
            var r = Sheet.GetRow(row) ?? Sheet.CreateRow(row);
            return r.GetCell(column) ?? r.CreateCell(column);
        }
    }

    public class RangeProvider
    {
        readonly Worksheet sheet;
        internal RangeProvider(Worksheet sheet) { this.sheet = sheet; }
        public CellRange FromLTRB(int left, int top, int right, int bottom) { return new CellRange(sheet, left, top, right, bottom); }
    }

    public class CellCollection
    {
        readonly Worksheet sheet;
        internal CellCollection(Worksheet sheet) { this.sheet = sheet; }
        public Cell this[int row, int column] { get { return new Cell(sheet, row, column); } }
        /// <summary>The number format of every cell the sheet holds, and the default style's for cells made later.</summary>
        public string NumberFormat { set { var book = sheet.Workbook.Book; var style = book.GetCellStyleAt(0); style.DataFormat = book.CreateDataFormat().GetFormat(value); } }
    }

    public class RowCollection
    {
        readonly Worksheet sheet;
        internal RowCollection(Worksheet sheet) { this.sheet = sheet; }
        public Row this[int index] { get { return new Row(sheet.Sheet.GetRow(index) ?? sheet.Sheet.CreateRow(index)); } }

        /// <summary>Moves every row from index down by count, merged regions with them.</summary>
        public void Insert(int index, int count)
        {
            if (sheet.Sheet.PhysicalNumberOfRows > 0 && sheet.Sheet.LastRowNum >= index) sheet.Sheet.ShiftRows(index, sheet.Sheet.LastRowNum, count, true, false);
        }
    }

    public class Row
    {
        readonly IRow row;
        internal Row(IRow row) { this.row = row; }
        /// <summary>In document units (1/300 inch), as the callers write it.</summary>
        public float Height { get { return row.HeightInPoints * 300f / 72f; } set { row.HeightInPoints = value * 72f / 300f; } }
    }

    public class CellRange
    {
        internal readonly Worksheet Sheet;
        public int LeftColumnIndex { get; private set; }
        public int TopRowIndex { get; private set; }
        public int RightColumnIndex { get; private set; }
        public int BottomRowIndex { get; private set; }
        internal CellRange(Worksheet sheet, int left, int top, int right, int bottom) { Sheet = sheet; LeftColumnIndex = left; TopRowIndex = top; RightColumnIndex = right; BottomRowIndex = bottom; }
        public int RowCount { get { return BottomRowIndex - TopRowIndex + 1; } }
        public int ColumnCount { get { return RightColumnIndex - LeftColumnIndex + 1; } }
        public Cell this[int row, int column] { get { return new Cell(Sheet, TopRowIndex + row, LeftColumnIndex + column); } }
        public SpreadsheetFont Font { get { return new SpreadsheetFont(this); } }
        public Alignment Alignment { get { return new Alignment(this); } }
        public Borders Borders { get { return new Borders(this); } }
        public Color FillColor
        {
            // Reads always give Color.Empty; DevExpress returns the range's fill.
            get { return Color.Empty; }
            set { Style("fill" + value.ToArgb(), (s, f) => { SpreadsheetCopy.SetFill(Sheet.Workbook.Book, s, value); }); }
        }

        internal IEnumerable<ICell> Cells()
        {
            for (int r = TopRowIndex; r <= BottomRowIndex; r++)
                for (int c = LeftColumnIndex; c <= RightColumnIndex; c++) yield return Sheet.Cell(r, c);
        }

        /// <summary>Gives every cell of the range a copy of its style with one change; copies are shared per (style, change).</summary>
        internal void Style(string change, Action<ICellStyle, IFont> apply)
        {
            var book = Sheet.Workbook.Book;
            var made = SpreadsheetCopy.Styles(book);
            foreach (var cell in Cells())
            {
                var key = cell.CellStyle.Index + "|" + change;
                ICellStyle style;
                if (!made.TryGetValue(key, out style))
                {
                    style = book.CreateCellStyle();
                    style.CloneStyleFrom(cell.CellStyle);
                    var old = cell.CellStyle.GetFont(book);
                    var font = book.CreateFont();
                    font.FontName = old.FontName; font.FontHeightInPoints = old.FontHeightInPoints; font.IsBold = old.IsBold; font.IsItalic = old.IsItalic; font.Color = old.Color;
                    if (old is XSSFFont && ((XSSFFont)old).GetXSSFColor() != null) ((XSSFFont)font).SetColor(((XSSFFont)old).GetXSSFColor());
                    apply(style, font);
                    style.SetFont(font);
                    made[key] = style;
                }
                cell.CellStyle = style;
            }
        }
    }

    public class Cell : CellRange
    {
        internal Cell(Worksheet sheet, int row, int column) : base(sheet, column, row, column, row) { }
        internal ICell Native { get { return Sheet.Cell(TopRowIndex, LeftColumnIndex); } }
        public Protection Protection { get { return new Protection(this); } }
        public string NumberFormat { get { return Native.CellStyle.GetDataFormatString(); } set { var book = Sheet.Workbook.Book; Style("format" + value, (s, f) => s.DataFormat = book.CreateDataFormat().GetFormat(value)); } }
        /// <summary>Numbers, dates, booleans and texts keep their type; null clears the cell.</summary>
        public void SetValue(object value)
        {
            var cell = Native;
            if (value == null || value == DBNull.Value) cell.SetBlank();
            else if (value is DateTime) { cell.SetCellValue((DateTime)value); if (!DateUtil.IsCellDateFormatted(cell)) NumberFormat = "dd.mm.yyyy"; }
            else if (value is bool) cell.SetCellValue((bool)value);
            else if (value is decimal || value is double || value is float || value is int || value is long || value is short || value is byte) cell.SetCellValue(Convert.ToDouble(value));
            else cell.SetCellValue(Convert.ToString(value));
        }
        /// <summary>The formula in invariant (English) form, with the leading "=".</summary>
        public string FormulaInvariant
        {
            get { return Native.CellType == CellType.Formula ? "=" + Native.CellFormula : null; }
            set { Sheet.Workbook.RegisterFunctions(); Native.SetCellFormula(value.TrimStart('=')); }
        }
        public void Calculate() { Sheet.Workbook.RegisterFunctions(); Sheet.Workbook.Book.GetCreationHelper().CreateFormulaEvaluator().EvaluateFormulaCell(Native); }

        public CellValue Value
        {
            get { return new CellValue(Native); }
            // A boolean value is written as the number 0 here; DevExpress writes the boolean.
            set
            {
                var cell = Native;
                if (value == null || value.IsEmpty) cell.SetBlank();
                else if (value.IsText) cell.SetCellValue(value.TextValue);
                else if (value.IsDateTime) cell.SetCellValue(value.DateTimeValue);
                else cell.SetCellValue(value.NumericValue);
            }
        }

        /// <summary>The value as the cell's number format shows it.</summary>
        public string DisplayText { get { return new DataFormatter().FormatCellValue(Native, Sheet.Workbook.Book.GetCreationHelper().CreateFormulaEvaluator()); } }
    }

    public class CellValue
    {
        readonly object value;
        readonly bool date;
        public static readonly CellValue Empty = new CellValue((object)null);
        CellValue(object value, bool date = false) { this.value = value; this.date = date; }
        /// <summary>
        /// Error and blank results both read as empty, and there is no IsBoolean; DevExpress
        /// CellValue reports both kinds.
        /// </summary>
        internal CellValue(ICell cell)
        {
            var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            if (type == CellType.Numeric) { value = cell.NumericCellValue; date = DateUtil.IsCellDateFormatted(cell); }
            else if (type == CellType.String) value = cell.StringCellValue;
            else if (type == CellType.Boolean) value = cell.BooleanCellValue;
        }
        public bool IsEmpty { get { return value == null; } }
        public bool IsText { get { return value is string; } }
        public bool IsNumeric { get { return value is double && !date; } }
        public bool IsDateTime { get { return value is double && date; } }
        public string TextValue { get { return value as string; } }
        public double NumericValue { get { return value is double ? (double)value : 0; } }
        public DateTime DateTimeValue { get { return value is double ? DateTime.FromOADate((double)value) : DateTime.MinValue; } }
        public static implicit operator CellValue(string text) { return new CellValue(text); }
        public static implicit operator CellValue(double number) { return new CellValue(number); }
        public static implicit operator CellValue(DateTime date) { return new CellValue(date.ToOADate(), true); }
    }

    public class SpreadsheetFont
    {
        readonly CellRange range;
        internal SpreadsheetFont(CellRange range) { this.range = range; }
        IFont First { get { return range.Sheet.Cell(range.TopRowIndex, range.LeftColumnIndex).CellStyle.GetFont(range.Sheet.Workbook.Book); } }
        public bool Bold { get { return First.IsBold; } set { range.Style("bold" + value, (s, f) => f.IsBold = value); } }
        public bool Italic { get { return First.IsItalic; } set { range.Style("italic" + value, (s, f) => f.IsItalic = value); } }
        public string Name { get { return First.FontName; } set { range.Style("name" + value, (s, f) => f.FontName = value); } }
        public double Size { get { return First.FontHeightInPoints; } set { range.Style("size" + value, (s, f) => f.FontHeightInPoints = value); } }
        /// <summary>
        /// Reads always give Color.Empty; DevExpress returns the font colour.
        /// </summary>
        public Color Color { get { return Color.Empty; } set { range.Style("color" + value.ToArgb(), (s, f) => SpreadsheetCopy.SetFontColor(range.Sheet.Workbook.Book, f, value)); } }
    }

    public class Alignment
    {
        readonly CellRange range;
        internal Alignment(CellRange range) { this.range = range; }
        /// <summary>
        /// These getters give fixed values, not the cells' settings as in DevExpress.
        /// </summary>
        public bool WrapText { get { return false; } set { range.Style("wrap" + value, (s, f) => s.WrapText = value); } }
        public SpreadsheetVerticalAlignment Vertical { get { return SpreadsheetVerticalAlignment.Bottom; } set { range.Style("v" + value, (s, f) => s.VerticalAlignment = value == SpreadsheetVerticalAlignment.Top ? VerticalAlignment.Top : value == SpreadsheetVerticalAlignment.Center ? VerticalAlignment.Center : VerticalAlignment.Bottom); } }
        public SpreadsheetHorizontalAlignment Horizontal { get { return SpreadsheetHorizontalAlignment.General; } set { range.Style("h" + value, (s, f) => s.Alignment = value == SpreadsheetHorizontalAlignment.Left ? HorizontalAlignment.Left : value == SpreadsheetHorizontalAlignment.Center ? HorizontalAlignment.Center : value == SpreadsheetHorizontalAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.General); } }
    }

    public class Borders
    {
        readonly CellRange range;
        internal Borders(CellRange range) { this.range = range; }
        public Border TopBorder { get { return new Border(range); } }
    }

    public class Border
    {
        readonly CellRange range;
        internal Border(CellRange range) { this.range = range; }
        /// <summary>
        /// These getters give fixed values, not the border's settings as in DevExpress.
        /// </summary>
        public BorderLineStyle LineStyle { get { return BorderLineStyle.None; } set { range.Style("top" + value, (s, f) => s.BorderTop = value == BorderLineStyle.Thin ? BorderStyle.Thin : value == BorderLineStyle.Medium ? BorderStyle.Medium : value == BorderLineStyle.Thick ? BorderStyle.Thick : BorderStyle.None); } }
        public Color Color { get { return Color.Empty; } set { range.Style("topcolor" + value.ToArgb(), (s, f) => SpreadsheetCopy.SetTopBorderColor(range.Sheet.Workbook.Book, s, value)); } }
    }

    public static class RangeExtensions
    {
        public static void Merge(CellRange range)
        {
            range.Sheet.Sheet.AddMergedRegion(new CellRangeAddress(range.TopRowIndex, range.BottomRowIndex, range.LeftColumnIndex, range.RightColumnIndex));
        }

        /// <summary>Sets each row tall enough for its wrapped text, estimated from the text length and the range's width.</summary>
        public static void AutoFitRows(CellRange range)
        {
            var sheet = range.Sheet.Sheet;
            double width = 0;
            for (int c = range.LeftColumnIndex; c <= range.RightColumnIndex; c++) width += sheet.GetColumnWidth(c) / 256.0;
            for (int r = range.TopRowIndex; r <= range.BottomRowIndex; r++)
            {
                var cell = range.Sheet.Cell(r, range.LeftColumnIndex);
                var font = cell.CellStyle.GetFont(range.Sheet.Workbook.Book);
                var text = new DataFormatter().FormatCellValue(cell);
                int lines = Math.Max(1, (int)Math.Ceiling(text.Length * (font.FontHeightInPoints / 11.0) / Math.Max(1, width)));
                sheet.GetRow(r).HeightInPoints = (float)(lines * font.FontHeightInPoints * 1.4);
            }
        }
    }

    /// <summary>Runs a custom function for NPOI: arguments become parameter values (references become ranges), the result a value or #VALUE!.</summary>
    sealed class SpreadsheetFunction : FreeRefFunction
    {
        readonly Workbook workbook; readonly ICustomFunction function;
        internal SpreadsheetFunction(Workbook workbook, ICustomFunction function) { this.workbook = workbook; this.function = function; }
        public ValueEval Evaluate(ValueEval[] args, OperationEvaluationContext ec)
        {
            var values = new List<ParameterValue>();
            // A blank or missing argument is passed as null, where DevExpress passes an empty
            // value, and every error argument becomes #VALUE!, losing its kind.
            foreach (var arg in args)
            {
                var reference = arg as RefEval;
                var area = arg as AreaEval;
                if (reference != null || area != null)
                {
                    var sheet = workbook.Worksheets[reference != null ? reference.FirstSheetIndex : area is NPOI.SS.Formula.ISheetRange ? ((NPOI.SS.Formula.ISheetRange)area).FirstSheetIndex : ec.SheetIndex];
                    values.Add(reference != null ? ParameterValue.FromRange(sheet.Range.FromLTRB(reference.Column, reference.Row, reference.Column, reference.Row)) : ParameterValue.FromRange(sheet.Range.FromLTRB(area.FirstColumn, area.FirstRow, area.LastColumn, area.LastRow)));
                }
                else if (arg is NumberEval) values.Add(((NumberEval)arg).NumberValue);
                else if (arg is StringEval) values.Add(((StringEval)arg).StringValue);
                else if (arg is BoolEval) values.Add(((BoolEval)arg).BooleanValue);
                else if (arg is ErrorEval) values.Add(ParameterValue.ErrorInvalidValueInFunction);
                else values.Add(null);
            }
            var result = function.Evaluate(values, new EvaluationContext());
            if (result == null || result.IsEmpty) return BlankEval.instance;
            // Every error result becomes #VALUE!, unlike DevExpress, which keeps the returned
            // error.
            if (result.IsError) return ErrorEval.VALUE_INVALID;
            if (result.IsNumeric) return new NumberEval(result.NumericValue);
            if (result.IsBoolean) return BoolEval.ValueOf(result.BooleanValue);
            return new StringEval(result.TextValue ?? "");
        }
    }

    /// <summary>Copies a workbook between the xls and xlsx models, and sets colours either model can hold.</summary>
    static class SpreadsheetCopy
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NPOI.SS.UserModel.IWorkbook, Dictionary<string, ICellStyle>> styles = new System.Runtime.CompilerServices.ConditionalWeakTable<NPOI.SS.UserModel.IWorkbook, Dictionary<string, ICellStyle>>();
        internal static Dictionary<string, ICellStyle> Styles(NPOI.SS.UserModel.IWorkbook book) { return styles.GetOrCreateValue(book); }

        static short Palette(NPOI.SS.UserModel.IWorkbook book, Color color)
        {
            var palette = ((HSSFWorkbook)book).GetCustomPalette();
            var similar = palette.FindColor(color.R, color.G, color.B) ?? palette.FindSimilarColor(color.R, color.G, color.B);
            return similar.Indexed;
        }

        internal static void SetFill(NPOI.SS.UserModel.IWorkbook book, ICellStyle style, Color color)
        {
            style.FillPattern = FillPattern.SolidForeground;
            if (style is XSSFCellStyle) ((XSSFCellStyle)style).SetFillForegroundColor(new XSSFColor(new[] { color.R, color.G, color.B }));
            else style.FillForegroundColor = Palette(book, color);
        }

        internal static void SetFontColor(NPOI.SS.UserModel.IWorkbook book, IFont font, Color color)
        {
            if (font is XSSFFont) ((XSSFFont)font).SetColor(new XSSFColor(new[] { color.R, color.G, color.B }));
            else font.Color = Palette(book, color);
        }

        internal static void SetTopBorderColor(NPOI.SS.UserModel.IWorkbook book, ICellStyle style, Color color)
        {
            if (style is XSSFCellStyle) ((XSSFCellStyle)style).SetTopBorderColor(new XSSFColor(new[] { color.R, color.G, color.B }));
            else style.TopBorderColor = Palette(book, color);
        }

        /// <summary>Values, formulas, number formats, fonts, alignment, borders, merges, widths and heights.</summary>
        internal static NPOI.SS.UserModel.IWorkbook Copy(NPOI.SS.UserModel.IWorkbook source, NPOI.SS.UserModel.IWorkbook target)
        {
            var made = new Dictionary<short, ICellStyle>();
            for (int s = 0; s < source.NumberOfSheets; s++)
            {
                var from = source.GetSheetAt(s);
                var to = target.CreateSheet(from.SheetName);
                for (int r = from.FirstRowNum; r <= from.LastRowNum; r++)
                {
                    var row = from.GetRow(r);
                    if (row == null) continue;
                    var copy = to.CreateRow(r);
                    if (row.IsFormatted || row.Height != from.DefaultRowHeight) copy.Height = row.Height;
                    foreach (var cell in row.Cells)
                    {
                        var c = copy.CreateCell(cell.ColumnIndex);
                        var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                        if (type == CellType.Numeric) c.SetCellValue(cell.NumericCellValue);
                        else if (type == CellType.String) c.SetCellValue(cell.StringCellValue);
                        else if (type == CellType.Boolean) c.SetCellValue(cell.BooleanCellValue);
                        if (cell.CellType == CellType.Formula) try { c.SetCellFormula(cell.CellFormula); } catch (Exception) { }
                        ICellStyle style;
                        if (!made.TryGetValue(cell.CellStyle.Index, out style)) made[cell.CellStyle.Index] = style = CopyStyle(source, target, cell.CellStyle);
                        c.CellStyle = style;
                    }
                }
                int columns = Enumerable.Range(from.FirstRowNum, Math.Max(0, from.LastRowNum - from.FirstRowNum + 1)).Select(i => from.GetRow(i)).Where(x => x != null).Select(x => (int)x.LastCellNum).DefaultIfEmpty(0).Max();
                for (int c = 0; c < columns; c++) { to.SetColumnWidth(c, Math.Min(255 * 256, from.GetColumnWidth(c))); to.SetColumnHidden(c, from.IsColumnHidden(c)); }
                foreach (var region in from.MergedRegions) to.AddMergedRegion(region);
            }
            return target;
        }

        static ICellStyle CopyStyle(NPOI.SS.UserModel.IWorkbook source, NPOI.SS.UserModel.IWorkbook target, ICellStyle from)
        {
            var style = target.CreateCellStyle();
            style.DataFormat = target.CreateDataFormat().GetFormat(from.GetDataFormatString() ?? "General");
            style.Alignment = from.Alignment; style.VerticalAlignment = from.VerticalAlignment; style.WrapText = from.WrapText;
            style.BorderTop = from.BorderTop; style.BorderBottom = from.BorderBottom; style.BorderLeft = from.BorderLeft; style.BorderRight = from.BorderRight;
            var font = from.GetFont(source);
            var f = target.CreateFont();
            f.FontName = font.FontName; f.FontHeightInPoints = font.FontHeightInPoints; f.IsBold = font.IsBold; f.IsItalic = font.IsItalic;
            style.SetFont(f);
            return style;
        }
    }
}
