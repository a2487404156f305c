// Stand-in for DevExpress.XtraReports.UI (not served by any registry): only the types and members that the project's
// files call. The report renderer is a plain stand-in, not a report engine: CreateDocument walks the bands (the detail
// band once per row of the bound table) and lays out each band's text line by line, controls on one line side by side;
// expressions are read only as '...' literals and [Field] references joined with +. The exports write those lines as
// a PDF (iTextSharp.LGPLv2.Core), an HTML table, or a worksheet (NPOI). Layouts are read and written as the XML
// layout subset the server writes: bands, labels, tables, panels, expression bindings and calculated fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.Utils;
using DevExpress.XtraCharts;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.Parameters;
using DevExpress.XtraReports.UI.PivotGrid;

namespace DevExpress.XtraReports.UI
{
    public class ExpressionBinding
    {
        public ExpressionBinding(string eventName, string propertyName, string expression) { EventName = eventName; PropertyName = propertyName; Expression = expression; }
        public string EventName { get; set; }
        public string PropertyName { get; set; }
        public string Expression { get; set; }
    }

    public class ExpressionBindingCollection : List<ExpressionBinding> { }

    public class XRBinding
    {
        /// <summary>
        /// The data source argument is ignored and not stored, unlike DevExpress, whose binding
        /// keeps it as its DataSource.
        /// </summary>
        public XRBinding(string propertyName, object dataSource, string dataMember, string formatString) { PropertyName = propertyName; DataMember = dataMember; FormatString = formatString; }
        public string PropertyName { get; set; }
        public string DataMember { get; set; }
        public string FormatString { get; set; }
    }

    public class XRBindingCollection : List<XRBinding> { }
    public class XRSummary { public string FormatString { get; set; } }
    public class CalculatedField { public string Name { get; set; } public string Expression { get; set; } }
    public class CalculatedFieldCollection : List<CalculatedField> { }
    public class XRControlCollection : List<XRControl> { }

