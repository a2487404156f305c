/*
 * Describes the fields of two transport reference records, checks submitted string values against
 * those fields and converts them, and holds the state rules for work orders. Parse gets the field
 * list from Fields and rejects any key not in it. It then visits every defined field in order,
 * trimming each value, checking that required fields are present and that no value is too long,
 * and converting boolean, integer and number fields. TreeWorkOrderRules maps states 0 to 4 to
 * labels and filter codes, blocks actions the current state does not allow, and computes elapsed
 * minutes and completion percentages.
 */
namespace BrivoVel.Application;

public sealed record TransportField(string Key, string Label, string Kind = "text", bool Required = false);
public sealed record TransportDelete(int Id, string Version, string Scope);
public sealed record TransportSave(int Id, string Version, Dictionary<string,string>? Values);
public static class TransportDirectory
{
    /// <summary>
    /// Any kind other than "carriers" or "drivers" throws. Fields with no explicit kind default to
    /// "text", so Parse keeps them as trimmed strings.
    /// </summary>
    public static TransportField[] Fields(string kind) => kind switch
    {
        "carriers" =>
        [
            new("Kodu","Kodu",Required:true), new("Adi","Adı",Required:true), new("Aktif","Aktif","boolean"),
            new("Il","İl"), new("Ilce","İlçe"), new("VergiNo","Vergi No"), new("VergiDaire","Vergi Dairesi"),
            new("Tel1","Telefon"), new("CepTel","Cep Telefonu"), new("Adres","Adres"),
            new("OnTanimliTasiciPersonelKodu","Öntanımlı Taşıyıcı Personel Kodu"), new("Plaka","Plaka"),
            new("DorsePlaka","Dorse Plakası"), new("YabanciPlaka","Yabancı Plaka","boolean")
        ],
        "drivers" =>
        [
            new("TckNo","TCK No",Required:true), new("Adi","Adı",Required:true), new("Soyadi","Soyadı",Required:true),
            new("Aktif","Aktif","boolean"), new("Tel","Telefon"), new("Plaka","Plaka"), new("DorsePlaka","Dorse Plakası"),
            new("YabanciPlaka","Yabancı Plaka","boolean"), new("OnTanimliCariId","Öntanımlı Cari ID","integer"), new("Dara","Dara","number")
        ],
        _ => throw new ArgumentException("Taşıyıcı rehberi geçersiz.")
    };
    public static Dictionary<string,object?> Parse(string kind, TransportSave input)
    {
        var fields = Fields(kind);
        // The whole input is rejected if Id is negative, Values is null or any key is not a
        // defined field. Keys that are simply absent are allowed and are read as empty below.
        if (input.Id<0 || input.Values is null || input.Values.Keys.Except(fields.Select(f=>f.Key)).Any()) throw new ArgumentException("Taşıyıcı kaydı geçersiz.");
        var result = new Dictionary<string,object?>();
        foreach (var field in fields)
        {
            // A missing key or a null value becomes "", so the required and kind checks below also
            // run on fields that were not sent.
            var value = input.Values.GetValueOrDefault(field.Key)?.Trim() ?? "";
            if (field.Required && value=="") throw new ArgumentException(field.Label+" zorunludur.");
            if (value.Length>2000) throw new ArgumentException(field.Label+" çok uzun.");
            object? parsed = value;
            // Boolean fields have no default for an empty value: "" fails bool.TryParse, so every
            // boolean field must be sent as "true" or "false".
            if (field.Kind=="boolean") { if(!bool.TryParse(value,out var b))throw new ArgumentException(field.Label+" geçersiz."); parsed=b; }
            // An empty integer becomes 0. Negative or non-numeric text such as "-3" or "abc"
            // throws.
            if (field.Kind=="integer") { if(value=="") parsed=0; else { if(!int.TryParse(value,out var n)||n<0)throw new ArgumentException(field.Label+" geçersiz."); parsed=n; } }
            // The comma is replaced with a dot, so "12,5" parses as 12.5. Only a decimal point is
            // allowed, so signs and thousands separators are rejected. An empty value is stored as
            // null.
            if (field.Kind=="number") { if(value=="") parsed=null; else { if(!decimal.TryParse(value.Replace(',', '.'),System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var n)||n<0)throw new ArgumentException(field.Label+" geçersiz."); parsed=n; } }
            result[field.Key]=parsed;
        }
        return result;
    }
}
public static class TreeWorkOrderRules
{
    public static string Status(int state)=>state switch
    {
        0=>"Bekliyor(İş Emri).",
        1=>"Üretiliyor.",
        2=>"Üretildi.",
        3=>"Duraklatıldı.",
        4=>"İptal Edildi.",
        _=>string.Empty
    };
    /// <summary>
    /// Filter 0 matches every state, and filter 2 groups producing (1) and paused (3) together. Any
    /// other filter value throws.
    /// </summary>
    public static bool Matches(int state,int filter)=>filter switch
    {0=>true,1=>state==0,2=>state==1 || state==3,3=>state==2,4=>state==4,_=>throw new ArgumentException("İş emri durum filtresi geçersiz.")};
    /// <summary>
    /// Checks whether an action is allowed in the given state. Actions not listed are always
    /// allowed. For example, "pause" in state 3 is refused because only state 1 may be paused.
    /// </summary>
    public static void DemandState(int state,string action)
    {
        var allowed=action switch
        {
            "start"=>state is not(2 or 4),
            "cancel"=>state is not(2 or 4),
            "pause"=>state==1,
            "complete"=>state is 0 or 1 or 3,
            "mark-complete"=>state==1,
            "operation-entry"=>state is 0 or 1 or 3,
            "delete"=>state is 0 or 4,
            _=>true
        };
        if(!allowed)
        {
            // Pause, mark-complete and delete have their own messages. Every other refused action
            // gets the general message about produced or cancelled orders. All of them are thrown
            // with the code 409.
            throw new CardRuleException(action switch
            {
                "pause"=>"Sadece üretiliyor durumundaki iş emri duraklatılabilir.",
                "mark-complete"=>"Sadece üretiliyor durumundaki iş emri tamamlandı olarak işaretlenebilir.",
                "delete"=>"Yalnız bekleyen veya iptal edilmiş iş emri silinebilir.",
                _=>"Üretilmiş veya iptal edilmiş iş emrinde bu işlem yapılamaz."
            },409);
        }
    }
    /// <summary>
    /// Adds the minutes from started to ended onto previous. For example, previous 30 with a 10:00
    /// start and a 10:45 end gives 75. A null start adds nothing.
    /// </summary>
    public static decimal Elapsed(decimal previous,DateTime? started,DateTime ended)=>previous+(started is null?0:Convert.ToDecimal((ended-started.Value).TotalMinutes));
    /// <summary>
    /// For example, total 8 with 2 done gives 25. A total of 0 returns 0 instead of dividing by
    /// zero.
    /// </summary>
    public static decimal Completion(decimal total,decimal done)=>total==0?0:done/total*100;
}
