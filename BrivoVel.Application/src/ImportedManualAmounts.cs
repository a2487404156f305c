/*
 * Manually entered line amounts. Calculate uses each one only when it is positive.
 */
namespace BrivoVel.Application;

public sealed record ImportedManualAmounts(decimal Net, decimal Tax, decimal Total);
