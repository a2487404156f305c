/*
 * Defines three loading report types, numbered 1 to 3, and for each one gives its typed data
 * columns, its title and a generated report layout. Bytes takes a short subset of the schema's
 * column names for the type and looks each one up in LoadingReportSchema to decide whether it gets
 * number formatting. It then builds a layout XML tree with a report header, a page header of
 * column captions and a detail band of bound value labels, and returns it as UTF-8 bytes.
 * LoadingOrderGraph groups one header dictionary with row-dictionary lists for documents, lines,
 * slips and warehouse lines.
 */
namespace BrivoVel.Server;

using System.Xml.Linq;
using BrivoVel.Application;

internal sealed record LoadingOrderGraph(
    Dictionary<string, object?> Header,
    List<Dictionary<string, object?>> Documents,
    List<Dictionary<string, object?>> Lines,
    List<Dictionary<string, object?>> Slips,
    List<Dictionary<string, object?>> WarehouseLines);

/// <summary>
/// The column names here must match the names in LoadingReportTemplate.Bytes exactly, because Bytes
/// finds each name with Single and throws if a name is missing or appears twice.
/// </summary>
internal static class LoadingReportSchema
{
    /// <summary>
    /// Any type other than 1, 2 or 3 throws CardRuleException carrying 400 and a null third
    /// argument. Each column pairs a name with a type tag of "date", "string", "decimal" or "int".
    /// </summary>
    internal static ReportDataColumn[] Columns(int type) => type switch
    {
        1 => [
            new("Tarih", "date"),
            new("No", "string"),
            new("Aciklama", "string"),
            new("MalzemeKodu", "string"),
            new("MalzemeAdi", "string"),
            new("MalzemeKategori", "string"),
            new("Brm1", "string"),
            new("Brm2", "string"),
            new("Brm3", "string"),
            new("AnaMiktarToplam", "decimal"),
            new("Brm1Miktari", "decimal"),
            new("Brm2Miktari", "decimal"),
            new("Brm3Miktari", "decimal"),
            new("Barkod", "string"),
            new("ToplamNetKg", "decimal"),
            new("ToplamNetHacim", "decimal"),
            new("SirketAdi", "string"),
            new("SirketUnvani", "string"),
            new("Brm1MiktariToplam", "decimal"),
            new("Brm2MiktariToplam", "decimal"),
            new("Brm3MiktariToplam", "decimal"),
            new("ToplamTutar", "decimal"),
            new("ToplamNokta", "int"),
            new("ToplamBelge", "int"),
            new("EmirTemsilci1", "string"),
            new("EmirTemsilci2", "string")],
        2 => [
            new("Tarih", "date"),
            new("No", "string"),
            new("Aciklama", "string"),
            new("CariKod", "string"),
            new("CariAdi", "string"),
            new("Il", "string"),
            new("Ilce", "string"),
            new("CariOzelKod", "string"),
            new("CariOzelKod2", "string"),
            new("Tutar", "decimal"),
            new("Kg", "decimal"),
            new("BrutKg", "decimal"),
            new("HacimM3", "decimal"),
            new("BelgeTuru", "string"),
            new("SevkSube", "string"),
            new("Mahalle", "string"),
            new("EmirNo", "string"),
            new("EmirAciklama", "string"),
            new("SirketAdi", "string"),
            new("SirketUnvani", "string"),
            new("KullanıcıAdi", "string")],
        3 => [
            new("Tarih", "date"),
            new("No", "string"),
            new("Aciklama", "string"),
            new("CariKod", "string"),
            new("CariAdi", "string"),
            new("Il", "string"),
            new("Ilce", "string"),
            new("CariOzelKod", "string"),
            new("CariOzelKod2", "string"),
            new("BelgeTuru", "string"),
            new("SevkSube", "string"),
            new("Mahalle", "string"),
            new("EmirNo", "string"),
            new("EmirAciklama", "string"),
            new("MalzemeKodu", "string"),
            new("MalzemeAdi", "string"),
            new("MalzemeKategori", "string"),
            new("Miktar", "decimal"),
            new("Birim", "string"),
            new("BirimCarpan", "decimal"),
            new("BirimSira", "int"),
            new("Barkod", "string"),
            new("ToplamNetKg", "decimal"),
            new("ToplamBrutKg", "decimal"),
            new("ToplamNetHacim", "decimal"),
            new("SirketAdi", "string"),
            new("SirketUnvani", "string"),
            new("KullanıcıAdi", "string"),
            new("KategoriBilgisi", "string")],
        _ => throw new CardRuleException("Yükleme rapor türü geçersiz.", 400, null)
    };
}

internal static class LoadingReportTemplate
{
    /// <summary>
    /// Unlike Columns, an unknown type throws ArgumentException here rather than CardRuleException.
    /// </summary>
    internal static string Title(int type) => type switch
    {
        1 => "Toplama Listesi",
        2 => "Teslimat Listesi",
        3 => "Detaylı Teslimat Listesi",
        _ => throw new ArgumentException("Rapor türü geçersiz.")
    };

