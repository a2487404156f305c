/*
 * Computes monthly depreciation rows for a fixed asset up to a report month, index coefficients,
 * revaluation figures, and conversions between useful life and rate. Depreciation returns only
 * rows for months not already in the existing list, continuing the running total from them.
 */
namespace BrivoVel.Application;

/// <summary>Used fixed asset revaluation result.</summary>
public sealed record FixedAssetRevaluationResult(decimal Basis, decimal Coefficient, decimal Value, decimal Difference, decimal Accumulated, decimal AdjustedAccumulated, decimal DepreciationDifference);

/// <summary>Used fixed asset calculation functions.</summary>
public static class FixedAssetCalculations
{
    public static IReadOnlyList<FixedAssetDepreciationRow> Depreciation(
        FixedAssetDepreciationInput asset,
        int year,
        int month,
        IReadOnlyList<FixedAssetDepreciationRow> existing,
        Func<decimal, decimal>? storedAmount = null)
    {
        // Capping the year at 9998 keeps the loop's step past the report month a valid DateTime.
        if (year < 1 || year > 9998 || month < 1 || month > 12)
            throw new ArgumentException("Amortisman dönemi geçersiz.");

        var report = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        // When there are no existing rows, depreciation starts in January of the acquisition year,
        // or in the acquisition month when prorated.
        var first = existing.Count > 0 ? existing.Max(x => x.Date) : new(asset.Acquired.Year, asset.Prorated ? asset.Acquired.Month : 1, 1);
        DateTime expiry;
        try
        {
            // Convert.ToInt32 rounds the absolute life to even, so 4.5 gives 4. For example,
            // acquired 2020-03-15 with life 5 gives expiry 2025-03-31.
            var end = asset.Acquired.AddYears(Convert.ToInt32(Math.Abs(asset.Life)));
            expiry = new DateTime(end.Year, end.Month, DateTime.DaysInMonth(end.Year, end.Month));
        }
        catch (ArgumentException)
        {
            // Dates past year 9999 throw ArgumentOutOfRangeException, which this catch handles as
            // an ArgumentException.
            throw new ArgumentException("Amortisman süresi tarih aralığını aşıyor.");
        }
        var accumulated = existing.Sum(x => x.Amount);
        var result = new List<FixedAssetDepreciationRow>();
        for (var date = first; date <= report && date <= expiry; date = date.AddMonths(1))
        {
            if (existing.Any(x => x.Date.Year == date.Year && x.Date.Month == date.Month))
                continue;
            if (asset.Basis <= accumulated)
                continue;
            // Method 1 gives basis 12000 at rate 20 a flat 200 per month; method 2 doubles the
            // rate on the remaining value, so 400 in the first month. Other methods give rows of
            // 0.
            var amount = asset.Method switch
            {
                1 => asset.Basis / 100 * asset.Rate / 12,
                2 => (asset.Basis - accumulated) / 100 * (asset.Rate * 2) / 12,
                _ => 0m
            };
            if (asset.Basis < accumulated + amount) amount = asset.Basis - accumulated;
            result.Add(new(date, amount, accumulated + amount, asset.Basis - accumulated - amount));
            // The row keeps the computed amount, but the running total adds storedAmount's value
            // when it is given.
            accumulated += storedAmount?.Invoke(amount) ?? amount;
        }
        return result;
    }

    public static decimal IndexCoefficient(decimal? target, decimal? basis)
    {
        // A null or zero basis, a zero result or an overflow all yield 1.
        try { var value = target.GetValueOrDefault() / basis.GetValueOrDefault(); return value == 0 ? 1 : value; }
        catch (DivideByZeroException) { return 1; }
        catch (OverflowException) { return 1; }
    }

    /// <summary>
    /// Basis 1000, accumulated 400 and coefficient 1.2 give value 1200, difference 200, adjusted
    /// 480 and depreciation difference 80.
    /// </summary>
    public static FixedAssetRevaluationResult Revaluation(decimal basis, decimal accumulated, decimal coefficient) =>
        new(basis, coefficient, basis * coefficient, basis * coefficient - basis, accumulated, accumulated * coefficient, accumulated * coefficient - accumulated);

    public static decimal? LifeFromRate(decimal rate) => rate == 0 ? null : 100 / rate;
    public static decimal? RateFromLife(decimal life) => life == 0 ? null : 100 / life;
}
