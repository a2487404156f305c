namespace BrivoVel.Server;

/// <summary>A one-field answer body; it is written as <c>{"message": …}</c>, as the other handlers write their error text.</summary>
internal sealed record Payload<T>(T Message);
