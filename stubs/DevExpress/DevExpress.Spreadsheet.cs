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

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat { Undefined, Xlsx, Xls, Xlsm, Xlsb }
    public enum BorderLineStyle { None, Thin, Medium, Thick }
    public enum SpreadsheetVerticalAlignment { Top, Center, Bottom }
    public enum SpreadsheetHorizontalAlignment { General, Left, Center, Right }

    public interface IWorkbook : IDisposable
    {
        WorksheetCollection Worksheets { get; }
        void LoadDocument(Stream stream, DocumentFormat format);
        void SaveDocument(Stream stream, DocumentFormat format);
    }

    public class Workbook : IWorkbook
    {
        internal NPOI.SS.UserModel.IWorkbook Book = new XSSFWorkbook();
        WorksheetCollection worksheets;
        public WorksheetCollection Worksheets { get { return worksheets ?? (worksheets = new WorksheetCollection(this)); } }

        public void LoadDocument(Stream stream, DocumentFormat format)
        {
            worksheets = null;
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
            if (format != DocumentFormat.Xls && format != DocumentFormat.Xlsx && format != DocumentFormat.Xlsm) throw new ArgumentException("Unsupported document format.");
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
    }

    public class Worksheet
    {
        internal readonly Workbook Workbook;
        internal readonly ISheet Sheet;
        internal Worksheet(Workbook workbook, ISheet sheet) { Workbook = workbook; Sheet = sheet; }
        public string Name { get { return Sheet.SheetName; } }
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
        ICell Native { get { return Sheet.Cell(TopRowIndex, LeftColumnIndex); } }

        public CellValue Value
        {
            get { return new CellValue(Native); }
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
        public Color Color { get { return Color.Empty; } set { range.Style("color" + value.ToArgb(), (s, f) => SpreadsheetCopy.SetFontColor(range.Sheet.Workbook.Book, f, value)); } }
    }

    public class Alignment
    {
        readonly CellRange range;
        internal Alignment(CellRange range) { this.range = range; }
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
