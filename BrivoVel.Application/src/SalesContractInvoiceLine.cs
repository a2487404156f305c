/*
 * Immutable line of an invoice: unit, quantities, price, taxes and total.
 */
namespace BrivoVel.Application;

public sealed record SalesContractInvoiceLine(string Unit,decimal Quantity,decimal Factor,int Sequence,decimal Price,decimal Vat,decimal Tax,decimal Total);
