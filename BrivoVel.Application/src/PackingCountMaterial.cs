/*
 * Immutable record of a material's integer id and four descriptive strings.
 */
namespace BrivoVel.Application;

public sealed record PackingCountMaterial(
	int    Id,
	string Code,
	string Name,
	string Unit,
	string Category);
