/*
 * Builds SQL Server commands for a report that sums document detail lines by account and material,
 * or by account only, and post-processes detail results into a table with subtotals.
 * DetayKomutOlustur and OzetKomutOlustur share one FROM/WHERE skeleton. Both get the document-type
 * list from BelgeTuruSql and append optional conditions through FiltreKosullariEkle before their
 * own GROUP BY. Every quantity and amount is multiplied by GirisCikisKodu before summing, so each
 * line adds or subtracts according to that code. DetayVeAraToplamTablo takes a table with the
 * detail query's column names and adds a "Toplamlar" row after each run of equal account codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic;

internal static class NostaljikCariAyrintiliAlimSql
{
    /// <summary>
    /// Report-type values; TurAdi returns "Özet" only for TurOzet, and "Detaylı" for TurDetayli or
    /// any other number.
    /// </summary>
    public const int TurDetayli = 1;
    public const int TurOzet = 2;

    /// <summary>
    /// Inlined as text into the IN clause whenever the filter supplies no document types.
    /// </summary>
    private const string VarsayilanAlisTurleri = "1, 2, 6, 11, 16";

    public static string TurAdi(int tur) => tur == TurOzet ? "Özet" : "Detaylı";

    /// <summary>
    /// Groups only consecutive rows, so ham must already be ordered by "Cari Kodu", as the detail
    /// query's ORDER BY c.Kodu does. For codes A, A, B the output is A, A, A-total, B, B-total; a
    /// code split into two separate runs would get two totals.
    /// </summary>
    internal static DataTable DetayVeAraToplamTablo(DataTable ham)
    {
        // Clone copies the columns but no rows, so empty input returns an empty table with the
        // same schema.
        var sonuc = ham.Clone();
        if (ham.Rows.Count == 0)
            return sonuc;

        string? oncekiCariKodu = null;
        var grupSatirlari = new List<DataRow>();

        // Flushes the buffered group: copies its rows, then adds one total row and empties the
        // buffer. Column names must match the detail query, or the indexers throw.
        void AraToplamEkle()
        {
            if (grupSatirlari.Count == 0)
                return;
            foreach (var s in grupSatirlari)
                sonuc.ImportRow(s);

            var t = sonuc.NewRow();
            t["Cari Kodu"] = grupSatirlari[0]["Cari Kodu"];
            t["Cari Unvanı"] = grupSatirlari[0]["Cari Unvanı"];
            t["Malzeme Kodu"] = DBNull.Value;
            // The total row is recognisable only by this description and a null material code.
            t["Malzeme Açıklaması"] = "Toplamlar";
            t["Alım Adet"] = Topla(grupSatirlari, "Alım Adet");
            t["Alım Koli"] = Topla(grupSatirlari, "Alım Koli");
            t["Brüt Tutar"] = Topla(grupSatirlari, "Brüt Tutar");
            t["İsk Tutar"] = Topla(grupSatirlari, "İsk Tutar");
            t["Net Tutar"] = Topla(grupSatirlari, "Net Tutar");
            t["Kdv Tutarı"] = Topla(grupSatirlari, "Kdv Tutarı");
            t["Genel Tutar"] = Topla(grupSatirlari, "Genel Tutar");
            sonuc.Rows.Add(t);
            grupSatirlari.Clear();
        }

        foreach (DataRow satir in ham.Rows)
        {
            // A DBNull code becomes "", so null and empty codes fall into the same group.
            var cariKodu = satir["Cari Kodu"] == DBNull.Value ? "" : Convert.ToString(satir["Cari Kodu"])!;
            // oncekiCariKodu is null only before the first row, so the first row never flushes.
            // Codes differing only in case, such as "a1" and "A1", stay in one group.
            if (oncekiCariKodu != null &&
                !string.Equals(oncekiCariKodu, cariKodu, StringComparison.OrdinalIgnoreCase))
                AraToplamEkle();

            oncekiCariKodu = cariKodu;
            grupSatirlari.Add(satir);
        }

        // The loop flushes only on a change of code, so the last group is flushed here.
        AraToplamEkle();
        return sonuc;
    }

    /// <summary>
    /// Skips null and DBNull cells, and swallows conversion failures, so a non-numeric cell adds 0
    /// instead of throwing.
    /// </summary>
    private static decimal Topla(List<DataRow> satirlar, string kolon)
    {
        decimal toplam = 0;
        foreach (var satir in satirlar)
        {
            if (satir[kolon] == DBNull.Value || satir[kolon] == null)
                continue;
            try { toplam += Convert.ToDecimal(satir[kolon]); }
            catch { }
        }

        return toplam;
    }

    /// <summary>
    /// Detail command: one row per account and material pair, ordered by account code and then
    /// material code.
    /// </summary>
    internal static SqlCommand DetayKomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
    {
        // The joined type list goes into the SQL text itself, not into a parameter.
        var turListesi = BelgeTuruSql(filtre);

        var sql = new StringBuilder();
        // CROSS APPLY takes the header from Belgeler when Turu is 10 or less, otherwise from
        // MalzemeFisleri. The two WHERE conditions exclude each other, so at most one branch
        // matches per line. Alım Koli divides the signed quantity by Brm2Carpan and yields 0 when
        // that is null or zero.
        sql.AppendLine(@"
SELECT
    c.Kodu AS [Cari Kodu],
    c.Adi AS [Cari Unvanı],
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Alım Adet],
    CAST(SUM(
        CASE WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
             ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) / NULLIF(m.Brm2Carpan, 0)
        END) AS decimal(18,4)) AS [Alım Koli],
    CAST(SUM(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Brüt Tutar],
    CAST(SUM(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [İsk Tutar],
    CAST(SUM(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Net Tutar],
    CAST(SUM(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Kdv Tutarı],
    CAST(SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Genel Tutar],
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
LEFT JOIN CariGruplari cg ON cg.GrupKodu = c.GrupKodu AND cg.SirketKodu = @SirketKodu
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + turListesi + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        // Appended before GROUP BY, so every added "AND" line becomes part of the WHERE clause.
        FiltreKosullariEkle(sql, filtre);

        // HAVING drops groups whose signed quantity and signed general amount both net to zero.
        // For example, 5 units bought and 5 returned at equal amounts leave no row.
        sql.AppendLine(@"
GROUP BY c.Kodu, c.Adi, m.Kodu, m.Adi, ISNULL(c.GrupKodu, ''), ISNULL(cg.Adi, '')
HAVING SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0)) <> 0
    OR SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0)) <> 0
ORDER BY c.Kodu, m.Kodu");

        // Every parameter named in the text (@SirketKodu, the dates, the range and list
        // placeholders) has to be supplied by Bind under exactly these names.
        return NostalgicSqlParameters.Bind(sql.ToString(), filtre, sirketKodu);
    }

    /// <summary>
    /// Summary command: the same filters, grouped by account only. The material columns are
    /// replaced by two text columns describing the material filter, which are the same on every
    /// row.
    /// </summary>
    internal static SqlCommand OzetKomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
    {
        var turListesi = BelgeTuruSql(filtre);
        var malzemeKodFiltre = MalzemeKodFiltreMetni(filtre);
        var malzemeDigerFiltre = MalzemeDigerFiltreMetni(filtre);

        var sql = new StringBuilder();
        sql.AppendLine(@"
SELECT
    c.Kodu AS [Cari Kodu],
    c.Adi AS [Cari Unvanı],
    @MalzemeKodFiltre AS [Malzeme Kod Filtresi],
    @MalzemeDigerFiltre AS [Malzeme Diğer Filtreler],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Alım Adet],
    CAST(SUM(
        CASE WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
             ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) / NULLIF(m.Brm2Carpan, 0)
        END) AS decimal(18,4)) AS [Alım Koli],
    CAST(SUM(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Brüt Tutar],
    CAST(SUM(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [İsk Tutar],
    CAST(SUM(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Net Tutar],
    CAST(SUM(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Kdv Tutarı],
    CAST(SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS decimal(18,4)) AS [Genel Tutar],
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
LEFT JOIN CariGruplari cg ON cg.GrupKodu = c.GrupKodu AND cg.SirketKodu = @SirketKodu
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + turListesi + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        FiltreKosullariEkle(sql, filtre);

        sql.AppendLine(@"
GROUP BY c.Kodu, c.Adi, ISNULL(c.GrupKodu, ''), ISNULL(cg.Adi, '')
HAVING SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0)) <> 0
    OR SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0)) <> 0
ORDER BY c.Kodu");

        // The two description parameters are used only in this query, so they are added here after
        // Bind.
        var cmd = NostalgicSqlParameters.Bind(sql.ToString(), filtre, sirketKodu);
        cmd.Parameters.Add("@MalzemeKodFiltre", SqlDbType.VarChar).Value = malzemeKodFiltre;
        cmd.Parameters.Add("@MalzemeDigerFiltre", SqlDbType.VarChar).Value = malzemeDigerFiltre;
        return cmd;
    }

    /// <summary>
    /// Example: start "A01" and end "" give "Kod Aralığı :(A01-)". Only when both are empty after
    /// trimming is the text "(-)".
    /// </summary>
    private static string MalzemeKodFiltreMetni(NostaljikRaporFiltreDegerleri f)
    {
        var bas = (f.MalzemeKodBaslangic ?? "").Trim();
        var bit = (f.MalzemeKodBitis ?? "").Trim();
        if (string.IsNullOrEmpty(bas) && string.IsNullOrEmpty(bit))
            return "Kod Aralığı :(-)";
        return $"Kod Aralığı :({bas}-{bit})";
    }

    /// <summary>
    /// Null, empty or whitespace-only codes are shown as "-", for example "Özel Kod Ara :(-) Grup
    /// Kod Ara :(G1)".
    /// </summary>
    private static string MalzemeDigerFiltreMetni(NostaljikRaporFiltreDegerleri f)
    {
        var kat = string.IsNullOrWhiteSpace(f.KategoriKodu) ? "-" : f.KategoriKodu!.Trim();
        var grp = string.IsNullOrWhiteSpace(f.GrupKodu) ? "-" : f.GrupKodu!.Trim();
        return $"Özel Kod Ara :({kat}) Grup Kod Ara :({grp})";
    }

    /// <summary>
    /// Adds each condition only when its filter value is present. Whitespace-only strings count as
    /// absent, matching the description texts.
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

        // A null or empty list adds nothing. Otherwise the placeholder list is built from the list
        // count and a prefix, and Bind must create parameters with that same prefix.
        if (filtre.AmbarKodlari is { Count: > 0 })
            sql.AppendLine("  AND bd.AmbarKodu IN (" + NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb") + ")");

        if (filtre.CariPlasiyerIdListesi is { Count: > 0 })
            sql.AppendLine("  AND c.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl") + ")");

        if (filtre.BelgePlasiyerIdListesi is { Count: > 0 })
            sql.AppendLine("  AND b.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl") + ")");
    }

    /// <summary>
    /// A list such as [1, 6] becomes "1, 6". A null or empty list falls back to the default
    /// purchase types.
    /// </summary>
    private static string BelgeTuruSql(NostaljikRaporFiltreDegerleri filtre)
    {
        if (filtre.BelgeTuruListesi is { Count: > 0 })
            return string.Join(", ", filtre.BelgeTuruListesi);
        return VarsayilanAlisTurleri;
    }
}
