/*
 * Checks a date against a department's start and end dates, but only when the user's company has
 * the YalnizcaSirketBolumTarihlerineKayitYapilsi option set. Otherwise DepartmentDateRules.Check
 * receives no bounds and a false flag.
 */
using Microsoft.Data.SqlClient;using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class ErpDepartmentDateFeedback
{
 internal static async Task<DepartmentDateFeedback> Read(SqlConnection system,string company,int companyId,int user,string department,DateTime date,bool newRecord,DateTime correction,int timeout,CancellationToken ct)
 {
  var options=await ErpUserCompanyOptionsReader.Read(system,user,companyId,timeout,ct);
  // "is not true" treats a missing, null or non-boolean option as switched off.
  if(options.Company.GetValueOrDefault("YalnizcaSirketBolumTarihlerineKayitYapilsi") is not true)
   return DepartmentDateRules.Check(date,null,null,false,newRecord,correction);
  // With no matching row, both bounds are null while the flag stays true. A duplicate row makes
  // SingleOrDefault throw.
  var row=(await SqlRowReader.Read(system,null,"SELECT BaslangicTarihi,BitisTarihi FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department",timeout,ct,("@company",company),("@department",department))).SingleOrDefault();
  return DepartmentDateRules.Check(date,row?.GetValueOrDefault("BaslangicTarihi") as DateTime?,row?.GetValueOrDefault("BitisTarihi") as DateTime?,true,newRecord,correction);
 }
}
