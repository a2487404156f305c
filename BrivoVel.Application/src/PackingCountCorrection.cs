/*
 * Immutable record pairing an integer material id with a string value.
 */
namespace BrivoVel.Application;

public sealed record PackingCountCorrection(
	int    MaterialId,
	string Value);
