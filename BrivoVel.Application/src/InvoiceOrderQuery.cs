/*
 * Describes a paged order lookup for appending orders to an invoice, checks its fields, and
 * computes the quantity still open on an order line.
 */
namespace BrivoVel.Application;

public sealed record InvoiceOrderQuery(
    int Type,
    int CustomerId,
    int InvoiceId = 0,
    int OrderId = 0,
    bool Headers = false,
    int Page = 1,
    int Size = 100,
    string? Search = null,
    string? Sort = null,
    bool Descending = true,
    string? Filters = null);

public static class InvoiceOrderAppendRules
{
    /// <summary>
    /// Invoice type 1 maps to order type 1, and types 7 and 8 map to order type 2. Any other type
    /// throws.
    /// </summary>
    public static int OrderType(int invoiceType) => invoiceType switch
    {
        1 => 1,
        7 or 8 => 2,
        _ => throw new ArgumentException("Sipariş aktarımı için fatura türü uygun değil.")
    };

    public static void Validate(InvoiceOrderQuery query)
    {
        // This call is made only so that unsupported invoice types throw.
        OrderType(query.Type);
        if (query.CustomerId <= 0)
            throw new ArgumentException("Sipariş aktarımı için cari hesap seçilmelidir.");
        if (query.InvoiceId < 0 || query.OrderId < 0 || query.Page < 1 || query.Size is < 1 or > 500 ||
            query.Search?.Length > 100)
            throw new ArgumentException("Sipariş seçim alanlarını kontrol edin.");
    }

    /// <summary>
    /// A negative realized amount counts as zero: quantity 10 with realized -3 gives 10, and
    /// realized 4 gives 6.
    /// </summary>
    public static decimal Remaining(decimal quantity, decimal realized) =>
        quantity - Math.Max(0, realized);
}
