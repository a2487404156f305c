/*
 * Maps each accounting report mode to a program code and checks a filter's values before use.
 * Validate calls Program first, so an unknown mode throws. It then checks date order and bounds,
 * numeric ranges and string lengths. Next come the id and stock selection arrays. Last, every
 * voucher type must be a key of AccountingVoucherRules.Types.
 */
namespace BrivoVel.Application;

public static class AccountingTransferRules
{
    /// <summary>
    /// Fourteen modes are listed; any other string throws.
    /// </summary>
    public static string Program(string mode) => mode switch
    {
        "period-trial" => "13-3-3",
        "period-trial-2" => "13-3-10",
        "official-inventory" => "13-3-11",
        "customer-control" => "13-3-12",
        "fast-trial" => "13-3-13",
        "legacy-ledger" => "13-3-14",
        "balance-records" => "13-3-15",
        "fast-trial-no-inflation" => "13-3-16",
        "current-trial" => "13-3-17",
        "service-totals" => "13-5-1",
        "pre-trial" => "13-5-2",
        "vat-ledger" => "13-3-20",
        "currency-trial" => "13-3-21",
        "rounding" => "13-2-6",
        _ => throw new ArgumentException("Muhasebe rapor modu tanımlı değil.")
    };

    public static void Validate(AccountingTransferFilter f)
    {
        // The result is discarded; the call is made only for its exception on an unknown mode.
        Program(f.Mode);
        // The null checks come before the Length checks, so short-circuit || stops a null string
        // from being dereferenced.
        if (f.From.Date < new DateTime(1753, 1, 1) || f.To.Date >= new DateTime(9999, 12, 31) || f.From.Date > f.To.Date || f.Hidden is < 0 or > 2 || f.Level is < 0 or > 8 || f.ProjectId < 0 || f.Currency < 1 || f.BalanceStatus is < 0 or > 4 || f.CostMethod is < 0 or > 5 || f.MaterialStatus is < 0 or > 2 || f.CodeFrom is null || f.CodeTo is null || f.Excluded is null || f.CodeFrom.Length > 100 || f.CodeTo.Length > 100 || f.Excluded.Length > 10000) throw new ArgumentException("Muhasebe rapor filtresi geçersiz.");
        // Null arrays are skipped; zero ids pass and only negatives are rejected.
        foreach (var ids in new[] { f.Projects, f.CostCenters, f.VoucherTypes })
            if (ids is not null && (ids.Length > 500 || ids.Any(v => v < 0))) throw new ArgumentException("Rapor seçimleri geçersiz.");
        foreach (var values in new[] { f.Warehouses, f.Categories })
            if (values is not null && (values.Length > 500 || values.Any(v => v is null || v.Length > 100))) throw new ArgumentException("Stok filtre seçimleri geçersiz.");
        // A null VoucherTypes yields null, which is not true, so the check is skipped.
        if (f.VoucherTypes?.Any(t => !AccountingVoucherRules.Types.ContainsKey(t)) == true) throw new ArgumentException("Fiş türü geçersiz.");
    }
}
