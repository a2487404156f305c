using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

// The depreciation rule FixedAssetService.Depreciation runs for each asset of the period.
public class FixedAssetTests
{
    static readonly FixedAssetDepreciationInput Asset = new(1, new DateTime(2024, 1, 15), 5, 20, 1, true, 12000);

    [Fact]
    public void Straight_line_depreciation_runs_month_by_month_from_the_purchase_month()
    {
        var rows = FixedAssetCalculations.Depreciation(Asset, 2024, 3, []);
        Assert.Equal([200m, 200m, 200m], rows.Select(r => r.Amount));
        Assert.Equal(600m, rows[^1].Accumulated);
        Assert.Equal(11400m, rows[^1].Remaining);
        // Declining balance doubles the rate on what is left: 10000 left at 40% a year gives 333.33 a month.
        var declining = FixedAssetCalculations.Depreciation(Asset with { Method = 2 }, 2024, 2, [new(new DateTime(2024, 1, 1), 2000, 2000, 10000)]);
        Assert.Equal(10000m / 100 * 40 / 12, Assert.Single(declining).Amount);
    }

    [Fact]
    public void A_period_outside_the_calendar_is_refused()
    {
        var error = Assert.Throws<ArgumentException>(() => FixedAssetCalculations.Depreciation(Asset, 2024, 13, []));
        Assert.Equal("Amortisman dönemi geçersiz.", error.Message);
    }
}
