/*
 * Single row quantity change tagged with scope and version; Delete is false when the caller omits
 * it.
 */
namespace BrivoVel.Application;

public sealed record MaterialCountMobileChange(
    string Scope,
    string Version,
    int RowId,
    decimal Quantity,
    bool Delete = false);
