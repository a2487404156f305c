/*
 * Immutable request record; unset optional members default to zero, null or "list".
 */
namespace BrivoVel.Application;

public sealed record SalesContractCommand(int Id, string Version, string Scope, string Command, int Child = 0, string ChildVersion = null, string Origin = "list", int Parent = 0, string Lease = null);
