/*
 * Records holding quick price update settings: VAT, warehouse, payment-code and filter options,
 * on/off switches for each price group, and a column pairing a field with currency, type and
 * payment.
 */
namespace BrivoVel.Application;

public sealed record QuickPriceOptions(
    bool SalesVat = false,
    bool PurchaseVat = false,
    bool AllWarehouses = true,
    string[]? Warehouses = null,
    string PaymentCode = "PER",
    bool AddPaymentCode = false,
    string[]? Categories = null,
    string[]? Codes = null);

public sealed record QuickPriceSwitches(
    bool General = true,
    bool Usd = true,
    bool Eur = true,
    bool Gbp = true,
    bool Payment = true,
    bool S1 = true);

public sealed record QuickPriceColumn(
    string Field,
    int Currency,
    int Type,
    string Payment);
