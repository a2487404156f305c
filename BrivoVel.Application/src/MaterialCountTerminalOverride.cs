/*
 * Pairs a material id and terminal string with a decimal quantity.
 */
namespace BrivoVel.Application;

public sealed record MaterialCountTerminalOverride(
    int MaterialId,
    string Terminal,
    decimal Quantity);
