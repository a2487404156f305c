namespace BrivoVel.Server;

/// <summary>
/// The { error } answer body.
/// </summary>
internal sealed record Fail<T>(T error);
