/*
 * Reads and saves a company's single accounting-posting settings row as an options object. Read
 * returns the options with a scope string and a SHA-256 version of the raw rows. Save must run in
 * a transaction and takes that scope and version back as an optimistic-concurrency check before it
 * inserts or updates the row, logs the change and re-reads.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed record AccountingPostingSnapshot(string Scope, string Version, AccountingPostingOptions Options);
internal sealed record AccountingPostingSave(string Scope, string Version, AccountingPostingOptions Options);
internal sealed class AccountingPostingStore(SqlConnection connection,SqlTransaction?transaction,BankContext context,int timeout){
 /// <summary>
 /// Index order must match the values array in Save and the argument order in Options.
 /// </summary>
 static readonly string[] Flags=["BirebirMuhasebelestir","SatirAciklamaAktar","GenelAciklamaAktar","SifirTutarliSatirlarFiseAktarma","FisKalemBirlestir","EksikMuhasebeKoduGuncelleme","KdvHesaplarindaProjeMasMerAyrilmasin"];
 static readonly string[] Order=Enumerable.Range(1,5).Select(i=>"BelgeAciklamaSira"+i).ToArray();
 /// <summary>
 /// Save rejects input whose scope differs from this company, company id and user.
 /// </summary>
 string Scope=>$"{context.Company}:{context.CompanyId}:{context.UserId}:13-2-4";
 /// <summary>
 /// Inside a transaction the lock hints keep the rows read by Save locked until commit, so they
 /// cannot change between the version check and the write.
 /// </summary>
 async Task<List<Dictionary<string,object?>>> Rows(CancellationToken ct)=>await SqlRowReader.Read(connection,transaction,$$"""
SELECT Id,{{string.Join(',',Flags.Concat(Order))}} FROM dbo.MuhasebelestirmeAyar {{(transaction==null?"":"WITH(UPDLOCK,HOLDLOCK)")}} WHERE SirketKodu=@company ORDER BY Id
""",timeout,ct,("@company",context.Company));
 /// <summary>
 /// Any change in any selected column, Id included, gives a different hash.
 /// </summary>
 static string Version(List<Dictionary<string,object?>> rows)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows)));
 static AccountingPostingOptions Options(List<Dictionary<string,object?>> rows){
  if(rows.Count>1)throw new CardRuleException("Şirket için birden fazla muhasebeleştirme ayarı var. ERP ayarlarını kontrol edin.",409);
  if(rows.Count==0)return AccountingPostingOptions.Default();
  // A missing or non-boolean value, such as a database null, counts as true.
  var row=rows[0];bool Flag(string name)=>row.GetValueOrDefault(name)is not bool flag||flag;
  int[]order=new int[5];
  // Reading stops at the first non-integer column and leaves that slot and later ones at zero.
  // Stored values must be between -1 and 8.
  for(int i=0;i<5;i++){if(row.GetValueOrDefault(Order[i])is not int value)break;if(value is<-1 or>8)throw new CardRuleException("Saklanan açıklama sırası geçersiz. ERP ayarlarını kontrol edin.",409);order[i]=value;}
  return new(Flag(Flags[0]),Flag(Flags[1]),Flag(Flags[2]),Flag(Flags[3]),Flag(Flags[4]),Flag(Flags[5]),Flag(Flags[6]),order);
 }
 internal async Task<AccountingPostingSnapshot> Read(CancellationToken ct){var rows=await Rows(ct);return new(Scope,Version(rows),Options(rows));}
 internal async Task<AccountingPostingSnapshot> Save(AccountingPostingSave input,CancellationToken ct){
  if(transaction==null)throw new InvalidOperationException("Ayar kaydı transaction gerektirir.");
  if(input.Scope!=Scope)throw new ErpAccessDeniedException();
  // Parsing the locked rows first makes an invalid stored row fail before the version comparison.
  var old=await Rows(ct);
  var current=Options(old);
  if(input.Version!=Version(old))throw new CardRuleException("Muhasebeleştirme ayarları başka bir kullanıcı tarafından değiştirildi. Ekranı yenileyip yeniden deneyin.",409);
  if(input.Options is null)throw new ArgumentException("Muhasebeleştirme ayarları gereklidir.");
  input.Options.Validate(current);
  var options=input.Options;
  bool[]values=[options.OneToOne,options.TransferLineDescriptions,options.TransferGeneralDescription,options.SkipZeroLines,options.MergeLines,options.OpenMissingCodes,options.GroupVat];
  using var command=new SqlCommand{Connection=connection,Transaction=transaction,CommandTimeout=timeout};
  // Parameters @f0–@f6 and @o0–@o4 pair with the columns list below by position.
  for(int i=0;i<Flags.Length;i++)command.Parameters.Add("@f"+i,SqlDbType.Bit).Value=values[i];
  for(int i=0;i<Order.Length;i++)command.Parameters.Add("@o"+i,SqlDbType.Int).Value=options.DescriptionOrder[i];
  command.Parameters.AddWithValue("@company",context.Company);
  string[]columns=[.. Flags,.. Order],parameters=[.. Flags.Select((_,i)=>"@f"+i),.. Order.Select((_,i)=>"@o"+i)];
  // With no row it inserts; otherwise the update is keyed by both Id and company.
  if(old.Count==0)command.CommandText=$"INSERT dbo.MuhasebelestirmeAyar(SirketKodu,{string.Join(',',columns)}) OUTPUT INSERTED.Id VALUES(@company,{string.Join(',',parameters)})";
  else {command.Parameters.AddWithValue("@id",old[0]["Id"]);command.CommandText="UPDATE dbo.MuhasebelestirmeAyar SET "+string.Join(',',columns.Select((f,i)=>f+"="+parameters[i]))+" OUTPUT INSERTED.Id WHERE Id=@id AND SirketKodu=@company";}
  // If the update matched no row, ExecuteScalar returns null, Convert.ToInt32 gives 0, and the
  // next check rejects it.
  var id=Convert.ToInt32(await command.ExecuteScalarAsync(ct));
  if(id<=0)throw new ErpAccessDeniedException();
  // The flag is true when the row was inserted.
  await ErpBusinessLog.Write(connection,transaction,timeout,context.Company,context.UserId,context.UserName,11,4,id,"Muhasebeleştirme ayarları",old.Count==0,ct);
  return await Read(ct);
 }
}
