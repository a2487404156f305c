namespace BrivoVel.Server;

/// <summary>Error body of a 400 answer: { "message": "..." }.</summary>
internal sealed record MessageOut<T>(T Message);
