using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

public class MaterialVoucherTests
{
    [Fact]
    public void LineFromCurrencyPriceConvertsQuantityToMainUnitButNotThePrice()
    {
        // 3 units at factor 12 is 36 in the main unit. The currency price 2 × 30 gives 60 per
        // entered unit, not per main unit. Gross is 3 × 60 = 180 and the currency total is 3 × 2 =
        // 6.
        var amount = MaterialVoucherRules.Amount(new MaterialVoucherLineAmount(3, 12, 0, 30, 2, true));
        Assert.Equal((36m, 60m, 180m, 2m, 6m), (amount.BaseQuantity, amount.UnitPrice, amount.Gross, amount.CurrencyPrice, amount.CurrencyTotal));
    }

    [Fact]
    public void LineWithoutUnitFactorIsRefused()
    {
        // A unit factor of 0 is refused with this message.
        var error = Assert.Throws<ArgumentException>(() => MaterialVoucherRules.Amount(new MaterialVoucherLineAmount(1, 0, 5, 1)));
        Assert.Equal("Malzeme birim çarpanı geçersiz.", error.Message);
    }

    [Fact]
    public void SlipWeightsOnMainUnitBasisMultiplyByTheUnitFactor()
    {
        // 5 × 12 = 60 main units, so gross is 60 × 0.5 = 30, net is 60 × 0.4 = 24 and volume is 60
        // × 0.01 = 0.6.
        var weights = MaterialVoucherRules.Weights([new MaterialVoucherWeight(5, 12, 0.5m, 0.4m, 0.01m)], true);
        Assert.Equal((30m, 24m, 0.6m), (weights.Gross, weights.Net, weights.Volume));
    }

    // MaterialVoucherReadStore.Validate, run before every voucher list: with prices hidden a price column is no sort key.
    [Fact]
    public void A_voucher_list_sorted_by_amount_is_refused_when_prices_are_hidden()
    {
        // With prices shown (false) the same sort passes.
        BrivoVel.Server.MaterialVoucherReadStore.Validate(new BrivoVel.Server.MaterialVoucherQuery(Sort: "Tutar"), false);
        var error = Assert.Throws<ArgumentException>(() => BrivoVel.Server.MaterialVoucherReadStore.Validate(new(Sort: "Tutar"), true));
        Assert.Equal("Malzeme fişi sorgusu geçersiz.", error.Message);
    }
}
