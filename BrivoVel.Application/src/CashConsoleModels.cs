/*
 * Immutable positional records holding one result: per-day figures, named cards with value series,
 * and overall totals, all set by whatever builds them.
 */
namespace BrivoVel.Application;

using System;
using System.Collections.Generic;

public sealed record CashConsoleDay(
	DateTime Date,
	decimal Incoming,
	decimal Outgoing,
	decimal Opening,
	decimal Balance
);

/// <summary>
/// Record equality compares Values by array reference, so two cards with identical numbers in
/// separate arrays are not equal.
/// </summary>
public sealed record CashConsoleCard(
	string Key,
	string Name,
	bool Outgoing,
	decimal Total,
	decimal[] Values
);

/// <summary>
/// Holds no logic; its totals are not checked against Items, Days or Cards.
/// </summary>
public sealed record CashConsoleResult(
	DateTime AsOf,
	DateTime From,
	DateTime Until,
	string Currency,
	IReadOnlyList<CashConsoleRow> Items,
	IReadOnlyList<CashConsoleDay> Days,
	IReadOnlyList<CashConsoleCard> Cards,
	decimal Assets,
	decimal Incoming,
	decimal Outgoing,
	decimal Balance,
	decimal Average,
	decimal FinancialBalance
);
