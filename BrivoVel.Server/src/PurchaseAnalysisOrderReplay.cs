/*
 * Makes saving an order from a purchase analysis repeatable per request without creating
 * duplicates. Read takes a transaction-owned application lock keyed by company, user and request
 * id. It then looks for a log entry carrying that request's token; if one exists, it compares the
 * stored content digest and returns the earlier order. Record writes that token and digest for a
 * newly saved order, so calling Read and then Record on one transaction keeps the lock held across
 * the check and the write.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.Json;
namespace BrivoVel.Server;
internal static class PurchaseAnalysisOrderReplay
{
 const string Title="Satınalma analizinden sipariş kaydedildi";
 /// <summary>
 /// Formats the request id with "N", as 32 hex digits without hyphens, so it can be found by
 /// substring search in the log details.
 /// </summary>
 static string Token(PurchaseAnalysisOrder input)=>"İstek:"+input.RequestId.ToString("N");
 /// <summary>
 /// Upper-case hex SHA-256 of the input's JSON under ErpDecimalJson.Api; the same request id sent
 /// again with different content gives a different digest.
 /// </summary>
 static string Digest(PurchaseAnalysisOrder input)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(input,ErpDecimalJson.Api)));
 internal static async Task<OrderSaveReceipt?>Read(SqlConnection c,SqlTransaction tx,int timeout,BankContext context,PurchaseAnalysisOrder input,CancellationToken ct){
  // sp_getapplock waits up to 15000 ms and returns a negative code on timeout or failure; with a
  // Transaction owner the lock lasts until commit or rollback.
  using(var gate=new SqlCommand("DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @result",c,tx)){gate.CommandTimeout=timeout;
   gate.Parameters.AddWithValue("@resource","Quantum.WebPurchaseAnalysis:"+context.CompanyId+":"+context.UserId+":"+input.RequestId.ToString("N"));
   if(Convert.ToInt32(await gate.ExecuteScalarAsync(ct))<0)throw new CardRuleException("Bu analiz siparişi başka bir oturumda işleniyor. Tekrar deneyin.",409,null);}
  // UPDLOCK and HOLDLOCK keep the matched log range locked until the transaction ends; the newest
  // entry by Tarih wins.
  var prior=(await SqlRowReader.Read(c,tx,"SELECT TOP(1) KayitId,Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=3 AND ProgramNo=4 AND Header=@header AND CHARINDEX(@token,Details)>0 ORDER BY Tarih DESC",timeout,ct,("@company",context.Company),("@user",context.UserId),("@header","Web App · Satınalma analizinden sipariş kaydedildi"),("@token",Token(input)))).SingleOrDefault();
  if(prior is null)return null;
  // A matching token with a different digest is rejected with 409 instead of being treated as a
  // repeat.
  if(!(Convert.ToString(prior["Details"])??"").Contains("Özet:"+Digest(input)+" ·",StringComparison.Ordinal))throw new CardRuleException("Bu analiz isteği daha önce farklı içerikle kaydedildi. Önce önceki siparişi kontrol edin.",409,null);
  // The access predicate from SqlAccessScope.Material is bound to alias h; only type-1, non-hidden
  // orders of this company qualify.
  using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=timeout};var p=SqlAccessScope.Material(q,context.Access,"h");q.Parameters.AddWithValue("@id",prior["KayitId"]);q.Parameters.AddWithValue("@company",context.Company);q.CommandText="SELECT h.SiparisId,h.No FROM dbo.Siparisler h WITH(HOLDLOCK) WHERE h.SiparisId=@id AND h.SirketKodu=@company AND h.Turu=1 AND ISNULL(h.GizliBelge,0)=0 AND "+p;
  var row=(await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new CardRuleException("Önceki isteğin siparişi artık bulunamıyor veya erişilemiyor; ikinci sipariş oluşturulmadı.",409,null);
  return new OrderSaveReceipt(Convert.ToInt32(row["SiparisId"]),Convert.ToString(row["No"])??"",true);
 }
 internal static Task Record(SqlConnection c,SqlTransaction tx,int timeout,BankContext context,PurchaseAnalysisOrder input,int id,CancellationToken ct)=>ErpBusinessLog.Write(c,tx,timeout,context.Company,context.UserId,context.UserName,3,4,id,Title,true,ct,false,null,Token(input)+" · Özet:"+Digest(input),null);
}
