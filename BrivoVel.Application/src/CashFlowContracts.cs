using System;
using System.Collections.Generic;

namespace BrivoVel.Application
{
  /// <summary>
  /// Represents a card charge.
  /// </summary>
  /// <param name="Card">The card identifier.</param>
  /// <param name="Date">The charge date.</param>
  /// <param name="Amount">The amount of the charge.</param>
  public sealed record CashFlowCharge(int Card, DateTime Date, decimal Amount);

  /// <summary>
  /// Provides a snapshot of the entries, budget lines and balances required to generate a cash flow projection.
  /// </summary>
  /// <param name="Today">The current date used as the starting point of the projection.</param>
  /// <param name="Cash">The current cash balance.</param>
  /// <param name="Bank">The current bank balance.</param>
  /// <param name="Rate">The rate used by the projection.</param>
  /// <param name="Entries">The historical and open cash flow entries.</param>
  /// <param name="Budget">The budgeted cash flow entries.</param>
  /// <param name="Forecasts">Optional cash console forecasts.</param>
  public sealed record CashFlowSnapshot(
      DateTime Today,
      decimal Cash,
      decimal Bank,
      decimal Rate,
      IReadOnlyList<CashFlowEntry> Entries,
      IReadOnlyList<CashFlowBudget> Budget,
      IReadOnlyList<CashConsoleForecast>? Forecasts = null);
}
