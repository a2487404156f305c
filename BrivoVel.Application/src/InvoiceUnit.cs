/*
 * Immutable record pairing a unit name with a sequence and a decimal factor.
 */
namespace BrivoVel.Application;
public sealed record InvoiceUnit(int Sequence, string Name, decimal Factor);
