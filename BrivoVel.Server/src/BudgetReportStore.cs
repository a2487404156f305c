/*
 * Reads the data behind budget reports directly from the company database, scoped to the caller's
 * BudgetContext. Options returns the filter choices for the income and targets report kinds.
 * ReadIncome loads the income-statement snapshot and the year's journal lines in one serializable
 * transaction, so both come from a consistent view. ReadIncome does not filter out rows the caller
 * may not see; it rejects the whole request with ErpAccessDeniedException when any hidden or
 * out-of-scope row falls in range.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application.IncomeStatement;

namespace BrivoVel.Server {
 internal sealed class BudgetReportStore {
 private FormMenu menu; private ErpDatabaseSettings settings; private IncomeStatementStore income;
 public BudgetReportStore(FormMenu menu,ErpDatabaseSettings settings,IncomeStatementStore income)=>(this.menu,this.settings,this.income)=(menu,settings,income);
 /// <summary>
 /// For income, the project list is read inside a serializable transaction using a where-clause
 /// built by SqlFinancialReportScope. Its parameters are the company plus the allowed codes and
 /// departments, the last two JSON-serialized. For targets, active Plasiyer rows of the company are
 /// returned with the server's current year and month. Any other kind throws only after the
 /// connection is open.
 /// </summary>
 internal async Task<object>Options(string kind,BudgetContext context,CancellationToken ct){using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);if(kind=="income"){var options=await income.Options(context.Access,ct);using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var where=await new SqlFinancialReportScope(connection,tx,context.Access,settings.CommandTimeoutSeconds,null).Where("ProjeKodlari","p",ct,false);var projects=await SqlRowReader.Read(connection,tx,"SELECT p.Id id,p.Kodu code,p.Adi name FROM dbo.ProjeKodlari p WHERE "+where+" ORDER BY p.Kodu",settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@codes",System.Text.Json.JsonSerializer.Serialize(context.Access.Codes)),("@departments",System.Text.Json.JsonSerializer.Serialize(context.Access.Departments)));await tx.CommitAsync(ct);return new{options,projects};}if(kind!="targets")throw new ArgumentException("Bütçe rapor türü geçersiz.");var today=DateTime.Today;var plasiyer=await SqlRowReader.Read(connection,null,"SELECT Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1 ORDER BY Kodu",settings.CommandTimeoutSeconds,ct,("@company",context.Company));return new{year=today.Year,month=today.Month,users=plasiyer};}
 /// <summary>
 /// Every requested project must belong to the snapshot's project set, and AllProjects requires an
 /// exact match. With allowed projects {1,2,3}, a request for [1,4] fails, and AllProjects with
 /// [1,2] also fails. Journal lines run from 1 January of Year up to, but not including, 1 January
 /// of Year+1, while the hidden-document check ends one day later. Borc and Alacak become null
 /// unless the column holds a decimal, and a missing account code becomes an empty string.
 /// </summary>
 internal async Task<(IncomeSnapshot,BudgetIncomeJournal[])>ReadIncome(BudgetIncomeFilter filter,BudgetContext context,CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var snapshot=await income.ReadSnapshot(new IncomeStatementFilter(filter.Year,filter.Categories,filter.Warehouses,filter.Cost,1,0,false,new decimal[12]),context.Access,c,tx,ct);var projects=snapshot.ProjeKodlari.Select(p=>p.Id).ToHashSet();if(filter.Projects.Any(id=>!projects.Contains(id))||(filter.AllProjects&&!projects.SetEquals(filter.Projects)))throw new ArgumentException("Proje seçimi geçerli şirket/kullanıcı kapsamıyla uyuşmuyor.");if(!context.CanHidden){var h=await SqlRowReader.Read(c,tx,"SELECT TOP(1) ID FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND GizliBelge=1 AND Tarih<@end",settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@end",new DateTime(filter.Year+1,1,2)));if(h.Count>0)throw new ErpAccessDeniedException();}var rows=await SqlRowReader.Read(c,tx,"SELECT p.Kod,d.Tarih,d.Tutar,d.Borc,d.Alacak,d.ProjeKoduId,d.BolumKodu,d.GizliBelge,f.BolumKodu HeaderDepartment,f.GizliBelge HeaderHidden FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId LEFT JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@end",settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@from",new DateTime(filter.Year,1,1)),("@end",new DateTime(filter.Year+1,1,1)));if(rows.Any(r=>(!context.CanHidden&&(r["GizliBelge"] is bool a&&a||r["HeaderHidden"] is bool b&&b))||(!context.Access.Unrestricted&&(!context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"]))||!context.Access.Departments.Contains(Convert.ToString(r["HeaderDepartment"]))))))throw new ErpAccessDeniedException();var journals=rows.Select(r=>new BudgetIncomeJournal(Convert.ToString(r["Kod"])??"",Convert.ToDateTime(r["Tarih"]),r["Borc"]as decimal?,r["Alacak"]as decimal?,BudgetStore.N(r,"Tutar"),r["ProjeKoduId"]as int?)).ToArray();await tx.CommitAsync(ct);return(snapshot,journals);}}
}
