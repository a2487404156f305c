/*
 * Builds a DevExpress XtraReports layout XML for a landscape A4 production work-order report in
 * code and returns it as UTF-8 bytes. The local helpers Node and Label share the captured
 * reference counter, so each element they create gets a distinct Ref. Each label binds its Text
 * through a BeforePrint expression. A report header shows the order details, and a page header
 * with a detail band forms a six-column table built from one column list. The footer holds
 * signatures and eight quality-control rows.
 */
using System.Xml.Linq;
namespace BrivoVel.Server
{
    internal static class WorkOrderReportTemplate
    {
        internal static byte[] Bytes()
        {
            // Each Node call increments this counter. It starts at 1, so the first label created
            // gets Ref 1.
            var reference = 1;
            var header = new XElement("Controls", Label("Item1", "'ÜRETİM İŞ EMRİ · ' + [No]", 0, 0), Label("Item2", "[MalzemeKodu] + ' · ' + [MalzemeAdi]", 30, 0), Label("Item3", "'Tarih: ' + FormatString('{0:dd.MM.yyyy HH:mm}',[Tarih])", 58, 0, 450), Label("Item4", "'Miktar: ' + FormatString('{0:N2}',Iif(IsNull([MiktarParcaliUretilecek]),[Miktar],[MiktarParcaliUretilecek])) + ' ' + [Brm]", 58, 460, 550), Label("Item5", "[Aciklama]", 86, 0));
            // Each tuple holds the field or expression, the caption, the width and whether the
            // column is numeric. The widths plus the 4-unit gap give lefts of 0, 144, 498, 572,
            // 716 and 830, and the last column ends at 960.
            var columns = new[] { ("KalemUrunKodu", "Kod", 140, false), ("KalemMalzemeAdi", "Malzeme Adı", 350, false), ("Birimi", "Birimi", 70, false), ("Iif(IsNull([KalemMiktarParcali]),[KalemMiktar],[KalemMiktarParcali])", "Miktar", 140, true), ("Iif(IsNull([ParcaliFireMiktar]),[FireMiktar],[ParcaliFireMiktar])", "Fire", 110, true), ("FifoBrmMaliyet", "Maliyet (TL)", 130, true) };
            var head = new XElement("Controls");
            var detail = new XElement("Controls");
            var left = 0;
            var counter = 1;
            foreach (var column in columns)
            {
                head.Add(Label($"Item{counter}", $"'{column.Item2}'", 0, left, column.Item3));
                // Entries that start with Iif are already full expressions and are used as they
                // are; plain field names are wrapped in brackets. Head and detail labels share one
                // counter, so a caption and its value get the same item name and x position.
                detail.Add(Label($"Item{counter}", column.Item1.StartsWith("Iif") ? column.Item1 : $"[{column.Item1}]", 0, left, column.Item3, column.Item4));
                left += column.Item3 + 4;
                counter++;
            }
            var footer = new XElement("Controls", Label("Item1", "'Üretim Yapanlar: ' + IsNull([UretimYapan1],'') + ' ' + IsNull([UretimYapan2],'')", 0, 0), Label("Item2", "'Üretim Müdürü: ' + IsNull([UretimMuduru],'') + ' · Kalite Kontrol: ' + IsNull([KaliteKontrolSorumlusu],'')", 28, 0));
            // Rows Item3 to Item10 sit 25 units apart from y 56. The last starts at 231 and ends
            // at 255, inside the 260-high footer band.
            for (var index = 1; index <= 8; index++) footer.Add(Label($"Item{index + 2}", $"IsNull([KaliteKontrolKriteri{index}],'') + ' · ' + IsNull([KaliteKontrolOlmasiGerekenDeger{index}],'') + ' · ' + IsNull([KaliteKontrolGozlemlenenDeger{index}],'')", 56 + ((index - 1) * 25), 0));
            var report = Node("XtraReportsLayoutSerializer", "DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1", new XAttribute("SerializerVersion", "24.1.6.0"), new XAttribute("Version", "24.1"), new XAttribute("Name", "WorkOrder"), new XAttribute("PageWidth", "1169"), new XAttribute("PageHeight", "827"), new XAttribute("Landscape", "true"), new XAttribute("PaperKind", "A4"), new XAttribute("Margins", "40,40,40,40"), new XElement("Bands", Node("Item1", "TopMarginBand", new XAttribute("HeightF", "40")), Node("Item2", "ReportHeaderBand", new XAttribute("HeightF", "120"), header), Node("Item3", "PageHeaderBand", new XAttribute("HeightF", "30"), head), Node("Item4", "DetailBand", new XAttribute("HeightF", "26"), detail), Node("Item5", "ReportFooterBand", new XAttribute("HeightF", "260"), footer), Node("Item6", "BottomMarginBand", new XAttribute("HeightF", "40"))));
            return System.Text.Encoding.UTF8.GetBytes(report.ToString());
            XElement Node(string name, string control, params object[] content) => new XElement(name, new XAttribute("Ref", reference++), new XAttribute("ControlType", control), content);
            // The Name argument reads reference before Node increments it, so a label's Name
            // suffix equals its own Ref, for example Item11 for Ref 1. This keeps names unique
            // even though item names like Item1 repeat across bands. The default width of 1040
            // fits within the page width of 1169 less two 40 margins. Numeric labels are
            // right-aligned with two decimals.
            XElement Label(string name, string expression, int y, int x, int width = 1040, bool number = false) => Node(name, "XRLabel", new XAttribute("Name", name + reference), new XAttribute("LocationFloat", $"{x},{y}"), new XAttribute("SizeF", $"{width},24"), new XAttribute("Font", "Arial, 9pt"), new XAttribute("CanGrow", "true"), new XAttribute("Multiline", "true"), new XAttribute("TextAlignment", number ? "TopRight" : "TopLeft"), new XAttribute("TextFormatString", number ? "{0:N2}" : "{0}"), new XElement("ExpressionBindings", new XElement("Item1", new XAttribute("EventName", "BeforePrint"), new XAttribute("PropertyName", "Text"), new XAttribute("Expression", expression))));
        }
    }
}
