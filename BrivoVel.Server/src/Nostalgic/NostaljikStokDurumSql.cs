/*
 * Builds the SqlCommand for a stock-status report, giving each item its net stock up to the period
 * end, a list price and the values derived from both. The stock subquery is assembled in pieces:
 * the base text leaves its OUTER APPLY open, the warehouse and document filters go inside it, and
 * the next append closes it with ") stok". Item filters follow, ORDER BY comes last, and
 * NostalgicSqlParameters.Bind makes the command.
 */
using System;
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server.Nostalgic
{
    /// <summary>
    /// [WEB-NOSTALJİK] Stok Durum raporu — SQL (Native).
    /// </summary>
    internal static class NostaljikStokDurumSql
    {
        public static SqlCommand KomutOlustur(NostaljikRaporFiltreDegerleri filtre, string sirketKodu)
        {
            if (filtre == null) throw new ArgumentNullException(nameof(filtre));
            var sb = new StringBuilder();
            // 10 units at price 5 with Kdv 20 give Brüt 50, Kdv 10 and Genel 60. Dividing by 100.0
            // keeps the fraction if Kdv is an integer. Stok Koli is NULL when Brm2Carpan is 0 or
            // NULL.
            sb.AppendLine(@"
SELECT
    m.MalzemeId AS [MalzemeId],
    m.Kodu AS [Malzeme Kodu],
    m.Adi AS [Malzeme Açıklaması],
    CAST(ISNULL(m.Brm2Carpan, 0) AS decimal(18,4)) AS [Malzeme Koli İçi],
    CAST(ISNULL(sf.Fiyat, 0) AS decimal(18,4)) AS [Satış Fiyatı],
    CAST(0 AS decimal(18,4)) AS [Ortalama Değeri],
    CAST(ISNULL(stok.StokAdet, 0) AS decimal(18,4)) AS [Stok Adet],
    CAST(
        CASE
            WHEN ISNULL(m.Brm2Carpan, 0) = 0 THEN NULL
            ELSE ISNULL(stok.StokAdet, 0) / NULLIF(m.Brm2Carpan, 0)
        END AS decimal(18,4)
    ) AS [Stok Koli],
    CAST(ISNULL(m.Brm1NetKg, 0) * ISNULL(stok.StokAdet, 0) AS decimal(18,4)) AS [Stok Kg],
    CAST(0 AS decimal(18,4)) AS [Stok Net Tutarı],
    CAST(ISNULL(stok.StokAdet, 0) * ISNULL(sf.Fiyat, 0) AS decimal(18,4)) AS [Stok Brüt Tutarı],
    CAST(ISNULL(stok.StokAdet, 0) * ISNULL(sf.Fiyat, 0) * ISNULL(m.Kdv, 0) / 100.0 AS decimal(18,4)) AS [Kdv Tutarı],
    CAST(
        ISNULL(stok.StokAdet, 0) * ISNULL(sf.Fiyat, 0) * (1 + ISNULL(m.Kdv, 0) / 100.0)
        AS decimal(18,4)
    ) AS [Genel Tutar]
FROM Malzemeler m
OUTER APPLY (
    SELECT
        SUM(ISNULL(bd.AnaMiktari, 0) * ISNULL(bd.GirisCikisKodu, 0)) AS StokAdet
    FROM BelgeDetaylari bd
    WHERE bd.SirketKodu = @SirketKodu
      AND bd.MalzemeId = m.MalzemeId
      AND bd.Tarih IS NOT NULL
      AND bd.Tarih <= @TarihBitis"
);

            // Must be appended before ") stok" so it lands inside the stock subquery.
            if (filtre.AmbarKodlari != null && filtre.AmbarKodlari.Count > 0)
                sb.AppendLine("      AND bd.AmbarKodu IN (" + NostalgicSqlParameters.InListeOlustur(filtre.AmbarKodlari.Count, "@Amb") + ")");

            // Added only when a customer or rep filter is set. It keeps a stock line only when its
            // BelgeId has a Belgeler row of the same company whose customer passes the set
            // conditions, so other lines stop counting toward stock.
            if (!string.IsNullOrWhiteSpace(filtre.CariKodBaslangic) || !string.IsNullOrWhiteSpace(filtre.CariKodBitis) ||
                (filtre.CariPlasiyerIdListesi != null && filtre.CariPlasiyerIdListesi.Count > 0) ||
                (filtre.BelgePlasiyerIdListesi != null && filtre.BelgePlasiyerIdListesi.Count > 0))
            {
                sb.AppendLine(@"
      AND EXISTS (
            SELECT 1
            FROM Belgeler b
            INNER JOIN Cariler c ON c.CariId = b.CariId
            WHERE b.BelgeId = bd.BelgeId
              AND b.SirketKodu = @SirketKodu");
                if (!string.IsNullOrWhiteSpace(filtre.CariKodBaslangic))
                    sb.AppendLine("              AND c.Kodu >= @CariKodBas");
                if (!string.IsNullOrWhiteSpace(filtre.CariKodBitis))
                    sb.AppendLine("              AND c.Kodu <= @CariKodBit");
                if (filtre.CariPlasiyerIdListesi != null && filtre.CariPlasiyerIdListesi.Count > 0)
                    sb.AppendLine("              AND c.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.CariPlasiyerIdListesi.Count, "@CPl") + ")");
                if (filtre.BelgePlasiyerIdListesi != null && filtre.BelgePlasiyerIdListesi.Count > 0)
                    sb.AppendLine("              AND b.PlasiyerId IN (" + NostalgicSqlParameters.InListeOlustur(filtre.BelgePlasiyerIdListesi.Count, "@BPl") + ")");
                // Closes only the EXISTS; the stock subquery stays open until the next append.
                sb.AppendLine("      )");
            }

            // Picks one active type-0 price with no customer, group or subgroup restriction (NULL
            // or '*') whose validity overlaps the period, latest start first. SQL Server sorts
            // NULL starts last under DESC, so a dated price wins over an open-ended one. No match
            // leaves Fiyat NULL, which shows as 0.
            sb.AppendLine(@") stok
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

            // Zero or missing stock is dropped unless SifirStoklariGoster is set.
            if (!filtre.SifirStoklariGoster)
                sb.AppendLine("  AND ISNULL(stok.StokAdet, 0) <> 0");

            sb.AppendLine("ORDER BY m.Kodu");

            return NostalgicSqlParameters.Bind(sb.ToString(), filtre, sirketKodu);
        }
    }
}
