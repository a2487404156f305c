/*
 * Keeps the Dalbera connection settings for each company and moves Dalbera documents (orders,
 * invoices and credit-card or cash collections) into the ERP tables. Settings are read with
 * OpenParameters and saved with SaveParameters, and the version hash handed out by the first call
 * must still match when the second runs. Document import happens in two steps. Preview resolves
 * the customer, salesperson, materials, warehouses and accounts through State and hands out a
 * protected ticket. Execute resolves them again inside a serializable transaction, rejects the
 * ticket if the stamp changed, and then writes through SaveOrder, the invoice service or
 * SaveCollection, logging and reauthorizing before the commit.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.DataProtection;
using AppErp = BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Each instance works on one open connection and one BankContext, so every company filter, access
/// check and scope string uses that context's user and company.
/// </summary>
sealed class DalberaStore
{
 private readonly SqlConnection db;
 private readonly BankContext context;
 /// <summary>
 /// Command timeout passed to every schema, row-read and write helper.
 /// </summary>
 private readonly int timeout;
 private readonly IDataProtector protector;
 /// <summary>
 /// Lets Demand accept rows marked GizliBelge; when false, such rows are refused even for
 /// unrestricted users.
 /// </summary>
 private readonly bool allowHidden;
 public DalberaStore(SqlConnection db,BankContext context,int timeout,IDataProtector protector,bool allowHidden=false)
 { this.db=db; this.context=context; this.timeout=timeout; this.protector=protector; this.allowHidden=allowHidden; }
 /// <summary>
 /// Built from user id, company id and company, so a version or ticket made for one user or company
 /// never matches in another.
 /// </summary>
 internal string Scope=>$"{context.UserId}:{context.CompanyId}:{context.Company}";
 /// <summary>
 /// Returns the current company's settings row under UPDLOCK/HOLDLOCK, or null when the company has
 /// none yet.
 /// </summary>
 internal async Task<Dictionary<string,object?>?> Parameters(SqlTransaction? tx,CancellationToken ct)
 {
  var columns=await SqlRecordSchema.Read(db,tx,"DalbeRaParametre",timeout,ct);
  // The settings table must have a SirketKodu column; without it the call fails with 409 before
  // any row is read.
  if(!columns.Any(c=>S(c,"name")=="SirketKodu")) throw new AppErp.CardRuleException("Onaylanan 043-DalberaCompany.sql şirket kapsamı kurulumu uygulanmalıdır.",409);
  // One throws 409 if two rows exist for the same company, so at most one settings row per company
  // is ever used.
  return await One("SELECT * FROM dbo.DalbeRaParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",tx,ct,("@company",context.Company));
 }
 /// <summary>
 /// Takes no transaction, so the row is read without an enclosing transaction.
 /// </summary>
 internal async Task<object> OpenParameters(bool canCopyLegacy,CancellationToken ct)
 {
  var row=await Parameters(null,ct);
  // Rows with a null or empty SirketKodu are shared definitions from before the company split;
  // they are listed only when the caller may copy them, otherwise the list is empty.
  var legacy=canCopyLegacy?await Rows("SELECT Id,Adi,ProjeKodu FROM dbo.DalbeRaParametre WHERE NULLIF(SirketKodu,N'') IS NULL ORDER BY Id",null,ct):new();
  // The stored password is never returned, only whether it is non-empty. The version protects a
  // hash of scope plus row; a missing row hashes as null and still yields a version.
  return new{version=protector.Protect(Hash(new{scope=Scope,row})),exists=row is not null,address=S(row,"ServisAdresi"),user=S(row,"KullaniciAdi"),hasPassword=S(row,"Sifre")!="",project=S(row,"ProjeKodu"),prefix=S(row,"MuhasebeKoduOnEki"),depot=S(row,"DepoKodu"),pos=S(row,"BankaKodu"),salesperson=S(row,"DistKodu"),cash=S(row,"KategoriKodu"),legacy};
 }
 /// <summary>
 /// Saves the company's settings with an optimistic check against the version from OpenParameters.
 /// The reauthorize callback runs inside the transaction just before commit.
 /// </summary>
 internal async Task SaveParameters(DalberaParameterSave input,bool canCopyLegacy,Func<CancellationToken,Task> reauthorize,CancellationToken ct)
 {
  // Every text field must be non-null, though empty strings pass; Password and the flags are
  // optional.
  if(input is null || input.Version is null || input.Address is null || input.User is null || input.Project is null || input.Prefix is null || input.Depot is null || input.Pos is null || input.Salesperson is null || input.Cash is null) throw new ArgumentException("Dalbera bağlantı alanları geçersiz.");
  // Serializable isolation plus the locked read keeps the row fixed until commit, so two saves
  // cannot both pass the version check.
  using var tx=db.BeginTransaction(IsolationLevel.Serializable);var row=await Parameters(tx,ct);
  // The decrypted version must equal a fresh hash of scope and row. Any edit to the row since it
  // was opened, or a version from another scope, gives 409.
  if(Unprotect(input.Version)!=Hash(new{scope=Scope,row})) throw new AppErp.CardRuleException("Dalbera bağlantı tanımı değişti. Yeniden açın.",409);
  var values=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["ServisAdresi"]=input.Address,["KullaniciAdi"]=input.User,["ProjeKodu"]=input.Project,["MuhasebeKoduOnEki"]=input.Prefix,["DepoKodu"]=input.Depot,["BankaKodu"]=input.Pos,["DistKodu"]=input.Salesperson,["KategoriKodu"]=input.Cash};
  // Only a new row gets the fixed Adi value; an existing row keeps its name.
  if(row is null) values["Adi"]="DalbeRa";
  int id;
  if(input.CopyLegacyId>0)
  {
   // Copying is allowed only for callers permitted to copy and only while the company has no row
   // of its own; otherwise access is denied.
   if(!canCopyLegacy||row is not null)throw new ErpAccessDeniedException();
   // The legacy row is locked too and must still be a shared row, that is have an empty company.
   var legacy=await One("SELECT * FROM dbo.DalbeRaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND NULLIF(SirketKodu,N'') IS NULL",tx,ct,("@id",input.CopyLegacyId))??throw new AppErp.CardRuleException("Eski ortak tanım bulunamadı.",409);
   // Copied values overwrite the ones from input, including the password and three fields the form
   // does not send; fields missing from the legacy row keep the input value.
   foreach(var f in new[]{"ServisAdresi","KullaniciAdi","Sifre","ProjeKodu","MuhasebeKoduOnEki","DepoKodu","BankaKodu","DistKodu","KategoriKodu","Yil","FirmaKodu","ServisVersiyonu"}) if(legacy.ContainsKey(f)) values[f]=legacy[f];
  }
  else
  {
   // A non-empty address that differs from the stored one goes through DalberaClient.Address
   // before saving; an unchanged or empty address skips that call.
   if(input.Address!=""&&input.Address!=S(row,"ServisAdresi"))DalberaClient.Address(input.Address);
   // ClearPassword wins over a new password. An empty password leaves Sifre out of the update, so
   // an existing row keeps its stored value, while a new row starts with an empty one.
   if(input.ClearPassword)values["Sifre"]="";else if(!string.IsNullOrEmpty(input.Password))values["Sifre"]=input.Password;else if(row is null)values["Sifre"]="";
  }
  // A missing row gives id 0, which Write treats as the new-record case in the schema check.
  id=await Write("DalbeRaParametre","Id",(int)N(row,"Id"),values,tx,ct);
  await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,0,0,id,"Dalbera bağlantı tanımı",row is null,ct);
  // Reauthorize runs before commit; if it throws, the transaction is disposed without commit and
  // the save is rolled back.
  await reauthorize(ct);await tx.CommitAsync(ct);
 }
 /// <summary>
 /// Writes one collection header to ST_TABLO_TAHSILATFIS and its detail rows to
 /// ST_TABLO_TAHSILATDETAY. Mode 2 uses credit items; any other mode reaching here uses the cash
 /// block.
 /// </summary>
 private async Task<int> SaveCollection(AppErp.DalberaDocument d,DalberaOptions o,DalberaState state,Dictionary<string,object?> parameters,SqlTransaction tx,CancellationToken ct)
 {
  // The document date must be open for all five listed document types before anything is written.
  foreach(var type in new[]{15,4,6,8,7})await ErpDocumentDateLock.Demand(db,tx,context.Company,type,d.Date.Date,"Dalbera tahsilatı",timeout,ct);
  var details=new List<Dictionary<string,object?>>();decimal total=0m;
  if(d.Mode==2)
  {
   int k=0;
   // Null items are skipped here exactly as State skips them, so k stays aligned with
   // state.CollectionCustomers and state.Accounts.
   foreach(var item in d.Credit!.Items.Where(i=>i is not null))
   {
    // k is advanced before the amount check, so a skipped non-positive item still consumes its
    // slot in both lists.
    var customer=state.CollectionCustomers[k];var account=state.Accounts[k++];var amount=AppErp.DalberaRules.CreditAmount(d.Credit,item);
    // Non-positive items are dropped silently; the customer check only applies to items that will
    // be written.
    if(amount<=0)continue;
    if(customer is null)throw new AppErp.CardRuleException("Tahsilat kaleminin cari kodu bulunamadı: "+AppErp.DalberaRules.First(item.CurrentAccountERPCode,item.CurrentAccountCustomCode4,item.CurrentAccountCode),409);
    // Due date falls back from DueDate to ActualDate, then to the document date when ActualDate is
    // DateTime.MinValue.
    var due=item.DueDate??item.ActualDate;if(due==DateTime.MinValue)due=d.Date.Date;
    var pos=S(account,"Kodu");
    // Texts are cut to 49 characters (VISAPOSKODU to 50), and the receipt number fills three
    // fields. An unresolved POS gives empty HESAPNO and VISAPOSKODU.
    details.Add(new Dictionary<string,object?>{["TUR"]="Kredi Kartı Tahsilat",["TURKOD"]="2",["VADE"]=due,["TUTAR"]=amount,["ODEMEYER"]="",["BANKA"]=AppErp.DalberaRules.Left(item.PaymentPlanName,49),["BANKAKOD"]=AppErp.DalberaRules.Left(item.PaymentPlanCode,49),["HESAPNO"]=AppErp.DalberaRules.Left(pos,49),["SERINO"]=AppErp.DalberaRules.Left(item.ReceiptNumber,49),["SENETNO"]=AppErp.DalberaRules.Left(item.ReceiptNumber,49),["NETSISFISNO"]=d.Reference,["SENEDEIST"]=0,["VISAONAYKODU"]=AppErp.DalberaRules.Left(item.ReceiptNumber,49),["VISAPOSKODU"]=AppErp.DalberaRules.Left(pos,50)});
    total+=amount;
   }
  }
  else
  {
   var cash=d.Cash;var amount=AppErp.DalberaRules.CashAmount(cash);
   if(amount<=0)throw new ArgumentException("Nakit tahsilat tutarı sıfır veya negatif.");
   // In cash mode, Account returns a KasaKartlari row or a stub holding only KasaKodu, so either
   // way the safe code is read from KasaKodu.
   var safe=S(state.Accounts.FirstOrDefault(),"KasaKodu");
   if(safe=="")throw new AppErp.CardRuleException("Kasa kodu boş. Ön tanımlı kasa girin veya Satış Tems(Plasiyer) kartına kasa bağlayın.",409);
   total=amount;
   details.Add(new Dictionary<string,object?>{["TUR"]="Nakit Tahsilat",["TURKOD"]="1",["VADE"]=d.Date.Date,["TUTAR"]=amount,["ODEMEYER"]="",["BANKA"]=AppErp.DalberaRules.Left(cash.SafeDepositName,49),["BANKAKOD"]=AppErp.DalberaRules.Left(cash.SafeDepositCode,49),["HESAPNO"]=AppErp.DalberaRules.Left(safe,49),["SERINO"]=AppErp.DalberaRules.Left(cash.ReceiptNumber,49),["SENETNO"]=AppErp.DalberaRules.Left(cash.ReceiptNumber,49),["NETSISFISNO"]=d.Reference,["SENEDEIST"]=0,["VISAONAYKODU"]=""});
  }
  // Reached in credit mode when every item is null or non-positive.
  if(details.Count==0)throw new ArgumentException("Aktarılacak pozitif tahsilat kalemi bulunamadı.");
  // MAKBUZNO takes the first credit item's receipt in mode 2; otherwise the cash receipt, or the
  // document number when that is empty. CARIKOD falls back to the raw code when no customer was
  // resolved.
  var header=new Dictionary<string,object?>{["KONUMLONG"]=0m,["ACIKLAMA"]=AppErp.DalberaRules.Left(AppErp.DalberaRules.Join(new[]{d.Description,d.CustomerName}),499),["AKTARIMZAMAN"]=DateTime.Now,["TARIH"]=d.Date.Date,["STKOD"]=AppErp.DalberaRules.Left(S(state.Sales,"Kodu"),50),["SUBEKODU"]=0,["CARIKOD"]=state.Customer is null?d.Customer:S(state.Customer,"Kodu"),["CariZiyaretId"]=0,["MAKBUZNO"]=AppErp.DalberaRules.Left(d.Mode==2?d.First?.ReceiptNumber:AppErp.DalberaRules.First(d.Cash?.ReceiptNumber,d.Number),49),["DURUMU"]=1,["FISNO"]=AppErp.DalberaRules.Left(d.Number,50),["DigerReferansKodu"]=d.Reference,["TOPLAM"]=total,["PROJEKODU"]=S(parameters,"ProjeKodu")};
  var columns=await SqlRecordSchema.Read(db,tx,"ST_TABLO_TAHSILATFIS",timeout,ct);
  // If the header table has a SirketKodu column, the company is stamped. Otherwise the write is
  // allowed only when a customer was resolved and its code appears in no other company's Cariler
  // rows.
  if(columns.Any(c=>S(c,"name")=="SirketKodu"))header["SirketKodu"]=context.Company;
  else if(state.Customer is null||(await Rows("SELECT CariId FROM dbo.Cariler WITH(HOLDLOCK) WHERE Kodu=@code AND ISNULL(SirketKodu,N'')<>@company",tx,ct,("@code",S(state.Customer,"Kodu")),("@company",context.Company))).Count>0)
   throw new AppErp.CardRuleException("Mobil tahsilat havuzunun şirket kapsamı kurulumu (039) gereklidir; cari kodu birden fazla şirkette kullanılıyor.",409);
  // The header is written first so its new ID can be put into FISID on each detail row.
  var id=await Write("ST_TABLO_TAHSILATFIS","ID",0,header,tx,ct);
  foreach(var detail in details){detail["FISID"]=id;await Write("ST_TABLO_TAHSILATDETAY","ID",0,detail,tx,ct);}
  return id;
 }
 /// <summary>
 /// Missing row, missing key or null value all give an empty string; other values are converted
 /// with the invariant culture.
 /// </summary>
 internal static string S(IReadOnlyDictionary<string,object?>? row,string key)=>Convert.ToString(row?.GetValueOrDefault(key),CultureInfo.InvariantCulture)??"";
 /// <summary>
 /// Missing row, key, null or DBNull give 0. Other values convert with the invariant culture, so
 /// "12.5" becomes 12.5m, and text that is not a number throws.
 /// </summary>
 internal static decimal N(IReadOnlyDictionary<string,object?>? row,string key)=>row?.GetValueOrDefault(key) is null or DBNull?0m:Convert.ToDecimal(row[key],CultureInfo.InvariantCulture);
 /// <summary>
 /// Uppercase hex SHA-256 of the JSON form, 64 characters. Equal values serialized with the same
 /// property order give equal hashes, which is what the version and stamp checks rely on.
 /// </summary>
 internal static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
 /// <summary>
 /// A tampered ticket, or one protected with another key or purpose, becomes a 409 asking the user
 /// to reopen.
 /// </summary>
 private string Unprotect(string text){try{return protector.Unprotect(text);}catch(CryptographicException){throw new AppErp.CardRuleException("Dalbera listesini veya bağlantı tanımını yeniden açın.",409);}}
 private Task<List<Dictionary<string,object?>>> Rows(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(db,tx,sql,timeout,ct,args);
 /// <summary>
 /// Zero rows gives null and more than one gives 409. Queries using TOP(1) can therefore never hit
 /// the 409.
 /// </summary>
 private async Task<Dictionary<string,object?>?> One(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[] args){var rows=await Rows(sql,tx,ct,args);if(rows.Count>1)throw new AppErp.CardRuleException("Dalbera eşlemesi birden fazla ERP kaydıyla eşleşiyor.",409);return rows.SingleOrDefault();}
 /// <summary>
 /// A null row passes. Hidden rows need allowHidden even for unrestricted access. Otherwise a
 /// non-empty BolumKodu or YetkiKodu must be among the user's grants, and with customer set, a Turu
 /// listed in HiddenTypes is refused.
 /// </summary>
 private void Demand(Dictionary<string,object?>? row,bool customer=false)
 {if(row is null)return;if(row.GetValueOrDefault("GizliBelge") is true && !allowHidden) throw new ErpAccessDeniedException();if(context.Access.Unrestricted)return;if(S(row,"BolumKodu")!=""&&!context.Access.Departments.Contains(S(row,"BolumKodu"))||S(row,"YetkiKodu")!=""&&!context.Access.Codes.Contains(S(row,"YetkiKodu"))||customer&&context.Access.HiddenTypes.Contains((short)N(row,"Turu")))throw new ErpAccessDeniedException();}
 /// <summary>
 /// A blank code returns null without a query. Hits are company-scoped and locked, and Cariler rows
 /// also get the customer-type check.
 /// </summary>
 private async Task<Dictionary<string,object?>?> Code(string table,string field,string code,SqlTransaction tx,CancellationToken ct)
 {if(string.IsNullOrWhiteSpace(code))return null;var row=await One($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code",tx,ct,("@company",context.Company),("@code",code));Demand(row,table=="Cariler");return row;}
 /// <summary>
 /// Checks the values against the table's current columns, with id 0 as the insert case, and then
 /// returns the key from SqlRecordWriter.
 /// </summary>
 private async Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,SqlTransaction tx,CancellationToken ct){SqlRecordSchema.Validate(await SqlRecordSchema.Read(db,tx,table,timeout,ct),values,id==0);return await SqlRecordWriter.Write(db,tx,table,key,id,values,timeout,ct);}
 /// <summary>
 /// Because access rights are part of the hash, a change in the user's grants between preview and
 /// execute also invalidates the ticket.
 /// </summary>
 private string Stamp(DalberaState state,Dictionary<string,object?> parameters)=>Hash(new{state,parameters,context.Access});
 /// <summary>
 /// Resolves one listed document against the ERP and issues the ticket Execute takes. The ticket
 /// is bound to the stamp of the resolved rows and expires two hours after preview; version is
 /// the hash of the definition the list was read with.
 /// </summary>
 internal async Task<object> Preview(AppErp.DalberaDocument d,DalberaOptions o,CancellationToken ct,string version)
 {
  AppErp.DalberaRules.Validate(d);
  using var tx=db.BeginTransaction(IsolationLevel.Serializable);
  var p=await Parameters(tx,ct);
  // The version here is the plain hash of the current settings row. A missing row or any change
  // since listing gives 409.
  if(p is null||Hash(p)!=version)throw new AppErp.CardRuleException("Dalbera bağlantı tanımı değişti. Yeniden listeleyin.",409);
  var s=await State(d,o,p,tx,ct);
  // The transaction exists only to lock the rows State reads; nothing is written before the
  // commit.
  var ticket=protector.Protect(JsonSerializer.Serialize(new DalberaSnapshot(d,o,Stamp(s,p),Scope,DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds())));
  await tx.CommitAsync(ct);
  return new{d.Mode,d.Number,d.Reference,d.Date,CustomerName=S(s.Customer,"Adi"),CustomerFound=s.Customer is not null,SalespersonName=S(s.Sales,"Adi"),AlreadySaved=s.Existing is not null,Ticket=ticket};
 }
 /// <summary>
 /// Executes a previewed ticket. The order is: decrypt and check scope and expiry, resolve state
 /// again, check for duplicates, check the stamp, then write, log, reauthorize and commit.
 /// </summary>
 internal async Task<object> Execute(DalberaExecute input,InvoiceEditorService invoices,OrderEditorService orders,Func<CancellationToken,Task> reauthorize,CancellationToken ct)
 {
  if(string.IsNullOrWhiteSpace(input.Ticket))throw new ArgumentException("Dalbera liste kaydı gereklidir.");
  // Both an undecryptable ticket and malformed JSON end as 409.
  DalberaSnapshot snapshot;try{snapshot=JsonSerializer.Deserialize<DalberaSnapshot>(Unprotect(input.Ticket))!;}catch(JsonException){throw new AppErp.CardRuleException("Dalbera listesini yeniden açın.",409);}
  // Expiry is compared in Unix seconds, so a ticket previewed at 10:00 UTC fails from 12:00:01 UTC
  // on.
  if(snapshot is null||snapshot.Scope!=Scope||snapshot.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new AppErp.CardRuleException("Dalbera listesi geçersiz veya süresi dolmuş.",409);
  // The document comes from the ticket, not from the request, and is validated again.
  var d=snapshot.Document;var o=snapshot.Options;AppErp.DalberaRules.Validate(d);
  using var tx=db.BeginTransaction(IsolationLevel.Serializable);
  var p=await Parameters(tx,ct);
  var s=await State(d,o,p,tx,ct);
  // Hashing the ticket gives the same token each time one ticket is resent, which lets an
  // auto-numbered invoice be recognized later through the log written at the end.
  var auditToken="Aktarım:"+Hash(input.Ticket);
  // An invoice with neither a number nor a document number cannot be matched in State, so this
  // user's log for the company is searched for this ticket's token instead.
  if(d.Mode==1 && AppErp.DalberaRules.First(d.Number,d.Order?.DocumentNo)==""){
   var log=await One("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header=N'Web App · Dalbera aktarımı' AND CHARINDEX(@token,Details)>0 ORDER BY Tarih DESC",tx,ct,("@company",context.Company),("@user",context.UserId),("@token",auditToken));
   if(log is not null){
    // The logged record must still be a Turu=8 row in this company, and it and its customer must
    // pass the access checks before the earlier result is reported.
    var prior=await One("SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id AND Turu=8",tx,ct,("@company",context.Company),("@id",N(log,"KayitId")))??throw new AppErp.CardRuleException("Önceki otomatik numaralı aktarım kaydı bulunamadı. Yeniden listeleyin.",409);
    Demand(prior);
    var priorCustomer=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",tx,ct,("@company",context.Company),("@id",N(prior,"CariId")))??throw new ErpAccessDeniedException();
    Demand(priorCustomer,true);
    await reauthorize(ct);await tx.CommitAsync(ct);
    return new{ok=true,duplicate=true,totalAmount=N(prior,"GenelToplam"),oldNo=S(prior,"No"),message="Otomatik numaralı fatura daha önce aktarıldı; tekrar kaydedilmedi."};
   }
  }
  // The duplicate check comes before the stamp check, so resending an already saved document
  // reports a duplicate even if mappings changed since preview.
  if(s.Existing is not null){await reauthorize(ct);await tx.CommitAsync(ct);return new{ok=true,duplicate=true,message=d.Number+" · Zaten kayıtlı; tekrar aktarılmadı."};}
  // Any difference in the resolved rows, settings or access since preview gives 409.
  if(snapshot.State!=Stamp(s,p)) throw new AppErp.CardRuleException("Dalbera belgesi, ERP eşlemeleri veya ayarlar değişti. Yeniden listeleyin.",409);
  // A customer is required except in credit mode when the first item's amount is not positive.
  if(s.Customer is null&&(d.Mode!=2||AppErp.DalberaRules.CreditAmount(d.Credit,d.First)>0))throw new AppErp.CardRuleException("Cari kodu bulunamadı: "+d.Customer,409);
  if(s.Sales is null)throw new AppErp.CardRuleException("Satış Tems(Plasiyer) bulunamadı.",409);
  int id;
  // Modes 2 and 3 are collections; 0 and 1 build lines for an order or an invoice.
  if(d.Mode>=2)
  {
   id=await SaveCollection(d,o,s,p,tx,ct);
  }
  else
  {
  // A project is required only when the settings name a project code.
  if(S(p,"ProjeKodu")!=""&&s.Project is null)throw new AppErp.CardRuleException("Proje kodu bulunamadı.",409);
  var lines=new List<AppErp.InvoiceLineInput>();var warehouses=new List<int>();
  // Lines, s.Materials and s.Warehouses all follow d.Order.Items in order, so index i refers to
  // the same line in each. Unresolved entries are reported here by product or warehouse code.
  for(int i=0;i<d.Order!.Items.Count;i++)
  {var it=d.Order.Items[i];var m=s.Materials[i]??throw new AppErp.CardRuleException("Malzeme bulunamadı: "+it.ProductCode+" "+it.ProductName,409);var w=s.Warehouses[i]??throw new AppErp.CardRuleException("Ambar bulunamadı: "+it.WarehouseCode,409);
   var u=AppErp.DalberaRules.Unit(AppErp.DalberaRules.MaterialUnits(m),it,d.Mode==1);var discounts=AppErp.DalberaRules.Discounts(it);
   // A non-positive quantity is rejected only for invoices.
   if(d.Mode==1 && u.Quantity<=0)throw new ArgumentException("Miktar geçersiz: "+it.ProductCode);
   lines.Add(new AppErp.InvoiceLineInput(0,(int)N(m,"MalzemeId"),u.Name,u.Quantity,u.Price,it.VAT,discounts,string.IsNullOrWhiteSpace(it.RowDescription)?it.ProductName??"":it.RowDescription!,u.Sequence,u.Factor,null,null,null,0,null,null,null,null,0,null,null,null));
   warehouses.Add((int)N(w,"ID"));
  }
  // Mode 0 goes through SaveOrder; the remaining branch is the invoice path.
  if(d.Mode==0)id=await SaveOrder(d,o,s,lines,warehouses,orders,tx,ct);
  else
  {
   // Missing confirmations count as all declined. The external number prefers Order.DocumentNo
   // over Number, and the header takes the last line's warehouse.
   var confirm=o.Confirmations??new(false,false,false,false,false);var externalNo=AppErp.DalberaRules.First(d.Order.DocumentNo,d.Number);
   var result=await invoices.SaveDalbera(new AppErp.InvoiceEditInput("sales",0,"",8,externalNo,d.Date,(int)N(s.Customer,"CariId"),o.Department,warehouses[^1],(int)N(s.Sales,"PlasiyerId"),d.Order.DueDate??d.Date,d.Description,"",d.Number,d.Reference,"",0,false,lines.ToArray(),context.UserId+":"+context.CompanyId,"manual",0,confirm.WithholdingBelowLimit,false,confirm.BelowCost,null,confirm.RiskLimit,null,confirm.StockWarning,confirm.ZeroPrice,null,null,null,null,null,(int)N(s.Branch,"CariSubeId"),null,null,true,null,null,null,null,null),db,tx,warehouses.ToArray(),ct);id=result.id;
   var docFields=new Dictionary<string,object?>();
   // An e-invoice flag wins. Otherwise a non-empty document number marks the invoice as e-archive,
   // and with neither nothing is written to Belgeler here.
   if(d.Order.IsEInvoice)
   {
    docFields["Efatura"]=true;docFields["Earsivfatura"]=false;
   }
   else if(!string.IsNullOrWhiteSpace(d.Order.DocumentNo))
   {
    docFields["Efatura"]=false;docFields["Earsivfatura"]=true;
   }
   if(docFields.Count>0)await Write("Belgeler","BelgeId",id,docFields,tx,ct);
  }
  }
  // Reads back the stored total and number from the table matching the mode, for the reply.
  var saved=await One(d.Mode==0?"SELECT GenelToplam total,No number FROM dbo.Siparisler WHERE SiparisId=@id":d.Mode==1?"SELECT GenelToplam total,No number FROM dbo.Belgeler WHERE BelgeId=@id":"SELECT TOPLAM total,FISNO number FROM dbo.ST_TABLO_TAHSILATFIS WHERE ID=@id",tx,ct,("@id",id));
  // Log document types by mode: 15 for collections, 5 for orders, 3 for invoices.
  var documentType=d.Mode>=2?15:d.Mode==0?5:3;
  await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,documentType,0,id,"Dalbera aktarımı",true,ct,false,null,auditToken);
  await reauthorize(ct);await tx.CommitAsync(ct);
  // The POS warning appears only in mode 2 when some item's account is missing or has an empty
  // Kodu.
  return new{ok=true,id=id,totalAmount=N(saved,"total"),oldNo=S(saved,"number"),message=d.Number+" · Aktarıldı."+(d.Mode!=2||!(s.Accounts??new()).Any(a=>S(a,"Kodu")=="")?"":" POS kodu boş olan kalem var; ön tanımlı POS veya Satış Tems(Plasiyer) kartını kontrol edin.")};
 }
 /// <summary>
 /// Resolves every ERP row the document needs, under the caller's transaction with locked reads.
 /// Preview and Execute both call this, and Stamp hashes its result, so the two runs must resolve
 /// the same rows.
 /// </summary>
 internal async Task<DalberaState> State(AppErp.DalberaDocument d,DalberaOptions o,Dictionary<string,object?> p,SqlTransaction tx,CancellationToken ct)
 {
  var(customer,branch)=await Customer(d.Customer,tx,ct);
  var sales=await Sales(d,p,tx,ct);
  var project=d.Mode<2?await Code("ProjeKodlari","Kodu",S(p,"ProjeKodu"),tx,ct):null;
  Dictionary<string,object?>? existing;
  // Orders match on BelgeNo; an empty number matches an order whose BelgeNo is NULL.
  if(d.Mode==0)existing=await One("SELECT TOP(1) * FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=2 AND (BelgeNo=@number OR (@number=N'' AND BelgeNo IS NULL)) ORDER BY SiparisId",tx,ct,("@company",context.Company),("@number",d.Number));
  else if(d.Mode==1)
   {
    existing=null;
    // Tries the trimmed DocumentNo, then the trimmed Number, against both No and BelgeNo, and the
    // first hit wins; both blank leaves existing null.
    foreach(var number in new[]{d.Order!.DocumentNo,d.Number}.Where(n=>!string.IsNullOrWhiteSpace(n)).Select(n=>n.Trim()))
    {
     existing=await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=8 AND (No=@number OR BelgeNo=@number) ORDER BY BelgeId",tx,ct,("@company",context.Company),("@number",number));
     if(existing!=null)break;
    }
   }
  else
  {
   existing=await One("SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND "+MobileCollectionCompany.Predicate("f","@company","dbo."),tx,ct,("@company",context.Company),("@reference",d.Reference));
   // SirketKodu is read through FOR JSON, so rows read as company-less even where the column does
   // not exist. Such a row whose customer code belongs to another company cannot be placed and
   // gives 409.
   var unknown=await Rows("SELECT f.ID FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND NULLIF(JSON_VALUE((SELECT f.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu'),N'') IS NULL AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.Kodu=f.CARIKOD AND c.SirketKodu<>@company)",tx,ct,("@company",context.Company),("@reference",d.Reference));
   if(unknown.Count>0)throw new AppErp.CardRuleException("Eski Dalbera tahsilatının şirketi kesinleştirilemiyor.",409);
   // The customer of an existing collection must resolve in this company and pass Demand,
   // otherwise access is denied.
   if(existing!=null && (await Code("Cariler","Kodu",S(existing,"CARIKOD"),tx,ct))==null)throw new ErpAccessDeniedException();
  }
  Demand(existing);
  // For orders and invoices, the existing record's customer is loaded by id and checked with the
  // customer rules.
  if(existing!=null&&d.Mode<2&&N(existing,"CariId")>0)
  {var locked=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",tx,ct,("@company",context.Company),("@id",N(existing,"CariId")))??throw new ErpAccessDeniedException();Demand(locked,true);}
  var materials=new List<Dictionary<string,object?>>();var warehouses=new List<Dictionary<string,object?>>();var payments=new List<Dictionary<string,object?>>();
  // Material lookup order is ERP code, manufacturer code, product code, then custom code 2 as
  // barcode. Warehouse order is integration code, warehouse code, then the default DepoKodu.
  // Unresolved entries stay null so Execute can report them per line.
  foreach(var line in d.Order?.Items??new())
  {if(line is null)throw new AppErp.CardRuleException("Dalbera servisinde boş malzeme satırı var.",502);var material=await Code("Malzemeler","Kodu",line.ProductERPCode??"",tx,ct)??await Code("Malzemeler","UreticiKodu",line.ProductCode??"",tx,ct)??await Code("Malzemeler","Kodu",line.ProductCode??"",tx,ct)??await Code("Malzemeler","EticaretBarkod1",line.ProductCustomCode2??"",tx,ct);materials.Add(material!);warehouses.Add((await Code("MalzemeAmbarlari","EntegrasyonKodu",line.WarehouseERPCode??"",tx,ct)??await Code("MalzemeAmbarlari","AmbarKodu",line.WarehouseCode??"",tx,ct)??await Code("MalzemeAmbarlari","AmbarKodu",S(p,"DepoKodu"),tx,ct))!);
   // Payment types are looked up only for orders. Other modes add null so the list stays aligned
   // with materials.
   payments.Add((d.Mode==0?await Code("OdemeTipleri","OdemeKodu",S(materials[^1],"OdemeKodu").Trim(),tx,ct):null)!);
  }
  var collectionCustomers=new List<Dictionary<string,object?>>();var accounts=new List<Dictionary<string,object?>>();
  // Credit mode resolves a customer and a POS account for each non-null item; cash mode adds one
  // entry with the header customer and the safe.
  if(d.Mode==2)foreach(var item in d.Credit?.Items??new()){if(item is null)continue;collectionCustomers.Add((await Customer(AppErp.DalberaRules.First(item.CurrentAccountERPCode,item.CurrentAccountCustomCode4,item.CurrentAccountCode),tx,ct)).customer!);accounts.Add((await Account(d,o,sales,p,item,tx,ct))!);}
  else if(d.Mode==3){collectionCustomers.Add(customer!);accounts.Add((await Account(d,o,sales,p,null,tx,ct))!);}
  return new(customer,branch,sales,project,existing,materials,warehouses,payments,collectionCustomers,accounts);
 }
 /// <summary>
 /// Saves an order through the order service's import path. The callback then runs inside the same
 /// transaction with the new id to set the due date and per-line warehouses.
 /// </summary>
 private async Task<int> SaveOrder(AppErp.DalberaDocument d,DalberaOptions o,DalberaState state,List<AppErp.InvoiceLineInput> invoiceLines,List<int> warehouses,OrderEditorService orders,SqlTransaction tx,CancellationToken ct)
 {
  // The import context must belong to the current company, company id and user; any mismatch
  // denies access.
  var authority=await orders.ImportContext("98-014-12",ct,"Ekle");if(authority.Company!=context.Company||authority.CompanyId!=context.CompanyId||authority.UserId!=context.UserId)throw new ErpAccessDeniedException();
  var numbers=await ErpNumbering.Read(db,tx,new(context.Company,context.UserId,o.Department,5,2),ct,true);
  // Uses the first standard numbering template that has a non-empty preview number.
  var useNumber=numbers.FirstOrDefault(n=>n.Mode=="standard"&&n.Preview!="")??throw new AppErp.CardRuleException("Geçerli standart sipariş numara şablonu tanımlayın.",409);
  var payments=new List<int>();
  for(int i=0;i<state.Materials.Count;i++)
  {
   var selected=state.Payments[i];string code=S(state.Materials[i],"OdemeKodu");
   // A numeric payment code with no matching row gets a payment type created, with Gun equal to
   // the code, for example "30" gives 30 days, and the creation is logged. A non-numeric code with
   // no match gives ID 0.
   if(selected==null&&int.TryParse(code,out int days))
   {
    selected=await Code("OdemeTipleri","OdemeKodu",code,tx,ct);
    if(selected==null)
    {var paymentId=await Write("OdemeTipleri","ID",0,new Dictionary<string,object?>{["SirketKodu"]=context.Company,["OdemeKodu"]=code,["Aciklama"]="Oto Vade Tanım "+code,["Gun"]=days,["Taksitli"]=false,["TaksitSayisi"]=0,["TaksitAraligiTuru"]=0,["TaksitAraligiDeger"]=0},tx,ct);await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,0,0,paymentId,"Dalbera ödeme planı aktarımı",true,ct);selected=new Dictionary<string,object?>{["ID"]=paymentId};}
   }
   payments.Add((int)N(selected,"ID"));
  }
  var lines=invoiceLines.Select((l,i)=>new AppErp.OrderLineInput(l.MaterialId,l.Unit,1,1m,l.Quantity,l.Price,l.Vat,l.Discounts,l.Description,0m,0m,"",0,0,payments[i],"",false,OrderSaveStore.MaterialVersion(state.Materials[i]),0,null,new AppErp.InvoiceCurrency(1,1m),"local",null,null,null,null,false,null,false,null,null,null,0,"")).ToArray();
  var due=d.Order!.DueDate??d.Date;bool planned=false;int planDays=0;
  // The due date uses the largest day count over lines with a payment code, taken from the
  // looked-up row's Gun or else from the numeric code. Codes "30" and "45" give the document date
  // plus 45 days.
  for(int i=0;i<state.Materials.Count;i++){var raw=S(state.Materials[i],"OdemeKodu").Trim();if(raw=="")continue;planned=true;var selectedPayment=state.Payments[i];int planDay=selectedPayment?.GetValueOrDefault("Gun") is not null?(int)N(selectedPayment,"Gun"):int.TryParse(raw,out var legacyDays)?legacyDays:0;planDays=Math.Max(planDays,planDay);}
  // With no payment codes at all, the due date stays at Order.DueDate, or the document date when
  // that is null.
  if(planned)due=d.Date.Date.AddDays(planDays);
  var receipt=await orders.SaveImported("98-014-12",new AppErp.OrderSaveInput(Guid.NewGuid(),authority.Scope,"sales",useNumber.Preview,d.Date,d.Date,(int)N(state.Customer,"CariId"),o.Department,warehouses[^1],(int)N(state.Sales,"PlasiyerId"),d.Number,d.Reference,"",d.Description,"",false,lines,false,useNumber.Mode,useNumber.Id,(int)N(state.Branch,"CariSubeId"),false,null,0,"",0,"",null,0,new AppErp.InvoiceCurrency(1,1m),false,null,null,null,null),authority,db,tx,async(t,id)=>
  {
   await Write("Siparisler","SiparisId",id,new Dictionary<string,object?>{["Vade"]=due},t,ct);
   var details=await Rows("SELECT ID FROM dbo.SiparisDetaylari WHERE SiparisId=@id ORDER BY ID",t,ct,("@id",id));
   // The saved detail rows, in ID order, must match the lines one for one, or the whole save
   // fails.
   if(details.Count!=warehouses.Count)throw new AppErp.CardRuleException("Sipariş kalem eşlemesi değişti.",409);
   for(int i=0;i<details.Count;i++)
   {
    var f=new Dictionary<string,object?>{["AmbarKodu"]=S(state.Warehouses[i],"AmbarKodu")};
    if(authority.CompanyOptions.GetValueOrDefault("EfaturaKismiIstisnaOtoYapilsin") is true
      || authority.CompanyOptions.GetValueOrDefault("EfaturaTamIstisnaOtoYapilsin") is true)
    {
     // When either exemption option is on, a line whose first discount is at least 100 gets
     // exemption code "250".
     if(lines[i].Discounts[0]>=100m)f["KdvMuafiyetKodu"]="250";
    }
    await Write("SiparisDetaylari","ID",(int)N(details[i],"ID"),f,t,ct);
   }
  },ct,true);
  return receipt.Id;
 }
 /// <summary>
 /// A code not found as a customer is tried as a branch code. A found branch whose owning customer
 /// is not in this company denies access.
 /// </summary>
 private async Task<(Dictionary<string,object?>? customer,Dictionary<string,object?>? branch)> Customer(string code,SqlTransaction tx,CancellationToken ct)
 {var customer=await Code("Cariler","Kodu",code,tx,ct);Dictionary<string,object?>? branch=null;if(customer==null){branch=await Code("CariSube","Kodu",code,tx,ct);if(branch!=null){customer=await One("SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",tx,ct,("@company",context.Company),("@id",N(branch,"CariId")))??throw new ErpAccessDeniedException();Demand(customer,true);}}return(customer,branch);}
 /// <summary>
 /// Orders and invoices use StaffCustom when it is non-blank, otherwise StaffErp, with one lookup.
 /// </summary>
 private async Task<Dictionary<string,object?>?> Sales(AppErp.DalberaDocument d,Dictionary<string,object?> p,SqlTransaction tx,CancellationToken ct)
 {if(d.Mode<2)return await Code("Plasiyer","Kodu",!string.IsNullOrWhiteSpace(d.StaffCustom)?d.StaffCustom:d.StaffErp,tx,ct);
  // Collections try in order: custom code, ERP code, StaffUser as email, StaffUser as mapping
  // code, then the DistKodu from the settings.
  return await Code("Plasiyer","Kodu",d.StaffCustom.Trim(),tx,ct)??await Code("Plasiyer","Kodu",d.StaffErp.Trim(),tx,ct)??await Code("Plasiyer","Email",d.StaffUser.Trim(),tx,ct)??await Code("Plasiyer","EslemeKodu",d.StaffUser.Trim(),tx,ct)??await Code("Plasiyer","Kodu",S(p,"DistKodu").Trim(),tx,ct);}
 /// <summary>
 /// Defined returns null for a blank code; otherwise it returns the table row, or a stub holding
 /// only the code when no row exists, so a configured code is still used.
 /// </summary>
 private async Task<Dictionary<string,object?>?> Account(AppErp.DalberaDocument d,DalberaOptions o,Dictionary<string,object?>? sales,Dictionary<string,object?> p,AppErp.DalbeRaCurrAccItem? item,SqlTransaction tx,CancellationToken ct)
 {async Task<Dictionary<string,object?>?> Defined(string table,string field,string code){code=code.Trim();if(code=="")return null;return await Code(table,field,code,tx,ct)??new Dictionary<string,object?>{[field]=code};}
  // Cash uses the salesperson's default safe when DefaultCash is set and the safe is non-empty.
  // Otherwise it tries the ERP safe code, then the safe code, then KategoriKodu from the settings.
  if(d.Mode==3){var pr=o.DefaultCash?S(sales,"OnTanimliKasa"):"";return pr!=""?await Defined("KasaKartlari","KasaKodu",pr):await Code("KasaKartlari","KasaKodu",(d.Cash?.SafeDepositERPCode??"").Trim(),tx,ct)??await Code("KasaKartlari","KasaKodu",(d.Cash?.SafeDepositCode??"").Trim(),tx,ct)??await Defined("KasaKartlari","KasaKodu",S(p,"KategoriKodu"));}
  // Credit uses the salesperson's default POS when DefaultPos is set. Otherwise it tries the plan
  // code, then the plan name, then BankaKodu from the settings; other modes get null.
  if(d.Mode!=2)return null;var pos=o.DefaultPos?S(sales,"OnTanimliPos"):"";return pos!=""?await Defined("VisaPoslar","Kodu",pos):await Code("VisaPoslar","Kodu",(item?.PaymentPlanCode??"").Trim(),tx,ct)??await Code("VisaPoslar","Adi",(item?.PaymentPlanName??"").Trim(),tx,ct)??await Defined("VisaPoslar","Kodu",S(p,"BankaKodu"));}
}
