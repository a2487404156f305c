/*
 * Defines the child-record modes that can be edited on a material card, and checks and completes a
 * submitted row for one of them. A caller looks up a mode by key with Mode, runs Validate on the
 * string values (optionally against the stored row), and then calls Derived, whose parsing relies
 * on Validate having accepted the numbers. Bad input fails with a 400 CardRuleException, and an
 * unknown mode fails with a 409.
 */
using System.Globalization;
namespace BrivoVel.Application;
public static class MaterialRelatedEditing {
  /// <summary>
  /// Validate reads each field entry as key, label, required flag, kind, lookup reference and
  /// choice labels, plus an optional maximum (ButonNo caps at 100). The four recipe-style modes set
  /// NumberedRows, warehouses is the only mode with IndividualKey false, and only quick-market
  /// names a company column.
  /// </summary>
  public static readonly MaterialRelatedMode[] Modes={
    new("properties","MalzemeOzellik","Özellik",[new("Ozellik","Özellik",false,"text",null,null),new("OzellikDeger","Değer",false,"text",null,null),new("Aciklama","Açıklama",false,"text",null,null)],IndividualKey:true),
    new("alternative-codes","MalzemeAlternatifKodlari","Alternatif Kod",[new("AlternatifKod","Alternatif Kod",false,"text",null,null),new("Aciklama","Açıklama",false,"text",null,null)],IndividualKey:true),
    new("customer-codes","MalzemeMusteriKodu","Müşteri / Firma Kodu",[new("CariHesapId","Cari Hesap",true,"integer","customers",null),new("MusteriKodu1","Müşteri Kodu 1",true,"text",null,null),new("MusteriKodu2","Müşteri Kodu 2",false,"text",null,null)],IndividualKey:true),
    new("suppliers","MalzemeTedarikciListesi","Tedarikçi",[new("TedarikciCariId","Tedarikçi Cari Hesap",false,"integer","customers",null),new("TedarikciSerbestAd","Serbest Ad",false,"text",null,null),new("TedarikciSerbestMail","E-posta",false,"text",null,null),new("TedarikciSerbestTel","Telefon",false,"text",null,null)],IndividualKey:true),
    new("components","MalzemeBilesenBaglantiMiktar","Bileşen",[new("BilesenId","Bileşen",true,"integer","components",null),new("Miktari","Miktarı",true,"number",null,null)],IndividualKey:true),
    new("warehouses","MalzemeAmbarParametreleri","Ambar Parametresi",[new("AmbarId","Ambar",true,"integer","warehouses",null),new("NegatifSeviyeDurumu","Negatif Seviye Davranımı",true,"integer",null,["İşleme Devam Edilsin","Kullanıcı Uyarılsın","İşlem Durdurulsun"]),new("GuvenliStokDurum","Güvenli Stok Davranımı",true,"integer",null,["İşleme Devam Edilsin","Kullanıcı Uyarılsın","İşlem Durdurulsun"]),new("GuvenliStok","Güvenli Stok",true,"number",null,null),new("MaxStok","Maksimum Stok",true,"number",null,null)],IndividualKey:false),
    new("recipe","MalzemeBasitRecete","Reçete",[new("ReceteMalzemeId","Reçete Malzemesi",true,"integer","recipe-materials",null),new("Miktar","Miktar",true,"number",null,null),new("Brm","Birim",false,"text",null,null),new("Aciklama","Açıklama",false,"text",null,null)],NumberedRows:true,IndividualKey:true),
    new("operations","MalzemeBasitOperasyon","Operasyon",[new("OperasyonId","Operasyon",true,"integer","operations",null),new("IslemSuresiDk","İşlem Süresi (dk)",true,"number",null,null),new("HazirlikSuresiDk","Hazırlık Süresi (dk)",true,"number",null,null),new("Aciklama","Açıklama",false,"text",null,null)],NumberedRows:true,IndividualKey:true),
    new("packages","MalzemeKarmaKoliDetaylari","Karma Koli Detayı",[new("KarmaKoliMalzemeId","Koli Malzemesi",true,"integer","package-materials",null),new("Miktar","Miktar",true,"number",null,null),new("Brm","Birim",false,"text",null,null),new("Aciklama","Açıklama",false,"text",null,null)],NumberedRows:true,IndividualKey:true),
    new("accessories","MalzemeAksesuarSarfEkMalzemeler","Aksesuar / Sarf",[new("AksesuarMalzemeId","Aksesuar / Sarf Malzemesi",true,"integer","accessory-materials",null),new("Miktar","Miktar",true,"number",null,null),new("Brm","Birim",false,"text",null,null),new("Aciklama","Açıklama",false,"text",null,null)],NumberedRows:true,IndividualKey:true),
    new("quick-restaurant","RestaurantHizliSatisButonlari","Restaurant Hızlı Satış Düğmesi",[new("ButonNo","Buton No",true,"integer",null,null,100),new("ResimGoster","Resim Göster",true,"boolean",null,null),new("YaziGoster","Ürün İsmi Göster",true,"boolean",null,null)],IndividualKey:true),
    new("quick-market","MarketHizliSatisButonlari","Market Hızlı Satış Düğmesi",[new("ButonNo","Buton No",true,"integer",null,null,100),new("ResimGoster","Resim Göster",true,"boolean",null,null),new("YaziGoster","Ürün İsmi Göster",true,"boolean",null,null)],IndividualKey:true,CompanyColumn:"SirlketNo")};
  /// <summary>
  /// Keys in Modes are unique, so the lookup finds at most one match; an unknown key becomes a 409
  /// rather than a 400.
  /// </summary>
  public static MaterialRelatedMode Mode(string key)=>Modes.SingleOrDefault(m=>m.Key==key)??throw new CardRuleException("Bu bağlı kayıt düzenleyicisi henüz aktarılmadı.",409,null);
  public static void Validate(MaterialRelatedMode mode,IReadOnlyDictionary<string,string> values,IReadOnlyDictionary<string,object>? persisted=null){
    // The submitted keys must match the mode's field keys exactly, with the same count, none
    // missing and none extra, so a null dictionary or a stray column is rejected before any field
    // check.
    if(values is null || values.Count!=mode.Fields.Length || mode.Fields.Any(f=>!values.ContainsKey(f.Key)) || values.Keys.Any(k=>!mode.Fields.Any(f=>f.Key==k)))throw new CardRuleException("Bağlı kayıt alanları geçersiz.",400,null);
    foreach(var f in mode.Fields){
      // A null value passes the length test and fails only when the field is required; for
      // required fields, whitespace alone counts as empty.
      if(values[f.Key]?.Length>4000||f.Required&&string.IsNullOrWhiteSpace(values[f.Key]))throw new CardRuleException(f.Label+" boş veya çok uzun.",400,null);
      // For choice fields, resubmitting the stored value unchanged skips the range checks below;
      // for example, a stored 5 with three choices passes as "5", but "4" is rejected.
      var choiceValid=f.Choices!=null && persisted?.GetValueOrDefault(f.Key) is {} persistedChoice && int.TryParse(values[f.Key],out var persistedChoiceValue) && Convert.ToInt32(persistedChoice)==persistedChoiceValue;
      // Integers must be non-negative, non-zero for required lookups, below the choice count (0 to
      // 2 for the warehouse behaviours), and at most Maximum when one is set.
      if(f.Kind=="integer" && !choiceValid && (!int.TryParse(values[f.Key],out var i)||i<0||(f.Reference!=null&&f.Required&&i==0)||(f.Choices!=null&&i>=f.Choices.Length)||(f.Maximum is int m&&i>m)))throw new CardRuleException(f.Label+" için uygun bir kayıt seçin.",400,null);
      // Only the exact lowercase strings pass, so "True" or "1" fail.
      if(f.Kind=="boolean" && values[f.Key] is not ("true"or"false"))throw new CardRuleException(f.Label+" için geçerli bir seçim yapın.",400,null);
      // Numbers may have only a leading sign and a dot decimal point, so "-2.5" passes while
      // "1,5", "1e3" and padded values fail; negatives are allowed here and are checked per mode
      // in Derived.
      if(f.Kind=="number" && !decimal.TryParse(values[f.Key],NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out _))throw new CardRuleException(f.Label+" için geçerli bir sayı girin.",400,null);
    }
    // Each properties field is optional, but the property and the value may not both be empty;
    // whitespace alone counts as entered here.
    if(mode.Key=="properties"&&string.IsNullOrEmpty(values["Ozellik"])&&string.IsNullOrEmpty(values["OzellikDeger"]))throw new CardRuleException("Özellik veya değer girin.",400,null);
  }
  /// <summary>
  /// Returns the extra columns stored with the row; the quantity rules apply only to new rows, so
  /// existing rows may keep zero quantities.
  /// </summary>
  public static Dictionary<string,object?> Derived(MaterialRelatedMode mode,IReadOnlyDictionary<string,string> values,bool isNew){
    decimal Number(string key)=>decimal.Parse(values[key],CultureInfo.InvariantCulture);
    // Accessories are not covered by this check, so a new accessory row may have a zero or
    // negative quantity.
    if(isNew && mode.Key is "recipe" or "packages" && Number("Miktar")<=0)throw new CardRuleException("Yeni satırın miktarı sıfırdan büyük olmalıdır.",400,null);
    // One positive duration is enough: 0 processing with 15 preparation passes, while 0 and 0
    // fails.
    if(isNew && mode.Key=="operations" && Number("IslemSuresiDk")<=0 && Number("HazirlikSuresiDk")<=0)throw new CardRuleException("İşlem veya hazırlık süresi sıfırdan büyük olmalıdır.",400,null);
    var result=new Dictionary<string,object?>();
    // BrmCarpani and BrmSira are fixed at 1, and AnaMiktari copies Miktar, so "2.5" gives 2.5.
    // Oran is added only for recipe and packages, and every other mode gets an empty dictionary.
    if(mode.Key is "recipe" or "packages" or "accessories"){result["BrmCarpani"]=1m;result["BrmSira"]=1;result["AnaMiktari"]=Number("Miktar");if(mode.Key is "recipe" or "packages")result["Oran"]=0m;}
    return result;
  }
}
