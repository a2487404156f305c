
/*
 * Defines immutable input records for editing, commanding and billing dispatch documents, plus a
 * rule that validates freight figures and derives the missing amount from the chosen basis.
 */
namespace BrivoVel.Application;

public sealed record DispatchEditInput(
    InvoiceEditInput Document,
    DateTime DispatchDate,
    bool ShippingOnly = false,
    DispatchSupplementInput? Supplement = null);

public sealed record DispatchFreightInput(bool Free = true, decimal Quantity = 0m, decimal Price = 0m, decimal Total = 0m, string Basis = "price");
public sealed record DispatchAttachmentInput(string Name, string Description, string Content);
public sealed record DispatchSupplementInput(string Version, DispatchFreightInput Freight, DispatchAttachmentInput[] Added, int[] Removed);

public static class DispatchFreightRules
{
    /// <summary>
    /// Returns a copy of the input; with basis "price" Total becomes Quantity times Price rounded
    /// to two places half-to-even, e.g. 3 × 2.505 = 7.515 gives 7.52.
    /// </summary>
    public static DispatchFreightInput Calculate(DispatchFreightInput input)
    {
        if (input.Quantity < 0 || input.Price < 0 || input.Total < 0 || input.Quantity > 100000000 || input.Price > 100000000 || input.Basis is not ("price" or "total"))
            throw new ArgumentException("Nakliye miktarı/fiyatı/tutarı geçersiz.");
        if (input.Basis == "price")
            return input with { Total = decimal.Round(input.Quantity * input.Price, 2, MidpointRounding.ToEven) };
        // With basis "total" and zero quantity, only a zero total is accepted and Price is set to
        // 0, avoiding division by zero.
        if (input.Quantity <= 0) { if (input.Total != 0) throw new ArgumentException("Tutar üzerinden nakliye hesabı için miktar sıfırdan büyük olmalıdır."); return input with { Price = 0 }; }
        // Derives the unit price, e.g. Total 10 over Quantity 3 gives 3.33.
        return input with { Price = decimal.Round(input.Total / input.Quantity, 2, MidpointRounding.ToEven) };
    }
}
public sealed record DispatchCommandInput(string Version, string Scope, bool Confirmed = false, string Reason = "", DateTime? Date = null, string? Number = null, string? DocumentNumber = null, string? Description = null, InvoiceTransport? Transport = null, bool StockWarningConfirmed = false, string? ElectronicDispatchNumberApproval = null);
public sealed record DispatchBillingSource(int Id, string Version);
