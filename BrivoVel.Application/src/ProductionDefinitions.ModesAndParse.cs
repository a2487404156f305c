/*
 * Maps a production definition kind to its fixed field schema and converts incoming JSON values
 * into typed values for those fields. Mode supplies the definition, and Parse then walks only the
 * keys the caller sent, so keys that are absent stay absent from the result. Parse looks each key
 * up in the field list and converts its value by the field's type string. An unknown key, or a
 * value of the wrong shape, is rethrown as an ArgumentException whose message names the field
 * title.
 */
using System.Globalization;
using System.Text.Json;
namespace BrivoVel.Application;

public static class ProductionDefinitions
{
    /// <summary>
    /// Matching is exact and case-sensitive: only the four kinds listed return a definition,
    /// anything else throws. Each call builds a new definition and a new field list.
    /// </summary>
    public static ProductionDefinition Mode(string kind) => kind switch
    {
        "operations" => new ProductionDefinition(kind,"5-1-10","FormUretimOperasyonlariMaliyet","Maliyet Ürün Ağaçları Operasyonları","UretimOperasyonlariMaliyet","No",[new("No","No","text"),new("Adi","Adı","text"),new("DkBasiMaliyet","Dakika Başı Maliyet","decimal"),new("DkBasiMaliyetHazirlik","Hazırlık Dakika Başı Maliyet","decimal"),new("Aktif","Aktif","checkbox")]),
        "routes" => new ProductionDefinition(kind,"5-1-11","FormUretimHatlari","Üretim Hat Tanımları (Üretim Rotaları)","UretimHatTanimlari","Kod",[new("Kod","Kod","text"),new("Adi","Adı","text"),new("Aktif","Aktif","checkbox"),new("Fason","Fason","checkbox"),new("Aciklama","Açıklama","text")]),
        "stations" => new ProductionDefinition(kind,"5-1-12","FormIsIstasyonlari","İş İstasyonları","IsIstasyonlari","Kod",[new("Kod","Kod","text"),new("Adi","Adı","text"),new("Aktif","Aktif","checkbox"),new("HammaddeTuketimDeposu","Hammadde Tüketim Deposu","warehouse"),new("UretimdenCikisDeposu","Üretimden Çıkış Deposu","warehouse")]),
        "machines" => new ProductionDefinition(kind,"5-1-5","FormMakineKayitlari","Makine ve Tezgahlar","Makineler","Kodu",[new("Kodu","Kodu","text"),new("Adi","Adı","text"),new("HazirlikSuresiDk","Hazırlık Süresi (Dk)","decimal"),new("GunlukKapasite","Günlük Kapasite","decimal"),new("KapasiteBirimi","Kapasite Birimi","text"),new("Resim1","Resim","image"),new("Markası","Markası","text"),new("Modeli","Modeli","text"),new("SeriNo","Seri No","text"),new("Bolumu","Fabrika Bölümü","text"),new("ImalatTarihi","Kurulum Tarihi","date"),new("ElektrikTuketimKwH","Ortalama Elektrik Tüketimi (kWh)","decimal"),new("KiloIscilik","Kilo İşçilik Fiyatı","decimal"),new("SacKesimSuresiMetre","Sac Kesim Süresi (Metre)","decimal"),new("SacKesimKalinligi","Sac Kesim Kalınlığı","decimal"),new("GatewayIp","Gateway IP","text"),new("GatewayPort","Gateway Port","text"),new("UserName","Kullanıcı Adı","text"),new("Password","Parola","password"),new("IsIstasyonId","Bağlı İş İstasyonu","station")]),
        _ => throw new ArgumentException("Üretim tanım modu geçersiz.")
    };
    public static Dictionary<string,object?> Parse(ProductionDefinition mode,IReadOnlyDictionary<string,JsonElement> input)=>Parse(mode.Fields,input);
    public static Dictionary<string,object?> Parse(IReadOnlyList<ProductionField> fields,IReadOnlyDictionary<string,JsonElement> input)
    {
        var result=new Dictionary<string,object?>();
        foreach(var pair in input)
        {
            // A key that matches no field throws here. If two fields shared a name,
            // SingleOrDefault would throw InvalidOperationException at this point, outside the
            // try, so it would not be turned into the titled message.
            var field=fields.SingleOrDefault(f=>f.Field==pair.Key)??throw new ArgumentException("Üretim tanım alanı geçersiz: "+pair.Key);
            try
            {
                // For decimal, JSON null gives null and a blank string gives 0. Other strings or
                // numbers are parsed with the invariant culture, so "1.5" yields 1.5 while "1,5"
                // throws FormatException and is reported. Checkbox and integer fields need real
                // JSON booleans and numbers: a string "true" or a number such as 1.5 throws. An
                // empty date string gives null, and text fields map JSON null to an empty string.
                result[pair.Key]=field.Type switch
                {
                    "decimal"=>pair.Value.ValueKind==JsonValueKind.Null?null:pair.Value.ValueKind==JsonValueKind.String&&string.IsNullOrWhiteSpace(pair.Value.GetString())?0m:decimal.Parse(pair.Value.ValueKind==JsonValueKind.String?pair.Value.GetString()!:pair.Value.GetRawText(),NumberStyles.Float,CultureInfo.InvariantCulture),
                    "checkbox"=>pair.Value.ValueKind==JsonValueKind.Null?null:pair.Value.GetBoolean(),
                    "station" or "integer"=>pair.Value.ValueKind==JsonValueKind.Null?null:pair.Value.GetInt32(),
                    "date"=>pair.Value.ValueKind==JsonValueKind.Null||pair.Value.GetString()==""?null:DateTime.Parse(pair.Value.GetString()!,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind),
                    "image"=>pair.Value.ValueKind==JsonValueKind.Null?null:Image(pair.Value.GetString()),
                    _=>pair.Value.GetString()??string.Empty
                };
            }
            catch(Exception exception) when(exception is FormatException or InvalidOperationException or System.Text.Json.JsonException or OverflowException)
            {
                // Only the field title reaches the caller, because the original exception is not
                // attached as the inner exception.
                throw new ArgumentException(field.Title+" değerini kontrol edin.");
            }
        }
        return result;
    }
    /// <summary>
    /// Delegates to MaterialFileRules.Decode with "main" and null. Any failure it raises of the
    /// four caught exception types surfaces as the titled ArgumentException.
    /// </summary>
    static byte[]? Image(string? text)
    {
        return MaterialFileRules.Decode("main",text,null);
    }
}
