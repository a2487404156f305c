/*
 * Immutable pairing of an integer identifier with a version string.
 */
namespace BrivoVel.Application;

public sealed record InvoiceOrderSource(int Id, string Version);
