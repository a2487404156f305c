/*
 * Checks where a sales contract is being opened from and turns its submitted string fields into a
 * typed header dictionary. Header first runs the Context check, then validates the number,
 * account, installment count, dates and amounts, and throws CardRuleException at the first bad
 * field. The contract total and interim amounts come from the supplied totals, not from the input.
 * The save and payment records default to origin "list" with parent 0, which is a combination
 * Context accepts.
 */
namespace BrivoVel.Application;

public sealed record SalesContractDraftResult(SalesContractTotals Totals, int InvalidCount, string DifferenceText, decimal ForeignLine, decimal LocalLine);
public sealed record SalesContractPlansSave(int Id, string Version, string Scope, SalesContractPlanValue[] Plans, string Origin = "list", int Parent = 0, string? Lease = null);
public sealed record SalesContractCashPayment(int Id, string Version, string Scope, int Child, string ChildVersion, int Cash, DateTime Date, string Origin = "list", int Parent = 0, string? Lease = null);
public static class SalesContractEditing
{
    /// <summary>
    /// Only two shapes pass: "list" with parent 0, or "meeting" with a positive parent, and the id
    /// must not be negative in either case; for example ("meeting",0,5) throws ArgumentException.
    /// </summary>
    public static void Context(string origin,int parent,int id){if(id<0||(origin is not("list"or"meeting"))||(origin=="meeting"&&parent<=0)||(origin=="list"&&parent!=0))throw new System.ArgumentException("Satış sözleşmesi açılış bağlamı geçersiz.");}
    public static Dictionary<string,object?> Header(SalesContractSave input,SalesContractTotals totals,System.Collections.Generic.IReadOnlyDictionary<string,object?>? previous=null)
    {
        Context(input.Origin,input.Parent,input.Id);var values=input.Values;string Text(string field)=>values.GetValueOrDefault(field)??string.Empty;
        // Only these invariant ISO-style formats are accepted, and years before 1753 are rejected,
        // so "1700-01-01" parses but still fails.
        DateTime Date(string field){if(!System.DateTime.TryParseExact(Text(field),new[]{"yyyy-MM-dd","yyyy-MM-ddTHH:mm","yyyy-MM-ddTHH:mm:ss","yyyy-MM-ddTHH:mm:ss.FFFFFFF"},System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var parsed)||parsed.Year<1753)throw new CardRuleException(field+" tarihi geçersiz.");return parsed;}
        int Integer(string field){if(!int.TryParse(Text(field),out var num))throw new CardRuleException(field+" geçersiz.");return num;}
        if(Text("No").Length==0)throw new CardRuleException("Fiş Numarası Boş Olamaz");if(Integer("CariId")<=0)throw new CardRuleException("Müşteri Hesap Kodu Boş Olamaz");
        // An invalid count is tolerated only on an existing record (Id > 0) whose previous stored
        // value has exactly the same text; for example, a stored 0 with input "0" is kept.
        var installmentValid=int.TryParse(Text("TaksitSayisi"),out var installmentCount)&&installmentCount>=1&&installmentCount<=9999;var installmentKept=!installmentValid&&input.Id>0&&previous!=null&&Text("TaksitSayisi")==System.Convert.ToString(previous.GetValueOrDefault("TaksitSayisi"),System.Globalization.CultureInfo.InvariantCulture);
        if(!installmentValid&&!installmentKept)throw new CardRuleException("Taksit sayısı 1–9999 arasında olmalıdır.");
        // TeklifId becomes null unless the text parses to a positive integer.
        var data=new Dictionary<string,object?>{["No"]=Text("No"),["Tarih"]=Date("Tarih"),["CariId"]=Integer("CariId"),["TaksitSayisi"]=installmentCount,["TaksitBaslangici"]=Date("TaksitBaslangici"),["ToplamSozlesmeTutari"]=totals.Total,["AraOdemeTutarlari"]=totals.Interim,["VadeliTutarToplami"]=SalesContractRules.Decimal(Text("VadeliTutarToplami"),"Taksitli Toplam Tutar"),["PesinatTutarToplami"]=SalesContractRules.Decimal(Text("PesinatTutarToplami"),"Peşinat Tutarı"),["TeklifId"]=int.TryParse(Text("TeklifId"),out var offer)&&offer>0?offer:null};
        foreach(var field in new[]{"Aciklama","Meslek","EsininAdi","EsininTel","EsininMeslegi","Referanslar"})data[field]=Text(field);
        // Dropping the key leaves the stored count untouched instead of writing the invalid parsed
        // value.
        if(installmentKept)data.Remove("TaksitSayisi");
        // The child count is optional, so text that does not parse omits the key instead of
        // throwing.
        if(int.TryParse(Text("CocukSayisi"),out var children))data["CocukSayisi"]=children;
        return data;
    }
}
