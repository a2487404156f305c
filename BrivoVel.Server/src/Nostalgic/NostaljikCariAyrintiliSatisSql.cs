/*
 * Builds SQL Server commands for a customer sales report in two shapes: a detailed one grouped by
 * customer and material, and a summary one grouped by customer only. It also adds per-customer
 * subtotal rows to detailed results. Both commands share one SELECT body, the AND conditions from
 * FiltreKosullariEkle and the type list from BelgeTuruSql, and the finished text goes to
 * NostalgicSqlParameters.Bind. DetayVeAraToplamTablo closes a group whenever the customer code
 * changes between adjacent rows, so it relies on the detail query's ORDER BY c.Kodu.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace BrivoVel.Server.Nostalgic;

internal static class NostaljikCariAyrintiliSatisSql
{
    public const int TurDetayli = 1;
    public const int TurOzet = 2;

    /// <summary>
    /// Document-type codes used in the bd.Turu IN (...) clause when the filter has no list. Codes
    /// 8, 3, 7 and 9 are at or below 10 and take their header from Belgeler; 18 and 13 take it from
    /// MalzemeFisleri.
    /// </summary>
    private const string VarsayilanSatisTurleri = "8, 3, 7, 9, 18, 13";

    /// <summary>
    /// Only 2 yields "Özet"; 1, 0 or any other value yields "Detaylı".
    /// </summary>
    public static string TurAdi(int tur) => tur == TurOzet ? "Özet" : "Detaylı";

    /// <summary>
    /// Copies the rows into a table with the same schema and adds a "Toplamlar" row after each run
    /// of adjacent rows that share a customer code. Codes compare case-insensitively, and a null
    /// code reads as empty. Codes A, A, B give A, A, total A, B, total B, while unsorted A, B, A
    /// would give three groups. An empty input returns the empty clone.
    /// </summary>
    internal static DataTable DetayVeAraToplamTablo(DataTable ham)
    {
        var sonuc = ham.Clone();
        if (ham.Rows.Count == 0)
            return sonuc;

        string? oncekiCari = null;
        List<DataRow> grupSatirlari = new();

        // Flushes the buffered run into sonuc, followed by its total row, then clears the buffer
        // for the next customer. With nothing buffered it does nothing.
        void GruplariKapat()
        {
            if (grupSatirlari.Count == 0)
                return;

            foreach (DataRow r in grupSatirlari)
                sonuc.ImportRow(r);

            var toplam = sonuc.NewRow();
            // Customer columns come from the group's first row, the material code is DBNull and
            // the description carries the label. The customer group columns are left unset.
            toplam["Cari Kodu"] = grupSatirlari[0]["Cari Kodu"];
            toplam["Cari Unvanı"] = grupSatirlari[0]["Cari Unvanı"];
            toplam["Cari Bölge"] = grupSatirlari[0]["Cari Bölge"];
            toplam["Cari Alt Bölge"] = grupSatirlari[0]["Cari Alt Bölge"];
            toplam["Malzeme Kodu"] = DBNull.Value;
            toplam["Malzeme Açıklaması"] = "Toplamlar";

            // Each measure is the group's decimal sum; for example, Satış Adet values 5, 3 and
            // DBNull give 8.
            toplam["Satış Adet"] = Topla(grupSatirlari, "Satış Adet");
            toplam["Satış Koli"] = Topla(grupSatirlari, "Satış Koli");
            toplam["Satış Kg"] = Topla(grupSatirlari, "Satış Kg");
            toplam["Brüt Tutar"] = Topla(grupSatirlari, "Brüt Tutar");
            toplam["İsk Tutar"] = Topla(grupSatirlari, "İsk Tutar");
            toplam["Net Tutar"] = Topla(grupSatirlari, "Net Tutar");
            toplam["Kdv Tutarı"] = Topla(grupSatirlari, "Kdv Tutarı");
            toplam["Genel Tutar"] = Topla(grupSatirlari, "Genel Tutar");
            sonuc.Rows.Add(toplam);
            grupSatirlari.Clear();
        }

        foreach (DataRow row in ham.Rows)
        {
            string cariKodu = row["Cari Kodu"] == DBNull.Value ? "" : Convert.ToString(row["Cari Kodu"])!;
            // Closes the previous group before this row is added, so the row starts the new group
            // instead of being counted in the old one.
            if (oncekiCari != null && !string.Equals(oncekiCari, cariKodu, StringComparison.OrdinalIgnoreCase))
                GruplariKapat();

            oncekiCari = cariKodu;
            grupSatirlari.Add(row);
        }

        // The loop closes a group only when the code changes, so the last customer's rows are
        // still buffered here and need this final flush.
        GruplariKapat();
        return sonuc;
    }

    /// <summary>
    /// Sums a column as decimal, skipping DBNull and null cells; if every cell is skipped the
    /// result is 0.
    /// </summary>
    private static decimal Topla(List<DataRow> satirlar, string kolon)
    {
        decimal toplam = 0;
        foreach (var satir in satirlar)
            if (satir[kolon] != DBNull.Value && satir[kolon] != null)
            {
                try
                {
                    toplam += Convert.ToDecimal(satir[kolon]);
                }
                catch
                {
                }
            }

        return toplam;
    }

    /// <summary>
    /// One row per customer and material, with quantity in base unit, cases (Koli) and kilograms,
    /// plus gross, discount, net, VAT and grand totals, ordered by customer then material code.
    /// </summary>
    internal static SqlCommand DetayKomutOlustur(NostaljikRaporFiltreDegerleri filtre, string? sirketKodu)
    {
        string belgeTurleri = BelgeTuruSql(filtre);
        var sql = new StringBuilder();

        // Every measure is multiplied by GirisCikisKodu and then by -1, so AnaMiktari 5 with
        // GirisCikisKodu -1 adds 5, while GirisCikisKodu 1 subtracts 5. Satış Koli divides by
        // Brm2Carpan and is 0 when that is null or zero; for example, 24 with a multiplier of 12
        // gives 2. In the CROSS APPLY, Turu at most 10 reads the header from Belgeler and above 10
        // from MalzemeFisleri, so only one branch can match a line.
        sql.AppendLine(@"
SELECT
    c.Kodu AS [Cari Kodu],
    c.Adi AS [Cari Unvanı],
    ISNULL(cb.Adi, '') AS [Cari Bölge],
    ISNULL(cab.Adi, '') AS [Cari Alt Bölge],
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Satış Adet],
    CAST(SUM(
        CASE WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
             ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 / NULLIF(m.Brm2Carpan, 0)
        END) AS decimal(18,4)) AS [Satış Koli],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 * ISNULL(m.Brm1NetKg, 0)) AS decimal(18,4)) AS [Satış Kg],
    CAST(SUM(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Brüt Tutar],
    CAST(SUM(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [İsk Tutar],
    CAST(SUM(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Net Tutar],
    CAST(SUM(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Kdv Tutarı],
    CAST(SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Genel Tutar],
    ISNULL(c.GrupKodu, '') AS [Cari Grup Kodu],
    ISNULL(cg.Adi, '') AS [Cari Grup Adı]
FROM BelgeDetaylari bd
CROSS APPLY (
    SELECT
        bel.BelgeId,
        bel.Tarih,
        bel.No,
        bel.CariId,
        bel.PlasiyerId,
        bel.Durumu,
        bel.Aciklama
    FROM Belgeler bel
    WHERE ISNULL(bd.Turu, 0) <= 10
      AND bel.BelgeId = bd.BelgeId
    UNION ALL
    SELECT
        mf.Id,
        mf.Tarih,
        mf.No,
        mf.CariId,
        mf.PlasiyerId,
        mf.Durumu,
        mf.Aciklama
    FROM MalzemeFisleri mf
    WHERE ISNULL(bd.Turu, 0) > 10
      AND mf.Id = bd.BelgeId
) b
INNER JOIN Cariler c ON c.CariId = b.CariId
INNER JOIN Malzemeler m ON m.MalzemeId = bd.MalzemeId
LEFT JOIN CariBolgeTanimlari cb ON cb.BolgeKodu = c.BolgeKodu AND cb.SirketKodu = @SirketKodu
LEFT JOIN CariAltBolgeTanimlari cab ON cab.AltBolgeKodu = c.AltBolgeKodu AND cab.SirketKodu = @SirketKodu
LEFT JOIN CariGruplari cg ON cg.GrupKodu = c.GrupKodu AND cg.SirketKodu = @SirketKodu
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + belgeTurleri + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        // Must come after the WHERE block and before GROUP BY, because every clause it adds begins
        // with AND.
        FiltreKosullariEkle(sql, filtre);

        // HAVING drops customer-material pairs whose signed quantity and signed grand total both
        // sum to zero. A pair with quantity 0 but a nonzero amount is kept.
        sql.AppendLine(@"
GROUP BY c.Kodu, c.Adi, ISNULL(cb.Adi, ''), ISNULL(cab.Adi, ''), m.Kodu, m.Adi, ISNULL(c.GrupKodu, ''), ISNULL(cg.Adi, '')
HAVING SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) <> 0
    OR SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) <> 0
ORDER BY c.Kodu, m.Kodu");

        return NostalgicSqlParameters.Bind(sql.ToString(), filtre, sirketKodu);
    }

    /// <summary>
    /// Same measures and filters as the detail query, grouped by customer only. Two text columns
    /// describing the material filters take the place of material code and name.
    /// </summary>
    internal static SqlCommand OzetKomutOlustur(NostaljikRaporFiltreDegerleri filtre, string? sirketKodu)
    {
        string belgeTurleri = BelgeTuruSql(filtre);
        string malzemeKodFiltre = MalzemeKodFiltreMetni(filtre);
        string malzemeDiger = MalzemeDigerFiltreMetni(filtre);

        var sql = new StringBuilder();

        sql.AppendLine(@"
SELECT
    c.Kodu AS [Cari Kodu],
    c.Adi AS [Cari Unvanı],
    ISNULL(cb.Adi, '') AS [Cari Bölge],
    ISNULL(cab.Adi, '') AS [Cari Alt Bölge],
    @MalzemeKodFiltre AS [Malzeme Kod Filtresi],
    @MalzemeDigerFiltre AS [Malzeme Diğer Filtreler],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Satış Adet],
    CAST(SUM(
        CASE WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
             ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 / NULLIF(m.Brm2Carpan, 0)
        END) AS decimal(18,4)) AS [Satış Koli],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 * ISNULL(m.Brm1NetKg, 0)) AS decimal(18,4)) AS [Satış Kg],
    CAST(SUM(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Brüt Tutar],
    CAST(SUM(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [İsk Tutar],
    CAST(SUM(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Net Tutar],
    CAST(SUM(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Kdv Tutarı],
    CAST(SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Genel Tutar],
    ISNULL(c.GrupKodu, '') AS [Cari Grup Kodu],
    ISNULL(cg.Adi, '') AS [Cari Grup Adı]
FROM BelgeDetaylari bd
CROSS APPLY (
    SELECT
        bel.BelgeId,
        bel.Tarih,
        bel.No,
        bel.CariId,
        bel.PlasiyerId,
        bel.Durumu,
        bel.Aciklama
    FROM Belgeler bel
    WHERE ISNULL(bd.Turu, 0) <= 10
      AND bel.BelgeId = bd.BelgeId
    UNION ALL
    SELECT
        mf.Id,
        mf.Tarih,
        mf.No,
        mf.CariId,
        mf.PlasiyerId,
        mf.Durumu,
        mf.Aciklama
    FROM MalzemeFisleri mf
    WHERE ISNULL(bd.Turu, 0) > 10
      AND mf.Id = bd.BelgeId
) b
INNER JOIN Cariler c ON c.CariId = b.CariId
INNER JOIN Malzemeler m ON m.MalzemeId = bd.MalzemeId
LEFT JOIN CariBolgeTanimlari cb ON cb.BolgeKodu = c.BolgeKodu AND cb.SirketKodu = @SirketKodu
LEFT JOIN CariAltBolgeTanimlari cab ON cab.AltBolgeKodu = c.AltBolgeKodu AND cab.SirketKodu = @SirketKodu
LEFT JOIN CariGruplari cg ON cg.GrupKodu = c.GrupKodu AND cg.SirketKodu = @SirketKodu
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + belgeTurleri + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        FiltreKosullariEkle(sql, filtre);

        // Material columns are absent from GROUP BY, so all of a customer's materials fold into
        // one row.
        sql.AppendLine(@"
GROUP BY c.Kodu, c.Adi, ISNULL(cb.Adi, ''), ISNULL(cab.Adi, ''), ISNULL(c.GrupKodu, ''), ISNULL(cg.Adi, '')
HAVING SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) <> 0
    OR SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) <> 0
ORDER BY c.Kodu");

        var cmd = NostalgicSqlParameters.Bind(sql.ToString(), filtre, sirketKodu);
        // These two placeholders appear only in the summary SQL, so they are added to the command
        // after Bind returns it.
        cmd.Parameters.Add("@MalzemeKodFiltre", SqlDbType.VarChar).Value = malzemeKodFiltre;
        cmd.Parameters.Add("@MalzemeDigerFiltre", SqlDbType.VarChar).Value = malzemeDiger;
        return cmd;
    }

    /// <summary>
    /// Display text for the material-code range: "A1" and empty give "Kod Aralığı :(A1-)", and two
    /// null or empty bounds give "Kod Aralığı :(-)".
    /// </summary>
    private static string MalzemeKodFiltreMetni(NostaljikRaporFiltreDegerleri f)
    {
        string bas = (f.MalzemeKodBaslangic ?? "").Trim();
        string bit = (f.MalzemeKodBitis ?? "").Trim();
        if (string.IsNullOrEmpty(bas) && string.IsNullOrEmpty(bit))
            return "Kod Aralığı :(-)";
        return "Kod Aralığı :(" + bas + "-" + bit + ")";
    }

    private static string MalzemeDigerFiltreMetni(NostaljikRaporFiltreDegerleri f)
    {
        // A blank value shows as "-"; with no category and group "G1" the text is "Özel Kod Ara
        // :(-) Grup Kod Ara :(G1)".
        string ozel = string.IsNullOrWhiteSpace(f.KategoriKodu) ? "-" : f.KategoriKodu.Trim();
        string grup = string.IsNullOrWhiteSpace(f.GrupKodu) ? "-" : f.GrupKodu.Trim();
        return "Özel Kod Ara :(" + ozel + ") Grup Kod Ara :(" + grup + ")";
    }

    /// <summary>
    /// Appends one AND condition per filled filter value. Null, empty or whitespace strings add
    /// nothing, which leaves that side of a range open.
    /// </summary>
    private static void FiltreKosullariEkle(StringBuilder sql, NostaljikRaporFiltreDegerleri filtre)
    {
        if (filtre.AktifMalzemeler)
            sql.AppendLine("  AND ISNULL(m.Aktif, 0) = 1");

        if (!string.IsNullOrWhiteSpace(filtre.CariKodBaslangic))
            sql.AppendLine("  AND c.Kodu >= @CariKodBas");
        if (!string.IsNullOrWhiteSpace(filtre.CariKodBitis))
            sql.AppendLine("  AND c.Kodu <= @CariKodBit");

        if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBaslangic))
            sql.AppendLine("  AND m.Kodu >= @MalzemeKodBas");
        if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBitis))
            sql.AppendLine("  AND m.Kodu <= @MalzemeKodBit");

        if (!string.IsNullOrWhiteSpace(filtre.KategoriKodu))
            sql.AppendLine("  AND m.Kategorikodu = @KategoriKodu");
        if (!string.IsNullOrWhiteSpace(filtre.AltKategoriKodu))
            sql.AppendLine("  AND m.AltKategorikodu = @AltKategoriKodu");

        if (!string.IsNullOrWhiteSpace(filtre.GrupKodu))
            sql.AppendLine("  AND m.GrupKodu = @GrupKodu");

        // IN lists are emitted only for non-empty collections, since SQL Server rejects an empty
        // IN (). The placeholders come from InListeOlustur, built from the list's count and a
        // prefix that differs for each list.
        if (filtre.AmbarKodlari is { Count: > 0 })
        {
            string ambarListesi = NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb");
            sql.AppendLine("  AND bd.AmbarKodu IN (" + ambarListesi + ")");
        }

        if (filtre.CariPlasiyerIdListesi is { Count: > 0 })
        {
            string plasiyerListesi = NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl");
            sql.AppendLine("  AND c.PlasiyerId IN (" + plasiyerListesi + ")");
        }

        if (filtre.BelgePlasiyerIdListesi is { Count: > 0 })
        {
            string bPlasiyerListesi = NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl");
            sql.AppendLine("  AND b.PlasiyerId IN (" + bPlasiyerListesi + ")");
        }
    }

    /// <summary>
    /// A non-empty list becomes comma-separated text, for example [8, 3] gives "8, 3". A null or
    /// empty list falls back to VarsayilanSatisTurleri.
    /// </summary>
    private static string BelgeTuruSql(NostaljikRaporFiltreDegerleri filtre)
    {
        if (filtre.BelgeTuruListesi is { Count: > 0 })
            return string.Join(", ", filtre.BelgeTuruListesi);
        return VarsayilanSatisTurleri;
    }
}
