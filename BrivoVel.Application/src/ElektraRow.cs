/*
 * One parsed import row: its 1-based source row, its group ordinal, and cell values, with amounts
 * set to 0 when unparsable.
 */
namespace BrivoVel.Application;

public sealed record ElektraRow(
    int Row,
    int Group,
    DateTime Date,
    string Branch,
    string Number,
    string Reservation,
    string CustomerName,
    string Address,
    string TaxOffice,
    string TaxNumber,
    string Status,
    string Currency,
    decimal Net,
    decimal Taxes,
    decimal Total);
