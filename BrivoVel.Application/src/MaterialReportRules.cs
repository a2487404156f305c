/*
 * Turns one material record into a label or report row keyed by column name. Row checks that every
 * card field is present, copies the direct fields and renames two, then adds barcodes, images and
 * price. It also derives the tax-inclusive and per-unit prices and fills twelve language columns.
 */
using System.Globalization;
namespace BrivoVel.Application;
public static class MaterialReportRules {
  public static readonly string[] DirectFields={"Kodu","Adi","MalzemeId","Turu","Kategorikodu","AltKategorikodu","GrupKodu","Ozelkod1","Ozelkod2","Ozelkod3","Ozelkod4","Ozelkod5","Kdv","AlisKdv","StokDurmaGunSayisi","Brm1","Brm1NetKg","Brm2","Brm2Carpan","Brm2NetKg","Brm2Hacim","Brm3","Brm3Carpan","Brm3NetKg","EtiketCarpan"};
  public static readonly string[] CardFields=[.. DirectFields,"UretimYeriUlke","EtiketBolen","FiyatS1","FiyatS2","FiyatS3","FiyatS4","FiyatS5","SirketKodu"];
  /// <summary>
  /// LanguageCodes and LanguageFields are parallel arrays, where code i fills field i, and Row
  /// assumes each holds twelve entries.
  /// </summary>
  public static readonly string[] LanguageCodes={"EN","CH","RU","AR","DE","FR","INDIA","SP","AZ","AL","BD","JP"};
  public static readonly string[] LanguageFields={"MalzemeDilEn","MalzemeDilCh","MalzemeDilRu","MalzemeDilAr","MalzemeDilDe","MalzemeDilFr","MalzemeDilInd","MalzemeDilSp","MalzemeDilAz","MalzemeDilAl","MalzemeDilBd","MalzemeDilJp"};
  public static Dictionary<string,object?> Row(IReadOnlyDictionary<string,object> material,decimal price,IReadOnlyDictionary<int,string?> barcodes,byte[]? first,byte[]? second,IReadOnlyDictionary<string,string> languages){
    const int ClassicDisplayMultiplier=1;
    foreach(var field in CardFields)if(!material.ContainsKey(field))throw new CardRuleException("ERP malzeme etiket alanı eksik: "+field,409,null);
    // Null and DBNull both become null, which then flows through the lifted decimal arithmetic
    // below.
    decimal? M(string key)=>material[key] is null or DBNull?null:Convert.ToDecimal(material[key],CultureInfo.InvariantCulture);
    var row=DirectFields.ToDictionary(field=>field,field=>(object?)material[field]);
    row["UretimYeri"]=material["UretimYeriUlke"];
    row["Etiketbolen"]=material["EtiketBolen"];
    for(var i=1;i<=3;i++)row["Brm"+i+"Barkodu"]=barcodes.GetValueOrDefault(i);
    row["SatisFiyati"]=price;
    row["Resim1"]=first;
    row["Resim2"]=second;
    // Price 50 with Kdv 20 gives 60; with EtiketCarpan 0.5 and EtiketBolen 1, the unit price is
    // 120 and the caption is "Adet Fiyatı", since 0.5 ≤ 1. A zero EtiketCarpan nulls both unit
    // columns, a null Kdv nulls the derived prices, and overflow becomes a 400.
    try{var taxIncluded=price+(M("Kdv") is {} tax?(price/100)*tax:(decimal?)null);row["SatisFiyatiDahil"]=taxIncluded;try{row["TamBirimFiyati"]=(taxIncluded/M("EtiketCarpan"))*M("EtiketBolen");row["TamBirimi"]=M("EtiketCarpan")<=ClassicDisplayMultiplier?"Adet Fiyatı":"Kg,Lt Fiyatı";}catch(DivideByZeroException){row["TamBirimFiyati"]=null;row["TamBirimi"]=null;}}catch(OverflowException){throw new CardRuleException("Etiket hesabı desteklenen decimal hassasiyetini aşıyor.",400,null);}
    // Missing translations become empty strings, not null.
    for(var i=0;i<12;i++)row[LanguageFields[i]]=languages.GetValueOrDefault(LanguageCodes[i])??"";
    return row;
  }
}
