/*
 * Builds a parameterized SQL Server command that totals sales per material over a date range. Each
 * BelgeDetaylari row is matched to its header in Belgeler or in MalzemeFisleri, then joined to its
 * customer and material, and its amounts are summed with the sign flipped by GirisCikisKodu.
 * KomutOlustur appends the fixed base query, then one line per filter that is set, then grouping
 * and ordering. It passes the finished text, the filter and the company code to
 * NostalgicSqlParameters.Bind and returns that call's result.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic;

internal static class NostaljikMalzemeAyrintiliSatisSql
{
    /// <summary>
    /// Document types used when the filter names none; they are written into the IN list as literal
    /// text, not as parameters.
    /// </summary>
    private const string VarsayilanSatisTurleri = "8, 3, 7, 9, 18, 13";

    /// <summary>
    /// A null filter throws ArgumentNullException; sirketKodu is passed on to Bind without any
    /// check here.
    /// </summary>
    public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
    {
        if (filtre == null) throw new System.ArgumentNullException(nameof(filtre));

        var satisTurleri = BelgeTuruSql(filtre);
        var sb = new StringBuilder();

        // Multiplying by GirisCikisKodu * -1 turns outgoing lines into positive sales: 5 units
        // with code -1 add 5, and a return of 5 with code 1 adds -5. Koli divides by Brm2Carpan
        // and gives 0 when it is zero or null, so 24 units with Brm2Carpan 12 give 2. Within CROSS
        // APPLY only one UNION branch can apply to a row, because Turu <= 10 reads Belgeler and
        // Turu > 10 reads MalzemeFisleri. A null Turu counts as 0, and a row with no matching
        // header drops out.
        sb.AppendLine(@"
SELECT
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Satış Adedi],
    CAST(
        SUM(
            CASE
                WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
                ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 / NULLIF(m.Brm2Carpan, 0)
            END
        ) AS decimal(18,4)
    ) AS [Satış Koli],
    CAST(SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 * ISNULL(m.Brm1NetKg, 0)) AS decimal(18,4)) AS [Satış Kg],
    CAST(SUM(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Brüt Tutar],
    CAST(SUM(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [İskonto Tutarı],
    CAST(SUM(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Net Tutar],
    CAST(SUM(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Kdv Tutarı],
    CAST(SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS decimal(18,4)) AS [Genel Tutar]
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
  AND bd.Turu IN (" + satisTurleri + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        // Each condition is added only when its filter value is set, and its placeholder name has
        // to match a parameter that Bind adds for the same filter.
        if (filtre.AktifMalzemeler)
            sb.AppendLine("  AND ISNULL(m.Aktif, 0) = 1");
        if (!string.IsNullOrWhiteSpace(filtre.CariKodBaslangic))
            sb.AppendLine("  AND c.Kodu >= @CariKodBas");
        if (!string.IsNullOrWhiteSpace(filtre.CariKodBitis))
            sb.AppendLine("  AND c.Kodu <= @CariKodBit");
        if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBaslangic))
            sb.AppendLine("  AND m.Kodu >= @MalzemeKodBas");
        if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBitis))
            sb.AppendLine("  AND m.Kodu <= @MalzemeKodBit");
        if (!string.IsNullOrWhiteSpace(filtre.KategoriKodu))
            sb.AppendLine("  AND m.Kategorikodu = @KategoriKodu");
        if (!string.IsNullOrWhiteSpace(filtre.AltKategoriKodu))
            sb.AppendLine("  AND m.AltKategorikodu = @AltKategoriKodu");
        if (!string.IsNullOrWhiteSpace(filtre.GrupKodu))
            sb.AppendLine("  AND m.GrupKodu = @GrupKodu");
        // InListeOlustur receives the list count and a separate prefix for each list, so the
        // warehouse and the two salesperson lists get distinct placeholders.
        if (filtre.AmbarKodlari != null && filtre.AmbarKodlari.Count > 0)
            sb.AppendLine("  AND bd.AmbarKodu IN (" + NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb") + ")");
        if (filtre.CariPlasiyerIdListesi != null && filtre.CariPlasiyerIdListesi.Count > 0)
            sb.AppendLine("  AND c.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl") + ")");
        if (filtre.BelgePlasiyerIdListesi != null && filtre.BelgePlasiyerIdListesi.Count > 0)
            sb.AppendLine("  AND b.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl") + ")");

        // HAVING drops materials whose quantity and general total both net to zero, such as a sale
        // of 5 fully offset by a return of 5.
        sb.AppendLine(@"
GROUP BY m.MalzemeId, m.Kodu, m.Adi
HAVING SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) <> 0
    OR SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) <> 0
ORDER BY m.Kodu");

        return NostalgicSqlParameters.Bind(sb.ToString(), filtre, sirketKodu);
    }

    /// <summary>
    /// Joins the filter's types with ", " so that [8, 3] becomes "8, 3". A null or empty list falls
    /// back to VarsayilanSatisTurleri, so the IN clause is never empty.
    /// </summary>
    private static string BelgeTuruSql(NostaljikRaporFiltreDegerleri filtre)
    {
        if (filtre.BelgeTuruListesi != null && filtre.BelgeTuruListesi.Count > 0)
            return string.Join(", ", filtre.BelgeTuruListesi);
        return VarsayilanSatisTurleri;
    }
}
