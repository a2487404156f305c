/*
 * Immutable records that carry a customer's yearly account totals as monthly, per-document and
 * overall debit, credit and count figures.
 */
using System.Collections.Generic;

namespace BrivoVel.Contracts;

/// <summary>
/// Raw aggregate for one Month and Type pair.
/// </summary>
public sealed record CustomerAccountBucket(
    int Month,
    int Type,
    string TypeName,
    long Count,
    decimal Debit,
    decimal Credit);

public sealed record CustomerMonthlyTotal(
    int Id,
    int Month,
    string Name,
    long Count,
    decimal Debit,
    decimal Credit,
    decimal Difference,
    decimal Cumulative);

/// <summary>
/// Per-document summary that adds a Volume figure.
/// </summary>
public sealed record CustomerDocumentTotal(
    int Id,
    string Name,
    long Count,
    decimal Debit,
    decimal Credit,
    decimal Volume,
    decimal Difference);

/// <summary>
/// Demo is false unless the caller sets it explicitly.
/// </summary>
public sealed record CustomerAccountTotals(
    int Year,
    int CompanyYear,
    IReadOnlyList<int> Years,
    string Currency,
    IReadOnlyList<CustomerMonthlyTotal> Months,
    IReadOnlyList<CustomerDocumentTotal> Documents,
    decimal Debit,
    decimal Credit,
    decimal Difference,
    long Count,
    bool Demo = false);
