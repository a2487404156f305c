/*
 * Records for a context action request: the items with their versions, plus confirmation flags.
 */
namespace BrivoVel.Application;

public sealed record InvoiceContextItem(int Id, string Version, string? Kind = null);
public sealed record InvoiceContextCommand(
    string Action,
    InvoiceContextItem[] Items,
    bool Confirmed = false,
    bool StockWarningConfirmed = false,
    bool RiskLimitConfirmed = false);
