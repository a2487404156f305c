/*
 * Handles three jobs for invoices: payment terms for edits, deletion of service invoices created
 * from personnel slips, and the access checks and data load behind printing. For an edit, each
 * line first gets a payment id from the stored lines, then each distinct payment term is read and
 * checked against the invoice date. The delete path locks the header and refuses invoices that are
 * posted, sent to GİB or linked to later movements. It then checks record and customer scope,
 * removes details and header, and writes a business log entry in the caller's transaction.
 * Printing checks access on its own connection, then rereads the header under lock on the caller's
 * connection and checks scope again before loading and validating the lines.
 */
namespace BrivoVel.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
internal sealed partial class InvoiceEditorService{
async Task<(InvoiceEditInput Input,Dictionary<int,InvoicePaymentTerm> Terms)> ResolvePaymentInput(SqlConnection c,SqlTransaction t,InvoiceEditInput input,List<Dictionary<string,object?>> oldLines,CancellationToken ct){
// A line whose payment id is 0 takes the OdemeId of the stored row whose HareketNo equals its
// RecordRef. For example, RecordRef 15 matching a stored row with OdemeId 7 becomes PaymentId 7.
// Stored rows with no HareketNo never match.
var lines=input.Lines.Select(l=>l.PaymentId==0&&oldLines.Any(r=>Present(r["HareketNo"])&&N(r,"HareketNo")==l.RecordRef)?l with{PaymentId=(int)N(oldLines.First(r=>Present(r["HareketNo"])&&N(r,"HareketNo")==l.RecordRef),"OdemeId")}:l).ToArray();
// Runs after the backfill, so only lines with positive quantity that still have no stored match
// are rejected.
if(lines.Any(l=>l.Quantity>0&&l.PaymentId==0))throw new ArgumentException("Satır ödeme kodu geçersiz.");
var terms=new Dictionary<int,InvoicePaymentTerm>();
// Lock hints are added only when a transaction is given, so a call without a transaction reads
// without holding locks.
var hint=t is null?"":" WITH(UPDLOCK,HOLDLOCK)";
// Each distinct positive id is read once and must belong to the current company, otherwise access
// is denied. A null Gun stays a null day count, and SabitGun is used only when it holds a
// DateTime. Due is run on the invoice date before the terms are returned.
foreach(var id in lines.Select(l=>l.PaymentId??0).Where(v=>v>0).Distinct()){var d=(await Rows(c,t,"SELECT * FROM dbo.OdemeTipleri"+hint+" WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();terms.Add(id,new InvoicePaymentTerm(id,d.GetValueOrDefault("Gun") is null?null:(int)N(d,"Gun"),d.GetValueOrDefault("SabitGun") as DateTime?));terms[id].Due(input.Date);}
return (input with{Lines=lines},terms);}
static bool MatchesSplitPaymentPlans(Dictionary<string,object?> header,List<Dictionary<string,object?>> plans,InvoicePaymentTermState state){
// A header already flagged as planned, or an empty plan list, never counts as a match.
if(Present(header.GetValueOrDefault("OdemePlanlandi"))||plans.Count==0)return false;
var entries=InvoicePaymentPlanning.Split((DateTime)header["Tarih"],state.StoredLines,state.Terms);
// Two plans with the same OdemeId could not pair one-to-one with split entries, so they fail the
// match at once.
if(plans.GroupBy(p=>N(p,"OdemeId")).Any(g=>g.Count()>1))return false;
// Each plan needs an entry with the same payment id, DovizTuru 1, an equal Tutar and a Vade equal
// to the entry's due date. Because && binds tighter than ||, DovizTutari fails only when it
// differs from both the entry's foreign total and the total of the first stored line with that
// code.
foreach(var p in plans){var code=(int)N(p,"OdemeId");var e=entries.SingleOrDefault(p=>p.PaymentId==code);if(e is null||N(p,"DovizTuru")!=1m||N(p,"Tutar")!=e.Total||p.GetValueOrDefault("Vade") is not DateTime d||d!=e.Due||N(p,"DovizTutari")!=e.ForeignTotal&&N(p,"DovizTutari")!=state.StoredLines.First(l=>l.PaymentId==code).Total)return false;}
// Entries with payment id 0 are not required to have a plan. With entries 7, 9 and 0, plans for 7
// and 9 are enough.
return entries.Where(p=>p.PaymentId!=0).All(e=>plans.Any(p=>N(p,"OdemeId")==e.PaymentId));}
/// <summary>
/// Customer access is resolved for the active user and company under program "7-2-1" before the
/// static delete runs.
/// </summary>
internal async Task DeletePersonnelLinkedInvoice(SqlConnection c,SqlTransaction tx,int id,CancellationToken ct){var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"7-2-1");await DeletePersonnelGeneratedInvoice(c,tx,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,access,id,settings.CommandTimeoutSeconds,ct);}
internal static async Task DeletePersonnelGeneratedInvoice(SqlConnection c,SqlTransaction tx,string company,int user,string name,CustomerAccess access,int id,int timeout,CancellationToken ct){
var sql="SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company";
// The header is read with UPDLOCK and HOLDLOCK so it cannot change between these checks and the
// delete. A missing or other-company row is reported as access denied.
var h=(await Rows(c,tx,sql,ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
// Only type 4 invoices that carry both a personnel slip id and a personnel value can be removed
// here. Anything else gets a 409.
if(N(h,"PersonelFisId")<=0||N(h,"Turu")!=4||!Present(h.GetValueOrDefault("Personel")))throw new CardRuleException("Bu fatura personel fişinin oluşturduğu alınan hizmet faturası değil.",409);
if(!RecordInScope(access,h))throw new ErpAccessDeniedException();
if(Present(h.GetValueOrDefault("GibeGonderildi")))throw new CardRuleException("GİB'e gönderilmiş fatura silinemez.",409);
if(Present(h.GetValueOrDefault("Muhasebelesti"))||N(h,"MuhasebeFisId")>0)throw new CardRuleException("Bağlı hizmet faturası muhasebeleşmiş. Önce ortak muhasebe işlemlerinden çözün.",409);
// Each query looks for one dependent row: a current-account movement, a payment movement, or a
// material slip for this invoice. HOLDLOCK keeps that range locked until the transaction ends, so
// no such row can appear before the delete.
foreach(var q in new[]{"SELECT TOP(1) ID FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=3 AND HareketBelgeId=@id","SELECT TOP(1) ID FROM dbo.OdemeHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND ModulNo=3 AND BelgeId=@id","SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND FaturaId=@id"})if((await Rows(c,tx,q,ct,("@company",company),("@id",id))).Count>0)throw new CardRuleException("Personel fişinin hizmet faturasında sonradan oluşmuş bağlı hareketler var. Fatura yaşam döngüsünden çözün.",409);
var rows=await Rows(c,tx,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id",ct,("@id",id));
// Detail rows are locked before deletion, and any row with an IbracaTedarikcisiCinsi value makes
// the request fail as access denied.
if(rows.Any(r=>r.GetValueOrDefault("IbracaTedarikcisiCinsi") is not null))throw new ErpAccessDeniedException();
var customerId=(int)N(h,"CariId");string? customer=null;
if(customerId>0){
// A linked customer must exist in the company and lie in the caller's scope. Its code and name
// become the customer shown in the log.
var access_customer=(await Rows(c,tx,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer",ct,("@customer",customerId),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
if(!RecordInScope(access,access_customer))throw new ErpAccessDeniedException();
customer=ErpBusinessLog.RecordName(access_customer["Kodu"],access_customer["Adi"]);}
// Details are deleted before the header in one batch. The detail delete is also limited to type 4,
// matching the check above.
await Exec(c,tx,"DELETE dbo.BelgeDetaylari WHERE BelgeId=@id AND SirketKodu=@company AND Turu=4; DELETE dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company",ct,timeout,("@id",id),("@company",company));
// When the invoice is marked GizliBelge, its description is left out of the log details.
await ErpBusinessLog.Write(c,tx,timeout,company,user,name,3,4,id,"Personel fişine bağlı alınan hizmet faturası sil",false,ct,true,details:ErpBusinessLog.Document(h["Tarih"],h["No"],"Alınan Hizmet Faturası",N(h,"GenelToplam"),customer,null,null,Present(h.GetValueOrDefault("GizliBelge"))?null:h.GetValueOrDefault("Aciklama"),"Tutar (TL)"));
// This static method has no service settings, so its reads and deletes run with the timeout given.
Task<List<Dictionary<string,object?>>> Rows(SqlConnection c,SqlTransaction tx,string sql,CancellationToken ct,params (string,object?)[] parameters)=>SqlRowReader.Read(c,tx,sql,timeout,ct,parameters);
// Null parameter values are sent as DBNull.Value, and the command uses the timeout passed in
// rather than a service setting.
async Task Exec(SqlConnection c,SqlTransaction tx,string sql,CancellationToken ct,int timeout,params (string,object?)[] parameters){await using var command=new SqlCommand(sql,c,tx){CommandTimeout=timeout};foreach(var(key,value)in parameters)command.Parameters.AddWithValue(key,value??DBNull.Value);await command.ExecuteNonQueryAsync(ct);}
}
/// <summary>
/// Demo mode never preserves postings. Otherwise the user flag is read from the system database,
/// and a null or non-boolean value counts as false before PostedInvoiceRules decides for the given
/// type.
/// </summary>
async Task<bool> CanPreservePosting(int type,CancellationToken ct){if(Demo)return false;await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);var u=(await Rows(c,null,"SELECT MuhasebelesmisKayitlariDegistirebilsin FROM dbo.Kullanicilar WHERE ID=@id",ct,("@id",menu.AktifKullanici.Id))).Single();return PostedInvoiceRules.CanPreserve(type,u.GetValueOrDefault("MuhasebelesmisKayitlariDegistirebilsin") is bool b&&b);}
/// <summary>
/// Same posted test the delete path uses: the posted flag is set or a posting slip id is positive.
/// </summary>
static bool HasPosting(Dictionary<string,object?> header)=>Present(header.GetValueOrDefault("Muhasebelesti"))||N(header,"MuhasebeFisId")>0;
/// <summary>
/// An id of 0 or below is rejected before any database access.
/// </summary>
internal async Task InvoicePrintAccess(string kind,int id,CancellationToken ct){if(id<=0)throw new ArgumentException("Yazdırılacak belge seçin.");await menu.YukleAsync(ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
var h=(await Rows(c,null,"SELECT * FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
// Types 2, 5 and 10 go through the professional scope checks; every other type goes through Scope
// with the given kind.
var type=N(h,"Turu");if(type==2||type==5||type==10)await ProfessionalPrintScope(c,null,h,ct);else await Scope(kind,id,ct);}
internal async Task<string?> ProfessionalPrintProgram(int id,CancellationToken ct){if(id<=0)return null;await menu.YukleAsync(ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
var h=(await Rows(c,null,"SELECT Turu FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault();
// A missing header gives type 0 and so null. Type 2 maps to "3-2-5", and types 5 and 10 map to
// their receipt-mode program, the same mapping ProfessionalPrintScope uses.
var type=h is null?0:(int)N(h,"Turu");return type==2?"3-2-5":(type==5||type==10?ProfessionalReceiptMode.Get(type).Program:null);}
async Task ProfessionalPrintScope(SqlConnection c,SqlTransaction? t,Dictionary<string,object?> h,CancellationToken ct){
var program=N(h,"Turu")==2?"3-2-5":ProfessionalReceiptMode.Get((int)N(h,"Turu")).Program;
// The user needs "Oku" permission on the document's program before customer access is even loaded.
var user=menu.AktifKullanici;if(!await identities.CustomerPermission(user,"Oku",ct,program))throw new ErpAccessDeniedException();
var access=await identities.CustomersAsync(user,menu.SirketNo,ct,program);
await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
var u=(await Rows(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",ct,("@id",user.Id))).Single();
// && binds tighter than ||, so access is denied in two cases. One is a non-admin whose price and
// amount fields are closed. The other is a hidden document when the user is neither admin nor
// allowed hidden documents.
if(!user.Admin&&Present(u.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali"))||Present(h.GetValueOrDefault("GizliBelge"))&&!user.Admin&&!Present(u.GetValueOrDefault("GizliBelgeKullanimi")))throw new ErpAccessDeniedException();
// The header must be in the caller's scope, and its department must exist exactly once in the
// current company.
if(!RecordInScope(access,h)||!(await Rows(c,t,"SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@department AND SirketKodu=@company",ct,("@department",S(h,"BolumKodu")),("@company",menu.SirketNo))).Count.Equals(1))throw new ErpAccessDeniedException();
// A linked customer must exist, be in scope, and, unless access is unrestricted, not be of a
// hidden customer type.
if(N(h,"CariId")>0){var a=(await Rows(c,t,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(h,"CariId")),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!RecordInScope(access,a)||!access.Unrestricted&&access.HiddenTypes.Contains((short)N(a,"Turu")))throw new ErpAccessDeniedException();}
}
internal async Task<(Dictionary<string,object?> Header,List<Dictionary<string,object?>> Rows)>InvoicePrintRecord(SqlConnection c,SqlTransaction? t,string kind,int id,CancellationToken ct){
// The first check opens its own connection and reads without locks. The header is then reread
// below under HOLDLOCK on the caller's connection, and its scope is checked again so the result
// applies to the locked row.
await InvoicePrintAccess(kind,id,ct);
var h=(await Rows(c,t,"SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
var type=N(h,"Turu");if(type==2||type==5||type==10)await ProfessionalPrintScope(c,t,h,ct);else await ValidateInvoiceSnapshotScope(c,t,kind,h,ct);
// TOP(5001) reads one row past the limit so that an invoice with more than 5000 lines can be
// detected instead of silently cut off.
var rows=await Rows(c,t,"SELECT TOP(5001) * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE BelgeId=@id AND Turu<=10 ORDER BY ID",ct,("@id",id));
// Rejects the whole print when there are 0 or more than 5000 lines, or when a non-professional
// invoice lacks a positive exchange rate or customer. It also rejects a missing grand total, or
// any line with no material, another company or another type than the header. For example, 5001
// rows fails here with a 409 and no partial output.
var count=rows.Count;if(count<1||count>5000||!((type=N(h,"Turu"))==2||type==5||type==10)&&(N(h,"DovizKuru")<=0||N(h,"CariId")<=0)||h.GetValueOrDefault("GenelToplam") is null||rows.Any(l=>N(l,"MalzemeId")<=0||S(l,"SirketKodu")!=menu.SirketNo||N(l,"Turu")!=N(h,"Turu")))throw new CardRuleException("Faturanın satır sahipliği, döviz kuru veya kalem sayısı baskı için geçersiz; kısmi çıktı hazırlanmadı.",409);
return(h,rows);}
}
