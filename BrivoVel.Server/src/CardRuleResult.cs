namespace BrivoVel.Server;

/// <summary>The { items } answer body of a production document lookup (component plan, component results, number series).</summary>
internal sealed record CardRuleResult<T>(T Items);
