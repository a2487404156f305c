namespace BrivoVel.Application;

/// <summary>
/// A weight or volume measure of an order line taken from its material card for the amount preview: the card field, its per-unit
/// value (null when the card has none), its stored value and the sign the line applies (-1, 1, or 2 for a host card).
/// </summary>
public sealed record OrderMeasurement(string Field, decimal? PerUnit, decimal Value, short Sign);
