/*
 * Price helpers for five price fields cover type eligibility, margin-based suggestion with
 * rounding, and strict parsing of price or rate text. Decimal overflow is rethrown as
 * ArgumentException.
 */
namespace BrivoVel.Application;
public static class FixedPriceRules
{
 public static readonly string[] Fields={"FiyatS1","FiyatS2","FiyatS3","FiyatS4","FiyatS5"};
 /// <summary>
 /// Accepts types 0–4 and 7–10 inclusive.
 /// </summary>
 public static bool Eligible(int type)=> type is>=0 and<=4 or>=7 and<=10;
 public static decimal Suggest(decimal cost,decimal margin){try{return cost+cost/100m*margin;}catch(OverflowException){throw new ArgumentException("Öneri fiyat hesabı desteklenen ondalık aralığını aşıyor.");}}
 /// <summary>
 /// Rounds to two places, with ties going to even: 100 with 12.345 gives 112.34.
 /// </summary>
 public static decimal Assign(decimal suggestion,decimal extra){try{return Math.Round(suggestion+suggestion/100m*extra,2,MidpointRounding.ToEven);}catch(OverflowException){throw new ArgumentException("Ek marj hesabı desteklenen ondalık aralığını aşıyor.");}}
 public static decimal Parse(string? value)
 {
  if(value==null || !System.Text.RegularExpressions.Regex.IsMatch(value,@"^[+-]?\d+(?:\.\d+)?$") || !decimal.TryParse(value,System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var result)) throw new ArgumentException("Geçerli bir fiyat veya oran girin.");
  var parts=value.TrimStart('+','-').Split('.');var integer=parts[0].TrimStart('0');if(integer.Length==0)integer="0";var fraction=parts.Length>1?parts[1].TrimEnd('0'):"";
  var normalized=(value.StartsWith('-')&&result!=0?"-":"")+integer+(fraction.Length>0?"."+fraction:"");
  // The input, with leading zeros of the integer and trailing zeros of the fraction removed, must
  // equal the parsed value printed back. A mismatch means digits beyond decimal precision were
  // lost, and -0 normalizes to 0.
  if(normalized!=result.ToString("0.############################",System.Globalization.CultureInfo.InvariantCulture))throw new ArgumentException("Fiyat veya oran desteklenen ondalık hassasiyetini aşıyor.");
  return result;
 }
}
