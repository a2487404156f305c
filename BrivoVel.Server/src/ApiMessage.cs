namespace BrivoVel.Server;

/// <summary>Error body of a 400 answer: { "message": "..." }.</summary>
internal sealed record ApiMessage(string Message);
internal sealed record ApiMessage<T>(T Message);
