/*
 * Values the quantity still in stock by assigning it to the most recent entry rows, and adds a
 * funding cost for how long each portion has been held. Calculate checks the filter and turns any
 * decimal overflow into one CardRuleException, so no partial result is returned. Core works over
 * loosely typed rows read through Number and Text, and returns per-row dictionaries for display
 * along with totals and averages.
 */
namespace BrivoVel.Application;

/// <summary>FIFO/fonlama tüketimi ve tüketilmemiş kalan miktar bakiyesi.</summary>
public sealed record MaterialFifoResult(IReadOnlyList<Dictionary<string, object?>> Items, decimal Balance, decimal Covered,
    decimal Total, decimal Average, decimal Funding, decimal FundedTotal, decimal FundedAverage, decimal AverageDays,
    decimal MonthlyInterest);

/// <summary>FIFO/fonlama tüketimi ve tüketilmemiş kalan bakiye hesabı.</summary>
public static class MaterialFifoRules
{
    /// <summary>
    /// Hesap tam decimal ile yapılır; kalemlerdeki 3/2 ondalık yuvarlama yalnız sunuma aittir.
    /// Yeniden hesaplamada satır tutarı 2, miktar 3 ondalığa yuvarlanarak fonlamalı toplamlara katılır;
    /// fonlama maliyeti ham ara tutardan hesaplanır. Kalan miktar bakiyesi tüketimden ayrı döndürülür.
    /// </summary>
    public static MaterialFifoResult Calculate(IEnumerable<IReadOnlyDictionary<string, object?>> source, DateOnly date,
        string? warehouse, decimal interest, bool recalculate = false)
    {
        if (date.Year < 1753 || date == DateOnly.MaxValue || warehouse?.Length > 100)
            throw new CardRuleException("Maliyet filtresi geçersiz.");
        try { return Core(source, date, warehouse, interest, recalculate); }
        catch (OverflowException) { throw new CardRuleException("FIFO/fonlama hesabı decimal sınırını aşıyor; kısmi maliyet üretilmedi.", 409); }
    }

