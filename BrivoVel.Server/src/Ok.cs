namespace BrivoVel.Server;

/// <summary>
/// The { ok } answer body.
/// </summary>
internal sealed record Ok<T>(T ok);
