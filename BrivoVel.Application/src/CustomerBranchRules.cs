/*
 * Defines a customer branch card: its editable fields with their tabs, kinds and option lists,
 * plus a list column order derived from them. Incoming edits pass through ValidateChanges before
 * WriteValues turns the strings into stored values. WriteValues finds each key with Single, so a
 * key that is not in Fields throws there. Reading text values and versions from a row is handed to
 * CardRecordValues.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Application;
public static class CustomerBranchRules
{
    public static readonly CardOption[] InvoiceScenarios=[new("0","TEMELFATURA"),new("1","TICARIFATURA"),new("2","IHRACAT"),new("3","YOLCUBERABERFATURA"),new("4","HKS"),new("5","KAMU")];
    public static readonly CardOption[] DispatchScenarios=[new("0","TEMELIRSALIYE")];
    /// <summary>
    /// Entries built through F default to the Genel tab and the text kind. The two select fields
    /// reuse the scenario arrays above, which must be declared first so they are already set here.
    /// </summary>
    public static readonly CardField[] Fields=[F("Kodu","Kodu","Başlık","text"),F("Adi","Adı","Başlık","text"),F("Ilgili","İlgili","Başlık","text"),F("Adres","Adres","Genel","memo"),F("Ilce","İlçe"),F("Il","İl"),F("Tel1","Tel 1"),F("Tel2","Tel 2"),F("Tel3","Tel 3"),F("CepTel","Cep Tel"),F("Fax","Fax"),F("GrupKodu","Grup","Genel","group"),F("AltGrupKodu","Alt Grup","Genel","group"),F("Ozelkod1","Kod 1"),F("Ozelkod2","Kod 2"),F("Ozelkod3","Kod 3"),F("Ozelkod4","Kod 4"),F("Ozelkod5","Kod 5"),F("Not1","Not","Diğer","memo"),F("WebSite","Web Adresi","Diğer"),F("Email","E-mail","Diğer"),F("Facebook","Facebook","Diğer"),F("Twitter","Twitter","Diğer"),F("KonumLatitude","Konum Latitude","Diğer","number"),F("KonumLongitude","Konum Longitude","Diğer","number"),F("EfaturaPkEtiketi","E-Fatura Posta Kutusu Etiketi","E-Belge","label"),F("EfaturaGbEtiketi","E-Fatura Gönderici Birim Etiketi","E-Belge","label"),new("EfaturaSenaryo","E-Fatura Gönderim Senaryo","E-Belge","select",InvoiceScenarios),F("EIrsaliyePkEtiketi","E-İrsaliye Posta Kutusu Etiketi","E-Belge","label"),F("EIrsaliyeGbEtiketi","E-İrsaliye Gönderici Birim Etiketi","E-Belge","label"),new("EIrsaliyeSenaryo","E-İrsaliye Gönderim Senaryo","E-Belge","select",DispatchScenarios)];
    /// <summary>
    /// Static fields initialize in textual order, so Fields is already set when BuildList runs; if
    /// this line moved above Fields, BuildList would read null.
    /// </summary>
    public static readonly CardField[] ListFields=BuildList();
    static CardField F(string key,string label,string tab="Genel",string kind="text")=>new(key,label,tab,kind);
    /// <summary>
    /// Adds list-only entries that ValidateChanges rejects and keys every entry by Key, where a
    /// duplicate key throws. The twelve order keys come first and the remaining entries follow; an
    /// order key found in neither array throws KeyNotFoundException.
    /// </summary>
    static CardField[] BuildList(){CardField[] extra=[new("CariSubeId","Şube ID","Genel","text",null,true),new("EfaturaSenaryoText","E-Fatura Senaryo","Genel","text",null,true),new("EIrsaliyeSenaryoText","E-İrsaliye Senaryo","Genel","text",null,true),new("Not2","Not 2","Genel","text",null,true),new("IlKodu","İl Kodu","Genel","text",null,true),new("IlceKodu","İlçe Kodu","Genel","text",null,true)];var all=Fields.Concat(extra).ToDictionary(f=>f.Key);string[] order=["Adi","Adres","Ilce","Il","Tel1","Kodu","EfaturaPkEtiketi","EIrsaliyePkEtiketi","EfaturaSenaryoText","EIrsaliyeSenaryoText","KonumLatitude","KonumLongitude"];return order.Select(k=>all[k]).Concat(all.Values.Where(f=>!order.Contains(f.Key))).ToArray();}
    /// <summary>
    /// Covers only the editable Fields: number and select kinds start at "0", which matches the
    /// first scenario option, and every other field starts empty.
    /// </summary>
    public static Dictionary<string,string> Defaults()=>Fields.ToDictionary(f=>f.Key,f=>f.Kind is "number" or "select"?"0":"");
    /// <summary>
    /// Rejects the whole set if it is null, has more entries than Fields, or totals over 128,000
    /// characters. Each key must be an editable field and each value at most 4000 characters, with
    /// null passing. A select value must equal an option value, so EfaturaSenaryo "6" fails. Number
    /// fields go to CustomerLocationRules.
    /// </summary>
    public static void ValidateChanges(IReadOnlyDictionary<string,string> changes){if(changes is null||changes.Count>Fields.Length||changes.Values.Sum(v=>v?.Length??0)>128_000)throw new CardRuleException("Şube alanları geçersiz.");foreach(var pair in changes){var f=Fields.SingleOrDefault(f=>f.Key==pair.Key)??throw new CardRuleException("Desteklenmeyen veya korumalı şube alanı.");if(pair.Value?.Length>4000)throw new CardRuleException(f.Label+" çok uzun.");if(f.Options is not null&&!f.Options.Any(o=>o.Value==pair.Value))throw new CardRuleException(f.Label+" seçimi geçersiz.");if(f.Kind=="number")CustomerLocationRules.Validate(f.Key,pair.Value);}}
    public static Dictionary<string,string> Text(IReadOnlyDictionary<string,object?> row)=>CardRecordValues.Text(row);
    public static string Version(IReadOnlyDictionary<string,object?> row)=>CardRecordValues.Version(row);
    /// <summary>
    /// Number values parse as invariant decimals, with blank meaning 0, so "41.5" becomes 41.5m.
    /// Select values become ints, so "2" becomes 2. Other kinds keep the string, and null becomes
    /// empty.
    /// </summary>
    public static Dictionary<string,object?> WriteValues(IReadOnlyDictionary<string,string> values)=>values.ToDictionary(p=>p.Key,p=>(object?)(Fields.Single(f=>f.Key==p.Key).Kind switch{"number"=>string.IsNullOrWhiteSpace(p.Value)?0m:decimal.Parse(p.Value,System.Globalization.CultureInfo.InvariantCulture),"select"=>int.Parse(p.Value,System.Globalization.CultureInfo.InvariantCulture),_=>p.Value??""}));
}
