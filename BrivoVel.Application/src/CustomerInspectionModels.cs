/*
 * Immutable records carry a customer's movements, per-line results that add balance, open amounts,
 * a day count and an overdue flag, and an account grouping three line arrays with a balance and
 * three averages.
 */
using System;
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record CustomerInspectionMovement(
    int Id,
    DateTime Date,
    string Number,
    string Description,
    DateTime Due,
    decimal Debit,
    decimal Credit);

public sealed record CustomerInspectionLine(
    int Id,
    DateTime Date,
    string Number,
    string Description,
    DateTime Due,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    decimal OpenAmount,
    decimal RunningOpen,
    int? Days,
    bool Overdue);

/// <summary>
/// Both members are nullable, so an average may hold no date or no day value.
/// </summary>
public sealed record CustomerInspectionAverage(DateTime? Date, decimal? Days);

public sealed record CustomerInspectionAccount(
    CustomerInspectionLine[] Statement,
    CustomerInspectionLine[] OpenDue,
    CustomerInspectionLine[] OpenDate,
    decimal Balance,
    CustomerInspectionAverage AverageDue,
    CustomerInspectionAverage AverageDate,
    CustomerInspectionAverage DateOrderDue,
    decimal? PrintedTermDays);
