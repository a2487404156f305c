/*
 * Computes and applies import expense allocation for one company's import vouchers. List reads
 * vouchers for a date range. Preview and Apply both take a locked Snapshot and compare its Version
 * string, so Apply only writes if nothing changed since the client previewed. Apply spreads the
 * summed type 4 detail amounts across the type 1 detail lines, rewrites the tracking rows, flags
 * the voucher and logs the action in one serializable transaction.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Globalization;
namespace BrivoVel.Server;
internal sealed class ImportCostStore{SqlConnection db;string company;int timeout;public ImportCostStore(SqlConnection connection,string company,int timeout){db=connection;this.company=company;this.timeout=timeout;}
async Task<List<Dictionary<string,object?>>> Read(SqlTransaction?t,string sql,CancellationToken ct,params(string,object?)[] args)=>await SqlRowReader.Read(db,t,sql,timeout,ct,args.Prepend(("@company",company)).ToArray());
/// <summary>
/// Start is inclusive and end is exclusive. A voucher is listed if its own date is in range or if
/// any active type 1 document linked to it is. A voucher dated outside the range can still appear
/// through its invoice date.
/// </summary>
internal Task<List<Dictionary<string,object?>>> List(DateTime start,DateTime end,CancellationToken ct)=>Read(null,@"SELECT f.Id,f.No,f.Tarih,f.CariHesapKodu,f.CariHesapAdi,
(SELECT MIN(b.Tarih) FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.IthalatId=f.Id AND b.Turu=1 AND b.Durumu=0) MalAlimFaturaTarihi,
(SELECT TOP(1) b.BelgeNo FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.IthalatId=f.Id AND b.Turu=1 AND b.Durumu=0 ORDER BY b.BelgeId) MalAlimFaturaNo,
(SELECT SUM(b.Net) FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.IthalatId=f.Id AND b.Turu=4 AND b.Durumu=0) MasrafToplami,
f.MasrafMaliyetHesaplandi,
CASE WHEN EXISTS(SELECT 1 FROM dbo.DisTicaretIthalatMasrafYansitma y WHERE y.IthalatFisId=f.Id) THEN N'Var' ELSE N'Yok' END YansitmaDurumu
FROM dbo.DisTicaretIthalatFisleri f WHERE f.SirketKodu=@company AND
((f.Tarih>=@start AND f.Tarih<@end) OR EXISTS(SELECT 1 FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.IthalatId=f.Id AND b.Turu=1 AND b.Durumu=0 AND b.Tarih>=@start AND b.Tarih<@end))
ORDER BY f.Tarih,f.No,f.Id",ct,("@start",start),("@end",end));
/// <summary>
/// UPDLOCK with HOLDLOCK keeps the read rows locked until the caller's transaction ends. Anything
/// other than exactly one header row gives 404. Each query has a fixed ORDER BY, so the rows reach
/// the version hash in a repeatable order.
/// </summary>
internal async Task<State>Snapshot(int id,SqlTransaction t,CancellationToken ct){var header=await Read(t,"SELECT * FROM dbo.DisTicaretIthalatFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id));if(header.Count!=1)throw new BrivoVel.Application.CardRuleException("İthalat fişi bulunamadı veya erişilemiyor.",404);var invoices=await Read(t,"SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE IthalatId=@id AND IthalatId<>0 AND SirketKodu=@company AND Turu IN(1,4) AND Durumu=0 ORDER BY BelgeId",ct,("@id",id));var details=await Read(t,@"SELECT d.* FROM dbo.BelgeDetaylari d WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.Belgeler b WITH(UPDLOCK,HOLDLOCK) ON b.BelgeId=d.BelgeId AND b.Turu=d.Turu
WHERE b.IthalatId=@id AND b.IthalatId<>0 AND b.SirketKodu=@company AND d.SirketKodu=@company AND b.Turu IN(1,4) AND b.Durumu=0 ORDER BY d.ID",ct,("@id",id));var tracking=await Read(t,"SELECT * FROM dbo.DisTicaretIthalatMasrafYansitma WITH(UPDLOCK,HOLDLOCK) WHERE IthalatFisId=@id ORDER BY Id",ct,("@id",id));var headerR=header[0];var costs=details.Where(r=>N(r,"Turu")==4m).ToList();
// The record list is fed in a fixed order (header, invoices, details, tracking), so the version
// changes when any of these rows changes.
var targets=details.Where(r=>N(r,"Turu")==1m).ToList();var records=new List<Dictionary<string,object?>>();records.AddRange(header);records.AddRange(invoices);records.AddRange(details);records.AddRange(tracking);
// N treats a missing key, null or DBNull as 0, so sums never fail on empty columns.
return new(headerR,costs,targets,ForeignTradeStore.Snapshot(records));}internal static decimal N(Dictionary<string,object?>row,string key)=>row.GetValueOrDefault(key) is null or DBNull?0:Convert.ToDecimal(row[key]);
/// <summary>
/// The transaction only gives a consistent read and is committed at once. The returned Version is
/// what Apply expects back in input.Version.
/// </summary>
internal async Task<object>Preview(int id,CancellationToken ct){using var t=(SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var state=await Snapshot(id,t,ct);await t.CommitAsync(ct);var amount=state.Costs.Sum(r=>N(r,"Net"));return new{Version=state.Version,Amount=amount,MasrafSayisi=state.Costs.Count,AlimSayisi=state.Targets.Count,Skip=BrivoVel.Application.ImportCostRules.Skip(state.Costs.Count,amount,state.Targets.Count)};}
/// <summary>
/// Allocate runs with zero and no lines before any transaction opens. Any exception it raises for
/// input.Key surfaces before locks are taken.
/// </summary>
internal async Task<BrivoVel.Application.ImportCostResult>Apply(int id,BrivoVel.Application.ImportCostCommand input,int user,string name,CancellationToken ct){BrivoVel.Application.ForeignTradeCostRules.Allocate(0,Array.Empty<BrivoVel.Application.ExportCostLine>(),input.Key);
using var t=(SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// A differing version means the data moved since the preview, so the call fails with 409 and
// nothing is written.
var state=await Snapshot(id,t,ct);if(state.Version!=input.Version)throw new BrivoVel.Application.CardRuleException("İthalat fişi, masraflar veya bağlı kayıtlar değişti. Yeniden listeleyin.",409);
// When Skip returns a message, the transaction is committed to release the locks and the result
// reports skipped without any writes.
var amount=state.Costs.Sum(r=>N(r,"Net"));var skip=BrivoVel.Application.ImportCostRules.Skip(state.Costs.Count,amount,state.Targets.Count);if(skip is not null){await t.CommitAsync(ct);return new(false,true,skip);}
// Each target line contributes its ID, Miktar and Net. The key decides how the total amount is
// split among them.
var shares=BrivoVel.Application.ForeignTradeCostRules.Allocate(amount,state.Targets.Select(r=>new BrivoVel.Application.ExportCostLine((int)N(r,"ID"),N(r,"Miktar"),N(r,"Net"))).ToArray(),input.Key);
// Old tracking rows are removed first, so a repeated apply replaces them instead of adding
// duplicates.
using(var delete=new SqlCommand("DELETE dbo.DisTicaretIthalatMasrafYansitma WHERE IthalatFisId=@id",db,t){CommandTimeout=timeout}){delete.Parameters.AddWithValue("@id",id);await delete.ExecuteNonQueryAsync(ct);}
var trackingSchema=await SqlRecordSchema.Read(db,t,"DisTicaretIthalatMasrafYansitma",timeout,ct);var detailSchema=await SqlRecordSchema.Read(db,t,"BelgeDetaylari",timeout,ct);var headerSchema=await SqlRecordSchema.Read(db,t,"DisTicaretIthalatFisleri",timeout,ct);
// now is taken once, so every row written in this run carries the same timestamp. W rounds each
// decimal to the column's stored form, validates it as an insert when record is 0, and then
// writes.
var now=DateTime.Now;async Task W(string table,string key,int record,Dictionary<string,object?>values,List<Dictionary<string,object?>>schema)
{foreach(var column in values.Keys.ToArray())if(values[column] is decimal exact)values[column]=SqlRecordSchema.ComputedDecimal(schema,column,exact);SqlRecordSchema.Validate(schema,values,record==0);await SqlRecordWriter.Write(db,t,table,key,record,values,timeout,ct);}
// One tracking row is inserted per cost detail line, recording its Net as the reflected amount.
foreach(var cost in state.Costs)await W("DisTicaretIthalatMasrafYansitma","Id",0,new(){["IthalatFisId"]=id,["MasrafBelgeDetayId"]=cost["ID"],["MasrafBelgeId"]=cost["BelgeId"],["YansitilanMasraf"]=N(cost,"Net"),["YansitanKullanici"]=name+" · Web App",["YansitmaTarihi"]=now},trackingSchema);
foreach(var share in shares)await W("BelgeDetaylari","ID",share.Id,new(){["YansiyanDisTicaretMasraflari"]=share.Amount,["YansiyanDisTicaretMasraflariFiyat"]=share.Price},detailSchema);
await W("DisTicaretIthalatFisleri","Id",id,new(){["MasrafMaliyetHesaplandi"]=true,["MasrafMaliyetHesaplamaZamani"]=now,["MasrafMaliyetYansitmaTuru"]=input.Key},headerSchema);
// The log entry is written inside the same transaction, so it commits together with the data
// changes.
await ErpBusinessLog.Write(db,t,timeout,company,user,name,22,9,id,"İthalat Toplu Masraf Yeniden Hesaplama",false,ct:ct);await t.CommitAsync(ct);
// The total is shown in tr-TR N2 format; for example, 1234.5 becomes "1.234,50".
return new(true,false,$"Masraf yansıtıldı. Toplam: {amount.ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))} · Alım satırı: {state.Targets.Count} · Masraf satırı: {state.Costs.Count}");}
internal sealed record State(Dictionary<string,object?>Header,List<Dictionary<string,object?>>Costs,List<Dictionary<string,object?>>Targets,string Version);}

/// <summary>
/// Reuses the shared foreign trade voucher service and passes true as its final base argument.
/// </summary>
internal sealed class ImportVoucherService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration,Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment):ForeignTradeVoucherService(menu,identities,settings,configuration,environment,true)
{
/// <summary>
/// Demo sessions are refused even after the read permission check passes.
/// </summary>
internal async Task<object>Related(int id,string kind,CancellationToken ct){ErpIdentity identity=await Demand("Oku",ct);if(Demo)throw new ErpAccessDeniedException();
// Each kind maps to the permission code checked next. Any other kind throws before a connection is
// opened.
var code=kind switch{"order"=>"3-2-3","expense" or "invoice"=>"3-2-1","extra"=>"2-2-1",_=>throw new ArgumentException("Bağlı kayıt türü geçersiz.")};
if(!await identities.CustomerPermission(identity,"Oku",ct,code))throw new ErpAccessDeniedException();
// A new company connection is opened per call and disposed when the method returns.
using var db=menu.SirketBaglantisiOlustur();await db.OpenAsync(ct);return new{Data=await Store(db).ImportRelated(id,kind,ct)};}}
