namespace BrivoVel.Server;

/// <summary>
/// Scope and Version must repeat the values DeletePreview returned, or Delete fails Session with a
/// 409.
/// </summary>
internal sealed record BankTrackingCommand(int Id, string Scope, string Version);
