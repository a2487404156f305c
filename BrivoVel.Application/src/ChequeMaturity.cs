/*
 * Immutable records for one dated debit/credit movement with an optional due date, and a computed
 * maturity result.
 */
using System;

namespace BrivoVel.Application;

public sealed record ChequeMaturityMovement(
    DateTime Date,
    DateTime? DueDate,
    decimal Debit,
    decimal Credit);

public sealed record ChequeMaturityResult(
    DateTime CustomerAverage,
    decimal ValorDays,
    decimal? ValorAmount,
    string StoredDays);
