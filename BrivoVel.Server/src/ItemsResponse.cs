namespace BrivoVel.Server;

/// <summary>A list answer of the retail agent routes: {"items": [...]}.</summary>
internal sealed record ItemsResponse<T>(T Items);
