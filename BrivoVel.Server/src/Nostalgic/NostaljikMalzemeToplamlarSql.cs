/*
 * Builds a command that gives per-material stock movement totals for a company. For each material,
 * an OUTER APPLY over BelgeDetaylari sums quantities by document type into entry and exit columns
 * for the date range, and also computes the net movement in the range and the running stock up to
 * the end date. The base text leaves the OUTER APPLY open, so the optional warehouse condition
 * lands inside it and narrows movements, not materials. The subquery is then closed, material
 * filters and an optional zero-stock filter are added, and the text goes to
 * NostalgicSqlParameters.Bind with the filter and company code.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic;

internal static class NostaljikMalzemeToplamlarSql
{
    private const string GirisTurleri = "90, 1, 11, 2, 3, 13, 26, 21";
    private const string CikisTurleri = "8, 18, 7, 6, 16, 25, 27, 22";

    /// <summary>
    /// A null filter throws ArgumentNullException.
    /// </summary>
    public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
    {
        if (filtre == null) throw new System.ArgumentNullException(nameof(filtre));

        var sb = new StringBuilder();

        // The named category columns add the raw AnaMiktari of any row of their types whose code
        // is non-zero, whatever its direction. Diğer Giriş takes code 1 rows of types outside the
        // named entry types, Toplam Giriş Miktarı takes every code 1 row, and the exit side
        // mirrors this with code -1. Net Stok signs quantities by code inside the range, while
        // Stokta Görünen covers every row up to the end date. For 10 in before the start and 4 out
        // in the range, Net Stok is -4 and Stokta Görünen is 6.
        sb.AppendLine(@"
SELECT
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Adı],
    ISNULL(m.Brm1, '') AS [Brm],
    CAST(ISNULL(h.[Devir Girişi], 0) AS decimal(18,4)) AS [Devir Girişi],
    CAST(ISNULL(h.[Alış], 0) AS decimal(18,4)) AS [Alış],
    CAST(ISNULL(h.[Satış İade], 0) AS decimal(18,4)) AS [Satış İade],
    CAST(ISNULL(h.[Üretimden Giriş], 0) AS decimal(18,4)) AS [Üretimden Giriş],
    CAST(ISNULL(h.[Sayım Fazlası Fişi], 0) AS decimal(18,4)) AS [Sayım Fazlası Fişi],
    CAST(ISNULL(h.[Diğer Giriş], 0) AS decimal(18,4)) AS [Diğer Giriş],
    CAST(ISNULL(h.[Toplam Giriş Miktarı], 0) AS decimal(18,4)) AS [Toplam Giriş Miktarı],
    CAST(ISNULL(h.[Satış], 0) AS decimal(18,4)) AS [Satış],
    CAST(ISNULL(h.[Alım İade], 0) AS decimal(18,4)) AS [Alım İade],
    CAST(ISNULL(h.[Sarf Fişi], 0) AS decimal(18,4)) AS [Sarf Fişi],
    CAST(ISNULL(h.[Fire Fişi], 0) AS decimal(18,4)) AS [Fire Fişi],
    CAST(ISNULL(h.[Sayım Eksiği], 0) AS decimal(18,4)) AS [Sayım Eksiği],
    CAST(ISNULL(h.[Diğer Çıkışlar], 0) AS decimal(18,4)) AS [Diğer Çıkışlar],
    CAST(ISNULL(h.[Toplam Çıkış], 0) AS decimal(18,4)) AS [Toplam Çıkış],
    CAST(ISNULL(h.[Net Stok], 0) AS decimal(18,4)) AS [Net Stok],
    CAST(ISNULL(h.[Stokta Görünen], 0) AS decimal(18,4)) AS [Stokta Görünen]
FROM Malzemeler m
OUTER APPLY (
    SELECT
        SUM(CASE WHEN bd.Turu = 90 AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Devir Girişi],
        SUM(CASE WHEN bd.Turu IN (1, 11, 2) AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Alış],
        SUM(CASE WHEN bd.Turu IN (3, 13) AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Satış İade],
        SUM(CASE WHEN bd.Turu = 26 AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Üretimden Giriş],
        SUM(CASE WHEN bd.Turu = 21 AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Sayım Fazlası Fişi],
        SUM(CASE WHEN bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) = 1
                      AND bd.Turu NOT IN (90, 1, 11, 2, 3, 13, 26, 21)
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Diğer Giriş],
        SUM(CASE WHEN bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) = 1
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Toplam Giriş Miktarı],
        SUM(CASE WHEN bd.Turu IN (8, 18, 7) AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Satış],
        SUM(CASE WHEN bd.Turu IN (6, 16) AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Alım İade],
        SUM(CASE WHEN bd.Turu = 25 AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Sarf Fişi],
        SUM(CASE WHEN bd.Turu = 27 AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Fire Fişi],
        SUM(CASE WHEN bd.Turu = 22 AND bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) <> 0
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Sayım Eksiği],
        SUM(CASE WHEN bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) = -1
                      AND bd.Turu NOT IN (8, 18, 7, 6, 16, 25, 27, 22)
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Diğer Çıkışlar],
        SUM(CASE WHEN bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                      AND ISNULL(bd.GirisCikisKodu, 0) = -1
                 THEN ISNULL(bd.AnaMiktari, 0) ELSE 0 END) AS [Toplam Çıkış],
        SUM(CASE WHEN bd.Tarih >= @TarihBaslangic AND bd.Tarih <= @TarihBitis
                 THEN ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) ELSE 0 END) AS [Net Stok],
        SUM(CASE WHEN bd.Tarih <= @TarihBitis
                 THEN ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0) ELSE 0 END) AS [Stokta Görünen]
    FROM BelgeDetaylari bd
    WHERE bd.SirketKodu = @SirketKodu
      AND bd.MalzemeId = m.MalzemeId
      AND bd.Tarih IS NOT NULL
      AND bd.Tarih <= @TarihBitis");

        // This line must be appended before the subquery is closed below, so that it filters
        // movement rows and keeps materials that have no movement in these warehouses.
        if (filtre.AmbarKodlari != null && filtre.AmbarKodlari.Count > 0)
            sb.AppendLine("      AND bd.AmbarKodu IN (" + NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb") + ")");

        // Closes the subquery as h. The outer WHERE filters materials, not movements.
        sb.AppendLine(@") h
WHERE m.SirketKodu = @SirketKodu
  AND m.Turu IN (0, 1, 2, 3)
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        // These filters match those of the material list query and work only on the material row.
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
        // When zero stocks are hidden, a material stays only if it has an entry, an exit or
        // non-zero stock. A material with 5 in and 5 out in the range is still shown, because its
        // totals are non-zero even though Net Stok is 0.
        if (!filtre.SifirStoklariGoster)
            sb.AppendLine(@"  AND (
        ISNULL(h.[Toplam Giriş Miktarı], 0) <> 0
     OR ISNULL(h.[Toplam Çıkış], 0) <> 0
     OR ISNULL(h.[Stokta Görünen], 0) <> 0
  )");

        sb.AppendLine("ORDER BY m.Kodu");

        return NostalgicSqlParameters.Bind(sb.ToString(), filtre, sirketKodu);
    }
}
