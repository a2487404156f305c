/*
 * Turns sales contract inputs into money figures: Generate builds an equal monthly installment
 * plan, the line-amount methods convert by a rate, and Totals nets materials against plans and
 * payments. Draft parses raw text leniently, runs it through Totals and EditedLineAmount, and
 * labels the resulting difference with DifferenceText.
 */
using System.Globalization;
namespace BrivoVel.Application;
public sealed record SalesContractQuote
(
    decimal Total,
    decimal ForeignTotal,
    string Currency);
/// Borçlanma Tarihi: Seçilen vade sayısına göre sözleşme tarihi ile aylık vadelerden üretilen ödeme planı satırı.
public sealed record SalesContractGeneratedInstallment
(
    int Number,
    DateTime DueDate,
    decimal Amount,
    string Description);
public static class SalesContractRules
{
    public const string Program = "14-5-4";
    /// Sözleşme Tarihi + vade sayısı kadar Ay: plan tarihi sözleşme tarihinden üretilir.
    /// Borçlanma Tutarı: Sözleşme Tutarı Taksit Sayısına bölünür ve iki basamağa yuvarlanır.
    public static IReadOnlyList<SalesContractGeneratedInstallment> Generate(DateTime start, decimal amount, int count)
    {
        if (count<1 || count>9999) throw new CardRuleException("Taksit sayısı 1–9999 arasında olmalıdır.");
        // Counting months as Year*12+Month-1 plus count, an index of 119988 or more puts the last
        // due date in year 9999 or later, so such plans are rejected before AddMonths runs.
        if (start.Year*12L+start.Month-1L+count>=119988L)
            throw new CardRuleException("Taksit vadesi desteklenen tarih aralığını aşıyor.");
        // Every row gets this same rounded share, so 100 over 3 installments gives 33.33 each and
        // 99.99 in total.
        var installment=decimal.Round(amount/count,2,MidpointRounding.AwayFromZero);
        return Enumerable.Range(1,count).Select(number=>new SalesContractGeneratedInstallment(
            number,start.Date.AddMonths(number),installment,$"{number}/{count} Numaralı  Taksit")).ToArray();
    }
    /// Döviz kuru 1'den büyükse döviz tutarı kurla çarpılır; aksi halde döviz tutarı aynen kullanılır.
    public static decimal LineAmount(decimal foreignAmount,decimal? rate)=>rate>decimal.One ? foreignAmount*rate.Value:foreignAmount;
    public static (decimal Foreign,decimal Standard) EditedLineAmount(decimal quantity,decimal unitPrice,decimal? rate)
    {
        var foreign=quantity*unitPrice;
        return (foreign,LineAmount(foreign,rate));
    }
    public static SalesContractTotals Totals(IEnumerable<decimal?> materialAmounts,IEnumerable<SalesContractPlanValue> plans,
        IEnumerable<decimal?> otherAmounts,IEnumerable<decimal?> realizedAdvances,SalesContractQuote? quote=null)
    {
        var material=materialAmounts.Sum(value=>value??0m);
        // Only plans typed exactly "Ara Ödeme" count as advance; any other type adds to others.
        decimal advance=0m,others=0m;foreach(var plan in plans){if(plan.Type=="Ara Ödeme") advance+=plan.Amount; else others+=plan.Amount;}
        var other=otherAmounts.Sum(value=>value??0m);
        var realized=realizedAdvances.Sum(value=>value??0m);
        // Materials 1000, realized 200, advance 300, other plans 400 and other amounts 50 leave a
        // difference of 50; without a quote, both totals fall back to the material sum and the
        // currency to TRY.
        return new(material,others,advance,other,realized,material-realized-others-advance-other,
            quote?.Total??material,quote?.ForeignTotal??material,string.IsNullOrWhiteSpace(quote?.Currency)?"TRY":quote.Currency);
    }

    public static decimal Decimal(string text,string label)
    {
        // Invariant culture with only a sign and a decimal point allowed, so "1.5" parses while
        // "1,5" or thousands separators throw with the label.
        if(!decimal.TryParse(text,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var value))
            throw new CardRuleException($"{label} geçersiz.");
        return value;
    }

    public static readonly string[] Tabs=["Malzemeler Ürünler","Ödeme Planı","Ek Diğer Bilgiler","Diğer Ödemeler (Alacaklar)","Peşinat Ödemeleri","Bağlantılı Teklif"];

    public static SalesContractDraftResult Draft(
        SalesContractDraftCalculation input,
        SalesContractQuote? quote = null)
    {
        if (input.Plans is not null && input.Plans.Any(plan=>plan is null)) throw new ArgumentException("Taslak ödeme planı satırı geçersiz.");
        // Blank text becomes zero; unparseable text also becomes zero but increments invalid,
        // which Draft returns as the count of rejected fields.
        var invalid=0;decimal Number(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0m;
            if (decimal.TryParse(text,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var value)) return value;
            invalid++;return 0m;
        }
        var plans=(input.Plans??[]).Select(plan=>new SalesContractPlanValue(0,string.Empty,default,Number(plan.Amount),plan.Type,1,string.Empty)).ToArray();
        var totals=Totals((input.Materials??[]).Select(item=>(decimal?)Number(item)).ToArray(),plans,
            (input.Others??[]).Select(item=>(decimal?)Number(item)).ToArray(),(input.Advances??[]).Select(item=>(decimal?)Number(item)).ToArray(),quote);
        // A blank or unparseable rate becomes zero, leaving the standard amount equal to quantity
        // times unit price.
        var edited=EditedLineAmount(Number(input.Quantity),Number(input.UnitPrice),Number(input.Rate));
        return new(totals,invalid,DifferenceText(totals.Difference),edited.Foreign,edited.Standard);
    }

    /// Pozitif fark: ödemeler veya planlama eksik; negatif: fazla; sıfır: fark yok.
    public static string DifferenceText(decimal difference)=>difference>0m?$"{Display(difference)} Fark Var Ödemeler veya Planlama Eksik!"
        :difference<0m?$"{Display(difference)} Fark Var Ödemeler Veya Planlama Fazla":"Fark Yok.";
    /// <summary>
    /// Uses Turkish separators, so 1234.5 shows as 1.234,50.
    /// </summary>
    private static string Display(decimal value)=>decimal.Round(value,2,MidpointRounding.AwayFromZero).ToString("N2",CultureInfo.GetCultureInfo("tr-TR"));
}
