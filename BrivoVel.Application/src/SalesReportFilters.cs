/*
 * Validates a sales report request before it runs. A mode string must be one of five known report
 * names, and the filter record must pass checks on its date range, numeric selectors, selection
 * lists, code-range strings and visit options. Validate calls Code first, so an unknown mode fails
 * before any filter check. Each failure throws ArgumentException with a Turkish message.
 */
namespace BrivoVel.Application;

public sealed record SalesReportFilter(
    string Scope, DateTime From, DateTime To, string[]? Categories = null, string[]? Warehouses = null,
    int CustomerId = 0, int SalespersonId = 0, int Status = 0, int View = 0, bool WarningsOnly = true,
    bool LastEntryFallback = false, int Group = 0, int CostMethod = 0,
    string MaterialFrom = "", string MaterialTo = "", string CategoryFrom = "", string CategoryTo = "",
    string SubcategoryFrom = "", string SubcategoryTo = "", string GroupFrom = "", string GroupTo = "",
    bool AllDates = false, string VisitStatus = "Tümü", string Deviation = "Tümü", string CustomerCode = "");

public static class SalesReportFilters
{
    /// <summary>
    /// Any mode outside the five names, including null, falls to the discard arm and throws.
    /// </summary>
    public static string Code(string mode) => mode switch { "activity" => "2-3-13", "serial" => "2-3-18", "pending" => "2-3-20", "prices" => "2-3-21", "visits" => "2-3-22", _ => throw new ArgumentException("Satış raporu geçersiz.") };

    public static void Validate(string mode, SalesReportFilter f)
    {
        // The returned code is discarded; the call is made only for its throw on an unknown mode.
        Code(mode);
        // Only calendar dates are compared, so From 10 May 18:00 with To 10 May 09:00 passes.
        // Years must lie in 1753–9998.
        if (f.From.Year is < 1753 or > 9998 || f.To.Year is < 1753 or > 9998 || f.From.Date > f.To.Date || f.CustomerId < 0 || f.SalespersonId < 0 || f.Status is < 0 or > 4 || f.View is < 0 or > 2 || f.Group is < 0 or > 1 || f.CostMethod is < 0 or > 1) throw new ArgumentException("Rapor tarihi veya filtre seçimi geçersiz.");
        // Only the serial report requires a non-empty Categories array.
        if (mode == "serial" && f.Categories is not { Length: > 0 }) throw new ArgumentException("En az bir kategori seçiniz.");
        // A null list passes. A present list may hold at most 10000 entries, each non-null and at
        // most 100 characters.
        foreach (var list in new[] { f.Categories, f.Warehouses })
            if (list is { Length: > 10000 } || list?.Any(s => s is null || s.Length > 100) == true) throw new ArgumentException("Rapor seçimi geçersiz.");
        // Empty strings pass; null or anything over 100 characters fails.
        foreach (var value in new[] { f.MaterialFrom, f.MaterialTo, f.CategoryFrom, f.CategoryTo, f.SubcategoryFrom, f.SubcategoryTo, f.GroupFrom, f.GroupTo, f.CustomerCode })
            if (value is null || value.Length > 100) throw new ArgumentException("Kod aralığı geçersiz.");
        // Matching is exact and case-sensitive against the fixed option lists.
        if (!new[] { "Tümü", "Sıra Dışı", "Tamamlandı", "Devam" }.Contains(f.VisitStatus) || !new[] { "Tümü", "Sapmalı", "Sapmasız", "30 m+", "100 m+" }.Contains(f.Deviation)) throw new ArgumentException("Ziyaret filtresi geçersiz.");
    }
}
