namespace BrivoVel.Server;

/// <summary>A single answer of the retail agent routes: {"item": ...}, null when there is none.</summary>
internal sealed record ItemResponse<T>(T Item);
