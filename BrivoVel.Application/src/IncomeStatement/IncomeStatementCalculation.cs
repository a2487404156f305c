/*
 * Holds a snapshot, filter, category names, integer-keyed movement arrays and a cancellation token
 * as fixed state, and exposes the stock value for a date.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BrivoVel.Application.IncomeStatement;

public sealed partial class IncomeStatementCalculation {
    private readonly IncomeSnapshot erp;
    private readonly IncomeStatementFilter filter;
    private readonly string[] kategoriler;
    private readonly Dictionary<int, BelgeDetaylari[]> movements;
    private readonly CancellationToken cancellationToken;

    /// <summary>
    /// Passes the date unchanged to StokDegeriGetir and returns its result.
    /// </summary>
    public decimal StockValue(DateTime date) => StokDegeriGetir(date);
}
