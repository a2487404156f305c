/*
 * Immutable request records for retail incoming documents: a warehouse and date-range filter, an
 * id-and-version reference, a command that carries a scope, action, records and optional payload,
 * and a save request with header fields, lines and payments.
 */
using System;

namespace BrivoVel.Application;

public sealed record RetailIncomingFilter(string Warehouse, DateTime From, DateTime To, string Salesperson = "");

public sealed record RetailIncomingRef(int Id, string Version);

/// <summary>
/// Members left out of a command default to no date, zero or null.
/// </summary>
public sealed record RetailIncomingCommand(
    string Scope,
    string Action,
    RetailIncomingRef[] Records,
    DateTime? Date = default,
    int LineId = 0,
    RetailIncomingLine Line = null,
    RetailIncomingPayment[] Payments = null,
    RetailIncomingFilter Filter = null);

public sealed record RetailIncomingSave(
    string Scope,
    string Warehouse,
    DateTime Date,
    int CustomerId,
    int Type,
    string Number,
    string NumberingMode,
    int NumberTemplateId,
    int Currency,
    decimal Rate,
    RetailIncomingLine[] Lines,
    RetailIncomingPayment[] Payments);
