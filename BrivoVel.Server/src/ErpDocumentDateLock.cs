/*
 * Rejects a document date that falls inside a locked period for the given module or for module -1.
 * A lock raises a CardRuleException with status 409.
 */
using Microsoft.Data.SqlClient;using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class ErpDocumentDateLock
{
 internal static async Task Demand(SqlConnection connection,SqlTransaction transaction,string company,int module,DateTime date,string title,int timeout,CancellationToken ct)
 {
  // 1753-01-01 is the lowest value SQL Server's datetime type holds, so out-of-range dates fail
  // here before any query runs.
  if(date<new DateTime(1753,1,1)||date.Year>=9999)throw new ArgumentException(title+" tarihi geçersiz.");
  // Both period bounds are inclusive, and HOLDLOCK keeps the matched range locked for the
  // transaction.
  var lockRows=await SqlRowReader.Read(connection,transaction,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,@module) AND Baslangic<=@date AND Bitis>=@date",timeout,ct,("@company",company),("@module",module),("@date",date));
  if(lockRows.Count>0)throw new CardRuleException(title+" tarihi kilitli dönemdedir.",409,null);
 }
}
