/*
 * Declares records for a fixed-asset period and a revaluation, where Inflation defaults to true
 * and BasisDate to null.
 */
namespace BrivoVel.Application;

public sealed record FixedAssetPeriod(string Scope, string Version, int Year, int Month, bool Revalued, string Description);
public sealed record FixedAssetRevaluation(string Scope, string Version, DateTime Date, DateTime AcquiredThrough, int Method, decimal Rate, bool ReplaceSameDate, bool Inflation = true, DateTime? BasisDate = null);
