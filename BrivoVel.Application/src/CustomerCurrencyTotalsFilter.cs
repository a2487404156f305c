/*
 * A date range, status and hidden filters defaulting to "all", and a HideTry flag.
 */
namespace BrivoVel.Application;

public sealed record CustomerCurrencyTotalsFilter(
    DateTime From, DateTime To, string Status = "all", string Hidden = "all", bool HideTry = false);