    internal static byte[] Bytes(int type)
    {
        // Any type other than 1 or 2 falls through to the type-3 field list. An invalid type still
        // fails, because Columns throws on the next line before Title is ever reached.
        string[] fields = type switch
        {
            1 => ["MalzemeKodu", "MalzemeAdi", "Brm1", "AnaMiktarToplam", "Brm1Miktari", "Brm2Miktari", "Brm3Miktari"],
            2 => ["No", "CariKod", "CariAdi", "Il", "Ilce", "Tutar", "Kg", "HacimM3"],
            _ => ["No", "CariAdi", "MalzemeKodu", "MalzemeAdi", "Miktar", "Birim", "ToplamNetKg"]
        };
        ReportDataColumn[] columns = LoadingReportSchema.Columns(type);
        int reference = 1;
        // Uses one shared counter, so each element gets a unique Ref in the order it is created.
        // The root is created first and gets 1, and each Band gets its number only after its child
        // controls, so bands get higher numbers than their contents.
        XAttribute Ref() => new("Ref", reference++);
        // A bound label leaves Text empty and fills it at BeforePrint from the expression
        // "[field]", which costs one extra Ref. A numeric label is right-aligned with the format
        // {0:N2}, for example 1234.5 becomes 1,234.50 in an English culture.
        XElement Label(string tag, string name, string text, int x, int y, int width, bool bound = false, bool number = false) =>
            new(tag, Ref(), new XAttribute("ControlType", "XRLabel"), new XAttribute("Name", name),
                new XAttribute("Text", bound ? "" : text), new XAttribute("Font", "Tahoma, 8pt"),
                new XAttribute("LocationFloat", x + ", " + y), new XAttribute("SizeF", width + ", 22"),
                new XAttribute("TextAlignment", number ? "MiddleRight" : "MiddleLeft"),
                new XAttribute("TextFormatString", number ? "{0:N2}" : ""),
                bound ? new XElement("ExpressionBindings", new XElement("Item1", Ref(), new XAttribute("EventName", "BeforePrint"),
                    new XAttribute("PropertyName", "Text"), new XAttribute("Expression", "[" + text + "]"))) : null);
        XElement Band(string item, string control, string name, int height, XElement controls = null) =>
            new(item, Ref(), new XAttribute("ControlType", control), new XAttribute("Name", name), new XAttribute("HeightF", height), controls);
        // A landscape A4 page of 1169 wide with 40 margins on each side leaves 1089, which holds
        // the 1080-wide content used below.
        XElement root = new("XtraReportsLayoutSerializer", new XAttribute("SerializerVersion", "24.1.6.0"), Ref(),
            new XAttribute("ControlType", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"),
            new XAttribute("Name", "LoadingOrderReport"), new XAttribute("DataMember", "Table1"),
            new XAttribute("Landscape", "true"), new XAttribute("PaperKind", "A4"), new XAttribute("PageWidth", "1169"),
            new XAttribute("PageHeight", "827"), new XAttribute("Margins", "40, 40, 40, 40"), new XAttribute("Version", "24.1"));
        // The title is fixed text, while the second label is bound to the SirketUnvani column of
        // each data row.
        XElement header = new("Controls", Label("Item1", "Title", Title(type), 0, 0, 1080),
            Label("Item2", "Company", "SirketUnvani", 0, 24, 1080, true));
        const int width = 1080;
        // This is integer division, so type 1 with 7 fields gives 154 per column and fills 1078,
        // leaving 2 unused. Type 2 with 8 fields gives exactly 135.
        int columnWidth = width / fields.Length;
        XElement detail = new("Controls");
        XElement page = new("Controls");
        for (int i = 0; i < fields.Length; i++)
        {
            // Only decimal columns are formatted as numbers. Int columns such as BirimSira would
            // stay left-aligned and unformatted.
            bool number = columns.Single(c => c.Name == fields[i]).Type == "decimal";
            // Page-header captions are unbound and show the raw column name, while the matching
            // detail label at the same x position is bound to that column.
            page.Add(Label("Item" + (i + 1), "Header" + i, fields[i], i * columnWidth, 0, columnWidth));
            detail.Add(Label("Item" + (i + 1), "Value" + i, fields[i], i * columnWidth, 0, columnWidth, true, number));
        }
        root.Add(new XElement("Bands",
            Band("Item1", "TopMarginBand", "TopMargin", 40),
            Band("Item2", "ReportHeaderBand", "ReportHeader", 50, header),
            Band("Item3", "PageHeaderBand", "PageHeader", 25, page),
            Band("Item4", "DetailBand", "Detail", 24, detail),
            Band("Item5", "BottomMarginBand", "BottomMargin", 40)));
        // XElement.ToString emits no XML declaration, so the bytes start directly with the root
        // element.
        return System.Text.Encoding.UTF8.GetBytes(root.ToString());
    }
}
