/*
 * Builds one SQL command that lists every sales rep of the company, with sales totals, discount,
 * tax, weight, distinct customer, material and document counts. An inner query sums signed detail
 * rows per document rep, using the same header CROSS APPLY and filters as the monthly report. The
 * outer query starts from Plasiyer and LEFT JOINs those totals, so reps with no matching sales
 * still appear with zeros. The document-rep filter is applied to that outer query rather than
 * inside the aggregate.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Text;

namespace BrivoVel.Server.Nostalgic
{
    /// <summary>Temsilci başına satış metrikleri.</summary>
    internal static class NostaljikPlasiyerSatisDagilimSql
    {
        /// <summary>
        /// Document types used when the filter supplies none. They are kept as SQL text so they can
        /// be inlined in the IN clause.
        /// </summary>
        private const string VarsayilanSatisTurleri = "8, 3, 7, 9, 18, 13";

        public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
        {
            if (filtre == null) throw new ArgumentNullException(nameof(filtre));

            var belgeTurleri = BelgeTuruSql(filtre);
            var sql = new StringBuilder();
            // ISNULL turns a missing aggregate row into 0, so a rep with no sales shows zeros
            // rather than nulls. Amounts are cast to decimal(18,4) and the three distinct counts
            // to int.
            sql.AppendLine(@"
SELECT
    ISNULL(p.Kodu, '') AS [Satış Temsilcisi Kodu],
    ISNULL(p.Adi, '(Temsilci Yok)') AS [Satış Temsilcisi Adı],
    CAST(ISNULL(s.[Satış Adeti], 0) AS decimal(18,4)) AS [Satış Adeti],
    CAST(ISNULL(s.[Satış Koli], 0) AS decimal(18,4)) AS [Satış Koli],
    CAST(ISNULL(s.[Satış Kg], 0) AS decimal(18,4)) AS [Satış Kg],
    CAST(ISNULL(s.[Brüt Tutar], 0) AS decimal(18,4)) AS [Brüt Tutar],
    CAST(ISNULL(s.[İskonto Tutarı], 0) AS decimal(18,4)) AS [İskonto Tutarı],
    CAST(ISNULL(s.[Net Tutar], 0) AS decimal(18,4)) AS [Net Tutar],
    CAST(ISNULL(s.[Kdv Tutarı], 0) AS decimal(18,4)) AS [Kdv Tutarı],
    CAST(ISNULL(s.[Genel Tutar], 0) AS decimal(18,4)) AS [Genel Tutar],
    CAST(ISNULL(s.[Nokta Sayısı], 0) AS int) AS [Nokta Sayısı],
    CAST(ISNULL(s.[Ürün Çeşidi], 0) AS int) AS [Ürün Çeşidi],
    CAST(ISNULL(s.[Satış Fatura Sayısı], 0) AS int) AS [Satış Fatura Sayısı]
FROM Plasiyer p
LEFT JOIN (
    SELECT
        b.PlasiyerId,
        SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS [Satış Adeti],
        SUM(
            CASE WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
                 ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 / NULLIF(m.Brm2Carpan, 0)
            END
        ) AS [Satış Koli],
        SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 * ISNULL(m.Brm1NetKg, 0)) AS [Satış Kg],
        SUM(ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS [Brüt Tutar],
        SUM(ISNULL(bd.IskTutari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS [İskonto Tutarı],
        SUM(ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS [Net Tutar],
        SUM(ISNULL(bd.Kdv, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS [Kdv Tutarı],
        SUM(ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1) AS [Genel Tutar],
        COUNT(DISTINCT b.CariId) AS [Nokta Sayısı],
        COUNT(DISTINCT bd.MalzemeId) AS [Ürün Çeşidi],
        COUNT(DISTINCT b.BelgeId) AS [Satış Fatura Sayısı]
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

            // Must run before the subquery is closed, because its AND lines belong to the inner
            // WHERE. They are indented six spaces to sit inside it.
            FiltreKosullariEkle(sql, filtre);

            // The aggregate is grouped only by document rep and joined on PlasiyerId. Sales whose
            // document has no rep form a null group that matches no Plasiyer row, so they do not
            // appear in this report. @SirketKodu is used twice, once for detail rows and once for
            // the rep list.
            sql.AppendLine(@"
    GROUP BY b.PlasiyerId
) s ON s.PlasiyerId = p.PlasiyerId
WHERE p.SirketKodu = @SirketKodu");

            // The document-rep list narrows which Plasiyer rows are listed, instead of which
            // detail rows are summed. Selected reps still show with zeros when they have no sales.
            if (filtre.BelgePlasiyerIdListesi != null && filtre.BelgePlasiyerIdListesi.Count > 0)
            {
                sql.AppendLine($"  AND p.PlasiyerId IN ({NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl")})");
            }

            sql.AppendLine("ORDER BY p.Kodu");

            return NostalgicSqlParameters.Bind(sql.ToString(), filtre, sirketKodu);
        }

        /// <summary>
        /// Same conditions as the monthly report's filter builder, except it has no document-rep
        /// line, since that filter is added to the outer query.
        /// </summary>
        private static void FiltreKosullariEkle(StringBuilder sql, NostaljikRaporFiltreDegerleri filtre)
        {
            if (filtre.AktifMalzemeler)
            {
                sql.AppendLine("      AND ISNULL(m.Aktif, 0) = 1");
            }

            if (!string.IsNullOrWhiteSpace(filtre.CariKodBaslangic))
            {
                sql.AppendLine("      AND c.Kodu >= @CariKodBas");
            }
            if (!string.IsNullOrWhiteSpace(filtre.CariKodBitis))
            {
                sql.AppendLine("      AND c.Kodu <= @CariKodBit");
            }
            if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBaslangic))
            {
                sql.AppendLine("      AND m.Kodu >= @MalzemeKodBas");
            }
            if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBitis))
            {
                sql.AppendLine("      AND m.Kodu <= @MalzemeKodBit");
            }
            if (!string.IsNullOrWhiteSpace(filtre.KategoriKodu))
            {
                sql.AppendLine("      AND m.Kategorikodu = @KategoriKodu");
            }
            if (!string.IsNullOrWhiteSpace(filtre.AltKategoriKodu))
            {
                sql.AppendLine("      AND m.AltKategorikodu = @AltKategoriKodu");
            }
            if (!string.IsNullOrWhiteSpace(filtre.GrupKodu))
            {
                sql.AppendLine("      AND m.GrupKodu = @GrupKodu");
            }

            if (filtre.AmbarKodlari != null && filtre.AmbarKodlari.Count > 0)
            {
                sql.AppendLine($"      AND bd.AmbarKodu IN ({NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb")})");
            }

            if (filtre.CariPlasiyerIdListesi != null && filtre.CariPlasiyerIdListesi.Count > 0)
            {
                sql.AppendLine($"      AND c.PlasiyerId IN ({NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl")})");
            }
        }

        /// <summary>
        /// Returns the caller's document types as a comma list, or the default list when none are
        /// given.
        /// </summary>
        private static string BelgeTuruSql(NostaljikRaporFiltreDegerleri filtre)
        {
            if (filtre.BelgeTuruListesi != null && filtre.BelgeTuruListesi.Count > 0)
            {
                return string.Join(", ", filtre.BelgeTuruListesi);
            }

            return VarsayilanSatisTurleri;
        }
    }
}
