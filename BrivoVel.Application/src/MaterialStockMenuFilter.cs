/*
 * Collects every Stock Status menu filter. Stock turns the shared date, warehouse, category, cost,
 * status and visibility fields into a StockStatusFilter, and Validate checks those with
 * StockStatusRules. It then checks the report-only code, department, sector and use filters
 * itself.
 */
namespace BrivoVel.Application;

/// Stok Durumu menüsünün tüm ERP ve rapor süzgeçleri.
public sealed record MaterialStockMenuFilter(DateOnly From, DateOnly To, string[] Warehouses, string[] Categories, int CostMethod = 0, string Status = "active", string Visibility = "all", string CodeFrom = "", string CodeTo = "", string CategoryPattern = "", string Special1 = "", string[] Departments = null, bool IncludeUnmoved = false, int[] Sectors = null, int[] Uses = null)
{
    /// Stok kaynağı için aynı çekirdek süzgeci üretir.
    public StockStatusFilter Stock => new(From, To, Warehouses, Categories, CostMethod, Status, Visibility);

    public void Validate()
    {
        StockStatusRules.Validate(Stock);
        // The four strings must be non-null and at most 100 characters, with no control
        // characters. Null arrays pass; for Sectors and Uses only the count is limited, at 500.
        if (new[] { CodeFrom, CodeTo, CategoryPattern, Special1 }.Any(s => s is null || s.Length > 100 || s.Any(char.IsControl)) || Departments?.Length > 500 || Departments?.Any(s => s is null || s.Length > 100 || s.Any(char.IsControl)) == true || Sectors?.Length > 500 || Uses?.Length > 500) throw new ArgumentException("Malzeme raporu kod/bölüm filtresi geçersiz.");
    }
}
