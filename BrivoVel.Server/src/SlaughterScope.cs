/*
 * Lets a row through when it has no customer, or when its customer belongs to @company and falls
 * within the caller's access scope.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class SlaughterScope{
 internal static string CustomerPredicate(SqlCommand command,CustomerAccess access)=>"(COALESCE(h.CariId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=h.CariId AND c.SirketKodu=@company AND "+SqlAccessScope.Customer(command,access,"c")+"))";
}
