/*
 * Immutable positional records that carry a controlled material count request and its per-material
 * difference, terminal, amount and total figures.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Application;

/// <summary>
/// Description and Overrides are optional; omitted, they become an empty string and null, so
/// readers of Overrides must handle null.
/// </summary>
public sealed record MaterialCountControlledRequest(
  string Scope,
  string Version,
  int WarehouseId,
  string Department,
  DateTime StockDate,
  DateTime? VoucherDate,
  bool Controlled,
  bool SavedStock,
  bool SkipZero,
  bool IncludeUnlotted,
  string PriceKind,
  int[] MaterialIds,
  string Description = "",
  MaterialCountTerminalOverride[]? Overrides = null
);

public sealed record MaterialCountDifference(
  decimal Shortage,
  decimal Surplus,
  decimal BaseQuantity,
  bool Counted
);

public sealed record MaterialCountTerminal(
  decimal Quantity,
  bool Active
);

/// <summary>
/// Records compare by value across all five amounts.
/// </summary>
public sealed record MaterialCountControlledAmount(
  decimal Count,
  decimal Difference,
  decimal PostedDifference,
  decimal PreviewAmount,
  decimal PostedAmount
);

public sealed record MaterialCountTotals(
  decimal ShortageQuantity,
  decimal SurplusQuantity,
  decimal ShortageAmount,
  decimal SurplusAmount,
  decimal DifferenceAmount
);
