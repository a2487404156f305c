namespace BrivoVel.Server;

/// <summary>
/// The { message } answer body.
/// </summary>
internal sealed record bo<T>(T message);
