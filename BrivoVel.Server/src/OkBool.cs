namespace BrivoVel.Server;

/// <summary>The { ok } answer of a route that only reports success.</summary>
internal sealed record OkBool(bool Ok);
