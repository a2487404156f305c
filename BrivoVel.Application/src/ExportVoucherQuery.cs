/*
 * Positional records that carry export commands for vouchers and costs, plus cost lines, cost
 * shares and order totals; they hold data only and add no behavior.
 */
namespace BrivoVel.Application;

public sealed record ExportVoucherCommand(string Scope, string Version, string DocumentVersion = "");

public sealed record ExportCostCommand(string Scope, string Version, string Key, int[] Selected);

public sealed record ExportCostLine(int Id, decimal Quantity, decimal Net);

public sealed record ExportCostShare(int Id, decimal Amount, decimal Price);

public sealed record ExportOrderTotals(decimal Net, decimal Tax, decimal Total, decimal ForeignNet, decimal ForeignTax, decimal ForeignTotal);

/// <summary>
/// Rate is nullable, so an amount can be built without one.
/// </summary>
public sealed record ExportOrderAmount(decimal Net, decimal Tax, decimal Total, decimal ForeignTotal, decimal? Rate);
