/*
 * Describes the field sets of five work-planning screens and turns submitted JSON values into
 * typed values for them. Mode maps a screen kind to a WorkPlanningMode built from F descriptors.
 * Parse then checks each submitted key against that mode's Fields and converts its value by the
 * field's Type. The change records hold Dictionary values, which Parse accepts as
 * IReadOnlyDictionary.
 */
using System.Globalization;
using System.Text.Json;

namespace BrivoVel.Application;
public sealed record WorkPlanningChange(int Id, Dictionary<string, JsonElement> Values);
public sealed record WorkPlanningSave(string Version, WorkPlanningChange[] Rows, int Parent = 0, WorkPlanningChange[]? Details = null);
public sealed record WorkPlanningCommand(string Version, int Id, int Parent = 0);
public static class WorkPlanningRules {
    private static WorkPlanningField F(string k, string t, string type = "text", string? lookup = null) => new(k, t, type, lookup);
    /// <summary>
    /// The last array puts the image field HasImage in sixth place, after the first five of these
    /// 19 fields and before Markası.
    /// </summary>
    private static WorkPlanningMode MachineMode(string kind) { var f = new[] {
        F("Kodu","Kodu"),F("Adi","Adı"),F("HazirlikSuresiDk","Hazırlık Süresi (Dk)","decimal"),F("GunlukKapasite","Günlük Kapasite","decimal"),F("KapasiteBirimi","Kapasite Birimi"),F("Markası","Markası"),F("Modeli","Modeli"),F("SeriNo","Seri No"),F("Bolumu","Fabrika Bölümü"),
        F("ImalatTarihi","Kurulum Tarihi","date"),F("ElektrikTuketimKwH","Ort. Elektrik Tüketimi (kWh)","decimal"),F("KiloIscilik","Kilo İşçilik Fiyatı","decimal"),F("SacKesimSuresiMetre","Sac Kesim Süresi Metre","decimal"),F("SacKesimKalinligi","Sac Kesim Kalınlığı","decimal"),
        F("GatewayIp","Gateway IP"),F("GatewayPort","Gateway Port"),F("UserName","Kullanıcı Adı"),F("Password","Parola","password"),F("IsIstasyonId","İstasyon","integer","stations") };
        return new(kind,"Makineler","5-1-5","Makineler","Id","FormMakineKayitlari",f,true,true,f.Take(5).Concat(new[]{F("HasImage","Resim","image")}).Concat(f.Skip(5)).ToArray()); }
    /// <summary>
    /// Any kind other than the five listed throws ArgumentException, and each call builds a new
    /// mode.
    /// </summary>
    public static WorkPlanningMode Mode(string kind)=>kind switch{"machines"=>MachineMode(kind),"departments"=>new(kind,"Depertmanlar","15-1-4","PersonelDepertman","ID","FormPersonelDepartmanlari",[F("Kodu","Kodu"),F("Adi","Adı")],false,true),"tasks"=>new(kind,"Departman Görevleri","15-1-4","PersonelDepertmanGorevleri","Id","FormPersonelDepartmanlari",[F("Adi","Görev Adı")],false,true),"plans"=>new(kind,"İş Planları","15-2-1","IsPlaniMain","Id","FormIsPlaniMain",[F("Tarih","Tarih","date"),F("Aciklama","Açıklama"),F("VardiyaId","Vardiya","integer","shifts")],false,true,[F("Tarih","Tarih","date"),F("Aciklama","Açıklama"),F("Vardiya","Vardiya")]),
        "movements"=>new(kind,"İş Planı Hareketleri","15-2-2","IsPlani","Id","FormIsPlani",LineFields,false,true,new[]{"Tarih","BaslamaZamani","TamamlanmaZamani","TeslimZamani","GorevAdi","Aciklama","Tamamlandi","UlkeId","VardiyaId","MakineId"}.Select(k=>LineFields.Single(f=>f.Field==k)).Concat(new[]{F("Ekleyen","Ekleyen","text"),F("EklemeZamani","Ekleme Zamanı","datetime-local"),LineFields.Single(f=>f.Field=="Sonuc")}).ToArray()),_=>throw new ArgumentException("İş planlama ekranı geçersiz.")};
    /// <summary>
    /// The movements mode picks ten of these by name with Single, so renaming or duplicating one of
    /// those Fields here throws when Mode("movements") runs. Sonuc is taken last, after the added
    /// Ekleyen and EklemeZamani.
    /// </summary>
    public static readonly WorkPlanningField[] LineFields=[F("Tarih","Tarih","datetime-local"),F("GorevAdi","Görev Adı"),F("MakineId","Makine","integer","machines"),F("UlkeId","Ülke","integer","countries"),
        F("VardiyaId","Vardiya","integer","shifts"),F("Aciklama","Açıklama"),F("BaslamaZamani","Başlama Zamanı","datetime-local"),F("TamamlanmaZamani","Tamamlanma Zamanı","datetime-local"),F("TeslimZamani","Teslim Tarihi","datetime-local"),F("Tamamlandi","Tamamlandı","boolean"),F("Sonuc","Sonuç")];
    /// <summary>
    /// Only keys present in input get an entry; fields the mode defines but the input omits are
    /// left out.
    /// </summary>
    public static Dictionary<string,object?> Parse(WorkPlanningMode mode,IReadOnlyDictionary<string,JsonElement> input){
        // An unknown key throws ArgumentException, and SingleOrDefault would also throw if a mode
        // listed the same Field twice.
        var d=new Dictionary<string,object?>();foreach(var pair in input){var f=mode.Fields.SingleOrDefault(x=>x.Field==pair.Key)??throw new ArgumentException("Desteklenmeyen iş planlama alanı: "+pair.Key);var e=pair.Value;
            // JSON null becomes empty text, so each type arm below applies its own rule for empty
            // values.
            var text=e.ValueKind==JsonValueKind.Null?"":e.ToString();
            // Decimals have no empty default, so null or "" throws, while "1.5" gives 1.5 under
            // invariant culture. Empty integers become 0 and "-3" throws. Empty booleans become
            // false, empty dates become null, and a year-1700 date throws. Other types, such as
            // password, keep the raw text.
            d[f.Field]=f.Type switch {
                "decimal" => decimal.TryParse(text,NumberStyles.Number,CultureInfo.InvariantCulture,out var n) ? n : throw new ArgumentException(f.Title + " geçersiz."),
                "integer" => string.IsNullOrEmpty(text) ? 0 : int.TryParse(text,out var n) && n >= 0 ? n : throw new ArgumentException(f.Title + " geçersiz."),
                "boolean" => string.IsNullOrEmpty(text) ? false : bool.TryParse(text,out var n) ? n : throw new ArgumentException(f.Title + " geçersiz."),
                "date" or "datetime-local" => string.IsNullOrEmpty(text) ? (DateTime?)null : DateTime.TryParse(text,CultureInfo.InvariantCulture,DateTimeStyles.None,out var n) && n >= new DateTime(1753,1,1) ? n : throw new ArgumentException(f.Title + " geçersiz."),
                _ => text
            };
        }
        return d;
    }
}
