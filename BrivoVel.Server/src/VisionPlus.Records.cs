/*
 * Declares record shapes for a document with header fields, totals, a location map and an array of
 * line items, plus an exception type that carries only a message.
 */
using System.Collections.Generic;

namespace BrivoVel.Server;

/// <summary>
/// Record equality compares Raw by reference, so two lines with equal dictionary contents still
/// differ.
/// </summary>
internal sealed record VisionPlusLine(
    string Code,
    string Name,
    string Barcode,
    string Unit,
    decimal Factor,
    decimal Quantity,
    decimal Price,
    decimal Vat,
    decimal Discount1,
    decimal Discount2,
    Dictionary<string, string> Raw);

/// <summary>
/// Error may be left out and then defaults to an empty string.
/// </summary>
internal sealed record VisionPlusDocument(
    int Id,
    int Mode,
    string Number,
    string DocumentNumber,
    System.DateTime Date,
    string Currency,
    string Description,
    string Time,
    string CustomerCode,
    string CustomerName,
    string TaxNumber,
    string Salesperson,
    string Payment,
    decimal Gross,
    decimal Net,
    decimal Discount,
    decimal Vat,
    Dictionary<string, string> Location,
    VisionPlusLine[] Lines,
    string Error = "");

/// <summary>
/// Adds nothing beyond the base exception's message.
/// </summary>
internal sealed class VisionPlusMappingException(string message) : System.Exception(message)
{
}
