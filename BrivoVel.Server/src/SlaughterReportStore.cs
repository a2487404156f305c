/*
 * Runs filtered queries over slaughtered-animal records to produce a slaughter report, its filter
 * option lists and a printable snapshot. Every query goes through Scope, which adds the @company
 * parameter and the company, customer-access and optional ear-tag conditions to the same command.
 * That is why Scope must be applied to the command that actually runs. Print reuses Rows, and
 * Options reads all scoped rows once and builds both lists in memory.
 */
using System.Data;
using System.Globalization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class SlaughterReportStore(SqlConnection connection,string company,CustomerAccess access,bool hideEmptyEarTags,int timeout){
 /// <summary>
 /// Returns the shared WHERE prefix for alias h. When hideEmptyEarTags is set, rows whose ear tag
 /// is an empty string are dropped, while rows with a null ear tag stay.
 /// </summary>
 string Scope(SqlCommand command){command.Parameters.AddWithValue("@company",company);return"h.SirketKodu=@company AND "+SlaughterScope.CustomerPredicate(command,access)+(hideEmptyEarTags?" AND NOT((N''=h.KupeNo) AND h.KupeNo IS NOT NULL)":"");}
 /// <summary>
 /// Validates first, then appends each filter only when it is set. An empty Breeder, a CustomerId
 /// of zero or less, and negative General or Offal codes all mean no filter. The date range
 /// includes both ends. AnimalGroup 1 keeps small-animal kinds, and any other positive value keeps
 /// the rest.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Rows(int type,SlaughterReportFilter filter,CancellationToken ct){SlaughterReportRules.Validate(type,filter);using var command=new SqlCommand("",connection){CommandTimeout=timeout};var where=Scope(command)+" AND h.GirisTarihi>=@from AND h.GirisTarihi<=@to";command.Parameters.AddWithValue("@from",filter.From);command.Parameters.AddWithValue("@to",filter.To);if(filter.Breeder!=""){where+=" AND h.BesiciTckNo=@breeder";command.Parameters.AddWithValue("@breeder",filter.Breeder);}if(filter.CustomerId>0){where+=" AND h.CariId=@customer";command.Parameters.AddWithValue("@customer",filter.CustomerId);}if(filter.General>=0){where+=" AND h.KesimSonrasiVeterinerKontrolDurumKodu=@general";command.Parameters.AddWithValue("@general",filter.General);}if(filter.Offal>=0){where+=" AND h.KesimSonrasiVeterinerKontrolSakatatDurumKodu=@offal";command.Parameters.AddWithValue("@offal",filter.Offal);}if(filter.AnimalGroup>0){where+=" AND EXISTS(SELECT 1 FROM dbo.MezbaaHayvanTurleri t WHERE t.Id=h.TurId AND t.Kucukbas=@small)";command.Parameters.AddWithValue("@small",filter.AnimalGroup==1);}command.CommandText="SELECT "+string.Join(',',SlaughterReportRules.Columns.Select(c=>"h.["+c.Name+"]"))+" FROM dbo.MezbaaHayvanlar h WHERE "+where;return await MaterialService.Read(command,ct);}
 /// <summary>
 /// Breeders are grouped by ID number, take their name from the lowest-Id row, and are sorted by
 /// name. Customers are empty for type 2. Type 3 shows each customer's current name, and other
 /// types show the name stored on the row.
 /// </summary>
 internal async Task<object> Options(int type,CancellationToken ct){SlaughterReportRules.Program(type);using var command=new SqlCommand("",connection){CommandTimeout=timeout};command.CommandText="SELECT h.Id,h.CariId,h.CariAdi,h.BesiciTckNo,h.BesiciAdiSoyadi,(SELECT TOP(1) c.Adi FROM dbo.Cariler c WHERE c.CariId=h.CariId AND c.SirketKodu=@company) CurrentCariAdi FROM dbo.MezbaaHayvanlar h WHERE "+Scope(command)+" ORDER BY h.Id";var rows=await MaterialService.Read(command,ct);var breeders=rows.Where(r=>Raw(r,"BesiciTckNo")!="").GroupBy(r=>Raw(r,"BesiciTckNo"),StringComparer.Ordinal).Select(g=>new{id=g.Key,value=Raw(g.First(),"BesiciAdiSoyadi")}).OrderBy(r=>r.value,StringComparer.Ordinal).ToArray();var customers=type==2?Array.Empty<object>():rows.Where(r=>Convert.ToInt32(r.GetValueOrDefault("CariId")??0)>0).GroupBy(r=>Convert.ToInt32(r["CariId"])).Select(g=>new{id=g.Key.ToString(CultureInfo.InvariantCulture),value=Raw(g.First(),type==3?"CurrentCariAdi":"CariAdi")}).OrderBy(r=>r.value,StringComparer.Ordinal).ToArray();return new{Breeders=breeders,Customers=customers};}
 internal async Task<ReportDataSnapshot> Print(int type,SlaughterReportFilter filter,CancellationToken ct){var columns=SlaughterReportRules.Columns;var rows=await Rows(type,filter,ct);return new("MezbaaReport","MezbaaHayvanlar","XtraReportBosSerbestRapor",[new("MezbaaHayvanlar",columns,rows)]);}
 /// <summary>
 /// A null value becomes an empty string.
 /// </summary>
 internal static string Raw(Dictionary<string,object?> row,string key)=>Convert.ToString(row.GetValueOrDefault(key),CultureInfo.InvariantCulture)??string.Empty;
}
