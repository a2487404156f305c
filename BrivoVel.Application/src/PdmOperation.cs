/*
 * Positional record holding an operation's sequence, name and minutes value.
 */
namespace BrivoVel.Application;

public sealed record PdmOperation(int Sequence, string Name, decimal Minutes);
