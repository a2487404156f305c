namespace BrivoVel.Server;

using BrivoVel.Application;

/// <summary>
/// Input for the Sent Cancel action.
/// </summary>
internal sealed record SentCancelInput(int Id, string Version, string Reason, DateOnly Date);
