/*
 * Holds the optional invoice fields for free dispatch and order references, foreign trade and
 * consignment, and checks them against an invoice type. Validate throws ArgumentException at the
 * first rule that fails. A payment plan line pairs a payment id with a total.
 */
namespace BrivoVel.Application;

public sealed record InvoiceOtherInput(
    bool DispatchInstead = false,
    string? FreeDispatchNumber = "",
    DateTime? FreeDispatchDate = null,
    string? FreeOrderNumber = "",
    DateTime? FreeOrderDate = null,
    bool? ForeignTrade = null,
    int? ExportId = null,
    int? ImportId = null,
    bool? Consignment = null,
    int? ConsignmentStockEffect = null)
{
    public static bool HasDispatchSection(int type) => type is 1 or 3 or 6 or 8;

    public void Validate(int type)
    {
        // A stock effect needs Consignment to be set. When Consignment is true the effect may be
        // null, 0 or 1; when it is false, only null or -1.
        if ((ConsignmentStockEffect.HasValue && !Consignment.HasValue)
            || (Consignment == true && ConsignmentStockEffect is not (null or 0 or 1))
            || (Consignment == false && ConsignmentStockEffect is not null and not -1))
            throw new ArgumentException("Emanet stok etkisi seçimi geçersiz.");
        // Null ids pass, because a lifted comparison with null is false.
        if (ExportId < 0 || ImportId < 0)
            throw new ArgumentException("Dış ticaret fiş seçimi geçersiz.");
        // The number fields default to an empty string, so null is rejected rather than read as
        // empty.
        if (FreeDispatchNumber == null || FreeOrderNumber == null
            || FreeDispatchNumber.Length > 50 || FreeOrderNumber.Length > 50)
            throw new ArgumentException("Serbest irsaliye/sipariş numarası en fazla 50 karakter olabilir.");
        if (FreeDispatchDate is { Year: < 1900 } || FreeOrderDate is { Year: < 1900 })
            throw new ArgumentException("Serbest belge tarihi geçersiz.");
        // Invoice types other than 1, 3, 6 and 8 must leave all four free fields empty or null.
        if (!HasDispatchSection(type) && (!string.IsNullOrEmpty(FreeDispatchNumber)
            || FreeDispatchDate is not null || !string.IsNullOrEmpty(FreeOrderNumber)
            || FreeOrderDate is not null))
            throw new ArgumentException("Bu belge türünde serbest irsaliye/sipariş alanları kullanılmaz.");
    }
}

public sealed record InvoicePaymentPlanLine(int PaymentId, decimal Total);
