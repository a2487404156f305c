/*
 * Describes how an order is referenced for conversion into an invoice or dispatch, maps the order
 * kind and target to a numeric document type, and checks that an order header may still be
 * shipped.
 */
namespace BrivoVel.Application;

public sealed record OrderConversionReference(
    int Id,
    string Version,
    string Target,
    int[] LineIds,
    int LoadingOrderId = 0,
    bool LoadingHidden = false,
    bool SkipInactive = false);

public sealed record OrderConversionInput(
    InvoiceEditInput Document,
    OrderConversionReference Source,
    DateTime DispatchDate);

public static class OrderConversionRules
{
    public static bool Prepared(string target) => target is "prepared-invoice" or "prepared-dispatch";
    public static bool Dispatch(string target) => target is "dispatch" or "prepared-dispatch";
    /// <summary>
    /// Prepared targets fold into their base target first, so ("sales", "prepared-dispatch") gives
    /// 18. "service" is accepted only for sales, and any other pair throws.
    /// </summary>
    public static int Type(string kind, string target) => (kind, target switch
    {
        "prepared-invoice" => "invoice",
        "prepared-dispatch" => "dispatch",
        _ => target,
    }) switch
    {
        ("sales", "invoice") => 8,
        ("sales", "dispatch") => 18,
        ("sales", "service") => 9,
        ("purchases", "invoice") => 1,
        ("purchases", "dispatch") => 11,
        _ => throw new ArgumentException("Sipariş dönüşüm türü geçersiz."),
    };
    public static void ValidateHeader(int state, int shipping, bool approved, bool approvalRequired)
    {
        if (state != 0) throw new ArgumentException("İptal veya farklı durumdaki sipariş sevk edilemez.");
        // Shipping states 1, 3 and 4 each block conversion with their own message. Other values
        // pass.
        if (shipping is 1 or 3 or 4) throw new ArgumentException(shipping == 1 ? "Siparişin tamamı sevk edilmiş." : shipping == 3 ? "Sipariş sevk edilemez durumunda." : "Siparişin sevki kapatılmış.");
        if (approvalRequired && !approved) throw new ArgumentException("Sipariş sevki için onay gerekli.");
    }
}

public sealed record OrderSkippedMaterial(int LineId, string OrderNumber, string Code, string Name, decimal Quantity, string Unit);

/// <summary>
/// Carries the skipped lines so the caller can report them when every remaining line was inactive.
/// </summary>
public sealed class OrderInactiveOnlyException(OrderSkippedMaterial[] skipped) : ArgumentException("Kalan tüm kalemler kullanım dışı olduğu için belge oluşturulmadı.")
{
    public OrderSkippedMaterial[] Skipped => skipped;
}
