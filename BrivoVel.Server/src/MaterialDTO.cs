/*
 * Immutable records grouping warehouses, a list context with a construction flag, and expressions
 * with their dependencies.
 */
namespace BrivoVel.Server;

internal sealed record MaterialWarehouse(int Sequence, string Code, string Name);
internal sealed record MaterialListContext(MaterialWarehouse[] Warehouses, bool Construction);
internal sealed record MaterialProjection(string Expression, string[] Dependencies);
