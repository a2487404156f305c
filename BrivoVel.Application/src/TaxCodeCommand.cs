/*
 * Record pairing a version string with an Id that defaults to zero.
 */
namespace BrivoVel.Application;

public sealed record TaxCodeCommand(string Version, int Id = 0);
