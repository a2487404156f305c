/*
 * Builds DevExpress report layout XML for five cooperative register reports, numbered 1 to 5, and
 * declares records for periods, debts and schedules. Class turns a number into a report name, and
 * Bytes turns that name back into its number. Bytes then picks a title and a column table, lays
 * the columns out left to right in a header row and a data row, and returns the whole layout as
 * UTF-8 bytes.
 */
using System;
using System.Linq;
using System.Text;
namespace BrivoVel.Server;
internal static class CooperativeReportTemplate
{
    /// <summary>
    /// For example, Class(3) returns "XtraReportCooperative3Web"; Bytes relies on this exact format
    /// to recover the number.
    /// </summary>
    internal static string Class(int type)
    {
        return "XtraReportCooperative" + type + "Web";
    }

    /// <summary>
    /// The report name must match Class(i) for exactly one i from 1 to 5, or Single throws
    /// InvalidOperationException before any XML is built.
    /// </summary>
    internal static byte[] Bytes(string report)
    {
        // For "XtraReportCooperative4Web" this yields 4, which then takes the default title arm
        // and the final seven-column table.
        int type = Enumerable.Range(1, 5).Single((int i) => Class(i) == report);
        string title = type switch
        {
            1 => "Sicil Ekstresi",
            2 => "Sicil Listesi",
            3 => "Sicil Borç Alacak Toplamları",
            5 => "Sicil Bilgi Formu / Etiket",
            _ => "Sicil Tahsilat Makbuzu",
        };
        (string, string, int, string)[] columns = ((type == 1) ? new(string, string, int, string)[6]
        {
            ("Tarih", "Tarih", 100, "{0:dd.MM.yyyy}"),
            ("No", "Fiş No", 130, ""),
            ("Aciklama", "Açıklama", 320, ""),
            ("Borc", "Borç", 140, "{0:N2}"),
            ("Alacak", "Alacak", 140, "{0:N2}"),
            ("FaizTutari", "Faiz", 140, "{0:N2}")
        } : ((type == 2) ? new(string, string, int, string)[7]
        {
            ("Kodu", "Sicil No", 110, ""),
            ("AdiSoyadi", "Adı Soyadı", 230, ""),
            ("GrupKodu", "Grup", 100, ""),
            ("CepTel1", "Cep Telefonu", 160, ""),
            ("Il", "İl", 140, ""),
            ("Ilce", "İlçe", 140, ""),
            ("KapiNo", "Kapı No", 90, "")
        } : ((type == 3) ? new(string, string, int, string)[6]
        {
            ("Kodu", "Sicil No", 110, ""),
            ("AdiSoyadi", "Adı Soyadı", 230, ""),
            ("AidatTutari", "Aidat", 160, "{0:N2}"),
            ("OdemeTutari", "Ödeme", 160, "{0:N2}"),
            ("FaizTutari", "Faiz", 160, "{0:N2}"),
            ("Bakiye", "Bakiye", 150, "{0:N2}")
        } : ((type == 5) ? new(string, string, int, string)[6]
        {
            ("Kodu", "Sicil No", 110, ""),
            ("Adi", "Adı", 200, ""),
            ("Soyadi", "Soyadı", 200, ""),
            ("GrupKodu", "Grup", 100, ""),
            ("Adres", "Adres", 280, ""),
            ("KapiNo", "Kapı No", 110, "")
        } : new(string, string, int, string)[7]
        {
            ("Tarih", "Tarih", 100, "{0:dd.MM.yyyy}"),
            ("No", "Fiş No", 120, ""),
            ("SKodu", "Sicil No", 110, ""),
            ("SAdi", "Sicil Adı Soyadı", 220, ""),
            ("Borc", "Borç", 140, "{0:N2}"),
            ("Alacak", "Alacak", 140, "{0:N2}"),
            ("FaizTutari", "Faiz", 140, "{0:N2}")
        }))));
        // Refs 1 to 7 belong to the report, its bands, the title and the footer label in the outer
        // XML, so column controls start at 10. Each column uses two refs, so six columns take 10
        // to 21.
        int nextRef = 10;
        // The header and value labels of a column share one ItemN index, because each sits in its
        // own band's Controls list.
        int nextItem = 1;
        // Running left edge of the current column. For type 1, the widths 100, 130, 320, 140, 140,
        // 140 put the columns at 0, 100, 230, 550, 690 and 830, for a total width of 970.
        int x = 0;
        StringBuilder headers = new StringBuilder();
        StringBuilder values = new StringBuilder();
        for (int i = 0; i < columns.Length; i++)
        {
            // Each tuple holds the data field, the header caption, the width and the display
            // format string, where an empty format means plain text.
            var (field, caption, width, format) = columns[i];
            int item = nextItem++;
            // Escape turns characters such as & or < in the caption into XML entities so the
            // attribute stays well formed.
            headers.Append($"<Item{item} Ref=\"{nextRef++}\" ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\" Name=\"header{field}\" Text=\"{System.Security.SecurityElement.Escape(caption)}\" Font=\"Arial, 9pt, style=Bold\" LocationFloat=\"{x}, 0\" SizeF=\"{width}, 26\" Borders=\"Bottom\" />");
            // Amounts formatted with N2 are right-aligned and all other columns left-aligned. The
            // label's Text is bound to [field] on BeforePrint, so each detail row prints that
            // field's value.
            values.Append($"<Item{item} Ref=\"{nextRef++}\" ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\" Name=\"value{field}\" Font=\"Arial, 9pt\" LocationFloat=\"{x}, 0\" SizeF=\"{width}, 26\" TextAlignment=\"{((format == "{0:N2}") ? "MiddleRight" : "MiddleLeft")}\" TextFormatString=\"{format}\"><ExpressionBindings><Item1 EventName=\"BeforePrint\" PropertyName=\"Text\" Expression=\"[{field}]\" /></ExpressionBindings></Item{item}>");
            x += width;
        }
        // A4 landscape at Dpi 100 gives a page of 1169 by 827 units. The 45-unit left and right
        // margins leave 1079 units, which is more than the widest column total here, 1050 for type
        // 3.
        return Encoding.UTF8.GetBytes($"<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"{report}\" Dpi=\"100\" PageWidth=\"1169\" PageHeight=\"827\" PaperKind=\"A4\" Landscape=\"true\" Margins=\"45, 45, 50, 50\" Version=\"24.1\">\r\n <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.ReportHeaderBand, DevExpress.XtraReports.v24.1\" Name=\"Header\" HeightF=\"48\"><Controls><Item1 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\" Name=\"Title\" Text=\"{title}\" Font=\"Arial, 17pt, style=Bold\" SizeF=\"1000, 38\" /></Controls></Item1>\r\n <Item2 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.PageHeaderBand, DevExpress.XtraReports.v24.1\" Name=\"ColumnHeaders\" HeightF=\"28\"><Controls>{headers}</Controls></Item2>\r\n <Item3 Ref=\"5\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"28\"><Controls>{values}</Controls></Item3>\r\n <Item4 Ref=\"6\" ControlType=\"DevExpress.XtraReports.UI.PageFooterBand, DevExpress.XtraReports.v24.1\" Name=\"Footer\" HeightF=\"24\"><Controls><Item1 Ref=\"7\" ControlType=\"DevExpress.XtraReports.UI.XRLabel, DevExpress.XtraReports.v24.1\" Name=\"Source\" Text=\"Quantum ERP · Web App · Tutarlar TL\" Font=\"Arial, 8pt\" SizeF=\"1000, 22\" /></Controls></Item4></Bands>\r\n</XtraReportsLayoutSerializer>");
    }
}

/// <summary>
/// Only the first three values are required; the others default to empty strings or zero IDs.
/// </summary>
internal sealed record CooperativePeriod(DateTime Tarih, decimal Tutar, decimal FaizOrani, string Aciklama = "", string PeryotAdi = "", int SicilId = 0, int SicilHareketId = 0, string SicilAdSoyad = "", string SicilTckNo = "");

internal sealed record CooperativeDebt(int Id, DateTime Date, decimal Debit, decimal Credit, decimal Interest, decimal? Rate);

internal sealed record CooperativeSchedule(DateTime From, DateTime To, int Mode, int Day, DateTime Special, decimal Amount, decimal Rate, string Name = "");
