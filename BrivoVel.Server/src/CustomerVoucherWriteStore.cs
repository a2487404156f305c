/*
 * Runs every voucher operation against one SqlConnection. A voucher is a header row in
 * CariHareketFisleri plus its CariHareketleri lines, with linked bank movements, credit-card
 * spending rows and installment rows. Each public entry point goes through Atomic, which puts a
 * serializable (or caller-supplied) transaction into the `transaction` field; Rows, Execute, Write
 * and the helper libraries all pick it up from there. Header and Graph load and lock the voucher
 * and enforce company, department, hidden-document and authorization-code rules. State and Version
 * hash that graph, so a later command can Check that nothing changed since the client opened it.
 * Posting flows from PostingLines to WriteAccounting to RoundAccounting, and unposting, saving and
 * deleting all reload and re-verify before they write.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;
using System.Globalization;
using System.Security.Cryptography;

namespace BrivoVel.Server;
/// <summary>
/// `transaction` is null between operations and is set only by Atomic or by the two linked-receipt
/// methods, which all reset it in a finally block. PostingLines turns a loaded header and its
/// movement rows into accounting lines. Most types produce two mirrored lines per movement, so each
/// movement's pair nets to zero, and Post depends on that. Type 90 is rejected before any lookup.
/// </summary>
internal sealed class CustomerVoucherWriteStore(SqlConnection connection,CustomerVoucherContext context,int timeout,Action verifySource){private readonly SqlConnection conn=connection;private readonly CustomerVoucherContext c=context;private readonly int sec=timeout;private readonly Action assert=verifySource;private SqlTransaction? transaction;private BankContext b=>c.Bank;private async Task<List<CustomerVoucherPostingLine>> PostingLines(Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,CancellationToken ct,bool allowMissing=false){var result=new List<CustomerVoucherPostingLine>();var type=I(header,"Turu");if(type==90)throw new ArgumentException("ERP kaynak cari fiş muhasebeleştirmesi devir fişinde muhasebe hareketi üretmiyor.");
 // With allowMissing false this is AccountingAccount, which requires a leaf account and throws
 // otherwise. With allowMissing true (used only by AccountingCodes) the plan is searched without
 // the leaf filter. When nothing matches, it returns a placeholder with Id 0 and the code that was
 // looked for, so the listing can show the gap instead of failing. An id above 0 selects by Id,
 // and id 0 selects by code.
 async Task<Dictionary<string,object?>> PostingAccount(int id,string code){if(!allowMissing)return await AccountingAccount(id,code,ct);var row=(await Rows("SELECT Id,Kod,Adi FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND ((@id>0 AND Id=@id) OR (@id=0 AND Kod=@code))",ct,("@company",b.Company),("@id",id),("@code",code))).SingleOrDefault();return row??new Dictionary<string,object?>{["Id"]=0,["Kod"]=code,["Adi"]="Hesap eksik"};}
 // The customer-side account comes from MuhasebeHesapId2 when set. Type 91 falls back to
 // MuhasebeHesapId, and otherwise id 0 makes the lookup use the customer's MuhasebeKodu. Type 91
 // emits a single line carrying the movement's own Borc/Alacak and no opposite, so it balances
 // only across the whole voucher. For types 2 and 11 the bank account comes from the POS or the
 // card, and its code from MuhasebeKoduVisa or MuhasebeKoduKredi. For example, type 2 with Tutar
 // 100 gives bank debit 100 and customer credit 100.
 foreach(var l in lines){var customer=await Customer(I(l,"CariId"),false,ct);var customerAccount=await PostingAccount(I(l,"MuhasebeHesapId2")>0?I(l,"MuhasebeHesapId2"):type==91?I(l,"MuhasebeHesapId"):0,S(customer,"MuhasebeKodu"));if(type==91){result.Add(L(l,customerAccount,null,N(l,"Borc"),N(l,"Alacak")));continue;}var amount=N(l,"Tutar");if(new[]{2,11}.Contains(type)){var bankId=type==2?I(await Pos(I(l,"PosId"),ct),"BankaHesapId"):I(await Card(I(l,"KrediKartId"),ct),"BankaHesapId");var account=await Account(bankId,ct);var bank=await PostingAccount(I(l,"MuhasebeHesapId"),type==2?S(account,"MuhasebeKoduVisa"):S(account,"MuhasebeKoduKredi"));result.Add(L(l,bank,customerAccount,type==2?amount:0,type==11?amount:0));result.Add(L(l,customerAccount,bank,type==11?amount:0,type==2?amount:0));continue;}
 // Types 6 and 16 take the counter account by Id, from IslemFisiMuhasebeHesapId first and
 // MuhasebeHesapId second, with an empty code. The remaining types always look it up by code: the
 // context's ProfitCode when the movement has a Borc above 0, otherwise LossCode.
 var opposite=await PostingAccount(type==6||type==16?I(l,"IslemFisiMuhasebeHesapId")>0?I(l,"IslemFisiMuhasebeHesapId"):I(l,"MuhasebeHesapId"):0,type==6||type==16?"":N(l,"Borc")>0?c.ProfitCode:c.LossCode);
 // The opposite line is debited for type 6 and credited for type 16. For other types it is debited
 // when the movement has an Alacak and credited when it has a Borc, so a movement with both at 0
 // yields zero lines. Example: Borc 50 and Tutar 50 give ProfitCode credit 50 and customer debit
 // 50.
 var debit=type==6||type==16?(type==6?amount:0):N(l,"Alacak")>0?amount:0;var credit=type==6||type==16?(type==16?amount:0):N(l,"Borc")>0?amount:0;
 // L copies the movement ID, account Id and code/name, the opposite Id (0 when there is none), and
 // the description, project and currency fields into a CustomerVoucherPostingLine. MovementId is
 // what Post groups by.
 result.Add(L(l,opposite,customerAccount,debit,credit));result.Add(L(l,customerAccount,opposite,credit,debit)); }return result;static CustomerVoucherPostingLine L(Dictionary<string,object?> line,Dictionary<string,object?> account,Dictionary<string,object?>? opposite,decimal debit,decimal credit)=>new(I(line,"ID"),I(account,"Id"),opposite is null?0:I(opposite,"Id"),S(account,"Kod"),S(account,"Adi"),debit,credit,S(line,"Aciklama"),I(line,"ProjeId"),I(line,"DovizTuru"),N(line,"DovizKuru"),N(line,"DovizTutar"));}
 /// <summary>
 /// This is a read-only listing for correcting account codes. Hidden vouchers are refused. The
 /// version hashes only State(g), which is what SaveAccountingCodes checks. `missing` returns the
 /// raw movement rows through Exact, so decimals arrive as invariant strings.
 /// </summary>
 internal Task<object> AccountingCodes(int id,CancellationToken ct)=>Atomic<object>(async()=>{var g=await Graph(id,ct);if(B(g.header,"GizliBelge"))throw new ArgumentException("Gizli belgelerde muhasebe kodları açılamaz.");return new{id,scope=c.Scope,version=Version(State(g)),lines=await PostingLines(g.header,g.lines,ct,true),missing=g.lines.Select(Exact)};},ct);
 /// <summary>
 /// The order of checks is version, date lock, not posted and not linked. Then the submitted rows
 /// must map one-to-one onto the movements: same count, distinct MovementIds, each belonging to
 /// this voucher. Every customer account must be a leaf. For types 2, 6, 11 and 16 the AccountId is
 /// validated and written to MuhasebeHesapId, and for 6 and 16 also to IslemFisiMuhasebeHesapId,
 /// which are the columns PostingLines reads. For other types AccountId is ignored.
 /// </summary>
 internal Task<int> SaveAccountingCodes(CustomerVoucherAccountingSave input,CancellationToken ct)=>Atomic(async()=>{var g=await Graph(input.Id,ct);if(B(g.header,"GizliBelge"))throw new ArgumentException("Gizli belgelerde muhasebe kodları değiştirilemez.");Check(input.Scope,input.Version,State(g));await GuardDate(Convert.ToDateTime(g.header["Tarih"]),ct);if(B(g.header,"Muhasebelesti")||I(g.header,"MuhasebeFisId")>0)throw new CardRuleException("Önce muhasebe kaydını geri alın.");if(input.Lines is null||input.Lines.Count!=g.lines.Count||input.Lines.Select(l=>l.MovementId).Distinct().Count()!=g.lines.Count||input.Lines.Any(l=>!g.lines.Any(r=>I(r,"ID")==l.MovementId)))throw new ArgumentException("Muhasebe kod satırları eksik veya fişe ait değil.");foreach(var l in input.Lines){await AccountingAccount(l.CustomerAccountId,"",ct);int t=I(g.header,"Turu");var q=new Dictionary<string,object?>{["MuhasebeHesapId2"]=l.CustomerAccountId};if(new[]{2,6,11,16}.Contains(t)){await AccountingAccount(l.AccountId,"",ct);q["MuhasebeHesapId"]=l.AccountId;if(new[]{6,16}.Contains(t))q["IslemFisiMuhasebeHesapId"]=l.AccountId;}await Write("CariHareketleri","ID",l.MovementId,q,ct);}await Log(input.Id,"Cari fiş muhasebe kodları düzeltildi",false,ct);return input.Id;},ct);
 /// <summary>
 /// This uses allowMissing false, so a missing or non-leaf account throws here rather than being
 /// listed. The version covers both the graph and the computed lines, so Post also rejects a change
 /// in the account plan that would alter the lines.
 /// </summary>
 internal Task<object> PostingPreview(int id,CancellationToken ct)=>Atomic<object>(async()=>{var g=await Graph(id,ct);var lines=await PostingLines(g.header,g.lines,ct);return new{id,scope=c.Scope,version=Version(new{state=State(g),lines}),lines};},ct);
 /// <summary>
 /// Lines are computed before Check because the version includes them. Dates are checked against
 /// the locks of module 2 and module 11. Type 91 becomes one group holding every line; other types
 /// get one group per movement. Each group must be non-empty and have debit minus credit equal to
 /// 0. For example, type 91 lines of debit 100, credit 60 and credit 40 form one balanced voucher.
 /// Only the last created id is stored in MuhasebeFisId, and AccountingRows finds the others
 /// through their detail references.
 /// </summary>
 internal Task<object> Post(CustomerVoucherCommand input,CancellationToken ct)=>Atomic<object>(async()=>{if(!input.Confirmed)throw new ArgumentException("Muhasebeleştirmeyi onaylayın.");var g=await Graph(input.Id,ct);var h=g.header;var lines=await PostingLines(h,g.lines,ct);Check(input.Scope,input.Version,new{state=State(g),lines});if(B(h,"Muhasebelesti")||I(h,"MuhasebeFisId")>0||(B(h,"GizliBelge")&&!c.HiddenAccounting)||I(h,"Durumu")!=0)throw new CardRuleException("İptal/gizli/zaten muhasebeleşmiş fiş işlenemez.");await GuardDate(Convert.ToDateTime(h["Tarih"]),ct,2);await GuardDate(Convert.ToDateTime(h["Tarih"]),ct,11);var groups=I(h,"Turu")==91?[lines]:lines.GroupBy(l=>l.MovementId).Select(d=>d.ToList()).ToList();var ids=new List<int>();foreach(var group in groups){if(group.Count==0||group.Sum(l=>l.Debit-l.Credit)!=0)throw new CardRuleException("Muhasebe fişi dengeli değil.");ids.Add(await WriteAccounting(h,group,ct));}if(ids.Count==0)throw new ArgumentException("Muhasebeleştirilecek satır yok.");await Write("CariHareketFisleri","ID",input.Id,new(){["Muhasebelesti"]=true,["MuhasebeFisId"]=ids[^1]},ct);await Log(input.Id,"Cari fiş muhasebeleştirildi",false,ct);return new{ids};},ct);
 /// <summary>
 /// The number comes from the first numbering option with a preview, and it is consumed before the
 /// header insert. A locked lookup then rejects a voucher number that is already used. With
 /// rounding method 1, each debit and credit is rounded to 2 places with banker's rounding, while
 /// Tutar keeps the unrounded sum. Example: debit 0.015 becomes 0.02, and credits 0.005 and 0.01
 /// become 0.00 and 0.01, leaving a 0.01 difference for RoundAccounting. Any remaining imbalance
 /// throws, so Atomic never commits.
 /// </summary>
 private async Task<int> WriteAccounting(Dictionary<string,object?> h,List<CustomerVoucherPostingLine> items,CancellationToken ct){if(c.AccountingRound&&c.RoundMethod==1&&string.IsNullOrWhiteSpace(c.RoundDebitCode))throw new ArgumentException("Şirketin muhasebe yuvarlama fark hesabı tanımlanmamış.");var department=S(h,"BolumKodu");var numbers=await ErpNumbering.Read(conn,transaction,new ErpNumberScope(b.Company,b.UserId,department,11,1),ct,true);var number=numbers.FirstOrDefault(n=>n.Preview!="")??throw new CardRuleException("Muhasebe fişi numara şablonu tanımlayın.");await ErpNumbering.Consume(conn,transaction,new ErpNumberScope(b.Company,b.UserId,department,11,1),number.Mode,number.Id,number.Preview,ct);var exists=await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND Turu=1",ct,("@company",b.Company),("@number",number.Preview));if(exists.Count>0)throw new CardRuleException("Muhasebe fişi numarası kullanılıyor.");var now=DateTime.Now;var actor=b.UserName+" · Web App";var description=$"{S(h,"No")},Cari Hareket Fişi,{S(h,"Aciklama")}";if(description.Length>500)description=description[..500];var id=await Write("MuhasebeFisleri","Id",0,new(){{"No",number.Preview},{"Turu",(short)1},{"SirketKodu",b.Company},{"BolumKodu",department},{"Tarih",h["Tarih"]},{"Aciklama",description},{"Aciklama2",S(h,"Aciklama")},{"Aciklama3","Cari Hareket Fişi"},{"Aciklama4",S(h,"No")},{"Aciklama5",S(h,"BelgeNo")},{"FormBaBs",false},{"EdefterBelgeNo",S(h,"No")},{"EdefterBelgeTarihi",h["Tarih"]},{"EDefterBelgeTuru",6},{"EDefterBelgeTuruYazi","Makbuz"},{"EdefterBelgeYok",false},{"EdefterOdemeKaydiDegil",false},{"EdefterOdemeTuru",2},{"EdefterOdemeTuruYazi","Cari Vadeli"},{"GizliBelge",h.GetValueOrDefault("GizliBelge")},{"Kaydeden",actor},{"KayitTarihi",now},{"EkleyenKullaniciId",b.UserId},{"EkleyenKullaniciAdiSoyadi",actor},{"EklemeZamani",now},{"AsilBelgeKaydedenKullanici",h.GetValueOrDefault("EkleyenKullaniciAdiSoyadi")??actor},{"AsilBelgeKayitTarihi",h.GetValueOrDefault("EklemeZamani")??now},{"AsilBelgeDuzeltenKullanici",h.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi")??h.GetValueOrDefault("EkleyenKullaniciAdiSoyadi")??actor},{"AsilBelgeDuzeltmeTarihi",h.GetValueOrDefault("DuzeltmeZamani")??h.GetValueOrDefault("EklemeZamani")},{"BelgeNo",""},{"DefterCekildi",false},{"Durumu",(short)0},{"KaynakTuru",2},{"Ozelkod",""},{"YevmiyeNo",-1},{"Tutar",items.Sum(l=>l.Debit)}},ct,true);foreach(var l in items){var m=c.AccountingRound&&c.RoundMethod==1?Math.Round(l.Debit,2,MidpointRounding.ToEven):l.Debit;var cr=c.AccountingRound&&c.RoundMethod==1?Math.Round(l.Credit,2,MidpointRounding.ToEven):l.Credit;await Write("MuhasebeFisDetaylari","Id",0,new(){{"FisId",id},{"HesapId",l.AccountId},{"KarsiHesap",l.OppositeId},{"Borc",m},{"Alacak",cr},{"Tutar",l.Debit+l.Credit},{"GirisCikisKodu",(short)(l.Debit>0?-1:1)},{"Aciklama",l.Description},{"Durumu",(short)0},{"BolumKodu",department},{"GizliBelge",h.GetValueOrDefault("GizliBelge")},{"KayitTarihi",now},{"KaynakBelgeReferans",I(h,"ID")},{"KaynakBelgeTuru",2},{"KayıtEden",actor},{"MasrafMerkeziId",0},{"ProjeKoduId",l.ProjectId},{"SirketKodu",b.Company},{"Tarih",h["Tarih"]},{"Turu",(short)1},{"DovizTuru",(short)l.CurrencyId},{"DovizKuru",l.Rate},{"DovizTutari",l.ForeignAmount}},ct,true);}await RoundAccounting(id,h,ct);var rows=await Rows("SELECT SUM(Borc)-SUM(Alacak) Difference FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id",ct,("@id",id));if(N(rows.Single(),"Difference")!=0)throw new CardRuleException("SQL hassasiyeti/yuvarlama dengeli muhasebe kaydı üretmedi. İşlem bütünüyle geri alındı.");await ErpBusinessLog.Write(conn,transaction,sec,b.Company,b.UserId,b.UserName,11,1,id,"Cari fişten muhasebe fişi",true,ct);return id;}
 /// <summary>
 /// This finds the accounting vouchers tied to the voucher. A voucher matches either by the
 /// header's MuhasebeFisId or by having detail rows with source type 2 that reference this voucher
 /// ID on the same calendar date, which is what WriteAccounting writes. DISTINCT collapses the
 /// one-row-per-detail join. UPDLOCK/HOLDLOCK keeps the set stable until the transaction ends.
 /// </summary>
 private async Task<List<Dictionary<string,object?>>> AccountingRows(Dictionary<string,object?> h,CancellationToken ct)=>await Rows("SELECT DISTINCT f.* FROM dbo.MuhasebeFisleri f WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK) ON d.FisId=f.Id WHERE f.SirketKodu=@company AND (f.Id=@linked OR f.KaynakTuru=2 AND CONVERT(date,f.Tarih)=CONVERT(date,@date) AND d.KaynakBelgeReferans=@id AND d.KaynakBelgeTuru=2) ORDER BY f.Id",ct,("@company",b.Company),("@linked",I(h,"MuhasebeFisId")),("@date",h["Tarih"]),("@id",I(h,"ID")));
 /// <summary>
 /// Only Header is loaded here, not Graph, so the movement-level checks are skipped. Only id and
 /// number are returned.
 /// </summary>
 internal Task<object> Related(int id,CancellationToken ct)=>Atomic<object>(async()=>{var h=await Header(id,ct);var related=(await AccountingRows(h,ct)).Select(r=>new{id=I(r,"Id"),no=S(r,"No")});return new{related};},ct);
 /// <summary>
 /// The version is built from the same three parts Unpost hashes (graph, accounting headers, their
 /// details in Id order), so any change to a linked accounting detail invalidates the preview.
 /// </summary>
 internal Task<object> UnpostPreview(int id,CancellationToken ct)=>Atomic<object>(async()=>{var g=await Graph(id,ct);var accounting=await AccountingRows(g.header,ct);var details=new List<Dictionary<string,object?>>();foreach(var f in accounting)details.AddRange(await Rows("SELECT * FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE FisId=@id ORDER BY Id",ct,("@id",I(f,"Id"))));return new{id,scope=c.Scope,version=Version(new{state=State(g),accounting,details}),accountingCount=accounting.Count};},ct);
 /// <summary>
 /// Only the module 2 date lock is checked here. If no accounting voucher is found, the command
 /// refuses and points to Mark, because a header flagged as posted without any linked voucher can
 /// only be cleared by toggling.
 /// </summary>
 internal Task<int> Unpost(CustomerVoucherCommand input,AccountingVoucherContext accountingContext,Action verifyAccounting,CancellationToken ct)=>Atomic(async()=>{if(!input.Confirmed)throw new ArgumentException("Bağlı muhasebe fişlerini silmeyi onaylayın.");var g=await Graph(input.Id,ct);await GuardDate(Convert.ToDateTime(g.header["Tarih"]),ct);var accounting=await AccountingRows(g.header,ct);var details=new List<Dictionary<string,object?>>();foreach(var f in accounting)details.AddRange(await Rows("SELECT * FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE FisId=@id ORDER BY Id",ct,("@id",I(f,"Id"))));Check(input.Scope,input.Version,new{state=State(g),accounting,details});if(accounting.Count==0)throw new CardRuleException("Bağlı muhasebe fişi bulunamadı. Yalnız işaretli kayıt için işaret kaldırma komutunu kullanın.");
// Each accounting voucher is deleted through AccountingVoucherStore with this transaction passed
// in, so the deletions and the header reset below commit or roll back together.
foreach(var row in accounting){await new AccountingVoucherStore(conn,accountingContext,sec,verifyAccounting).DeleteCustomerSource(I(row,"Id"),input.Id,transaction,ct);}await Write("CariHareketFisleri","ID",input.Id,new(){["Muhasebelesti"]=false,["MuhasebeFisId"]=0},ct);await Log(input.Id,"Cari fiş muhasebe kayıtları geri alındı",false,ct);return input.Id;},ct);
 /// <summary>
 /// The flag is toggled only while no accounting voucher is linked, and hidden vouchers are
 /// refused. MuhasebeFisId is not touched, so the header can be flagged as posted without any
 /// linked voucher.
 /// </summary>
 internal Task<int> Mark(CustomerVoucherCommand input,CancellationToken ct)=>Atomic(async()=>{if(!input.Confirmed)throw new ArgumentException("Muhasebe işaretini değiştirmeyi onaylayın.");var g=await Graph(input.Id,ct);Check(input.Scope,input.Version,State(g));await GuardDate(Convert.ToDateTime(g.header["Tarih"]),ct);var accounting=await AccountingRows(g.header,ct);if(accounting.Count>0)throw new CardRuleException("Bağlı muhasebe fişi varken işaret değiştirilemez; geri alma komutunu kullanın.");if(B(g.header,"GizliBelge"))throw new ArgumentException("Gizli fişe muhasebe işareti konamaz.");await Write("CariHareketFisleri","ID",input.Id,new(){["Muhasebelesti"]=!B(g.header,"Muhasebelesti")},ct);await Log(input.Id,"Cari fiş muhasebe işareti değişti",false,ct);return input.Id;},ct);
 /// <summary>
 /// Manual numbering needs no template; the standard and dynamic modes require a positive
 /// NumberTemplateId.
 /// </summary>
 internal Task<int> SettleCrmPayment(CrmPaymentSettlement input,string department,CustomerAccess crmAccess,CancellationToken ct)=>Atomic(async()=>{if(input.NumberMode is not("manual" or "standard" or "dynamic")||(input.NumberMode!="manual"&&input.NumberTemplateId<=0))throw new ArgumentException("Cari POS tahsilatı için geçerli numara şablonu seçin.");
// The payment-link id, customer and POS must be positive, and the number must be non-blank and at
// most 40 characters, the same limit Save applies.
if(input.Id<=0||input.CustomerId<=0||input.PosId<=0||string.IsNullOrWhiteSpace(input.Number)||input.Number.Length>40)throw new ArgumentException("Cari Hesap, Visa Pos ve fiş numarası seçimi zorunludur.");
// The amount is taken from CrmPaymentRules.Amount before any database read, and the date is
// checked against the module 2 lock.
var amount=CrmPaymentRules.Amount(input.Amount);await GuardDate(input.Date,ct);
// The payment link row is locked and must not be flagged as deleted. A missing row is reported as
// access denied, not as not found. CrmPaymentStore.Check compares the client's version with the
// locked row.
var link=(await Rows("SELECT * FROM dbo.CrmOdemeLinkleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND (Silindi IS NULL OR Silindi=0)",ct,("@id",input.Id))).SingleOrDefault()??throw new ErpAccessDeniedException();CrmPaymentStore.Check(link,input.Version);
// Only a link flagged successful and not yet matched to a voucher can be settled.
if(!B(link,"Basarili")||B(link,"ErpEslendi"))throw new CardRuleException("Bu kayıt bulunamadı veya tahsilatı ERP'ye işlenemez. Başarılı ve eşlenmemiş kayıt seçin.");
// Customer with active=true already rejects inactive customers and those of type 90. Aktif must
// additionally be exactly true, so a null flag is also refused. Both the ERP access and the CRM
// access must allow the customer.
var store=new CrmPaymentStore(conn,b.Company,sec,crmAccess);await store.Open(input.Id,transaction,ct);var customer=await Customer(input.CustomerId,true,ct);if(!CrmCustomerScope.Allows(customer,b.Access)||!CrmCustomerScope.Allows(customer,crmAccess)||customer.GetValueOrDefault("Aktif") is not true)throw new ErpAccessDeniedException();
// Pos by default rejects only Aktif false. This line also rejects a null flag.
var pos=await Pos(input.PosId,ct);if(pos.GetValueOrDefault("Aktif") is not true)throw new ErpAccessDeniedException();
if(!c.Department(department))throw new ErpAccessDeniedException();
// This guards against settling twice. The marker is "CRM_OdLnk_" plus the link id (id 42 gives
// CRM_OdLnk_42). It is written to the header Ozelkod, so a second settlement or an existing type 2
// voucher with the same number is refused.
var marker="CRM_OdLnk_"+input.Id;var exists=await Rows("SELECT TOP(1) ID FROM dbo.CariHareketFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND (Ozelkod=@marker OR (Turu=2 AND No=@number))",ct,("@company",b.Company),("@marker",marker),("@number",input.Number));if(exists.Count>0)throw new CardRuleException("Bu ödeme linkinin tahsilat eşlemesi veya aynı numaralı cari fiş zaten var.");
// A blank description falls back to a text built from the link id. The header is always type 2,
// status 0 and not hidden.
var description=string.IsNullOrWhiteSpace(input.Description)?"CRM Ödeme Link Tahsilat OdLnk_"+input.Id:input.Description.Trim();var now=DateTime.Now;var h=new Dictionary<string,object?>{["No"]=input.Number,["Aciklama"]=description,["BelgeNo"]="CRM_OdLnk",["BolumKodu"]=department,["Tutar"]=amount,["Durumu"]=(short)0,["GizliBelge"]=false,["Ozelkod"]=marker,["SirketKodu"]=b.Company,["Tarih"]=input.Date,["Turu"]=(short)2,["EklemeZamani"]=now,["EkleyenKullaniciAdiSoyadi"]=b.UserName+" · Web App",["EkleyenKullaniciId"]=b.UserId};
// The single movement is a credit of the whole amount with AcikTutar equal to it, in currency 1.
// The due date is the payment date plus the POS's VadeHesabaGecmeGunu days: a payment dated on the
// 10th with 3 days is due on the 13th. PosOnayKodu is copied from the link's AuthNo.
var id=await Write("CariHareketFisleri","ID",0,h,ct,true);var due=input.Date.AddDays(I(pos,"VadeHesabaGecmeGunu"));await Write("CariHareketleri","ID",0,new(){["CariId"]=input.CustomerId,["HareketBelgeId"]=id,["HareketModul"]=2,["KayitTarihi"]=now,["Tarih"]=input.Date,["No"]=input.Number,["Turu"]=(short)2,["SirketKodu"]=b.Company,["BolumKodu"]=department,["Aciklama"]=description,["Borc"]=0m,["Alacak"]=amount,["AcikTutar"]=amount,["DovizTuru"]=(short)1,["DovizTutar"]=0m,["DovizKuru"]=0m,["BelgeOzelKodu"]=marker,["BelgeNo"]=input.Number,["AmbarId"]=-1,["GizliBelge"]=false,["Tutar"]=amount,["GirisCikisKodu"]=(short)1,["PosId"]=input.PosId,["PosOnayKodu"]=link["AuthNo"],["Vade"]=due},ct,true);
// The matching bank movement is a Turu 22 debit on the POS's bank account. Commission comes from
// CrmPaymentRules.Commission, and the block-release date equals the movement's due date.
await Write("BankaHareketleri","ID",0,new(){["Aciklama"]=S(pos,"Kodu")+" Pos Tahsilatı "+S(customer,"Adi"),["Alacak"]=0m,["Borc"]=amount,["BankaId"]=I(pos,"BankaHesapId"),["BolumKodu"]=department,["CariHesapNo"]="",["CariIban"]="",["CariId"]=input.CustomerId,["DovizKuru"]=0m,["DovizTuru"]=(short)1,["DovizTutar"]=0m,["GirisCikisKodu"]=(short)1,["HareketBelgeId"]=id,["HareketModul"]=2,["KasaId"]=0,["KayitTarihi"]=now,["Komisyon"]=CrmPaymentRules.Commission(amount,N(pos,"KomisyonOrani")),["No"]=input.Number,["SirketKodu"]=b.Company,["Tarih"]=input.Date,["Turu"]=(short)22,["Tutar"]=amount,["VisaPosId"]=input.PosId,["GizliBelge"]=false,["VisaPosCozuldu"]=false,["BlokeCozulmeZamani"]=due},ct,true);
await Write("CrmOdemeLinkleri","Id",input.Id,new(){["ErpEslendi"]=true,["ErpFisId"]=id,["ErpEsleyenKullanici"]=b.UserName+" · Web App",["ErpEslemeZamani"]=now},ct);
// The number is consumed only after every row is written, inside the same transaction, in the same
// scope Save uses for type 2.
await ErpNumbering.Consume(conn,transaction,new ErpNumberScope(b.Company,b.UserId,department,2,2),input.NumberMode,input.NumberTemplateId,input.Number,ct);
await Log(id,"CRM ödeme linki POS tahsilatı",true,ct);
return id;},ct);
 /// <summary>
 /// The department must be allowed by the context and exist exactly once in Bolumler for the
 /// company.
 /// </summary>
 internal Task<object> NextNumber(CustomerVoucherNextNumber input,CancellationToken ct)=>Atomic<object>(async()=>{CustomerVoucherRules.Demand(input.Type);if(input.Id<0||!c.Department(input.Department))throw new ErpAccessDeniedException();var dep=await Rows("SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@code",ct,("@company",b.Company),("@code",input.Department));if(dep.Count!=1)throw new ErpAccessDeniedException();
// For an existing voucher the requested type must equal the stored one, the version must match,
// and GuardExisting must pass, so a posted, closed or date-locked voucher cannot advance its
// numbering. A new voucher must send the hash of an empty object.
if(input.Id>0){var g=await Graph(input.Id,ct);if(I(g.header,"Turu")!=input.Type)throw new ErpAccessDeniedException();Check(input.Scope,input.Version,State(g));await GuardExisting(g,ct);}else Check(input.Scope,input.Version,new());
// Only a standard-mode option with a non-blank preview qualifies, and the first one found is used.
var scope=new ErpNumberScope(b.Company,b.UserId,input.Department,2,input.Type);var options=await ErpNumbering.Read(conn,transaction,scope,ct,true);var current=options.FirstOrDefault(n=>n.Mode=="standard"&&!string.IsNullOrWhiteSpace(n.Preview))??throw new ArgumentException("Bu fiş türü için standart numara şablonu tanımlayın.");
// The current preview is consumed and the options are read again. The same template id and mode
// must appear exactly once (Single throws otherwise) and now yield the following number, which is
// what gets returned.
await ErpNumbering.Consume(conn,transaction,scope,current.Mode,current.Id,current.Preview,ct);var next=(await ErpNumbering.Read(conn,transaction,scope,ct,true)).Single(n=>n.Id==current.Id&&n.Mode==current.Mode);if(string.IsNullOrWhiteSpace(next.Preview))throw new ArgumentException("Numara şablonunun sonraki numarası üretilemedi.");await Log(input.Id,$"Cari fiş standart numarası ilerletildi · tür {input.Type}",false,ct);return new{next.Preview,next.Mode,next.Id};},ct);
/// <summary>
/// This sums debit minus credit over every stored detail of the accounting voucher. Zero returns at
/// once, and any difference throws unless rounding is enabled. With method 1 the absolute
/// difference must stay below RoundTolerance. A positive difference (debits larger) is booked as a
/// credit to RoundCreditCode, or to RoundDebitCode when that is blank; a negative one is booked as
/// a debit to RoundDebitCode. Example: debit 0.02 against credit 0.01 adds a 0.01 credit. The
/// header Tutar grows by the absolute amount either way.
/// </summary>
private async Task RoundAccounting(int id,Dictionary<string,object?> header,CancellationToken ct){var rows=await Rows("SELECT d.*,a.Kod AccountCode FROM dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu WHERE d.FisId=@id ORDER BY d.Id",ct,("@id",id));decimal difference=rows.Sum(r=>N(r,"Borc")-N(r,"Alacak"));if(difference==0)return;if(!c.AccountingRound)throw new CardRuleException("Muhasebe kolon hassasiyeti dengesiz sonuç üretti; işlem geri alındı.");if(c.RoundMethod==1){if(Math.Abs(difference)>=c.RoundTolerance)throw new CardRuleException("Muhasebe yuvarlama farkı şirket toleransını aşıyor.");var farkKodu=difference>0&&!string.IsNullOrWhiteSpace(c.RoundCreditCode)?c.RoundCreditCode:c.RoundDebitCode;var account=await AccountingAccount(0,farkKodu,ct);var amount=Math.Abs(difference);var actor=b.UserName+" · Web App";await Write("MuhasebeFisDetaylari","Id",0,new(){["FisId"]=id,["HesapId"]=I(account,"Id"),["KarsiHesap"]=0,["Borc"]=difference<0?amount:0m,["Alacak"]=difference>0?amount:0m,["Tutar"]=amount,["GirisCikisKodu"]=(short)(difference<0?-1:1),["Aciklama"]="Yuvarlama Farkı",["Durumu"]=(short)0,["BolumKodu"]=header["BolumKodu"],["GizliBelge"]=header.GetValueOrDefault("GizliBelge"),["KayitTarihi"]=DateTime.Now,["KaynakBelgeReferans"]=I(header,"ID"),["KaynakBelgeTuru"]=2,["KayıtEden"]=actor,["MasrafMerkeziId"]=0,["ProjeKoduId"]=0,["SirketKodu"]=b.Company,["Tarih"]=header["Tarih"],["Turu"]=(short)1,["DovizTuru"]=(short)1,["DovizKuru"]=1m,["DovizTutari"]=amount},ct,true);await Execute("UPDATE dbo.MuhasebeFisleri SET Tutar=COALESCE(Tutar,0)+@amount WHERE Id=@id",ct,("@id",id),("@amount",amount));return;}
// Method 0 does no rounding in C# before the inserts. Instead DistributeRounding decides which
// stored detail lines to adjust, and each change rewrites either Borc or Alacak. Its
// ArgumentException is turned into a CardRuleException, and any method other than 0 or 1 is
// refused.
if(c.RoundMethod!=0)throw new CardRuleException("Muhasebe yuvarlama metodu geçersiz.");IReadOnlyList<CustomerVoucherRoundingChange> changes;try{changes=CustomerVoucherRules.DistributeRounding(rows.Select(r=>new CustomerVoucherRoundingRow(I(r,"Id"),S(r,"AccountCode"),N(r,"Borc"),N(r,"Alacak"))).ToArray());}catch(ArgumentException ex){throw new CardRuleException(ex.Message);}foreach(var change in changes)await Write("MuhasebeFisDetaylari","Id",change.Id,new(){[change.Debit?"Borc":"Alacak"]=change.Value},ct,true);}
 /// <summary>
 /// A bank account outside the company and one whose YetkiKodu the context rejects both produce the
 /// same access-denied error.
 /// </summary>
 private async Task<Dictionary<string,object?>> Account(int id,CancellationToken ct){var row=(await Rows("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",b.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!c.Code(row.GetValueOrDefault("YetkiKodu")))throw new ErpAccessDeniedException();return row;}
 /// <summary>
 /// A missing POS is an argument error, while an unauthorized POS is access denied. With active
 /// true only Aktif false is refused, and null passes. The POS's bank account is also validated
 /// through Account, so a POS on an out-of-scope bank account is denied.
 /// </summary>
 private async Task<Dictionary<string,object?>> Pos(int id,CancellationToken ct,bool active=true){var row=(await Rows("SELECT * FROM dbo.VisaPoslar WITH(HOLDLOCK) WHERE PosId=@id AND SirketKodu=@company",ct,("@id",id),("@company",b.Company))).SingleOrDefault()??throw new ArgumentException("Şirkete ait POS seçin.");if(!c.Code(row.GetValueOrDefault("YetkiKodu"))||(active&&row.GetValueOrDefault("Aktif") is false))throw new ErpAccessDeniedException();await Account(I(row,"BankaHesapId"),ct);return row;}
 /// <summary>
 /// Same checks as Pos but with no active flag. The card's bank account must also pass Account.
 /// </summary>
 private async Task<Dictionary<string,object?>> Card(int id,CancellationToken ct){var row=(await Rows("SELECT * FROM dbo.KrediKartlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",b.Company))).SingleOrDefault()??throw new ArgumentException("Şirkete ait kredi kartı seçin.");if(!c.Code(row.GetValueOrDefault("YetkiKodu")))throw new ErpAccessDeniedException();await Account(I(row,"BankaHesapId"),ct);return row;}
 /// <summary>
 /// An id above 0 selects by Id and id 0 selects by code, so a negative id matches nothing and
 /// throws. SqlCardCodeLookup.AccountingLeaf limits matches to leaf accounts. SingleOrDefault
 /// throws if more than one row matches.
 /// </summary>
 private async Task<Dictionary<string,object?>> AccountingAccount(int id,string code,CancellationToken ct){var row=(await Rows("SELECT a.Id,a.Kod,a.Adi FROM dbo.MuhasebeHesapPlani a WITH(HOLDLOCK) WHERE a.SirketKodu=@company AND ((@id>0 AND a.Id=@id) OR (@id=0 AND a.Kod=@code)) AND "+SqlCardCodeLookup.AccountingLeaf("a"),ct,("@id",id),("@code",code),("@company",b.Company))).SingleOrDefault();return row??throw new ArgumentException("Geçerli alt muhasebe hesabı seçin; hesap eksik veya ana hesap.");}
 /// <summary>
 /// Header and line shape is validated before any read: 1 to 1000 lines, number non-blank and at
 /// most 40 characters, document numbers at most 16, and non-null text fields. The department must
 /// be allowed and exist exactly once, and hidden output requires CanHidden.
 /// </summary>
 internal Task<int> Save(CustomerVoucherSave input,CancellationToken ct)=>Atomic(async()=>{CustomerVoucherRules.Demand(input.Type);if(input.Id<0||input.NumberMode is not("manual"or"standard"or"dynamic")||string.IsNullOrWhiteSpace(input.Number)||input.Number.Length>40||input.DocumentNumber is null||input.DocumentNumber.Length>16||input.Description is null||input.SpecialCode is null||input.Lines is null||input.Lines.Count is <1 or>1000||input.Lines.Any(l=>l is null||l.DocumentNumber is null||l.DocumentNumber.Length>16||l.Description is null||l.PosApproval is null))throw new ArgumentException("Fiş başlığı veya satırları geçersiz.");if(!c.Department(input.Department)||(input.Hidden==true&&!c.CanHidden))throw new ErpAccessDeniedException();var dep=await Rows("SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@code",ct,("@company",b.Company),("@code",input.Department));if(dep.Count!=1)throw new ErpAccessDeniedException();
// The salesperson requirement (all types but 85) fails only when the header has none and at least
// one line also has none. An edit reloads the graph and compares it with the opened version, and a
// new voucher must send the empty-object hash.
await GuardDate(input.Date,ct);await Reference("Plasiyer","PlasiyerId",input.SalespersonId,ct);if(input.Type!=85&&c.SalespersonRequired&&input.SalespersonId<=0&&input.Lines.Any(item=>item.SalespersonId<=0))throw new ArgumentException("Cari satırlarında veya genel alanda Satış Tems(Plasiyer) seçimi zorunludur.");var existing=input.Id>0?await Graph(input.Id,ct):default;Check(input.Scope,input.Version,input.Id>0?State(existing):new());
    // The stored GizliBelge is passed as null when the column is not a boolean. Tri-state
    // visibility is offered for every type except 85.
    BrivoVel.Application.DocumentVisibilityRules.Demand(input.Hidden,input.Id>0?existing.header.GetValueOrDefault("GizliBelge") as bool?:null,input.Id>0,c.CanHidden,c.TriState&&input.Type!=85);
// The type of a saved voucher is fixed. GuardExisting refuses edits to posted, closed, approved,
// locked or referenced vouchers before anything is removed.
if(input.Id>0){if(I(existing.header,"Turu")!=input.Type)throw new ArgumentException("Kayıtlı fişin türü değiştirilemez.");await GuardExisting(existing,ct);}
// The number is unique per company and type, excluding this voucher. It is compared trimmed, and
// it is stored trimmed below.
var duplicate=await Rows("SELECT ID FROM dbo.CariHareketFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@number AND ID<>@id",ct,("@company",b.Company),("@type",input.Type),("@number",input.Number.Trim()),("@id",input.Id));if(duplicate.Count>0)throw new CardRuleException("Aynı tür ve numarada cari fiş zaten var.");
// These lists are parallel to input.Lines, filled by index in the loop and read by the same index
// when descriptions and rows are built.
var amounts=new List<CustomerVoucherAmounts>();var customers=new List<Dictionary<string,object?>>();var poses=new List<Dictionary<string,object?>>();var cards=new List<Dictionary<string,object?>>();
// A customer must be active only when the voucher is new or the customer is not already on its
// lines, so existing lines can keep a customer that has since been deactivated. A positive line id
// on an edit must belong to this voucher; such ids are used only to carry over the original
// creator.
foreach(var line in input.Lines){var customer=await Customer(line.CustomerId,input.Id==0||!existing.lines.Any(row=>I(row,"CariId")==line.CustomerId),ct);customers.Add(customer);if(line.Id<0||(input.Id>0&&line.Id>0&&!existing.lines.Any(row=>I(row,"ID")==line.Id)))throw new ArgumentException("Fiş satır kimliği geçersiz.");
// The currency must exist. Type 85 refuses currency id 1 or below and any currency whose code is
// TRY or TL. The due date must fall within SQL datetime's range starting in 1753 and before the
// year 9999.
var cur=await Rows("SELECT DovizTuru,[MerkezBankasıKodu] Code FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id",ct,("@id",line.CurrencyId));var currency=cur.SingleOrDefault();if(currency is null)throw new ArgumentException("Geçerli döviz türü seçin.");if(input.Type==85&&(line.CurrencyId<=1||S(currency,"Code").Trim().ToUpperInvariant() is "TRY"or"TL"))throw new ArgumentException("Kur farkında TRY/TL kullanılamaz.");if(line.DueDate<new DateTime(1753,1,1)||line.DueDate.Year>=9999)throw new ArgumentException("Vade tarihi geçersiz.");
if(input.Type!=85&&c.ProjectRequired&&line.ProjectId<=0)throw new ArgumentException("Satırda proje kodu seçimi zorunludur.");
// Project and salesperson ids of 0 mean none. A counter account is allowed only for types 6 and
// 16, where it must be a leaf when given. Any other type must send 0.
await Reference("ProjeKodlari","Id",line.ProjectId,ct);await Reference("Plasiyer","PlasiyerId",line.SalespersonId,ct);if(new[]{6,16}.Contains(input.Type)){if(line.AccountingId>0)await AccountingAccount(line.AccountingId,"",ct);}else if(line.AccountingId!=0)throw new ArgumentException("Muhasebe karşı hesabı bu fiş türünde kullanılamaz.");
// && binds tighter than ||, so this reads (type is not 2 and a PosId is set) or (type is not 11
// and a CardId is set). Empty dictionaries keep poses and cards aligned by index for the types
// that do not use them.
if(input.Type!=2&&line.PosId!=0||input.Type!=11&&line.CardId!=0)throw new ArgumentException("POS/kredi kartı seçimi fiş türüyle uyuşmuyor.");poses.Add(input.Type==2?await Pos(line.PosId,ct):new());cards.Add(input.Type==11?await Card(line.CardId,ct):new());amounts.Add(CustomerVoucherRules.Calculate(input.Type,line.CurrencyId,line.Rate,line.Amount,line.Debit,line.Credit,line.ForeignAmount,input.Status));}
// Children of an edited voucher are deleted only after every line has passed validation. The
// header row is then updated in place, while movements, bank rows and card rows are inserted
// again.
var total=CustomerVoucherRules.Total(input.Type,amounts);if(input.Id>0)await Remove((existing.header,existing.lines,existing.visa,existing.cards,existing.installments),ct);
// An automatic description is built only for new vouchers, when the context enables it and the
// type is not 85. It appends each line's customer name, plus POS or card name, and is cut to 499
// characters.
var now=DateTime.Now;var user=b.UserName+" · Web App";var description=input.Description;if(input.Id==0&&c.AutoDescription&&input.Type!=85){for(int i=0;i<input.Lines.Count;i++){description+=$" Cari Hesap : {S(customers[i],"Adi")}";if(input.Type==2)description+=$" Visa Pos : {S(poses[i],"Adi")}";if(input.Type==11)description+=$" Firma Kredi Kartı : {S(cards[i],"KartAdi")}";}if(description.Length>499)description=description[..499];}
// Type 85 stores a date-only value, defaults a blank Ozelkod, and clears the salesperson. The
// creator columns are written on insert and the modifier columns on update, chosen by the key
// expressions.
var values=new Dictionary<string,object?>{["SirketKodu"]=b.Company,["BolumKodu"]=input.Department,["Turu"]=(short)input.Type,["No"]=input.Number.Trim(),["Tarih"]=input.Type==85?input.Date.Date:input.Date,["Durumu"]=(short)input.Status,["Tutar"]=total,["Aciklama"]=description,["BelgeNo"]=input.DocumentNumber,["Ozelkod"]=input.Type==85&&string.IsNullOrWhiteSpace(input.SpecialCode)?"Kur Farkı":input.SpecialCode,["GizliBelge"]=input.Hidden,["PlasiyerId"]=input.Type==85?null:input.SalespersonId,[input.Id==0?"EklemeZamani":"DuzeltmeZamani"]=now,[input.Id==0?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=b.UserId,[input.Id==0?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=user};
// Muhasebelesti is reset only on insert, so an edit keeps the stored flag. GuardExisting has
// already refused posted vouchers.
if(input.Id==0)values["Muhasebelesti"]=false;if(input.NumberMode=="dynamic")values["DinamikNumaraSablonuId"]=input.NumberTemplateId;
// Id 0 inserts. The returned id becomes HareketBelgeId for every child row written below.
var id=await Write("CariHareketFisleri","ID",input.Id,values,ct);
        // For non-85 foreign lines AcikTutar is (debit + credit) / rate, the same formula
        // ExpectedOpen uses, so GuardExisting later treats the line as untouched. For example,
        // debit 3000 at rate 30 gives 100. The salesperson is the line's, else the header's, else
        // null. A matched original line keeps its creator and timestamp and gains modifier fields.
        for(int i=0;i<input.Lines.Count;i++){var l=input.Lines[i];var a=amounts[i];var original=input.Id>0?existing.lines.FirstOrDefault(o=>I(o,"ID")==l.Id):null;var row=new Dictionary<string,object?>{["CariId"]=l.CustomerId,["HareketModul"]=2,["HareketBelgeId"]=id,["SirketKodu"]=b.Company,["BolumKodu"]=input.Department,["Turu"]=(short)input.Type,["No"]=input.Number.Trim(),["Tarih"]=input.Type==85?input.Date.Date:input.Date,["Vade"]=input.Type==85?input.Date.Date:l.DueDate,["GizliBelge"]=input.Hidden,["Aciklama"]=l.Description,["BelgeNo"]=input.Type==85?input.DocumentNumber:l.DocumentNumber,["BelgeOzelKodu"]=values["Ozelkod"],["AmbarId"]=-1,["Borc"]=a.Debit,["Alacak"]=a.Credit,["Tutar"]=a.Amount,["AcikTutar"]=input.Type!=85&&l.CurrencyId>1?(a.Debit+a.Credit)/l.Rate:a.Debit+a.Credit,["DovizTuru"]=(short)l.CurrencyId,["DovizKuru"]=input.Type==85?0m:l.Rate,["DovizTutar"]=a.ForeignAmount,["GirisCikisKodu"]=(short)a.Direction,["PlasiyerId"]=input.Type==85?null:l.SalespersonId>0?l.SalespersonId:input.SalespersonId>0?input.SalespersonId:null,["ProjeId"]=l.ProjectId,["IslemFisiMuhasebeHesapId"]=l.AccountingId,["PosId"]=l.PosId,["PosOnayKodu"]=l.PosApproval,["KrediKartId"]=l.CardId,["KaydedenKullanici"]=original?.GetValueOrDefault("KaydedenKullanici")??user,["KayitTarihi"]=original?.GetValueOrDefault("KayitTarihi")??now};if(original is not null){row["DegistirenKullanici"]=user;row["DegistirmeTarihi"]=now;}var movement=await Write("CariHareketleri","ID",0,row,ct,true);
            // For type 2 each line gets a Turu 22 bank debit. Its commission is the amount divided
            // by 100 times KomisyonOrani, so 1000 at 1.5 gives 15. Blocked funds are released
            // after the POS's VadeHesabaGecmeGunu days.
            if(input.Type==2){var pos=poses[i];var visaRow=new Dictionary<string,object?>{["Aciklama"]=S(pos,"Kodu")+" Pos Tahsilatı "+S(customers[i],"Adi"),["Alacak"]=0m,["Borc"]=a.Amount,["BankaId"]=I(pos,"BankaHesapId"),["BolumKodu"]=input.Department,["CariHesapNo"]="",["CariIban"]="",["CariId"]=l.CustomerId,["DovizKuru"]=l.Rate,["DovizTuru"]=(short)l.CurrencyId,["DovizTutar"]=a.ForeignAmount,["GizliBelge"]=input.Hidden,["GirisCikisKodu"]=(short)1,["HareketBelgeId"]=id,["HareketModul"]=2,["KasaId"]=0,["KayitTarihi"]=now,["Komisyon"]=a.Amount/100m*N(pos,"KomisyonOrani"),["No"]=input.Number.Trim(),["PlasiyerId"]=values["PlasiyerId"],["SirketKodu"]=b.Company,["Tarih"]=input.Date,["Turu"]=(short)22,["ProjeId"]=l.ProjectId,["Tutar"]=a.Amount,["VisaPosId"]=l.PosId,["VisaPosCozuldu"]=false,["BlokeCozulmeZamani"]=input.Date.AddDays(I(pos,"VadeHesabaGecmeGunu"))};
await Write("BankaHareketleri","ID",0,visaRow,ct,true);}
// For type 11 each line gets one spending row linked back through CariFisId, and one installment
// numbered by the line's index plus 1. The movement is then updated with KrediKartHarcamaId, and
// Graph finds the spending row through either link.
if(input.Type==11){var cardRow=new Dictionary<string,object?>{["Aciklama"]=S(cards[i],"KartAdi")+" Firma Kredi Kartı İle Ödeme "+S(customers[i],"Adi"),["CariFisId"]=movement,["CariId"]=l.CustomerId,["ErtelemeSayisi"]=0,["HarcamaGunu"]=input.Date,["KrediKartId"]=l.CardId,["No"]="CM"+input.Number.Trim(),["TaksitSayisi"]=1,["TaksitTutari"]=a.Amount,["Tutar"]=a.Amount,["ProjeId"]=l.ProjectId,["SirketKodu"]=b.Company,["BolumKodu"]=input.Department,["Tarih"]=input.Date,["EkleyenKullaniciId"]=b.UserId,["EkleyenKullaniciAdiSoyadi"]=user,["EklemeZamani"]=now};var card=await Write("KrediKartHarcama","HarcamaId",0,cardRow,ct,true);await Write("KrediKartHarcamaDetay","ID",0,new(){["HarcamaId"]=card,["Vade"]=input.Date,["Tutar"]=a.Amount,["TaksitNo"]=i+1,["Aciklama"]=" Tek Ödeme , Cari Hesap :"+S(customers[i],"Adi"),["KrediKartId"]=l.CardId,["Odendi"]=false},ct,true);await Write("CariHareketleri","ID",movement,new(){["KrediKartHarcamaId"]=card},ct);}}
// Edits in standard or manual mode keep their number without consuming it again. New vouchers and
// dynamic mode consume the number just written.
if(input.Id==0||input.NumberMode=="dynamic")await ErpNumbering.Consume(conn,transaction,new ErpNumberScope(b.Company,b.UserId,input.Department,2,input.Type),input.NumberMode,input.NumberTemplateId,input.Number.Trim(),ct);
// On an edit the before-image HTML is built from the graph loaded before Remove, which is still in
// memory. New vouchers send no snapshot and flag the log entry as added.
await Log(id,"Cari hesap fişi · tür "+input.Type+(input.Id==0?" eklendi":" düzeltildi"),input.Id==0,ct,previousHtml:input.Id>0?await AuditSnapshot(existing.header,existing.lines,ct):null);return id;},ct);
 /// <summary>
 /// The customer list is filled only when the closing prompt is enabled and the type is 2, 6 or 11,
 /// and it holds each distinct customer whose HesapKapatmaTipi is 1. The accounting flag mirrors
 /// the conditions Post and PostingLines need: not hidden, status 0, not posted, not linked, and
 /// not type 90.
 /// </summary>
 internal Task<object> FollowUp(int id,CancellationToken ct)=>Atomic<object>(async()=>{var g=await Graph(id,ct);var customers=new List<object>();if(c.ClosingPrompt&&I(g.header,"Turu") is 2 or 6 or 11)foreach(var customerId in g.lines.Select(l=>I(l,"CariId")).Distinct()){var customer=await Customer(customerId,false,ct);if(I(customer,"HesapKapatmaTipi")==1)customers.Add(new{id=customerId,name=S(customer,"Adi")});}return new{customers,accounting=c.AccountingPrompt&&!B(g.header,"GizliBelge")&&I(g.header,"Durumu")==0&&!B(g.header,"Muhasebelesti")&&I(g.header,"MuhasebeFisId")==0&&I(g.header,"Turu")!=90};},ct);
 /// <summary>
 /// Options are only read here and never consumed. Unlike NextNumber, the department is not looked
 /// up in Bolumler.
 /// </summary>
 internal Task<object> Numbers(int id,int type,string department,CancellationToken ct)=>Atomic<object>(async()=>{CustomerVoucherRules.Demand(type);if(!c.Department(department))throw new ErpAccessDeniedException();if(id>0){var g=await Graph(id,ct);if(I(g.header,"Turu")!=type)throw new ErpAccessDeniedException();}var scope=new ErpNumberScope(b.Company,b.UserId,department,2,type);return new{numbers=await ErpNumbering.Read(conn,transaction,scope,ct,false)};},ct);
 /// <summary>
 /// Id 0 returns an empty editor whose version is the hash of an empty object, which Save expects
 /// for new vouchers. For a stored voucher the stored type replaces the requested one.
 /// </summary>
 internal Task<object> Open(int id,int type,bool copy,CancellationToken ct)=>Atomic<object>(async()=>{CustomerVoucherRules.Demand(type);if(id==0)return new{id=0,type,scope=c.Scope,version=Version(new{}),header=(object?)null,lines=Array.Empty<object>(),showHidden=c.CanHidden,hiddenDefault=c.CanHidden&&c.HiddenDefault,triState=c.TriState,options=EditorOptions(type)};var g=await Graph(id,ct);type=I(g.header,"Turu");var items=new List<Dictionary<string,object?>>();
 // Foreign amounts are shown divided by the rate only for non-85 lines in a currency above 1 with
 // a positive rate; Borc 3000 at rate 30 shows "100". VadeGunu is the whole-day gap between the
 // due date and the header date, or 0 when there is no due date.
 foreach(var l in g.lines){var customer=await Customer(I(l,"CariId"),false,ct);var row=Exact(l);row["Kodu"]=S(customer,"Kodu");row["Adi"]=S(customer,"Adi");var foreign=I(l,"DovizTuru")>1&&I(g.header,"Turu")!=85&&N(l,"DovizKuru")>0;row["DovizBorc"]=(foreign?N(l,"Borc")/N(l,"DovizKuru"):N(l,"Borc")).ToString(CultureInfo.InvariantCulture);row["DovizAlacak"]=(foreign?N(l,"Alacak")/N(l,"DovizKuru"):N(l,"Alacak")).ToString(CultureInfo.InvariantCulture);row["VadeGunu"]=l.GetValueOrDefault("Vade") is DateTime d?(d.Date-Convert.ToDateTime(g.header["Tarih"]).Date).Days:0;items.Add(row);}
 // A copy is returned with id 0 and the empty-object version, so saving it creates a new voucher.
 // The source's dynamic number template travels along unless the context disables that.
 if(copy)return new{id=0,type=I(g.header,"Turu"),scope=c.Scope,version=Version(new{}),header=Exact(g.header),lines=items,sourceDynamicNumberTemplateId=copy&&!c.CopyDynamicDisabled?I(g.header,"DinamikNumaraSablonuId"):0,showHidden=c.CanHidden,hiddenDefault=c.CanHidden&&c.HiddenDefault,triState=c.TriState,options=EditorOptions(type)};
 // The version is the hash of the full graph, which Save, NextNumber and Mark compare against.
 return new{id,type=I(g.header,"Turu"),scope=c.Scope,version=Version(State(g)),header=Exact(g.header),lines=items,showHidden=c.CanHidden,hiddenDefault=c.CanHidden&&c.HiddenDefault,triState=c.TriState,options=EditorOptions(type)};},ct);
 /// <summary>
 /// Hidden default: false without CanHidden, true when HiddenDefault is set, null for tri-state on
 /// types other than 85, and false otherwise.
 /// </summary>
 private object EditorOptions(int type)=>new{advisories=c.ProjectRequired&&type!=85,salespersonAdvisories=(c.SalespersonRequired&&type!=85),hidden=c.CanHidden?c.HiddenDefault?true:c.TriState&&type!=85?(bool?)null:false:false,copyDynamicDisabled=c.CopyDynamicDisabled};
 /// <summary>
 /// The notes are loaded and validated before GuardExisting, and the version includes them, which
 /// is the state Delete and LinkedDeletePreview hash.
 /// </summary>
 internal Task<object> DeletePreview(int id,CancellationToken ct)=>Atomic<object>(async()=>{var g=await Graph(id,ct);var notes=await Notes(g.header,ct);await GuardExisting(g,ct,true);return new{id,no=S(g.header,"No"),scope=c.Scope,version=Version(new{state=State(g),notes}),lines=g.lines.Count};},ct);
 /// <summary>
 /// An external transaction lets this delete run inside a caller's transaction; Atomic then leaves
 /// the commit to that caller.
 /// </summary>
 internal Task<int> Delete(CustomerVoucherCommand input,CancellationToken ct,SqlTransaction? external=null)=>Atomic(async()=>{if(!input.Confirmed)throw new ArgumentException("Silme işlemini onaylayın.");
 var g=await Graph(input.Id,ct);var notes=await Notes(g.header,ct);Check(input.Scope,input.Version,new{state=State(g),notes});
 await GuardExisting(g,ct,true);var customers=new List<string>();foreach(var customerId in g.lines.Select(row=>I(row,"CariId")).Distinct()){var customer=await Customer(customerId,false,ct);customers.Add(ErpBusinessLog.RecordName(customer["Kodu"],customer["Adi"]));}
// The log details are assembled before any row is deleted, because they need the header, customers
// and bank account names. The description is omitted for hidden vouchers. Notes are reversed, then
// children are removed, then the header is deleted.
var details=ErpBusinessLog.Document(g.header["Tarih"],g.header["No"],g.header["Turu"],N(g.header,"Tutar"),string.Join(", ",customers),null,await ErpBusinessLog.BankAccountNames(conn,transaction,sec,b.Company,g.visa.Select(row=>I(row,"BankaId")),c.Code,c.Department,ct),B(g.header,"GizliBelge")?null:g.header.GetValueOrDefault("Aciklama"),"Tutar (TL)");await ReverseNotes(notes,ct);await Remove(g,ct);await Execute("DELETE dbo.CariHareketFisleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",b.Company));await Log(input.Id,"Cari hesap fişi silindi",false,ct,true,details:details);
 return input.Id;},ct,external);
 /// <summary>
 /// Graph is loaded only for its access checks and locks. A null print counter counts as 0.
 /// </summary>
 internal Task<object> RecordPrint(int id,CancellationToken ct)=>Atomic<object>(async()=>{await Graph(id,ct);await Execute("UPDATE dbo.CariHareketFisleri SET YazdirlimaSayisi=ISNULL(YazdirlimaSayisi,0)+1,YazdirmaZamani=@now WHERE ID=@id AND SirketKodu=@company",ct,("@now",DateTime.Now),("@id",id),("@company",b.Company));await Log(id,"Cari fiş baskı belgesi hazırlandı",false,ct);return new{id};},ct);
 /// <summary>
 /// Every log entry of this store is written under the same fixed pair of scope numbers, 2 and 1,
 /// inside the current transaction.
 /// </summary>
 private Task Log(int id,string message,bool added,CancellationToken ct,bool deleted=false,byte[]? previousHtml=null,string? details=null)=>ErpBusinessLog.Write(conn,transaction,sec,b.Company,b.UserId,b.UserName,2,1,id,message,added,ct,deleted,previousHtml,details);
 /// <summary>
 /// The customer's own currency is kept when it is foreign, meaning it is above 1 and its code is
 /// not TRY or TL. Otherwise the foreign currency used most often in the customer's movements up to
 /// the date is chosen, with ties going to the lower id. If there is none, 0 is returned.
 /// </summary>
 internal Task<object> CustomerCurrency(int customerId,DateTime date,CancellationToken ct)=>Atomic<object>(async()=>{var customer=await Customer(customerId,false,ct);var candidates=await Rows("SELECT DovizTuru,COUNT(*) Adet FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND Tarih<=@date AND DovizTuru>1 GROUP BY DovizTuru ORDER BY COUNT(*) DESC,DovizTuru",ct,("@company",b.Company),("@customer",customerId),("@date",date.Date));var currencies=await Rows("SELECT DovizTuru,[MerkezBankasıKodu] Kod FROM dbo.Dovizturleri WHERE DovizTuru>1",ct);bool Foreign(int id)=>currencies.Any(row=>I(row,"DovizTuru")==id&&!new[]{"TRY","TL"}.Contains(S(row,"Kod"),StringComparer.OrdinalIgnoreCase));var currency=I(customer,"DovizTuru");if(!Foreign(currency))currency=candidates.Select(r=>I(r,"DovizTuru")).FirstOrDefault(Foreign);return new{currencyId=currency};},ct);
 /// <summary>
 /// Days must be 1 to 10. Currency 1, or a currency whose KurDovizTuru is 1, has rate 1. Otherwise
 /// the latest company rate in the window from date minus days to date is used, with the start
 /// clipped to 1753-01-01; a date of Jan 10 with 10 days searches from Dec 31. No row gives 0, and
 /// buy selects AlisKuru over SatisKuru.
 /// </summary>
 internal async Task<decimal> Rate(int currency,DateTime date,bool buy,int days,CancellationToken ct){if(date<new DateTime(1753,1,1)||date.Year>=9999||days is <1 or >10)throw new ArgumentException("Kur tarihi geçersiz.");var type=(await Rows("SELECT DovizTuru,KurDovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id",ct,("@id",currency))).SingleOrDefault()??throw new ArgumentException("Döviz türü bulunamadı.");if(currency==1||I(type,"KurDovizTuru")==1)return 1m;var rate=(await Rows("SELECT TOP(1) AlisKuru,SatisKuru FROM dbo.DovizKurlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND DovizTuru=@id AND Tarih<=@date AND Tarih>=@from ORDER BY Tarih DESC,ID DESC",ct,("@company",b.Company),("@id",currency),("@date",date.Date),("@from",date.Date.AddDays(-Math.Min(days,(date.Date-new DateTime(1753,1,1)).Days))))).SingleOrDefault();return rate is null?0m:N(rate,buy?"AlisKuru":"SatisKuru");}
 /// <summary>
 /// The currency must be foreign, and hidden scope requires CanHidden. The customer, and any
 /// referenced voucher, must pass the normal access checks.
 /// </summary>
 internal Task<object> Exchange(CustomerVoucherExchange input,CancellationToken ct)=>Atomic<object>(async()=>{if(input.CurrencyId<=1||input.Hidden&&!c.CanHidden)throw new ErpAccessDeniedException();await Customer(input.CustomerId,false,ct);if(input.Id>0)await Header(input.Id,ct);
 // When editing, the voucher's own type 85 movements are excluded so that its previous difference
 // does not feed into the new one. Rows of other documents or other types stay.
 var rows=await Rows("SELECT * FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND DovizTuru=@currency AND Tarih<=@date AND (@id<=0 OR ISNULL(HareketBelgeId,0)<>@id OR ISNULL(Turu,0)<>85) ORDER BY ID",ct,("@company",b.Company),("@customer",input.CustomerId),("@currency",input.CurrencyId),("@date",input.Date.Date),("@id",input.Id));
 // The calculation is refused with status 403 if any matching movement lies outside the user's
 // department or hidden scope, because a partial balance would give a wrong difference.
 if(rows.Any(r=>!c.Department(r.GetValueOrDefault("BolumKodu"))||B(r,"GizliBelge")&&!c.CanHidden))throw new CardRuleException("Cari bakiyesinin tamamı erişim kapsamınızda değil; kısmi kur farkı hesaplanamaz.",403);
 // Hidden scope keeps rows whose GizliBelge is true or null. Visible scope keeps rows whose
 // GizliBelge is false or null.
 rows=rows.Where(r=>input.Hidden?r.GetValueOrDefault("GizliBelge") is not false:r.GetValueOrDefault("GizliBelge") is not true).ToList();
 // The open balance sums foreign amounts, positive for debit rows and negative for credit rows.
 // The company balance sums Borc minus Alacak in local money. For example, Borc 3000 with
 // DovizTutar 100 and Alacak 1500 with DovizTutar 50 give 50 open and 1500 company. The rate uses
 // the widest 10-day window.
 var openBalance=rows.Sum(r=>(N(r,"Borc")>0?N(r,"DovizTutar"):0)-(N(r,"Alacak")>0?N(r,"DovizTutar"):0));var companyBalance=rows.Sum(r=>N(r,"Borc")-N(r,"Alacak"));var rate=await Rate(input.CurrencyId,input.Date,input.Buy,10,ct);var(exchangeDifference,exchangeExpense,differenceBalance)=CustomerVoucherRules.Exchange(openBalance,companyBalance,rate);
 var currency=(await Rows("SELECT [MerkezBankasıKodu] Kod FROM dbo.Dovizturleri WHERE DovizTuru=@id",ct,("@id",input.CurrencyId))).Single();var culture=CultureInfo.GetCultureInfo("tr-TR");var label=openBalance>0?"Dövizli Borç Bakiyesi : ":openBalance<0?"Dövizli Alacak Bakiyesi : ":"Dövizli Bakiye : ";
 // The message stays empty when difference and expense sum to 0. Amounts are formatted N2 with
 // tr-TR culture. The wording depends on whether an expense exists, then on the sign of the open
 // balance.
 var message=exchangeDifference+exchangeExpense==0?"":"Kur : "+rate.ToString("N2",culture)+" "+label+Math.Abs(openBalance).ToString("N2",culture)+" "+S(currency,"Kod")+" Kur Farkı "+(exchangeExpense>0?"Giderleri ":openBalance>0?"Gelirleri ":"Geliri ")+(exchangeDifference+exchangeExpense).ToString("N2",culture);
 // Values are returned as invariant strings so the client gets exact decimals.
 return new{openBalance=Amount(openBalance),companyBalance=Amount(companyBalance),rate=Amount(rate),exchangeDifference=Amount(exchangeDifference),exchangeExpense=Amount(exchangeExpense),differenceBalance=Amount(differenceBalance),message};},ct);
 /// <summary>
 /// Graph is loaded only to apply access checks before the history is read.
 /// </summary>
 internal Task<object> History(int id,int page,string search,CancellationToken ct)=>Atomic<object>(async()=>{var g=await Graph(id,ct);return await SqlDocumentHistory.Read(conn,b.Company,2,1,id,page,search,g.header,sec,ct,transaction,null);},ct);
 internal Task<object> HistoryDetail(int id,int logId,CancellationToken ct)=>Atomic<object>(async()=>{await Graph(id,ct);return await SqlDocumentHistory.Detail(conn,b.Company,2,1,id,logId,c.CanHistoryArchive,"",sec,ct,transaction,null);},ct);
 /// <summary>
 /// Builds the before-image HTML for an edit log: the header plus each line enriched with customer
 /// code and name, the currency code, and Turkish column labels. Each distinct customer is looked
 /// up once.
 /// </summary>
 private async Task<byte[]?> AuditSnapshot(Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,CancellationToken ct)
 {var names=new Dictionary<int,Dictionary<string,object?>>();foreach(var customerId in lines.Select(l=>I(l,"CariId")).Distinct())names[customerId]=await Customer(customerId,false,ct);
 var currencies=await Rows("SELECT DovizTuru,[MerkezBankasıKodu] Kod FROM dbo.Dovizturleri",ct);
 // Each row copies the stored line and then adds display keys. Tutar and Vade in the line column
 // list are read from the stored keys of the same names.
 var rows=lines.Select(l=>{var o=new Dictionary<string,object?>(l);var customer=names[I(l,"CariId")];o["Cari Kodu"]=S(customer,"Kodu");o["Cari Adı"]=S(customer,"Adi");o["Borç"]=l.GetValueOrDefault("Borc");o["Alacak"]=l.GetValueOrDefault("Alacak");o["Döviz"]=currencies.FirstOrDefault(d=>I(d,"DovizTuru")==I(l,"DovizTuru"))?.GetValueOrDefault("Kod");o["Kur"]=l.GetValueOrDefault("DovizKuru");o["Döviz Tutarı"]=l.GetValueOrDefault("DovizTutar");o["Açıklama"]=l.GetValueOrDefault("Aciklama");return o;}).ToArray();return RecordAuditHtml.Create("Cari fiş "+S(header,"No"),header,rows,b.Company,b.UserName+" · Web App",["No","Tarih","BolumKodu","Turu","Tutar","BelgeNo","Ozelkod","Aciklama"],["Cari Kodu","Cari Adı","Borç","Alacak","Tutar","Döviz","Kur","Döviz Tutarı","Vade","Açıklama"],true);}
 /// <summary>
 /// Runs inside the caller's transaction on the same connection and refuses if one is already
 /// active here. It computes the same state-plus-notes version DeletePreview does, so the caller
 /// can later run Delete with that transaction as external. The field is cleared in finally.
 /// </summary>
 internal async Task<LinkedReceiptDelete> LinkedDeletePreview(int id,SqlTransaction parent,CancellationToken ct){if(transaction is not null||parent.Connection!=conn)throw new InvalidOperationException("Bağlı fiş aynı transaction içinde okunmalıdır.");transaction=parent;try{var g=await Graph(id,ct);var notes=await Notes(g.header,ct);await GuardExisting(g,ct,true);return new(id,0,c.Scope,Version(new{state=State(g),notes}));}finally{transaction=null;}}
 /// <summary>
 /// Joins the parent transaction directly instead of going through Atomic, so verifySource is not
 /// called and nothing is committed here. The customer and number are resolved through
 /// SourceReceiptReferences, and the POS is loaded with active=false so inactive POS terminals are
 /// accepted, while authorization still applies.
 /// </summary>
 internal async Task<LinkedReceiptResult> SaveLinkedPosReceipt(LinkedPosReceipt input,SqlTransaction parent,CancellationToken ct){if(transaction is not null)throw new InvalidOperationException("Bağlı POS işlemi zaten sürüyor.");SourceReceiptReferences.Demand(conn,parent,b.Access,input.Department,input.Hidden,c.CanHidden);transaction=parent;try{var customer=await SourceReceiptReferences.Customer(conn,parent,b.Company,b.Access,input.CustomerId,true,true,sec,ct);var pos=await Pos(input.PosId,ct,false);var number=await SourceReceiptReferences.Number(conn,parent,new ErpNumberScope(b.Company,b.UserId,input.Department,2,2),input.Number,"CariHareketFisleri","ID",sec,ct,false);
// The customer name in the header description is cut to 25 characters. source=true routes the
// inserts through WriteSourceReceipt.
var now=DateTime.Now;var actor=b.UserName+" · Web App";var name=S(customer,"Adi");if(name.Length>25)name=name[..25];var receipt=await Write("CariHareketFisleri","ID",0,new(){["EklemeZamani"]=now,["EkleyenKullaniciAdiSoyadi"]=actor,["EkleyenKullaniciId"]=b.UserId,["GizliBelge"]=input.Hidden,["BelgeNo"]=input.DocumentNumber,["BolumKodu"]=input.Department,["Turu"]=(short)2,["Tutar"]=input.Amount,["Durumu"]=(short)0,["No"]=number,["Ozelkod"]="",["SirketKodu"]=b.Company,["Tarih"]=input.Date,["CariId"]=input.CustomerId,["Aciklama"]=" ( "+name+" )"},ct,false,true);
// The line total comes from LinkedReceiptAmounts.PosTotal and is reused for the movement and the
// bank row.
var total=LinkedReceiptAmounts.PosTotal(input.CurrencyId,input.ForeignAmount,input.Rate);
var movement=await Write("CariHareketleri","ID",0,new(){["Aciklama"]=input.Description,["BolumKodu"]=input.Department,["CariId"]=input.CustomerId,["HareketBelgeId"]=receipt,["HareketModul"]=2,["SirketKodu"]=b.Company,["ProjeId"]=0,["No"]=number,["KayitTarihi"]=now,["Tarih"]=input.Date,["Vade"]=input.DueDate,["PlasiyerId"]=null,["BelgeOzelKodu"]="",["BelgeNo"]=number,["AmbarId"]=-1,["GizliBelge"]=input.Hidden,["Turu"]=(short)2,["GirisCikisKodu"]=(short)1,["Borc"]=0m,["Alacak"]=total,["Tutar"]=total,["DovizTuru"]=(short)input.CurrencyId,["DovizKuru"]=input.Rate,["DovizTutar"]=input.ForeignAmount,["AcikTutar"]=total,["PosId"]=input.PosId,["KaydedenKullanici"]=actor},ct,false,true);
// A null commission rate or due-day count on the POS stays null and is passed on as such to
// LinkedReceiptAmounts.
var commission=pos.GetValueOrDefault("KomisyonOrani") is {} commissionValue?Convert.ToDecimal(commissionValue):(decimal?)null;var dueDays=pos.GetValueOrDefault("VadeHesabaGecmeGunu") is {} dueValue?Convert.ToDecimal(dueValue):(decimal?)null;
await Write("BankaHareketleri","ID",0,new(){["Aciklama"]=S(pos,"Kodu")+" Pos Tahsilatı "+S(customer,"Adi"),["Alacak"]=0m,["Borc"]=total,["BankaId"]=pos["BankaHesapId"],["BolumKodu"]=input.Department,["CariHesapNo"]="",["CariIban"]="",["CariId"]=input.CustomerId,["DovizKuru"]=input.Rate,["DovizTuru"]=(short)input.CurrencyId,["DovizTutar"]=input.ForeignAmount,["GizliBelge"]=input.Hidden,["GirisCikisKodu"]=(short)1,["HareketBelgeId"]=receipt,["HareketModul"]=2,["KasaId"]=0,["KayitTarihi"]=now,["Komisyon"]=LinkedReceiptAmounts.PosCommission(total,commission),["No"]=number,["PlasiyerId"]=null,["SirketKodu"]=b.Company,["Tarih"]=input.Date,["Turu"]=(short)22,["ProjeId"]=0,["Tutar"]=total,["VisaPosId"]=input.PosId,["VisaPosCozuldu"]=false,["BlokeCozulmeZamani"]=LinkedReceiptAmounts.PosDue(input.Date,dueDays)},ct,false,true);
// The result carries the new header id, the resolved number and the movement id. The finally block
// clears the borrowed transaction whatever happens.
await Log(receipt,"Bağlı cari POS tahsilat fişi eklendi",true,ct);return new(receipt,number,movement);}finally{transaction=null;}}
 /// <summary>
 /// Collects the note collections and note movements tied to this voucher and refuses any pattern
 /// that ReverseNotes cannot undo.
 /// </summary>
 private async Task<CustomerVoucherNotes> Notes(Dictionary<string,object?> h,CancellationToken ct)
 {
     var parts=await Rows("SELECT * FROM dbo.ParcaliSenetTahsilati WITH(UPDLOCK,HOLDLOCK) WHERE CariFisId=@id ORDER BY Id",ct,("@id",I(h,"ID")));
     var movements=await Rows("SELECT * FROM dbo.CekSenetHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE CariHesapFisId=@id ORDER BY Id",ct,("@id",I(h,"ID")));
     // Any link is valid only on a type 2 voucher, and every movement must be of Tur 16.
     if((parts.Count>0||movements.Count>0)&&(I(h,"Turu")!=2||movements.Any(m=>I(m,"Tur")!=16)))throw new CardRuleException("Fişin senet ilişkileri kaynak silme akışıyla uyuşmuyor.");
     var notes=new List<Dictionary<string,object?>>();
     // Each note id referenced by a partial collection or a movement is processed once.
     foreach(var id in parts.Select(p=>I(p,"SenetId")).Concat(movements.Select(m=>I(m,"CekSenetId"))).Distinct())
     {
         var noteRows=await Rows("SELECT * FROM dbo.Senetler WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",b.Company));
         var note=noteRows.SingleOrDefault()??throw new ErpAccessDeniedException();
         // Looks for later Tur 16 movements on the same note with an Id above this voucher's
         // highest movement for it. When the note is linked only through partial collections, the
         // bound is int.MaxValue, so nothing is found.
         var later=await Rows("SELECT Id,CariHesapFisId FROM dbo.CekSenetHareketleri WITH(HOLDLOCK) WHERE CekSenetId=@note AND Tur=16 AND Id>@id",ct,("@note",id),("@id",movements.Where(m=>I(m,"CekSenetId")==id).Select(m=>I(m,"Id")).DefaultIfEmpty(int.MaxValue).Max()));
         // A later movement that belongs to another voucher blocks the reversal, because undoing
         // this one would leave it inconsistent.
         if(later.Any(m=>I(m,"CariHesapFisId")!=I(h,"ID")))throw new CardRuleException("Senet üzerinde daha sonraki bir işlem var. Önce bağlı işlemi geri alın.");
         // The note's partial-collection total must cover what this voucher contributed, or
         // subtracting it would go negative.
         if(N(note,"ParcaliTahsilati")<parts.Where(p=>I(p,"SenetId")==id).Sum(p=>N(p,"TahsilatTutari")))throw new CardRuleException("Senet parçalı tahsilat toplamı kaynak bağlantılarıyla uyuşmuyor.");
         notes.Add(note);
     }
     return new CustomerVoucherNotes(parts,movements,notes);
 }
 /// <summary>
 /// Undoes what Notes validated. Each note's partial-collection total is reduced by this voucher's
 /// parts, for example 500 minus 200 leaves 300. Its Durumu is restored from the last movement by
 /// Id that recorded an OncekiDurum. A note is written only when a value changed, and then the part
 /// and movement rows are deleted.
 /// </summary>
 private async Task ReverseNotes(CustomerVoucherNotes graph,CancellationToken ct)
 {
     foreach(var note in graph.Notes){var id=I(note,"Id");var values=new Dictionary<string,object?>();var deleted=graph.Parts.Where(p=>I(p,"SenetId")==id).ToArray();if(deleted.Length>0)values["ParcaliTahsilati"]=N(note,"ParcaliTahsilati")-deleted.Sum(p=>N(p,"TahsilatTutari"));var movement=graph.Movements.Where(m=>I(m,"CekSenetId")==id&&m.GetValueOrDefault("OncekiDurum")!=null).LastOrDefault();if(movement is not null)values["Durumu"]=movement["OncekiDurum"];if(values.Count>0)await Write("Senetler","Id",id,values,ct);}
     foreach(var row in graph.Parts)await Execute("DELETE dbo.ParcaliSenetTahsilati WHERE Id=@id",ct,("@id",I(row,"Id")));
     foreach(var row in graph.Movements)await Execute("DELETE dbo.CekSenetHareketleri WHERE Id=@id",ct,("@id",I(row,"Id")));
 }
 /// <summary>
 /// Locks the header. A missing row, a disallowed department, or a hidden voucher without CanHidden
 /// all report access denied. The type must pass CustomerVoucherRules.Demand.
 /// </summary>
 private async Task<Dictionary<string,object?>> Header(int id,CancellationToken ct){var rows=await Rows("SELECT * FROM dbo.CariHareketFisleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",b.Company));var h=rows.SingleOrDefault()??throw new ErpAccessDeniedException();CustomerVoucherRules.Demand(I(h,"Turu"));if(!c.Department(h.GetValueOrDefault("BolumKodu"))||(B(h,"GizliBelge")&&!c.CanHidden))throw new ErpAccessDeniedException();return h;}
 /// <summary>
 /// Loads and locks the lines. Every line must be in an allowed department and hidden scope, belong
 /// to the company, share the header's type, and reference an accessible customer.
 /// </summary>
 private async Task<(Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,List<Dictionary<string,object?>> visa,List<Dictionary<string,object?>> cards,List<Dictionary<string,object?>> installments)> Graph(int id,CancellationToken ct){var h=await Header(id,ct);var lines=await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=2 AND HareketBelgeId=@id ORDER BY ID",ct,("@id",id));foreach(var l in lines){if(!c.Department(l.GetValueOrDefault("BolumKodu"))||(B(l,"GizliBelge")&&!c.CanHidden))throw new ErpAccessDeniedException();if(S(l,"SirketKodu")!=b.Company||I(l,"Turu")!=I(h,"Turu"))throw new CardRuleException("Cari fişin satır ilişkileri uyuşmuyor.");await Customer(I(l,"CariId"),false,ct);}
// The lambda parameter b shadows the context property, which is why this.b is written out. Bank
// rows must belong to the company and be Turu 22.
var banks=await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=2 AND HareketBelgeId=@id ORDER BY ID",ct,("@id",id));if(banks.Any(b=>S(b,"SirketKodu")!=this.b.Company||I(b,"Turu")!=22))throw new CardRuleException("Fişe bağlı banka hareketi kapsamı uyuşmuyor.");
// Card spending rows are found through either link, CariFisId or the movement's
// KrediKartHarcamaId, and their installments are loaded per spending row.
var cards=await Rows("SELECT * FROM dbo.KrediKartHarcama WITH(UPDLOCK,HOLDLOCK) WHERE CariFisId IN(SELECT ID FROM dbo.CariHareketleri WHERE HareketModul=2 AND HareketBelgeId=@id) OR HarcamaId IN(SELECT KrediKartHarcamaId FROM dbo.CariHareketleri WHERE HareketModul=2 AND HareketBelgeId=@id) ORDER BY HarcamaId",ct,("@id",id));var installments=new List<Dictionary<string,object?>>();foreach(var card in cards)installments.AddRange(await Rows("SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE HarcamaId=@id ORDER BY ID",ct,("@id",I(card,"HarcamaId"))));return(h,lines,banks,cards,installments);}
 /// <summary>
 /// The hash covers every column of every row in all five lists, so any stored change alters the
 /// version.
 /// </summary>
 private static object State((Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,List<Dictionary<string,object?>> visa,List<Dictionary<string,object?>> cards,List<Dictionary<string,object?>> installments)g)=>new{g.header,g.lines,g.visa,g.cards,g.installments};
 /// <summary>
 /// Both the scope string and the version hash must match what the client received. Otherwise the
 /// user has to reopen the voucher.
 /// </summary>
 private void Check(string scope,string version,object state){if(scope!=c.Scope||version!=Version(state))throw new CardRuleException("Fiş, bağlı kayıtlar veya kullanıcı/şirket kapsamı değişti. Fişi yeniden açın.");}
 /// <summary>
 /// Refuses edits or deletes once anything depends on the voucher: a date lock, accounting, an
 /// unblocked POS, or lines that are flagged as posted, approved or locked. A line also counts as
 /// closed when its AcikTutar no longer equals ExpectedOpen, since partial closing changes it.
 /// </summary>
 private async Task GuardExisting((Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,List<Dictionary<string,object?>> visa,List<Dictionary<string,object?>> cards,List<Dictionary<string,object?>> installments)g,CancellationToken ct,bool deleting=false)
 {var h=g.header;await GuardDate(Convert.ToDateTime(h["Tarih"]),ct);if(B(h,"Muhasebelesti")||I(h,"MuhasebeFisId")>0)throw new CardRuleException("Önce bağlı muhasebe fişlerini geri alın.");if(g.visa.Any(b=>B(b,"VisaPosCozuldu")||I(b,"VisaPosVirmanFisId")>0))throw new CardRuleException("POS blokesi çözülmüş; önce çözüm işlemini geri alın.");foreach(var l in g.lines){var settled=B(l,"Muhasebelesti")||B(l,"Onaylandi")||B(l,"Kilitlendi");if(!settled){var open=N(l,"AcikTutar");var expected=await ExpectedOpen(l,ct);settled=open!=expected;}if(settled)throw new CardRuleException("Cari hareket kapatılmış, onaylı veya kilitli.");
 // No other table may reference the movement through the listed columns. The exceptions are the
 // voucher's own card spending on type 11 and note links, which Delete reverses itself.
 await SqlRecordReferenceGuard.DemandNone(conn,transaction,sec,"CariHareketleri","ID",I(l,"ID"),new[]{"CariHareketId","KarsiIslemCariHareketId","CariHareketBorcId","CariHareketAlacakId","CariFisId"},(schema,table,column)=>schema=="dbo"&&((table=="KrediKartHarcama"&&column=="CariFisId"&&I(h,"Turu")==11)||(table=="ParcaliSenetTahsilati"&&column=="CariFisId")||(table=="CekSenetHareketleri"&&column=="CariHesapFisId")),ct);}
 // Bank rows must be unflagged and unreferenced. The filter returns false, so no references are
 // tolerated.
 foreach(var bank in g.visa){if(B(bank,"Muhasebelesti")||B(bank,"Onaylandi")||B(bank,"Kilitlendi"))throw new CardRuleException("Bağlı banka hareketi korunuyor.");await SqlRecordReferenceGuard.DemandNone(conn,transaction,sec,"BankaHareketleri","ID",I(bank,"ID"),new[]{"BankaHareketId","OdemeBankaHareketId","EslenenBankaHareketId"},(_,_,_)=>false,ct);}
 // Card rows are accepted only on type 11, exactly one per line, unposted, and cross-linked to
 // their movement by id, spending id and card. Installments must be completely unpaid.
 if(g.cards.Count>0){if(I(h,"Turu")!=11||g.cards.Count!=g.lines.Count||g.cards.Any(c=>B(c,"Muhasebelesti")||I(c,"MuhasebeFisId")>0||B(c,"Onaylandi")||B(c,"Kilitlendi")||B(c,"EmaneteAlindi")||I(c,"BankaHareketId")>0||!g.lines.Any(l=>I(l,"ID")==I(c,"CariFisId")&&I(l,"KrediKartHarcamaId")==I(c,"HarcamaId")&&I(l,"KrediKartId")==I(c,"KrediKartId"))))throw new CardRuleException("Eski kredi kartı fişinin bağlantıları doğrulanamadı.");if(g.installments.Any(d=>B(d,"Odendi")||B(d,"Onaylandi")||N(d,"OdenenTutar")!=0||I(d,"KesinlesmisOdemeId")>0||I(d,"OdemeBankaFisId")>0||I(d,"OdemeKasaId")>0))throw new CardRuleException("Kart taksidi ödenmiş/onaylanmış/kesinleşmiş.");foreach(var card in g.cards)await SqlRecordReferenceGuard.DemandNone(conn,transaction,sec,"KrediKartHarcama","HarcamaId",I(card,"HarcamaId"),new[]{"HarcamaId","KrediKartHarcamaId","KrediKartiHarcamaFisId","PesinKartHarcamaId"},(schema,table,column)=>schema=="dbo"&&((table=="KrediKartHarcama"&&column=="HarcamaId")||(table=="KrediKartHarcamaDetay"&&column=="HarcamaId")||(table=="CariHareketleri"&&column=="KrediKartHarcamaId")),ct);}
 // References to the header from card spending are always tolerated. Note links are tolerated only
 // when deleting a type 2 voucher.
 await SqlRecordReferenceGuard.DemandNone(conn,transaction,sec,"CariHareketFisleri","ID",I(h,"ID"),new[]{"CariHesapFisId","CariFisId"},(schema,table,column)=>schema=="dbo"&&(table=="KrediKartHarcama"&&column=="CariFisId"||deleting&&I(h,"Turu")==2&&(table=="ParcaliSenetTahsilati"&&column=="CariFisId"||table=="CekSenetHareketleri"&&column=="CariHesapFisId")),ct);}
 /// <summary>
 /// Recomputes what Save wrote into AcikTutar: debit plus credit, divided by the rate for foreign
 /// non-85 lines. The result is passed through the column's conversion so it compares equal to the
 /// stored value.
 /// </summary>
 private async Task<decimal> ExpectedOpen(Dictionary<string,object?> l,CancellationToken ct){decimal value=N(l,"Borc")+N(l,"Alacak");if(I(l,"Turu")!=85&&I(l,"DovizTuru")>1&&N(l,"DovizKuru")>0)value/=N(l,"DovizKuru");var schema=await SqlRecordSchema.Read(conn,transaction,"CariHareketleri",sec,ct);return SqlErpDecimalConversion.Column(schema,"AcikTutar",value);}
 /// <summary>
 /// Installments are deleted before their spending rows, and bank rows before movements. The header
 /// is left for the caller to update or delete.
 /// </summary>
 private async Task Remove((Dictionary<string,object?> header,List<Dictionary<string,object?>> lines,List<Dictionary<string,object?>> visa,List<Dictionary<string,object?>> cards,List<Dictionary<string,object?>> installments)g,CancellationToken ct){foreach(var card in g.cards)await Execute("DELETE dbo.KrediKartHarcamaDetay WHERE HarcamaId=@id; DELETE dbo.KrediKartHarcama WHERE HarcamaId=@id",ct,("@id",I(card,"HarcamaId")));await Execute("DELETE dbo.BankaHareketleri WHERE HareketModul=2 AND HareketBelgeId=@id AND SirketKodu=@company; DELETE dbo.CariHareketleri WHERE HareketModul=2 AND HareketBelgeId=@id AND SirketKodu=@company",ct,("@id",I(g.header,"ID")),("@company",b.Company));}

 /// <summary>
 /// Null arguments are sent as DBNull.Value, because the command refuses a parameter whose value is
 /// null.
 /// </summary>
 private async Task Execute(string sql,CancellationToken ct,params(string,object?)[] args)
 {using var cmd=new SqlCommand(sql,conn,transaction){CommandTimeout=sec};foreach(var (k,v) in args)cmd.Parameters.AddWithValue(k,v??DBNull.Value);await cmd.ExecuteNonQueryAsync(ct);}
 private Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(conn,transaction,sql,sec,ct,args);
 /// <summary>
 /// Allows one active transaction per instance. An external transaction must be on the same
 /// connection.
 /// </summary>
 private async Task<T> Atomic<T>(Func<Task<T>> work,CancellationToken ct,SqlTransaction? external=null)
 {if(transaction is not null||external is not null&&external.Connection!=conn)throw new InvalidOperationException("Fiş transaction ilişkisi geçersiz.");
// verifySource runs before the transaction opens and again after the work, before commit. An owned
// transaction that is not committed is rolled back when the using block disposes it. An external
// one is never committed here.
assert();using var owned=external is null?(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable,ct):null;var tx=external??owned!;transaction=tx;try{var result=await work();assert();if(owned is not null)await tx.CommitAsync(ct);return result;}finally{transaction=null;}}
 /// <summary>
 /// The schema is read on every call and is used both for the decimal conversion and for
 /// validation.
 /// </summary>
 private async Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct,bool generated=false,bool source=false){var schema=await SqlRecordSchema.Read(conn,transaction,table,sec,ct);
// Generated writes pass their values through SqlErpDecimalConversion.Generated before validation.
if(generated)values=SqlErpDecimalConversion.Generated(schema,values);
// id 0 tells Validate that this is an insert.
SqlRecordSchema.Validate(schema,values,id==0);
return source?await SqlRecordWriter.WriteSourceReceipt(conn,transaction,table,key,id,values,sec,ct):await SqlRecordWriter.Write(conn,transaction,table,key,id,values,sec,ct);}
 /// <summary>
 /// Besides the SQL datetime range, a ModulKitleme row for this module or for -1 whose period
 /// covers the date blocks the operation. A lock from Jan 1 to Jan 31 on module 2 rejects Jan 15.
 /// </summary>
 private async Task GuardDate(DateTime date,CancellationToken ct,int module=2)
 {if(date<new DateTime(1753,1,1)||date.Year>=9999)throw new ArgumentException("Fiş/vade tarihi geçersiz.");var r=await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",b.Company),("@module",module),("@date",date));if(r.Count>0)throw new CardRuleException("İlgili tarih işlem için kilitli.");}
 /// <summary>
 /// Customers outside the authorization codes, or of a type hidden by the user's access, are
 /// reported as not found. Active mode also refuses Aktif false and type 90, while a null flag
 /// passes.
 /// </summary>
 private async Task<Dictionary<string,object?>> Customer(int id,bool active,CancellationToken ct){var r=(await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id),("@company",b.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();if(!c.Code(r.GetValueOrDefault("YetkiKodu"))||(!b.Access.Unrestricted&&b.Access.HiddenTypes.Contains((short)I(r,"Turu"))))throw new ErpAccessDeniedException();if(active&&(r.GetValueOrDefault("Aktif") as bool?==false||I(r,"Turu")==90))throw new CardRuleException("Pasif/arşiv cariyle yeni işlem yapılamaz.");return r;}
 /// <summary>
 /// 0 means no reference, a negative id is refused, and a positive id must match exactly one row of
 /// the company. The table and key are put into the SQL text as given.
 /// </summary>
 private async Task Reference(string table,string key,int id,CancellationToken ct){if(id<0||(id>0&&(await Rows($"SELECT [{key}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@company",ct,("@id",id),("@company",b.Company))).Count!=1))throw new ArgumentException("Şirkete ait proje veya Satış Tems(Plasiyer) seçin.");}
 /// <summary>
 /// A missing or null value reads as 0, an empty string or false. B is true only for a boxed true.
 /// </summary>
 private static int I(Dictionary<string,object?> r,string key)=>Convert.ToInt32(r.GetValueOrDefault(key)??0);private static decimal N(Dictionary<string,object?> r,string key)=>Convert.ToDecimal(r.GetValueOrDefault(key)??0);private static string S(Dictionary<string,object?> r,string key)=>Convert.ToString(r.GetValueOrDefault(key))??"";private static bool B(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key) is true;
 /// <summary>
 /// Hex SHA-256 of the JSON form of the state. Any change in values, row order or row count changes
 /// the version.
 /// </summary>
 private static string Version(object state)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state)));
 /// <summary>
 /// Decimals become invariant strings so their scale survives JSON; 12.50 stays "12.50".
 /// </summary>
 private static Dictionary<string,object?> Exact(Dictionary<string,object?> r)=>r.ToDictionary(p=>p.Key,p=>p.Value is decimal v?v.ToString(CultureInfo.InvariantCulture):p.Value);
 internal static string Amount(decimal v)=>v.ToString(CultureInfo.InvariantCulture);
}
