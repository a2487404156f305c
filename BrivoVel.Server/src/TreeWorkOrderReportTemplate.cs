/*
 * Builds a DevExpress XtraReports layout as XML and returns it as UTF-8 bytes. The flag picks
 * either an operations table or a materials table, while the report header and footer labels stay
 * the same. Every band and label receives a Ref from one shared counter, so each element gets its
 * own number. Labels bind their Text to expressions over fields such as No, Tarih and Miktar on
 * BeforePrint.
 */
using System.Text;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class TreeWorkOrderReportTemplate
{
    internal static byte[] Bytes(bool operations)
    {
        // Shared Ref counter, passed by ref through Field and Band; a label's Name suffix is read
        // before Band increments it, so Name ends with the same number as its Ref.
        int reference = 1;
        XElement header = new(
            "Controls",
            Field("Item1", "'ÜRÜN AĞACI İŞ EMRİ · ' + [No]", 0, 0, 1040, ref reference),
            Field("Item2", "[MalzemeKodu] + ' · ' + [MalzemeAdi]", 30, 0, 1040, ref reference),
            Field("Item3", "'Tarih: ' + FormatString('{0:dd.MM.yyyy HH:mm}',[Tarih])", 60, 0, 470, ref reference),
            Field("Item4", "'Miktar: ' + FormatString('{0:N2}',[Miktar]) + ' ' + [Brm]", 60, 480, 550, ref reference),
            Field("Item5", "IsNull([CariKodu],'') + ' · ' + IsNull([CariAdi],'')", 90, 0, 1040, ref reference));
        // Each tuple is data field, header caption, width and whether the value is right-aligned
        // and formatted with N2.
        var columns = operations
            ? new[]
            {
                ("SiraNo", "Sıra", 80, true),
                ("OperasyonNo", "Operasyon No", 150, false),
                ("OperasyonAdi", "Operasyon Adı", 340, false),
                ("HazirlikSuresiDk", "Hazırlık (dk)", 140, true),
                ("IslemSuresiDk", "İşlem (dk)", 140, true),
                ("KalemMiktar", "Miktar", 150, true)
            }
            : new[]
            {
                ("MalzemeKodu", "Malzeme Kodu", 180, false),
                ("MalzemeAdi", "Malzeme Adı", 460, false),
                ("Miktar", "Miktar", 180, true),
                ("Birim", "Birim", 140, false)
            };
        XElement pageHeader = new("Controls");
        XElement detail = new("Controls");
        // Columns are laid side by side with a 3-unit gap: for operations the x offsets are 0, 83,
        // 236, 579, 722, 865, so the last column ends at 1015; for materials they are 0, 183, 646,
        // 829, ending at 969.
        int x = 0;
        for (int i = 0; i < columns.Length; i++)
        {
            var column = columns[i];
            // The caption is wrapped in single quotes so the expression renders it as literal
            // text, while the detail label below binds the bracketed field.
            pageHeader.Add(Field($"Item{i + 1}", $"'{column.Item2}'", 0, x, column.Item3, ref reference));
            detail.Add(Field($"Item{i + 1}", $"[{column.Item1}]", 0, x, column.Item3, ref reference, column.Item4));
            x += column.Item3 + 3;
        }
        // The content array is evaluated before the root Band call, so the header, column and
        // inner band elements take their Refs first and the root takes the last one; the inner
        // bands are numbered in the order written.
        XElement layout = Band("XtraReportsLayoutSerializer", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1", new object[] { new XAttribute("SerializerVersion", "24.1.6.0"), new XAttribute("Version", "24.1"), new XAttribute("Name", "TreeWorkOrder"), new XAttribute("PageWidth", "1169"), new XAttribute("PageHeight", "827"), new XAttribute("Landscape", "true"), new XAttribute("PaperKind", "A4"), new XAttribute("Margins", "40,40,40,40"), new XElement("Bands",
            Band("Item1", "TopMarginBand", new object[] { new XAttribute("HeightF", "40") }, ref reference), Band("Item2", "ReportHeaderBand", new object[] { new XAttribute("HeightF", "125"), header }, ref reference),
            Band("Item3", "PageHeaderBand", new object[] { new XAttribute("HeightF", "30"), pageHeader }, ref reference), Band("Item4", "DetailBand", new object[] { new XAttribute("HeightF", "30"), detail }, ref reference),
            Band("Item5", "ReportFooterBand", new object[] { new XAttribute("HeightF", "75"), new XElement("Controls", Field("Item1", "[Aciklama]", 0, 0, 1040, ref reference), Field("Item2", "'Sipariş: ' + IsNull([SiparisNo],'')", 35, 0, 1040, ref reference)) }, ref reference),
            Band("Item6", "BottomMarginBand", new object[] { new XAttribute("HeightF", "40") }, ref reference)) }, ref reference);
        return Encoding.UTF8.GetBytes(layout.ToString());
    }

    private static XElement Band(string name, string control, object[] content, ref int reference) =>
        new(name, new XAttribute("Ref", reference++), new XAttribute("ControlType", control), content);
    /// <summary>
    /// Every label is 25 units high, uses Arial 9pt, and can grow with multiline text; numeric
    /// columns switch to right alignment and the N2 format string.
    /// </summary>
    private static XElement Field(string name, string expression, int y, int x, int width, ref int reference, bool number = false) =>
        Band(name, "XRLabel", new object[] { new XAttribute("Name", name + reference), new XAttribute("LocationFloat", $"{x},{y}"), new XAttribute("SizeF", $"{width},25"), new XAttribute("Font", "Arial, 9pt"), new XAttribute("CanGrow", "true"), new XAttribute("Multiline", "true"), new XAttribute("TextAlignment", number ? "TopRight" : "TopLeft"), new XAttribute("TextFormatString", number ? "{0:N2}" : "{0}"), new XElement("ExpressionBindings", new XElement("Item1", new XAttribute("EventName", "BeforePrint"), new XAttribute("PropertyName", "Text"), new XAttribute("Expression", expression))) }, ref reference);
}
