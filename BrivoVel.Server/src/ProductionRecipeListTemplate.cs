/*
 * Builds a landscape A4 report layout in XML for a recipe cost list and returns it as UTF-8 bytes.
 * For each column, one bold title label goes into the page header band and one bound label goes
 * into the detail band. A report heading sits in the report header band. Two local functions
 * create every element and share a running reference counter.
 */
using System.Text;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class ProductionRecipeListTemplate
{
    internal static byte[] Bytes()
    {
        // Counter shared by Node and Label. Each Node call takes the current value as Ref and then
        // increments it, so Ref values follow creation order and are never repeated.
        var reference = 1;
        (string Expression, string Title, int Width, bool Numeric)[] columns =
        [
            ("No", "No", 130, false),
            ("MKodu", "Malzeme Kodu", 110, false),
            ("MAdi", "Malzeme Adı", 250, false),
            ("Miktar", "Miktar", 080, true),
            ("Brm", "Birimi", 050, false),
            ("BrmMaliyet", "Birim Maliyet (TL)", 110, true),
            ("BrmMaliyetDovizli", "Birim Maliyet Dövizli", 110, true),
            ("DovizTuruYazi", "Döviz", 060, false)
        ];
        var header = new XElement("Controls");
        var detail = new XElement("Controls");
        // Horizontal position of the next column. It grows by the column width plus an 8-unit gap,
        // so the first three columns start at 0, 138 and 256.
        var x = 0;
        var order = 1;
        foreach (var column in columns)
        {
            // The title label and the value label both use the name "Item" plus the column number.
            // Their Name attributes still differ because Label adds the current reference number
            // as a suffix.
            var title = Label("Item" + order, column.Title, x, column.Width, column.Numeric);
            title.SetAttributeValue("Font", "Arial, 9pt, style=Bold");
            header.Add(title);
            var value = Label("Item" + order, "", x, column.Width, column.Numeric);
            // Only numeric columns get two-decimal formatting. These same columns are
            // right-aligned through Label's numeric flag.
            if (column.Numeric) value.SetAttributeValue("TextFormatString", "{0:N2}");
            // Before printing, the label's text is set from the data field named by the
            // expression, such as [MKodu].
            value.Add(new XElement("ExpressionBindings", new XElement("Item1", new XAttribute("EventName", "BeforePrint"), new XAttribute("PropertyName", "Text"), new XAttribute("Expression", "[" + column.Expression + "]"))));
            detail.Add(value);
            x += column.Width + 8;
            order++;
        }
        // The heading is created after all the columns, so its reference number is higher than
        // theirs.
        var heading = Label("Item1", "Reçete Maliyet Listesi", 0, 1000, false);
        heading.SetAttributeValue("Font", "Arial, 15pt, style=Bold");
        var document = Node("XtraReportsLayoutSerializer", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1", new XAttribute("SerializerVersion", "24.1.6.0"), new XAttribute("Version", "24.1"), new XAttribute("Name", "ProductionRecipeList"), new XAttribute("PageWidth", "1169"), new XAttribute("PageHeight", "827"), new XAttribute("Landscape", "true"), new XAttribute("PaperKind", "A4"), new XAttribute("Margins", "40,40,40,40"), new XElement("Bands",
            Node("Item1", "TopMarginBand", new XAttribute("HeightF", "40")),
            Node("Item2", "ReportHeaderBand", new XAttribute("HeightF", "40"), new XElement("Controls", heading)),
            Node("Item3", "PageHeaderBand", new XAttribute("HeightF", "35"), header),
            Node("Item4", "DetailBand", new XAttribute("HeightF", "30"), detail),
            Node("Item5", "BottomMarginBand", new XAttribute("HeightF", "40"))));
        // Returns before the local functions; C# allows local functions to be declared after this
        // statement.
        return Encoding.UTF8.GetBytes(document.ToString());
        XElement Node(string name, string control, params object[] content)
            => new(name, new XAttribute("Ref", reference++), new XAttribute("ControlType", control), content);
        // name + reference is evaluated before Node increments the counter, so the Name suffix
        // equals the label's own Ref.
        XElement Label(string name, string text, int x, int width, bool numeric = false)
            => Node(name, "XRLabel", new XAttribute("Name", name + reference), new XAttribute("Text", text), new XAttribute("LocationFloat", x + ",0"), new XAttribute("SizeF", width + ",25"), new XAttribute("Font", "Arial, 9pt"), new XAttribute("CanGrow", "true"), new XAttribute("Multiline", "true"), new XAttribute("TextAlignment", numeric ? "TopRight" : "TopLeft"));
    }
}
