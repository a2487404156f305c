/*
 * Serves a period balance-sheet report over HTTP. A GET returns options for the only accepted
 * mode, "balance". A POST validates a filter that may hold only a date range, checks access, and
 * reads the report data. Read opens a company connection with a serializable transaction and has
 * AccountingStatementStore query inside it. It then commits and adds a heading with the active
 * company name and the date range. In demo mode, Options reports the scope as "demo" without
 * calling the access check.
 */
using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed class AccountingStatementService(FormMenu menu, ErpDatabaseSettings settings, AccountingAuditService access)
{
 private readonly FormMenu menu=menu;private readonly ErpDatabaseSettings settings=settings;private readonly AccountingAuditService access=access;
 internal async Task<object>Options(string mode,CancellationToken ct)
 {if(mode!="balance")throw new ArgumentException("Rapor modu geçersiz.");
  string scope=access.Demo?"demo":AccountingAuditService.Scope((await access.Access("13-3-6",ct,true)).Context);
  return new{mode,context=scope,demoMode=access.Demo,approvalRequired=!access.Demo,message=access.Demo?"Örnek ortamda gerçek rapor işlemleri kapalıdır.":"Seçilen dönemin muhasebe hareketlerinden hesaplanır. Kayıtlı cari/önceki dönem tutarları değiştirilmez."};
 }
 internal static void Validate(ReportPrintFilter f){ReportPrintRules.Validate(f);
  // Beyond the shared rules, the filter must name module 11 and type 7 and leave every other
  // selector empty or at its default, with visibility "all".
  if(f.Module!=11||f.Type!=7||f.DocumentId!=0||f.CustomerId!=0||f.CashIds?.Length>0||f.MaterialIds?.Length>0||f.Departments?.Length>0||f.ProjectIds?.Length>0||f.Visibility!="all"||f.InvoiceKind!=null||f.InvoiceIds!=null||f.PendingOnly)
   throw new ArgumentException("Dönem bilançosunda yalnız tarih aralığı kullanılır.");
 }
 internal async Task<CustomerAccess>Demand(ReportPrintFilter f,CancellationToken ct){Validate(f);return (await access.Access("13-3-6",ct,true)).Context.Access;}
 internal async Task<ReportDataSnapshot>Read(ReportPrintFilter f,CancellationToken ct)
 {Validate(f);var q=await access.Access("13-3-6",ct,true);using var connection=menu.SirketBaglantisiOlustur();
  // Serializable isolation makes the store's three queries read one consistent state.
  await connection.OpenAsync(ct);using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var store=new AccountingStatementStore(connection,transaction,q.Context,settings.CommandTimeoutSeconds,q.Hidden);
  // Commit happens only after a successful read; if the store throws, the transaction is disposed
  // uncommitted.
  var result=await store.Read(f,ct);await transaction.CommitAsync(ct);
  return AccountingPeriodBalance.WithHeading(result,menu.AktifSirket.Name,f.From!.Value,f.To!.Value);
 }
 internal static void Map(WebApplication app)
 {
  app.MapGet("/api/accounting-statements/{mode}",(string mode,AccountingStatementService s,CancellationToken ct)=>
   AccountingAuditService.Result(()=>s.Options(mode,ct)));
  app.MapPost("/api/accounting-statements/balance",(ReportPrintFilter f,AccountingStatementService s,CancellationToken ct)=>
   AccountingAuditService.Result(()=>s.Report(f,ct)));
 }
 /// <summary>
 /// Access is checked here for the scope label and again inside Read.
 /// </summary>
 internal async Task<object>Report(ReportPrintFilter f,CancellationToken ct){var context=(await access.Access("13-3-6",ct,true)).Context;
  var data=await Read(f,ct);return new{context=AccountingAuditService.Scope(context),result=AccountingAuditService.Wire(data)};
 }
}
