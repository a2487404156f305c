/*
 * Turns one decoded POS movement and its resolved lines into a flat list of records ready for
 * insertion: a voucher, one customer account movement, and one detail record per line. Per-line
 * amounts come from NcrPosRules.Amounts, computed once and kept in an array parallel to lines, so
 * voucher totals and each detail record draw on the same figures. The voucher is added first, at
 * position 0. The account movement and every detail record carry a reference holding 0, and the
 * returned graph is built with 0 as well.
 */
namespace BrivoVel.Application;

using BrivoVel;

/// <summary>
/// One import line with its resolved references attached.
/// </summary>
/// <param name="Source">The decoded line.</param>
/// <param name="Material">The material identifier.</param>
/// <param name="Unit">The unit of measure.</param>
public sealed record NcrResolvedLine(NcrLine Source, int Material, string Unit);

/// <summary>
/// Builds the record graph for one decoded POS movement: the voucher, its
/// customer account movement and its line records.
/// </summary>
public static class NcrPosGraph
{
    /// <summary>
    /// Shapes the POS movement, its voucher blocks and its line records.
    /// </summary>
    /// <param name="movement">The decoded movement.</param>
    /// <param name="key">The source identifier.</param>
    /// <param name="number">The voucher number.</param>
    /// <param name="customer">The resolved customer.</param>
    /// <param name="warehouse">The resolved warehouse.</param>
    /// <param name="warehouseCode">The warehouse code written to lines.</param>
    /// <param name="salesperson">The resolved salesperson.</param>
    /// <param name="electronic">Whether the electronic e-fatura scenario applies.</param>
    /// <param name="scenario">The invoice scenario.</param>
    /// <param name="archive">Whether the archived e-fatura scenario applies.</param>
    /// <param name="lines">The resolved import lines.</param>
    /// <param name="actor">The authenticated operator.</param>
    /// <param name="merged">Accepted for symmetry and unused.</param>
    /// <returns>The shaped graph.</returns>
    public static ImportedRecordGraph Build(
        NcrMovement movement,
        string key,
        string number,
        int customer,
        int warehouse,
        string warehouseCode,
        int salesperson,
        bool electronic,
        string scenario,
        bool archive,
        NcrResolvedLine[] lines,
        ImportedRecordActor actor,
        bool merged)
    {
        // amounts[i] belongs to lines[i]. Select keeps input order, and the detail loop below
        // depends on that pairing.
        NcrAmounts[] amounts = lines.Select(l => NcrPosRules.Amounts(l.Source)).ToArray();
        (decimal, decimal) discount = NcrPosRules.Discount(
            lines.Select(l => l.Source),
            movement.Total);
        // Sum of per-line totals. It feeds GenelToplam, DovizGenelToplam, and the account
        // movement's Borc and Tutar. The discount pair is stored on its own in GenelIsk1 and
        // GenelIskTutar1 and is not taken off this figure.
        decimal total = amounts.Sum(a => a.Total);
        // A movement type of "02" gives 8, and any other value, including null, gives 7. The
        // voucher's BelgeNo uses this to pick its label, and the account movement's Turu becomes
        // 20 plus this value.
        int type = movement.Type == "02" ? 8 : 7;

        // The ordinal comparer makes column keys case-sensitive, so a later write such as
        // voucher["EfaturaSenaryo"] replaces an entry only when its spelling matches exactly.
        // Earsivfatura is true only when archive is set and electronic is not, so electronic wins
        // when both flags are true.
        Dictionary<string, object?> voucher = new(
            StringComparer.Ordinal)
        {
            ["No"] = number,
            ["Tarih"] = movement.Date,
            ["Vade"] = movement.Date,
            ["Ozelkod"] = key,
            ["BelgeNo"] = type == 7 ? "FİŞ" : "FATURA",
            ["CariId"] = customer,
            ["AmbarId"] = warehouse,
            ["PlasiyerId"] = salesperson,
            ["Turu"] = type,
            ["Aciklama"] = "",
            ["SirketKodu"] = actor.Company,
            ["BolumKodu"] = actor.Department,
            ["Durumu"] = 0,
            ["DovizTuru"] = 1,
            ["DovizKuru"] = 0m,
            ["GenelIsk1"] = discount.Item1,
            ["GenelIskTutar1"] = discount.Item2,
            ["Brut"] = amounts.Sum(a => a.Gross),
            ["Net"] = amounts.Sum(a => a.Net),
            ["Kdv"] = amounts.Sum(a => a.Vat),
            ["Isk"] = 0m,
            ["GenelToplam"] = total,
            ["DovizGenelToplam"] = total,
            ["EklemeZamani"] = actor.Now,
            ["EkleyenKullaniciId"] = actor.UserId,
            ["EkleyenKullaniciAdiSoyadi"] = $"{actor.UserName} · Web App",
            ["Efatura"] = electronic,
            ["Earsivfatura"] = !electronic && archive,
            ["GibeGonderildi"] = false
        };

        // These columns are filled with the integer 0, not 0m, so they reach the record as boxed
        // int values.
        foreach (string field in (ReadOnlySpan<string>)[
            "IhracatId", "IthalatId", "MiktarBrutKg", "MiktarHacimDs", "MiktarNetKg",
            "CariSubeId", "GenelIsk2", "GenelIsk3", "GenelIskTutar2", "GenelIskTutar3",
            "BankaFisId", "BankaHareketId", "BankaId", "PersonelFisId", "PersonelHareketId",
            "PersonelId", "Masraf", "EkKdv", "EkVergiTutari",
            "BorsaTescilUcretTutari", "MeraFonuTutari", "TevfikatTutar",
            "SgkPrimKesintisiTutari"])
        {
            voucher[field] = 0;
        }

        // The flag columns not covered above default to false.
        foreach (string field in (ReadOnlySpan<string>)[
            "DisTicaret", "KdvMuafiyetVar", "Pesin", "Banka", "Personel"])
        {
            voucher[field] = false;
        }

        voucher["KdvMuafiyetKodu"] = "";
        // Scenario columns are written only when one of the two flags is set. Otherwise the
        // voucher has no EfaturaSenaryo or payment keys at all.
        if (electronic || archive)
        {
            // With electronic, an empty or null scenario falls back to "TEMELFATURA". With only
            // archive set, the text is always "EARSIVFATURA".
            voucher["EfaturaSenaryoText"] = electronic
                ? (string.IsNullOrEmpty(scenario) ? "TEMELFATURA" : scenario)
                : "EARSIVFATURA";
            // With electronic, an empty scenario or "TEMELFATURA" maps to 0 and any other scenario
            // maps to 1. With archive alone the code is 4.
            voucher["EfaturaSenaryo"] = electronic
                ? (string.IsNullOrEmpty(scenario) || scenario == "TEMELFATURA" ? 0 : 1)
                : 4;
            // Both scenarios get the same fixed payment code and text.
            voucher["EfaturaOdemeKodu"] = "48";
            voucher["EfaturaOdemeYazi"] = "KREDIKARTI/BANKAKARTI";
            if (electronic)
            {
                voucher["EFaturaTipi"] = 0;
                voucher["EfaturaTipiText"] = "SATIS";
            }
            else
            {
                // Only the archive branch writes this key. An electronic voucher carries the
                // invoice type columns instead.
                voucher["EarsivInternetSatis"] = false;
            }
        }

        List<ImportedGraphRecord> records = new()
        {
            new ImportedGraphRecord("Belgeler", "BelgeId", voucher, [])
        };

        // Account movement for the whole voucher. Borc holds the full total and Alacak is zero,
        // with GirisCikisKodu -1. Turu comes out as 27 for a receipt and 28 for an invoice.
        Dictionary<string, object?> cash = new(
            StringComparer.Ordinal)
        {
            ["Aciklama"] = "",
            ["DovizTutar"] = null,
            ["BolumKodu"] = actor.Department,
            ["CariId"] = customer,
            ["HareketModul"] = 3,
            ["SirketKodu"] = actor.Company,
            ["Turu"] = 20 + type,
            ["Tarih"] = movement.Date,
            ["KayitTarihi"] = actor.Now,
            ["No"] = number,
            ["DovizKuru"] = 0m,
            ["DovizTuru"] = 1,
            ["PlasiyerId"] = salesperson,
            ["BelgeOzelKodu"] = key,
            ["BelgeNo"] = number,
            ["AmbarId"] = warehouse,
            ["GirisCikisKodu"] = -1,
            ["Alacak"] = 0m,
            ["Borc"] = total,
            ["AcikTutar"] = null,
            ["Tutar"] = total,
            ["Vade"] = movement.Date,
            ["GizliBelge"] = null
        };
        // Its HareketBelgeId reference points at position 0, the voucher added above.
        records.Add(new ImportedGraphRecord(
            "CariHareketleri",
            "ID",
            cash,
            [new ImportedGraphReference("HareketBelgeId", 0)]));

        // Walks lines and amounts together by index. An empty lines array yields a graph holding
        // only the voucher and the account movement, with every total zero.
        for (int index = 0; index < lines.Length; index++)
        {
            NcrResolvedLine resolved = lines[index];
            NcrAmounts amount = amounts[index];
            // Quantity fills both AnaMiktari and Miktar, with a unit multiplier of 1. Price and
            // amount columns come from the matching computed amounts, not straight from the
            // decoded line.
            Dictionary<string, object?> detail = new(
                StringComparer.Ordinal)
            {
                ["KayitTarihi"] = actor.Now,
                ["PlasiyerId"] = salesperson,
                ["Tarih"] = movement.Date,
                ["No"] = number,
                ["Turu"] = type,
                ["Aciklama"] = "",
                ["AmbarFisAltSatiri"] = false,
                ["AmbarKodu"] = warehouseCode,
                ["Brm"] = resolved.Unit,
                ["BrmCarpani"] = 1m,
                ["BrmSira"] = 1,
                ["AnaMiktari"] = resolved.Source.Quantity,
                ["Miktar"] = resolved.Source.Quantity,
                ["KdvOran"] = resolved.Source.Vat,
                ["BrmFiyati"] = amount.Price,
                ["Brut"] = amount.Gross,
                ["GenelTutar"] = amount.Total,
                ["BedenId"] = 0,
                ["SirketKodu"] = actor.Company,
                ["BolumKodu"] = actor.Department,
                ["DetayAciklama"] = "",
                ["DovizTuru"] = 1,
                ["GirisCikisKodu"] = -1,
                ["CariHesapId"] = customer,
                ["Net"] = amount.Net,
                ["Kdv"] = amount.Vat,
                ["MalzemeId"] = resolved.Material
            };
            // Per-line discount, currency and withholding columns are zeroed with integer 0, as on
            // the voucher.
            foreach (string field in (ReadOnlySpan<string>)[
                "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6", "IskTutari",
                "DovizBirimFiyat", "DovizKuru", "DovizGenelTutar",
                "EkKdv", "GenelIsk1", "GenelIsk2", "GenelIsk3",
                "GenelIskTutar1", "GenelIskTutar2", "GenelIskTutar3", "Masraf",
                "MiktarBrutKg", "MiktarHacimDs", "MiktarNetKg",
                "TevfikatPay", "TevfikatPayda", "TevfikatTutar"])
            {
                detail[field] = 0;
            }

            // Each detail record's BelgeId reference points at position 0, the voucher.
            records.Add(new ImportedGraphRecord(
                "BelgeDetaylari",
                "ID",
                detail,
                [new ImportedGraphReference("BelgeId", 0)]));
        }

        // Records keep insertion order: voucher, account movement, then details in line order.
        return new ImportedRecordGraph(records.ToArray(), 0);
    }
}
