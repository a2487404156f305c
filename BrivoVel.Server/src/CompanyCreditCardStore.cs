/*
 * Runs the server-side work on company credit cards: the cards, the spending vouchers (a
 * KrediKartHarcama header with KrediKartHarcamaDetay installment rows and linked CariHareketleri
 * and BankaHareketleri rows), finalized payments, escrow rows and the accounting vouchers built
 * from them. Every internal operation except the two special-account calls runs inside Atomic.
 * Atomic opens a Serializable transaction and stores it in the shared transaction field, which
 * Rows, Execute, Write and the log calls pass on. Loaders such as Header, Card, BankAccount and
 * Customer lock rows and enforce access. Open and preview calls return a SHA-256 Version of the
 * loaded graph, and the matching save or delete reloads that graph and calls Check before changing
 * anything.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The connection, context, timeout and verifySource callback are shared by every operation. Atomic
/// calls verifySource before the transaction opens and again before commit. The transaction field
/// is per instance, so two overlapping operations on one instance would overwrite it.
/// </summary>
internal sealed class CompanyCreditCardStore(SqlConnection connection, CompanyCardContext context, int timeout, Action verifySource)
{
    private BankContext Bank => context.Bank;
    /// <summary>
    /// Set only while Atomic is running work and reset to null in its finally block. Any helper
    /// called outside Atomic therefore runs its commands with no transaction.
    /// </summary>
    SqlTransaction? transaction;

    /// <summary>
    /// Used only for the accounting tables. It reads the table schema, runs the values through
    /// SqlErpDecimalConversion.Generated against that schema, validates them (id 0 means insert),
    /// and writes with key column "Id". It returns the id from SqlRecordWriter. Write does the same
    /// without the decimal conversion step.
    /// </summary>
    private async Task<int> WriteGeneratedAccounting(string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema=await SqlRecordSchema.Read(connection,transaction,table,timeout,ct);
        values=SqlErpDecimalConversion.Generated(schema,values);
        SqlRecordSchema.Validate(schema,values,id==0);
        return await SqlRecordWriter.Write(connection,transaction,table,"Id",id,values,timeout,ct);
    }

    /// <summary>
    /// When id is positive the row is matched by Id. When id is 0 it is matched by Kod. A negative
    /// id matches neither branch. The company filter and the AccountingLeaf condition limit hits to
    /// this company's leaf accounts, and no match ends in CardRuleException. HOLDLOCK keeps the
    /// chosen account stable until commit.
    /// </summary>
    private async Task<Dictionary<string,object?>> AccountingAccount(int id,string code,CancellationToken ct)=>(await Rows(
        "SELECT a.Id,a.Kod,a.Adi FROM dbo.MuhasebeHesapPlani a WITH(HOLDLOCK) WHERE a.SirketKodu=@company AND ((@id>0 AND a.Id=@id) OR (@id=0 AND a.Kod=@code)) AND " + SqlCardCodeLookup.AccountingLeaf("a"),
        ct,("@id",id),("@code",code))).SingleOrDefault()
        ?? throw new CardRuleException("Geçerli alt muhasebe hesabı seçin; hesap eksik veya grup hesabı.");

    /// <summary>
    /// Builds an accounting voucher (MuhasebeFisleri plus two MuhasebeFisDetaylari lines) from a
    /// card spending voucher and links it back. All guards run before any write, and numbering is
    /// consumed only after they pass. A failure anywhere later, including the final balance check,
    /// leaves Atomic without commit, so the number reservation and the rows roll back together.
    /// </summary>
    internal async Task<int> PostAccounting(CompanyCardCommand input,CancellationToken ct)=>await Atomic(async()=>{
        if(!input.Confirmed)throw new ArgumentException("Muhasebeleştirme onayı gerekli.");
        var g=await VoucherGraph(input.Id,ct);
        Check(input.Scope,input.Version,VoucherVersion(g));
        var h=g.Header;
        // The voucher date must be free of ModulKitleme locks for modules 11, 2 and 8. Each call
        // also accepts a lock row whose module is -1.
        await GuardDate(Convert.ToDateTime(h["Tarih"]),ct,module:11);
        await GuardDate(Convert.ToDateTime(h["Tarih"]),ct,module:2);
        await GuardDate(Convert.ToDateTime(h["Tarih"]),ct,module:8);
        // Either the flag or a stored accounting voucher id counts as already posted.
        // PostAccounting sets both at the end, and MarkAccounting sets the flag alone.
        if(B(h,"Muhasebelesti")||I(h,"MuhasebeFisId")>0)throw new CardRuleException("Fiş zaten muhasebeleşmiş.");
        if(B(h,"GizliBelge")&&!context.AccountingHidden)throw new CardRuleException("Şirket ayarı gizli belge muhasebeleştirmesine izin vermiyor.");
        if(B(h,"Kilitlendi")||B(h,"EmaneteAlindi"))throw new CardRuleException("Kilitli/emanet fiş muhasebeleştirilemez.");
        // Vouchers tied to a module 38 bank movement are refused. So are vouchers referenced by a
        // Belgeler row through PesinKartHarcamaId. When SkipClosedCardPosting is set, the Belgeler
        // query is not run at all, because of the && inside the parentheses.
        if(g.BankMovements.Any(m=>I(m,"HareketModul")==38)||(!context.SkipClosedCardPosting&&(await Rows("SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE PesinKartHarcamaId=@id", ct, ("@id",input.Id))).Count>0))
            throw new CardRuleException("Fatura/dekont bağlantılı kart harcaması kendi muhasebeleştirme akışından işlenmelidir.");
        // Only vouchers with zero or one customer movement can be posted. SaveVoucher writes a
        // customer movement only in normal mode.
        if(g.Movements.Count>1)throw new CardRuleException("Çoklu cari hareketli fişin muhasebeleştirme kapsamı doğrulanamadı.");
        var card=await Card(I(h,"KrediKartId"),ct);
        var bank=await BankAccount(I(card,"BankaHesapId"),false,ct);
        // The amount, accounts, project and currency come from the single customer movement, or
        // from the header when there is none. That matches where SaveAccountingCodes stores the
        // account ids.
        var source=g.Movements.SingleOrDefault()??h;
        var normal=g.Movements.Count==1;
        // The bank-side account is the source's MuhasebeHesapId when that is positive. When it is
        // 0, the account is looked up by the bank account's MuhasebeKoduNakit code.
        var bankAccount=await AccountingAccount(I(source,"MuhasebeHesapId"),S(bank,"MuhasebeKoduNakit"),ct);
        // The customer row is loaded, which also checks access to it, only when a customer
        // movement exists. Otherwise an empty dictionary stands in.
        var customer=normal?await Customer(I(source,"CariId"),false,ct):new();
        var secondId=I(source,"MuhasebeHesapId2");
        // For header-sourced vouchers without a second account, IslemFisiMuhasebeHesapId is used
        // instead. SaveVoucher fills that field in misc mode.
        if(!normal&&secondId==0)secondId=I(h,"IslemFisiMuhasebeHesapId");
        // Normal vouchers fall back to the customer's MuhasebeKodu when no counter account id is
        // stored.
        var other=await AccountingAccount(secondId,normal?S(customer,"MuhasebeKodu"):"",ct);
        var amount=N(source,"Tutar");
        if(amount<=0)throw new ArgumentException("Muhasebeleştirilecek tutar pozitif olmalıdır.");
        // Called with the posting amount and the company rounding settings before any rows are
        // written.
        CompanyCreditCardRules.BalancedAccountingAmount(amount,context.AccountingRound,context.AccountingRoundMethod,context.AccountingRoundDebitCode);
        var department=S(h,"BolumKodu");
        // Takes the first numbering entry with a non-empty Preview for the department, then
        // Consume reserves it. The UPDLOCK/HOLDLOCK check that follows rejects the number if a
        // type 1 accounting voucher already uses it in this company.
        var number=(await ErpNumbering.Read(connection,transaction,new(Bank.Company,Bank.UserId,department,11,1),ct,true)).FirstOrDefault(n=>n.Preview!="")??throw new CardRuleException("Muhasebe fişi numara şablonu tanımlayın.");
        await ErpNumbering.Consume(connection,transaction,new(Bank.Company,Bank.UserId,department,11,1),number.Mode,number.Id,number.Preview,ct);
        if((await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Turu=1",ct,("@no",number.Preview))).Count>0)throw new CardRuleException("Muhasebe fişi numarası kullanılıyor.");
        var now=DateTime.Now;var user=Bank.UserName+" · Web App";
        // Joins voucher number, a fixed payment text, voucher description, and bank account name
        // and code with commas. Anything past 500 characters is cut off. A 620-character result
        // keeps its first 500 characters.
        var acceptedDescription=S(h,"No")+",Kredi Kartı İle Ödeme,"+S(h,"Aciklama")+","+S(bank,"HesapAdi")+","+S(bank,"HesapKodu");
        var description=acceptedDescription.Length<=500?acceptedDescription:acceptedDescription[..500];
        // The audit fields of the original card voucher are carried over, falling back to the
        // current user and time where the header has none. Tutar is the positive amount validated
        // above.
        var id=await WriteGeneratedAccounting("MuhasebeFisleri",0,new(){
            ["No"]=number.Preview,["Turu"]=(short)1,["SirketKodu"]=Bank.Company,["BolumKodu"]=department,["Tarih"]=h["Tarih"],["Aciklama"]=description,["Aciklama2"]=S(h,"Aciklama"),["Aciklama3"]="Kredi Kartı İle Ödeme",["Aciklama4"]=S(h,"No"),["Aciklama5"]="",["FormBaBs"]=false,["EdefterBelgeNo"]=S(h,"No"),["EdefterBelgeTarihi"]=h["Tarih"],["EDefterBelgeTuru"]=6,["EDefterBelgeTuruYazi"]="Makbuz",["EdefterBelgeYok"]=false,["EdefterOdemeKaydiDegil"]=false,["EdefterOdemeTuru"]=2,["EdefterOdemeTuruYazi"]="Cari Vadeli",["GizliBelge"]=h.GetValueOrDefault("GizliBelge"),["Kaydeden"]=user,["KayitTarihi"]=now,["EkleyenKullaniciId"]=Bank.UserId,["EkleyenKullaniciAdiSoyadi"]=user,["EklemeZamani"]=now,
            ["AsilBelgeKaydedenKullanici"]=h.GetValueOrDefault("EkleyenKullaniciAdiSoyadi")??user,["AsilBelgeKayitTarihi"]=h.GetValueOrDefault("EklemeZamani")??now,["AsilBelgeDuzeltenKullanici"]=h.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi")??h.GetValueOrDefault("EkleyenKullaniciAdiSoyadi")??user,["AsilBelgeDuzeltmeTarihi"]=h.GetValueOrDefault("DuzeltmeZamani")??h.GetValueOrDefault("EklemeZamani"),["BelgeNo"]="",["DefterCekildi"]=false,["Durumu"]=(short)0,["KaynakTuru"]=2,["Ozelkod"]="",["YevmiyeNo"]=-1,["Tutar"]=amount},ct);
        // The loop writes two lines. With @do false, the bank-side account is credited (Alacak =
        // amount, GirisCikisKodu 1) against the counter account. With @do true, the counter
        // account is debited. For 150 that gives Borc 0 / Alacak 150, then Borc 150 / Alacak 0.
        // Vouchers without a customer movement use currency 1 at rate 1 with DovizTutari equal to
        // the amount.
        foreach(var @do in new[]{false,true})await WriteGeneratedAccounting("MuhasebeFisDetaylari",0,new(){
            ["FisId"]=id,["HesapId"]=I(@do?other:bankAccount,"Id"),["KarsiHesap"]=I(@do?bankAccount:other,"Id"),["Borc"]=@do?amount:0m,["Alacak"]=@do?0m:amount,["Tutar"]=amount,["GirisCikisKodu"]=(short)(@do?-1:1),["Aciklama"]=description,["Durumu"]=(short)0,["BolumKodu"]=department,["GizliBelge"]=h.GetValueOrDefault("GizliBelge"),["KayitTarihi"]=now,["KaynakBelgeReferans"]=input.Id,["KaynakBelgeTuru"]=2,["KayıtEden"]=user,["MasrafMerkeziId"]=0,["ProjeKoduId"]=I(source,"ProjeId"),["SirketKodu"]=Bank.Company,["Tarih"]=h["Tarih"],["Turu"]=(short)1,["DovizTuru"]=(short)(normal?I(source,"DovizTuru"):1),["DovizKuru"]=normal?N(source,"DovizKuru"):1m,["DovizTutari"]=normal?N(source,"DovizTutar"):amount},ct);
        // With rounding on and method 1, both lines are re-read in Id order under lock, and Borc
        // and Alacak are rewritten through BalancedAccountingAmount.
        if(context.AccountingRound&&context.AccountingRoundMethod==1)foreach(var d in await Rows("SELECT Id,Borc,Alacak FROM dbo.MuhasebeFisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE FisId=@id ORDER BY Id",ct,("@id",id)))
            await WriteGeneratedAccounting("MuhasebeFisDetaylari",I(d,"Id"),new(){["Borc"]=CompanyCreditCardRules.BalancedAccountingAmount(N(d,"Borc"),true,1,context.AccountingRoundDebitCode),["Alacak"]=CompanyCreditCardRules.BalancedAccountingAmount(N(d,"Alacak"),true,1,context.AccountingRoundDebitCode)},ct);
        // If debits minus credits over the new lines is not zero, the throw makes Atomic skip the
        // commit. Everything written since the transaction began is then rolled back.
        if(N((await Rows("SELECT SUM(Borc)-SUM(Alacak) Difference FROM dbo.MuhasebeFisDetaylari WHERE FisId=@id",ct,("@id",id))).Single(),"Difference")!=0)throw new CardRuleException("Muhasebe kolon ölçekleri dengeli kayıt üretmedi; işlem geri alındı.");
        // Sets both markers that PostAccounting, MarkAccounting and GuardVoucher check, so the
        // voucher can't be posted twice or edited afterwards.
        await Write("KrediKartHarcama","HarcamaId",input.Id,new(){["Muhasebelesti"]=true,["MuhasebeFisId"]=id},ct);
        await Log(input.Id,"Firma kredi kartı fişi muhasebeleştirildi",false,ct);
        // A second log entry is written against the new accounting voucher id, next to the card
        // voucher entry written by Log.
        await ErpBusinessLog.Write(connection,transaction,timeout,Bank.Company,Bank.UserId,Bank.UserName,11,1,id,"Kredi kartından muhasebe fişi",true,ct);
        return id;
    },ct);

    /// <summary>
    /// Returns the header and customer movements with decimals as invariant strings, plus the
    /// version hash that SaveAccountingCodes expects.
    /// </summary>
    internal async Task<object> AccountingCodes(int id,CancellationToken ct)=>await Atomic(async()=>
    {var g=await VoucherGraph(id,ct);return new{Id=id,Scope=context.Scope,Version=Version(VoucherVersion(g)),Header=Exact(g.Header),Details=g.Movements.Select(Exact)};},ct);

    /// <summary>
    /// Changes the two account ids that PostAccounting reads. They go on the single customer
    /// movement when there is one, otherwise on the header. Posted vouchers are refused.
    /// </summary>
    internal async Task<int> SaveAccountingCodes(CompanyCardAccountingCodes input,CancellationToken ct)=>await Atomic(async()=>{
        var g=await VoucherGraph(input.Id,ct);
        Check(input.Scope,input.Version,VoucherVersion(g));
        if(B(g.Header,"Muhasebelesti"))throw new CardRuleException("Muhasebeleşmiş fişin hesap kodları değiştirilemez.");
        // Both ids must resolve to leaf accounts of this company before anything is written.
        // Otherwise AccountingAccount throws.
        await AccountingAccount(input.BankAccountId,"",ct);await AccountingAccount(input.CounterAccountId,"",ct);
        if(g.Movements.Count>1)throw new CardRuleException("Çoklu cari hareket için hesapları kaynak satırından düzenleyin.");
        var movement=g.Movements.SingleOrDefault();
        await Write(movement==null?"KrediKartHarcama":"CariHareketleri",movement==null?"HarcamaId":"ID",movement==null?input.Id:I(movement,"ID"),new(){
            ["MuhasebeHesapId"]=input.BankAccountId,["MuhasebeHesapId2"]=input.CounterAccountId},ct);
        await Log(input.Id,"Kredi kartı muhasebe hesap kodları düzeltildi",false,ct);
        return input.Id;
    },ct);

    /// <summary>
    /// Tells the client which follow-up to offer after a save. Posting is offered when the company
    /// setting asks for it and the voucher is neither hidden nor posted. Closing is offered when
    /// the setting asks for it and the linked customer has HesapKapatmaTipi 1. A voucher without a
    /// customer never offers closing.
    /// </summary>
    internal async Task<object> FollowUp(int id,CancellationToken ct)=>await Atomic(async()=>{var h=await Header(id,ct);
        var customerId=I(h,"CariId");
        var customer=customerId>0?await Customer(customerId,false,ct):null;
        return new{
            Id=id,
            Accounting=context.PromptAccounting&&!B(h,"GizliBelge")&&!B(h,"Muhasebelesti")&&I(h,"MuhasebeFisId")==0,
            Closing=context.PromptClosing&&customer!=null&&I(customer,"HesapKapatmaTipi")==1,
            CustomerId=customerId};},ct);

    /// <summary>
    /// Toggles the posted flag without creating an accounting voucher. Only the module 8 date lock
    /// is checked. Vouchers linked to an invoice, a module 38 bank movement or a real accounting
    /// voucher are refused. Marking a hidden voucher is refused, but unmarking one is allowed.
    /// </summary>
    internal async Task<int> MarkAccounting(CompanyCardCommand input,CancellationToken ct)=>await Atomic(async()=>{
        if(!input.Confirmed)throw new ArgumentException("Muhasebe işareti değişikliğini onaylayın.");
        var g=await VoucherGraph(input.Id,ct);Check(input.Scope,input.Version,VoucherVersion(g));
        var h=g.Header;await GuardDate(Convert.ToDateTime(h["Tarih"]),ct,module:8);
        var invoices=await Rows("SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(HOLDLOCK) WHERE PesinKartHarcamaId=@id",ct,("@id",input.Id));
        if(invoices.Count>0||g.BankMovements.Any(m=>I(m,"HareketModul")==38))throw new CardRuleException("Fatura/dekont bağlantılı kaydın muhasebe işareti kendi belgesinden değiştirilmelidir.");
        if(I(h,"MuhasebeFisId")>0)throw new CardRuleException("Bağlı muhasebe fişi var. İşaret değiştirmek yerine ilgili muhasebe fişini açın.");
        // The new state is the opposite of the stored flag, so calling this twice restores the
        // original state.
        var marked=!B(h,"Muhasebelesti");
        if(marked&&B(h,"GizliBelge"))throw new CardRuleException("Gizli belgeye muhasebe işareti konamaz.");
        await Write("KrediKartHarcama","HarcamaId",input.Id,new(){["Muhasebelesti"]=marked,["MuhasebeFisId"]=0},ct);await Log(input.Id,marked?"Kredi kartı fişi muhasebeleşti olarak işaretlendi":"Kredi kartı fişi muhasebe işareti kaldırıldı",false,ct);return input.Id;},ct);

    /// <summary>
    /// Open escrow rows are those whose Kapatıldı is NULL or 0. A row belongs to the voucher when
    /// Aciklama equals the key exactly or starts with the key followed by " |". For id 42 that
    /// matches "Kredi Kart Fiş Id:42 | No:…" but not "Kredi Kart Fiş Id:420 | …", which is the form
    /// Entrust writes.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> EntrustRows(int id,CancellationToken ct)=>await Rows("SELECT * FROM dbo.EmanetTakibiKasaBanka WITH(UPDLOCK,HOLDLOCK) WHERE Tur=N'KrediKartı' AND (Aciklama=@key OR Aciklama LIKE @prefix) AND (Kapatıldı IS NULL OR Kapatıldı=0) ORDER BY Id",ct,("@key","Kredi Kart Fiş Id:"+id),("@prefix","Kredi Kart Fiş Id:"+id+" |%"));

    /// <summary>
    /// The version covers the voucher graph and its open escrow rows. An escrow row added between
    /// preview and Entrust therefore fails Check.
    /// </summary>
    internal async Task<object> EntrustPreview(int id,CancellationToken ct)=>await Atomic(async()=>{
        var g=await VoucherGraph(id,ct);
        if(B(g.Header,"EmaneteAlindi"))throw new CardRuleException("Bu kredi kartı fişi zaten emanete alınmış.");var open=await EntrustRows(id,ct);
        return new{Id=id,Scope=context.Scope,Version=Version(new{Voucher=VoucherVersion(g),Open=open}),Number=S(g.Header,"No"),Amount=N(g.Header,"Tutar").ToString(System.Globalization.CultureInfo.InvariantCulture),
            HasOpen=open.Count>0};},ct);

    /// <summary>
    /// Writes one KrediKartı escrow row for the voucher total and flags the voucher as entrusted.
    /// It returns the new escrow row id.
    /// </summary>
    internal async Task<int> Entrust(CompanyCardEntrust input,CancellationToken ct)=>await Atomic(async()=>{
        if(!input.Confirmed)throw new ArgumentException("Emanete gönderimi onaylayın.");
        var g=await VoucherGraph(input.Id,ct);var open=await EntrustRows(input.Id,ct);
        Check(input.Scope,input.Version,new{Voucher=VoucherVersion(g),Open=open});
        var h=g.Header;
        if(B(h,"EmaneteAlindi"))throw new CardRuleException("Bu kredi kartı fişi zaten emanete alınmış.");
        // An existing open escrow row allows another send only with the separate RepeatConfirmed
        // flag.
        if(open.Count>0&&!input.RepeatConfirmed)throw new CardRuleException("Açık emanet kaydı var. Tekrar gönderim ayrıca onaylanmalıdır.");
        var card=await Card(I(h,"KrediKartId"),ct);
        var now=DateTime.Now;
        var actorRaw=Bank.UserName+" · Web App";
        var actor=actorRaw.Length<=500?actorRaw:actorRaw[..500];
        // The text starts with the key that EntrustRows searches for. Trim removes only leading
        // and trailing spaces, so the " | " separators survive, and the result is cut to 500
        // characters.
        var descriptionRaw=$"Kredi Kart Fiş Id:{input.Id} | No:{S(h,"No")} | {S(card,"KartAdi")} | {S(h,"Aciklama")}".Trim();
        var description=descriptionRaw.Length<=500?descriptionRaw:descriptionRaw[..500];
        // The escrow row carries the voucher total as Alacak with Borc 0, and starts open and
        // unapproved.
        var id=await Write("EmanetTakibiKasaBanka","Id",0,new(){["Tarih"]=h["Tarih"],["EmaneteAktarimTarihi"]=now,["Tur"]="KrediKartı",["Aciklama"]=description,["Borc"]=0m,["Alacak"]=N(h,"Tutar"),["Kapatıldı"]=false,["Onaylandi"]=false,["OnayTarihi"]=null,["Onaylayan"]=null},ct);
        // EmaneteAlindi blocks PostAccounting, a second Entrust, and GuardVoucher (so delete and
        // re-save).
        await Write("KrediKartHarcama","HarcamaId",input.Id,new(){["EmaneteAlindi"]=true,["EmaneteAlinmaZamani"]=now,["EmaneteAlan"]=actor},ct);
        await Log(input.Id,$"Kredi kartı fişi emanete gönderildi · Emanet Id:{id}",false,ct);return id;},ct);

    /// <summary>
    /// A missing key or null value gives 0. Any other value goes through Convert.ToInt32, which
    /// throws on values that can't be converted.
    /// </summary>
    internal static int I(Dictionary<string,object?> row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0);
    internal static decimal N(Dictionary<string,object?> row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0m);
    /// <summary>
    /// A missing key or null value gives an empty string.
    /// </summary>
    internal static string S(Dictionary<string,object?> row,string key)=>Convert.ToString(row.GetValueOrDefault(key))??"";
    /// <summary>
    /// Only a boxed bool true counts. Null, a missing key, or a non-bool value such as 1 all give
    /// false.
    /// </summary>
    internal static bool B(Dictionary<string,object?> row,string key)=>row.GetValueOrDefault(key) is true;
    /// <summary>
    /// Serializes the value to JSON and returns its SHA-256 hash as 64 uppercase hex characters.
    /// Any change in any serialized column, or in the key order of a dictionary, produces a
    /// different hash. That is what Check compares.
    /// </summary>
    internal static string Version(object value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// Turns decimals into invariant-culture strings so their stored scale reaches the client, for
    /// example 1234.50m becomes "1234.50". Other values pass through unchanged.
    /// </summary>
    internal static Dictionary<string,object?> Exact(Dictionary<string,object?> row)=>row.ToDictionary(
        p=>p.Key,p=>p.Value is decimal n?n.ToString(System.Globalization.CultureInfo.InvariantCulture):p.Value);
    private Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params(string,object?)[] args)=>
        SqlRowReader.Read(connection,transaction,sql,timeout,ct,args.Prepend(("@company",Bank.Company)).ToArray());
    private async Task Execute(string sql,CancellationToken ct,params(string,object?)[] args)
    {using var q=new SqlCommand(sql,connection,transaction){CommandTimeout=timeout};
        foreach(var(name,value)in args.Prepend(("@company",Bank.Company)))q.Parameters.AddWithValue(name,value??DBNull.Value);
        await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// Validates the values against the table schema (id 0 means insert) before SqlRecordWriter
    /// writes them. It returns the id reported by the writer, so for inserts that is the new key.
    /// </summary>
    private async Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)
    {SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,transaction,table,timeout,ct),values,id==0);return await SqlRecordWriter.Write(connection,transaction,table,key,id,values,timeout,ct);}

    /// <summary>
    /// The order is: verifySource, begin a Serializable transaction, publish it in the field, run
    /// the work, verifySource again, commit. If the work or the second check throws, there is no
    /// commit, and disposing the uncommitted SqlTransaction rolls it back. The finally block clears
    /// the field either way.
    /// </summary>
    private async Task<T> Atomic<T>(Func<Task<T>> work,CancellationToken ct)
    {verifySource();using var t=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try{transaction=t;var result=await work();verifySource();await t.CommitAsync(ct);return result;}finally{transaction=null;}}
    /// <summary>
    /// The scope must equal the current context scope. The version must equal the hash of the graph
    /// reloaded inside this transaction. New records compare against an empty object, whose hash
    /// OpenVoucher and OpenCard hand out for id 0 or copies.
    /// </summary>
    private void Check(string scope,string version,object graph)
    {if(scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Kaydı yeniden açın.");
        if(version!=Version(graph))throw new CardRuleException("Kayıt veya bağlantıları değişti. Listeyi yenileyin.");}
    /// <summary>
    /// Every card business-log entry uses the fixed module pair 8 and 11. added and deleted mark
    /// inserts and deletions, and details can carry extra fields.
    /// </summary>
    private Task Log(int id,string description,bool added,CancellationToken ct,bool deleted=false,string? details=null)=>ErpBusinessLog.Write(
        connection,transaction,timeout,Bank.Company,Bank.UserId,Bank.UserName,8,11,id,description,added,ct,deleted,null,details);

    /// <summary>
    /// Dates before 1753-01-01 or in year 9999 are rejected before any query runs. After that, a
    /// ModulKitleme row for the given module or -1 whose Baslangic–Bitis range contains the date,
    /// ends included, blocks the call. The module defaults to 2.
    /// </summary>
    private async Task GuardDate(DateTime date,CancellationToken ct,int module=2)
    {if(date<new DateTime(1753,1,1)||date.Year>=9999)throw new ArgumentException("Tarih geçersiz.");
        if((await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date",ct,(
            "@module",module),("@date",date))).Count>0)throw new CardRuleException("İlgili tarih modül için kilitli."); }

    /// <summary>
    /// The row must belong to the company and pass the context's authorization code check,
    /// otherwise ErpAccessDeniedException. With active set, Aktif false or a HesapTuru other than 0
    /// or 2 is refused. A null Aktif passes.
    /// </summary>
    private async Task<Dictionary<string,object?>> BankAccount(int id,bool active,CancellationToken ct)
    {var r=(await Rows("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!context.Code(r.GetValueOrDefault("YetkiKodu")))throw new ErpAccessDeniedException();
        if(active&&(r.GetValueOrDefault("Aktif") is false||I(r,"HesapTuru")is not(0 or 2)))throw new CardRuleException("Aktif ticari banka hesabı seçin (hesap türü 0 veya 2).");
        return r;}

    /// <summary>
    /// The card row is locked with UPDLOCK and checked for company and authorization code. Its bank
    /// account must also be accessible, though not active, so an inaccessible bank account hides
    /// the card too.
    /// </summary>
    private async Task<Dictionary<string,object?>> Card(int id,CancellationToken ct)
    {var row=(await Rows("SELECT * FROM dbo.KrediKartlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!context.Code(row.GetValueOrDefault("YetkiKodu")))throw new ErpAccessDeniedException();
        await BankAccount(I(row,"BankaHesapId"),active:false,ct);return row;}

    /// <summary>
    /// Denies access when the authorization code fails, or when access is restricted and the
    /// customer's Turu is one of the hidden types. With active set, Aktif false or Turu 90 is
    /// refused.
    /// </summary>
    private async Task<Dictionary<string,object?>> Customer(int id,bool active,CancellationToken ct)
    {var c=(await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!context.Code(c.GetValueOrDefault("YetkiKodu")) || (!Bank.Access.Unrestricted && Bank.Access.HiddenTypes.Contains((short)I(c,"Turu"))))throw new ErpAccessDeniedException();
        if(active&&(c.GetValueOrDefault("Aktif") is false||I(c,"Turu")==90))throw new CardRuleException("Pasif/arşiv cariyle yeni işlem yapılamaz.");
        return c;}

    /// <summary>
    /// Loads the voucher header under lock. The department must be allowed, hidden vouchers need
    /// CanHidden, and the linked card and any linked customer must be accessible. Every voucher and
    /// detail graph enters through here.
    /// </summary>
    private async Task<Dictionary<string,object?>> Header(int id,CancellationToken ct)
    {var row=(await Rows("SELECT * FROM dbo.KrediKartHarcama WITH(UPDLOCK,HOLDLOCK) WHERE HarcamaId=@id AND SirketKodu=@company",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!context.Department(row["BolumKodu"])||(B(row,"GizliBelge")&&!context.CanHidden))throw new ErpAccessDeniedException();
        await Card(I(row,"KrediKartId"),ct);
        if(I(row,"CariId")>0)await Customer(I(row,"CariId"),false,ct);
        return row;
    }

    /// <summary>
    /// Returns every installment row of the voucher, locked, in ID order.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> DetailRows(int voucher,CancellationToken ct)=>await Rows("SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE HarcamaId=@id ORDER BY ID",ct,("@id",voucher));

    /// <summary>
    /// The detail is found by ID alone. Company, department and access checks come from loading its
    /// header through Header. The sibling list includes the detail itself.
    /// </summary>
    private async Task<(Dictionary<string,object?>Detail,Dictionary<string,object?>Header,List<Dictionary<string,object?>>Siblings)> DetailGraph(int id,CancellationToken ct)
    {
        var detail=(await Rows("SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        var header=await Header(I(detail,"HarcamaId"),ct);var siblings=await DetailRows(I(header,"HarcamaId"),ct);
        // The detail and every sibling must carry the header's card id. Otherwise the graph is
        // refused.
        if(I(detail,"KrediKartId")!=I(header,"KrediKartId")||siblings.Any(d=>I(d,"KrediKartId")!=I(header,"KrediKartId")))throw new CardRuleException("Kart/harcama bağlantısı tutarsız.");
        // Adding the card's version to the header makes any change to the card also change the
        // detail version.
        header["WebCardVersion"]=Version(await Card(I(detail,"KrediKartId"),ct));return(detail,header,siblings);
    }
    private static object DetailVersion((Dictionary<string,object?>Detail,Dictionary<string,object?>Header,List<Dictionary<string,object?>> Siblings) g)=>new{g.Detail,g.Header,g.Siblings};

    /// <summary>
    /// Id 0 returns an empty row. A copy returns Id 0 and the hash of an empty dictionary, so
    /// SaveCard treats it as a new card and the hashes match.
    /// </summary>
    internal async Task<object> OpenCard(int id,bool copy,CancellationToken ct)=>await Atomic<object>(async()=>{
        var row=id>0?await Card(id,ct):new Dictionary<string,object?>();
        return new{Id=copy?0:id,Scope=context.Scope,Version=Version(copy?new Dictionary<string,object?>():row),Row=Exact(row),Copy=copy};},ct);

    internal async Task<int> SaveCard(CompanyCardSave input,CancellationToken ct)=>await Atomic(async()=>
    {
        // Requires a non-negative id, a non-blank name, a set expiry, a closing day of 1–31 and
        // payment days of 0–366.
        if(input.Id<0||string.IsNullOrWhiteSpace(input.Name)||input.Expiry==default||input.ClosingDay is <1 or>31||input.PaymentDays is<0or>366)throw new ArgumentException("Açıklama, son kullanım tarihi ve hesap kesim günlerini kontrol edin.");
        var current=input.Id>0?await Card(input.Id,ct):new Dictionary<string,object?>();
        Check(input.Scope,input.Version,current);
        // The selected bank account must be active and of type 0 or 2.
        await BankAccount(input.BankId,active:true,ct);
        // The trimmed name must not be used by any other KrediKartlari row. The query has no
        // SirketKodu filter, so names from other companies also count.
        if((await Rows("SELECT Id FROM dbo.KrediKartlari WITH(UPDLOCK,HOLDLOCK) WHERE KartAdi=@name AND Id<>@id",ct,("@name",input.Name.Trim()),("@id",input.Id))).Count>0)throw new CardRuleException("Açıklama başka bir kredi kartında kullanılıyor.");
        var values=new Dictionary<string,object?>{["KartAdi"]=input.Name.Trim(),["KartSon4No"]=input.Number??"",["SktTarihi"]=input.Expiry.Date,["Limit"]=input.Limit,["HesapKesimGunu"]=input.ClosingDay,["OdemeHesapKesimGunSayisi"]=input.PaymentDays,["BankaHesapId"]=input.BankId,["CariKodu"]=input.CustomerCode??""};
        // SirketKodu is written only on insert, so an update never moves a card to another
        // company.
        if(input.Id==0)values["SirketKodu"]=Bank.Company;
        var id=await Write("KrediKartlari","Id",input.Id,values,ct);await Log(id,"Firma kredi kartı",input.Id==0,ct);return id;
    },ct);

    /// <summary>
    /// Refuses deletion while any of the listed columns still reference the card id. Unlike the
    /// other DemandNone calls in this class, the predicate accepts no schema/table/column triple.
    /// </summary>
    private async Task GuardCardDelete(int id,CancellationToken ct)
    {await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"KrediKartlari","Id",id,["KrediKartId","KrediKartiId","KartId","PesinFirmaKKartId"],static(_,_,_)=>false,ct); }

    /// <summary>
    /// Runs the reference guard at preview time, so a blocked deletion shows up before the user
    /// confirms.
    /// </summary>
    internal async Task<object> DeleteCardPreview(int id,CancellationToken ct)=>await Atomic(async()=>{
        var row=await Card(id,ct);await GuardCardDelete(id,ct);
        return new{Id=id,Scope=context.Scope,Version=Version(row),Name=S(row,"KartAdi")};},ct);

    internal async Task<int> DeleteCard(CompanyCardCommand input,CancellationToken ct)=>await Atomic(async()=>{
        if(!input.Confirmed)throw new ArgumentException("Silme onayı gerekli.");
        var old=await Card(input.Id,ct);
        Check(input.Scope,input.Version,old);await GuardCardDelete(input.Id,ct);
        // The delete is scoped by company in addition to the id that Card has already checked.
        await Execute("DELETE dbo.KrediKartlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id));
        await Log(input.Id,"Firma kredi kartı silindi",false,ct,true,ErpBusinessLog.Fields(("Kart Adı",old.GetValueOrDefault("KartAdi")),("Son 4 Hane",old.GetValueOrDefault("KartSon4No"))));return input.Id;},ct);

    /// <summary>
    /// Returns the detail and header with decimals as strings, plus the detail version that
    /// SaveDetail, Batch and Reschedule check.
    /// </summary>
    internal async Task<object> OpenDetail(int id,CancellationToken ct)=>await Atomic(async()=>{
        var g=await DetailGraph(id,ct);
        return new{Id=id,Scope=context.Scope,Version=Version(DetailVersion(g)),Detail=Exact(g.Detail),Header=Exact(g.Header)};},ct);

    /// <summary>
    /// Accepts 1–1000 distinct positive ids and visits them in ascending order, which keeps the
    /// lock order stable. It totals Tutar over all of them. When they all belong to one card, the
    /// payment date comes from that card's current period. Otherwise CardId is 0 and today is
    /// returned.
    /// </summary>
    internal async Task<object> Selection(int[] ids,CancellationToken ct,string mode="movements")=>await Atomic(async()=>{
        if(ids==null||ids.Length is<1 or>1000||ids.Any(j=>j<=0)||ids.Distinct().Count()!=ids.Length)throw new ArgumentException("Geçerli harcama kayıtlarını seçin.");
        var items=new List<object>();decimal total=0;var cards=new HashSet<int>();
        if(mode!="movements"&&mode!="approve"&&mode!="finalize")throw new ArgumentException("Harcama modu geçersiz.");
        foreach(var id in ids.Order()){var g=await DetailGraph(id,ct);await EnsureDetailMode(mode,g.Detail,g.Header,ct);cards.Add(I(g.Detail,"KrediKartId"));total+=N(g.Detail,"Tutar");items.Add(new{Id=id,Version=Version(DetailVersion(g))});}
        var cardId=cards.Count==1?cards.Single():0;
        var date=DateTime.Today;
        if(cardId>0){var card=await Card(cardId,ct);date=CompanyCreditCardRules.Period(DateTime.Today,I(card,"HesapKesimGunu"),I(card,"OdemeHesapKesimGunSayisi")).PaymentDate;}
        return new{Scope=context.Scope,Items=items,CardId=cardId,Amount=total.ToString(System.Globalization.CultureInfo.InvariantCulture),PaymentDate=date};},ct);

    /// <summary>
    /// Approve mode needs an approved header and a detail with a DateTime Vade. Finalize mode needs
    /// an unfinalized detail that FinalizationDue accepts for today and the card's closing day.
    /// Movements mode adds no rule.
    /// </summary>
    private async Task EnsureDetailMode(string mode,Dictionary<string,object?>detail,Dictionary<string,object?>header,CancellationToken ct)
    {
        if(mode=="approve"&&(!B(header,"Onaylandi")||detail.GetValueOrDefault("Vade") is not DateTime))throw new CardRuleException("Bu onay ekranında yalnız başlığı onaylı ve vadeli fiş detayları işlenebilir.");
        if(mode=="finalize"){var card=await Card(I(detail,"KrediKartId"),ct);
            if(detail.GetValueOrDefault("KesinlesmisOdemeId")!=null||!CompanyCreditCardRules.FinalizationDue(detail.GetValueOrDefault("Vade")as DateTime?,DateTime.Today,I(card,"HesapKesimGunu")))throw new CardRuleException("Kesinleştirme için seçili kartın güncel dönemindeki kesinleşmemiş harcamalarını seçin.");}
    }

    /// <summary>
    /// Edits one installment row. Both the new and the stored date must be outside module 2 locks.
    /// </summary>
    internal async Task<int> SaveDetail(CompanyCardDetailSave input,CancellationToken ct)=>await Atomic(async()=>
    {
        var graph=await DetailGraph(input.Id,ct);Check(input.Scope,input.Version,DetailVersion(graph));
        await GuardDate(input.Date,ct);await GuardDate(Convert.ToDateTime(graph.Detail["Tarih"]),ct);
        CompanyCreditCardRules.ValidateDetail(B(graph.Detail,"Onaylandi"),input.Date,input.DueDate,input.Amount,input.PaidAmount);
        // Rows linked to a cash or bank payment or a finalized payment are refused.
        if(I(graph.Detail,"OdemeKasaId")>0||I(graph.Detail,"OdemeBankaFisId")>0||I(graph.Detail,"KesinlesmisOdemeId")>0)throw new CardRuleException("Ödeme/kesinleşme bağlantılı hareket kaynak işleminden düzeltilmelidir.");
        // When Paid is set, the paid amount is the full amount. Odendi is also set when the paid
        // amount equals the amount, so Amount 200 with PaidAmount 200 is stored as paid even with
        // Paid false.
        var paid=input.Paid?input.Amount:input.PaidAmount;
        await Write("KrediKartHarcamaDetay","ID",input.Id,new(){["Aciklama"]=input.Description?.Trim()??"",["Tarih"]=input.Date.Date,["Vade"]=input.DueDate.Date,["Tutar"]=input.Amount,["OdenenTutar"]=paid,["Odendi"]=input.Paid||paid==input.Amount},ct);
        await Log(input.Id,"Firma kredi kartı hareketi düzeltildi",false,ct);return input.Id;
    },ct);

    /// <summary>
    /// Applies one action to up to 1000 installment rows. Every row is validated before anything is
    /// written, so one bad row rolls back the whole batch.
    /// </summary>
    internal async Task<int> Batch(CompanyCardBatch input,CancellationToken ct)=>await Atomic(async()=>
    {
        if(input.Scope!=context.Scope)throw new CardRuleException("Oturum değişti. Listeyi yenileyin.");
        if(input.Items==null||input.Items.Count is <1 or>1000||input.Items.Any(i=>i==null||i.Id<=0)||input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Count||!input.Confirmed)throw new ArgumentException("Geçerli kayıtları seçip işlemi onaylayın.");
        if(input.Action!="approve"&&input.Action!="unapprove"&&input.Action!="paid"&&input.Action!="waiting"&&input.Action!="finalize")throw new ArgumentException("İşlem geçersiz.");
        // Approve mode allows only approve, and finalize mode allows only finalize. Movements mode
        // allows any of the five actions.
        if(input.Mode is not("movements"or"approve"or"finalize")||(input.Mode=="approve"&&input.Action!="approve")||(input.Mode=="finalize"&&input.Action!="finalize"))throw new ArgumentException("Harcama modu ve işlem uyuşmuyor.");
        if(((input.Action is "approve" or "unapprove")&&!context.CanApprove)||(input.Action=="finalize"&&!context.CanFinalize))throw new ErpAccessDeniedException();
        var graphs=new List<(Dictionary<string,object?>Detail,Dictionary<string,object?>Header,List<Dictionary<string,object?>>Siblings)>();
        // Rows are visited in ascending id order. A finalize action uses the finalize rule even in
        // movements mode.
        foreach(var s in input.Items.OrderBy(s=>s.Id)){var g=await DetailGraph(s.Id,ct);Check(input.Scope,s.Version,DetailVersion(g));await EnsureDetailMode(input.Action=="finalize"?"finalize":input.Mode,g.Detail,g.Header,ct);await GuardDate(Convert.ToDateTime(g.Detail["Tarih"]),ct);graphs.Add(g);}
        var finalizationId=0;
        if(input.Action=="finalize"){
            // Finalizing needs one card id that matches every row, no row already finalized, and a
            // due date outside locks. The new payment row stores the client's Amount, not the sum
            // of the rows.
            if(input.CardId<=0||input.DueDate is null||graphs.Any(g=>I(g.Detail,"KrediKartId")!=input.CardId||g.Detail.GetValueOrDefault("KesinlesmisOdemeId")!=null))
                throw new ArgumentException("Aynı kartın kesinleşmemiş harcamalarını, vade ve geçerli tutarı seçin.");
            await GuardDate(input.DueDate.Value,ct);
            finalizationId=await Write("KrediKartiKesinlesmisOdemeler","Id",0,new(){["KartId"]=input.CardId,["Vade"]=input.DueDate.Value.Date,["KesinlesmisTutar"]=input.Amount,["Aciklama"]=DateTime.Now},ct);
        }
        var count=0;
        foreach(var g in graphs)
        {
            // Rows already in the requested approval state are skipped and not counted.
            if((input.Action=="approve"&&B(g.Detail,"Onaylandi"))||(input.Action=="unapprove"&&!B(g.Detail,"Onaylandi")))continue;
            Dictionary<string,object?> values;
            if(input.Action is "approve" or "unapprove")values=new(){["Onaylandi"]=input.Action=="approve",["OnayTarihi"]=input.Action=="approve"?DateTime.Now:null,["Onaylayan"]=input.Action=="approve"?Bank.UserName+" · Web App":null};
            else if(input.Action=="finalize")values=new(){["KesinlesmisOdemeId"]=finalizationId};
            else
            {
                // The paid and waiting actions are refused for approved rows and rows linked to a
                // payment. Paid sets OdenenTutar to Tutar, and waiting sets it to 0.
                if(B(g.Detail,"Onaylandi")||I(g.Detail,"OdemeKasaId")>0||I(g.Detail,"OdemeBankaFisId")>0)throw new CardRuleException("Onaylı veya ödeme bağlı kaydın ödeme durumu değiştirilemez.");
                values=new(){["Odendi"]=input.Action=="paid",["OdenenTutar"]=input.Action=="paid"?N(g.Detail,"Tutar"):0m};
            }
            await Write("KrediKartHarcamaDetay","ID",I(g.Detail,"ID"),values,ct);await Log(I(g.Detail,"ID"),"Firma kredi kartı hareketi · "+input.Action,false,ct);count++;}
        if(finalizationId>0)await Log(finalizationId,"Firma kredi kartı harcamaları kesinleştirildi",true,ct);
        // Finalizing returns the new payment id. Other actions return the number of changed rows,
        // so approving 5 rows of which 2 were already approved returns 3.
        return finalizationId>0?finalizationId:count;
    },ct);

    /// <summary>
    /// Splits one unpaid installment into the plan from CompanyCreditCardRules.Reschedule. The
    /// voucher's other installments are then renumbered around the new ones.
    /// </summary>
    internal async Task<int> Reschedule(CompanyCardReschedule input,CancellationToken ct)=>await Atomic(async()=>
    {
        var g=await DetailGraph(input.Id,ct);Check(input.Scope,input.Version,DetailVersion(g));await GuardDate(Convert.ToDateTime(g.Detail["Tarih"]),ct);
        var h=g.Detail;CompanyCreditCardRules.EnsureReschedulable(B(h,"Onaylandi"),B(h,"Odendi"),N(h,"OdenenTutar"),I(h,"KesinlesmisOdemeId"),I(h,"OdemeBankaFisId"),I(h,"OdemeKasaId"));
        if(input.Count==1&&input.DeferredMonths==0)throw new ArgumentException("Taksit sayısı 1 ve erteleme 0 iken harcama değişmez.");
        var plan=CompanyCreditCardRules.Reschedule(Convert.ToDateTime(h["Vade"]),N(h,"Tutar"),input.Count,input.DeferredMonths);
        var customer=I(g.Header,"CariId")>0?await Customer(I(g.Header,"CariId"),false,ct):new Dictionary<string,object?>();
        // Without a linked customer, the name is taken from the text after "Cari Hesap :" in the
        // detail description, which SaveVoucher writes there.
        var customerName=S(customer,"Adi");if(customerName==""&&S(h,"Aciklama").Contains("Cari Hesap :"))customerName=S(h,"Aciklama").Split("Cari Hesap :",2)[1].Trim();
        // When this detail is the voucher's only installment, the deferral becomes the month
        // distance from header date to the first new due date, floored at 0. A header in month 3
        // and a first due date in month 1 of the next year give 12+1-3 = 10.
        var remove=g.Siblings.Count==1;var detailMonths=input.DeferredMonths;
        if(remove){var start=Convert.ToDateTime(g.Header["Tarih"]??plan[0].DueDate);detailMonths=Math.Max(0,(plan[0].DueDate.Year-start.Year)*12+plan[0].DueDate.Month-start.Month);}
        var detailPlan=plan.Select((x,i)=>{var values=i==0?new Dictionary<string,object?>(h):new Dictionary<string,object?>{["HarcamaId"]=h["HarcamaId"],["KrediKartId"]=h["KrediKartId"],["Tarih"]=h["Tarih"],["ProjeId"]=h.GetValueOrDefault("ProjeId"),["Onaylandi"]=false};
            values["Tutar"]=x.Amount;values["Vade"]=x.DueDate;values["Odendi"]=false;values["OdenenTutar"]=0m;
            // New and untouched rows are merged and sorted by due date, with null dates last. On
            // equal dates, existing rows come before new ones, then plan order, then ID.
            return(Values:values,New:true,Order:i);}).Concat(g.Siblings.Where(d=>I(d,"ID")!=input.Id).Select(d=>(Values:d,New:false,Order:0)))
            .OrderBy(d=>Convert.ToDateTime(d.Values["Vade"]??DateTime.MaxValue)).ThenBy(d=>d.New?1:0).ThenBy(d=>d.Order).ThenBy(d=>I(d.Values,"ID")).ToList();
        // New rows get a fresh "count / position Taksit" text. Existing rows only have a leading
        // "x / y Taksit" replaced, so "3 / 2 Taksit, …" at position 4 of 5 becomes "5 / 4 Taksit,
        // …". Text without that prefix is kept.
        for(var i=0;i<detailPlan.Count;i++){var item=detailPlan[i];var values=item.Values;var id=I(values,"ID");var description=item.New?$"{detailPlan.Count} / {i+1} Taksit, {detailMonths} Ertelemeli"+(customerName==""?"":", Cari Hesap :"+customerName):Regex.Replace(S(values,"Aciklama"),@"^\s*\d+\s*/\s*\d+\s*Taksit",$"{detailPlan.Count} / {i+1} Taksit");
            // For new rows the ID key is removed before writing all columns, keyed by the id read
            // earlier. Existing rows get only TaksitNo and Aciklama.
            if(item.New){values.Remove("ID");values["TaksitNo"]=i+1;values["Aciklama"]=description;await Write("KrediKartHarcamaDetay","ID",id,values,ct);}else await Write("KrediKartHarcamaDetay","ID",id,new(){["TaksitNo"]=i+1,["Aciklama"]=description},ct);}
        var headerValues=new Dictionary<string,object?>{["TaksitSayisi"]=detailPlan.Count};
        // Installment amount, deferral and start date are rewritten only when this detail was the
        // voucher's only one. Otherwise only the total count changes.
        if(remove){headerValues["TaksitTutari"]=plan[0].Amount;headerValues["ErtelemeSayisi"]=detailMonths;headerValues["OdemeBaslangicTarihi"]=plan[0].DueDate;}
        await Write("KrediKartHarcama", "HarcamaId", I(g.Header, "HarcamaId"), headerValues, ct);
        await Log(input.Id,"Firma kredi kartı harcaması taksitlendirildi",false,ct);return input.Id;
    },ct);

    /// <summary>
    /// Scopes the payment to the company through its card. Each installment linked to the payment
    /// is loaded as a full detail graph and must belong to the same card.
    /// </summary>
    private async Task<(Dictionary<string,object?>Row,List<object>Graphs)> FinalizedGraph(int id,CancellationToken ct)
    {
        var row=(await Rows("SELECT o.* FROM dbo.KrediKartiKesinlesmisOdemeler o WITH(UPDLOCK,HOLDLOCK) JOIN dbo.KrediKartlari k WITH(HOLDLOCK) ON k.Id=o.KartId WHERE o.Id=@id AND k.SirketKodu=@company",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        await Card(I(row,"KartId"),ct);
        var details=await Rows("SELECT ID FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE KesinlesmisOdemeId=@id ORDER BY ID",ct,("@id",id));
        var graphs=new List<object>();
        foreach(var d in details){var g=await DetailGraph(I(d,"ID"),ct);
            if(I(g.Detail,"KrediKartId")!=I(row,"KartId"))throw new CardRuleException("Kesinleşme farklı kart harcamasına bağlı.");
            graphs.Add(DetailVersion(g));}
        return(row,graphs);
    }
    private static object FinalizedVersion((Dictionary<string,object?>Row,List<object>Graphs) g)=>new{g.Row,g.Graphs};

    /// <summary>
    /// The row's decimals are sent as strings. The linked graphs are returned as loaded.
    /// </summary>
    internal async Task<object> OpenFinalized(int id,CancellationToken ct)=>await Atomic(async()=>{
        var g=await FinalizedGraph(id,ct);
        return new{Id=id,Scope=context.Scope,Version=Version(FinalizedVersion(g)),Finalized=new{Row=Exact(g.Row),g.Graphs}};},ct);

    /// <summary>
    /// Rewrites Vade, KesinlesmisTutar and Aciklama of the payment after a version check and a
    /// module 2 date guard on the new due date.
    /// </summary>
    internal async Task<int> SaveFinalized(CompanyCardFinalizedSave input,CancellationToken ct)=>await Atomic(async()=>{
        var g=await FinalizedGraph(input.Id,ct);Check(input.Scope,input.Version,FinalizedVersion(g));
        await GuardDate(input.DueDate,ct);
        await Write("KrediKartiKesinlesmisOdemeler","Id",input.Id,new(){["Vade"]=input.DueDate.Date,["KesinlesmisTutar"]=input.Amount,["Aciklama"]=input.FinalizedAt},ct);
        await Log(input.Id,"Kesinleşmiş kredi kartı ödemesi düzeltildi",false,ct);return input.Id;},ct);

    internal async Task<int> DeleteFinalized(CompanyCardCommand input,CancellationToken ct)=>await Atomic(async()=>{
        if(!input.Confirmed)throw new ArgumentException("Silme onayı gerekli.");
        var g=await FinalizedGraph(input.Id,ct);Check(input.Scope,input.Version,FinalizedVersion(g));
        // Only references from KrediKartHarcamaDetay.KesinlesmisOdemeId are let through. The next
        // statement clears them before the row is deleted.
        await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"KrediKartiKesinlesmisOdemeler","Id",input.Id,["KesinlesmisOdemeId"],
            static(s,t,k)=>s=="dbo"&&t=="KrediKartHarcamaDetay"&&k=="KesinlesmisOdemeId",ct);
        await Execute("UPDATE dbo.KrediKartHarcamaDetay SET KesinlesmisOdemeId=NULL WHERE KesinlesmisOdemeId=@id",ct,("@id",input.Id));
        await Execute("DELETE dbo.KrediKartiKesinlesmisOdemeler WHERE Id=@id",ct,("@id",input.Id));
        await Log(input.Id,"Kesinleşmiş kredi kartı ödemesi silindi; harcama bağlantıları kaldırıldı",false,ct,true);return input.Id;},ct);

    /// <summary>
    /// Runs outside Atomic, so this class's transaction field is not set for the delegated store.
    /// </summary>
    internal Task<object> OpenSpecialAccounts(int customer,CancellationToken ct)=>
        new SpecialAccountClosingStore(connection,context.Bank,context.CanHidden,timeout,verifySource,null).Open(customer,ct);

    internal async Task<object> CloseSpecialAccounts(SpecialAccountClosingCommand input,CancellationToken ct)
    {var id=await new SpecialAccountClosingStore(connection,context.Bank,context.CanHidden,timeout,verifySource,null).Execute(input,ct);return new{Id=id};}

    /// <summary>
    /// Approve and unapprove need CanApprove, while lock and unlock need only confirmation.
    /// Unapproving a locked voucher is refused.
    /// </summary>
    internal async Task<int> VoucherState(CompanyCardCommand input,string action,CancellationToken ct)=>await Atomic(async()=>{
        if(!input.Confirmed||action is not("approve"or"unapprove"or"lock"or"unlock"))throw new ArgumentException("İşlemi onaylayın.");
        if((action is "approve" or "unapprove")&&!context.CanApprove)throw new ErpAccessDeniedException();
        var g=await VoucherGraph(input.Id,ct);Check(input.Scope,input.Version,VoucherVersion(g));
        if(action=="unapprove"&&B(g.Header,"Kilitlendi"))throw new CardRuleException("Kilitli kaydın onayı kaldırılamaz; önce kilidi açın.");
        var on=action is "approve" or "lock";var approval=action is "approve" or "unapprove";
        // Picks the approval or lock column group. Switching on stamps the time and user, and
        // switching off writes nulls to both. For example, "lock" sets Kilitlendi true,
        // KilitTarihi now and Kilitleyen to the user.
        await Write("KrediKartHarcama","HarcamaId",input.Id,new(){[approval?"Onaylandi":"Kilitlendi"]=on,[approval?"OnayTarihi":"KilitTarihi"]=on?DateTime.Now:null,[approval?"Onaylayan":"Kilitleyen"]=on?Bank.UserName+" · Web App":null},ct);
        await Log(input.Id,"Firma kredi kartı fişi · "+action,false,ct);return input.Id;},ct);

    /// <summary>
    /// A customer or bank movement is linked when it comes from module 8 with this document id, or
    /// when it carries the voucher id in its own link column. Every linked movement must have this
    /// company's code, and every detail must carry the header's card.
    /// </summary>
    private async Task<(Dictionary<string,object?>Header,List<Dictionary<string,object?>>Details,List<Dictionary<string,object?>>Movements,List<Dictionary<string,object?>>BankMovements)> VoucherGraph(int id,CancellationToken ct)
    {
        var header=await Header(id,ct);var details=await DetailRows(id,ct);
        var customers=await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE (HareketModul=8 AND HareketBelgeId=@id) OR KrediKartHarcamaId=@id ORDER BY ID",ct,("@id",id));
        var banks=await Rows("SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE (HareketModul=8 AND HareketBelgeId=@id) OR KrediKartiHarcamaFisId=@id ORDER BY ID",ct,("@id",id));
        if(customers.Concat(banks).Any(r=>S(r,"SirketKodu")!=Bank.Company)||details.Any(r=>I(r,"KrediKartId")!=I(header,"KrediKartId")))throw new CardRuleException("Fiş ilişkileri şirket/kart kapsamında uyuşmuyor.");
        return (header,details,customers,banks);
    }
    private static object VoucherVersion((Dictionary<string,object?> Header,List<Dictionary<string,object?>> Details,List<Dictionary<string,object?>> Movements,List<Dictionary<string,object?>> BankMovements) g)=>new{g.Header,g.Details,g.Movements,g.BankMovements};

    /// <summary>
    /// Preconditions for deleting or re-saving a voucher. The date must be free for the default
    /// module and module 7. There must be no lock, approval, escrow or posting, no open escrow row,
    /// and no paid, approved or finalized installment. There may be at most one customer movement
    /// and one bank movement, and each must be the one the header references and must come from
    /// module 8.
    /// </summary>
    private async Task GuardVoucher((Dictionary<string,object?> Header,List<Dictionary<string,object?>> Details,List<Dictionary<string,object?>> Movements,List<Dictionary<string,object?>> BankMovements) g,CancellationToken ct)
    {
        var h=g.Header;var id=I(h,"HarcamaId");await GuardDate(Convert.ToDateTime(h["Tarih"]),ct);await GuardDate(Convert.ToDateTime(h["Tarih"]),ct,7);
        if(new[]{"Kilitlendi","Onaylandi","EmaneteAlindi","Muhasebelesti"}.Any(k=>B(h,k))||I(h,"MuhasebeFisId")>0)throw new CardRuleException("Kilitli/onaylı/muhasebeleşmiş fiş kaynak işlemi çözülmeden değiştirilemez.");
        if((await EntrustRows(id,ct)).Count>0)throw new CardRuleException("Fişin açık emanet kaydı var; önce emanet bağlantısını çözün.");
        if(g.Details.Any(d=>B(d,"Onaylandi")||B(d,"Odendi")||N(d,"OdenenTutar")!=0||I(d,"OdemeKasaId")>0||I(d,"OdemeBankaFisId")>0||I(d,"KesinlesmisOdemeId")>0))
            throw new CardRuleException("Taksitlerin ödeme/onay/kesinleşme bağlantıları var.");
        if(g.Movements.Count>1||g.BankMovements.Count>1||g.Movements.Any(c=>I(c,"ID")!=I(h,"CariFisId")||I(c,"HareketModul")!=8||I(c,"HareketBelgeId")!=id)||g.BankMovements.Any(b=>I(b,"ID")!=I(h,"BankaHareketId")||I(b,"HareketModul")!=8||I(b,"HareketBelgeId")!=id))throw new CardRuleException("Fiş farklı kaynak modülüne veya ek harekete bağlı.");
        // Any other table still referencing the voucher blocks it. The voucher's own children,
        // which RemoveVoucherChildren deletes, are let through.
        await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"KrediKartHarcama","HarcamaId",id,["HarcamaId","KrediKartHarcamaId","KrediKartiHarcamaFisId","PesinKartHarcamaId"],
            static(s,t,c)=>s=="dbo"&&((t=="KrediKartHarcama"&&c=="HarcamaId")||(t=="KrediKartHarcamaDetay"&&c=="HarcamaId")||(t=="CariHareketleri"&&c=="KrediKartHarcamaId")||(t=="BankaHareketleri"&&c=="KrediKartiHarcamaFisId")),ct);
        // A customer movement must still be fully open (Borc equals AcikTutar), must not be
        // posted, and must have no references other than the header's CariFisId.
        foreach(var m in g.Movements){if(N(m,"Borc")!=N(m,"AcikTutar")||B(m,"Muhasebelesti")||I(m,"MuhasebeFisId")>0)throw new CardRuleException("Cari hareketin kapatma/muhasebe bağlantısı var.");await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"CariHareketleri","ID",I(m,"ID"),["CariHareketId","CariHareketBorcId","CariHareketAlacakId","KarsiIslemCariHareketId"],
            static(s,t,k)=>s=="dbo"&&t=="KrediKartHarcama"&&k=="CariFisId",ct);}
        // Bank movements may be referenced only by the header's BankaHareketId.
        foreach(var b in g.BankMovements)await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"BankaHareketleri","ID",I(b,"ID"),["BankaHareketId","OdemeBankaHareketId","EslenenBankaHareketId"],
            static(s,t,k)=>s=="dbo"&&t=="KrediKartHarcama"&&k=="BankaHareketId",ct);
    }

    /// <summary>
    /// Returns the card's HesapKesimGunu and OdemeHesapKesimGunSayisi, in that order.
    /// </summary>
    internal async Task<(int CycleDay,int DeferredMonths)> VoucherCardSchedule(int id,CancellationToken ct)=>await Atomic(async()=>
    {var card=await Card(id,ct);return(I(card,"HesapKesimGunu"),I(card,"OdemeHesapKesimGunSayisi"));},ct);

    /// <summary>
    /// Id 0 returns an empty template versioned as an empty object. A copy also gets that version
    /// and Id 0, so SaveVoucher inserts it. Each installment with a DateTime Vade gets a computed
    /// WebPaymentDate. For existing vouchers the returned mode comes from the header (Devir means
    /// opening, IslemFisiMuhasebeHesapId means misc), not from the requested mode.
    /// </summary>
    internal async Task<object> OpenVoucher(int id,bool copy,string mode,CancellationToken ct)=>await Atomic<object>(async()=>{
        if(mode!="normal"&&mode!="opening"&&mode!="misc")throw new ArgumentException("Fiş modu geçersiz.");
        if(id==0)return new{Id=0,Scope=context.Scope,Version=Version(new{}),Mode=mode,Row=(object?)null,Details=(object[])[],CanHidden=context.CanHidden,HiddenDefault=context.HiddenDefault,TriState=context.TriState,ProjectRequired=context.ProjectRequired};
        var g=await VoucherGraph(id,ct);var version=copy?Version(new{}):Version(VoucherVersion(g));var card=await Card(I(g.Header,"KrediKartId"),ct);
        foreach(var d in g.Details)if(d.GetValueOrDefault("Vade") is DateTime due)d["WebPaymentDate"]=CompanyCreditCardRules.VoucherPaymentDate(due,I(card,"HesapKesimGunu"),I(card,"OdemeHesapKesimGunSayisi"));
        var customer=I(g.Header,"CariId")>0?await Customer(I(g.Header,"CariId"),false,ct):new Dictionary<string,object?>();
        return new{Customer=new{Id=I(customer,"CariId"),Name=S(customer,"Adi")},Id=copy?0:id,Scope=context.Scope,Version=version,Mode=B(g.Header,"Devir")?"opening":I(g.Header,"IslemFisiMuhasebeHesapId")>0?"misc":"normal",Row=Exact(g.Header),Details=g.Details.Select(Exact),CanHidden=context.CanHidden,HiddenDefault=context.HiddenDefault,TriState=context.TriState,
            ProjectRequired=context.ProjectRequired};},ct);

    internal async Task<object> Related(int id,CancellationToken ct)=>await Atomic(async()=>
    {var h=await Header(id,ct);
        var invoices=await Rows("SELECT BelgeId id,Turu type FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND PesinKartHarcamaId=@id",ct,("@id",id));
        // Invoice types 1, 2 and 4 map to purchases. Type 3 maps to purchases only when
        // SalesReturnsInPurchases is set, and type 6 maps to sales only when
        // PurchaseReturnsInSales is set. Every other type maps to sales.
        foreach(var i in invoices)i["kind"]=I(i,"type") switch{1 or 2 or 4=>"purchases",3=>context.SalesReturnsInPurchases?"purchases":"sales",6=>context.PurchaseReturnsInSales?"sales":"purchases",_=>"sales"};
        // Module 38 bank movements are found through the header's BankaHareketId or their link to
        // the voucher. Only distinct document ids are returned.
        var account=await Rows("SELECT DISTINCT HareketBelgeId id FROM dbo.BankaHareketleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND HareketModul=38 AND (ID=@bank OR KrediKartiHarcamaFisId=@id)",ct,("@id",id),("@bank",I(h,"BankaHareketId")));
        return new{Invoices=invoices,Accounts=account};
    },ct);

    /// <summary>
    /// Runs GuardVoucher at preview time, so a blocked deletion shows up before the user confirms.
    /// </summary>
    internal async Task<object> DeleteVoucherPreview(int id,CancellationToken ct)=>await Atomic(async()=>{
        var g=await VoucherGraph(id,ct);await GuardVoucher(g,ct);
        return new{Id=id,Scope=context.Scope,Version=Version(VoucherVersion(g)),Number=S(g.Header,"No")};},ct);

    internal async Task<int> DeleteVoucher(CompanyCardCommand input,CancellationToken ct)=>await Atomic(async()=>{
        if(!input.Confirmed)throw new ArgumentException("Silme onayı gerekli.");
        var g=await VoucherGraph(input.Id,ct);Check(input.Scope,input.Version,VoucherVersion(g));await GuardVoucher(g,ct);
        // Children are deleted before the header so that no deleted header is left referenced.
        await RemoveVoucherChildren(g,ct);
        await Execute("DELETE dbo.KrediKartHarcama WHERE HarcamaId=@id AND SirketKodu=@company",ct,("@id",input.Id));
        await Log(input.Id,"Firma kredi kartı fişi silindi",false,ct,true);return input.Id;},ct);

    /// <summary>
    /// Deletes each row by the ID loaded in the graph. SaveVoucher also uses this to clear children
    /// before recreating them.
    /// </summary>
    private async Task RemoveVoucherChildren((Dictionary<string,object?> Header,List<Dictionary<string,object?>> Details,List<Dictionary<string,object?>> Movements,List<Dictionary<string,object?>> BankMovements) g,CancellationToken ct)
    {
        foreach(var d in g.Details)await Execute("DELETE dbo.KrediKartHarcamaDetay WHERE ID=@id",ct,("@id",I(d,"ID")));
        foreach(var c in g.Movements)await Execute("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(c,"ID")));
        foreach(var b in g.BankMovements)await Execute("DELETE dbo.BankaHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(b,"ID")));
    }

    internal async Task<int> SaveVoucher(CompanyCardVoucherSave input,CancellationToken ct)=>await Atomic(async()=>
    {
        // The trimmed number must be at most 16 characters. Count must be 1–120, deferral 0–120
        // and currency 1–32767 (so the later short casts can't overflow), and rate, foreign amount
        // and amount must be positive.
        if(input.Id<0||input.Mode is not("normal"or"opening"or"misc")||string.IsNullOrWhiteSpace(input.Number)||input.Number.Trim().Length>16||input.Count is<1or>120||input.DeferredMonths is<0or>120||input.CurrencyId is<=0or>32767||input.Rate<=0||input.ForeignAmount<=0||input.Amount<=0)throw new ArgumentException("Fiş numarası, tutar, döviz, taksit ve erteleme alanlarını kontrol edin.");
        // Hidden is tri-state. true needs CanHidden, null needs TriState, and false is always
        // allowed.
        if(!context.Department(input.Department)||input.Hidden==true&&!context.CanHidden||input.Hidden==null&&!context.TriState)throw new ErpAccessDeniedException();
        await GuardDate(input.Date,ct);
        // The card's bank account must be active, even when an existing voucher is edited.
        var card=await Card(input.CardId,ct);await BankAccount(I(card,"BankaHesapId"),active:true,ct);
        if((await Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@code",ct,("@code",input.Department))).Count!=1)throw new ArgumentException("Geçerli bölüm seçin.");
        // A customer that is active and accessible is required in every mode, even though only
        // normal mode writes a customer movement.
        var customer=await Customer(input.CustomerId,active:true,ct);
        var card2=await Card(input.CardId,ct);
        if(context.ProjectRequired&&input.ProjectId<=0)throw new ArgumentException("Proje kodu seçilmesi gerekli.");
        if(input.ProjectId>0&&(await Rows("SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Durumu=0",ct,("@id",input.ProjectId))).Count!=1)throw new ArgumentException("Geçerli proje seçin.");
        if((await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id",ct,("@id",input.CurrencyId))).Count!=1)throw new ArgumentException("Geçerli döviz seçin.");
        // Only misc mode takes an accounting account, which must resolve to a leaf account. Other
        // modes must send 0.
        if(input.Mode=="misc")await AccountingAccount(input.AccountingId,"",ct);
        else if(input.AccountingId!=0)throw new ArgumentException("Muhasebe hesabı yalnız muhtelif modda seçilebilir.");
        if((await Rows("SELECT HarcamaId FROM dbo.KrediKartHarcama WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND HarcamaId<>@id",ct,("@number",input.Number.Trim()),("@id",input.Id))).Count>0)throw new CardRuleException("Fiş numarası kullanılıyor.");
        var old=new Dictionary<string,object?>();
        if(input.Id>0)
        {
            // On edit, the graph is version-checked and guarded. The old header is kept for its
            // audit fields, and the children are deleted. The header is then updated in place and
            // the children are recreated below.
            var g=await VoucherGraph(input.Id,ct);Check(input.Scope,input.Version,VoucherVersion(g));await GuardVoucher(g,ct);old=g.Header;await RemoveVoucherChildren(g,ct);
        }
        else Check(input.Scope,input.Version,new{});
        var amount=CompanyCreditCardRules.VoucherAmount(input.ForeignAmount,input.Rate);
        // The local amount must equal VoucherAmount of foreign amount and rate exactly. No
        // tolerance is applied.
        if(amount!=input.Amount)throw new ArgumentException("Yerel tutar döviz tutarı ve kur ile uyuşmuyor.");
        // The header stores the installment rounded to 2 decimals, away from zero. The installment
        // rows use the detail column's own scale instead.
        var installment=CompanyCreditCardRules.InitialInstallment(input.Amount,input.Count);
        var values=new Dictionary<string,object?>{["SirketKodu"]=Bank.Company,["BolumKodu"]=input.Department,["KrediKartId"]=input.CardId,["No"]=input.Number.Trim(),
            ["Tarih"]=input.Date,["CariId"]=input.CustomerId,["Tutar"]=input.Amount,["TaksitSayisi"]=input.Count,["ErtelemeSayisi"]=input.DeferredMonths,
            ["TaksitTutari"]=Math.Round(installment,2,MidpointRounding.AwayFromZero),["Devir"]=input.Mode=="opening",["DovizTuru"]=input.CurrencyId,
            ["DovizKuru"]=input.Rate,["DovizTutari"]=input.ForeignAmount,["ProjeId"]=input.ProjectId,["IslemFisiMuhasebeHesapId"]=input.Mode=="misc"?input.AccountingId:0,
            ["GizliBelge"]=input.Hidden,["Aciklama"]=input.Description??"",[input.Id==0?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=Bank.UserId,
            [input.Id==0?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=Bank.UserName+" · Web App",[input.Id==0?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now};
        if(input.Id==0)values["Onaylandi"]=false;
        // The number template is consumed only for new vouchers. Edits keep their number without
        // touching numbering.
        if(input.Id==0)await ErpNumbering.Consume(connection,transaction,new(Bank.Company,Bank.UserId,input.Department,2,11),input.NumberMode,input.NumberTemplateId,input.Number.Trim(),ct);
        var id=await Write("KrediKartHarcama","HarcamaId",input.Id,values,ct);
        // Stays -1 in opening and misc modes, and that value is stored in the header's CariFisId.
        var customerId=-1;
        // In normal mode the customer movement is written as fully open (AcikTutar equals Borc),
        // which GuardVoucher later requires. On edit, KayitTarihi and KaydedenKullanici keep the
        // original insert stamps.
        if(input.Mode=="normal")customerId=await Write("CariHareketleri","ID",0,new(){["SirketKodu"]=Bank.Company,["BolumKodu"]=input.Department,["CariId"]=input.CustomerId,["HareketModul"]=(short)8,["HareketBelgeId"]=id,["KrediKartHarcamaId"]=id,["KrediKartId"]=input.CardId,["Turu"]=(short)11,["GirisCikisKodu"]=(short)-1,["Tarih"]=input.Date,["Vade"]=input.Date,["No"]=input.Number.Trim(),["BelgeNo"]=input.Number.Trim(),["Borc"]=input.Amount,["Alacak"]=0m,["Tutar"]=input.Amount,["AcikTutar"]=input.Amount,["DovizTuru"]=(short)input.CurrencyId,["DovizKuru"]=input.Rate,["DovizTutar"]=input.ForeignAmount,["GizliBelge"]=input.Hidden,["ProjeId"]=input.ProjectId,["PlasiyerId"]=0,["AmbarId"]=-1,["BelgeOzelKodu"]="",["Aciklama"]=input.Description??"",["KayitTarihi"]=old.GetValueOrDefault("EklemeZamani")??DateTime.Now,["KaydedenKullanici"]=old.GetValueOrDefault("EkleyenKullaniciAdiSoyadi")??Bank.UserName+" · Web App"},ct);
        // Every mode writes one bank movement crediting the card's bank account with the amount.
        // The installment text inside the parentheses is empty when Count is 1.
        var bankId=await Write("BankaHareketleri","ID",0,new(){["SirketKodu"]=Bank.Company,["BolumKodu"]=input.Department,["BankaId"]=I(card,"BankaHesapId"),["BankaFisId"]=0,["CariId"]=input.CustomerId,["KasaId"]=0,["HareketModul"]=(short)8,["HareketBelgeId"]=id,["KrediKartiHarcamaFisId"]=id,["Turu"]=(short)14,["GirisCikisKodu"]=(short)-1,["Borc"]=0m,["Alacak"]=input.Amount,["Tutar"]=input.Amount,["Komisyon"]=0m,["DovizTuru"]=(short)input.CurrencyId,["DovizKuru"]=input.Rate,["DovizTutar"]=input.ForeignAmount,["GirisBankaId"]=0,["Tarih"]=input.Date,["KayitTarihi"]=DateTime.Now,["No"]=input.Number.Trim(),["GizliBelge"]=input.Hidden,["ProjeId"]=input.ProjectId,["VirmanSatirHareketi"]=false,["VisaPosCozuldu"]=false,["VisaPosId"]=0,["VisaPosVirmanFisId"]=0,["Aciklama"]="Kredi Kartı Harcaması "+S(card,"KartSon4No")+" ("+(input.Count>1?input.Count+" Taksit":"")+") "+S(customer,"Adi")},ct);
        var detailSchema=await SqlRecordSchema.Read(connection,transaction,"KrediKartHarcamaDetay",timeout,ct);
        // Rounds each installment to the Tutar column's scale, capped at 28. With scale 2, an
        // installment of 333.3333 is stored as 333.33.
        var scale=Convert.ToInt32(detailSchema.Single(c=>S(c,"name")=="Tutar")["scale"]);
        // Installment i falls due DeferredMonths+i months after the voucher date, so a deferral of
        // 2 gives months +2, +3, +4 for three installments. The "count / position Taksit" text is
        // the form Reschedule rewrites.
        for(var i=0;i<input.Count;i++)await Write("KrediKartHarcamaDetay","ID",0,new(){["HarcamaId"]=id,["KrediKartId"]=input.CardId,["Tarih"]=input.Date,
            ["Vade"]=input.Date.AddMonths(input.DeferredMonths+i),["TaksitNo"]=i+1,["Tutar"]=Math.Round(installment,Math.Min(scale,28),MidpointRounding.AwayFromZero),["ProjeId"]=input.ProjectId,
            ["Odendi"]=false,["Onaylandi"]=false,["Aciklama"]=$"{input.Count} / {i+1} Taksit, {input.DeferredMonths} Ertelemeli, Cari Hesap :"+S(customer,"Adi")},ct);
        // The movement ids are written back only after the header exists, because the movements
        // need the header id first.
        await Write("KrediKartHarcama","HarcamaId",id,new(){["CariFisId"]=customerId,["BankaHareketId"]=bankId},ct);
        await Log(id,"Firma kredi kartı fişi",input.Id==0,ct);return id;},ct);
}
