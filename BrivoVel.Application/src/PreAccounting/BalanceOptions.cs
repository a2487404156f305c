
/*
 * Balance options record; Stock and FixedAssets default true, Usd false, Hidden 0.
 */
namespace BrivoVel.Application.PreAccounting;

public sealed record BalanceOptions(int Hidden = 0, bool Stock = true, bool FixedAssets = true, bool Usd = false);
