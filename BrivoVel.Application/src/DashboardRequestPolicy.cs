/*
 * Rejects a dashboard request whose UTF-8 text names a data source type other than read-only SQL,
 * after repeatedly decoding escapes so encoded names are still caught.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace BrivoVel.Application;
public static partial class DashboardRequestPolicy
{
 public static void Validate(byte[] bytes)
 {
  // Request content is input. Normalize percent and \uXXXX escapes,
  // including nested forms, to a fixed point before checking data source types.
  var content=Encoding.UTF8.GetString(bytes);
  // At most eight passes; e.g. Obj%2565ct becomes Obj%65ct, then Object, and a third pass changes
  // nothing and stops.
  for(var iteration=0;iteration<8;iteration++)
  {
   string unescaped;
   try{unescaped=Uri.UnescapeDataString(content);}
   catch(UriFormatException){throw new ArgumentException("Dashboard isteğinin kodlaması geçersiz.");}
   unescaped=UnicodeEscape().Replace(unescaped,match=>((char)Convert.ToInt32(match.Groups[1].Value,16)).ToString());
   if(unescaped==content)break;
   content=unescaped;
  }
  // The match is an ordinal case-insensitive substring test, so any occurrence, even inside other
  // text, throws.
  if(new[]{"StoredProcQuery","ObjectDataSource","EFDataSource","ExcelDataSource","OlapDataSource","JsonDataSource"}.Any(x=>content.Contains(x,StringComparison.OrdinalIgnoreCase)))
   throw new ArgumentException("Bu dashboard veri kaynağının webde güvenli yürütme adaptörü bulunmuyor. Salt okuma SQL kaynağı kullanın.");
 }
 [GeneratedRegex(@"\\u([0-9a-fA-F]{4})", RegexOptions.CultureInvariant)] private static partial Regex UnicodeEscape();
}
