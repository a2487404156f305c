/*
 * Holds the inputs for pricing one document line as an immutable positional record, with value
 * equality from the record type.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;

/// <summary>
/// The last four parameters default to null, so callers can leave out material lists, fields, stock
/// keys and dispatch billing.
/// </summary>
internal sealed record DocumentLinePriceInput(
    string Kind,
    int DocumentId,
    int Type,
    int MaterialId,
    int CustomerId,
    DateTime Date,
    string? Unit,
    int UnitSequence,
    decimal UnitFactor,
    string Action,
    int[]? MaterialIds = null,
    string[]? Fields = null,
    DocumentLineStockKey[]? StockKeys = null,
    DispatchBillingReference? DispatchBilling = null
);
