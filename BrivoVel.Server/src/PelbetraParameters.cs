/*
 * Loads and saves a company's single Pelbetra parameter row with optimistic concurrency. Open
 * reads the row in a serializable transaction and returns its fields with a version token sealed
 * by the data protector. Save takes that token back and re-reads the row under update locks. It
 * rejects the call if the token no longer matches, then validates, writes, logs and reauthorizes
 * before committing.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed record PelbetraParameterSave(string Version,string XmlFolder,PelbetraOptions Options);
internal sealed class PelbetraParameters(SqlConnection db,BankContext context,int timeout,IDataProtector protector,string auditDatabase=null)
{
 async Task<Dictionary<string,object>> Read(SqlTransaction tx,CancellationToken ct)
 {
  // UPDLOCK with HOLDLOCK keeps the company's rows locked until the transaction ends, so a
  // concurrent Save cannot change the row between the version check and the write.
  var rows=await SqlRowReader.Read(db,tx,"SELECT * FROM dbo.PelbetraParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",timeout,ct,("@company",context.Company));
  if(rows.Count>1)throw new CardRuleException("Şirkette birden fazla Pelbetra parametresi var; tanımları kontrol edin.",409);
  return rows.SingleOrDefault();
 }
 /// <summary>
 /// The token covers user, company id, company code and row version, so a token opened by another
 /// user or company never matches. A missing row is versioned as an empty dictionary.
 /// </summary>
 string Version(Dictionary<string,object> row)=>context.UserId+":"+context.CompanyId+":"+context.Company+":"+CardRecordValues.Version(row??new());
 static string S(Dictionary<string,object> row,string key)=>PelbetraStore.S(row,key);
 /// <summary>
 /// A missing row or null column reads as true.
 /// </summary>
 static bool B(Dictionary<string,object> row,string key)=>row?.GetValueOrDefault(key)==null||Convert.ToBoolean(row[key]);
 internal async Task<object> Open(CancellationToken ct)
 {
  using var tx=db.BeginTransaction(IsolationLevel.Serializable);
  var row=await Read(tx,ct);
  await tx.CommitAsync(ct);
  return new{Version=protector.Protect(Version(row)),XmlFolder=S(row,"XmlKlasor"),Prefix=S(row,"MuhasebeKoduOnEki"),Project=S(row,"ProjeKodu"),Depot=S(row,"DepoKodu"),Pos=S(row,"PosKodu"),Salesperson=S(row,"PlasiyerKodu"),Cash=S(row,"KasaKodu"),CreateCustomers=B(row,"CariOtomatikAc"),SalesPos=B(row,"PosPlasiyerdenAl"),SalesCash=B(row,"KasaPlasiyerdenAl")};
 }
 internal async Task Save(PelbetraParameterSave input,Func<CancellationToken,Task> reauthorize,CancellationToken ct)
 {
  using var tx=db.BeginTransaction(IsolationLevel.Serializable);
  var row=await Read(tx,ct);
  // A token that cannot be unprotected is reported like a stale one, asking the user to reopen.
  string actual;try{actual=protector.Unprotect(input.Version);}catch(CryptographicException){throw new CardRuleException("Pelbetra tanımını yeniden açın.",409);}
  if(actual!=Version(row))throw new CardRuleException("Pelbetra tanımı değişti. Yeniden açın.",409);
  var o=input.Options;var values=new Dictionary<string,object>{{"SirketKodu",context.Company},{"XmlKlasor",input.XmlFolder},{"ProjeKodu",o.Project},{"MuhasebeKoduOnEki",o.Prefix},{"DepoKodu",o.Depot},{"PosKodu",o.Pos},{"PlasiyerKodu",o.Salesperson},{"KasaKodu",o.Cash},{"CariOtomatikAc",o.CreateCustomers},{"PosPlasiyerdenAl",o.SalesPos},{"KasaPlasiyerdenAl",o.SalesCash}};
  // For an existing row, columns still null are dropped when the input is an empty string or true
  // (true being what B shows for a null column), so an unchanged save keeps them null.
  if(row!=null)foreach(var key in values.Keys.ToArray())if(row.GetValueOrDefault(key)==null&&(values[key] is ""||(values[key] is bool y&&y)))values.Remove(key);
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(db,tx,"PelbetraParametre",timeout,ct),values,row==null);
  // Passes 0 when no row exists and the stored Id otherwise; row==null is also the insert flag for
  // validation and the audit entry.
  var id=await SqlRecordWriter.Write(db,tx,"PelbetraParametre","Id",row==null?0:Convert.ToInt32(row["Id"]),values,timeout,ct);
  await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,0,0,id,"Pelbetra parametreleri",row==null,ct,logDatabase:auditDatabase);
  // Reauthorization runs before commit, so if it throws, the transaction is disposed uncommitted
  // and the write and log entry roll back.
  await reauthorize(ct);await tx.CommitAsync(ct);
 }
}
