using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

// The rules AccountingVoucherStore.Adjustment runs for the inflation "correct" action.
public class AccountingAdjustmentTests
{
    [Fact]
    public void A_correction_moves_the_increase_from_the_correction_account_to_the_difference_account()
    {
        // 1000 × 1.45 = 1450: the 450 increase debits difference (7) and credits correction (9).
        var lines = AccountingAdjustments.Correction(7, 9, 1000, 1000, 1000 * AccountingAdjustments.Coefficient(0, 145, 100));
        Assert.Equal([new AdjustmentLine(9, 7, 0, 450), new AdjustmentLine(7, 9, 450, 0)], lines);
        Assert.Equal("Bilanço Değerleri Uygun Değil!", Assert.Throws<ArgumentException>(() => AccountingAdjustments.Correction(7, 9, 1000, 1000, 900)).Message);
    }
}
