/*
 * Immutable records hold a company card, one detail entry of that card, and a batch action over
 * items picked by id and version; they carry data only and no logic.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>
/// Numeric properties such as Limit, ClosingDay or BankId also accept quoted JSON numbers like
/// "1500.00" when deserialized.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CompanyCardSave(
    int Id,
    string Scope,
    string Version,
    string Name,
    string Number,
    DateTime Expiry,
    decimal Limit,
    int ClosingDay,
    int PaymentDays,
    int BankId,
    string CustomerCode
    );

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CompanyCardDetailSave(
    int Id,
    string Scope,
    string Version,
    DateTime Date,
    DateTime DueDate,
    decimal Amount,
    decimal PaidAmount,
    bool Paid,
    string Description
    );

internal sealed record CompanyCardSelection(
    int Id,
    string Version
    );

/// <summary>
/// Parameters that are left out take their defaults: Mode becomes "movements", while CardId and
/// Amount become zero.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CompanyCardBatch(
    string Scope,
    string Action,
    List<CompanyCardSelection> Items,
    int CardId = 0,
    DateTime? DueDate = null,
    decimal Amount = 0,
    bool Confirmed = false,
    string Mode = "movements"
    );
