using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

public class MaterialRulesTests
{
    [Fact]
    public void CollectionRowCarriesTheCustomersIdentityNumber()
    {
        var rows = CustomerCollectionRules.Calculate(new Dictionary<string, object?> { ["Kodu"] = "C1", ["Adi"] = "Ali", ["TckNo"] = "12345678901" },
            [new CollectionMovement(1, new DateTime(2025, 3, 1), null, 100, 0, "1", "", "", "", "", null, null, null)], new DateTime(2025, 3, 10), new DateOnly(2025, 3, 10), "u");
        Assert.Equal("12345678901", Assert.Single(rows)["TckNo"]);
    }

    [Fact]
    public void ClassicStockRowWeighsTheStockByTheCardsNetKg()
    {
        var move = new StockStatusMovement(new MaterialCostMovement(1, new DateTime(2025, 3, 1), 1, 1, 4, 40, null, null, null, null, null, null, null, null, "A"), false);
        var row = MaterialClassicRules.Stock(new Dictionary<string, object?> { ["Brm1NetKg"] = 2.5m }, [move],
            new MaterialStockMenuFilter(new DateOnly(2025, 3, 1), new DateOnly(2025, 3, 31), ["A"], []), false, 0, 0, 0);
        Assert.Equal(10m, row["Kg"]);
    }

    [Fact]
    public void NormalCountTotalsKeepShortageAndSurplusApart()
    {
        var totals = MaterialCounting.NormalTotals([(MaterialCounting.Normal(7, 10, 1), 1m), (MaterialCounting.Normal(7, 5, 1), 1m)]);
        Assert.Equal((3m, 2m), (totals.ShortageQuantity, totals.SurplusQuantity));
    }
}
