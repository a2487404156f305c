/*
 * Builds the purchase-movements query, which returns one row per document line with account,
 * document, material and amount columns for one company and date range. KomutOlustur first writes
 * a fixed SELECT whose document-type list comes from BelgeTuruSql. It then appends a WHERE clause
 * for each filter that is set and adds the ordering. Finally it passes the text to
 * NostalgicSqlParameters.Bind, which tests the filters with the same conditions, so every
 * placeholder in the text gets a bound value.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic;

/// <summary>
/// Alım satırları SQL'i.
/// </summary>
internal static class NostaljikAlisHareketleriSql
{
    /// <summary>
    /// Used when the filter names no document types. The SELECT labels codes 6 and 16 as İADE.
    /// </summary>
    private const string VarsayilanAlisTurleri = "1, 2, 6, 11, 16";

    public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
    {
        if (filtre is null)
            throw new ArgumentNullException(nameof(filtre));

        var belgeTuru = BelgeTuruSql(filtre);

        var sb = new System.Text.StringBuilder();
        // The CROSS APPLY takes header fields from Belgeler when Turu is 10 or less, including a
        // null Turu, and from MalzemeFisleri when it is above 10. Only one branch can match a
        // line, and a line with no matching header is dropped. Amounts are multiplied by
        // GirisCikisKodu, so a null code yields 0. Koli is NULL when Brm2Carpan is 0 or null; for
        // example, AnaMiktari 24 with code 1 and Brm2Carpan 12 gives Koli 2. A null Durumu counts
        // as 0, and a null RaporlardaGizle keeps the material.
        sb.AppendLine(@"
SELECT
    c.Kodu AS [Cari Kodu],
    c.Adi AS [Cari Unvanı],
    ISNULL(cg.Adi, '') AS [Ticari İşlem Grubu],
    ISNULL(bp.Adi, '') AS [Satış Temsilcisi],
    CASE WHEN bd.Turu IN (6, 16) THEN N'İADE' ELSE N'ALIM' END AS [Fatura Türü],
    b.Tarih AS [Fatura Tarihi],
    b.No AS [Fatura No],
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) AS decimal(18,4)) AS [Adet],
    CAST(
        CASE
            WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN NULL
            ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) / NULLIF(m.Brm2Carpan, 0)
        END AS decimal(18,4)
    ) AS [Koli],
    CAST(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0) AS decimal(18,4)) AS [Brüt],
    CAST(ISNULL(bd.Isk1, 0) AS decimal(18,4)) AS [İsk 1],
    CAST(ISNULL(bd.Isk2, 0) AS decimal(18,4)) AS [İsk 2],
    CAST(ISNULL(bd.Isk3, 0) AS decimal(18,4)) AS [İsk 3],
    CAST(ISNULL(bd.Isk4, 0) AS decimal(18,4)) AS [İsk 4],
    CAST(ISNULL(bd.Isk5, 0) AS decimal(18,4)) AS [İsk 5],
    CAST(ISNULL(bd.Isk6, 0) AS decimal(18,4)) AS [İsk 6],
    CAST(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0) AS decimal(18,4)) AS [İsk Tutarı],
    CAST(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) AS decimal(18,4)) AS [Net Tutar],
    CAST(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0) AS decimal(18,4)) AS [Kdv],
    CAST(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) AS decimal(18,4)) AS [Genel Tutar],
    ISNULL(c.GrupKodu, '') AS [Cari Grup Kodu],
    ISNULL(cg.Adi, '') AS [Cari Grup Adı],
    ISNULL(b.Aciklama, '') AS [Fatura Açıklaması]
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
LEFT JOIN Plasiyer bp ON bp.PlasiyerId = b.PlasiyerId
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + belgeTuru + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        // Each optional clause is added under the same test Bind uses for its parameter.
        // AktifMalzemeler needs no parameter.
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
        // An empty or null list adds no clause, which means no restriction rather than no rows.
        if (filtre.AmbarKodlari is { Count: > 0 })
            sb.AppendLine("  AND bd.AmbarKodu IN (" + NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb") + ")");
        // Matches the account's own PlasiyerId, whereas the next clause matches the PlasiyerId on
        // the document header.
        if (filtre.CariPlasiyerIdListesi is { Count: > 0 })
            sb.AppendLine("  AND c.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl") + ")");
        if (filtre.BelgePlasiyerIdListesi is { Count: > 0 })
            sb.AppendLine("  AND b.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl") + ")");

        sb.AppendLine("ORDER BY b.Tarih, b.No, m.Kodu");

        return NostalgicSqlParameters.Bind(sb.ToString(), filtre, sirketKodu);
    }

    /// <summary>
    /// Joins the caller's types with commas, so a list holding 1 and 2 becomes "1, 2". A null or
    /// empty list falls back to VarsayilanAlisTurleri.
    /// </summary>
    private static string BelgeTuruSql(NostaljikRaporFiltreDegerleri filtre)
    {
        if (filtre.BelgeTuruListesi != null && filtre.BelgeTuruListesi.Count > 0)
            return string.Join(", ", filtre.BelgeTuruListesi);

        return VarsayilanAlisTurleri;
    }
}
