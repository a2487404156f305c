using BrivoVel.Application;
using Xunit;

namespace BrivoVel.Tests;

/// <summary>Tax code rules that need no database.</summary>
public class TaxCodeTests
{
    // TaxCodeStore writes TaxCodeRules.Values: a withholding rate is Pay/Payda, so 11/10 is refused with its message, and a new
    // code takes the company; loading defaults leaves the accounts alone.
    [Fact]
    public void A_withholding_code_needs_pay_within_payda_and_a_new_one_belongs_to_the_company()
    {
        var mode = TaxCodeRules.Mode("withholding");
        var error = Assert.Throws<ArgumentException>(() => TaxCodeRules.Values(mode, new TaxCodeChange(0, "699", "Deneme", 11, 10), true, "01", false));
        Assert.Equal("699 kodlu tevkifatın pay ve paydası sıfırdan büyük olmalı, pay paydadan büyük olamaz.", error.Message);
        var values = TaxCodeRules.Values(mode, new TaxCodeChange(0, " 624 ", "Yük Taşımacılığı", 2, 10, "191", "360"), true, "01", false);
        Assert.Equal(("624", 2m, 10m, "191", "360", "01"), ((string)values["Kodu"]!, (decimal)values["Pay"]!, (decimal)values["Payda"]!, (string)values["TevkifatIndKdvHesapKodu"]!, (string)values["TevkifatOdenecekVergiHesabi"]!, (string)values["SirketKodu"]!));
        Assert.False(TaxCodeRules.Values(mode, TaxCodeRules.Defaults(mode)[0], false, "01", true).ContainsKey("TevkifatIndKdvHesapKodu"));
    }
}