    public class XRControl : Component
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public XRControlCollection Controls { get; } = new XRControlCollection();
        public ExpressionBindingCollection ExpressionBindings { get; } = new ExpressionBindingCollection();
        public PointFloat LocationFloat { get; set; }
        public PointF LocationF { get { return new PointF(LocationFloat.X, LocationFloat.Y); } set { LocationFloat = new PointFloat(value.X, value.Y); } }
        public SizeF SizeF { get; set; }
        public virtual float HeightF { get { return SizeF.Height; } set { SizeF = new SizeF(SizeF.Width, value); } }
        public float WidthF { get { return SizeF.Width; } set { SizeF = new SizeF(value, SizeF.Height); } }
        public bool CanGrow { get; set; }
        public bool CanShrink { get; set; }
        public bool KeepTogether { get; set; }
        public bool WordWrap { get; set; }
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public BorderSide Borders { get; set; }
        public PaddingInfo Padding { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    public class XRLabel : XRControl
    {
        public XRBindingCollection DataBindings { get; } = new XRBindingCollection();
        public string TextFormatString { get; set; }
        public XRSummary Summary { get; } = new XRSummary();
    }

    public class XRPanel : XRControl { }
    public class XRPageInfo : XRLabel { public PageInfo PageInfo { get; set; } public string Format { get; set; } }
    public class XRPictureBox : XRControl { public ImageSizeMode Sizing { get; set; } public ImageSource ImageSource { get; set; } }
    public class XRTableCell : XRLabel { }
    public class XRTableCellCollection : List<XRTableCell> { }
    public class XRTableRow : XRControl { public XRTableCellCollection Cells { get; } = new XRTableCellCollection(); }
    public class XRTableRowCollection : List<XRTableRow> { }

    public class XRTable : XRControl
    {
        public XRTableRowCollection Rows { get; } = new XRTableRowCollection();
        /// <summary>
        /// Both bodies are empty here; in DevExpress they suspend and then resume the table's
        /// layout updates while rows and cells are changed.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class XRPivotGrid : XRControl
    {
        public object DataSource { get; set; }
        public List<XRPivotGridField> Fields { get; } = new List<XRPivotGridField>();
    }

    public class XRChart : XRControl
    {
        public object DataSource { get; set; }
        public SeriesTemplate SeriesTemplate { get; } = new SeriesTemplate();
        public List<Series> Series { get; } = new List<Series>();
        public Diagram Diagram { get; set; } = new XYDiagram();
    }

    public abstract class Band : XRControl
    {
        float height;
        public override float HeightF { get { return height; } set { height = value; } }
    }

    public class DetailBand : Band { }
    public class TopMarginBand : Band { }
    public class BottomMarginBand : Band { }
    public class ReportHeaderBand : Band { }
    public class ReportFooterBand : Band { }
    public class PageHeaderBand : Band { }
    public class PageFooterBand : Band { }
    public class GroupHeaderBand : Band { }
    public class GroupFooterBand : Band { }

    public class DetailReportBand : Band
    {
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public BandCollection Bands { get; } = new BandCollection();
    }

    public class BandCollection : List<Band> { }
    /// <summary>
    /// Defaults to 0 here, so an empty source prints no detail band; DevExpress defaults to 1.
    /// </summary>
    public class ReportPrintOptions { public int DetailCountOnEmptyDataSource { get; set; } }

    /// <summary>One printed page: lines of cell texts; a page number line is filled in when the page count is known.</summary>
    public class Page { internal readonly List<PrintedLine> Lines = new List<PrintedLine>(); }
    internal class PrintedLine { internal string[] Cells; internal string PageFormat; internal bool Bold; }

    public class PageList : List<Page> { }

    public class XtraReport : Component
    {
        public object DataSource { get; set; }
        public string DataMember { get; set; }
        public CalculatedFieldCollection CalculatedFields { get; } = new CalculatedFieldCollection();
        public BandCollection Bands { get; } = new BandCollection();
        public ParameterCollection Parameters { get; } = new ParameterCollection();
        public bool RequestParameters { get; set; } = true;
        public PageList Pages { get; } = new PageList();
        public bool Landscape { get; set; }
        public DXPaperKind PaperKind { get; set; } = DXPaperKind.Letter;
        public DXMargins Margins { get; set; } = new DXMargins(100, 100, 100, 100);
        public DXFont Font { get; set; } = new DXFont("Arial", 9.75f);
        public ReportPrintOptions ReportPrintOptions { get; } = new ReportPrintOptions();
        public bool ShowPrintMarginsWarning { get; set; } = true;
        public string Name { get; set; }

        public IEnumerable<T> AllControls<T>() where T : XRControl
        {
            var stack = new Stack<XRControl>(Bands.Cast<XRControl>().Reverse());
            while (stack.Count > 0)
            {
                var control = stack.Pop();
                if (control is T) yield return (T)control;
                foreach (var child in ((IEnumerable<XRControl>)control.Controls).Reverse()) stack.Push(child);
                var table = control as XRTable;
                if (table != null) foreach (var row in ((IEnumerable<XRTableRow>)table.Rows).Reverse()) stack.Push(row);
                var tableRow = control as XRTableRow;
                if (tableRow != null) foreach (var cell in ((IEnumerable<XRTableCell>)tableRow.Cells).Reverse()) stack.Push(cell);
                var detailReport = control as DetailReportBand;
                if (detailReport != null) foreach (var band in ((IEnumerable<Band>)detailReport.Bands).Reverse()) stack.Push(band);
            }
        }

        // Page height in report units (1/100 inch) for the paper kind and orientation, less the margins.
        float BodyHeight
        {
            get
            {
                float w = PaperKind == DXPaperKind.A3 ? 1169 : PaperKind == DXPaperKind.A5 ? 583 : PaperKind == DXPaperKind.A4 ? 827 : 850;
                float h = PaperKind == DXPaperKind.A3 ? 1654 : PaperKind == DXPaperKind.A5 ? 827 : PaperKind == DXPaperKind.A4 ? 1169 : 1100;
                return (Landscape ? w : h) - Margins.Top - Margins.Bottom;
            }
        }

        public void CreateDocument()
        {
            Pages.Clear();
            var top = Bands.OfType<TopMarginBand>().FirstOrDefault();
            var bottom = Bands.OfType<BottomMarginBand>().FirstOrDefault();
            Page page = null; float used = 0;
            Action<Band, object> print = null;
            print = (band, row) =>
            {
                if (page == null || (used > 0 && used + band.HeightF > BodyHeight))
                {
                    if (page != null && bottom != null) Lay(bottom, null, page);
                    page = new Page(); Pages.Add(page); used = 0;
                    if (top != null) Lay(top, null, page);
                }
                Lay(band, row, page);
                used += band.HeightF;
            };
            foreach (var band in Bands)
            {
                if (band is TopMarginBand || band is BottomMarginBand) continue;
                var detailReport = band as DetailReportBand;
                if (detailReport != null) { foreach (var row in Rows(detailReport.DataSource ?? DataSource, detailReport.DataMember)) foreach (var inner in detailReport.Bands) print(inner, row); continue; }
                if (!(band is DetailBand)) { print(band, Rows(DataSource, DataMember).FirstOrDefault()); continue; }
                var rows = Rows(DataSource, DataMember).ToList();
                if (rows.Count == 0) rows.AddRange(Enumerable.Repeat<object>(null, ReportPrintOptions.DetailCountOnEmptyDataSource));
                foreach (var row in rows) print(band, row);
            }
            if (page == null) { page = new Page(); Pages.Add(page); if (top != null) Lay(top, null, page); }
            if (bottom != null) Lay(bottom, null, page);
        }

        static IEnumerable<object> Rows(object source, string member)
        {
            var set = source as DataSet;
            if (set != null)
            {
                var table = !string.IsNullOrEmpty(member) && set.Tables.Contains(member) ? set.Tables[member] : set.Tables.Count > 0 ? set.Tables[0] : null;
                return table == null ? Enumerable.Empty<object>() : table.Rows.Cast<object>();
            }
            var list = source as IEnumerable;
            return list == null || source is string ? Enumerable.Empty<object>() : list.Cast<object>();
        }

        // The band's controls from top to bottom; controls whose tops are on one line share a printed line.
        void Lay(Band band, object row, Page page)
        {
            var items = new List<Tuple<float, float, PrintedLine>>();
            Collect(band.Controls, 0, 0, row, items);
            foreach (var line in items.GroupBy(i => (int)Math.Round(i.Item1)).OrderBy(g => g.Key))
            {
                var parts = line.OrderBy(i => i.Item2).Select(i => i.Item3).ToList();
                if (parts.Count == 1 || parts.All(p => p.PageFormat == null && p.Cells.Length == 1))
                    page.Lines.Add(parts.Count == 1 ? parts[0] : new PrintedLine { Cells = parts.Select(p => p.Cells[0]).ToArray(), Bold = parts.Any(p => p.Bold) });
                else page.Lines.AddRange(parts);
            }
        }

        void Collect(IEnumerable<XRControl> controls, float x, float y, object row, List<Tuple<float, float, PrintedLine>> items)
        {
            foreach (var control in controls)
            {
                float cx = x + control.LocationFloat.X, cy = y + control.LocationFloat.Y;
                var table = control as XRTable;
                var info = control as XRPageInfo;
                if (table != null)
                {
                    float ry = cy;
                    foreach (var tableRow in table.Rows) { items.Add(Tuple.Create(ry, cx, new PrintedLine { Cells = tableRow.Cells.Select(c => Text(c, row)).ToArray(), Bold = tableRow.Cells.Any(c => c.Font != null && c.Font.Bold) })); ry += Math.Max(1, tableRow.HeightF); }
                }
                else if (info != null) items.Add(Tuple.Create(cy, cx, new PrintedLine { PageFormat = info.Format ?? (info.PageInfo == PageInfo.NumberOfTotal ? "{0} / {1}" : "{0}") }));
                else if (control is XRLabel) items.Add(Tuple.Create(cy, cx, new PrintedLine { Cells = new[] { Text((XRLabel)control, row) }, Bold = control.Font != null && control.Font.Bold }));
                else if (control is XRChart || control is XRPivotGrid || control is XRPictureBox) items.Add(Tuple.Create(cy, cx, new PrintedLine { Cells = new[] { "[" + control.GetType().Name + "]" } }));
                Collect(control.Controls, cx, cy, row, items);
            }
        }

        string Text(XRLabel label, object row)
        {
            var expression = label.ExpressionBindings.FirstOrDefault(b => b.PropertyName == "Text");
            var binding = label.DataBindings.FirstOrDefault(b => b.PropertyName == "Text");
            object value = expression != null ? Evaluate(expression.Expression, row) : binding != null ? Field(binding.DataMember, row) : label.Text;
            string format = binding != null && !string.IsNullOrEmpty(binding.FormatString) ? binding.FormatString : label.TextFormatString;
            if (value == null || value is DBNull) return "";
            return string.IsNullOrEmpty(format) || (expression == null && binding == null) ? Convert.ToString(value, CultureInfo.CurrentCulture) : string.Format(CultureInfo.CurrentCulture, format, value);
        }

        object Field(string member, object row)
        {
            var name = (member ?? "").Split('.').Last();
            var dataRow = row as DataRow;
            if (dataRow != null && dataRow.Table.Columns.Contains(name)) return dataRow[name];
            var calculated = CalculatedFields.FirstOrDefault(f => f.Name == name);
            if (calculated != null && calculated.Expression != null && calculated.Expression != "[" + name + "]") return Evaluate(calculated.Expression, row);
            var parameter = Parameters.FirstOrDefault(p => "?" + p.Name == name || p.Name == name);
            return parameter != null ? parameter.Value : null;
        }

        // '...' literals and [Field] references joined with +; any other term prints as written.
        object Evaluate(string expression, object row)
        {
            var terms = new List<string>(); int depth = 0, start = 0; bool quoted = false;
            for (int i = 0; i < expression.Length; i++)
            {
                char c = expression[i];
                if (c == '\'') quoted = !quoted;
                else if (!quoted && (c == '(' || c == '[')) depth++;
                else if (!quoted && (c == ')' || c == ']')) depth--;
                else if (!quoted && depth == 0 && c == '+') { terms.Add(expression.Substring(start, i - start).Trim()); start = i + 1; }
            }
            terms.Add(expression.Substring(start).Trim());
            var values = terms.Select(t => t.Length > 1 && t[0] == '\'' && t[t.Length - 1] == '\'' ? t.Substring(1, t.Length - 2).Replace("''", "'") : t.Length > 1 && t[0] == '[' && t[t.Length - 1] == ']' && t.IndexOf('[', 1) < 0 ? Field(t.Substring(1, t.Length - 2), row) : (object)t).ToList();
            return values.Count == 1 ? values[0] : string.Concat(values.Select(v => v is DBNull ? "" : Convert.ToString(v, CultureInfo.CurrentCulture)));
        }

        IEnumerable<string[]> PrintedLines(Func<int, bool> pageStart)
        {
            if (Pages.Count == 0) CreateDocument();
            for (int p = 0; p < Pages.Count; p++)
            {
                pageStart(p);
                foreach (var line in Pages[p].Lines) yield return line.PageFormat != null ? new[] { string.Format(line.PageFormat, p + 1, Pages.Count) } : line.Cells;
            }
        }

        public void ExportToPdf(Stream stream)
        {
            var size = PaperKind == DXPaperKind.A3 ? iTextSharp.text.PageSize.A3 : PaperKind == DXPaperKind.A5 ? iTextSharp.text.PageSize.A5 : PaperKind == DXPaperKind.A4 ? iTextSharp.text.PageSize.A4 : iTextSharp.text.PageSize.Letter;
            var document = new iTextSharp.text.Document(Landscape ? size.Rotate() : size, Margins.Left * 0.72f, Margins.Right * 0.72f, Margins.Top * 0.72f, Margins.Bottom * 0.72f);
            var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, stream);
            writer.CloseStream = false;
            document.Open();
            var fontFile = new[] { "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf") }.FirstOrDefault(File.Exists);
            // Every line prints in one fixed 7-point font, whatever the control fonts, unlike
            // DevExpress, which renders each control with its own font.
            var font = fontFile == null ? new iTextSharp.text.Font(iTextSharp.text.Font.HELVETICA, 7) : new iTextSharp.text.Font(iTextSharp.text.pdf.BaseFont.CreateFont(fontFile, iTextSharp.text.pdf.BaseFont.IDENTITY_H, iTextSharp.text.pdf.BaseFont.EMBEDDED), 7);
            foreach (var cells in PrintedLines(p => p == 0 || document.NewPage()))
            {
                if (cells.Length == 1) { document.Add(new iTextSharp.text.Paragraph(cells[0], font)); continue; }
                var table = new iTextSharp.text.pdf.PdfPTable(cells.Length) { WidthPercentage = 100 };
                foreach (var cell in cells) table.AddCell(new iTextSharp.text.Phrase(cell ?? "", font));
                document.Add(table);
            }
            document.Close();
        }

        /// <summary>
        /// The options argument is ignored here; DevExpress applies its settings to the exported
        /// page.
        /// </summary>
        public void ExportToHtml(Stream stream, HtmlExportOptions options)
        {
            var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            writer.Write("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><table>");
            foreach (var cells in PrintedLines(p => true))
                writer.Write("<tr>" + string.Concat(cells.Select(c => "<td>" + System.Net.WebUtility.HtmlEncode(c ?? "") + "</td>")) + "</tr>");
            writer.Write("</table></body></html>");
            writer.Flush();
        }

        public void ExportToXlsx(Stream stream) { ExportToXlsx(stream, new XlsxExportOptions()); }
        /// <summary>
        /// Only the sheet name is taken from the options here; DevExpress also applies the other
        /// export settings.
        /// </summary>
        public void ExportToXlsx(Stream stream, XlsxExportOptions options) { Worksheet(new NPOI.XSSF.UserModel.XSSFWorkbook(), options.SheetName, stream); }
        public void ExportToXls(Stream stream) { Worksheet(new NPOI.HSSF.UserModel.HSSFWorkbook(), null, stream); }

        void Worksheet(NPOI.SS.UserModel.IWorkbook book, string sheetName, Stream stream)
        {
            var sheet = book.CreateSheet(string.IsNullOrEmpty(sheetName) ? "Sheet" : sheetName);
            int r = 0;
            foreach (var cells in PrintedLines(p => true))
            {
                var row = sheet.CreateRow(r++);
                for (int c = 0; c < cells.Length; c++) row.CreateCell(c).SetCellValue(cells[c] ?? "");
            }
            book.Write(stream, true);
        }

        /// <summary>
        /// throwOnError is ignored here: a wrong root element or a malformed number always throws,
        /// whereas DevExpress passes over errors when it is false.
        /// </summary>
        public void LoadLayoutFromXml(Stream stream, bool throwOnError)
        {
            var root = XDocument.Load(XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })).Root;
            if (root.Name.LocalName != "XtraReportsLayoutSerializer") throw new XmlException("Not a report layout.");
            Bands.Clear(); CalculatedFields.Clear(); Parameters.Clear();
            Name = (string)root.Attribute("Name");
            DataMember = (string)root.Attribute("DataMember");
            Landscape = (string)root.Attribute("Landscape") == "true";
            DXPaperKind paper; if (Enum.TryParse((string)root.Attribute("PaperKind"), out paper)) PaperKind = paper;
            var margins = Numbers((string)root.Attribute("Margins"));
            if (margins.Length == 4) Margins = new DXMargins((int)margins[0], (int)margins[1], (int)margins[2], (int)margins[3]);
            foreach (var item in Items(root, "CalculatedFields")) CalculatedFields.Add(new CalculatedField { Name = (string)item.Attribute("Name"), Expression = (string)item.Attribute("Expression") });
            // The value stays the raw ValueInfo string and no parameter type is read, unlike
            // DevExpress, which converts the value to the parameter's type.
            foreach (var item in Items(root, "Parameters")) Parameters.Add(new Parameter { Name = (string)item.Attribute("Name"), Visible = (string)item.Attribute("Visible") != "false", Value = (string)item.Attribute("ValueInfo") });
            Bands.AddRange(Items(root, "Bands").Select(b => (Band)Control(b)));
        }

        static IEnumerable<XElement> Items(XElement parent, string name)
        {
            var list = parent.Element(name);
            return list == null ? Enumerable.Empty<XElement>() : list.Elements();
        }

        static float[] Numbers(string text)
        {
            return string.IsNullOrEmpty(text) ? new float[0] : text.Split(',').Select(t => float.Parse(t.Trim(), CultureInfo.InvariantCulture)).ToArray();
        }

        static XRControl Control(XElement item)
        {
            var type = ((string)item.Attribute("ControlType") ?? "").Split(',')[0].Split('.').Last();
            var known = typeof(XtraReport).Assembly.GetType("DevExpress.XtraReports.UI." + type);
            var control = known != null && typeof(XRControl).IsAssignableFrom(known) && !known.IsAbstract ? (XRControl)Activator.CreateInstance(known) : new XRPanel();
            if (control is DetailReportBand) { ((DetailReportBand)control).DataMember = (string)item.Attribute("DataMember"); ((DetailReportBand)control).Bands.AddRange(Items(item, "Bands").Select(b => (Band)Control(b))); }
            if (control is XRTable) ((XRTable)control).Rows.AddRange(Items(item, "Rows").Select(r => (XRTableRow)Control(r)));
            if (control is XRTableRow) ((XRTableRow)control).Cells.AddRange(Items(item, "Cells").Select(c => (XRTableCell)Control(c)));
            if (control is XRPageInfo) ((XRPageInfo)control).Format = (string)item.Attribute("TextFormatString");
            control.Name = (string)item.Attribute("Name");
            control.Text = (string)item.Attribute("Text");
            var location = Numbers((string)item.Attribute("LocationFloat"));
            if (location.Length == 2) control.LocationFloat = new PointFloat(location[0], location[1]);
            var size = Numbers((string)item.Attribute("SizeF"));
            if (size.Length == 2) control.SizeF = new SizeF(size[0], size[1]);
            var height = Numbers((string)item.Attribute("HeightF"));
            if (height.Length == 1) control.HeightF = height[0];
            else if (control is Band && size.Length == 0) control.HeightF = 100;
            if (control is XRTableRow && height.Length == 0) control.HeightF = 25;
            var font = (string)item.Attribute("Font");
            // Only bold is kept, on a generic 9-point sans-serif font; DevExpress restores the
            // full font from the attribute.
            if (font != null && font.Contains("style=Bold")) control.Font = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold);
            foreach (var binding in Items(item, "ExpressionBindings")) control.ExpressionBindings.Add(new ExpressionBinding((string)binding.Attribute("EventName") ?? "BeforePrint", (string)binding.Attribute("PropertyName"), (string)binding.Attribute("Expression")));
            var label = control as XRLabel;
            if (label != null)
            {
                label.TextFormatString = (string)item.Attribute("TextFormatString");
                foreach (var binding in Items(item, "DataBindings")) label.DataBindings.Add(new XRBinding((string)binding.Attribute("PropertyName"), null, (string)binding.Attribute("DataMember"), (string)binding.Attribute("FormatString")));
            }
            control.Controls.AddRange(Items(item, "Controls").Select(Control));
            return control;
        }

        /// <summary>
        /// Only names, text, geometry, format strings, bindings and child items are written; fonts,
        /// colors, borders and parameter values are left out, whereas DevExpress serializes them.
        /// </summary>
        public void SaveLayoutToXml(Stream stream)
        {
            int reference = 1;
            Func<string, XRControl, XElement> write = null;
            write = (name, control) =>
            {
                var element = new XElement(name, new XAttribute("ControlType", control.GetType().Name));
                if (control.Name != null) element.Add(new XAttribute("Name", control.Name));
                if (control.Text != null) element.Add(new XAttribute("Text", control.Text));
                if (control is Band) element.Add(new XAttribute("HeightF", control.HeightF.ToString(CultureInfo.InvariantCulture)));
                else element.Add(new XAttribute("LocationFloat", string.Format(CultureInfo.InvariantCulture, "{0},{1}", control.LocationFloat.X, control.LocationFloat.Y)), new XAttribute("SizeF", string.Format(CultureInfo.InvariantCulture, "{0},{1}", control.SizeF.Width, control.SizeF.Height)));
                var label = control as XRLabel;
                if (label != null && label.TextFormatString != null) element.Add(new XAttribute("TextFormatString", label.TextFormatString));
                if (control is DetailReportBand && ((DetailReportBand)control).DataMember != null) element.Add(new XAttribute("DataMember", ((DetailReportBand)control).DataMember));
                if (control.ExpressionBindings.Count > 0) element.Add(new XElement("ExpressionBindings", control.ExpressionBindings.Select((b, i) => new XElement("Item" + (i + 1), new XAttribute("Ref", reference++), new XAttribute("EventName", b.EventName ?? "BeforePrint"), new XAttribute("PropertyName", b.PropertyName), new XAttribute("Expression", b.Expression ?? "")))));
                if (label != null && label.DataBindings.Count > 0) element.Add(new XElement("DataBindings", label.DataBindings.Select((b, i) => new XElement("Item" + (i + 1), new XAttribute("Ref", reference++), new XAttribute("PropertyName", b.PropertyName), new XAttribute("DataMember", b.DataMember ?? ""), new XAttribute("FormatString", b.FormatString ?? "")))));
                if (control is XRTable) element.Add(new XElement("Rows", ((XRTable)control).Rows.Select((r, i) => write("Item" + (i + 1), r))));
                if (control is XRTableRow) element.Add(new XElement("Cells", ((XRTableRow)control).Cells.Select((c, i) => write("Item" + (i + 1), c))));
                if (control is DetailReportBand) element.Add(new XElement("Bands", ((DetailReportBand)control).Bands.Select((b, i) => write("Item" + (i + 1), b))));
                if (control.Controls.Count > 0) element.Add(new XElement("Controls", control.Controls.Select((c, i) => write("Item" + (i + 1), c))));
                element.Add(new XAttribute("Ref", reference++));
                return element;
            };
            var root = new XElement("XtraReportsLayoutSerializer", new XAttribute("ControlType", "XtraReport"), new XAttribute("Landscape", Landscape ? "true" : "false"), new XAttribute("PaperKind", PaperKind.ToString()),
                new XAttribute("Margins", string.Format("{0}, {1}, {2}, {3}", Margins.Left, Margins.Right, Margins.Top, Margins.Bottom)));
            if (Name != null) root.Add(new XAttribute("Name", Name));
            if (DataMember != null) root.Add(new XAttribute("DataMember", DataMember));
            if (CalculatedFields.Count > 0) root.Add(new XElement("CalculatedFields", CalculatedFields.Select((f, i) => new XElement("Item" + (i + 1), new XAttribute("Ref", reference++), new XAttribute("Name", f.Name ?? ""), new XAttribute("Expression", f.Expression ?? "")))));
            if (Parameters.Count > 0) root.Add(new XElement("Parameters", Parameters.Select((p, i) => new XElement("Item" + (i + 1), new XAttribute("Ref", reference++), new XAttribute("Name", p.Name ?? ""), new XAttribute("Visible", p.Visible ? "true" : "false")))));
            root.Add(new XElement("Bands", Bands.Select((b, i) => write("Item" + (i + 1), b))));
            root.Add(new XAttribute("Ref", reference++));
            var settings = new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true };
            using (var writer = XmlWriter.Create(stream, settings)) root.Save(writer);
        }
    }
}
