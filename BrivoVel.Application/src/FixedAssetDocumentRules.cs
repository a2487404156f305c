/*
 * Holds the field tables for fixed-asset document headers and lines, built once in the static
 * constructor and then patched by swapping in record copies that carry options or a read-only
 * flag. Line rows are string-keyed dictionaries. ConvertPrice moves a unit price between foreign
 * and local currency, and Calculate derives the amounts from a row. ResolveAmounts either
 * recalculates through those two or, in stored mode, reuses a prior line's amounts after checking
 * that its financial fields are unchanged.
 */
namespace BrivoVel.Application;
public static class FixedAssetDocumentRules
{
 public static readonly ErpField[] HeaderFields; public static readonly ErpField[] LineFields;
 static FixedAssetDocumentRules()
 {
  // Durumu is the only field given options when it is built; F passes group before kind, in the
  // same order this constructor call uses.
  HeaderFields=new[]{F("No","No","text","Belge"),F("Tarih","Tarih","date","Belge"),F("Vade","Vade","date","Belge"),F("CariId","Cari Hesap","integer","Belge"),F("BolumKodu","Şube/Bölüm","text","Belge"),F("AmbarId","Ambar","integer","Belge"),F("BelgeNo","Belge No","text","Belge"),F("Ozelkod","Özel Kod","text","Belge"),F("Aciklama","Açıklama","text","Belge"),new("Durumu","Belge Durumu","Belge","integer",new[]{"Geçerli","İptal Edildi"}),F("GizliBelge","G.B","boolean","Belge"),F("DovizTuru","Döviz Türü","integer","Belge"),F("DovizKuru","Döviz Kuru","decimal","Belge"),F("EfaturaSenaryo","e-Fatura Senaryosu","integer","e-Belge"),F("EfaturaSenaryoText","e-Fatura Senaryosu Adı","text","e-Belge"),F("EFaturaTipi","e-Fatura Tipi","integer","e-Belge"),F("EfaturaTipiText","e-Fatura Tipi Adı","text","e-Belge"),F("EfaturaOdemeKodu","Ödeme Kodu","text","e-Belge"),F("EfaturaOdemeYazi","Ödeme Açıklaması","text","e-Belge"),F("EarsivInternetSatis","İnternet Satışı","boolean","e-Belge"),F("KdvMuafiyetVar","KDV Muafiyet Var","boolean","e-Belge"),F("KdvMuafiyetKodu","KDV Muafiyet Kodu","text","e-Belge")};
  LineFields=new[]{F("DemirbasId","Demirbaş","integer","Belge"),F("Miktar","Miktar","decimal","Belge"),F("Brm","Birim","text","Belge"),F("BrmSira","Birim Sıra","integer","Belge"),F("BrmCarpani","Birim Çarpanı","decimal","Belge"),F("BrmFiyati","Birim Fiyat","decimal","Belge"),F("KdvOran","KDV Oranı","decimal","Belge"),F("EkVergiKodu","Ek Vergi Kodu","text","Belge"),F("EkVergiOrani","Ek Vergi Oranı","decimal","Belge"),F("TevkifatKodu","Tevkifat Kodu","text","Belge"),F("TevfikatPay","Tevkifat Pay","decimal","Belge"),F("TevfikatPayda","Tevkifat Payda","decimal","Belge"),F("KdvMuafiyetKodu","KDV Muafiyet Kodu","text","Belge"),F("ProjeId","Proje","integer","Belge"),F("MasrafMerkeziId","Masraf Merkezi","integer","Belge"),F("Aciklama","Açıklama","text","Belge"),F("DovizTuru","Döviz Türü","integer","Belge"),F("DovizKuru","Döviz Kuru","decimal","Belge"),F("DovizBirimFiyat","Döviz Birim Fiyat","decimal","Belge")};
  Set("EfaturaSenaryo",new[]{"TEMELFATURA","TICARIFATURA","IHRACAT","YOLCUBERABERFATURA","HKS","KAMU"});Set("EFaturaTipi",new[]{"SATIS","IADE","TEVKIFAT","OZELMATRAH","ISTISNA","IHRACKAYITLI","SGK","KOMISYONCU","TEVKIFATIADE"});
  foreach(var key in new[]{"EfaturaSenaryoText","EfaturaTipiText"}) {
   var i=Array.FindIndex(HeaderFields,f=>f.Key==key);
   HeaderFields[i]=HeaderFields[i] with{ReadOnly=true};
  }
 }
 /// <summary>
 /// Assumes the key exists, because FindIndex returns -1 otherwise and the indexed assignment
 /// throws.
 /// </summary>
 private static void Set(string key,string[] options) { var i=Array.FindIndex(HeaderFields,f=>f.Key==key); HeaderFields[i]=HeaderFields[i] with{Options=options}; }
 private static ErpField F(string key,string label,string kind="text",string group="Belge") => new(key,label,group,kind);

