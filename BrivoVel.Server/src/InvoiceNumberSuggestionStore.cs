/*
 * Looks up the most recent e-invoice or e-archive document in a three-character number series. It
 * returns that document's id, number and date, or null when the series has no such document.
 */
using System.Data;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed record InvoiceSeriesLast(int Id,string Number,DateTime?Date);

internal static class InvoiceNumberSuggestionStore
{
 internal static async Task<InvoiceSeriesLast?> Read(SqlConnection c,string company,string serial,int timeout,CancellationToken ct)
 {
  // Only types 6, 7, 8 and 9 count. "Latest" means the greatest No in string order among numbers
  // starting with @serial.
  using var q=new SqlCommand("SELECT TOP(1) BelgeId,No,Tarih FROM dbo.Belgeler\r\nWHERE SirketKodu=@company AND Turu IN(6,7,8,9)\r\n  AND (Efatura=1 OR Earsivfatura=1) AND LEFT(No,3)=@serial\r\nORDER BY No DESC",c){CommandTimeout=timeout};
  q.Parameters.Add("@company",SqlDbType.NVarChar,100).Value=company;q.Parameters.Add("@serial",SqlDbType.NVarChar,3).Value=serial;
  using var reader=await q.ExecuteReaderAsync(ct);
  return await reader.ReadAsync(ct)?new(reader.GetInt32(0),reader.GetString(1),reader.IsDBNull(2)?null:reader.GetDateTime(2)):null;
 }
}
