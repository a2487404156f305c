/*
 * Checks a bank service invoice's type and lines, then computes its per-line and total amounts by
 * passing the lines to the general invoice calculation. It also splits a loan installment's
 * interest and tax in proportion to an allocated part.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// Kalem tabanlı banka hizmet faturasının belge sınıfı, tutar ve vergi
/// hesaplamasını temsil eden sınır davranışları.
/// </summary>
[JsonNumberHandling(
    JsonNumberHandling.AllowReadingFromString)]
public sealed record BankServiceInvoiceLine(int ServiceId, decimal Amount, decimal Vat, string Description = "");

/// <summary>
/// Numeric fields in both records may also arrive in JSON as quoted strings.
/// </summary>
[JsonNumberHandling(
    JsonNumberHandling.AllowReadingFromString)]
public sealed record BankServiceInvoiceInput(
    int Id,
    int Type,
    string Scope,
    string Version,
    int BankId,
    string Department,
    int WarehouseId,
    DateTime Date,
    string Number,
    string NumberMode,
    int NumberTemplateId,
    int CurrencyId,
    decimal Rate,
    bool? Hidden,
    int SalespersonId,
    int ProjectId,
    int CostCenterId,
    string Description,
    string DocumentNumber,
    BankServiceInvoiceLine[] Lines);

public sealed record BankServiceInvoiceAmounts(InvoiceLineAmounts[] Lines, decimal Net, decimal Vat, decimal Total);

public static class BankServiceInvoiceRules
{
    /// <summary>
    /// Only 54 and 59 are accepted: 54 maps to document type 4 and 59 to 9; any other value throws.
    /// </summary>
    public static int DocumentType(int type) => type switch { 54 => 4, 59 => 9, _ => throw new ArgumentException("Banka hizmet faturası türü geçersiz.") };

    public static BankServiceInvoiceAmounts Calculate(int type, BankServiceInvoiceLine[] lines)
    {
        // This runs before line validation, so a bad type is reported first.
        var documentType = DocumentType(type);

        // It needs 1 to 20 non-null lines, each with a positive service id and amount, a VAT rate
        // from 0 to 100, and a non-null description under 500 characters.
        if (lines is null || lines.Length is < 1 or > 20 || lines.Any(l => l is null || l.ServiceId <= 0 || l.Amount <= 0 || l.Vat < 0 || l.Vat > 100 || l.Description is null || l.Description.Length > 499))
            throw new ArgumentException("Hizmet, pozitif KDV hariç tutar ve %0–100 KDV girin (en fazla 20 kalem).");

        // Type 54 is calculated as purchases and 59 as sales. Each line becomes quantity 1 of unit
        // "ADET", with its amount as the unit price.
        var amounts = InvoiceCalculations.Calculate(new InvoiceEditInput(type == 54 ? "purchases" : "sales", 0, "", documentType, "", DateTime.Today, 0, "", 0, 0, DateTime.Today, "", "", "", "", "", 0, false,
            lines.Select(l => new InvoiceLineInput(0, l.ServiceId, "ADET", 1, l.Amount, l.Vat, new decimal[6], l.Description, 0)).ToArray(), null, "manual"));
        // The totals are sums of the per-line Net, Tax and Total values.
        return new(amounts.Lines, amounts.Lines.Sum(l => l.Net), amounts.Lines.Sum(l => l.Tax), amounts.Lines.Sum(l => l.Total));
    }

    public static (decimal Net, decimal Tax) LoanExpense(decimal allocation, decimal installment, decimal interest, decimal tax, decimal rate)
    {
        if (allocation <= 0 || installment <= 0 || allocation > installment || interest < 0 || tax < 0 || interest + tax > installment || rate <= 0)
            throw new ArgumentException("Kredi taksit faiz/vergi tutarları geçersiz.");
        // Interest and tax are scaled by allocation/installment and then by rate. For example,
        // allocation 50, installment 200, interest 40, tax 8 and rate 2 give (20, 4).
        return (interest * (allocation / installment) * rate, tax * (allocation / installment) * rate);
    }
}
