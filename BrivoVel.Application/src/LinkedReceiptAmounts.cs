/*
 * Derives the stored amounts for linked cash and POS receipts; currency 1 is used as is, and other
 * currencies are multiplied by the rate.
 */
namespace BrivoVel.Application;

public readonly record struct LinkedCashAmounts(decimal Debit,decimal Credit,decimal CustomerTotal,decimal CustomerDebit,decimal CustomerCredit,decimal? CustomerRate);

public static class LinkedReceiptAmounts
{
    public static decimal Stored(decimal value,int scale)
    {
        var factor=1m;
        for(var i=0;i<scale;i++)factor*=10m;
        // Truncates toward zero at scale digits: 1.239 at scale 2 gives 123.9, then 123, then
        // 1.23. A scale of zero or less keeps the integer part.
        return decimal.Truncate(value*factor)/factor;
    }

    public static LinkedCashAmounts Cash(bool payment,int currency,decimal foreignAmount,decimal rate)
    {
        var total=currency==1?foreignAmount:foreignAmount*rate;
        return new(payment?0m:foreignAmount,payment?foreignAmount:0m,total,payment?total:0m,payment?0m:total,currency==1?null:rate);
    }

    public static decimal PosTotal(int currency,decimal foreignAmount,decimal rate)=>currency==1?foreignAmount:foreignAmount*rate;
    public static decimal? PosCommission(decimal total,decimal? percent)=>percent is null?null:total/100m*percent.Value;

    public static DateTime PosDue(DateTime date,decimal? days)
    {
        // Fractional days are truncated, and a day count outside int or a result outside
        // DateTime's range returns the date unchanged.
        try{return days is null?date:date.AddDays(decimal.ToInt32(days.Value));}
        catch(ArgumentOutOfRangeException){return date;}
        catch(OverflowException){return date;}
    }
}
