/*
 * Immutable record holding package and material ids with two decimal amounts.
 */
namespace BrivoVel.Application;

public sealed record PackingCountDetail(
	int     PackageId,
	int     MaterialId,
	decimal Quantity,
	decimal Multiplier);
