/*
 * Builds a report table from raw pending order rows, wrapping each run of rows for one customer in
 * a header row and a totals row. Group walks the input once, keeping the current customer key and
 * six running sums in locals. The nested AltToplamEkle reads those locals to emit each totals row.
 * DecimalGetir and StringGetir read optional columns, turning missing, null or invalid values into
 * 0 or an empty string.
 */
using System.Data;

namespace BrivoVel.Application;

// Ham satırları cari bazında başlık ve cari toplam satırlarıyla okunaklı rapor satırlarına çevirir.
public static class PendingSalesReportRules
{
    /// <summary>
    /// Values of the SatirTipi column, which tell detail, header and totals rows apart.
    /// </summary>
    private const int SatirDetay = 0;
    private const int SatirUstBaslik = 1;
    private const int SatirAltToplam = 2;

    public static DataTable Group(DataTable hamTablo)
    {
        // The schema is built before the empty check, so null or empty input still returns a table
        // with all columns and no rows.
        var rapor = new DataTable();
        rapor.Columns.Add("SatirTipi", typeof(int));
        rapor.Columns.Add("CariKodu", typeof(string));
        rapor.Columns.Add("CariAdi", typeof(string));
        rapor.Columns.Add("Tarih", typeof(DateTime));
        rapor.Columns.Add("No", typeof(string));
        rapor.Columns.Add("GenelSiparisDurumu", typeof(string));
        rapor.Columns.Add("Aciklama", typeof(string));
        rapor.Columns.Add("SevkAdresiAdi", typeof(string));
        rapor.Columns.Add("MalzemeKodu", typeof(string));
        rapor.Columns.Add("MalzemeAdi", typeof(string));
        rapor.Columns.Add("Miktar", typeof(decimal));
        rapor.Columns.Add("Birim", typeof(string));
        rapor.Columns.Add("SevkEdilen", typeof(decimal));
        rapor.Columns.Add("Bekleyen", typeof(decimal));
        rapor.Columns.Add("Net", typeof(decimal));
        rapor.Columns.Add("GenelTutar", typeof(decimal));
        rapor.Columns.Add("BekleyenTutar", typeof(decimal));

        if (hamTablo == null || hamTablo.Rows.Count == 0)
            return rapor;

        // Stays null until the first row, which lets AltToplamEkle skip writing a totals row
        // before any group exists.
        string? oncekiCariAnahtar = null;
        string aktifCariKodu = "";
        string aktifCariAdi = "";
        decimal tMiktar = 0, tSevk = 0, tBekleyen = 0, tNet = 0, tGenel = 0, tBekleyenTutar = 0;

        // Reads the captured running totals, so it must run before they are reset for the next
        // customer. Header and totals rows leave date, number and unit columns as DBNull.
        void AltToplamEkle()
        {
            if (oncekiCariAnahtar == null)
                return;

            var toplam = rapor.NewRow();
            toplam["SatirTipi"] = SatirAltToplam;
            toplam["CariKodu"] = aktifCariKodu;
            toplam["CariAdi"] = aktifCariAdi;
            toplam["MalzemeAdi"] = "Cari Toplam";
            toplam["Miktar"] = tMiktar;
            toplam["SevkEdilen"] = tSevk;
            toplam["Bekleyen"] = tBekleyen;
            toplam["Net"] = tNet;
            toplam["GenelTutar"] = tGenel;
            toplam["BekleyenTutar"] = tBekleyenTutar;
            rapor.Rows.Add(toplam);
        }

        foreach (DataRow row in hamTablo.Rows)
        {
            var cariKodu = row["CariKodu"] == DBNull.Value ? "" : row["CariKodu"].ToString()!;
            var cariAdi = row["CariAdi"] == DBNull.Value ? "" : row["CariAdi"].ToString()!;
            // Customers are grouped by consecutive runs of code and name together, so the input
            // must already be sorted by customer. Rows A, A, B give header A, two details, total
            // A, header B, detail, total B. A customer that recurs later, or a code with a
            // different name, opens a new group.
            var cariAnahtar = cariKodu + "|" + cariAdi;

            if (oncekiCariAnahtar != cariAnahtar)
            {
                // Order matters here: close the previous group, reset the sums, then write the new
                // header.
                AltToplamEkle();
                tMiktar = tSevk = tBekleyen = tNet = tGenel = tBekleyenTutar = 0;
                aktifCariKodu = cariKodu;
                aktifCariAdi = cariAdi;
                oncekiCariAnahtar = cariAnahtar;

                var baslik = rapor.NewRow();
                baslik["SatirTipi"] = SatirUstBaslik;
                baslik["CariKodu"] = cariKodu;
                baslik["CariAdi"] = cariAdi;
                baslik["MalzemeAdi"] = "CARİ: " + cariKodu + " - " + cariAdi;
                rapor.Rows.Add(baslik);
            }

            // Amount columns go through DecimalGetir, so a missing or invalid value counts as 0 in
            // both the detail row and the totals.
            var miktar = DecimalGetir(row, "Miktar");
            var sevk = DecimalGetir(row, "SevkEdilen");
            var bekleyen = DecimalGetir(row, "Bekleyen");
            var net = DecimalGetir(row, "Net");
            var genel = DecimalGetir(row, "GenelTutar");
            var bekleyenTutar = DecimalGetir(row, "BekleyenTutar");

            tMiktar += miktar;
            tSevk += sevk;
            tBekleyen += bekleyen;
            tNet += net;
            tGenel += genel;
            tBekleyenTutar += bekleyenTutar;

            var detay = rapor.NewRow();
            detay["SatirTipi"] = SatirDetay;
            detay["CariKodu"] = cariKodu;
            detay["CariAdi"] = cariAdi;
            // A null date is left as DBNull rather than being set to a default DateTime.
            if (row["Tarih"] != DBNull.Value) detay["Tarih"] = row["Tarih"];
            // These columns are read directly and must exist in the input. Aciklama and
            // SevkAdresiAdi are optional because they are read through StringGetir.
            detay["No"] = row["No"] == DBNull.Value ? "" : row["No"].ToString();
            detay["GenelSiparisDurumu"] = row["GenelSiparisDurumu"] == DBNull.Value ? "" : row["GenelSiparisDurumu"].ToString();
            detay["Aciklama"] = StringGetir(row, "Aciklama");
            detay["SevkAdresiAdi"] = StringGetir(row, "SevkAdresiAdi");
            detay["MalzemeKodu"] = row["MalzemeKodu"] == DBNull.Value ? "" : row["MalzemeKodu"].ToString();
            detay["MalzemeAdi"] = row["MalzemeAdi"] == DBNull.Value ? "" : row["MalzemeAdi"].ToString();
            detay["Miktar"] = miktar;
            detay["Birim"] = row["Birim"] == DBNull.Value ? "" : row["Birim"].ToString();
            detay["SevkEdilen"] = sevk;
            detay["Bekleyen"] = bekleyen;
            detay["Net"] = net;
            detay["GenelTutar"] = genel;
            detay["BekleyenTutar"] = bekleyenTutar;
            rapor.Rows.Add(detay);
        }

        // Flushes the totals row for the last customer, since no key change follows it.
        AltToplamEkle();
        return rapor;
    }

    private static decimal DecimalGetir(DataRow row, string kolon)
    {
        // A missing column, null, DBNull or a value that Convert.ToDecimal rejects all give 0.
        // Strings are converted using the current culture.
        if (row.Table == null || !row.Table.Columns.Contains(kolon)) return 0m;
        if (row[kolon] == DBNull.Value || row[kolon] == null) return 0m;
        try { return Convert.ToDecimal(row[kolon]); }
        catch { return 0m; }
    }

    private static string StringGetir(DataRow row, string kolon)
    {
        // Returns "" for a null row, a missing column or a null value, and otherwise the value's
        // text.
        if (row == null || row.Table == null || !row.Table.Columns.Contains(kolon)) return "";
        if (row[kolon] == DBNull.Value || row[kolon] == null) return "";
        return row[kolon].ToString()!;
    }
}
