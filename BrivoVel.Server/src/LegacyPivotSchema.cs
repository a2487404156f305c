/*
 * Checks whether the legacy table dbo.ReportsPivotLayout has an Ondeger column, using SQL Server's
 * COL_LENGTH, which yields NULL for an absent column; DemandDefault throws a CardRuleException
 * with code 409 when it is missing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class LegacyPivotSchema{
internal static async Task<bool> HasDefault(SqlConnection connection,SqlTransaction? tx,int timeout,CancellationToken ct)
{var rows=await SqlRowReader.Read(connection,tx,"SELECT COL_LENGTH(N'dbo.ReportsPivotLayout',N'Ondeger') Length",timeout,ct);
// The query always returns one row, so a null Length means the column is absent.
return rows.Single()["Length"]!=null;}
internal static async Task DemandDefault(SqlConnection connection,SqlTransaction? tx,int timeout,CancellationToken ct)
{if(!await HasDefault(connection,tx,timeout,ct))throw new CardRuleException("Eski ERP şemasında pivot öndeğer alanı bulunmuyor. ERP öndeğeri için 032-ReportsPivotLayoutOndeger.sql kurulumu gerekir; rapor ve web düzenleri kullanılabilir.",409);}
}