    private static MaterialFifoResult Core(IEnumerable<IReadOnlyDictionary<string, object?>> source, DateOnly date,
        string? warehouse, decimal interest, bool recalculate)
    {
        // This is the last second of the given day, so rows stamped at any time on that date are
        // included.
        DateTime end = date.ToDateTime(new TimeOnly(23, 59, 59));
        // Rows are sorted newest first, with ties broken by the higher ID, so consumption below
        // starts at the most recent entry.
        var rows = source.Where(r => r.GetValueOrDefault("Tarih") is DateTime dt && dt <= end
            && (string.IsNullOrEmpty(warehouse) || Text(r, "AmbarKodu") == warehouse))
            .OrderByDescending(r => (DateTime)r["Tarih"]!).ThenByDescending(r => Number(r, "ID")).ToArray();
        // The balance is the sum of main quantities, each signed by GirisCikisKodu, and it is the
        // quantity the loop must assign to entries.
        decimal balance = rows.Sum(r => Number(r, "AnaMiktari") * Number(r, "GirisCikisKodu")), remaining = balance;
        decimal covered = 0, total = 0, funding = 0, roundedTotal = 0, dayWeighted = 0, stockQuantity = 0;
        var items = new List<Dictionary<string, object?>>();
        // Only rows with GirisCikisKodu 1 are consumed. With a balance of 15 and newest entries of
        // 10 and 8, the first takes 10, the second takes 5, and the loop stops. A balance of zero
        // or less produces no items, and if the entries run out, Covered stays below Balance.
        foreach (var row in rows.Where(r => Number(r, "GirisCikisKodu") == 1))
        {
            if (remaining <= 0) break;
            decimal anaAvailable = Number(row, "AnaMiktari");
            // Skipping these rows keeps anaAvailable non-zero for the divisions below.
            if (anaAvailable <= 0) continue;
            decimal anaUsed = Math.Min(remaining, anaAvailable);
            decimal rowQuantity = Number(row, "Miktar");
            int days = Math.Max(0, (date.ToDateTime(TimeOnly.MinValue) - ((DateTime)row["Tarih"]!).Date).Days);
            decimal documentedCost = Number(row, "Net") / anaAvailable;
            decimal costs = Number(row, "YansiyanAntrepoMasraflariFiyat") + Number(row, "YansiyanGiderlerNetFiyat") + Number(row, "YansiyanDisTicaretMasraflariFiyat");
            decimal incomes = Number(row, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat");
            decimal tradeUnitCost = documentedCost + costs - incomes;
            // Despite its name, this is the total cost of the consumed quantity: the unit cost
            // times anaUsed.
            decimal unitCost = tradeUnitCost * anaUsed;
            decimal rate = Number(row, "DovizKuru");
            if (rate <= 0) rate = 1;
            string currency = Text(row, "DovizTuruYazi");
            if (string.IsNullOrWhiteSpace(currency)) currency = "TRY";
            // Lira codes or a rate of 1 leave the cost unchanged; any other currency is divided by
            // the rate, which has already become 1 if it was missing or not positive.
            decimal foreignUnitCost = currency.Equals("TRY", StringComparison.OrdinalIgnoreCase)
                || currency.Equals("TL", StringComparison.OrdinalIgnoreCase)
                || currency.Equals("TRL", StringComparison.OrdinalIgnoreCase) || rate == 1
                ? tradeUnitCost : tradeUnitCost / rate;
            // Monthly interest is scaled by days held and used as a percentage: 45 days at
            // interest 2 gives 3, so a cost of 1000 carries a funding cost of 30.
            decimal rate30 = days / 30m * interest;
            decimal fundingCostRaw = (recalculate ? decimal.Round(unitCost, 2) : unitCost) / 100m * rate30;
            decimal quantityTotal = recalculate ? decimal.Round(anaUsed, 3) : anaUsed;
            decimal unitFundedCost = (recalculate ? decimal.Round(tradeUnitCost, 3) : tradeUnitCost)
                + (quantityTotal == 0 ? 0 : fundingCostRaw / quantityTotal);
            decimal fundedTotal = (recalculate ? decimal.Round(unitCost, 2) : unitCost) + fundingCostRaw;
            items.Add(new()
            {
                ["id"] = Number(row, "ID"), ["BelgeDetayId"] = Number(row, "ID"), ["Turu"] = Number(row, "Turu"), ["Tarih"] = row["Tarih"],
                ["StoktaDurmaGunu"] = days, ["No"] = Text(row, "No"), ["Cari"] = Text(row, "Cari"),
                ["Miktar"] = decimal.Round(rowQuantity * (anaUsed / anaAvailable), 3),
                ["Birim"] = Text(row, "Brm"), ["AnaMiktar"] = decimal.Round(anaUsed, 3),
                ["BrmMaliyet"] = decimal.Round(tradeUnitCost, 3), ["ToplamTutar"] = decimal.Round(unitCost, 2),
                ["FonlamaOrani"] = decimal.Round(rate30, 3),
                ["FonlamaMaliyeti"] = decimal.Round(fundingCostRaw, 2),
                ["FonlamaDahilBrmMaliyet"] = decimal.Round(unitFundedCost, 3),
                ["FonlamaDahilTutar"] = decimal.Round(fundedTotal, 2),
                ["BelgedekiMaliyet"] = decimal.Round(documentedCost, 3),
                ["YansiyanMasraflar"] = decimal.Round(costs, 3), ["YansiyanGelirler"] = decimal.Round(incomes, 3),
                ["DovizliBrmMaliyet"] = decimal.Round(foreignUnitCost, 3), ["DovizTuru"] = currency,
                ["DovizKuru"] = decimal.Round(rate, 6), ["AmbarKodu"] = Text(row, "AmbarKodu")
            });
            remaining -= anaUsed;
            covered += anaUsed; total += unitCost;
            funding += fundingCostRaw;
            roundedTotal += recalculate ? decimal.Round(unitCost, 2) : unitCost;
            stockQuantity += recalculate ? decimal.Round(anaUsed, 3) : anaUsed;
            dayWeighted += days * anaUsed;
        }
        // Items are returned oldest first for display. Average divides the exact total by the
        // covered quantity, FundedAverage divides the possibly rounded total plus funding by the
        // possibly rounded quantity, and AverageDays is weighted by consumed quantity. Each of
        // these is zero when its divisor is zero.
        return new([.. items.OrderBy(r => r["Tarih"]).ThenBy(r => r["BelgeDetayId"])], balance, covered,
            total, covered == 0 ? 0 : total / covered, funding, roundedTotal + funding,
            stockQuantity == 0 ? 0 : (roundedTotal + funding) / stockQuantity, covered == 0 ? 0 : dayWeighted / covered,
            interest);
    }
    /// <summary>
    /// Missing, null and DBNull values read as zero, and any other value goes through
    /// Convert.ToDecimal.
    /// </summary>
    internal static decimal Number(IReadOnlyDictionary<string, object?> r, string k) =>
        r.GetValueOrDefault(k) is null or DBNull ? 0 : Convert.ToDecimal(r[k]);
    internal static string Text(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
}
