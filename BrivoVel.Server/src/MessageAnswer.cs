namespace BrivoVel.Server;

/// <summary>
/// The { message } answer body.
/// </summary>
internal sealed record MessageAnswer<T>(T message);
