/*
 * Immutable records that pair ids with a scope and version string.
 */
namespace BrivoVel.Server;

internal sealed record BankLiveMatchCommand(int Id, int TargetId, string Scope, string Version);

internal sealed record BankLiveImport(int AccountId, string Scope, string Version);
