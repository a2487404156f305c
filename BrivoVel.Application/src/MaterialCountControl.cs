/*
 * Immutable record joining a material id with kind, terminal, quantity, active flag, scope and
 * version strings.
 */
namespace BrivoVel.Application;

public sealed record MaterialCountControl(
    int MaterialId,
    string Kind,
    string Terminal,
    decimal Quantity,
    bool Active,
    string Scope,
    string Version);
