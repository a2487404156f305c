/*
 * Exposes the budget report endpoints over HTTP and checks read access through BudgetService
 * before any data is read. Option and income requests go to a per-call BudgetReportStore, which
 * shares this service's menu, settings and income store. Target requests instead use a
 * BudgetService store bound to a freshly opened company connection. Each route wraps its work in
 * BudgetService.Result or Execute, which receive the exceptions thrown here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using BrivoVel.Application.IncomeStatement;

namespace BrivoVel.Server {
 internal sealed record BudgetStatementRequest(DateOnly? From,DateOnly? To,bool Vat,string Scope,string Version,int[]? DocumentIds,int[]? FreeIds);
 internal sealed class BudgetReportService {
 private FormMenu menu; private ErpDatabaseSettings settings; private BudgetService budgets; private IncomeStatementStore income;
 public BudgetReportService(FormMenu menu,ErpDatabaseSettings settings,BudgetService budgets,IncomeStatementStore income)=>(this.menu,this.settings,this.budgets,this.income)=(menu,settings,budgets,income);
 /// <summary>
 /// Only "income" and "targets" are accepted. The kind picks which access code is checked, and the
 /// resulting context is passed on to the store.
 /// </summary>
 internal async Task<object>Options(string kind,CancellationToken ct){if(kind is not("income" or "targets"))throw new ArgumentException("Bütçe rapor türü geçersiz.");var b=await budgets.Access(kind=="income"?"34-2-004":"34-2-001","Oku",ct);return await new BudgetReportStore(menu,settings,income).Options(kind,b,ct);}
 internal async Task<object>Targets(BudgetTargetFilter filter,CancellationToken ct){var context=await budgets.Access("34-2-001","Oku",ct);using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await budgets.Store(connection,context).TargetReport(filter,ct);}
 /// <summary>
 /// Each calculated row becomes a dictionary. "id" is the row's 1-based position, and every public
 /// property is copied under its name with the first letter lowercased. Decimals are written as
 /// invariant-culture strings, so 1234.5 in a property TotalCost arrives as "totalCost": "1234.5"
 /// whatever the server locale.
 /// </summary>
 internal async Task<object>Income(BudgetIncomeFilter filter,CancellationToken ct){filter.Validate();var b=await budgets.Access("34-2-004","Oku",ct);var (snapshot,journals)=await new BudgetReportStore(menu,settings,income).ReadIncome(filter,b,ct);var report=new BudgetIncomeCalculation(filter,journals,snapshot,ct).Calculate();return new{filter.Year,rows=report.Select((r,i)=>{var y=new Dictionary<string,object?>{["id"]=i+1};foreach(var p in r.GetType().GetProperties())y[char.ToLowerInvariant(p.Name[0])+p.Name[1..]]=p.GetValue(r) is decimal d?d.ToString(System.Globalization.CultureInfo.InvariantCulture):p.GetValue(r);return y;})};}
 /// <summary>
 /// Only a "report" output in pdf or xlsx is rendered. The layout fetched for the snapshot's report
 /// class must pass ValidateLayout before Render is called.
 /// </summary>
 internal async Task<byte[]>TargetOutput(BudgetTargetFilter filter,string format,IReportRenderer renderer,CancellationToken ct){if(format is not("pdf" or "xlsx")||filter.Output!="report")throw new ArgumentException("Hedef raporu çıktı biçimi geçersiz.");var ctx=await budgets.Access("34-2-001","Oku",ct);using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);var rows=await budgets.Store(connection,ctx).TargetRows(filter,ct);var snapshot=BudgetTargetPrint.Snapshot(filter.GroupBy,rows);var template=ReportLayoutService.ValidateLayout(await renderer.Template(snapshot.ReportClass,ct));return await renderer.Render(template,snapshot,format,1,ct);}
 internal static void Map(WebApplication app){
 app.MapGet("/api/budget-reports/{kind}/options",(string kind,BudgetReportService s,CancellationToken ct)=>BudgetService.Result(()=>s.Options(kind,ct)));
 app.MapPost("/api/budget-reports/targets",(BudgetTargetFilter input,BudgetReportService s,CancellationToken ct)=>BudgetService.Result(()=>s.Targets(input,ct)));
 app.MapPost("/api/budget-reports/income",(BudgetIncomeFilter input,BudgetReportService s,CancellationToken ct)=>BudgetService.Result(()=>s.Income(input,ct)));
 // Uses Execute rather than Result because the response is a file. The format, already limited to
 // pdf or xlsx by TargetOutput, picks both the MIME type and the download name's extension.
 app.MapPost("/api/budget-reports/targets/output/{format}",(string format,BudgetTargetFilter input,BudgetReportService s,IReportRenderer renderer,CancellationToken ct)=>BudgetService.Execute(async()=>{var b=await s.TargetOutput(input,format,renderer,ct);return Results.File(b,format=="pdf"?"application/pdf":"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet","satis-hedef-raporu."+format);}));}}
}
