/*
 * Builds and runs a configurable sales or purchase report whose select lists, document types and
 * visible fields come from a JSON manifest. Report validates the filter, resolves the currency
 * type, asks BuildSql for the SQL text and then adds the parameters to the command it runs, so the
 * names BuildSql writes must match those that Scopes and the list loop attach. BuildSql composes
 * one invoice query and, when the manifest has a dispatch select, a UNION ALL with dispatch
 * documents, each limited by customer, material and department access. Options supplies the pick
 * lists for the filter form.
 */
namespace BrivoVel.Server;
using Microsoft.Data.SqlClient; using BrivoVel.Application; using System.Globalization; using System.Text; using System.Text.Json;
internal sealed class DynamicSalesStore{readonly SqlConnection _connection;readonly string _company;readonly int _timeout;readonly CustomerAccess _access;
public DynamicSalesStore(SqlConnection connection,string company,int timeout,CustomerAccess access){_connection=connection;_company=company;_timeout=timeout;_access=access;}
/// <summary>
/// Years 1753 and 9998 keep dates inside the SQL Server datetime range, even after Report adds one
/// day to To. The date checks only run when Apply is set, since only then does BuildSql add the
/// date clause.
/// </summary>
internal static void Validate(DynamicSalesFilter f){if(f.Currency is not ("USD" or "EUR") || f.Search?.Length>250 || (f.Apply && (f.From is null || f.To is null || f.From>f.To || f.From.Value.Year < 1753 || f.To.Value.Year > 9998)))throw new ArgumentException("Rapor tarihi, arama veya döviz seçimi geçersiz.");
// Customer and category codes must be non-null and at most 100 characters each; sector and use
// lists are only counted because they hold integers.
if(f.Customers?.Length>500 || f.Categories?.Length>500 || f.Sectors?.Length>200 || f.Uses?.Length>200 || f.Customers?.Any(s=>s is null || s.Length>100)==true || f.Categories?.Any(s=>s is null || s.Length>100)==true)throw new ArgumentException("Rapor seçim kapsamı çok büyük veya geçersiz.");}
/// <summary>
/// Returns a predicate with a {{header}} placeholder for the caller to replace with a table name.
/// Unrestricted access matches everything and an empty department list matches nothing; otherwise
/// the header department must be in the list, read through listRows or through OPENJSON when no
/// listRows is given.
/// </summary>
internal static string DepartmentSql(CustomerAccess a,Func<string,string>? listRows=null)=>a.Unrestricted?"1=1":a.Departments.Count==0?"1=0":"{{header}}.BolumKodu IN (SELECT value FROM "+(listRows?.Invoke("@departments")??"OPENJSON(@departments)")+")";
/// <summary>
/// Produces the RdNetTutar select item, ending in a comma, as the net amount in the report
/// currency. Lines already in that currency divide Net by their own rate, or fall back to
/// DovizGenelTutar and then Net when that rate is missing or zero. Other lines divide by the latest
/// selling rate on or before the header date, preferring a company-specific rate over a
/// blank-company one, and yield 0 when no positive rate exists. The GirisCikisKodu*-1 factor flips
/// the sign, and callers may strip it.
/// </summary>
internal static string CurrencySql(string h)=>$"RdNetTutar=(CASE WHEN BelgeDetaylari.DovizTuru=@currencyType OR EXISTS(SELECT 1 FROM Dovizturleri dt WHERE dt.DovizTuru=BelgeDetaylari.DovizTuru AND dt.[MerkezBankasıKodu]=@currency)\r\nTHEN (CASE WHEN ISNULL(BelgeDetaylari.DovizKuru,0)>0 THEN BelgeDetaylari.Net/BelgeDetaylari.DovizKuru ELSE ISNULL(BelgeDetaylari.DovizGenelTutar,BelgeDetaylari.Net) END)*GirisCikisKodu*-1\r\nELSE CASE WHEN ISNULL((SELECT TOP 1 k.SatisKuru FROM DovizKurlari k WHERE (k.MerkezBankasiKodu=@currency OR k.DovizTuru=@currencyType) AND k.Tarih<=CAST({h}.Tarih AS date) AND (k.SirketKodu=@company OR ISNULL(k.SirketKodu,'')='') ORDER BY CASE WHEN k.SirketKodu=@company THEN 0 ELSE 1 END,k.Tarih DESC),0)>0\r\nTHEN (BelgeDetaylari.Net*GirisCikisKodu*-1)/(SELECT TOP 1 k.SatisKuru FROM DovizKurlari k WHERE (k.MerkezBankasiKodu=@currency OR k.DovizTuru=@currencyType) AND k.Tarih<=CAST({h}.Tarih AS date) AND (k.SirketKodu=@company OR ISNULL(k.SirketKodu,'')='') ORDER BY CASE WHEN k.SirketKodu=@company THEN 0 ELSE 1 END,k.Tarih DESC) ELSE 0 END END),";
/// <summary>
/// The local command only collects scope parameters so that their SQL text can be built; Report
/// adds those parameters again to the command it executes.
/// </summary>
internal static string BuildSql(JsonElement manifest,DynamicSalesFilter f,CustomerAccess a,bool allowHidden=true){using var politeness=new SqlCommand();var(customerScope,materialScope,localMaterialScope)=Scopes(politeness,a);
string Part(string o,string id,string types,string select){
 // Purchases keep the GirisCikisKodu sign and sales flip it; this is done by editing the currency
 // SQL text before it replaces {{rd}}.
 string s=manifest.GetProperty(select).GetString()!.Replace("{{rd}}",manifest.TryGetProperty("mode",out var m) && m.GetString()=="purchases" ? CurrencySql(o).Replace("GirisCikisKodu*-1","GirisCikisKodu") : CurrencySql(o));
 // NULLIF turns a zero unit multiplier into a NULL result instead of a divide-by-zero error.
 for(int i=2;i<=4;i++)s=s.Replace("/malzemeler.Brm"+i+"Carpan","/NULLIF(malzemeler.Brm"+i+"Carpan,0)",StringComparison.OrdinalIgnoreCase);
 s=s.Replace("/BelgeDetaylari.BrmCarpani","/NULLIF(BelgeDetaylari.BrmCarpani,0)",StringComparison.OrdinalIgnoreCase);
 // Restricted users are filtered on both the header and the line department, so a line from
 // another department drops out even when its header is allowed.
 var extraScope=DepartmentSql(a,SqlXmlList.Rows).Replace("{{header}}",o);if(!a.Unrestricted)extraScope+=" AND BelgeDetaylari.BolumKodu IN (SELECT value FROM "+SqlXmlList.Rows("@departments")+")";
 s+=$" {SalesReportSql.From(o,id,o,"BelgeDetaylari","Malzemeler")} WHERE {SalesReportSql.Eligible(o,"BelgeDetaylari","Malzemeler",types,materialScope,localMaterialScope.Replace("{{header}}",o),customerScope,extraScope,allowHidden)}";
 // @to is exclusive and set one day after the chosen end date, so the whole end day is included.
 // The search clause is nested inside Apply and is never added without it.
 if(f.Apply){s+=$" AND {o}.Tarih>=@from AND {o}.Tarih<@to";if(!string.IsNullOrEmpty(f.Search))s+=$" AND (CAST({o}.No AS nvarchar(100)) LIKE @search OR Malzemeler.Adi LIKE @search OR Malzemeler.Kodu LIKE @search OR Malzemeler.Ozelkod1 LIKE @search OR Malzemeler.Ozelkod2 LIKE @search OR Malzemeler.Ozelkod3 LIKE @search OR Malzemeler.Ozelkod4 LIKE @search OR Malzemeler.Ozelkod5 LIKE @search OR {o}.CariId IN (SELECT CariId FROM Cariler WHERE SirketKodu=@company AND (Kodu LIKE @search OR Adi LIKE @search OR Il LIKE @search OR Ilce LIKE @search OR Ozelkod1 LIKE @search)))";}
 // The _quantumRows tables are declared by the materialisation prefix that SqlXmlList.Materialize
 // builds.
 if(f.Categories?.Length>0)s+=" AND Malzemeler.Kategorikodu IN (SELECT value FROM @categories_quantumRows xmlValues)";
 if(f.Customers?.Length>0)s+=$" AND {o}.CariId IN (SELECT CariId FROM Cariler WHERE SirketKodu=@company AND Kodu IN (SELECT value FROM @customers_quantumRows xmlValues))";
 // A -1 in a sector or use list stands for customers whose field is NULL. It is left out of the IN
 // list and adds an IS NULL alternative, so [5,-1] matches sector 5 or no sector.
 foreach(var(values,field,parameter)in new[]{(f.Sectors,"SektorKodu","@sectors"),(f.Uses,"KullanimTuru","@uses")})if(values?.Length>0)s+=$" AND {o}.CariId IN (SELECT CariId FROM Cariler WHERE SirketKodu=@company AND ({field} IN (SELECT CONVERT(int,value) FROM {parameter}_quantumRows xmlValues WHERE value<>'-1')"+(values.Contains(-1)?$" OR {field} IS NULL":"")+"))";
 return s;}
 string invoiceTypes=manifest.TryGetProperty("invoiceTypes",out var types)?types.GetString()!:"8,3,7,9";
 string invoice=Part("Belgeler","BelgeId",invoiceTypes,"invoiceSelect");
 string materialisation=string.Concat(new[]{"@departments","@customers","@categories","@sectors","@uses"}.Select(SqlXmlList.Materialize));
 // The materialisation statements must precede both union parts because both read the list tables.
 // dispatchSelect must exist in the manifest; a JSON null leaves out the dispatch half, which uses
 // document types 18 and 13.
 return materialisation+(manifest.GetProperty("dispatchSelect").ValueKind==JsonValueKind.Null?invoice:invoice+" UNION ALL "+Part("MalzemeFisleri","Id","18,13","dispatchSelect"));}
internal static (string Customers,string Materials,string Departments)Scopes(SqlCommand command,CustomerAccess access){string materials=SqlAccessScope.Material(command,access,"Malzemeler");using var customerCommand=new SqlCommand();string customers=SqlAccessScope.Customer(customerCommand,access,"c");foreach(SqlParameter p in customerCommand.Parameters){string q="@customer"+p.ParameterName[1..];customers=customers.Replace(p.ParameterName,q,StringComparison.Ordinal);command.Parameters.AddWithValue(q,p.Value!);}return(customers,materials,materials.Replace("Malzemeler.","{{header}}.",StringComparison.Ordinal));}
/// <summary>
/// Both pick-list queries reuse this one command, so its scope and company parameters serve each
/// query text in turn.
/// </summary>
internal async Task<object> Options(JsonElement manifest,CancellationToken ct){using var q=new SqlCommand{Connection=_connection,CommandTimeout=_timeout};var (customerScope,materialScope,_)=Scopes(q,_access);q.Parameters.AddWithValue("@company",_company);
q.CommandText="SELECT c.Kodu value,c.Adi+N'-('+c.Kodu+N')' label FROM Cariler c WHERE c.SirketKodu=@company AND "+customerScope+" ORDER BY c.Adi";
// Categories are distinct per code, with missing codes and names shown as empty strings. Sectors
// and uses come straight from the manifest, and Clone keeps them valid after the manifest's
// document is disposed.
var customers=await SqlRowReader.Read(q,ct);q.CommandText="SELECT DISTINCT ISNULL(Malzemeler.Kategorikodu,'') value,ISNULL(k.Adi,'') label FROM Malzemeler LEFT JOIN MalzemeKategorileri k ON k.Kategorikodu=Malzemeler.Kategorikodu AND k.SirketKodu=Malzemeler.SirketKodu WHERE Malzemeler.SirketKodu=@company AND "+materialScope+" ORDER BY value";var categories=await SqlRowReader.Read(q,ct);var sectors=manifest.GetProperty("sectors").Clone();var uses=manifest.GetProperty("uses").Clone();return new{customers,categories,sectors,uses};}
internal async Task<object> Report(JsonElement manifest,DynamicSalesFilter f,bool hidePrices,CancellationToken ct,bool allowHidden=true){Validate(f);var currency=await SqlRowReader.Read(_connection,null,"SELECT TOP 1 DovizTuru FROM Dovizturleri WHERE [MerkezBankasıKodu]=@currency",_timeout,ct,("@currency",f.Currency));
// Scopes is called here only for its parameters, and its text is discarded. Without a currency
// row, EUR falls back to type 3 and USD to 2. @from and @to default to today, which only matters
// when Apply adds the date clause.
using var c=new SqlCommand(BuildSql(manifest,f,_access,allowHidden),_connection){CommandTimeout=_timeout};Scopes(c,_access);c.Parameters.AddWithValue("@company",_company);c.Parameters.AddWithValue("@currency",f.Currency);c.Parameters.AddWithValue("@currencyType",currency.Count>0?Convert.ToInt16(currency[0]["DovizTuru"]):(f.Currency=="EUR"?(short)3:(short)2));c.Parameters.AddWithValue("@from",f.From?.Date??DateTime.Today);c.Parameters.AddWithValue("@to",(f.To?.Date??DateTime.Today).AddDays(1));c.Parameters.AddWithValue("@search","%"+f.Search+"%");
// Every list, even an empty one, is sent as an XML parameter because the materialisation prefix
// reads all five.
foreach(var(name,value)in new[]{("@departments",(object)_access.Departments),("@customers",(object)(f.Customers??[])),("@categories",(object)(f.Categories??[])),("@sectors",(object)(f.Sectors??[])),("@uses",(object)(f.Uses??[]))}){c.Parameters.Add(name,System.Data.SqlDbType.Xml).Value=SqlXmlList.Serialize(((System.Collections.IEnumerable)value).Cast<object>()).Xml;}
// Only columns named in the manifest fields are returned, minus monetary ones when hidePrices is
// set. Reading stops with a 409 error as soon as a 50,001st row arrives, so no partial report is
// returned. Decimals become invariant-culture strings.
using var r=await c.ExecuteReaderAsync(ct);var rows=new List<Dictionary<string,object?>>();var fields=manifest.GetProperty("fields");var allowed=fields.EnumerateArray().Where(x=>!hidePrices || !DynamicSalesService.Monetary(x.GetProperty("field").GetString()!)).Select(x=>x.GetProperty("field").GetString()!).ToHashSet(StringComparer.Ordinal);while(await r.ReadAsync(ct)){if(rows.Count==50000)throw new CardRuleException("Rapor 50.000 satırı aşıyor. Filtreyi daraltın; kısmi toplam üretilmedi.",409);var d=new Dictionary<string,object?>(StringComparer.Ordinal);for(int i=0;i<r.FieldCount;i++)if(allowed.Contains(r.GetName(i)))d[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i) is decimal v?v.ToString(CultureInfo.InvariantCulture):r.GetValue(i);rows.Add(d);}
return new{rows,total=rows.Count};}
}
