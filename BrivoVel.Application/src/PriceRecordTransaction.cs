/*
 * Prepares and checks price records for a material. Prepare builds the field map from defaults or
 * an existing record and overlays the parsed input. NetPrice works out the stored Fiyat, and
 * Validate screens a batch save request. NetPrice reads KdvDahil from the map that Prepare
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public sealed record PriceRecordChange(int Id,int MaterialId,string Version,string MaterialVersion,Dictionary<string,string> Values,bool Delete=false,string NumberMode="manual",int NumberTemplateId=0);
public sealed record PriceRecordSave(string Scope,PriceRecordChange[] Changes);
public static class PriceRecordRules
{
 public static string Program(int type)=>type switch{0=>"2-1-1",1=>"3-1-1",_=>throw new CardRuleException("Fiyat kayıt türü geçersiz.")};
 public static Dictionary<string,object?> Prepare(int type,Dictionary<string,object?>? existing,IReadOnlyDictionary<string,string> input,DateTime today)
 {
  // The result is discarded; the call only makes any type other than 0 or 1 throw.
  Program(type);
  MaterialPriceRules.Validate(input);
  if(input.ContainsKey("Turu"))throw new CardRuleException("Fiyat türü bu ekrandan değiştirilemez.");
  // A new record starts from defaults, running from January 1 of today's year to 9999-12-31
  // 23:59:59. An existing record keeps only Fields keys other than FiyatYeni, plus Fiyat.
  var values=existing==null?new Dictionary<string,object?>{["No"]="",["Aciklama"]="",["OzelKodu"]="",["Aktif"]=true,["KdvDahil"]=false,["Fiyat"]=0m,["DovizTuru"]=1,["BaslangicTarihi"]=new DateTime(today.Year,1,1),["BitisTarihi"]=new DateTime(9999,12,31,23,59,59),["OdemeId"]=0,["VaryantTablosuId"]=0,["OdemeKodu"]="",["AmbarKodu"]=""}:existing.Where(p=>(MaterialPriceRules.Fields.ContainsKey(p.Key)&&p.Key!="FiyatYeni")||p.Key=="Fiyat").ToDictionary(p=>p.Key,p=>p.Value);
  // FiyatYeni is skipped here because NetPrice handles it. Date fields accept four invariant
  // formats and throw otherwise.
  foreach(var pair in input)if(pair.Key!="FiyatYeni"){var type2=MaterialPriceRules.Fields[pair.Key];values[pair.Key]=type2=="date"?(DateTime.TryParseExact(pair.Value,new[]{"yyyy-MM-dd","yyyy-MM-ddTHH:mm","yyyy-MM-ddTHH:mm:ss","yyyy-MM-ddTHH:mm:ss.FFFFFFF"},System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var d)?d:throw new CardRuleException("Fiyat tarihi geçersiz: "+pair.Key)):MaterialCardEditing.Parse(pair.Key,type2,pair.Value);}
  // Turu is set after the overlay, so input cannot change it. Every null or empty Cari field
  // becomes "*".
  values["Turu"]=type;foreach(var key in MaterialPriceRules.Fields.Keys.Where(k=>k.StartsWith("Cari")))if(string.IsNullOrEmpty(Convert.ToString(values.GetValueOrDefault(key))))values[key]="*";return values;
 }
 public static decimal? NetPrice(int type,Dictionary<string,object?>? previous,IReadOnlyDictionary<string,string> input,Dictionary<string,object?> values,decimal salesVat,decimal purchaseVat,int scale,bool materialChanged)
 {
  // When nothing price-related changed, the previous Fiyat is returned as it is.
  if(previous!=null&&!materialChanged&&!input.ContainsKey("FiyatYeni")&&!input.ContainsKey("KdvDahil"))return previous.GetValueOrDefault("Fiyat") as decimal?;
  // The gross price is the parsed FiyatYeni, or 0 for a new record, or otherwise the previous
  // Fiyat converted with its old KdvDahil flag.
  var gross=input.TryGetValue("FiyatYeni",out var price)?MaterialCardEditing.Parse("FiyatYeni","number",price) as decimal?:previous==null?0m:MaterialCardCalculations.Price(previous.GetValueOrDefault("Fiyat") as decimal?,previous.GetValueOrDefault("KdvDahil") is true,type,salesVat,purchaseVat);
  // VAT is removed at the sales rate for type 0 and the purchase rate otherwise. Without it the
  // value is rounded half away from zero, so 10.125 at scale 2 gives 10.13.
  return gross is not { } value?throw new CardRuleException("Fiyat boş olamaz."):values.GetValueOrDefault("KdvDahil") is true?MaterialCardCalculations.PriceExcludingVat(value,type==0?salesVat:purchaseVat,scale):decimal.Round(value,scale,MidpointRounding.AwayFromZero);
 }
 public static void Validate(PriceRecordSave input)
 {
  // Several changes may use Id 0, but a positive Id may appear only once.
  if(string.IsNullOrEmpty(input.Scope)||input.Changes==null||input.Changes.Length==0||input.Changes.Any(r=>r.Id<0||r.MaterialId<=0)||input.Changes.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1))throw new CardRuleException("Fiyat kayıt isteği geçersiz.");
 }
}
