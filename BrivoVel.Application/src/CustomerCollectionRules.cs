/*
 * Builds open-item rows for one customer by setting the net balance against individual movements.
 * Debits are matched for a receivable, or credits with payment set. Newest movements are taken
 * first until the balance is used up. A first pass computes the amount-weighted average due date.
 * A second pass repeats the same allocation and emits one row per movement used, with that average
 * in each row.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// Open-receivable FIFO settlement logic.
public static class CustomerCollectionRules
{
    public static List<Dictionary<string, object?>> Calculate(IReadOnlyDictionary<string, object?> customer, IReadOnlyList<CollectionMovement> movements, DateTime today, DateOnly until, string user, bool payment = false)
    {
        decimal Cf(string key) { var v = customer.GetValueOrDefault(key); return v is null ? 0 : Convert.ToDecimal(v); }
        object? Cs(string key) => customer.GetValueOrDefault(key);
        decimal Amt(CollectionMovement row) => payment ? row.Credit : row.Debit;
        var bakiye = movements.Sum(r => r.Debit) - movements.Sum(r => r.Credit);
        var remaining = payment ? -bakiye : bakiye;
        var rows = new List<Dictionary<string, object?>>();
        // A zero or opposite-sign balance leaves nothing to allocate, so the list is empty.
        if (remaining <= 0) return rows;
        var open = movements.Where(r => Amt(r) > 0).OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).ToArray();
        decimal weighted = 0, allocated = 0;
        foreach (var row in open)
        {
            if (remaining <= 0) break;
            // Weighted days run from today to the due date, or to the movement date when there is
            // none. Example: 50 due in 10 days plus 20 overdue by 20 days gives 500 − 400 = 100
            // over 70, about 1.4 days.
            var n = Math.Min(remaining, Amt(row)); remaining -= n; allocated += n; weighted += n * (decimal)((row.Due ?? row.Date) - today.Date).TotalDays;
        }
        // If the day shift is out of range, the average falls back to today.
        var ort = today.Date; try { if (allocated > 0) ort = ErpDateArithmetic.AddDays(today.Date, (double)(weighted / allocated)); } catch (ArgumentOutOfRangeException) { }
        // The balance is reset so this pass allocates exactly as the first did.
        remaining = payment ? -bakiye : bakiye;
        foreach (var row in open)
        {
            if (remaining <= 0) break;
            var n = Math.Min(remaining, Amt(row)); remaining -= n;
            var vade = (row.Due ?? row.Date); var ortalamaVade = (ort - today.Date).TotalDays;
            // Tutar is the full movement amount and AcikTutar the part still open. GecErkenGun is
            // negative for overdue items.
            rows.Add(new Dictionary<string, object?> { ["CariKodu"] = Cs("Kodu"), ["CariAdi"] = Cs("Adi"), ["Tutar"] = Amt(row), ["Vade"] = vade, ["AcikTutar"] = n, ["TckNo"] = Cs("TckNo"), ["VergiNo"] = Cs("VergiNo"), ["VergiDaire"] = Cs("VergiDaire"), ["Il"] = Cs("Il"), ["Ilce"] = Cs("Ilce"), ["Tel"] = Cs("Tel1"), ["Fax"] = Cs("Fax"), ["Tarih"] = row.Date, ["VadeGunu"] = (decimal)(vade - row.Date).TotalDays, ["CariHesapBakiyesi"] = bakiye,
                ["GenelOrtalamVade"] = ort, ["GenelOrtalamaVadeGun"] = (decimal)ortalamaVade, ["PlasiyerAdi"] = row.SalespersonName, ["PlasiyerKodu"] = row.SalespersonCode, ["Kullanıcı"] = user, ["Filtreler"] = " Tarih : " + until.ToString("dd.MM.yyyy"), ["BelgeNo"] = row.Number, ["Aciklama"] = row.Description, ["Turu"] = row.Type,
                ["GecErkenGun"] = (decimal)(vade - today.Date).TotalDays, ["OrtalamaVade"] = ort.ToString("dd.MM.yyyy") + " (" + ortalamaVade.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")) + ")",
                ["DovizTuru"] = row.Currency ?? "TRY", ["DovizTutar"] = row.ForeignAmount, ["DovizKuru"] = row.Rate, ["DovizAcikTutar"] = row.Currency is null ? n : row.Rate is { } rate && rate != 0 ? n / rate : (decimal?)null,
                ["RutGunu"] = Cf("RutGunu") switch { 1 => "Pazartesi", 2 => "Salı", 3 => "Çarşamba", 4 => "Perşembe", 5 => "Cuma", 6 => "Cumartesi", 7 => "Pazar", _ => "Belirsiz" }
            });
        }
        return rows;
    }
}
