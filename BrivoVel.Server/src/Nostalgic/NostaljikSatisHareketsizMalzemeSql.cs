/*
 * Builds the SqlCommand for an idle-items report. For each company item it finds the last sale
 * date inside the period, the last purchase date up to the period end and the net stock up to the
 * period end, then turns these into a status text. The optional warehouse condition is built once
 * and spliced into all three subqueries. Item filters are appended to the outer WHERE before the
 * ORDER BY, and NostalgicSqlParameters.Bind produces the command.
 */
using System;
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic
{
    /// <summary>
    /// [WEB-NOSTALJİK] Hareketsiz Malzemeler raporu — SQL (Native).
    /// </summary>
    internal static class NostaljikSatisHareketsizMalzemeSql
    {
        private const string SatisTurleri = "7, 8, 18";
        private const string AlimTurleri = "1, 2, 14, 26";

        public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
        {
            if (filtre == null) throw new ArgumentNullException(nameof(filtre));
            // The trailing \r\n puts each subquery's closing alias on its own line. Left empty,
            // the subqueries cover every warehouse.
            string ambarFiltresi = "";
            if (filtre.AmbarKodlari != null && filtre.AmbarKodlari.Count > 0)
                ambarFiltresi = "      AND bd.AmbarKodu IN (" + NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb") + ")\r\n";

            var sb = new StringBuilder();
            // Each OUTER APPLY is an aggregate without GROUP BY, so it yields one row (NULL when
            // nothing matches) and every item stays in the result. Stock sums AnaMiktari times
            // GirisCikisKodu, so +100 and -30 give 70. Hareket Durumu counts the days from the
            // last sale to @TarihBitis, so a sale ten days earlier gives "10 Gün önce satış
            // yapılmış.", with a stock note when stock is 0.
            sb.AppendLine(@"
SELECT
    m.MalzemeId AS [MalzemeId],
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    sonSatis.SonSatisTarihi AS [Son Satış Hareket Tarihi],
    sonAlim.SonAlimTarihi AS [Son Alım Tarihi],
    CASE
        WHEN sonSatis.SonSatisTarihi IS NULL THEN
            CASE
                WHEN ISNULL(stok.StokAdet, 0) = 0 THEN N'Bu yıl hiç hareket görmemiş ve stokta yok.'
                ELSE N'Bu yıl hiç hareket görmemiş.'
            END
        ELSE
            CASE
                WHEN ISNULL(stok.StokAdet, 0) = 0 THEN
                    CAST(DATEDIFF(DAY, sonSatis.SonSatisTarihi, @TarihBitis) AS varchar(20))
                    + N' Gün önce satış yapılmış stokta yok.'
                ELSE
                    CAST(DATEDIFF(DAY, sonSatis.SonSatisTarihi, @TarihBitis) AS varchar(20))
                    + N' Gün önce satış yapılmış.'
            END
    END AS [Hareket Durumu],
    CAST(ISNULL(stok.StokAdet, 0) AS decimal(18,4)) AS [Stok Adet],
    CAST(0 AS decimal(18,4)) AS [Stok Tutarı]
FROM Malzemeler m
OUTER APPLY (
    SELECT MAX(bd.Tarih) AS SonSatisTarihi
    FROM BelgeDetaylari bd
    WHERE bd.SirketKodu = @SirketKodu
      AND bd.MalzemeId = m.MalzemeId
      AND bd.Turu IN (7, 8, 18)
      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
      AND bd.Tarih IS NOT NULL
      AND bd.Tarih >= @TarihBaslangic
      AND bd.Tarih <= @TarihBitis
" + ambarFiltresi + @") sonSatis
OUTER APPLY (
    SELECT MAX(bd.Tarih) AS SonAlimTarihi
    FROM BelgeDetaylari bd
    WHERE bd.SirketKodu = @SirketKodu
      AND bd.MalzemeId = m.MalzemeId
      AND bd.Turu IN (1, 2, 14, 26)
      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
      AND bd.Tarih IS NOT NULL
      AND bd.Tarih <= @TarihBitis
" + ambarFiltresi + @") sonAlim
OUTER APPLY (
    SELECT
        SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS StokAdet
    FROM BelgeDetaylari bd
    WHERE bd.SirketKodu = @SirketKodu
      AND bd.MalzemeId = m.MalzemeId
      AND bd.Tarih IS NOT NULL
      AND bd.Tarih <= @TarihBitis
" + ambarFiltresi + @") stok
WHERE m.SirketKodu = @SirketKodu
  AND m.Turu IN (0, 1, 2, 3)
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

            if (filtre.AktifMalzemeler)
                sb.AppendLine("  AND ISNULL(m.Aktif, 0) = 1");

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

            // The outer WHERE can read stok.StokAdet because the OUTER APPLY alias is in scope.
            // Items with zero or no stock are dropped unless the flag is set.
            if (!filtre.SifirStoklariGoster)
                sb.AppendLine("  AND ISNULL(stok.StokAdet, 0) <> 0");

            sb.AppendLine("ORDER BY m.Kodu");

            return NostalgicSqlParameters.Bind(sb.ToString(), filtre, sirketKodu);
        }
    }
}
