/*
 * Loads the stock movement lines of one material in date order and turns them into cost movements
 * for MaterialMovementCalculations. Read fetches everything up to the end of the current day and
 * computes the summary from it. Rows can also be called directly with its own end date and
 * inclusive flag, and Cost maps each row to a movement.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class SqlMaterialStockReader
{
 private readonly ErpDatabaseSettings settings;
 public SqlMaterialStockReader(ErpDatabaseSettings settings){this.settings=settings;}
 internal async Task<MaterialStockSummary> Read(SqlConnection c,string company,CustomerAccess access,int material,string? warehouse,DateTime now,CancellationToken ct)
 {
  // The end is the next midnight and the bound is exclusive. So with now at 15:30 on any day, all
  // of that day's lines are included and none from the next day.
  var rows=await Rows(c,company,access,material,now.Date.AddDays(1),ct);
  return MaterialMovementCalculations.Calculate(rows.Select(Cost),now,warehouse);
 }
 internal async Task<List<Dictionary<string,object?>>>Rows(SqlConnection c,string company,CustomerAccess access,int material,DateTime end,CancellationToken ct,bool inclusive=false)
 {
  using var q=new SqlCommand{Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@material",material);q.Parameters.AddWithValue("@end",end);
  // The inclusive flag switches the date bound from < to <=.
  var where="h.SirketKodu=@company AND h.MalzemeId=@material"+(inclusive?" AND h.Tarih<=@end":" AND h.Tarih<@end")+" AND "+MaterialService.Scope(q,access,"m");
  where+=" AND "+MaterialService.MovementScope(q,access);
  // Ordered by date and then ID, so lines on the same date keep a stable order. TOP(100001) lets
  // the check below detect an overflow.
  q.CommandText="SELECT TOP(100001) h.ID,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,h.AmbarKodu,h.No,h.Miktar,h.Brm,h.CariHesapId,h.DovizTuru,h.DovizKuru FROM dbo.BelgeDetaylari h JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE "+where+" ORDER BY h.Tarih,h.ID";
  var rows=await MaterialService.Read(q,ct);
  // One row past 100,000 means the set was cut off, so status 409 is raised rather than costing a
  // partial history.
  if(rows.Count>100000)throw new CardRuleException("Maliyet hesabı 100.000 hareket sınırını aşıyor; kısmi sonuç üretilmedi.",409);
  return rows;
 }
 internal static MaterialCostMovement Cost(Dictionary<string,object?> r)
 { decimal? Amount(string key) { object? value=r.GetValueOrDefault(key); return value is null?null:Convert.ToDecimal(value); }
  // A null in/out code or type becomes 0, and a null warehouse code becomes an empty string.
  return new(Convert.ToInt64(r["ID"]),Convert.ToDateTime(r["Tarih"]),Convert.ToInt32(r["GirisCikisKodu"]??0),Convert.ToInt32(r["Turu"]??0),Amount("AnaMiktari"),Amount("Net"),Amount("YansiyanAntrepoMasraflariNet"),Amount("YansiyanAntrepoMasraflariFiyat"),Amount("YansiyanGiderlerNet"),Amount("YansiyanGiderlerNetFiyat"),Amount("YansiyanDisTicaretMasraflari"),Amount("YansiyanDisTicaretMasraflariFiyat"),Amount("YansiyanFiyatFarkiHizmetBedeliGelirleri"),Amount("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),Convert.ToString(r["AmbarKodu"])??"");
 }
}
