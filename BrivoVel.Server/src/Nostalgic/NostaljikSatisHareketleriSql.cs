/*
 * Builds the SqlCommand for a sales-movement report, with one row for each document line carrying
 * customer, region, rep, item, quantity and amount columns. KomutOlustur begins with a fixed
 * SELECT and splices in the type list from BelgeTuruSql. It then appends one AND condition for
 * each filled filter field, adds the ORDER BY, and passes the text, filter and company code to
 * NostalgicSqlParameters.Bind.
 */
using System;
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic
{
    /// <summary>
    /// [WEB-NOSTALJİK] Satış Hareketleri raporu — SQL (Native).
    /// </summary>
    internal static class NostaljikSatisHareketleriSql
    {
        /// <summary>
        /// Used for the bd.Turu IN list when the filter names no types. It includes 3 and 13, which
        /// the SELECT labels İADE, so returns appear beside sales by default.
        /// </summary>
        private const string VarsayilanSatisTurleri = "8, 3, 7, 9, 18, 13";

        /// <summary>
        /// Quantity and amount columns are multiplied by GirisCikisKodu and then by -1. A line with
        /// code -1 and AnaMiktari 10 shows Adet 10, code 1 shows -10, and a NULL code gives 0. Koli
        /// divides that Adet by Brm2Carpan (24 / 12 = 2) and is NULL when the multiplier is 0 or
        /// NULL.
        /// </summary>
        public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
        {
            if (filtre == null) throw new ArgumentNullException(nameof(filtre));
            string belgeTurleriSql = BelgeTuruSql(filtre);

            // Each later AppendLine adds an AND to the base WHERE clause, so the ORDER BY must
            // stay the final append.
            var sb = new StringBuilder();
            // CROSS APPLY takes the header from Belgeler when Turu is 10 or less, with NULL
            // counting as 0, and from MalzemeFisleri otherwise. The two branches exclude each
            // other, and a line with no matching header is dropped. Only headers with Durumu 0 or
            // NULL and a date inside the inclusive period are kept.
            sb.AppendLine(@"
SELECT
    c.Kodu AS [Cari Kodu],
    c.Adi AS [Cari Unvanı],
    ISNULL(cg.Adi, '') AS [Ticari İşlem Grubu],
    ISNULL(cb.Adi, '') AS [Cari Bölge],
    ISNULL(cab.Adi, '') AS [Cari Alt Bölge],
    ISNULL(bp.Adi, '') AS [Satış Temsilcisi],
    CASE WHEN bd.Turu IN (3, 13) THEN N'İADE' ELSE N'SATIŞ' END AS [Fatura Türü],
    b.Tarih AS [Fatura Tarihi],
    b.No AS [Fatura No],
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 AS decimal(18,4)) AS [Adet],
    CAST(
        CASE
            WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN NULL
            ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 / NULLIF(m.Brm2Carpan, 0)
        END AS decimal(18,4)
    ) AS [Koli],
    CAST(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 AS decimal(18,4)) AS [Brüt],
    CAST(ISNULL(bd.Isk1, 0) AS decimal(18,4)) AS [İsk 1],
    CAST(ISNULL(bd.Isk2, 0) AS decimal(18,4)) AS [İsk 2],
    CAST(ISNULL(bd.Isk3, 0) AS decimal(18,4)) AS [İsk 3],
    CAST(ISNULL(bd.Isk4, 0) AS decimal(18,4)) AS [İsk 4],
    CAST(ISNULL(bd.Isk5, 0) AS decimal(18,4)) AS [İsk 5],
    CAST(ISNULL(bd.Isk6, 0) AS decimal(18,4)) AS [İsk 6],
    CAST(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 AS decimal(18,4)) AS [İsk Tutarı],
    CAST(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 AS decimal(18,4)) AS [Net Tutar],
    CAST(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 AS decimal(18,4)) AS [Kdv],
    CAST(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 AS decimal(18,4)) AS [Genel Tutar],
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
LEFT JOIN CariBolgeTanimlari cb ON cb.BolgeKodu = c.BolgeKodu AND cb.SirketKodu = @SirketKodu
LEFT JOIN CariAltBolgeTanimlari cab ON cab.AltBolgeKodu = c.AltBolgeKodu AND cab.SirketKodu = @SirketKodu
LEFT JOIN Plasiyer bp ON bp.PlasiyerId = b.PlasiyerId
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + belgeTurleriSql + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

            // When the flag is set, a NULL Aktif counts as inactive.
            if (filtre.AktifMalzemeler)
                sb.AppendLine("  AND ISNULL(m.Aktif, 0) = 1");

            // Code bounds are inclusive string comparisons, and each side is optional, so giving
            // only a start leaves the range open at the top.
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

            // An empty or null list adds no condition, so every warehouse is included.
            if (filtre.AmbarKodlari != null && filtre.AmbarKodlari.Count > 0)
                sb.AppendLine("  AND bd.AmbarKodu IN (" + NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb") + ")");

            if (filtre.CariPlasiyerIdListesi != null && filtre.CariPlasiyerIdListesi.Count > 0)
                sb.AppendLine("  AND c.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl") + ")");
            // The customer's own rep and the rep on the document header are filtered separately,
            // and both can apply at once.
            if (filtre.BelgePlasiyerIdListesi != null && filtre.BelgePlasiyerIdListesi.Count > 0)
                sb.AppendLine("  AND b.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl") + ")");

            sb.AppendLine("ORDER BY b.Tarih, b.No, m.Kodu");

            return NostalgicSqlParameters.Bind(sb.ToString(), filtre, sirketKodu);
        }

        /// <summary>
        /// Joins the given types with ", ", so 7 and 8 give "7, 8". A null or empty list yields
        /// VarsayilanSatisTurleri.
        /// </summary>
        private static string BelgeTuruSql(NostaljikRaporFiltreDegerleri filtre)
        {
            if (filtre.BelgeTuruListesi != null && filtre.BelgeTuruListesi.Count > 0)
                return string.Join(", ", filtre.BelgeTuruListesi);
            return VarsayilanSatisTurleri;
        }
    }
}
