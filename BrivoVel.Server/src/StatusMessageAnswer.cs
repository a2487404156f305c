namespace BrivoVel.Server;

/// <summary>
/// The { status, message } answer body.
/// </summary>
internal sealed record StatusMessageAnswer<T1, T2>(T1 status, T2 message);
