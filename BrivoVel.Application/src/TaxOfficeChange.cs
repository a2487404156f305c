/*
 * Immutable record holding one tax office row keyed by an integer Id.
 */
namespace BrivoVel.Application;

public sealed record TaxOfficeChange(int Id, string Kod, string Adi, string Il);
