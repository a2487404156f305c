namespace BrivoVel.Application;

/// <summary>KDV on a net amount at the given rate, rounded to four decimals away from zero.</summary>
public static class NostalgicValuationRules
{
 /// <summary>
 /// Example: 123.4567 at 18 gives 22.222206, which becomes 22.2222.
 /// </summary>
 public static decimal Tax(decimal net,decimal rate)=>decimal.Round(net*rate/100m,4,MidpointRounding.AwayFromZero);
}
