/*
 * Builds a command that lists a company's materials with their purchase price, sales price, box
 * multiplier, VAT rate and their unit and box barcodes. Each OUTER APPLY returns at most one row,
 * so every material appears once, and a missing price or barcode shows as 0 or an empty string.
 * Optional material filters are appended to the base text before ordering, and
 * NostalgicSqlParameters.Bind gets the finished text with the filter and company code.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic;

internal static class NostaljikMalzemeListesiSql
{
    /// <summary>
    /// A null filter throws ArgumentNullException.
    /// </summary>
    public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
    {
        if (filtre == null) throw new System.ArgumentNullException(nameof(filtre));

        var sb = new StringBuilder();

        // af takes Turu 1 prices and sf takes Turu 0 prices. Only active prices that are not tied
        // to a customer, customer group or subgroup (null or '*') and whose validity overlaps the
        // report range are used, and the latest BaslangicTarihi wins. SQL Server sorts NULL last
        // under DESC, so a dated price is chosen over an undated one. The unit barcode prefers
        // BirimSira 1, falls back to a null BirimSira, and takes the lowest ID among ties.
        sb.AppendLine(@"
SELECT
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(ISNULL(af.Fiyat, 0) AS decimal(18,4)) AS [Alış Fiyatı],
    CAST(ISNULL(sf.Fiyat, 0) AS decimal(18,4)) AS [Satış Fiyatı],
    CAST(ISNULL(m.Brm2Carpan, 0) AS decimal(18,4)) AS [Malzeme Koli İçi],
    CAST(ISNULL(m.Kdv, 0) AS decimal(18,4)) AS [Malzeme Kdv Oranı],
            ISNULL(b1.Barkod, '') AS [Malzeme Adet Barkodu],
    ISNULL(b2.Barkod, '') AS [Malzeme Koli Barkodu]
FROM Malzemeler m
OUTER APPLY (
    SELECT TOP 1 f.Fiyat
    FROM Fiyatlar f
    WHERE f.MalzemeId = m.MalzemeId
      AND f.Turu = 1
      AND ISNULL(f.Aktif, 0) = 1
      AND ISNULL(f.CariKodu, '*') = '*'
      AND ISNULL(f.CariGrupKodu, '*') = '*'
      AND ISNULL(f.CariAltGrupKodu, '*') = '*'
      AND (f.BaslangicTarihi IS NULL OR f.BaslangicTarihi <= @TarihBitis)
      AND (f.BitisTarihi IS NULL OR f.BitisTarihi >= @TarihBaslangic)
    ORDER BY f.BaslangicTarihi DESC
) af
OUTER APPLY (
    SELECT TOP 1 f.Fiyat
    FROM Fiyatlar f
    WHERE f.MalzemeId = m.MalzemeId
      AND f.Turu = 0
      AND ISNULL(f.Aktif, 0) = 1
      AND ISNULL(f.CariKodu, '*') = '*'
      AND ISNULL(f.CariGrupKodu, '*') = '*'
      AND ISNULL(f.CariAltGrupKodu, '*') = '*'
      AND (f.BaslangicTarihi IS NULL OR f.BaslangicTarihi <= @TarihBitis)
      AND (f.BitisTarihi IS NULL OR f.BitisTarihi >= @TarihBaslangic)
    ORDER BY f.BaslangicTarihi DESC
) sf
OUTER APPLY (
    SELECT TOP 1 bark.Barkod
    FROM MalzemeBarkodlari bark
    WHERE bark.MalzemeId = m.MalzemeId
      AND (bark.BirimSira = 1 OR bark.BirimSira IS NULL)
    ORDER BY CASE WHEN bark.BirimSira = 1 THEN 0 ELSE 1 END, bark.ID
) b1
OUTER APPLY (
    SELECT TOP 1 bark.Barkod
    FROM MalzemeBarkodlari bark
    WHERE bark.MalzemeId = m.MalzemeId AND bark.BirimSira = 2
    ORDER BY bark.ID
) b2
WHERE m.SirketKodu = @SirketKodu
  AND m.Turu IN (0, 1, 2, 3)
  AND (m.RaporlardaGizle = 0 OR m.RaporlardaGizle IS NULL)");

        // Only material-level filters apply here, because this query reads no customer or detail
        // rows.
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

        sb.AppendLine("ORDER BY m.Kodu");

        return NostalgicSqlParameters.Bind(sb.ToString(), filtre, sirketKodu);
    }
}
