/*
 * Holds one received invoice's header, amounts, lines and blocker messages as an immutable
 * positional record.
 */
using System;

namespace BrivoVel.Application;

/// <summary>
/// Trailing parameters are optional: receiver fields default to empty, exchange rate to 1, other
/// taxes and withholding to 0.
/// </summary>
public sealed record IncomingInvoiceDocument(
    string Number,
    string Uuid,
    DateTime Date,
    string Currency,
    string Type,
    string Profile,
    string SupplierTaxId,
    string SupplierName,
    decimal Net,
    decimal Tax,
    decimal Total,
    IncomingInvoiceLine[] Lines,
    string[] Blockers,
    string ReceiverTaxId = "",
    string ReceiverName = "",
    decimal ExchangeRate = 1,
    decimal OtherTaxes = 0,
    decimal Withholding = 0);
