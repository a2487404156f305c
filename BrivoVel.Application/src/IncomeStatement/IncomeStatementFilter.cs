/*
 * Carries the income statement options; Validate rejects out-of-range input with
 * ArgumentException.
 */
namespace BrivoVel.Application.IncomeStatement;
public sealed record IncomeStatementFilter(int Year, string[] Categories, string[] Warehouses, int Cost, int Connection, int Method, bool IncludeReceipts, decimal[] Rates)
{
    public void Validate()
    {
        // Method's upper bound depends on Connection: 0 allows 0–4, and 1 allows only 0–1.
        if (Year < 1754 || Year > 9998 || Cost is < 0 or > 1 || Connection is < 0 or > 1 || Method < 0 || Method > (Connection == 0 ? 4 : 1))
            throw new ArgumentException("Yıl, stok maliyeti veya gider yöntemi geçersiz.");
        if (Categories is null || Warehouses is null || Rates is null || Rates.Length != 12 || Categories.Concat(Warehouses).Any(v => v is null || v.Length > 100))
            throw new ArgumentException("Kategori, ambar veya on iki aylık gider oranlarını kontrol edin.");
    }
}
