/*
 * Closes a customer's debit movements against credit movements by recording pairing links with
 * amounts, and undoes such links, inside one serializable transaction. Every public path runs
 * through Atomic, which binds the transaction field that Rows and Write then use. ReadGraph locks
 * and loads the customer, its movements and its existing links. Version hashes these together with
 * the caller's access scope. Open returns that hash with the listing, and Execute refuses to act
 * unless the client sends the same hash back. Execute updates each movement's open amount in
 * memory as it writes, so later allocations in the same call see the reduced balance.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The two delegates check the data source. verifySource runs before and after the work.
/// demandSource, when supplied, runs first inside the new transaction.
/// </summary>
internal sealed class SpecialAccountClosingStore(SqlConnection connection, BankContext context, bool canHidden, int timeout, Action verifySource, Func<SqlConnection, SqlTransaction, CancellationToken, Task>? demandSource = null)
{
    private SqlConnection connection = connection;
    private BankContext context = context;
    private bool canHidden = canHidden;
    private int timeout = timeout;
    private Action verifySource = verifySource;
    private Func<SqlConnection, SqlTransaction, CancellationToken, Task>? demandSource = demandSource;
    /// <summary>
    /// Non-null only while Atomic is running. Rows, Write and the DELETE command all enlist in it,
    /// so they must be called from inside Atomic's work.
    /// </summary>
    private SqlTransaction? transaction;
    /// <summary>
    /// Sent to the client by Open and compared in Execute, so a command prepared under another
    /// user, company or company id is rejected.
    /// </summary>
    private string Scope => $"{context.UserId}:{context.Company}:{context.CompanyId}";
    private static int I(Dictionary<string, object?> r, string k)
    {
        return CompanyCreditCardStore.I(r, k);
    }
    private static decimal N(Dictionary<string, object?> r, string k)
    {
        return CompanyCreditCardStore.N(r, k);
    }
    /// <summary>
    /// A row passes only if both conditions hold. Hidden documents need canHidden. Restricted users
    /// also need the row's department code in their department list.
    /// </summary>
    private bool Visible(Dictionary<string, object?> r) => (canHidden || r.GetValueOrDefault("GizliBelge") is not true) && (context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])));
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] values)
    {
        // @company is prepended to every query, so each SQL text can filter by company without
        // callers passing it.
        return SqlRowReader.Read(connection, transaction, sql, timeout, ct, values.Prepend(("@company", context.Company)).ToArray());
    }
    /// <summary>
    /// If work or the final verifySource throws, CommitAsync is never reached. Disposing the
    /// uncommitted transaction rolls back every write made in this call. The finally block clears
    /// the field so no later call reuses a finished transaction.
    /// </summary>
    private async Task<T> Atomic<T>(Func<Task<T>> work, CancellationToken ct)
    {
        verifySource();
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            if (demandSource != null) await demandSource(connection, tx, ct);
            var result = await work();
            verifySource();
            await tx.CommitAsync(ct);
            return result;
        }
        finally
        {
            transaction = null;
        }
    }
    private async Task<int> Write(string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // The schema is read inside the current transaction. Validate is told whether this is an
        // insert (id 0) or an update of an existing key.
        var schema = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
        // Only link rows carry DovizliTutar, and it is converted to whatever form the live column
        // definition requires before validation.
        if (table == "CariOzelHesap" && values.GetValueOrDefault("DovizliTutar") is decimal foreign)
            values["DovizliTutar"] = SqlErpDecimalConversion.Column(schema, "DovizliTutar", foreign);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, transaction, table, key, id, values, timeout, ct);
    }
    private sealed record Graph(Dictionary<string, object?> Customer, List<Dictionary<string, object?>> Rows, List<Dictionary<string, object?>> Links);
    private async Task<Graph> ReadGraph(int customer, CancellationToken ct)
    {
        // A missing card and a forbidden card both raise the same access exception, so callers
        // cannot tell whether the customer exists. HOLDLOCK keeps the card stable until commit.
        var card = (await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customer))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Restricted users are rejected when the card has an authorization code they lack, or when
        // the card type is in their hidden-type list.
        if (!context.Access.Unrestricted && (!string.IsNullOrEmpty(Convert.ToString(card["YetkiKodu"])) && !context.Access.Codes.Contains(Convert.ToString(card["YetkiKodu"])) || context.Access.HiddenTypes.Contains((short)I(card, "Turu"))))
            throw new ErpAccessDeniedException();
        // TOP(10001) fetches one row past the limit so that the check below can detect overflow.
        // UPDLOCK/HOLDLOCK keeps the movements unchanged until commit. Rows are ordered by due
        // date, then ID.
        var rows = await Rows("""
SELECT TOP(10001) h.*,h.DovizTutar OriginalDovizTutar,c.Kodu CKodu,c.Adi CAdi,d.MerkezBankasıKodu DovizTuruYazi,p.Kodu ProjeKodu,p.Adi ProjeAdi,s.Kodu PKodu,s.Adi PAdi,
"""
 + "CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END"+" TuruSozel,"+"CASE h.HareketModul WHEN 1 THEN N'Malzemeler' WHEN 2 THEN N'Cariler' WHEN 3 THEN N'Faturalar' WHEN 4 THEN N'Kasa' WHEN 5 THEN N'Sipariş' WHEN 6 THEN N'Çek Senet' WHEN 7 THEN N'Banka' WHEN 8 THEN N'Kredi Kartı' WHEN 9 THEN N'Üretim' WHEN 10 THEN N'Demirbaş' WHEN 15 THEN N'Mobil Satış' WHEN 16 THEN N'Web Satış' WHEN 26 THEN N'CRM' WHEN 31 THEN N'Dental Klinik' WHEN 38 THEN N'Dekont' ELSE N'' END"+" HareketModulSozel,"+CustomerMovementSqlPresentation.Foreign("Borc","DovizTuru","DovizTutar")+" DovizBorc,"+CustomerMovementSqlPresentation.Foreign("Alacak","DovizTuru","DovizTutar")+" DovizAlacak,CASE WHEN h.DovizTuru IS NULL OR h.DovizTuru=1 THEN h.Tutar ELSE h.DovizTutar END DovizTutar FROM dbo.CariHareketleri h WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu JOIN dbo.Bolumler b ON b.BolumKodu=h.BolumKodu AND b.SirketKodu=h.SirketKodu LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru LEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=h.SirketKodu LEFT JOIN dbo.Plasiyer s ON s.PlasiyerId=h.PlasiyerId AND s.SirketKodu=h.SirketKodu WHERE h.SirketKodu=@company AND h.CariId=@id AND (h.Borc>0 OR h.Alacak>0) AND h.GirisCikisKodu<>0 ORDER BY h.Vade,h.ID", ct, ("@id", customer));
        // Joins can repeat a movement ID. Both repeats and overflow abort the whole operation
        // rather than closing a partial set.
        if (rows.Count > 10000 || rows.Select(r => I(r, "ID")).Distinct().Count() != rows.Count) throw new CardRuleException("Özel hesap hareketleri sınırı aşıyor veya bölüm ilişkileri tekrarlı; kısmi kapatma yapılmadı.");
        // Links are fetched both by their own customer and by any reference to this customer's
        // movements. That second path catches links filed under another company or customer, which
        // the next check rejects.
        var links = await Rows("SELECT o.* FROM dbo.CariOzelHesap o WITH(UPDLOCK,HOLDLOCK) WHERE (o.SirketKodu=@company AND o.CariId=@id) OR EXISTS(SELECT 1 FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@id AND (h.ID=o.CariHareketBorcId OR h.ID=o.CariHareketAlacakId)) ORDER BY o.Id", ct, ("@id", customer));
        if (links.Any(l => Convert.ToString(l["SirketKodu"]) != context.Company || I(l, "CariId") != customer)) throw new CardRuleException("Özel hesap kapatma bağlantıları şirket/cari kapsamında uyuşmuyor.");
        // Each link must carry a positive amount and two distinct positive movement ids; any bad
        // link aborts the read.
        if (links.Any(l => N(l, "Tutar") <= 0 || I(l, "CariHareketBorcId") <= 0 || I(l, "CariHareketAlacakId") <= 0 || I(l, "CariHareketBorcId") == I(l, "CariHareketAlacakId"))) throw new CardRuleException("Özel hesap kapatma bağlantısının tutarı veya hareketleri geçersiz.");
        return new(card, rows, links);
    }
    /// <summary>
    /// The hash covers all rows, hidden ones included, plus the access lists in sorted order. Any
    /// change to data, links or permissions between Open and Execute therefore changes it.
    /// </summary>
    private string Version(Graph g) => CompanyCreditCardStore.Version(new { Scope, context.Access.Unrestricted, Codes = context.Access.Codes.Order(), Departments = context.Access.Departments.Order(), Hidden = context.Access.HiddenTypes.Order(), canHidden, g.Customer, g.Rows, g.Links });
    /// <summary>
    /// Runs in a transaction so the listing and its version come from one locked snapshot.
    /// </summary>
    internal async Task<object> Open(int customer, CancellationToken ct)=>await Atomic(async()=>{var g=await ReadGraph(customer,ct);
        // Each row is copied before AcikTutarOzelHesap is replaced with the computed open amount,
        // so the graph rows are not altered. The gross amount passed in is Borc when positive,
        // otherwise Alacak.
        var rows=g.Rows.Where(Visible).Select(r=>{var v=new Dictionary<string,object?>(r);v["AcikTutarOzelHesap"]=SpecialAccountClosingRules.Open(r["AcikTutarOzelHesap"] as decimal?,N(r,"Borc")>0?N(r,"Borc"):N(r,"Alacak"));return v;}).ToArray();
        // The totals are formatted with the invariant culture, so the decimal separator does not
        // depend on server locale.
        return new{customer,customerName=Convert.ToString(g.Customer["Adi"]),scope=Scope,sourceVersion=Version(g),rows,totals=new{Debit=rows.Where(r=>N(r,"Borc")>0).Sum(r=>N(r,"AcikTutarOzelHesap")).ToString(System.Globalization.CultureInfo.InvariantCulture),Credit=rows.Where(r=>N(r,"Alacak")>0).Sum(r=>N(r,"AcikTutarOzelHesap")).ToString(System.Globalization.CultureInfo.InvariantCulture)}};
    },ct);
    /// <summary>
    /// Reads the current in-memory AcikTutarOzelHesap. Execute relies on this to see amounts
    /// already reduced earlier in the same call.
    /// </summary>
    internal static decimal OpenAmount(Dictionary<string,object?> r,bool debit)=>SpecialAccountClosingRules.Open(r["AcikTutarOzelHesap"] as decimal?,N(r,debit?"Borc":"Alacak"));
    internal async Task<int> Execute(SpecialAccountClosingCommand input, CancellationToken ct)=>await Atomic(async()=>{
        if(input.Scope!=Scope||!input.Confirmed)throw new CardRuleException("Kullanıcı/şirket kapsamını ve işlem onayını yenileyin.");
    // Listed ids are validated even for actions that later ignore them. Every id must be positive
    // and unique within its side, with at most 10000 per side.
    if(input.DebitIds==null||input.CreditIds==null||input.DebitIds.Concat(input.CreditIds).Any(i=>i<=0)||input.DebitIds.Length>10000||input.CreditIds.Length>10000||input.DebitIds.Distinct().Count()!=input.DebitIds.Length||input.CreditIds.Distinct().Count()!=input.CreditIds.Length)throw new ArgumentException("Geçerli hareketleri seçin.");
        // Optimistic concurrency check: the graph is re-read under locks and must hash to the
        // version the client received from Open.
        var g=await ReadGraph(input.CustomerId,ct);if(input.Version!=Version(g))throw new CardRuleException("Cari hareketleri veya kapatma bağlantıları değişti; listeyi yenileyin.");
        // A single visible movement with both debit and credit positive blocks every action, not
        // only actions that select it.
        var visible=g.Rows.Where(Visible).ToDictionary(r=>I(r,"ID"));if(visible.Values.Any(r=>N(r,"Borc")>0 && N(r,"Alacak")>0))throw new CardRuleException("Hareketin borç/alacak yönü belirsiz; kapatma yapılmadı.");
        // Ids that are hidden, absent, or lack an amount on the requested side all raise the
        // access exception. Undo also uses this for both ends of each link.
        Dictionary<string,object?> Movement(int id,bool debit){if(!visible.TryGetValue(id,out var r)||N(r,debit?"Borc":"Alacak")<=0)throw new ErpAccessDeniedException();if(N(r,"Borc")>0&&N(r,"Alacak")>0)throw new CardRuleException("Hareketin borç/alacak yönü belirsiz; kapatma yapılmadı.");return r;}
        var debitRows=input.DebitIds.Select(id=>Movement(id,true)).ToArray();
        var creditRows=input.CreditIds.Select(id=>Movement(id,false)).ToArray();
        if(input.Action is "fifo" or "undo-all")
        {
            // Without UseListedRows, fifo and undo-all act on every visible debit and credit; the
            // listed ids were still checked above.
            if(!input.UseListedRows)debitRows=visible.Values.Where(r=>N(r,"Borc")>0).ToArray();
            if(!input.UseListedRows)creditRows=visible.Values.Where(r=>N(r,"Alacak")>0).ToArray();
        }
        else
        {
            if(input.Action == "pair" && (debitRows.Length == 0 || creditRows.Length != 1))throw new ArgumentException("Bir alacak ve en az bir borç seçin.");
            if((input.Action == "undo-debit" && debitRows.Length == 0) || (input.Action == "undo-credit" && creditRows.Length == 0))throw new ArgumentException("Geri alınacak hareketleri seçin.");
        }
        // Checked after the branches, so an unknown action passes the else branch and is rejected
        // here before any write.
        if(input.Action is not ("pair" or "fifo" or "undo-all" or "undo-debit" or "undo-credit"))throw new ArgumentException("Kapatma komutu geçersiz.");
        var touched=new HashSet<int>();int count=0;
        // The touched set makes each movement checked once per call. A lock period on module 2 or
        // -1 covering the movement date blocks it.
        async Task Check(Dictionary<string,object?> r){if(!touched.Add(I(r,"ID")))return;if(r["Tarih"] is not DateTime date)throw new CardRuleException("Tarihsiz hareket üzerinde kapatma yapılamaz.");if((await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(2,-1) AND Baslangic<=@date AND Bitis>=@date",ct,("@date",date))).Count>0)throw new CardRuleException("Cari işlem tarihi kilitli.");
            // Only movements from module 3 with type 21 to 24 and a linked document id are looked
            // up in the payment-block table.
            if(I(r,"HareketModul")==3 && I(r,"Turu")is>=21 and<=24 && I(r,"HareketBelgeId")>0 && (await Rows("SELECT TOP(1) Id FROM dbo.AlisFaturaUyusmazlik WITH(HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id AND OdemeBloklu=1",ct,("@id",I(r,"HareketBelgeId")))).Count>0)throw new CardRuleException("Fatura ödeme blokeli; uyuşmazlık konsolundan serbest bırakılmalıdır.");}
        // After writing, the in-memory row is updated too, so OpenAmount returns the new value for
        // the rest of the loop.
        async Task WriteOpen(Dictionary<string,object?> r,decimal value){await Check(r);SpecialAccountClosingRules.Open(value,N(r,"Borc")>0?N(r,"Borc"):N(r,"Alacak"));await Write("CariHareketleri","ID",I(r,"ID"),new(){["AcikTutarOzelHesap"]=value},ct);r["AcikTutarOzelHesap"]=value;}
        if(input.Action is "pair" or "fifo")
            foreach(var credit in creditRows)
            foreach(var debit in debitRows)
            {
                var debitId=I(debit,"ID");
                // Open amounts are re-read on every pass. For example, after 60 is allocated
                // between a debit open at 100 and a credit open at 60, the rows hold 40 and 0 for
                // the next iteration.
                var debitAmount=OpenAmount(debit,true);var creditAmount=OpenAmount(credit,false);var amount=SpecialAccountClosingRules.Allocate(debitAmount,creditAmount);if(amount<=0)continue;
                await Check(debit);await Check(credit);
                // Department, rate and currency come from the credit side. Write then converts
                // DovizliTutar to the column's form.
                await Write("CariOzelHesap","Id",0,new(){["SirketKodu"]=context.Company,["BolumKodu"]=credit["BolumKodu"],["CariId"]=input.CustomerId,["CariHareketBorcId"]=debitId,["CariHareketAlacakId"]=I(credit,"ID"),["Tutar"]=amount,["DovizKuru"]=credit["DovizKuru"] as decimal?,["DovizTuru"]=credit["DovizTuru"],["DovizliTutar"]=SpecialAccountClosingRules.ForeignAmount(amount,credit["DovizKuru"] as decimal?)},ct);
                await WriteOpen(debit,debitAmount-amount);await WriteOpen(credit,creditAmount-amount);count++;}
        else
        {
            // undo-debit and undo-all select links by their debit id; only undo-credit selects by
            // credit id.
            var ids=(input.Action=="undo-credit"?creditRows:debitRows).Select(r=>I(r,"ID")).ToHashSet();
            var visibleLinks=g.Links.Where(l=>ids.Contains(I(l,input.Action=="undo-credit"?"CariHareketAlacakId":"CariHareketBorcId"))).ToArray();
            foreach(var l in visibleLinks)
            {
                // Each undone link must have both ends visible; otherwise the exception rolls back
                // every undo already made.
                var debit=Movement(I(l,"CariHareketBorcId"),true);var credit=Movement(I(l,"CariHareketAlacakId"),false);
                // The link amount is added back to both sides before the link row is deleted.
                await WriteOpen(debit,OpenAmount(debit,true)+N(l,"Tutar"));
                await WriteOpen(credit,OpenAmount(credit,false)+N(l,"Tutar"));
                using var cmd=new SqlCommand("DELETE dbo.CariOzelHesap WHERE Id=@id AND SirketKodu=@company",connection,transaction);cmd.Parameters.AddWithValue("@id",I(l,"Id"));cmd.Parameters.AddWithValue("@company",context.Company);
                await cmd.ExecuteNonQueryAsync(ct);count++;
            }
        }
        // Logged only when at least one link was created or deleted, inside the same transaction
        // as the changes.
        if(count>0)await ErpBusinessLog.Write(connection,transaction,timeout,context.Company,context.UserId,context.UserName,2,1,input.CustomerId,$"Özel hesap kapatma · {input.Action} · {count} bağlantı",false,ct);
        return count;},ct);
}
