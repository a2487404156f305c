/*
 * Collects the sales or purchase conditions that apply to one material and customer on a date, and
 * reduces them to discounts and a payment term through OrderCommandRules. Approved headers valid
 * on the date are read once. Itemized headers add their matching detail rows after customer
 * include and exclude checks. Summary headers match one material field and one customer field
 * directly. Itemized entries are added to the list before summary entries.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record ErpOrderConditionResult(decimal[] Discounts,string Payment);

internal sealed class ErpOrderConditions(SqlConnection connection,string company,int timeout,SqlTransaction transaction=null)
{
    /// <summary>
    /// Missing or null keys read as 0.
    /// </summary>
    static int I(Dictionary<string,object>r,string k)=> Convert.ToInt32(r.GetValueOrDefault(k)??0);
    /// <summary>
    /// Returns null for missing keys and for values that are not strings.
    /// </summary>
    static string S(Dictionary<string,object>r,string k)=>r.GetValueOrDefault(k) as string;
    internal async Task<decimal[]> Read(string kind,DateTime date,Dictionary<string,object>material,Dictionary<string,object>customer,CancellationToken ct)
        => (await ReadResult(kind,date,material,customer,ct,false)).Discounts;
    /// <summary>
    /// The report variant always reads sales conditions.
    /// </summary>
    internal async Task<decimal[]> ReadForReport(DateTime date,Dictionary<string,object>material,Dictionary<string,object>customer,CancellationToken ct)
        => (await ReadResult("sales",date,material,customer,ct,true)).Discounts;
    internal async Task<ErpOrderConditionResult> ReadResult(string kind,DateTime date,Dictionary<string,object>material,Dictionary<string,object>customer,CancellationToken ct,bool report=false)
    {
        OrderDocumentTypes.Get(kind);
        // Any kind other than "sales" reads the purchase tables.
        var table=kind=="sales"?"ST_TABLO_SATISKOSUL":"ST_TABLO_ALIMKOSUL";
        var args=new[]{("@company",(object)company),("@date",(object)date.Date),("@material",(object)I(material,"MalzemeId")),("@code",(object)S(material,"Kodu"))};
        // Headers of both kinds are loaded here, and the two loops below split them on OZETTANIM.
        var headers=await SqlRowReader.Read(connection,transaction,$"SELECT * FROM dbo.{table} WHERE BASLANGICTARIHI<=@date AND BITISTARIHI>=@date AND ONAY=1 AND (FIRMANR IS NULL OR FIRMANR='' OR FIRMANR=@company) ORDER BY ID",timeout,ct,args);
        // Only detail rows of itemized headers that match the material by code or by reference id
        // are fetched.
        var details=await SqlRowReader.Read(connection,transaction,$"SELECT d.* FROM dbo.{table}DETAY d JOIN dbo.{table} k ON k.ID=d.KOSULID WHERE k.BASLANGICTARIHI<=@date AND k.BITISTARIHI>=@date AND k.ONAY=1 AND (k.FIRMANR IS NULL OR k.FIRMANR='' OR k.FIRMANR=@company) AND ISNULL(k.OZETTANIM,0)=0 AND (d.URUNKODU=@code OR d.URUNLOGREF=@material)",timeout,ct,args);
        async Task<List<Dictionary<string,object>>> Relations(string suffix)
            => await SqlRowReader.Read(connection,transaction,$"SELECT c.KOSULID,c.CARIKODU FROM dbo.{table}{suffix} c JOIN dbo.{table} k ON k.ID=c.KOSULID WHERE k.BASLANGICTARIHI<=@date AND k.BITISTARIHI>=@date AND k.ONAY=1 AND (k.FIRMANR IS NULL OR k.FIRMANR='' OR k.FIRMANR=@company)",timeout,ct,args);
        var specific=await Relations("CARILER");
        // Customer codes are compared trimmed and case-insensitively. A null customer or a blank
        // Kodu never matches, so customer-specific headers are skipped and no exclusion applies.
        bool MatchesCustomer(List<Dictionary<string,object>>list,int id)=>customer!=null&&!string.IsNullOrWhiteSpace(S(customer,"Kodu"))&&list.Any(r=>I(r,"KOSULID")==id&&!string.IsNullOrWhiteSpace(S(r,"CARIKODU"))&&string.Equals(S(r,"CARIKODU").Trim(),S(customer,"Kodu").Trim(),StringComparison.OrdinalIgnoreCase));
        var excluded=await Relations("HARICCARILER");
        var ordered=new List<OrderCondition>();
        // General headers are visited before customer-specific ones, each group ordered by ID.
        foreach(var header in headers.Where(h=>I(h,"OZETTANIM")==0).OrderBy(h=>I(h,"CARIYEOZEL")==1?1:0).ThenBy(h=>I(h,"ID"))){
            // A customer-specific header needs the customer on its list; any other header applies
            // unless the customer is on its exclusion list.
            var matches=I(header,"CARIYEOZEL")==1?MatchesCustomer(specific,I(header,"ID")):!MatchesCustomer(excluded,I(header,"ID"));
            if(!matches)continue;
            foreach(var d in details.Where(d=>I(d,"KOSULID")==I(header,"ID")))
                ordered.Add(Build(header,d,false));
        }
        var fields=new[]{"Kodu","GrupKodu","Kategorikodu","AltKategorikodu","Ozelkod1","Ozelkod2","Ozelkod3"};
        var customerFields=new[]{"Kodu","Ozelkod1","Ozelkod2","Ozelkod3","Ozelkod4","Ozelkod5","GrupKodu"};
        foreach(var h in headers.Where(h=>I(h,"OZETTANIM")==1))
        {
            // The type codes index the field arrays above. For example, STALANTURU 2 reads the
            // material's Kategorikodu and CARIALANTURU 6 reads the customer's GrupKodu.
            int materialType=I(h,"STALANTURU"),customerType=I(h,"CARIALANTURU");
            // Out-of-range material types skip the header, and values are compared with exact
            // string equality.
            if(materialType is<0 or>6||S(h,"STDEGER")!=S(material,fields[materialType]))continue;
            // CARIDEGER "-1" matches any customer, even a null one.
            var matchesCustomer=S(h,"CARIDEGER")=="-1"||(customer!=null&&customerType is>=0 and<7&&S(h,"CARIDEGER")==S(customer,customerFields[customerType]));
            if(!matchesCustomer)continue;
            // A summary header serves as its own detail row.
            ordered.Add(Build(h,h,true));
        }
        return new(OrderCommandRules.Conditions(ordered,report),OrderCommandRules.ConditionPayment(ordered));
    }
    /// <summary>
    /// ISK1 to ISK6 become six nullable discounts, null where the key is absent or its value is
    /// null. UYGULAMASEKLI and VADE come from the header.
    /// </summary>
    internal static OrderCondition Build(Dictionary<string,object>h,Dictionary<string,object>d,bool summary)
        =>new(Enumerable.Range(1,6).Select(i=>d.GetValueOrDefault("ISK"+i)==null?null:(decimal?)Convert.ToDecimal(d["ISK"+i])).ToArray(),I(h,"UYGULAMASEKLI"),summary,S(h,"VADE"));
}
