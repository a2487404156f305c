namespace BrivoVel.Server;

/// <summary>
/// The { deleted } answer body: how many records were removed.
/// </summary>
internal sealed record DeletedCountAnswer<T>(T deleted);
