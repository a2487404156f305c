/*
 * Computes and posts foreign-exchange difference vouchers for one company's cash cards, bank
 * accounts and collected cheques or notes, limited to the user's access rights. Calculate and
 * CalculateCheque read a snapshot inside a serializable transaction and return rows together with
 * a scope string and a version hash. Save and SaveCheque expect that same scope and version back.
 * They re-read the snapshot under locks and reject the request with 409 if anything changed. All
 * reads go through Rows, which binds @company, and all writes go through Write, which checks the
 * table schema first; each save commits once, so an exception before commit leaves nothing
 * written.
 */
using System.Globalization;
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// The mode string selects the family: "cash" uses cash cards and cash vouchers, and any other
/// value uses bank accounts and bank movements in Read and Save. The cheque methods see the mode
/// only through Scope.
/// </summary>
internal sealed class FinanceExchangeDifferenceStore(SqlConnection connection,BankContext context,int timeout,string mode)
{
 private SqlConnection cn=connection; private BankContext user=context; private int timeoutSeconds=timeout; private string kind=mode;
 private bool Cash=>kind=="cash";
 /// <summary>
 /// Module id that Save passes to date locking, numbering and the business log: 4 for cash, 7 for
 /// bank, 2 for any other mode.
 /// </summary>
 private int Module=>Cash?4:kind=="bank"?7:2;
 /// <summary>
 /// Scope ties a calculation to user, company and mode; both save methods refuse input whose Scope
 /// differs, so a result computed under another login or mode cannot be posted.
 /// </summary>
 private string Scope=>$"{user.UserId}:{user.CompanyId}:{user.Company}:exchange:{kind}";
 /// <summary>
 /// The transaction only gives a consistent, locked read; committing releases the locks before the
 /// rows are shaped for the caller.
 /// </summary>
 internal async Task<object> Calculate(CustomerExchangeFilter filter,CancellationToken ct){await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var s=await Read(filter,tx,ct);await tx.CommitAsync(ct);return Result(s);}finally{await tx.DisposeAsync();}}
 internal async Task<object> CalculateCheque(ChequeExchangeFilter filter,CancellationToken ct){await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var s=await ReadCheque(filter,tx,ct);await tx.CommitAsync(ct);return new{scope=Scope,version=s.Version,rows=s.Items};}finally{await tx.DisposeAsync();}}
 /// <summary>
 /// gainCode and lossCode are ledger account codes, used only when the filter selects dekont
 /// posting.
 /// </summary>
 internal async Task<object> SaveCheque(ChequeExchangeSave input,string gainCode,string lossCode,CancellationToken ct){
  if(input.Scope!=Scope||!input.Confirmed)throw new CardRuleException("Kapsamı ve kayıt onayını yenileyin.",409);
  // Unlike Save, lines with both amounts zero pass this check; they are dropped later and counted
  // as skipped. Each document may appear only once.
  if(input.Lines is null||input.Lines.Length<1||input.Lines.Length>10000||input.Description is null||input.Description.Length>4000||input.Lines.Any(l=>l is null||l.Debit<0||l.Credit<0||(l.Debit>0&&l.Credit>0)||l.Description is null||l.Description.Length>4000||l.AccountingCode is null||l.AccountingCode.Length>100)||input.Lines.GroupBy(l=>l.DocumentId).Any(g=>g.Count()>1))throw new ArgumentException("Çek/senet kur farkı satırları geçersiz.");
  await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  try{
   var snapshot=await ReadCheque(input.Filter,tx,ct);
   // The version hashes every raw row read, so any change since CalculateCheque, even a new rate
   // row, forces a recalculation.
   if(snapshot.Version!=input.Version)throw new CardRuleException("Belge, hareket veya kurlar değişti. Yeniden hesaplayın.",409);
   var departments=await Departments(tx,ct);
   if(!departments.Any(r=>S(r,"code")==input.Department))throw new ErpAccessDeniedException();
   // A line may only name a document the snapshot offers to this user; anything else is treated as
   // an access violation.
   foreach(var line in input.Lines){if(!snapshot.Items.Any(r=>I(r,"documentId")==line.DocumentId))throw new ErpAccessDeniedException();}
   // Dekont mode writes DekontFisleri with module 38 and type 1; otherwise the voucher goes to
   // CariHareketFisleri with module 2 and type 85.
   var dekont=input.Filter.Dekont;var module=dekont? 38 : 2;var type=dekont? 1 : 85;await GuardDate(tx,module,input.Filter.Date,ct);
   // Outside dekont mode, a line whose document has no issuing customer (customerId 0) is silently
   // skipped, as are zero lines.
   var lines=input.Lines.Where(l=>(l.Debit>0||l.Credit>0)&&(dekont||I(snapshot.Items.Single(r=>I(r,"documentId")==l.DocumentId),"customerId")>0)).ToArray();
   if(lines.Length==0)throw new ArgumentException("Kaydedilecek geçerli satır bulunamadı.");
   // Ledger accounts are loaded only in dekont mode; the other path never calls Account.
   var accounts=dekont?await Rows(tx,"SELECT a.Id,a.Kod,a.Adi,CASE WHEN "+SqlCardCodeLookup.AccountingLeaf("a")+" THEN 1 ELSE 0 END Leaf FROM dbo.MuhasebeHesapPlani a WITH(HOLDLOCK) WHERE a.SirketKodu=@company ORDER BY a.Id",ct):new List<Dictionary<string,object?>>();
   // Codes are trimmed before matching and must name a leaf account; two accounts sharing a code
   // make SingleOrDefault throw.
   Dictionary<string,object?>Account(string code){code=code.Trim();var r=accounts.SingleOrDefault(a=>S(a,"Kod")==code);if(r is null||I(r,"Leaf")!=1)throw new CardRuleException("Muhasebe hesabı bulunamadı veya alt hesabı var: "+code,409);return r;}
   if(dekont&&input.Filter.UseFallback)Account(input.Filter.Fallback);
   // Every account is checked before anything is written, so a bad code fails the request before
   // any header exists.
   foreach(var l in lines)if(dekont){Account(l.Credit>0?lossCode:gainCode);Account((l.AccountingCode.Length>0?l.AccountingCode:input.Filter.UseFallback?input.Filter.Fallback:""));}
   // Dekont mode requires a template number, while the customer path replaces it below with
   // KURFARKI plus the new id.
   var number=await Number(tx,module,type,input.Department,ct);if(dekont&&string.IsNullOrWhiteSpace(number))throw new CardRuleException("Dekont fiş numarası alınamadı.",409);
   // UPDLOCK,HOLDLOCK keeps the probed number locked until commit, so a concurrent save checking
   // the same number waits instead of passing the check too.
   if(dekont&&(await Rows(tx,"SELECT Id FROM dbo.DekontFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no",ct,("@no",number))).Count>0)throw new CardRuleException("Dekont fiş numarası kullanılıyor.",409);
   // This local user is the creator label that gets written; the BankContext is still reached as
   // this.user.
   var now=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time");var user=this.user.UserName+" · Web App";
   // Tutar example: lines with debit 10 and credit 4 give 14 for a dekont (each line rounded, then
   // added) and |10 - 4| = 6 for a customer voucher.
   var values=new Dictionary<string,object?>{["Aciklama"]=input.Description,["BelgeNo"]="",["BolumKodu"]=input.Department,["Tutar"]=dekont?lines.Sum(l=>FinanceExchangeDifferenceRules.Round(l.Debit+l.Credit)):Math.Abs(lines.Sum(l=>l.Debit-l.Credit)),["Durumu"]=0,["No"]=number??"",["Ozelkod"]="Çek/Senet Kur Farkı",["SirketKodu"]=this.user.Company,["Tarih"]=input.Filter.Date,["Turu"]=type,["GizliBelge"]=false,["EklemeZamani"]=now,["EkleyenKullaniciAdiSoyadi"]=user,["EkleyenKullaniciId"]=this.user.UserId};
   if(dekont){values["Muhasebelesti"]=false;values["FaturaKaydi"]=false;}
   var table=dekont?"DekontFisleri":"CariHareketFisleri";
   int id=await Write(tx,table,dekont?"Id":"ID",0,values,ct);
   // The customer header has to be inserted first because its final number embeds the generated
   // id; a second write sets No, and every movement then uses finalNumber.
   var finalNumber=number;if(!dekont){finalNumber="KURFARKI"+id;await Write(tx,table,"ID",id,new Dictionary<string,object?>{["No"]=finalNumber},ct);}
   // Each ledger line carries currency type 1 and rate 1, so DovizTutar, Tutar and TryTutar all
   // equal the posted amount.
   async Task AccountLine(Dictionary<string,object?>account,decimal debit,decimal credit,string description)=>await Write(tx,"DekontHareketleri","Id",0,new Dictionary<string,object?>{["DekontId"]=id,["TurAdi"]="Muhasebe Hesabı",["KalemTuru"]=3,["MuhasebeHesapId"]=I(account,"Id"),["KalemId"]=I(account,"Id"),["KalemKodu"]=S(account,"Kod"),["KalemAciklamasi"]=S(account,"Adi"),["HareketBelgeId"]=id,["GizliBelge"]=false,["HareketModul"]=38,["Tarih"]=input.Filter.Date,["No"]=finalNumber,["Turu"]=1,["SirketKodu"]=this.user.Company,["BolumKodu"]=input.Department,["Aciklama"]=description,["Borc"]=debit,["Alacak"]=credit,["DovizTuru"]=1,["DovizKuru"]=1m,["DovizTutar"]=debit+credit,["Tutar"]=debit+credit,["TryTutar"]=debit+credit,["Vade"]=input.Filter.Date},ct);
   foreach(var line in lines){var item=snapshot.Items.Single(r=>I(r,"documentId")==line.DocumentId);
    // A credit line debits the loss account and credits the customer account. A debit line debits
    // the customer account and credits the gain account. A line that is positive before rounding
    // but zero after it aborts the whole save.
    if(dekont){var amount=FinanceExchangeDifferenceRules.Round(line.Debit+line.Credit);if(amount==0)throw new ArgumentException("Dekont satır tutarı kuruş hassasiyetinde sıfır.");var customerAccount=Account(line.AccountingCode.Length>0?line.AccountingCode:input.Filter.Fallback);var counter=Account(line.Credit>0?lossCode:gainCode);await AccountLine(line.Credit>0?counter:customerAccount,amount,0,line.Description);await AccountLine(line.Credit>0?customerAccount:counter,0,amount,line.Description);}
    else await Write(tx,"CariHareketleri","ID",0,new Dictionary<string,object?>{["CariId"]=I(item,"customerId"),["HareketBelgeId"]=id,["GizliBelge"]=false,["HareketModul"]=2,["KayitTarihi"]=now,["Tarih"]=input.Filter.Date,["No"]=finalNumber,["Turu"]=85,["SirketKodu"]=this.user.Company,["BolumKodu"]=input.Department,["Aciklama"]=line.Description,["Borc"]=line.Debit,["Alacak"]=line.Credit,["AcikTutar"]=line.Debit+line.Credit,["DovizTuru"]=I(item,"currencyId"),["DovizKuru"]=0m,["DovizTutar"]=0m,["BelgeOzelKodu"]="Çek/Senet Kur Farkı",["BelgeNo"]=finalNumber,["AmbarId"]=-1,["Tutar"]=line.Debit+line.Credit,["Vade"]=input.Filter.Date,["GirisCikisKodu"]=line.Debit>0?-1:1,["KaydedenKullanici"]=user},ct);
    // Setting KurFarkiHesaplandi removes the document from later ReadCheque results, which select
    // only unmarked rows; the collection rate comes from the snapshot.
    await Write(tx,input.Filter.Note?"Senetler":"Cekler","Id",line.DocumentId,new Dictionary<string,object?>{["TahsilatDovizKuru"]=item["collectionRate"],["KurFarkiHesaplandi"]=true},ct);}
   await ErpBusinessLog.Write(cn,tx,timeoutSeconds,this.user.Company,this.user.UserId,this.user.UserName,module,type,id,"Çek/Senet Kur Farkı · "+finalNumber,true,ct);
   // skipped counts the input lines dropped by the filter above, such as zero lines or documents
   // without a customer outside dekont mode.
   await tx.CommitAsync(ct);return new{documents=new[]{new{id,number=finalNumber,hidden=false,rows=lines.Length}},skipped=input.Lines.Length-lines.Length};
  }finally{await tx.DisposeAsync();}
 }
 /// <summary>
 /// Builds candidate rows from collected (Durumu 8) foreign-currency cheques or notes not yet
 /// processed, each with the difference between the rate taken and the collection rate.
 /// </summary>
 private async Task<ChequeSnapshot> ReadCheque(ChequeExchangeFilter filter,SqlTransaction tx,CancellationToken ct)
 {
  // Only the date is checked through the customer rules; the other filter fields are passed blank.
  CustomerExchangeDifferenceRules.Validate(new CustomerExchangeFilter(filter.Date,"","",false,false,false,false));
  if(filter.Fallback is null||filter.Fallback.Length>100)throw new ArgumentException("Yedek hesap kodu geçersiz.");
  var table=filter.Note?"Senetler":"Cekler";
  // Documents outside the user's departments or authorization codes are dropped first; the
  // dictionary is keyed by document Id.
  var documents=(await Rows(tx,$"SELECT * FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tur=1 AND Durumu=8 AND DovizTuru>1 AND ISNULL(KurFarkiHesaplandi,0)=0 ORDER BY Id",ct))
   .Where(r=>Department(r.GetValueOrDefault("BolumKodu"))&&Code(r.GetValueOrDefault("YetkiKodu"))).ToDictionary(r=>I(r,"Id"));
  var customers=(await Rows(tx,"SELECT CariId,Kodu,Adi,MuhasebeKodu,YetkiKodu,Turu FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY CariId",ct))
   .ToDictionary(r=>I(r,"CariId"));
  // The history is sorted newest first, so FirstOrDefault below takes the latest movement into
  // status 8 as the collection date.
  var history=await Rows(tx,"SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND SonrakiDurumu=8 AND "+ChequeMovementSql.Predicate(filter.Note)+" ORDER BY Tarih DESC,Id DESC",ct);
  var currencies=await Rows(tx,"SELECT DovizTuru,MerkezBankasıKodu,KurDovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) ORDER BY DovizTuru",ct);
  var rates=await Rows(tx,"SELECT ID,DovizTuru,Tarih,AlisKuru,SatisKuru FROM dbo.DovizKurlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Tarih DESC,ID",ct);
  var lines=new List<Dictionary<string,object?>>();
  foreach(var document in documents.Values){
   customers.TryGetValue(I(document,"VerenCariId"),out var customer);
   // A known customer the user may not see, by authorization code or hidden customer type, hides
   // the document; a missing customer keeps it with customerId 0.
   if(customer is not null&&!(Code(customer["YetkiKodu"])&&(user.Access.Unrestricted||!user.Access.HiddenTypes.Contains((short)I(customer,"Turu")))))continue;
   var movement=history.Where(r=>I(r,"CekSenetId")==I(document,"Id")).ToArray();
   // A single movement in a department outside the user's rights excludes the whole document.
   if(movement.Any(r=>!Department(r.GetValueOrDefault("BolumKodu"))))continue;
   var h=movement.FirstOrDefault();
   var date=h?.GetValueOrDefault("Tarih") is DateTime d ? d.Date : filter.Date.Date;
   // When no rate is stored, it is derived from the local amount: Tutar 3200 over DovizTutari 100
   // gives a rate of 32.
   decimal amount=N(document,"DovizTutari"),rate=N(document,"DovizKuru");if(rate<=0&&amount!=0)rate=N(document,"Tutar")/amount;
   if(rate<=0||amount<=0)continue;
   // The collection rate is resolved for the document currency on the collection date, using the
   // filter's Buying flag. A result that is not positive skips the document.
   int currency=I(document,"DovizTuru");var collection=FinanceExchangeRates.Resolve(currency,date,filter.Buying,currencies,rates);
   if(collection<=0)continue;
   var pair=FinanceExchangeDifferenceRules.Cheque(amount,rate,collection);
   if(pair.Borc==0&&pair.Alacak==0)continue;
   // First throws if the document's currency is missing from the currency table.
   var meta=currencies.First(r=>I(r,"DovizTuru")==currency);
   var culture=CultureInfo.GetCultureInfo("tr-TR");
   // Amounts go out as invariant strings, while the description uses Turkish number formatting.
   // collectionRate is kept so SaveCheque can store it on the document.
   lines.Add(new Dictionary<string,object?>{["documentId"]=I(document,"Id"),["customerId"]=customer is null?0:I(customer,"CariId"),["currencyId"]=currency,["hidden"]=document.GetValueOrDefault("GizliBelge"),["Kodu"]=customer is null?"":S(customer,"Kodu"),["Adi"]=customer is null?"Cari bulunamadı. Veren cari dolu olmalı.":S(customer,"Adi"),["BelgeNo"]=S(document,"No"),["BelgeTipiYazi"]=filter.Note?"Senet":"Çek",["Durum"]="Tahsil Edildi",["GizliBelgeDurumu"]=document.GetValueOrDefault("GizliBelge") switch{bool isHidden=>isHidden?"Gizli":"Normal",_=>"Ortak"},["DovizTuruYazi"]=S(meta,"MerkezBankasıKodu"),["Borc"]=pair.Borc.ToString(CultureInfo.InvariantCulture),["Alacak"]=pair.Alacak.ToString(CultureInfo.InvariantCulture),["MuhasebeKodu"]=customer is null?"":S(customer,"MuhasebeKodu"),["collectionRate"]=collection,["KalemAciklama"]=S(document,"No")+" No'lu Müşteri "+(filter.Note?"Senedi":"Çeki")+" Tahsil Kur Farkı. Alındığı Kur: "+rate.ToString("N2",culture)+" Tahsil Kur: "+collection.ToString("N2",culture)+" Döviz Tutarı: "+amount.ToString("N2",culture)+" "+S(meta,"MerkezBankasıKodu")});
  }
  // The version covers the raw documents, customers, history, currencies and rates, not only the
  // output rows, so a change that affects no line still changes it.
  return new(CompanyCreditCardStore.Version(new{Scope,filter,documents,customers,history,currencies,rates}),lines,documents);
 }
 private async Task<List<Dictionary<string,object?>>> Rows(SqlTransaction tx,string sql,CancellationToken ct,params(string,object?)[] args)=>await SqlRowReader.Read(cn,tx,sql,timeoutSeconds,ct,args.Prepend(("@company",user.Company)).ToArray());
 /// <summary>
 /// Departments the user may post to; both save methods require the chosen department to be in this
 /// list.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Departments(SqlTransaction tx,CancellationToken ct)=>(await Rows(tx,"SELECT BolumKodu code,Adi name FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY BolumKodu",ct)).Where(r=>Department(r["code"])).ToList();
 private async Task<Snapshot> Read(CustomerExchangeFilter filter,SqlTransaction tx,CancellationToken ct)
 {
  CustomerExchangeDifferenceRules.Validate(filter);
  // Bank calculation rejects the GroupCommon and SkipZeroTry options, which only the cash path
  // accepts.
  if(!Cash&&(filter.GroupCommon||filter.SkipZeroTry))throw new ArgumentException("Banka kur farkı bu hesaplama seçeneğini desteklemiyor.");
  var cardTable=Cash?"KasaKartlari":"BankaHesaplari";var code=Cash?"KasaKodu":"HesapKodu";var name=Cash?"Adi":"HesapAdi";
  // An empty From or To leaves that side of the code range open. The aliases give both card tables
  // the Kodu and Adi columns that Result reads.
  var cards=(await Rows(tx,$"SELECT *,{code} Kodu,{name} Adi FROM dbo.{cardTable} WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND (@from=N'' OR {code}>=@from) AND (@to=N'' OR {code}<=@to) ORDER BY ID",ct,("@from",filter.From),("@to",filter.To)))
   .Where(r=>Code(r["YetkiKodu"])&&Department(r["BolumKodu"])).ToDictionary(r=>I(r,"ID"));
  var hTable=Cash?"KasaFisleri":"BankaHareketleri";var cardKey=Cash?"KasaId":"BankaId";
  // Reads movements up to the filter date and keeps only those for cards that passed the access
  // filter.
  var movements=(await Rows(tx,"SELECT * FROM dbo."+hTable+" WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tarih<=@date ORDER BY ID",ct,("@date",filter.Date))).Where(r=>cards.ContainsKey(I(r,cardKey))).ToList();
  // A card with even one movement in a forbidden department is removed along with all its
  // movements, so no balance is built from only part of its history.
  var excluded=movements.Where(r=>!Department(r["BolumKodu"])).Select(r=>I(r,cardKey)).ToHashSet();foreach(var id in excluded)cards.Remove(id);movements.RemoveAll(r=>excluded.Contains(I(r,cardKey)));
  var currencies=await Rows(tx,"SELECT DovizTuru,MerkezBankasıKodu,KurDovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) ORDER BY DovizTuru",ct);
  // Only rates dated from two days before the filter date onward are loaded; they feed both the
  // resolver and the version hash.
  var rates=await Rows(tx,"SELECT ID,DovizTuru,Tarih,AlisKuru,SatisKuru FROM dbo.DovizKurlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tarih>=@since ORDER BY Tarih DESC,ID",ct,("@since",filter.Date.Date.AddDays(-2)));
  // Maps each currency id to its central bank code, taking the first row per id; the lambda below
  // falls back to the id as text.
  var codes=currencies.GroupBy(r=>I(r,"DovizTuru")).ToDictionary(g=>g.Key,g=>S(g.First(),"MerkezBankasıKodu"));
  // Each movement is tagged with its card's currency, while the movement's own DovizTuru is passed
  // separately as the last argument. All rates resolve on the filter date.
  var lines=FinanceExchangeDifferenceRules.Calculate(Cash,filter,movements.Select(r=>{int id=I(r,cardKey);int c=I(cards[I(r,cardKey)],"DovizTuru");decimal debit=N(r,"Borc"),credit=N(r,"Alacak"),amount=N(r,"DovizTutar"),rate=N(r,"DovizKuru"),commission=N(r,"Komisyon");int type=I(r,"Turu");decimal total=N(r,"Toplam");return new FinanceExchangeMovement(id,c,debit,credit,amount,rate,commission,type,total,r.GetValueOrDefault("KurFarkinaDonustu") is true,r["GizliBelge"] as bool?,r.GetValueOrDefault("DovizTuru") is null?null:I(r,"DovizTuru"));}),id=>FinanceExchangeRates.Resolve(id,filter.Date,filter.Buying,currencies,rates),id=>codes.GetValueOrDefault(id,id.ToString()));
  // Cards and codes stay in the snapshot so Result can label each line.
  return new(CompanyCreditCardStore.Version(new{Scope,filter,cards,movements,currencies,rates}),lines,cards,codes);
 }
 /// <summary>
 /// CustomerId on these lines is the cash or bank card id, used to look up Kodu and Adi. A null
 /// Hidden is shown as Ortak.
 /// </summary>
 private object Result(Snapshot s)=>new{scope=Scope,version=s.Version,rows=s.Lines.Select(l=>new Dictionary<string,object?>{["customerId"]=l.CustomerId,["currencyId"]=l.CurrencyId,["hidden"]=l.Hidden,["Kodu"]=s.Cards[l.CustomerId]["Kodu"],["Adi"]=s.Cards[l.CustomerId]["Adi"],["DovizTuruYazi"]=s.Codes[l.CurrencyId],["GizliBelgeDurumu"]=l.Hidden is null?"Ortak":l.Hidden.Value?"Gizli":"Normal",["Borc"]=l.Debit.ToString(CultureInfo.InvariantCulture),["Alacak"]=l.Credit.ToString(CultureInfo.InvariantCulture),["KalemAciklama"]=l.Description})};
 /// <summary>
 /// Any lock period covering the date, whether for this module or for module -1, blocks the save
 /// with 409.
 /// </summary>
 private async Task GuardDate(SqlTransaction tx,int module,DateTime date,CancellationToken ct){var rows=await Rows(tx,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date",ct,("@module",module),("@date",date));if(rows.Count>0)throw new CardRuleException("İşlem tarihi kilitli.",409);}
 /// <summary>
 /// An id of 0 means insert and is passed to the schema check as such; the writer returns the row
 /// key.
 /// </summary>
 private async Task<int>Write(SqlTransaction tx,string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct){SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,tx,table,timeoutSeconds,ct),values,id==0);return await SqlRecordWriter.Write(cn,tx,table,key,id,values,timeoutSeconds,ct);}
 /// <summary>
 /// Prefers the user's own standard template, then any standard one, and consumes it inside the
 /// transaction. Returns null when no template exists.
 /// </summary>
 private async Task<string?> Number(SqlTransaction tx,int module,int type,string department,CancellationToken ct)
 {
  var scope=new ErpNumberScope(user.Company,user.UserId,department,module,type);
  var templates=await ErpNumbering.Read(cn,tx,scope,ct,true);var template=templates.FirstOrDefault(n=>n.Mode=="standard"&&n.UserId==user.UserId)??templates.FirstOrDefault(n=>n.Mode=="standard");
  if(template is not null)await ErpNumbering.Consume(cn,tx,scope,"standard",template.Id,template.Preview,ct);
  return template?.Preview;
 }
 /// <summary>
 /// Posts cash or bank vouchers for confirmed calculation lines, after the same scope, version and
 /// access checks as SaveCheque.
 /// </summary>
 internal async Task<object> Save(CustomerExchangeSave input,CancellationToken ct)
 {
  if(input.Scope!=Scope||!input.Confirmed)throw new CardRuleException("Kapsamı ve kayıt onayını yenileyin.",409);
  // Every line must carry exactly one positive amount, and each card, currency and hidden key may
  // appear only once.
  if(input.Lines is null||input.Lines.Length<1||input.Lines.Length>10000||input.Description is null||input.Description.Length>4000||input.Lines.Any(l=>l is null||l.Debit<0||l.Credit<0||(l.Debit==0&&l.Credit==0)||(l.Debit>0&&l.Credit>0)||l.Description is null||l.Description.Length>4000)||
   input.Lines.GroupBy(l=>(l.CustomerId,l.CurrencyId,l.Hidden)).Any(g=>g.Count()>1))throw new ArgumentException("Kur farkı satırları geçersiz.");
  await using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  try
  {
   var snapshot=await Read(input.Filter,tx,ct);
   if(snapshot.Version!=input.Version)throw new CardRuleException("Hareketler, kartlar veya kurlar değişti. Yeniden hesaplayın.",409);
   var departments=await Departments(tx,ct);
   if(!departments.Any(r=>S(r,"code")==input.Department))throw new ErpAccessDeniedException();
   // Only the key is matched against the snapshot; the posted amounts come from the input lines.
   foreach(var line in input.Lines)if(!snapshot.Lines.Any(l=>l.CustomerId==line.CustomerId&&l.CurrencyId==line.CurrencyId&&l.Hidden==line.Hidden))throw new ErpAccessDeniedException();
   await GuardDate(tx,Module,input.Filter.Date,ct);
   var now=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time");
   var user=this.user.UserName+" · Web App";
   var created=new List<object>();
   // Cash gets one voucher per card and hidden state. Bank gets one voucher per hidden flag, with
   // null and false grouped together.
   foreach(var group in input.Lines.GroupBy(l=>Cash?$"{l.CustomerId}:{l.Hidden}":$"{l.Hidden==true}"))
   {
    var first=group.First();
    // The signed cash amount comes from the group's first line only: debit 0 and credit 12.5 give
    // -12.5 as Toplam.
    var cashTotal=FinanceExchangeDifferenceRules.Round(first.Debit-first.Credit);
    // A card lock date on or after the voucher date blocks posting to that cash card.
    if(Cash&&snapshot.Cards[first.CustomerId].GetValueOrDefault("KilitTarihi") is DateTime locked&&input.Filter.Date.Date<=locked.Date)throw new CardRuleException("Kasa geçmişi bu tarih için kilitli.",409);
    if(Cash&&cashTotal==0)throw new ArgumentException("Kasa kur farkı kuruş hassasiyetinde sıfır olamaz.");
    // The template number is written on insert and replaced right after by KURFARKI plus the id.
    var values=new Dictionary<string,object?>{["Aciklama"]=Cash?first.Description:input.Description,["BelgeNo"]="",["BolumKodu"]=input.Department,["Durumu"]=0,["No"]=await Number(tx,Module,85,input.Department,ct)??"",["Ozelkod"]="Kur Farkı",["SirketKodu"]=this.user.Company,["Tarih"]=input.Filter.Date,["Turu"]=85,["GizliBelge"]=Cash?first.Hidden:first.Hidden==true,["EklemeZamani"]=now,["EkleyenKullaniciAdiSoyadi"]=user,["EkleyenKullaniciId"]=this.user.UserId};
    // A cash voucher carries its amount in Toplam with zero Borc and Alacak. A bank voucher's
    // Tutar is the absolute net of its lines, and the direction stays on each movement.
    if(Cash){values["EkAciklama"]=input.Description;values["KasaId"]=first.CustomerId;values["Borc"]=0m;values["Alacak"]=0m;values["DovizToplami"]=0m;values["Toplam"]=cashTotal;values["DovizTuru"]=first.CurrencyId;values["DovizKuru"]=1m;}
    else values["Tutar"]=Math.Abs(group.Sum(l=>l.Debit-l.Credit));
    string table=Cash?"KasaFisleri":"BankaFisleri";
    int id=await Write(tx,table,"ID",0,values,ct);
    string number="KURFARKI"+id;await Write(tx,table,"ID",id,new Dictionary<string,object?>{["No"]=number},ct);
    // Each bank line becomes one movement linked to the voucher; GirisCikisKodu is -1 for a debit
    // and 1 for a credit.
    if(!Cash)foreach(var o in group)await Write(tx,"BankaHareketleri","ID",0,new Dictionary<string,object?>{["BankaId"]=o.CustomerId,["HareketBelgeId"]=id,["BankaFisId"]=id,["GizliBelge"]=o.Hidden,["HareketModul"]=7,["KayitTarihi"]=now,["Tarih"]=input.Filter.Date,["No"]=number,["Turu"]=85,["SirketKodu"]=this.user.Company,["BolumKodu"]=input.Department,["Aciklama"]=o.Description,["Borc"]=o.Debit,["Alacak"]=o.Credit,["DovizTuru"]=o.CurrencyId,["DovizKuru"]=0m,["DovizTutar"]=0m,["Tutar"]=o.Debit+o.Credit,["GirisCikisKodu"]=o.Debit>0?-1:1},ct);
    await ErpBusinessLog.Write(cn,tx,timeoutSeconds,this.user.Company,this.user.UserId,this.user.UserName,Module,85,id,(Cash?"Kasa":"Banka")+" Kur Farkı Fişi · "+number,true,ct);
    created.Add(new{id,number,hidden=first.Hidden,rows=group.Count()});
   }
   // The commit runs once, after all groups, so a failure in any group discards every voucher.
   await tx.CommitAsync(ct);return new{documents=created};
  }finally{await tx.DisposeAsync();}
 }
 /// <summary>
 /// Cards is keyed by card id, and Codes by currency id.
 /// </summary>
 internal sealed record Snapshot(string Version,CustomerExchangeLine[] Lines,Dictionary<int,Dictionary<string,object?>> Cards,Dictionary<int,string> Codes);
 private sealed record ChequeSnapshot(string Version,List<Dictionary<string,object?>> Items,Dictionary<int,Dictionary<string,object?>> Documents);
 /// <summary>
 /// An empty authorization code is visible to everyone; any other code must be in the user's set
 /// unless access is unrestricted.
 /// </summary>
 private bool Code(object? v)=>user.Access.Unrestricted||string.IsNullOrEmpty(Convert.ToString(v))||user.Access.Codes.Contains(Convert.ToString(v)!);
 /// <summary>
 /// Departments have no empty-value exemption: a null value converts to an empty string, which must
 /// then be in the set.
 /// </summary>
 private bool Department(object? v)=>user.Access.Unrestricted||user.Access.Departments.Contains(Convert.ToString(v)!);
 /// <summary>
 /// Missing keys and null values read as 0 here and in N, and as an empty string in S.
 /// </summary>
 private static int I(Dictionary<string,object?>r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
 private static decimal N(Dictionary<string,object?>r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0);
 private static string S(Dictionary<string,object?>r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
}