 public static MaterialVoucherWeight Weight(IReadOnlyDictionary<string,object?> line,IReadOnlyDictionary<string,object?> asset){
  decimal size=0,gross=0,net=0;
  // Asset unit-1 figures apply only when BrmSira is 1 (a missing value counts as 1) and Brm1BrutKg
  // is set. Brm1NetKg is read only in that case, and Brm1Hacim only when Brm1NetKg is also set.
  // Any value skipped stays 0.
  if(Convert.ToInt32(line.GetValueOrDefault("BrmSira")??1)==1 && asset.GetValueOrDefault("Brm1BrutKg")!=null){size=DecimalValue(asset,"Brm1BrutKg"); if(asset.GetValueOrDefault("Brm1NetKg")!=null){net=DecimalValue(asset,"Brm1NetKg"); if(asset.GetValueOrDefault("Brm1Hacim")!=null)gross=DecimalValue(asset,"Brm1Hacim");}}
  return new(DecimalValue(line,"Miktar"),Convert.ToDecimal(line.GetValueOrDefault("BrmCarpani")??1),size,net,gross);
 }
 /// <summary>
 /// Any other program code throws.
 /// </summary>
 public static int Type(string program) => program switch{"12-2-1"=>1,"12-2-2"=>5,_=>throw new ArgumentException("Demirbaş belge modu geçersiz.")};

