/*
 * Immutable records hold cash movements, account details and a report snapshot made of named
 * tables, each with columns and dictionary rows.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Application;

public sealed record CashReportMovement(
    int Id,
    int CashId,
    DateTime Date,
    decimal Debit,
    decimal Credit,
    decimal Total,
    decimal Rate,
    int Currency,
    int? Type,
    bool Converted,
    int? ProjectId,
    IReadOnlyDictionary<string, object?> Fields);

public sealed record CashReportAccount(
    int Id,
    string Code,
    string Name,
    int Currency,
    string CurrencyName);

/// <summary>
/// A column declared with only a name gets the type "string".
/// </summary>
public sealed record ReportDataColumn(string Name, string Type = "string");

public sealed record ReportDataTable(
    string Name,
    IReadOnlyList<ReportDataColumn> Columns,
    IReadOnlyList<Dictionary<string, object?>> Rows);

public sealed record ReportDataSnapshot(
    string DataSetName,
    string DataMember,
    string ReportClass,
    IReadOnlyList<ReportDataTable> Tables)
{
    /// <summary>
    /// Stays null unless set in an object initializer when the snapshot is created.
    /// </summary>
    public IReadOnlyDictionary<string, string>? ExcelInfo { get; init; }
}
