/*
 * Builds a DevExpress report layout as XML in memory and returns it UTF-8 encoded. Local helpers
 * create labels, bands and tables and share one counter that stamps increasing Ref values in
 * creation order. Elements are first named Item1 and renamed to their position once their siblings
 * are known. The layout has margin bands, a title header bound to company and user fields, an
 * empty detail band, then one sub-report per data member: the summary first, then each key of
 * Names, each holding a heading table and a detail-row table.
 */
using System.Text;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal static class FinanceStatusReportTemplate
{
    /// <summary>
    /// Keys are data member names and values are the section titles; enumerating the keys gives the
    /// sub-reports that follow the summary.
    /// </summary>
    internal static readonly Dictionary<string, string> Names = new()
    {
        ["Kasalar"] = "Kasalar", ["Bankalar"] = "Banka Varlıkları",
        ["MusteriCekleri"] = "Müşteri Çekleri", ["MusteriSenetleri"] = "Müşteri Senetleri",
        ["BorcCekleri"] = "Borç Çekleri", ["BankaBorclari"] = "Banka Borçları"
    };
    internal static byte[] Bytes()
    {
        // Captured by every helper, so each Id() call takes the next number and Ref values stay
        // unique across the whole document.
        var id = 1;
        XAttribute Id() => new("Ref", id++);
        // Wraps an expression such as "[Bakiye]" so it fills the control's Text before printing.
        var bindings = (string expression) => new XElement("ExpressionBindings",
            new XElement("Item1", Id(), new XAttribute("EventName", "BeforePrint"),
                new XAttribute("PropertyName", "Text"), new XAttribute("Expression", expression)));
        // With expression set, text is bound as an expression; otherwise it is printed literally
        // as Text.
        XElement Label(string name, string text, int y, bool expression = false) => new("Item1", Id(),
            new XAttribute("ControlType", "XRLabel"), new XAttribute("Name", name),
            new XAttribute("LocationFloat", "0," + y), new XAttribute("SizeF", "720,24"),
            new XAttribute("Font", "Arial, 10pt, style=Bold"),
            expression ? (object)bindings(text) : new XAttribute("Text", text));
        // Children are renamed Item1..ItemN by position; with no controls the Controls element is
        // null and XElement leaves it out.
        XElement Band(string type, string name, int height, params XElement[] controls) => new("Item1", Id(),
            new XAttribute("ControlType", type), new XAttribute("Name", name), new XAttribute("HeightF", height),
            controls.Length > 0 ? new XElement("Controls", controls.Select((c, i) => { c.Name = "Item" + (i + 1); return c; })) : null);
        XElement Table(string member, bool header)
        {
            // Picks the columns by member: two for the summary, the cash columns for Kasalar,
            // account columns for both bank members, and the seven-column cheque or note layout
            // for any other member.
            var fields = member == "Toplamlar" ? new[] { "Grup", "Tutar" }
                : member == "Kasalar" ? new[] { "KasaKodu", "Adi", "DovizCinsi", "Bakiye", "Kur", "GuncelTryTutar" } : member is "Bankalar" or "BankaBorclari" ? new[] { "HesapKodu", "HesapAdi", "DovizCinsi", "Bakiye", "Kur", "GuncelTryTutar" } : new[] { "No", "BorcluAdi", "Vade", "DovizCinsi", "Tutar", "Kur", "GuncelTryTutar" };
            var names = new Dictionary<string, string>
            {
                ["Grup"] = "Grup", ["Tutar"] = "Tutar", ["KasaKodu"] = "Kasa Kodu", ["Adi"] = "Adı", ["HesapKodu"] = "Hesap Kodu",
                ["HesapAdi"] = "Hesap Adı", ["No"] = "No", ["BorcluAdi"] = "Borçlu Adı", ["Vade"] = "Vade",
                ["DovizCinsi"] = "Döviz", ["Bakiye"] = "Bakiye", ["Kur"] = "Kur", ["GuncelTryTutar"] = "Güncel TRY Tutar"
            };
            var cells = fields.Select((f, i) =>
            {
                // Name columns weigh 2, so in Kasalar the six weights add up to 7 and Adi gets 2/7
                // of the 1060 width.
                var c = new XElement("Item" + (i + 1), Id(), new XAttribute("ControlType", "XRTableCell"),
                    new XAttribute("Name", member + (header ? "Header" : "Detail") + i),
                    new XAttribute("Weight", f is "Adi" or "HesapAdi" or "BorcluAdi" ? 2 : 1),
                    new XAttribute("Padding", "3,3,2,2,100"));
                if (header)
                    c.SetAttributeValue("Text", names[f]);
                else
                {
                    c.Add(bindings("[" + f + "]"));
                    // Amounts are shown with two decimals and right-aligned; Vade is shown as a
                    // day.month.year date.
                    if (f is "Tutar" or "Bakiye" or "Kur" or "GuncelTryTutar")
                    {
                        c.SetAttributeValue("TextFormatString", "{0:n2}");
                        c.SetAttributeValue("TextAlignment", "MiddleRight");
                    }
                    else if (f == "Vade")
                        c.SetAttributeValue("TextFormatString", "{0:dd.MM.yyyy}");
                }
                return c;
            });
            return new XElement("Item1", Id(), new XAttribute("ControlType", "XRTable"),
                new XAttribute("Name", member + (header ? "Header" : "Details")), new XAttribute("SizeF", "1060,25"),
                new XAttribute("Font", "Arial, 8pt"), new XAttribute("Borders", "Bottom"),
                new XElement("Rows", new XElement("Item1", Id(), new XAttribute("ControlType", "XRTableRow"),
                    new XAttribute("Weight", 1), new XElement("Cells", cells))));
        }
        // The first four bands are fixed, which is why the sub-report Level below subtracts 4.
        List<XElement> bands =
        [
            Band("TopMarginBand", "Top", 30), Band("BottomMarginBand", "Bottom", 30),
            Band("ReportHeaderBand", "Title", 70, Label("Title", "Finans Durum Raporu · Güncel TRY", 0),
                Label("Company", "[SirketAdi]", 24, true), Label("User", "[KullaniciAdi]", 46, true)),
            Band("DetailBand", "Empty", 0)
        ];
        // Seven sub-reports in all: Toplamlar plus the six Names keys.
        foreach (var member in new[] { "Toplamlar" }.Concat(Names.Keys))
        {
            var heading = Table(member, true);
            // Moves the heading table below the 24-high section title inside the 52-high group
            // header.
            heading.SetAttributeValue("LocationFloat", "0,26");
            var items = new[] { Band("GroupHeaderBand", member + "Heading", 52,
                Label(member + "Title", member == "Toplamlar" ? "Durum Özeti" : Names[member], 0),
                heading), Band("DetailBand", member + "Rows", 25, Table(member, false)) };
            for (var i = 0; i < items.Length; i++) items[i].Name = "Item" + (i + 1);
            // Level follows the list size when added: Toplamlar joins at count 4 and gets Level 0,
            // Kasalar gets 1, and so on.
            bands.Add(new("Item1", Id(), new XAttribute("ControlType", "DetailReportBand"),
                new XAttribute("Name", member + "Report"), new XAttribute("DataMember", member),
                new XAttribute("Level", bands.Count - 4), new XElement("Bands", items)));
        }
        // Every band was created as Item1, so the eleven top-level bands are renumbered
        // Item1..Item11 here.
        for (var i = 0; i < bands.Count; i++)
            bands[i].Name = "Item" + (i + 1);
        // The root element calls Id() last and therefore carries the highest Ref.
        return Encoding.UTF8.GetBytes(new XElement("XtraReportsLayoutSerializer", Id(),
            new XAttribute("SerializerVersion", "24.1.6.0"),
            new XAttribute("ControlType", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1"),
            new XAttribute("Name", "XtraReportFinansDurumWeb"), new XAttribute("Landscape", true),
            new XAttribute("PaperKind", "A4"), new XAttribute("Margins", "40,40,30,30"),
            new XElement("Bands", bands)).ToString());
    }
}
