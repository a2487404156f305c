namespace BrivoVel.Application;

/// <summary>
/// A connection between two transaction nodes, with the evidence for it.
/// </summary>
public sealed record FlowEdge(string From, string To, string Evidence, decimal? Amount = null);
