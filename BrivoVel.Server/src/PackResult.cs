namespace BrivoVel.Server;

/// <summary>
/// The { items } answer body of a list.
/// </summary>
internal sealed record PackResult<T>(T items);
