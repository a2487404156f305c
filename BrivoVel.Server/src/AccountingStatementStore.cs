/*
 * Builds period balance data for one company from three queries, all run on the caller's
 * connection and transaction. It reads the balance plan, the chart of accounts, and per-account
 * debit and credit totals within the filter's dates. AccountingPeriodBalance.Create then combines
 * the three row sets. Movement rows are limited to the caller's departments unless access is
 * unrestricted. Hidden documents count only when hidden is true.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed class AccountingStatementStore(SqlConnection connection,SqlTransaction transaction,BankContext context,int timeout,bool hidden)
{
 private readonly SqlConnection connection=connection;private readonly SqlTransaction transaction=transaction;private readonly BankContext context=context;private readonly int timeout=timeout;private readonly bool hidden=hidden;
 internal async Task<ReportDataSnapshot>Read(ReportPrintFilter f,CancellationToken ct)
 {
  var plans=await SqlRowReader.Read(connection,transaction,"SELECT Kod,Adi,NameEnglish,Grup,Aktif FROM dbo.MuhasebeBilancoPlani WHERE SirketKodu=@company ORDER BY Kod,Id",timeout,ct,
   ("@company",context.Company));
  var accounts=await SqlRowReader.Read(connection,transaction,"SELECT Id,Kod,Adi,NameEnglish,BilancodaGizle FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company",timeout,ct,("@company",context.Company));
  // The date range is half-open: To 31 March gives an end of 1 April at midnight, so all of 31
  // March is included. Null debits and credits sum as zero, and rows with Turu 99 or above are
  // left out.
  var movement=await SqlRowReader.Read(connection,transaction,
   "SELECT d.HesapId,SUM(COALESCE(d.Borc,0)) Borc,SUM(COALESCE(d.Alacak,0)) Alacak\r\nFROM dbo.MuhasebeFisDetaylari d\r\nJOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu\r\nWHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@end AND d.Turu<99\r\n AND (@all=1 OR d.BolumKodu IN(SELECT value FROM "+SqlXmlList.Rows("@departments")+"))\r\n AND (@hidden=1 OR COALESCE(d.GizliBelge,0)=0)\r\nGROUP BY d.HesapId",
   timeout,ct,("@company",context.Company),("@from",f.From!.Value.ToDateTime(TimeOnly.MinValue)),("@end",f.To!.Value.AddDays(1).ToDateTime(TimeOnly.MinValue)),
   ("@all",context.Access.Unrestricted),("@departments",SqlXmlList.Serialize(context.Access.Departments)),("@hidden",hidden));
  // Aktif and BilancodaGizle are true only when the column holds a boolean true, so a null value
  // reads as false.
  return AccountingPeriodBalance.Create(plans.Select(r=>new PeriodBalancePlan(Text(r,"Kod"),Text(r,"Adi"),Text(r,"NameEnglish"),Text(r,"Grup"),r["Aktif"] is bool b&&b)).ToArray(),
   accounts.Select(r=>new PeriodBalanceAccount(Convert.ToInt32(r["Id"]),Text(r,"Kod"),Text(r,"Adi"),Text(r,"NameEnglish"),r["BilancodaGizle"] is bool b&&b)).ToArray(),
   movement.Select(r=>new PeriodBalanceMovement(Convert.ToInt32(r["HesapId"]),Convert.ToDecimal(r["Borc"]),Convert.ToDecimal(r["Alacak"]))).ToArray());
 }
 /// <summary>
 /// Null or DBNull values come back as an empty string, and a column missing from the row throws.
 /// </summary>
 internal static string Text(Dictionary<string,object?>r,string k)=>Convert.ToString(r[k])??"";
}
