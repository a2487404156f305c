/*
 * Builds a SQL Server command that totals one chosen measure per material across twelve
 * calendar-month columns plus an overall total. KomutOlustur normalises the requested measure and
 * picks its SQL expression. It splices that same expression into the total, every month column and
 * the HAVING clause. It then appends the same filter conditions, in the same order, as the
 * customer report's filter builder, and passes the text to NostalgicSqlParameters.Bind.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Text;

namespace BrivoVel.Server.Nostalgic;

/// <summary>
/// Malzeme kodu + açıklaması; 1–12 ay sütunlarında seçilen değer türüne göre toplam.
/// </summary>
internal static class NostaljikMalzemeAyDagilimSql
{
    public const int TurBrm1 = 1;
    public const int TurBrm2 = 2;
    public const int TurNetCiro = 3;

    /// <summary>
    /// Codes 8, 3, 7 and 9 resolve headers from Belgeler and 18 and 13 from MalzemeFisleri, through
    /// the Turu &lt;= 10 split.
    /// </summary>
    private const string VarsayilanSatisTurleri = "8, 3, 7, 9, 18, 13";

    /// <summary>
    /// Values other than 2 and 3 fall to "1.Brm Miktar", which matches how KomutOlustur normalises
    /// them.
    /// </summary>
    public static string TurAdi(int tur) =>
        tur switch
        {
            TurBrm2 => "2.Brm Miktar",
            TurNetCiro => "Net KDV Hariç Ciro",
            _ => "1.Brm Miktar"
        };

    public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string? sirketKodu)
    {
        if (filtre == null)
            throw new ArgumentNullException(nameof(filtre));

        // Any code other than TurBrm2 or TurNetCiro, such as 0 or 7, is treated as TurBrm1.
        int tur = filtre.SatisDegerTuru;
        if (tur != TurBrm2 && tur != TurNetCiro)
            tur = TurBrm1;

        // Each expression flips the sign with GirisCikisKodu * -1, so AnaMiktari 10 with
        // GirisCikisKodu -1 counts as 10. The second-unit form divides by Brm2Carpan and yields 0
        // when that is null or zero.
        string miktarIfadesi;
        if (tur == TurBrm2)
        {
            miktarIfadesi = @"CASE
                    WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
                    ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 / NULLIF(m.Brm2Carpan, 0)
                END";
        }
        else if (tur == TurNetCiro)
        {
            miktarIfadesi = @"ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1";
        }
        else
        {
            miktarIfadesi = @"ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1";
        }

        string belgeTurleri = BelgeTuruSql(filtre);
        var sql = new StringBuilder();

        // Months are bucketed by MONTH(b.Tarih) alone, so a date range spanning two years puts
        // both Januaries into OCAK. Toplam equals the sum of the twelve month columns.
        sql.AppendLine(@"
SELECT
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(SUM(" + miktarIfadesi + @") AS decimal(18,4)) AS [Toplam],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 1  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [OCAK],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 2  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [ŞUBAT],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 3  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [MART],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 4  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [NİSAN],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 5  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [MAYIS],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 6  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [HAZİRAN],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 7  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [TEMMUZ],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 8  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [AĞUSTOS],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 9  THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [EYLÜL],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 10 THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [EKİM],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 11 THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [KASIM],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 12 THEN " + miktarIfadesi + @" ELSE 0 END) AS decimal(18,4)) AS [ARALIK]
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
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + belgeTurleri + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        // Each clause starts with AND, so this block must stay between the WHERE text and GROUP
        // BY.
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

        // IN lists are added only for non-empty collections, because an empty IN () is invalid
        // SQL.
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

        // Grouping includes MalzemeId, so two materials sharing a code stay on separate rows.
        // HAVING tests only the overall total: +5 in January and -5 in March total 0, and that
        // material is dropped despite nonzero months.
        sql.AppendLine(@"
GROUP BY m.MalzemeId, m.Kodu, m.Adi
HAVING SUM(" + miktarIfadesi + @") <> 0
ORDER BY m.Kodu");

        return NostalgicSqlParameters.Bind(sql.ToString(), filtre, sirketKodu);
    }

    /// <summary>
    /// A non-empty list becomes comma-separated text, and a null or empty list uses
    /// VarsayilanSatisTurleri.
    /// </summary>
    private static string BelgeTuruSql(NostaljikRaporFiltreDegerleri filtre)
    {
        if (filtre.BelgeTuruListesi is { Count: > 0 })
            return string.Join(", ", filtre.BelgeTuruListesi);
        return VarsayilanSatisTurleri;
    }
}
