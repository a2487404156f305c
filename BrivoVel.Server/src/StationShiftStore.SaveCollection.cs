/*
 * Records one collection or expense line for a station shift. It checks the request against the
 * session scope and the shift's current version. Inside one serializable transaction it then
 * writes a linked cash, card or incoming-bank voucher for the configured retail customer and the
 * chosen account, stores a shift income row that points at that voucher, and writes a business log
 * entry. The demand callback is awaited right after the transaction opens and again just before
 * commit. It returns the new row id with the voucher id and number.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Collections.Concurrent;
using System.Data;

namespace BrivoVel.Server;

internal sealed partial class StationShiftStore
{
 public async Task<object> SaveCollection(StationCollectionSave input,StationReceiptContexts receipts,Func<CancellationToken,Task> demand,CancellationToken ct)
 {
  CollectionMode(input.Expense,input.Mode);
  if(input.Scope!=context.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);
  if(input.Code==null||input.Code.Length==0) throw new ArgumentException("Kod Seçimi Yapılmamış!");if(input.PersonnelId<=0)throw new ArgumentException("Personel Seçimi Yapılmamış!");
  if(input.Description is null) throw new ArgumentException("Açıklama geçersiz.");
  using SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  await demand(ct);
  // The version read inside the transaction must equal the one the client sent, so a shift or line
  // edited since the screen loaded is rejected with 409 instead of being overwritten.
  var (before,_,expectedVersion)=await CollectionState(input.Id,tx,ct);
  if(expectedVersion!=input.Version)throw new CardRuleException("Vardiya veya tahsilat/ödeme satırları değişmiş. Listeyi yenileyin.",409);
  // The person must match exactly one row in the current company; HOLDLOCK keeps that row locked
  // until commit.
  if((await Rows(tx,"SELECT PersonelId FROM dbo.Personel WITH(HOLDLOCK) WHERE PersonelId=@id AND SirketKodu=@company",ct,("@id",input.PersonnelId),("@company",context.Company))).Count!=1)throw new ErpAccessDeniedException();
  // Only the first returned account is used, and an empty result throws.
  var accounts=await CollectionAccounts(input.Expense,input.Mode,"",input.Code,tx,ct);var account=accounts.FirstOrDefault()??throw new ArgumentException("Şirkete ait yetkili kod seçin.");
  if(account["currencyId"] is null)throw new ArgumentException("Seçilen hesabın döviz türü tanımlı değil.");
  // The user's customer access filter is appended to the query; if several customers match, the
  // lowest CariId wins.
  using var q=Query("",tx);q.Parameters.AddWithValue("@code",receipts.RetailCustomerCode);q.CommandText="SELECT TOP(1) c.CariId FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.SirketKodu=@company AND c.Kodu=@code AND "+SqlAccessScope.Customer(q,context.Access,"c")+" ORDER BY c.CariId";
  var customer=(await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new CardRuleException("Şirketlerde İstasyon Perakende Cari Kodu Parametresi Hatalı!",409);
  // The shift's closing date is used as the date of both the voucher and the income row.
  if(before.Header["KapanisTarihi"] is not DateTime closedDate)throw new ArgumentException("Vardiya kapanış tarihi boş.");
  int ozelkod1=Convert.ToInt32(customer["CariId"]),bankId=Convert.ToInt32(account["id"]),currencyId=Convert.ToInt32(account["currencyId"]);string cwd=receipts.Department;LinkedReceiptResult result;
  // Only "cash" and "pos" are matched by name; any other mode falls through to the incoming EFT
  // voucher, and Expense changes only the cash voucher.
  if(input.Mode=="cash")result=await new CashDocumentStore(connection,receipts.Cash,timeout,()=>{}).SaveLinkedCustomerReceipt(new(input.Expense,cwd,ozelkod1,bankId,closedDate,"",input.Expense?"Vardiya Gideri":"Vardiya Tahsilatı",input.Amount,input.Amount,currencyId,1,input.Description,input.Hidden,closedDate),tx,ct);
  else if(input.Mode=="pos")result=await new CustomerVoucherWriteStore(connection,receipts.Pos,timeout,()=>{}).SaveLinkedPosReceipt(new(cwd,ozelkod1,bankId,closedDate,"","Vardiya Tahsilatı",input.Amount,input.Amount,currencyId,1,input.Description,input.Hidden,closedDate),tx,ct);
  else result=await new BankVoucherStore(connection,receipts.Bank,timeout,()=>{},null,null).SaveLinkedIncomingEft(new(cwd,ozelkod1,bankId,closedDate,"","",input.Amount,input.Amount,currencyId,1,0m,input.Description,receipts.Bank.TriState?null:false,0),tx,ct);
  // For EFT, an empty description becomes "Havale Tahsilatı", and the account name is appended in
  // brackets.
  string erp=input.Description;if(input.Mode=="eft")erp=(erp.Length>0?erp:"Havale Tahsilatı")+" [Banka: "+Convert.ToString(account["name"])+"]";
  // An expense always gets type 3 whatever the mode; otherwise cash is 1, pos is 2 and anything
  // else is 6. EFT rows keep FisNo empty.
  var row=new Dictionary<string,object>{["VardiyaId"]=input.Id,["Personeld"]=input.PersonnelId,["Onaylandi"]=false,["Aciklama"]=erp,["CariId"]=ozelkod1,["FisNo"]=input.Mode=="eft"?"":result.Number,["Onaylayan"]="",["Tur"]=input.Expense?3:input.Mode=="cash"?1:input.Mode=="pos"?2:6,["TurYazi"]=input.Expense?"Nakit Ödeme":input.Mode=="cash"?"Nakit Tahsilat":input.Mode=="pos"?"Kart Tahsilatı":"Havale Tahsilatı",["Tarih"]=closedDate,["Tutar"]=input.Amount};
  if(input.Mode=="cash"){row["KasaFisId"]=result.Id;row["KasaId"]=bankId;}
  else {row["KasaFisId"]=null;row["KartCariFisId"]=input.Mode=="pos"?result.Id:null;row["VisaPosId"]=input.Mode=="pos"?bankId:null;}
  int line=await SqlRecordWriter.Write(connection,tx,"IstasyonVardiyaGelirleri","Id",0,row,timeout,ct,(byte)8,(byte)28);
  // The row has no column for an EFT voucher, so the row-to-voucher link is stored through this
  // separate link store.
  if(input.Mode=="eft")await new StationBankReceiptLinks(connection,context.Company,timeout).Ensure(line,result.Id,context.UserId,tx,ct);
  await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,41,ErpBusinessLogAction.Generic,input.Id,input.Expense?"Vardiya nakit ödemesi kaydedildi":"Vardiya tahsilatı kaydedildi",true,ct,details:ErpBusinessLog.Fields(("Vardiya No",input.Id),("Satır",line),("Fiş",result.Id),("Tür",row["TurYazi"]),("Tutar",input.Amount),("Döviz Türü",currencyId)));
  // If the second demand throws, the transaction is disposed without commit, which rolls back the
  // voucher, the row and the log entry.
  await demand(ct);await tx.CommitAsync(ct);
  return new{satirNo=line,fisId=result.Id,fisNo=result.Number};
 }
}