 /// <summary>
 /// The two directions are not mirror images. Foreign to local adds VAT: 10 at rate 30 is 300, or
 /// 360 at 20%. Local to foreign strips VAT (120 at 20% becomes 100) and yields 0 when the rate is
 /// zero.
 /// </summary>
 public static void ConvertPrice(Dictionary<string,object?> row,bool fromForeign,bool vatIncluded){
  double rate=Convert.ToDouble(row.GetValueOrDefault("DovizKuru")??0),vat=Convert.ToDouble(row.GetValueOrDefault("KdvOran")??0),amount;
  if(fromForeign){amount=Convert.ToDouble(row.GetValueOrDefault("DovizBirimFiyat")??0)*rate;if(vatIncluded)amount+=(amount/100*vat);row["BrmFiyati"]=Convert.ToDecimal(amount);}
  else{amount=Convert.ToDouble(row.GetValueOrDefault("BrmFiyati")??0);if(vatIncluded)amount=amount/(100+vat)*100;row["DovizBirimFiyat"]=rate==0?0m:Convert.ToDecimal(amount/rate);}
 }
 /// <summary>
 /// Non-stored results come from Calculate, and foreign mode overrides them with the converted
 /// local price and the caller's foreign price. Stored results are the prior line's nine amount
 /// keys, null where prior lacks them. The row argument itself is never written to.
 /// </summary>
 public static Dictionary<string,object?> ResolveAmounts(Dictionary<string,object?> row,Dictionary<string,object?>? prior,string mode,decimal loadedVat,decimal extraTaxVat,bool vatIncluded)
 {
  if(mode is not("stored" or "local" or "foreign")) throw new ArgumentException("Kalem hesaplama modu geçersiz.");
  // Non-stored modes recalculate on a copy, filling Isk1-6 from the prior line when the row lacks
  // them. Foreign mode keeps the converted local price and returns the caller's foreign unit
  // price as it was.
  if(mode!="stored"){var calcRow=new Dictionary<string,object?>(row);for(int discount=1;discount<=6;discount++)if(!calcRow.ContainsKey("Isk"+discount))calcRow["Isk"+discount]=prior?.GetValueOrDefault("Isk"+discount);if(mode=="foreign")ConvertPrice(calcRow,true,vatIncluded);var fresh=Calculate(calcRow,extraTaxVat,vatIncluded);if(mode=="foreign"){fresh["BrmFiyati"]=calcRow["BrmFiyati"];fresh["DovizBirimFiyat"]=row.GetValueOrDefault("DovizBirimFiyat");}return fresh;}
  // Stored mode needs a prior line both to compare against and to copy from.
  if(prior==null) throw new ArgumentException("Önceki belge kalemi bulunamadı.");
  // Text fields compare as strings and the rest as decimals with null read as 0, so null and 0
  // count as equal. A changed KdvOran passes only when the row's rate equals loadedVat. Any other
  // difference throws and forces a recalculation.
  foreach(var key in new[]{"DemirbasId","Miktar","BrmFiyati","DovizTuru","DovizKuru","DovizBirimFiyat","EkVergiKodu","EkVergiOrani","TevkifatKodu","TevfikatPay","TevfikatPayda","KdvOran"}){var meta=LineFields.Single(f=>f.Key==key);var a=row.GetValueOrDefault(key);var b=prior.GetValueOrDefault(key);var same=meta.Kind=="text"?Convert.ToString(a)==Convert.ToString(b):Convert.ToDecimal(a??0)==Convert.ToDecimal(b??0);if(!same && !(key=="KdvOran" && Convert.ToDecimal(a??0)==loadedVat)) throw new ArgumentException("Mali kalem değişti; satırı yeniden hesaplayın.");}
  return new[]{"Brut","Net","Kdv","EkVergiTutari","TevfikatTutar","GenelTutar","DovizGenelTutar","IskTutari","Masraf"}.ToDictionary(k=>k,k=>prior.GetValueOrDefault(k));
 }
 public static Dictionary<string,object?> Calculate(Dictionary<string,object?> row,decimal extraTaxVat,bool vatIncluded)
 {
  // An inclusive price is first reduced to its net unit: 118 at 18% becomes 100.
  double unit=DoubleValue(row,"BrmFiyati"),vat=DoubleValue(row,"KdvOran");if(vatIncluded)unit=unit/(100+vat)*100;
  // Discounts compound. 2 × 100 gives 200, Isk1 of 10 brings it to 180, and Isk2 of 10 brings it
  // to 162. Net is clamped at 0 only after all six discounts.
  var gross=DoubleValue(row,"Miktar")*unit;var net=gross;for(int i=1;i<=6;i++)net-=net/100*DoubleValue(row,$"Isk{i}");net=Math.Max(0,net);
  // VAT falls on net at the row rate and on the extra tax at extraTaxVat.
  var extra=net/100*DoubleValue(row,"EkVergiOrani");var tax=net/100*vat+extra/100*(double)extraTaxVat;
  // Withholding needs a positive tax and a nonzero Pay and Payda. Tax 36 at 5/10 withholds 18,
  // leaving 18 in Kdv.
  double withheld=0;if(tax>0 && DoubleValue(row,"TevfikatPay")!=0 && DoubleValue(row,"TevfikatPayda")!=0){withheld=tax/DoubleValue(row,"TevfikatPayda")*DoubleValue(row,"TevfikatPay");tax-=withheld;}
  var total=net+tax+extra;var rate=DoubleValue(row,"DovizKuru");
  // DovizBirimFiyat is the VAT-exclusive unit price divided by the rate, or 0 when the rate or
  // total is 0. Convert.ToDecimal throws for doubles outside the decimal range.
  return new(){["Brut"]=Convert.ToDecimal(gross),["Net"]=Convert.ToDecimal(net),["Kdv"]=Convert.ToDecimal(tax),["EkVergiTutari"]=Convert.ToDecimal(extra),["TevfikatTutar"]=Convert.ToDecimal(withheld),["GenelTutar"]=Convert.ToDecimal(total),["DovizGenelTutar"]=rate==0?0m:Convert.ToDecimal(total/rate),["DovizBirimFiyat"]=total==0||rate==0?0m:Convert.ToDecimal(unit/rate),["IskTutari"]=Convert.ToDecimal(gross-net),["Masraf"]=0m};
 }
 /// <summary>
 /// A missing or null value reads as 0, while non-numeric text throws inside Convert.
 /// </summary>
 internal static decimal DecimalValue(IReadOnlyDictionary<string,object?> row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0);
 internal static double DoubleValue(Dictionary<string,object?> r,string k)=>Convert.ToDouble(r.GetValueOrDefault(k)??0);
}
