/*
 * Finds, for one invoice id, the headers in MalzemeFisleri flagged EmanetSevki with that FaturaId,
 * and returns the ids of those whose joined detail, source and parent rows all agree with each
 * other. The query uses HOLDLOCK under the caller's transaction, so the rows it reads stay locked
 * until that transaction ends.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ConsignmentDocumentReferences(SqlConnection connection, SqlTransaction transaction, int timeout) {
/// <summary>
/// A missing key or a null value reads as 0.
/// </summary>
static int I(Dictionary<string,object?> r, string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
/// <summary>
/// A missing key or a null value reads as an empty string.
/// </summary>
static string S(Dictionary<string,object?> r, string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";

internal async Task<int[]> NonInvoiceHeaders(int invoice, CancellationToken ct) {
const string sql="SELECT h.Id HeaderId,h.FaturaId SourceDocument,h.SirketKodu HeaderCompany,h.Turu HeaderType,h.CariId HeaderCustomer,\r\n" +
"       d.ID Detail,d.BelgeId DetailDocument,d.IrsaliyeId,d.Turu DetailType,d.SirketKodu DetailCompany,d.MalzemeId DetailMaterial,d.CariHesapId DetailCustomer,\r\n" +
"       s.ID SourceId,s.BelgeId SourceIdDocument,s.Turu SourceType,s.SirketKodu SourceCompany,s.MalzemeId SourceMaterial,s.CariHesapId SourceCustomer,\r\n" +
"       p.Id ParentId,p.SirketKodu ParentCompany\r\n" +
"FROM dbo.MalzemeFisleri h WITH(HOLDLOCK)\r\n" +
"LEFT JOIN dbo.BelgeDetaylari d WITH(HOLDLOCK) ON d.IrsaliyeId=h.Id OR (d.BelgeId=h.Id AND d.Turu=h.Turu)\r\n" +
"LEFT JOIN dbo.BelgeDetaylari s WITH(HOLDLOCK) ON s.ID=d.EmanetSevkId\r\n" +
"LEFT JOIN dbo.MalzemeFisleri p WITH(HOLDLOCK) ON p.Id=s.BelgeId\r\n" +
"WHERE h.EmanetSevki=1 AND h.FaturaId=@invoice ORDER BY h.Id,d.ID";
// Each header yields one row per matching detail line. A header with no detail lines still yields
// one row, with null detail columns.
var rows=await SqlRowReader.Read(connection,transaction,sql,timeout,ct,("@invoice",invoice));
// A header is kept only if at least one row's source line has BelgeId equal to the invoice, and
// every row passes all checks. For example, a header whose second detail line has no EmanetSevkId
// gets SourceId 0 on that row, fails SourceId>0, and is dropped. The kept ids are sorted
// ascending.
return rows.GroupBy(r=>I(r,"HeaderId"))
.Where(group=>group.Any(r=>I(r,"SourceIdDocument")==I(r,"SourceDocument")) &&
 group.All(r=>I(r,"Detail")>0&&I(r,"SourceId")>0&&I(r,"SourceType")>=10&&I(r,"ParentId")>0&&
 S(r,"HeaderCompany").Length>0&&S(r,"HeaderCompany")==S(r,"DetailCompany")&&S(r,"HeaderCompany")==S(r,"SourceCompany")&&S(r,"HeaderCompany")==S(r,"ParentCompany")&&
 I(r,"DetailDocument")==I(r,"HeaderId")&&I(r,"IrsaliyeId")==I(r,"HeaderId")&&I(r,"HeaderType")==I(r,"DetailType")&&I(r,"DetailType")==ConsignmentDispatchRules.DispatchType(I(r,"SourceType"))&&
 I(r,"SourceMaterial")==I(r,"DetailMaterial")&&I(r,"SourceCustomer")==I(r,"DetailCustomer")&&I(r,"HeaderCustomer")==I(r,"DetailCustomer")))
.Select(group=>group.Key).Order().ToArray();
}
}
