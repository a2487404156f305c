/*
 * Builds grand-total rows for report grids. AddTotals marks existing "Toplamlar" rows as
 * subtotals, sums the requested fields over the remaining detail rows, appends one grand row to
 * the caller's list and returns the sums. Title rewrites sales representative captions, and
 * Monetary picks additive columns by substring while excluding "Net Stok".
 */
namespace BrivoVel.Application;
/// <summary>Adds Nostalgic's detail-only totals row and native grand-total convention.</summary>
public static class NostalgicReportPresentation
{
 // Field titles use Nostalgic's sales representative labels.
 public static string Title(string field)=>field.Replace("Satış Temsilcisi","Satış Tems(Plasiyer)").Replace("Belge Temsilci","Belge Satış Tems(Plasiyer)").Replace("Cari Plasiyer","Cari Satış Tems(Plasiyer)");
 /// <summary>Nostalgic accumulates monetary report columns, while quantities/code fields stay non-additive.</summary>
 public static bool Monetary(string field)=>field!="Net Stok"&&new[] {"Fiyat","Değer","Tutar","Brüt","Net ","Ciro","İsk","Kdv"}.Any(s=>field.Contains(s,StringComparison.OrdinalIgnoreCase));
 public static Dictionary<string,decimal> AddTotals(List<Dictionary<string,object>> rows,IEnumerable<string> totalFields,string code)
 {
  // Rows tagged here count as subtotals, so the Where on the next line leaves them out of the
  // sums.
  foreach(var r in rows)if(Convert.ToString(r.GetValueOrDefault("Malzeme Açıklaması"))=="Toplamlar")r["__quantumExportKind"]="subtotal";
  var fields=totalFields.ToArray();var detail=rows.Where(r=>!r.ContainsKey("__quantumExportKind")).ToArray();
  // A missing or null cell counts as zero. A non-numeric value makes Convert.ToDecimal throw.
  var totals=fields.ToDictionary(f=>f,f=>detail.Sum(r=>Convert.ToDecimal(r.GetValueOrDefault(f)??0)));
  // With no rows or no total fields, the sums come back without a grand row being added.
  if(rows.Count==0||totals.Count==0)return totals;
  var grand=new Dictionary<string,object> {["__quantumExportKind"]="grand"};
  if(code is "SATIS_HAREKET" or "ALIS_HAREKET")
  {
   grand["Cari Kodu"]="TOPLAMLAR";
   // Blank codes are ignored and case is folded, so "A1", "a1" and "" count as one customer.
   grand["Cari Unvanı"]="FARKLI CARİ SAYISI : "+detail.Select(r=>Convert.ToString(r.GetValueOrDefault("Cari Kodu"))).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
   grand["Ticari İşlem Grubu"]="FARKLI MALZEME SAYISI : "+detail.Select(r=>Convert.ToString(r.GetValueOrDefault("Malzeme Kodu"))).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
  }
  else
  {
   // Nostalgic's native grand row uses the detail's first non-code descriptive column.
   var label=code.StartsWith("CARI_",StringComparison.Ordinal)?"Cari Unvanı":rows[0].ContainsKey("Malzeme Adı")?"Malzeme Adı":rows[0].ContainsKey("Malzeme Açıklaması")?"Malzeme Açıklaması":rows[0].Keys.Skip(1).First();
   grand[label]="TOPLAMLAR :";
  }
  // Totals are written after the label, so a total field with the label's name overwrites it.
  foreach(var(f,total)in totals) grand[f]=total;
  rows.Add(grand);
  return totals;
 }
}
