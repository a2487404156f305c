/*
 * Re-rates an export invoice, its lines and its movements to a new exchange rate, changing the
 * dictionaries in place. Apply scales each line and movement amount from that row's own DovizKuru,
 * or from the invoice's rate when the row's is missing or non-positive. It then rebuilds the
 * invoice totals from the scaled lines and scales the remaining header amounts. The new rate is
 * stamped on every row and on the invoice.
 */
namespace BrivoVel.Application;public static class ExportIntacRules{
 public static readonly string[] LineFields=new[]{"BrmFiyati","Brut","IskTutari","Net","Masraf","Kdv","GenelTutar","Isk1Tutar","Isk2Tutar","Isk3Tutar","Isk4Tutar","Isk5Tutar","Isk6Tutar","DovizKuru"};
 public static readonly string[] MovementFields=new[]{"Tutar","Borc","Alacak","AcikTutar","DovizKuru"};
 public static readonly string[] HeaderFields=new[]{"Brut","Isk","Net","Masraf","Kdv","GenelToplam","GenelIskTutar1","GenelIskTutar2","GenelIskTutar3","YuvarlamaTutari","TevfikatTutar","EkKdv","EkVergiTutari","DovizKuru"};
 /// <summary>
 /// Missing, null and DBNull values all read as 0.
 /// </summary>
 static decimal N(Dictionary<string,object?> r,string k)=>r.GetValueOrDefault(k) is null or DBNull?0m:Convert.ToDecimal(r[k]);
 static void Scale(Dictionary<string,object?> row,string key,decimal oldRate,decimal newRate){if(row.GetValueOrDefault(key)!=null)row[key]=ExportVouchers.Revalue(N(row,key),oldRate,newRate);}
 public static void Apply(Dictionary<string,object?> invoice,List<Dictionary<string,object?>> lines,List<Dictionary<string,object?>> movements,decimal newRate){
  // A missing or non-positive invoice rate falls back to newRate, and this value is also the
  // default for rows without a usable rate.
  decimal old=N(invoice,"DovizKuru");if(old<=0)old=newRate;
  foreach(var l in lines){decimal o=l.GetValueOrDefault("DovizKuru")==null?old:N(l,"DovizKuru");if(o<=0)o=old;
   foreach(var f in new[]{"BrmFiyati","Brut","IskTutari","Net","Masraf","Kdv","GenelTutar","Isk1Tutar","Isk2Tutar","Isk3Tutar","Isk4Tutar","Isk5Tutar","Isk6Tutar"})Scale(l,f,o,newRate);
   l["DovizKuru"]=newRate;}
  foreach(var f in new[]{"Brut","Net","Masraf","Kdv","GenelIskTutar1"})invoice[f]=lines.Sum(r=>N(r,f));
  // Runs after GenelIskTutar1 has been replaced by the line sum, so Isk is the line discounts
  // minus that summed value.
  invoice["Isk"]=lines.Sum(r=>N(r,"IskTutari"))-N(invoice,"GenelIskTutar1");
  foreach(var f in new[]{"GenelIskTutar2","GenelIskTutar3","YuvarlamaTutari","TevfikatTutar","EkKdv","EkVergiTutari"})Scale(invoice,f,old,newRate);
  // Uses YuvarlamaTutari as already scaled on the line above.
  invoice["GenelToplam"]=lines.Sum(r=>N(r,"GenelTutar"))+N(invoice,"YuvarlamaTutari");
  invoice["DovizKuru"]=newRate;
  foreach(var m in movements){decimal o=m.GetValueOrDefault("DovizKuru")==null?old:N(m,"DovizKuru");if(o<=0)o=old;
   foreach(var f in new[]{"Tutar","Borc","Alacak","AcikTutar"})Scale(m,f,o,newRate);m["DovizKuru"]=newRate;}
 }
}
