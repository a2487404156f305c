/*
 * Builds the SQL command for a per-sales-rep report that spreads one chosen measure across the
 * twelve calendar months. KomutOlustur first clamps the requested value type and resolves the
 * document-type list. It then writes one of two SELECT heads: signed sums from DegerIfadesi, or
 * distinct counts of customers or materials. After that it appends the shared FROM/WHERE body, the
 * optional filter conditions from FiltreKosullariEkle, and a GROUP BY/HAVING that has to use the
 * same expression as the head. The finished text goes with the filter and company code to
 * NostalgicSqlParameters.Bind, which returns the SqlCommand.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Text;

namespace BrivoVel.Server.Nostalgic
{
    internal static class NostaljikPlasiyerAyDagilimSql
    {
        /// <summary>
        /// Value types read from SatisDegerTuru. Types 1 to 5 sum a signed per-row quantity or
        /// amount. Types 6 (TurNokta) and 7 (TurUrunCesidi) count distinct customers and distinct
        /// materials instead of summing.
        /// </summary>
        public const int TurAdet = 1;
        public const int TurKoli = 2;
        public const int TurNet = 3;
        public const int TurBrut = 4;
        public const int TurGenel = 5;
        public const int TurNokta = 6;
        public const int TurUrunCesidi = 7;

        /// <summary>
        /// Document types inlined into the IN clause when the filter gives none. They are kept as
        /// ready-made SQL text, so the format must stay a comma-separated list of integers.
        /// </summary>
        private const string VarsayilanSatisTurleri = "8, 3, 7, 9, 18, 13";

        /// <summary>
        /// Maps a value type to its column-group label. Any number not in 2..7, including 0, 1 and
        /// negatives, gets the unit-count label, which matches the fallback KomutOlustur applies to
        /// out-of-range types.
        /// </summary>
        public static string TurAdi(int tur)
        {
            switch (tur)
            {
                case TurKoli: return "2.Brm (Koli)";
                case TurNet: return "Net Tutar";
                case TurBrut: return "Brüt Tutar";
                case TurGenel: return "Genel Tutar";
                case TurNokta: return "Nokta";
                case TurUrunCesidi: return "Ürün Çeşidi";
                default: return "1.Brm (Adet)";
            }
        }

        public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
        {
            if (filtre == null) throw new ArgumentNullException(nameof(filtre));

            var tur = filtre.SatisDegerTuru;
            // Out-of-range types are not rejected: for example, a SatisDegerTuru of 0 or 9 is
            // quietly treated as TurAdet, so the report sums main quantities.
            if (tur < TurAdet || tur > TurUrunCesidi) tur = TurAdet;
            // The document types are written straight into the SQL text rather than bound as
            // parameters. This works only because BelgeTuruListesi holds ints.
            var belgeTurleri = BelgeTuruSql(filtre);

            var sql = new StringBuilder();
            // The same two-way test is repeated before the GROUP BY. The SELECT head and the
            // HAVING clause must agree on sum versus distinct count, or the report filters on a
            // different measure than it shows.
            if (tur == TurNokta || tur == TurUrunCesidi)
            {
                DistinctAySelectYaz(sql, tur);
            }
            else
            {
                ToplamAySelectYaz(sql, tur);
            }

            // For each detail row, CROSS APPLY picks its header from Belgeler when Turu is 10 or
            // less (null counts as 0), and from MalzemeFisleri when Turu is above 10. The two
            // WHERE branches exclude each other, so at most one header matches. A detail row with
            // no header drops out. Plasiyer is LEFT JOINed, so rows without a rep stay in and
            // group under a null PlasiyerId. Date bounds are inclusive at both ends.
            sql.AppendLine(@"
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
LEFT JOIN Plasiyer p ON p.PlasiyerId = b.PlasiyerId
WHERE bd.SirketKodu = @SirketKodu
  AND ISNULL(b.Durumu, 0) = 0
  AND bd.Turu IN (" + belgeTurleri + @")
  AND b.Tarih >= @TarihBaslangic
  AND b.Tarih <= @TarihBitis
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

            // Must run after the fixed WHERE block and before GROUP BY, because every condition it
            // adds starts with AND and extends that WHERE.
            FiltreKosullariEkle(sql, filtre);

            if (tur == TurNokta || tur == TurUrunCesidi)
            {
                // Must be the same column DistinctAySelectYaz chose. The HAVING then removes reps
                // with no distinct customer or material in the range.
                var adetIfade = tur == TurNokta ? "b.CariId" : "bd.MalzemeId";
                sql.AppendLine($@"
GROUP BY b.PlasiyerId, p.Kodu, p.Adi
HAVING COUNT(DISTINCT {adetIfade}) <> 0
ORDER BY ISNULL(p.Kodu, '')");
            }
            else
            {
                // HAVING drops reps whose signed total is exactly zero. A rep with sales of 100
                // and returns of 100 disappears even though they had activity.
                var degerIfade = DegerIfadesi(tur);
                sql.AppendLine($@"
GROUP BY b.PlasiyerId, p.Kodu, p.Adi
HAVING SUM({degerIfade}) <> 0
ORDER BY ISNULL(p.Kodu, '')");
            }

            // Every @name written above, including the @Amb/@CPl/@BPl lists, has to be supplied by
            // this call for the command to run.
            return NostalgicSqlParameters.Bind(sql.ToString(), filtre, sirketKodu);
        }

        /// <summary>
        /// Writes the summing SELECT head. MONTH() ignores the year, so a date range spanning, say,
        /// March of two years puts both Marches into one MART column, while Toplam still sums the
        /// whole range. Every column is cast to decimal(18,4) so all value types return the same
        /// column types.
        /// </summary>
        private static void ToplamAySelectYaz(StringBuilder sql, int tur)
        {
            var degerIfade = DegerIfadesi(tur);
            sql.AppendLine($@"
SELECT
    ISNULL(p.Kodu, '') AS [Satış Temsilcisi Kodu],
    ISNULL(p.Adi, '(Temsilci Yok)') AS [Satış Temsilcisi Adı],
    CAST(SUM({degerIfade}) AS decimal(18,4)) AS [Toplam],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 1  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [OCAK],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 2  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [ŞUBAT],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 3  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [MART],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 4  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [NİSAN],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 5  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [MAYIS],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 6  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [HAZİRAN],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 7  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [TEMMUZ],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 8  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [AĞUSTOS],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 9  THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [EYLÜL],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 10 THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [EKİM],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 11 THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [KASIM],
    CAST(SUM(CASE WHEN MONTH(b.Tarih) = 12 THEN {degerIfade} ELSE 0 END) AS decimal(18,4)) AS [ARALIK]");
        }

        /// <summary>
        /// Writes the counting SELECT head. A row outside the month yields NULL from the CASE, and
        /// COUNT ignores NULL, so each month counts only its own ids. Toplam counts distinct ids
        /// over the whole range. A customer bought from in January and February adds 1 to each
        /// month but only 1 to Toplam, so Toplam can be less than the sum of the months.
        /// </summary>
        private static void DistinctAySelectYaz(StringBuilder sql, int tur)
        {
            var adetIfade = tur == TurNokta ? "b.CariId" : "bd.MalzemeId";
            sql.AppendLine($@"
SELECT
    ISNULL(p.Kodu, '') AS [Satış Temsilcisi Kodu],
    ISNULL(p.Adi, '(Temsilci Yok)') AS [Satış Temsilcisi Adı],
    CAST(COUNT(DISTINCT {adetIfade}) AS decimal(18,4)) AS [Toplam],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 1  THEN {adetIfade} END) AS decimal(18,4)) AS [OCAK],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 2  THEN {adetIfade} END) AS decimal(18,4)) AS [ŞUBAT],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 3  THEN {adetIfade} END) AS decimal(18,4)) AS [MART],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 4  THEN {adetIfade} END) AS decimal(18,4)) AS [NİSAN],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 5  THEN {adetIfade} END) AS decimal(18,4)) AS [MAYIS],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 6  THEN {adetIfade} END) AS decimal(18,4)) AS [HAZİRAN],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 7  THEN {adetIfade} END) AS decimal(18,4)) AS [TEMMUZ],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 8  THEN {adetIfade} END) AS decimal(18,4)) AS [AĞUSTOS],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 9  THEN {adetIfade} END) AS decimal(18,4)) AS [EYLÜL],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 10 THEN {adetIfade} END) AS decimal(18,4)) AS [EKİM],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 11 THEN {adetIfade} END) AS decimal(18,4)) AS [KASIM],
    CAST(COUNT(DISTINCT CASE WHEN MONTH(b.Tarih) = 12 THEN {adetIfade} END) AS decimal(18,4)) AS [ARALIK]");
        }

        /// <summary>
        /// Returns the per-row SQL expression summed for types 1 to 5. Each value is multiplied by
        /// GirisCikisKodu and by -1. A row with code -1 adds its amount, a row with code 1
        /// subtracts it, and a null or 0 code contributes nothing. Example: Net 50 with code -1
        /// gives 50 * -1 * -1 = 50.
        /// </summary>
        private static string DegerIfadesi(int tur)
        {
            switch (tur)
            {
                // Converts main quantity to second-unit count by dividing by Brm2Carpan. Example:
                // AnaMiktari 24, code -1, Brm2Carpan 12 gives 24 * -1 * -1 / 12 = 2. A zero or
                // null multiplier yields 0 instead of a division error.
                case TurKoli:
                    return @"CASE
                WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN 0
                ELSE ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1 / NULLIF(m.Brm2Carpan, 0)
            END";

                case TurNet:
                    return "ISNULL(bd.Net, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1";

                case TurBrut:
                    return "ISNULL(bd.Brut, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1";

                case TurGenel:
                    return "ISNULL(bd.GenelTutar, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1";

                default:
                    return "ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) * -1";
            }
        }

        /// <summary>
        /// Appends one AND line per filter that is set. Blank or whitespace-only strings and null
        /// or empty lists add nothing, so an unset filter never narrows the result.
        /// </summary>
        private static void FiltreKosullariEkle(StringBuilder sql, NostaljikRaporFiltreDegerleri filtre)
        {
            if (filtre.AktifMalzemeler)
            {
                sql.AppendLine("  AND ISNULL(m.Aktif, 0) = 1");
            }

            if (!string.IsNullOrWhiteSpace(filtre.CariKodBaslangic))
            {
                // Code bounds are text comparisons on c.Kodu and m.Kodu and include both ends.
                // Either bound may be given alone.
                sql.AppendLine("  AND c.Kodu >= @CariKodBas");
            }
            if (!string.IsNullOrWhiteSpace(filtre.CariKodBitis))
            {
                sql.AppendLine("  AND c.Kodu <= @CariKodBit");
            }
            if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBaslangic))
            {
                sql.AppendLine("  AND m.Kodu >= @MalzemeKodBas");
            }
            if (!string.IsNullOrWhiteSpace(filtre.MalzemeKodBitis))
            {
                sql.AppendLine("  AND m.Kodu <= @MalzemeKodBit");
            }
            if (!string.IsNullOrWhiteSpace(filtre.KategoriKodu))
            {
                sql.AppendLine("  AND m.Kategorikodu = @KategoriKodu");
            }
            if (!string.IsNullOrWhiteSpace(filtre.AltKategoriKodu))
            {
                sql.AppendLine("  AND m.AltKategorikodu = @AltKategoriKodu");
            }
            if (!string.IsNullOrWhiteSpace(filtre.GrupKodu))
            {
                sql.AppendLine("  AND m.GrupKodu = @GrupKodu");
            }

            if (filtre.AmbarKodlari != null && filtre.AmbarKodlari.Count > 0)
            {
                // Emits one placeholder per warehouse code under the @Amb prefix. The count passed
                // here must equal the number of values bound later.
                sql.AppendLine($"  AND bd.AmbarKodu IN ({NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb")})");
            }

            if (filtre.CariPlasiyerIdListesi != null && filtre.CariPlasiyerIdListesi.Count > 0)
            {
                // Filters on the customer card's rep (c.PlasiyerId), which can differ from the rep
                // recorded on the document (b.PlasiyerId) filtered just below.
                sql.AppendLine($"  AND c.PlasiyerId IN ({NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl")})");
            }

            if (filtre.BelgePlasiyerIdListesi != null && filtre.BelgePlasiyerIdListesi.Count > 0)
            {
                sql.AppendLine($"  AND b.PlasiyerId IN ({NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl")})");
            }
        }

        /// <summary>
        /// Returns the caller's document types joined as "a, b, c", or the default list when the
        /// filter's list is null or empty.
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
