/*
 * Balance trend request for a year and month; flags default on.
 */
namespace BrivoVel.Application.PreAccounting;

public sealed record BalanceTrendRequest(int Year, int Month, int Hidden = 0, bool Stock = true, bool FixedAssets = true);
