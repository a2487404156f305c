/*
 * Builds VAT report rows for invoices, fixed-asset documents and invoice-flagged vouchers of the
 * current company and date range. Each row is shaped by InvoiceTaxReportRules.Row, and the list
 * then goes through InvoiceTaxReportRules.Select. Every query gets a visibility predicate from
 * Scope, which caches each table's column names so it filters only on columns that exist. Invoices
 * and fixed assets share one local routine that reads headers and detail lines in two queries and
 * joins them in memory. Rows are numbered in insertion order: invoices, then fixed assets, then
 * vouchers.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;
using BrivoVel.Application;
#pragma warning disable CA2100
namespace BrivoVel.Server;
internal sealed class InvoiceTaxReportStore(SqlConnection connection,SqlTransaction? transaction,BankContext context,int timeout)
{
private readonly Dictionary<string,HashSet<string>> schemas=new(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Column names come from the name field of each schema row. Both the cache and the set are
/// case-insensitive, so each table is read once per instance.
/// </summary>
private async Task<HashSet<string>> Fields(string table,CancellationToken ct){if(!schemas.TryGetValue(table,out var f)){var rows=await SqlRecordSchema.Read(connection,transaction,table,timeout,ct);f=rows.Select(r=>Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);schemas.Add(table,f);}return f;}
/// <summary>
/// Rows flagged GizliBelge are dropped whenever that column exists. For restricted users, a blank
/// department or authority code passes; any other value must be in the user's list. The department
/// test is skipped when that list is empty, but the authority test applies even to an empty list.
/// With customer set, types in HiddenTypes are excluded, and a null Turu counts as 0.
/// </summary>
private async Task<string> Scope(string table,string alias,CancellationToken ct,bool customer=false){var F=await Fields(table,ct);string s=F.Contains("GizliBelge")?$"ISNULL({alias}.GizliBelge,0)=0":"1=1";if(!context.Access.Unrestricted){if(F.Contains("BolumKodu") && context.Access.Departments.Count>0)s+=$" AND (NULLIF({alias}.BolumKodu,N'') IS NULL OR {alias}.BolumKodu IN(SELECT value FROM {SqlXmlList.Rows("@departments")}))";if(F.Contains("YetkiKodu"))s+=$" AND (NULLIF({alias}.YetkiKodu,N'') IS NULL OR {alias}.YetkiKodu IN(SELECT value FROM {SqlXmlList.Rows("@codes")}))";if(customer)s+=$" AND ISNULL({alias}.Turu,0) NOT IN(SELECT value FROM {SqlXmlList.Rows("@types")})";}return s;}
private static decimal? N(Dictionary<string,object?> r,string k)=>r.GetValueOrDefault(k)is null?null:Convert.ToDecimal(r[k]);private static int I(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
private static string S(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
private async Task<List<Dictionary<string,object?>>> Rows(string sql,InvoiceTaxFilter f,CancellationToken ct)=>await SqlRowReader.Read(connection,transaction,sql,timeout,ct,("@company",context.Company),("@from",f.From.ToDateTime(TimeOnly.MinValue)),("@end",InvoiceTaxReportRules.End(f)),("@departments",SqlXmlList.Serialize(context.Access.Departments)),("@codes",SqlXmlList.Serialize(context.Access.Codes)),("@types",SqlXmlList.Serialize(context.Access.HiddenTypes)));
internal async Task<List<Dictionary<string,object?>>> Read(InvoiceTaxFilter f,CancellationToken ct)
{
InvoiceTaxReportRules.Validate(f);var result=new List<Dictionary<string,object?>>();
string cs=await Scope("Cariler","c",ct,true);
// Outside base mode, only documents with VAT and Turu 1 to 5 count. Official mode with
// ExcludeReturns also drops Turu 3.
string condition=f.Mode=="base"?"1=1":"b.Kdv>0 AND b.Turu IN(1,2,3,4,5)"+(f.Mode=="official"&&f.ExcludeReturns?" AND b.Turu<>3":"");
await T("invoice","Belgeler","BelgeId","BelgeDetaylari","BelgeId","Malzemeler","MalzemeId","MalzemeId","Net",condition);
if(f.Mode!="base")
{
// Fixed-asset documents are limited to Turu 1 with VAT. They use Brut as their net amount, where
// invoices use Net.
await T("fixed","DemirbasBelgeleri","BelgeId","DemirbasBelgeDetaylari","BelgeId","Demirbaslar","Id","DemirbasId","Brut","b.Kdv>0 AND b.Turu=1");
string hs=await Scope("DekontFisleri","b",ct);string gs=await Scope("DekontHareketleri","x",ct);
// Total sums a voucher's credit lines, and Vat sums lines whose account code starts with 191. The
// customer is taken from the first current-account line by Id. A voucher is skipped if any line
// has another or no company, fails the line scope, or names a missing or hidden customer. Only
// positive Vat survives, and net is Total minus Vat: Total 1180 and Vat 180 give 1000.
foreach(var r in(await Rows($"""
SELECT b.Id,b.Tarih,b.No,b.Aciklama,
 (SELECT SUM(d.Alacak) FROM dbo.DekontHareketleri d WHERE d.DekontId=b.Id AND d.SirketKodu=@company) Total,
 (SELECT SUM(d.Tutar) FROM dbo.DekontHareketleri d WHERE d.DekontId=b.Id AND d.SirketKodu=@company AND d.KalemKodu LIKE N'191%') Vat,
 c.Adi CariAdi,c.SirketTuru,c.VergiNo,c.TckNo
FROM dbo.DekontFisleri b
OUTER APPLY(SELECT TOP(1) d.CariId FROM dbo.DekontHareketleri d WHERE d.DekontId=b.Id AND d.SirketKodu=@company AND d.TurAdi=N'Cari Hesap' ORDER BY d.Id) firstCustomer
LEFT JOIN dbo.Cariler c ON c.CariId=firstCustomer.CariId AND c.SirketKodu=@company
WHERE b.SirketKodu=@company AND b.Tarih>=@from AND b.Tarih<=@end AND b.Durumu=0 AND b.FaturaKaydi=1 AND {hs}
 AND NOT EXISTS(SELECT 1 FROM dbo.DekontHareketleri x LEFT JOIN dbo.Cariler c ON c.CariId=x.CariId AND c.SirketKodu=@company
  WHERE x.DekontId=b.Id AND (x.SirketKodu<>@company OR x.SirketKodu IS NULL OR NOT({gs}) OR ISNULL(x.CariId,0)>0 AND (c.CariId IS NULL OR NOT({cs}))))
ORDER BY b.Tarih,b.Id
""",f,ct)).Where(r=>N(r,"Vat")>0))
 result.Add(InvoiceTaxReportRules.Row(new InvoiceTaxDocument("dekont",I(r,"Id"),0,(DateTime)r["Tarih"],S(r,"No"),S(r,"CariAdi"),S(r,I(r,"SirketTuru")==1?"VergiNo":"TckNo"),N(r,"Total").GetValueOrDefault()-N(r,"Vat").GetValueOrDefault(),N(r,"Vat"),0m,N(r,"Total"),S(r,"Aciklama"),1m,"Adet","Dekont Fatura Kaydı"),Array.Empty<InvoiceTaxLine>(),f,result.Count+1));
}
return InvoiceTaxReportRules.Select(result,f).ToList();

async Task T(
string source,
string header,
string key,
string detail,
string detailKey,
string item,
string itemKey,
string detailItem,
string net,
string condition)
{
string s = await Scope(header, "b", ct);
string ds = await Scope(detail, "x", ct);
// One row past the 200,000 limit is fetched so an oversized result is refused with a 409 error
// instead of a partial total. A header also needs either no customer or a visible one, and no
// detail line from another company or outside the detail scope.
var documents = await Rows($"""
SELECT TOP(200001) b.*,c.Adi CariAdi,c.SirketTuru,c.VergiNo,c.TckNo,c.CariId FoundCustomer
FROM dbo.[{header}] b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
WHERE b.SirketKodu=@company AND b.Tarih>=@from AND b.Tarih<=@end AND b.Durumu=0 AND {s} AND {condition}
 AND (ISNULL(b.CariId,0)=0 OR c.CariId IS NOT NULL AND {cs})
 AND NOT EXISTS(SELECT 1 FROM dbo.[{detail}] x WHERE x.[{detailKey}]=b.[{key}] AND (x.SirketKodu<>@company OR x.SirketKodu IS NULL OR NOT({ds})))
ORDER BY b.Tarih,b.[{key}]
""", f, ct);
if (documents.Count > 200000)
    throw new CardRuleException("Rapor 200.000 belgeyi aşıyor. Tarih aralığını daraltın; kısmi toplam gösterilmedi.", 409, null);
// Details repeat the header filters through the join, so they belong only to headers that pass the
// same filters. The passenger-vehicle flag comes from the item only for invoices.
var details = await Rows($"""
SELECT d.*,m.Adi Material,{(source == "invoice" ? "m.BinekAracGiderleri" : "CAST(0 AS bit)")} PassengerExpense
FROM dbo.[{detail}] d JOIN dbo.[{header}] b ON b.[{key}]=d.[{detailKey}] AND b.SirketKodu=d.SirketKodu
LEFT JOIN dbo.[{item}] m ON m.[{itemKey}]=d.[{detailItem}] AND m.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
WHERE b.SirketKodu=@company AND b.Tarih>=@from AND b.Tarih<=@end AND b.Durumu=0 AND {s} AND {condition}
 AND (ISNULL(b.CariId,0)=0 OR c.CariId IS NOT NULL AND {cs})
 AND NOT EXISTS(SELECT 1 FROM dbo.[{detail}] x WHERE x.[{detailKey}]=b.[{key}] AND (x.SirketKodu<>@company OR x.SirketKodu IS NULL OR NOT({ds})))
ORDER BY d.[{detailKey}],d.ID
""", f, ct);
var d = details.GroupBy(r => I(r, detailKey)).ToDictionary(g => g.Key, g => g.ToArray());
foreach (var b in documents)
{
    ct.ThrowIfCancellationRequested();
    var l = d.GetValueOrDefault(I(b, key)) ?? [];
    // Only lines with the header's Turu feed the first-line material, unit and description and the
    // quantity sum. With none, the quantity is null and those texts are empty.
    var lines = l.Where(x => I(x, "Turu") == I(b, "Turu")).ToArray();
    var first = lines.FirstOrDefault() ?? new Dictionary<string, object?>();
    var owner = source == "invoice"
        ? $"{S(b, "PerakendeCariAdi")} {S(b, "PerakendeSahisAdi")} {S(b, "PerakendeSahisSoyadi")}"
        : " ";
    // The tax number is VergiNo when SirketTuru is 1 and TckNo otherwise. Without a found
    // customer, invoices use the retail tax field and fixed-asset documents leave it empty.
    var doc = new InvoiceTaxDocument(
        source,
        I(b, key),
        I(b, "Turu"),
        (DateTime)b["Tarih"],
        S(b, "No"),
        b["FoundCustomer"] is null ? owner : S(b, "CariAdi"),
        b["FoundCustomer"] is null
            ? source == "invoice" ? S(b, "PerakendeCariVknoTck") : ""
            : S(b, I(b, "SirketTuru") == 1 ? "VergiNo" : "TckNo"),
        N(b,net),
        N(b,"Kdv"),
        N(b,"TevfikatTutar"),
        N(b,"GenelToplam"),
        S(first, "Material"),
        lines.Length > 0
            ? lines.Sum(x => N(x, "Miktar").GetValueOrDefault())
            : null,
        S(first, "Brm"),
        S(first, "Aciklama"));
    // The line list takes every detail line of the document, whatever its Turu.
    result.Add(InvoiceTaxReportRules.Row(
        doc,
        l.Select(x => new InvoiceTaxLine(
            I(x, "Turu"),
            N(x, "Net"),
            N(x, "Kdv"),
            N(x, "KdvOran"),
            x.GetValueOrDefault("GizliBelge") is bool h && h,
            x.GetValueOrDefault("GirisCikisKodu") is null
                ? null
                : Convert.ToInt32(x["GirisCikisKodu"]),
            x["PassengerExpense"] is bool p && p)),
        f,
        result.Count + 1));
}
}
}
}
