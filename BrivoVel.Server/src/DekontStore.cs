/*
 * Loads, validates, edits and deletes a balanced debit/credit document (a `DekontFisleri` row with
 * `Turu`=1) together with every row it spawns in the cari, cash, bank, material, personnel and
 * credit-card tables. Each operation opens a serializable transaction and stores it in the shared
 * `transaction` field, so every helper query and write joins it. It then reads the header through
 * `Header` and the linked rows through `Graph`, and compares a SHA-256 hash of both with the
 * version the client got when it opened the document. `GuardExisting`, `GuardDate` and `Account`
 * enforce editability and permission rules before anything is written. `Save` deletes the old
 * linked rows and re-inserts every line through `SaveLine`. `PostAccounting` builds a balanced
 * ledger preview and, once that preview's version is sent back, hands the lines to the posting
 * writer.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using static BrivoVel.Application.AccountingCodes.DocumentAccountingProjection;

namespace BrivoVel.Server;
/// <summary>
/// `verifySource` runs before each transaction begins and again right before each commit in the
/// writing operations. Every helper reads the single `transaction` field, so one instance must not
/// run two operations at the same time.
/// </summary>
internal sealed class DekontStore(SqlConnection connection, DekontContext context, int timeout, Action verifySource)
{
    /// <summary>
    /// Each tuple gives the table, its key column and the column that holds the document id.
    /// `Graph` loads the tables in this order and the version hash follows it. `RemoveGraph` walks
    /// the array in reverse, so the `DekontHareketleri` line rows are deleted last.
    /// </summary>
    private static readonly (string Table,string Key,string Reference)[] LinkedTables={("DekontHareketleri","Id","DekontId"),("CariHareketleri","ID","HareketBelgeId"),("BankaHareketleri","ID","HareketBelgeId"),("KasaFisleri","ID","DekontId"),("BelgeDetaylari","ID","DekontId"),("PersonelHareketleri","ID","HareketBelgeId")};
    private SqlConnection connection = connection;
    private DekontContext context = context;
    private int timeout = timeout;
    private Action verifySource = verifySource;
    /// <summary>
    /// Set at the start of each operation and cleared in its finally block; `Rows`, `Execute` and
    /// `Write` pass it along, so outside an operation commands run with no transaction.
    /// </summary>
    private SqlTransaction? transaction;
    /// <summary>
    /// Goes through `Header`, so the company, department, hidden-document and type checks all
    /// apply; a missing or null `MuhasebeFisId` yields 0.
    /// </summary>
    internal async Task<int> AccountingId(int id, CancellationToken ct)=>I(await Header(id, ct),"MuhasebeFisId");
    /// <summary>
    /// Undoes a posting: after confirmation, scope and version checks it calls `removePosting` for
    /// the linked ledger voucher and clears the header's posted flags. It skips `GuardExisting`
    /// because that guard rejects exactly the posted state this method clears.
    /// </summary>
    internal async Task<object> RemoveAccounting(DekontCommand input,Func<int,SqlTransaction,Task> removePosting,CancellationToken ct)
    {
        if(!input.Confirmed) throw new ArgumentException("Muhasebe kaydını kaldırmayı onaylayın.");
        if(input.Scope!=context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti. Dekontu yeniden açın.");
        verifySource();
        // Serializable isolation together with the UPDLOCK/HOLDLOCK hints in `Header` and `Graph`
        // keeps every row that is read locked until commit. The version check and the later writes
        // therefore see the same data.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var header=await Header(input.Id,ct); var graph=await Graph(input.Id,ct);
            // The hash is built from the same `{Header, Graph}` shape that `Open` returns, so a
            // change to the header or to any linked row makes it differ.
            if(input.Version!=Version(new{Header=header,Graph=graph})) throw new CardRuleException("Dekont veya bağlı kayıtlar değişti. Yeniden açın.");
            // The date-lock check still applies to removal, but the account checks run with
            // `active`=false, so passive or archived accounts do not block it.
            await GuardDate(Convert.ToDateTime(header["Tarih"]),ct);
            foreach(var row in graph["DekontHareketleri"]) await Account(I(row,"KalemTuru"),S(row,"KalemKodu"),false,ct);
            var accountingId=I(header,"MuhasebeFisId");
            // The callback runs only when the ledger row still exists; a `MuhasebeFisId` that
            // points to a deleted voucher is simply reset to 0 below.
            if(accountingId>0 && (await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",ct,("@id",accountingId))).Count>0) await removePosting(accountingId,tx);
            await Write("DekontFisleri","Id",input.Id,new()
            {
                ["Muhasebelesti"]=false,["MuhasebeFisId"]=0,["DuzeltmeZamani"]=DateTime.Now,["DuzeltenKullaniciId"]=context.UserId,
                ["DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App"
            },ct);
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,38,1,input.Id,"Dekont muhasebe kaydı kaldırma",false,ct);
            // If `verifySource` throws here, the `await using` disposes the uncommitted
            // transaction and everything above rolls back.
            verifySource(); await tx.CommitAsync(ct);
            return new{Id=input.Id};
        }finally{transaction=null;}
    }
    /// <summary>
    /// These readers turn a missing key or a null value into 0, 0, false or "". `I` and `N` throw
    /// when a value cannot be converted.
    /// </summary>
    internal static int I(Dictionary<string,object?> row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0);
    internal static decimal N(Dictionary<string,object?> row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0);
    /// <summary>
    /// True only when the stored value is an actual boolean true; an integer 1 reads as false.
    /// </summary>
    internal static bool B(Dictionary<string,object?> row,string key)=>row.GetValueOrDefault(key) is bool value && value;
    internal static string S(Dictionary<string,object?> row,string key)=>Convert.ToString(row.GetValueOrDefault(key))??"";
    /// <summary>
    /// Turns decimals into invariant-culture strings, so a value like 1234.50m is sent as "1234.50"
    /// with its scale kept. All other values pass through unchanged.
    /// </summary>
    internal static Dictionary<string,object?> Exact(Dictionary<string,object?> row)=>row.ToDictionary(p=>p.Key,p=>p.Value is decimal value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : p.Value);
    /// <summary>
    /// Serializes with System.Text.Json, hashes the UTF-8 bytes with SHA-256 and returns 64
    /// uppercase hex characters. Property order and dictionary order feed the hash, so the read
    /// order in `Graph` must stay stable.
    /// </summary>
    internal static string Version(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    private Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(connection,transaction,sql,timeout,ct,args);
    private async Task Execute(string sql,CancellationToken ct,params(string,object?)[] args)
    {
        await using var q=new SqlCommand(sql,connection,transaction){CommandTimeout=timeout};
        // Null arguments are sent as `DBNull.Value`, because `AddWithValue` rejects a plain null.
        foreach(var(name,value) in args) q.Parameters.AddWithValue(name,value??DBNull.Value);
        await q.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Reads the table schema first and validates the values against it, with insert mode when `id`
    /// is 0. `Save` treats the returned value as the new document id on insert.
    /// </summary>
    private async Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        var schema=await SqlRecordSchema.Read(connection,transaction,table,timeout,ct);
        SqlRecordSchema.Validate(schema,values,id==0);
        return await SqlRecordWriter.Write(connection,transaction,table,key,id,values,timeout,ct);
    }
    /// <summary>
    /// Loads the header row scoped to the current company and locked for the rest of the
    /// transaction.
    /// </summary>
    private async Task<Dictionary<string,object?>> Header(int id,CancellationToken ct)
    {
        // A missing row raises the same access-denied error as a forbidden one; `SingleOrDefault`
        // throws if more than one row matches.
        var row=(await Rows("SELECT * FROM dbo.DekontFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // Rejects a department the user may not see, and a hidden document when the user lacks
        // hidden-document rights.
        if(!context.Department(row["BolumKodu"]) || B(row,"GizliBelge") && !context.CanHidden) throw new ErpAccessDeniedException();
        if(I(row,"Turu")!=1) throw new CardRuleException("Bu dekont türü aktarılmadı.");
        return row;
    }
    /// <summary>
    /// Builds a table-name → rows map of everything linked to the document, checking that each row
    /// belongs to the current company. It then adds the credit-card spending and instalment rows
    /// reached through bank movements.
    /// </summary>
    private async Task<Dictionary<string,List<Dictionary<string,object?>>>> Graph(int id,CancellationToken ct)
    {
        var graph=new Dictionary<string,List<Dictionary<string,object?>>>();
        foreach(var(table,key,reference) in LinkedTables)
        {
            // The cari, bank and personnel tables get both `HareketModul`=38 and `Turu`=38
            // filters. For example, `CariHareketleri` is queried as `WHERE [HareketBelgeId]=@id
            // AND HareketModul=38 AND Turu=38 ORDER BY [ID]`.
            var include=table == "CariHareketleri" || table == "BankaHareketleri" || table == "PersonelHareketleri" ? " AND HareketModul=38" : "";
            var turu = table == "DekontHareketleri" || table == "KasaFisleri" || table == "BelgeDetaylari" ? "" : " AND Turu=38";
            var rows=(await Rows($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{reference}]=@id{include}{turu} ORDER BY [{key}]",ct,("@id",id)));
            if(rows.Any(r=>S(r,"SirketKodu")!=context.Company)) throw new CardRuleException("Dekont ilişkisi başka şirket kapsamında.");
            // Cash and material rows are selected by `DekontId` alone and their `Turu` is checked
            // here afterwards. A row of another type raises an error instead of being silently
            // left out of the graph.
            if((table == "KasaFisleri" || table == "BelgeDetaylari") && rows.Any(r=>!(I(r,"Turu") == 38))) throw new CardRuleException("Dekonta bağlı hareketin türü uyuşmuyor.");
            graph[table]=rows;
        }
        // Both card keys always exist, even with no card lines, so `GuardExisting`, `RemoveGraph`
        // and `DeletePreview` can index them directly.
        graph["KrediKartHarcama"]=new();
        graph["KrediKartHarcamaDetay"]=new();
        foreach(var bank in graph["BankaHareketleri"].Where(r=>I(r,"KrediKartiHarcamaFisId")>0))
        {
            var hid=I(bank,"KrediKartiHarcamaFisId");
            // Each referenced card spending must exist exactly once and point back to the same
            // bank row, otherwise the document is treated as inconsistent.
            var card=(await Rows("SELECT * FROM dbo.KrediKartHarcama WITH(UPDLOCK,HOLDLOCK) WHERE HarcamaId=@id",ct,("@id",hid))).SingleOrDefault()??throw new CardRuleException("Kart harcaması bulunamadı.");
            if(S(card,"SirketKodu")!=context.Company || I(card,"BankaHareketId")!=I(bank,"ID")) throw new CardRuleException("Kart harcama ilişkisi uyuşmuyor.");
            graph["KrediKartHarcama"].Add(card);
            graph["KrediKartHarcamaDetay"].AddRange(await Rows("SELECT * FROM dbo.KrediKartHarcamaDetay WITH(UPDLOCK,HOLDLOCK) WHERE HarcamaId=@id ORDER BY ID",ct,("@id",hid)));
        }
        return graph;
    }
    private async Task GuardDate(DateTime date,CancellationToken ct)
    {
        // 1753-01-01 is the lower bound of the SQL Server datetime type; years from 9999 on are
        // also refused.
        if(date<new DateTime(1753,1,1) || date.Year>=9999) throw new ArgumentException("Dekont tarihi geçersiz.");
        // A lock row for this module or for -1 whose inclusive `Baslangic`..`Bitis` range covers
        // the date blocks the operation. HOLDLOCK keeps that range locked until commit.
        if((await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(38,-1) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",context.Company),("@date",date))).Count>0) throw new CardRuleException("İlgili tarih dekont modülü için kilitli.");
    }
    /// <summary>
    /// Id 0 opens a blank document; `inspect` and `copy` need an existing id. Only a plain edit
    /// runs `GuardExisting`, so an uneditable document fails when it is opened rather than when it
    /// is saved.
    /// </summary>
    internal async Task<object> Open(int id,bool inspect,bool copy,CancellationToken ct)
    {
        if(id<0 || id==0 && (inspect || copy)) throw new ArgumentException("Dekont seçimi geçersiz.");
        verifySource();
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var header=id>0?await Header(id,ct):null;
            var graph=id>0?await Graph(id,ct):new Dictionary<string,List<Dictionary<string,object?>>>();
            if(header!=null)
            {
                // Every line's account must still resolve and be visible to the user;
                // `active`=false lets lines on passive accounts be viewed.
                foreach(var line in graph["DekontHareketleri"]) await Account(I(line,"KalemTuru"),S(line,"KalemKodu"),false,ct);
                if(!inspect && !copy) await GuardExisting(header,graph,ct);
            }
            // New documents and copies get the empty-object hash, which is exactly what `Save`
            // expects for Id 0. A copy therefore comes back with Id 0 and saves as a fresh insert.
            var version=header==null || copy?Version(new{}):Version(new{Header=header,Graph=graph});
            var lines=graph.GetValueOrDefault("DekontHareketleri",new());
            // Lines are split by the sign of `Borc`: a line with `Borc` of 0 counts as credit. Two
            // lines with `TryTutar` 100, one debit and one credit, give Debit 100, Credit 100 and
            // Difference 0.
            var debit=lines.Where(r=>N(r,"Borc")>0).Sum(AmountTry);
            var credit=lines.Where(r=>N(r,"Borc")<=0).Sum(AmountTry);
            // The transaction only reads; committing it releases the range locks taken by
            // `Header`, `Graph` and `GuardDate`.
            await tx.CommitAsync(ct);
            return new{Id=copy?0:id,Header=header==null?null:Exact(header),Lines=graph.GetValueOrDefault("DekontHareketleri",new()).Select(Exact).ToList(),Version=version,Scope=context.Scope,Totals=new{Debit=debit.ToString(System.Globalization.CultureInfo.InvariantCulture),Credit=credit.ToString(System.Globalization.CultureInfo.InvariantCulture),Difference=(debit-credit).ToString(System.Globalization.CultureInfo.InvariantCulture)},CanHidden=context.CanHidden,HiddenDefault=context.HiddenDefault,TriState=context.TriState,ProjectRequired=context.ProjectRequired,AccountingPrompt=context.AccountingPrompt,Inspect=inspect,Copy=copy};
        }finally{transaction=null;}
    }
    /// <summary>
    /// Inserts or rewrites a document. Input checks and the balance check run before the
    /// transaction. Inside it come the version and guard checks, resolution of every line account,
    /// the header write, the delete-and-reinsert of all lines, number consumption for inserts, the
    /// business log and the optional `beforeCommit` hook.
    /// </summary>
    internal async Task<int> Save(DekontSave input,CancellationToken ct,Func<SqlTransaction,int,Task>? beforeCommit=null)
    {
        if(input.Scope!=context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti. Fişi yeniden açın.");
        // Header rules: Id ≥ 0, `Status` 0 or 1, a non-blank number, `DocumentNumber` of at most
        // 16 characters, and every text field and the line list non-null.
        if(input.Id<0 || input.Status is not (0 or 1) || string.IsNullOrWhiteSpace(input.Number) || input.DocumentNumber==null || input.DocumentNumber.Length>16 || input.SpecialCode==null || input.Description==null || input.PrivateDescription==null || input.Lines==null) throw new ArgumentException("Dekont başlığı veya satırları geçersiz.");
        // Between 1 and 1000 non-null lines are accepted, and `NumberMode` must be "manual",
        // "standard" or "dynamic".
        if(input.Lines.Count<1 || input.Lines.Count>1000 || input.Lines.Any(l=>l==null) || input.NumberMode is not ("manual" or "standard" or "dynamic")) throw new ArgumentException("Dekont başlığı veya satırları geçersiz.");
        // `Hidden` true needs hidden rights, `Hidden` null (undecided) needs both tri-state and
        // hidden rights, and false is always allowed.
        if(!context.Department(input.Department) || input.Hidden is true && !context.CanHidden || input.Hidden is null && !(context.TriState && context.CanHidden))
            throw new ErpAccessDeniedException();
        var totals=DekontRules.Calculate(input.Lines.Select(l=>new DekontAmount(l.CurrencyId,l.Rate,l.Debit,l.Credit)).ToList());
        // `DekontRules.Calculate` converts each line with its currency and rate. Any non-zero
        // difference between the debit and credit totals rejects the save.
        if(totals.Difference!=0) throw new CardRuleException("Borç ve alacak toplamları eşit değil. Fark veren dekont kaydedilemez.",400);
        if(totals.Debit==0) throw new ArgumentException("Dekont en az bir borç ve bir alacak satırı içermelidir.");
        verifySource();
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var header=input.Id>0?await Header(input.Id,ct):null;
            var graph=input.Id>0?await Graph(input.Id,ct):new Dictionary<string,List<Dictionary<string,object?>>>();
            // For a new document the client must send the empty-object hash, as returned by `Open`
            // for id 0 or for a copy.
            if(input.Version!=(header==null?Version(new{}):Version(new{Header=header,Graph=graph}))) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Yeniden açın.");
            if(header!=null) await GuardExisting(header,graph,ct);
            await GuardDate(input.Date,ct);
            await Reference("Bolumler","BolumKodu",input.Department,ct,true);
            // Numbers are unique among type-1 documents of the company, excluding this one; for an
            // insert `Id<>0` matches every row. The locking hints hold the range, so a concurrent
            // save with the same number waits on it.
            if((await Rows("SELECT Id FROM dbo.DekontFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=1 AND No=@no AND Id<>@id",ct,("@company",context.Company),("@no",input.Number.Trim()),("@id",input.Id))).Count>0) throw new CardRuleException("Bu numarada kayıtlı dekont fişi var.");
            if(input.WarehouseTransfer && input.WarehouseTrackingId>0) await Reference("AntrepoTransferTakipKodlari","Id",input.WarehouseTrackingId,ct,true);
            // A tracking id may only be sent while warehouse transfer is on; with transfer on and
            // id 0 the header stores null.
            if(!input.WarehouseTransfer && input.WarehouseTrackingId!=0) throw new ArgumentException("Antrepo bağlantısı kapalıyken takip kodu gönderilemez.");
            var accounts=new List<Dictionary<string,object?>>();
            foreach(var line in input.Lines)
            {
                // Per-line ranges: kind 0–7, VAT 0–100, non-negative project and cost-centre ids,
                // and a positive debit plus credit.
                if(line.Id<0 || line.Kind<0 || line.Kind>7 || line.Description==null || line.VatRate<0 || line.VatRate>100 || line.ProjectId<0 || line.CostCenterId<0 || line.Debit+line.Credit<=0) throw new ArgumentException("Dekont satırı geçersiz veya tutarı boş.");
                // A positive line id must belong to this document's current lines; for a new
                // document the graph is empty, so every positive id is refused.
                if(line.Id>0 && !graph.GetValueOrDefault("DekontHareketleri",new()).Any(r=>I(r,"Id")==line.Id)) throw new ErpAccessDeniedException();
                if(context.ProjectRequired && line.ProjectId==0) throw new ArgumentException("Her satırda proje seçilmelidir.");
                if(line.ExchangeDifference && line.Kind is not (0 or 1)) throw new ArgumentException("Kur farkına dönüşüm yalnız cari veya kasa satırında desteklenir.");
                // Currencies are checked without a company filter, because `Dovizturleri` is
                // looked up globally.
                await Reference("Dovizturleri","DovizTuru",line.CurrencyId,ct,false);
                if(line.ProjectId>0) await Reference("ProjeKodlari","Id",line.ProjectId,ct,true);
                if(line.CostCenterId>0) await Reference("MasrafMerkezleri","Id",line.CostCenterId,ct,true);
                if(line.DueDate is DateTime vade && (vade<new DateTime(1753,1,1) || vade.Year>=9999)) throw new ArgumentException("Vade tarihi geçersiz.");
                // The active-account check is skipped only for an existing line that keeps its id,
                // kind and code. A new or re-pointed line must use an active account, while
                // untouched lines may stay on passive ones.
                var unchanged=graph.GetValueOrDefault("DekontHareketleri",new()).Any(r=>I(r,"Id")==line.Id && I(r,"KalemTuru")==line.Kind && S(r,"KalemKodu")==line.Code);
                accounts.Add(await Account(line.Kind,line.Code,!unchanged,ct));
            }
            // Duplicate positive line ids are caught only after every line's account has been
            // resolved.
            if(input.Lines.Select(l=>l.Id).Where(id=>id>0).Distinct().Count()!=input.Lines.Count(l=>l.Id>0)) throw new ArgumentException("Satır kimliği tekrarlanıyor.");
            // An empty header description falls back to the first line's description. The audit
            // column names switch between the insert set and the update set depending on whether
            // Id is 0.
            var head=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["BolumKodu"]=input.Department,["Turu"]=(short)1,["No"]=input.Number.Trim(),["Tarih"]=input.Date,["Ozelkod"]=input.SpecialCode,["BelgeNo"]=input.DocumentNumber,["Tutar"]=totals.Debit,
                ["Aciklama"]=string.IsNullOrEmpty(input.Description)?input.Lines.First().Description:input.Description,["GizliAciklama"]=input.PrivateDescription,["Durumu"]=(short)input.Status,["GizliBelge"]=input.Hidden,["Muhasebelesti"]=input.AccountingMarked,["FaturaKaydi"]=input.InvoiceRecord,
                ["AntrepoTransferi"]=input.WarehouseTransfer,["AntrepoTransferTakipId"]=input.WarehouseTransfer && input.WarehouseTrackingId>0?input.WarehouseTrackingId:null,
                [input.Id==0
                    ?"EklemeZamani"
                    :"DuzeltmeZamani"]=DateTime.Now,
                [input.Id==0
                    ?"EkleyenKullaniciId"
                    :"DuzeltenKullaniciId"]=context.UserId,
                [input.Id==0
                    ?"EkleyenKullaniciAdiSoyadi"
                    :"DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App"
            };
            if(input.Id==0 && input.NumberMode=="dynamic") head["DinamikNumaraSablonuId"]=input.NumberTemplateId;
            var id=await Write("DekontFisleri","Id",input.Id,head,ct);
            // All old linked rows are deleted and every line is re-inserted with key 0, so
            // existing line ids are not kept across saves.
            if(header!=null) await RemoveGraph(input.Id,graph,ct);
            // `totals.Lines` and `accounts` were both built from `input.Lines` in the same order,
            // so index `i` refers to the same line in all three lists.
            for(var i=0;i<input.Lines.Count;i++) await SaveLine(id,input,input.Lines[i],totals.Lines[i],accounts[i],ct);
            if(input.Id==0)
            {
                // The number is consumed only for inserts, after the rows that use it have been
                // written.
                await ErpNumbering.Consume(connection,tx,
                    new ErpNumberScope(
                        context.Company,context.UserId,input.Department,38,1),
                    input.NumberMode,input.NumberTemplateId,
                    input.Number.Trim(),ct);
            }
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,38,1,id,"Dekont fişi",input.Id==0,ct);
            // The hook runs inside the same transaction with the saved id; an exception from it
            // rolls back the whole save.
            if(beforeCommit!=null) await beforeCommit(tx,id);
            verifySource(); await tx.CommitAsync(ct);
            return id;
        }finally{transaction=null;}
    }
    /// <summary>
    /// Requires exactly one matching row, otherwise access is denied. The table and key are
    /// interpolated into the SQL, so callers pass only fixed names.
    /// </summary>
    private async Task Reference(string table,string key,object value,CancellationToken ct,bool company=true)
    {
        if((await Rows($"SELECT [{key}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@value{(company?" AND SirketKodu=@company":"")}",ct,("@value",value),("@company",context.Company))).Count!=1) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Runs the same checks as `Delete` and returns the number of rows per graph key plus the
    /// version that `Delete` must receive back.
    /// </summary>
    internal async Task<object> DeletePreview(int id,CancellationToken ct)
    {
        verifySource();
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var header=await Header(id,ct);
            var graph=await Graph(id,ct);
            await GuardExisting(header,graph,ct);
            var version=Version(new{Header=header,Graph=graph});
            await tx.CommitAsync(ct);
            return new{Id=id,No=S(header,"No"),Version=version,Scope=context.Scope,Related=graph.ToDictionary(p=>p.Key,p=>p.Value.Count)};
        }finally{transaction=null;}
    }
    internal async Task Delete(DekontCommand input,CancellationToken ct)
    {
        if(!input.Confirmed) throw new ArgumentException("Silme onayı gereklidir.");
        if(input.Scope!=context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti.");
        verifySource();
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var header=await Header(input.Id,ct);
            var graph=await Graph(input.Id,ct);
            // The version must match the one returned by `DeletePreview`; a change to any linked
            // row since then stops the delete.
            if(input.Version!=Version(new{Header=header,Graph=graph})) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Silme önizlemesini yenileyin.");
            await GuardExisting(header,graph,ct);
            // Index 0 collects cari names and index 1 cash names, matching line kinds 0 and 1.
            var names=new[]{new List<string>(),new List<string>()};
            foreach(var line in graph["DekontHareketleri"]
                .Select(row=>(Kind:I(row,"KalemTuru"),Code:S(row,"KalemKodu")))
                .Where(line=>line.Kind is 0 or 1)
                .Distinct())
            {
                var account=await Account(line.Kind,line.Code,false,ct);
                var t=AccountTable(line.Kind);
                names[line.Kind].Add(ErpBusinessLog.RecordName(account[t.Code],account[t.Name]));
            }
            // The details are collected before any delete, because the account, bank and header
            // rows they read are removed below.
            var bankName=await ErpBusinessLog.BankAccountNames(
                connection,tx,timeout,context.Company,
                graph["BankaHareketleri"]
                    .Select(row=>I(row,"BankaId")),
                context.Code,context.Department,ct
            );
            var details=ErpBusinessLog.Document(
                header["Tarih"],header["No"],
                "Dekont Fişi",N(header,"Tutar"),
                string.Join(", ",names[0]),
                string.Join(", ",names[1]),
                bankName,
                B(header,"GizliBelge")?null:header.GetValueOrDefault("Aciklama"),
                "Tutar (TL)"
            );
            await RemoveGraph(input.Id,graph,ct);
            // The header is deleted only after `RemoveGraph` has removed every row that points to
            // it.
            await Execute("DELETE dbo.DekontFisleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",context.Company));
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,38,1,input.Id,"Dekont fişi silindi",false,ct,true,null,details);
            verifySource(); await tx.CommitAsync(ct);
        }finally{transaction=null;}
    }
    /// <summary>
    /// Deletes the card instalments and card spendings first, then the `LinkedTables` rows in
    /// reverse order. Each delete is filtered by key and company, except the instalment delete,
    /// which filters by `HarcamaId` alone.
    /// </summary>
    private async Task RemoveGraph(int id,Dictionary<string,List<Dictionary<string,object?>>> graph,CancellationToken ct)
    {
        foreach(var card in graph["KrediKartHarcama"])
        {
            await Execute("DELETE dbo.KrediKartHarcamaDetay WHERE HarcamaId=@id",ct,("@id",I(card,"HarcamaId")));
            await Execute("DELETE dbo.KrediKartHarcama WHERE HarcamaId=@id AND SirketKodu=@company",ct,("@id",I(card,"HarcamaId")),("@company",context.Company));
        }
        foreach(var(table,key,_) in LinkedTables.Reverse())
            foreach(var row in graph[table])
                await Execute($"DELETE dbo.[{table}] WHERE [{key}]=@id AND SirketKodu=@company",ct,("@id",I(row,key)),("@company",context.Company));
    }
    /// <summary>
    /// `FaturaKaydi` may be set to either value, but `Muhasebelesti` may only be set to true. Once
    /// it is true, `GuardExisting` rejects further flag changes until `RemoveAccounting` clears it.
    /// </summary>
    internal async Task SetFlag(DekontFlag input,CancellationToken ct)
    {
        if(input.Scope!=context.Scope) throw new CardRuleException("Kullanıcı/şirket/dönem değişti.");
        if(input.Field is not ("FaturaKaydi" or "Muhasebelesti") || input.Field=="Muhasebelesti" && !input.Value)
            throw new ArgumentException("Dekont işareti geçersiz.");
        verifySource();
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var header=await Header(input.Id,ct);
            var graph=await Graph(input.Id,ct);
            if(input.Version!=Version(new{Header=header,Graph=graph})) throw new CardRuleException("Fiş veya bağlı kayıtlar değişti. Yeniden açın.");
            await GuardExisting(header,graph,ct);
            // A cancelled document (`Durumu` other than 0) cannot be marked as posted.
            if(input.Field=="Muhasebelesti" && I(header,"Durumu")!=0) throw new CardRuleException("İptal edilmiş dekont muhasebeleşti olarak işaretlenemez.");
            await Write("DekontFisleri","Id",input.Id,new()
            {
                [input.Field]=input.Value,["DuzeltmeZamani"]=DateTime.Now,
                ["DuzeltenKullaniciId"]=context.UserId,["DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App"
            },ct);
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,38,1,input.Id,"Dekont işareti · "+input.Field+" · "+input.Value,false,ct);
            verifySource(); await tx.CommitAsync(ct);
        }finally{transaction=null;}
    }
    /// <summary>
    /// Maps a line kind to its source table and its id, code and name columns. Kinds 4 and 5 share
    /// `Malzemeler` and are told apart in `Account`; any kind outside 0–7 throws.
    /// </summary>
    internal static (string Table,string Id,string Code,string Name) AccountTable(int kind)=>kind switch
    {0=>("Cariler","CariId","Kodu","Adi"),1=>("KasaKartlari","ID","KasaKodu","Adi"),2=>("BankaHesaplari","ID","HesapKodu","HesapAdi"),
        3=>("MuhasebeHesapPlani","Id","Kod","Adi"),4=>("Malzemeler","MalzemeId","Kodu","Adi"),5=>("Malzemeler","MalzemeId","Kodu","Adi"),
        6=>("Personel","PersonelId","Kodu","Adi"),7=>("KrediKartlari","Id","KartSon4No","KartAdi"),_=>throw new ArgumentException("Satır türü geçersiz.")};
    /// <summary>
    /// Resolves a line's code to exactly one company row and checks its permission code, hidden
    /// cari types, active state, material-or-service match, leaf ledger account and the bank
    /// account behind a card. It returns the source row.
    /// </summary>
    private async Task<Dictionary<string,object?>> Account(int kind,string code,bool active,CancellationToken ct)
    {
        var t=AccountTable(kind);
        if(string.IsNullOrWhiteSpace(code)) throw new ArgumentException("Tutar olan satırda hesap seçilmelidir.");
        var rows=await Rows($"SELECT * FROM dbo.[{t.Table}] WITH(HOLDLOCK) WHERE [{t.Code}]=@code AND SirketKodu=@company",ct,("@code",code),("@company",context.Company));
        if(rows.Count!=1) throw new CardRuleException("Hesap bulunamadı veya kod birden fazla hesaba karşılık geliyor. Hesap kodunu ERP'de düzeltin.");
        var row=rows[0];
        if(!context.Code(row.GetValueOrDefault("YetkiKodu")) || kind==0 && !context.Access.Unrestricted && context.Access.HiddenTypes.Contains((short)I(row,"Turu"))) throw new ErpAccessDeniedException();
        // With `active` set, an explicit `Aktif`=false or a cari of `Turu` 90 is refused; a null
        // or missing `Aktif` passes.
        if(active && (row.GetValueOrDefault("Aktif") is bool a && !a || kind==0 && I(row,"Turu")==90)) throw new CardRuleException("Pasif veya arşiv hesapla yeni işlem yapılamaz.");
        // Read as `(Turu==4) != (kind==5)`: kind 5 needs `Turu` 4 and kind 4 needs any other
        // value. Kind 5 with `Turu` 3 gives false != true and throws.
        if(kind is 4 or 5 && I(row,"Turu")==4 != (kind==5)) throw new ArgumentException("Malzeme/hizmet satır türü hesapla uyuşmuyor.");
        // Ledger lines must point to an account that matches the `AccountingLeaf` condition.
        if(kind == 3 && (await Rows("SELECT a.Id FROM dbo.MuhasebeHesapPlani a WITH(HOLDLOCK) WHERE a.Id=@id AND "+SqlCardCodeLookup.AccountingLeaf("a"),ct,("@id",I(row,"Id")))).Count!=1) throw new ArgumentException("Grup veya kebir hesap seçilemez; alt hesap seçin.");
        if(kind==7)
        {
            // A card line also needs its bank account to exist in the company with a permitted
            // authorization code, and to be active when `active` is set.
            var bank=(await Rows("SELECT YetkiKodu,Aktif FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(row,"BankaHesapId")),("@company",context.Company))).ToList();
            if(bank.Count!=1 || !context.Code(bank[0]["YetkiKodu"])) throw new ErpAccessDeniedException();
            if(active && bank[0]["Aktif"] is bool active2 && !active2) throw new CardRuleException("Kartın banka hesabı pasif.");
        }
        return row;
    }
    /// <summary>
    /// Confirms that an existing document may still be changed or deleted. It checks the date lock
    /// and posting state, that each line agrees with its account, and that each non-ledger line
    /// pairs one-to-one with a linked row by account and amount. Every linked row, card spending
    /// and the header itself must also be free of locks, payments and outside references.
    /// </summary>
    private async Task GuardExisting(Dictionary<string,object?> header,Dictionary<string,List<Dictionary<string,object?>>> graph,CancellationToken ct)
    {
        await GuardDate(Convert.ToDateTime(header["Tarih"]),ct);
        if(B(header,"Muhasebelesti") || I(header,"MuhasebeFisId")>0) throw new CardRuleException("Muhasebeleşmiş dekont kaynak muhasebe kaydı kaldırılmadan değiştirilemez veya silinemez.");
        var lines=graph["DekontHareketleri"];
        foreach(var row in lines)
        {
            // Each line row must carry type 1, module 38 and this document's id.
            if(I(row,"Turu")!=1 || I(row,"HareketModul")!=38 || I(row,"HareketBelgeId")!=I(header,"Id"))
                throw new CardRuleException("Dekont satır ilişkileri uyuşmuyor.");
            var account=await Account(I(row,"KalemTuru"),S(row,"KalemKodu"),false,ct);
            if(I(row,"KalemId")!=I(account,AccountTable(I(row,"KalemTuru")).Id))
                throw new CardRuleException("Dekont hesap kimliği uyuşmuyor.");
        }
        // Ledger lines (kind 3) have no linked row, and a card line yields one bank row, one
        // spending and one instalment. Kinds [0,0,3,7] therefore expect 2 cari rows, 1 bank row, 1
        // spending and 1 instalment.
        var counts=new Dictionary<string,int>
        {
            ["CariHareketleri"]=lines.Count(l=>I(l,"KalemTuru")==0),
            ["KasaFisleri"]=lines.Count(l=>I(l,"KalemTuru")==1),
            ["BankaHareketleri"]=lines.Count(l=>I(l,"KalemTuru") is 2 or 7),
            ["BelgeDetaylari"]=lines.Count(l=>I(l,"KalemTuru") is 4 or 5),
            ["PersonelHareketleri"]=lines.Count(l=>I(l,"KalemTuru")==6),
            ["KrediKartHarcama"]=lines.Count(l=>I(l,"KalemTuru")==7),
            ["KrediKartHarcamaDetay"]=lines.Count(l=>I(l,"KalemTuru")==7)
        };
        if(counts.Any(p=>graph[p.Key].Count!=p.Value)) throw new CardRuleException("Dekont bağlı hareket sayıları uyuşmuyor. Kaynak ERP'de inceleyin.");
        // Working copies of the lists, so each linked row can be claimed by only one line.
        var remaining=graph.ToDictionary(p=>p.Key,p=>p.Value.ToList());
        foreach(var line in lines)
        {
            var kind=I(line,"KalemTuru");
            if(kind==3) continue;
            // Kind 3 was skipped and kinds outside 0–7 already failed in `Account`, so the default
            // arm is reached only by kind 6.
            var table=kind switch{0=>"CariHareketleri",1=>"KasaFisleri",2 or 7=>"BankaHareketleri",4 or 5=>"BelgeDetaylari",_=>"PersonelHareketleri"};
            var field=kind switch{0=>"CariId",1=>"KasaId",2 or 7=>"BankaId",4 or 5=>"MalzemeId",_=>"PersonelId"};
            var account=await Account(kind,S(line,"KalemKodu"),false,ct);
            var accountId=kind==7?I(account,"BankaHesapId"):I(line,"KalemId");
            var total=kind==1?"Toplam":kind is 4 or 5?"GenelTutar":"Tutar";
            var rate=N(line,"DovizKuru");
            var debit=N(line,"Borc");
            var credit=N(line,"Alacak");
            // Mirrors `SaveLine`: cari and personnel amounts are always multiplied by the rate,
            // bank amounts only when the rate exceeds 1, and the others are left as stored. A
            // kind-2 line with rate 30 and `Borc` 10 expects bank `Borc` 300.
            var multiplier=kind==0 || kind==6 || kind==2 && rate>1?rate:1;
            // For a cash line converted to an exchange difference in a foreign currency,
            // `SaveLine` stored zero debit and credit, so zeros are expected here.
            if(kind==1 && B(line,"KurFarkinaDonustu") && (I(account,"DovizTuru")>1 || I(line,"DovizTuru")>1)) debit=credit=0;
            // Card lines match on the card's bank account id. Material rows are compared by
            // `GenelTutar` only; the other tables also compare debit and credit.
            var source=remaining[table].FirstOrDefault(r=>I(r,field)==accountId && N(r,total)==N(line,"Tutar") && (kind is 4 or 5 || N(r,"Borc")==debit*multiplier && N(r,"Alacak")==credit*multiplier));
            if(source==null) throw new CardRuleException("Dekont satır tutarı/hesabı bağlı hareketle uyuşmuyor. Kaynak ERP'de inceleyin.");
            remaining[table].Remove(source);
        }
        foreach(var(table,key,reference) in LinkedTables)
            foreach(var row in graph[table])
            {
                if(!context.Department(row.GetValueOrDefault("BolumKodu"))) throw new ErpAccessDeniedException();
                if(row.GetValueOrDefault("Tarih") is DateTime date) await GuardDate(date,ct);
                // Any lock or posting flag, or any non-zero link to a payment, contract, live
                // movement or other document, makes the linked row immovable.
                if(new[]{"Kilitlendi","Muhasebelesti","DisProgramaAktarim","OdemePlanlandi","EmaneteAlindi"}.Any(k=>B(row,k)) || new[]{"MuhasebeFisId","OdemeBankaFisId","OdemeKasaId","KesinlesmisOdemeId","VisaPosVirmanFisId","SozlesmeId","SozlesmeOdemePlaniId","CanliHareketId","BelgeId","IrsaliyeId","OdemeId"}.Any(k=>I(row,k)>0)) throw new CardRuleException("Bağlı hareket kilitli veya başka işleme bağlı.");
                if(B(row,"Onaylandi") && !context.Admin && !context.ChangeApproved) throw new ErpAccessDeniedException();
                // A cari or personnel movement whose open amount differs from its amount has been
                // partly or fully closed.
                if((table is "CariHareketleri" or "PersonelHareketleri") && N(row,"AcikTutar")!=N(row,"Tutar")) throw new CardRuleException("Kapanmış cari/personel hareketi değiştirilemez.");
                string[] refs=table switch{"CariHareketleri"=>["CariHareketId","KarsiIslemCariHareketId","CariHareketBorcId","CariHareketAlacakId"],"BankaHareketleri"=>["BankaHareketId","OdemeBankaHareketId","EslenenBankaHareketId"],"KasaFisleri"=>["KasaFisId","OdemeKasaId"],"BelgeDetaylari"=>["BelgeDetayId"],"PersonelHareketleri"=>["PersonelHareketId"],_=>["DekontHareketId"]};
                // The predicate marks `KrediKartHarcama.BankaHareketId` as the one expected
                // reference to a bank movement, since the document's own card spending points
                // there.
                await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,table,key,I(row,key),refs,(schema,tab,col)=>schema=="dbo" && table=="BankaHareketleri" && tab=="KrediKartHarcama" && col=="BankaHareketId",ct);
            }
        foreach(var row in graph["KrediKartHarcamaDetay"])
        {
            // Instalments that are paid, approved, partly paid or linked to a payment voucher
            // block the operation.
            if(B(row,"Odendi") || B(row,"Onaylandi") || N(row,"OdenenTutar")!=0 || new[]{"OdemeBankaFisId","OdemeKasaId","KesinlesmisOdemeId"}.Any(k=>I(row,k)>0))
                throw new CardRuleException("Ödenmiş/onaylanmış kart taksiti değiştirilemez.");
            await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"KrediKartHarcamaDetay","ID",I(row,"ID"),["KrediKartHarcamaDetayId"],(_,_,_)=>false,ct);
        }
        foreach(var row in graph["KrediKartHarcama"])
        {
            // A spending shared with a bank movement outside this document is not removable.
            if((await Rows("SELECT ID FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE KrediKartiHarcamaFisId=@id AND ID<>@bank",ct,("@id",I(row,"HarcamaId")),("@bank",I(row,"BankaHareketId")))).Count!=0) throw new CardRuleException("Kart harcaması başka banka hareketinde kullanılıyor.");
            await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"KrediKartHarcama","HarcamaId",I(row,"HarcamaId"),["HarcamaId","KrediKartiHarcamaFisId"],
                (schema,table,col)=>schema=="dbo" && (table=="KrediKartHarcama" && col=="HarcamaId" || table=="KrediKartHarcamaDetay" && col=="HarcamaId" || table=="BankaHareketleri" && col=="KrediKartiHarcamaFisId"),ct);
        }
        // The predicate returns true only for dbo `DekontId` columns of the `LinkedTables`, which
        // belong to the document's own rows.
        await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"DekontFisleri","Id",I(header,"Id"),["DekontId","DekontFisId"],
            (schema,table,col)=>schema=="dbo" && col=="DekontId" && LinkedTables.Any(p=>p.Table==table),ct);
    }
    /// <summary>
    /// Writes one `DekontHareketleri` row and, for every kind except ledger lines, one movement in
    /// the matching table. A card line writes a bank movement, a spending, a back-link and one
    /// instalment, in that order.
    /// </summary>
    private async Task SaveLine(int id,DekontSave input,DekontLine line,DekontCalculated amount,Dictionary<string,object?> account,CancellationToken ct)
    {
        var accountId=I(account,AccountTable(line.Kind).Id);
        // A line with no due date uses the document date.
        var due=line.DueDate??input.Date;
        var label=S(account,AccountTable(line.Kind).Name);
        var values=new Dictionary<string,object?>
        {
            ["SirketKodu"]=context.Company,["BolumKodu"]=input.Department,["Turu"]=(short)1,["DekontId"]=id,["HareketModul"]=(short)38,["HareketBelgeId"]=id,
            ["Tarih"]=input.Date,["No"]=input.Number.Trim(),["KalemTuru"]=line.Kind,["KalemId"]=accountId,["TurAdi"]=DekontRules.LineTypes[line.Kind],
            ["KalemKodu"]=line.Code,["KalemAciklamasi"]=label,["Aciklama"]=line.Description,["GizliBelge"]=input.Hidden,["ProjeId"]=line.ProjectId,
            ["MasrafMerkeziId"]=line.CostCenterId,["Vade"]=due,["Borc"]=amount.Debit,["Alacak"]=amount.Credit,["Tutar"]=amount.TryAmount,["TryTutar"]=amount.TryAmount,
            ["DovizTuru"]=(short)line.CurrencyId,["DovizKuru"]=amount.Rate,["DovizTutar"]=amount.ForeignAmount,["KdvOrani"]=line.VatRate,["KurFarkinaDonustu"]=line.ExchangeDifference
        };
        var idColumn=line.Kind switch{0=>"CariId",1=>"KasaId",2 or 7=>"BankaId",3=>"MuhasebeHesapId",4 or 5=>"MalzemeId",6=>"PersonelId",_=>throw new ArgumentException()};
        values[idColumn]=accountId;
        await Write("DekontHareketleri","Id",0,values,ct);
        // Ledger lines live only in `DekontHareketleri`.
        if(line.Kind==3) return;
        var movement=new Dictionary<string,object?>
        {
            ["SirketKodu"]=context.Company,["BolumKodu"]=input.Department,["Turu"]=(short)38,["Tarih"]=input.Date,["No"]=input.Number.Trim(),
            ["Aciklama"]=line.Description,["ProjeId"]=line.ProjectId,["DovizTuru"]=(short)line.CurrencyId,["DovizKuru"]=amount.Rate
        };
        // Kinds 0, 2, 6 and 7 share these linkage and amount fields; cash and material rows are
        // linked by `DekontId` instead.
        if(line.Kind is 0 or 2 or 6 or 7)
        {
            movement["HareketModul"]=(short)38;
            movement["HareketBelgeId"]=id;
            movement["KayitTarihi"]=DateTime.Now;
            movement["Tutar"]=amount.TryAmount;
            movement["DovizTutar"]=amount.ForeignAmount;
            movement["PlasiyerId"]=0;
        }
        if(line.Kind==0)
        {
            movement["CariId"]=accountId;
            movement["Vade"]=due;
            movement["AcikTutar"]=amount.TryAmount;
            // Cari amounts are always multiplied by the rate: Debit 50 at rate 32 stores `Borc`
            // 1600. `GirisCikisKodu` is -1 for a debit and 1 for a credit.
            movement["Borc"]=amount.Debit*amount.Rate;
            movement["Alacak"]=amount.Credit*amount.Rate;
            movement["GirisCikisKodu"]=(short)(amount.Debit>0?-1:1);
            movement["GizliBelge"]=input.Hidden;
            movement["BelgeNo"]=input.DocumentNumber;
            movement["BelgeOzelKodu"]=input.SpecialCode;
            movement["GizliAciklama"]=input.PrivateDescription;
            movement["AmbarId"]=0;
            movement["IslemFisiMuhasebeHesapId"]=0;
            movement["YuvarlamaTutari"]=0m;
            movement["IsTanimId"]=0;
            movement["OdemePlanlandi"]=false;
            movement["PerakendeFisId"]=0;
            movement["PosId"]=0;
            movement["KaydedenKullanici"]=context.UserName+" · Web App";
            // Exchange-difference cari rows drop their foreign amount and rate.
            if(line.ExchangeDifference)
            {
                movement["KurFarkinaDonustu"]=true;
                movement["DovizTutar"]=0m;
                movement["DovizKuru"]=0m;
            }
            await Write("CariHareketleri","ID",0,movement,ct);
        }
        else if(line.Kind==1)
        {
            movement["KasaId"]=accountId;
            movement["DekontId"]=id;
            movement["VadeTarihi"]=due;
            movement["Borc"]=amount.Debit;
            movement["Alacak"]=amount.Credit;
            movement["Toplam"]=amount.TryAmount;
            movement["DovizToplami"]=amount.ForeignAmount;
            movement["GizliBelge"]=input.Hidden;
            movement["Durumu"]=(short)input.Status;
            movement["BelgeNo"]=input.DocumentNumber;
            movement["Aciklama"]=input.Description;
            movement["EkAciklama"]=line.Description;
            movement["GizliAciklama"]=input.PrivateDescription;
            movement["EklemeZamani"]=DateTime.Now;
            movement["EkleyenKullaniciId"]=context.UserId;
            movement["EkleyenKullaniciAdiSoyadi"]=context.UserName+" · Web App";
            movement["IslemFisiMuhasebeHesapId"]=0;
            movement["PerakendeFisId"]=0;
            movement["PlasiyerId"]=0;
            if(line.ExchangeDifference)
            {
                movement["KurFarkinaDonustu"]=true;
                movement["DovizToplami"]=0m;
                movement["DovizKuru"]=1m;
                // Zeroing the amounts whenever either currency is foreign is exactly the case
                // `GuardExisting` expects when it matches cash rows.
                if(I(account,"DovizTuru")>1 || line.CurrencyId>1)
                {
                    movement["Borc"]=0m;
                    movement["Alacak"]=0m;
                }
            }
            await Write("KasaFisleri","ID",0,movement,ct);
        }
        else if(line.Kind is 2 or 7)
        {
            movement["BankaId"]=line.Kind==7?I(account,"BankaHesapId"):accountId;
            // Rate 1 or below keeps the amount as entered; Debit 10 at rate 30 stores 300. Card
            // lines always use 1.
            var multiplier=line.Kind==2 && amount.Rate>1?amount.Rate:1m;
            movement["Borc"]=amount.Debit*multiplier;
            movement["Alacak"]=amount.Credit*multiplier;
            // Card movements are always outgoing (-1), whatever side the line is on.
            movement["GirisCikisKodu"]=(short)(line.Kind==7 || amount.Debit>0?-1:1);
            movement["GizliBelge"]=input.Hidden;
            movement["GizliAciklama"]=input.PrivateDescription;
            movement["IslemFisiMuhasebeHesapId"]=0;
            if(line.Kind==7)
            {
                var text=string.IsNullOrWhiteSpace(line.Description)?input.Description.Trim():line.Description.Trim();
                var suffix=text.Length==0?"":" "+text;
                movement["Aciklama"]="Kredi Kartı Harcaması "+line.Code+" (Tek Çekim) Dekont Fişi :"+input.Number+suffix;
                movement["BankaFisId"]=0;
                movement["CariId"]=0;
                movement["KasaId"]=0;
                movement["GirisBankaId"]=0;
                movement["Komisyon"]=0m;
                movement["VirmanSatirHareketi"]=false;
                movement["VisaPosCozuldu"]=false;
                movement["VisaPosId"]=0;
                movement["VisaPosVirmanFisId"]=0;
                var bankId=await Write("BankaHareketleri","ID",0,movement,ct);
                // A debit line stores a negative spending, for example -250 for a TRY amount of
                // 250; a credit line keeps its amount unchanged.
                var total=amount.Debit>0?-Math.Abs(amount.TryAmount):amount.TryAmount;
                var foreign=amount.Debit>0?-Math.Abs(amount.ForeignAmount):amount.ForeignAmount;
                var card=new Dictionary<string,object?>
                {
                    ["Tutar"]=total,["KrediKartId"]=accountId,["CariId"]=0,["No"]=input.Number,["Tarih"]=input.Date,["HarcamaGunu"]=input.Date,
                    ["DovizTuru"]=(short)line.CurrencyId,["DovizTutari"]=foreign,["DovizKuru"]=amount.Rate,["TaksitSayisi"]=1,
                    ["Aciklama"]="Tek Çekim,  Dekont :"+input.Number+suffix,["SirketKodu"]=context.Company,["BolumKodu"]=input.Department,
                    ["Devir"]=false,["ProjeId"]=line.ProjectId,["BankaHareketId"]=bankId
                };
                var cardId=await Write("KrediKartHarcama","HarcamaId",0,card,ct);
                // The spending id exists only after its insert, so the bank row is linked back
                // afterwards; `GuardExisting` relies on this two-way link.
                await Execute("UPDATE dbo.BankaHareketleri SET KrediKartiHarcamaFisId=@card WHERE ID=@id AND SirketKodu=@company",ct,("@card",cardId),("@id",bankId),("@company",context.Company));
                await Write("KrediKartHarcamaDetay","ID",0,new()
                {
                    ["HarcamaId"]=cardId,["Vade"]=input.Date,["Tutar"]=total,["TaksitNo"]=1,["ProjeId"]=line.ProjectId,["Aciklama"]=card["Aciklama"],
                    ["Tarih"]=input.Date,["KrediKartId"]=accountId,["Odendi"]=false
                },ct);
            }
            else await Write("BankaHareketleri","ID",0,movement,ct);
        }
        else if(line.Kind is 4 or 5)
        {
            movement["DekontId"]=id;
            movement["MalzemeId"]=accountId;
            movement["GizliBelge"]=input.Hidden;
            movement["GizliAciklamasi"]=input.PrivateDescription;
            // Material rows use the opposite sign from cari: a debit is +1.
            movement["GirisCikisKodu"]=(short)(amount.Debit>0?1:-1);
            movement["BrmFiyati"]=amount.TryAmount;
            movement["Brut"]=amount.TryAmount;
            movement["Net"]=amount.TryAmount;
            movement["GenelTutar"]=amount.TryAmount;
            movement["IskTutari"]=0m;
            // Fills `Isk1`..`Isk8` and their amount columns with zero.
            for(var w=1;w<=8;w++)
            {
                movement["Isk"+w]=0m;
                movement["Isk"+w+"Tutar"]=0m;
            }
            movement["IrsaliyeId"]=0;
            movement["BelgeId"]=0;
            movement["AnaMiktari"]=1m;
            movement["Miktar"]=1m;
            movement["BrmSira"]=(short)1;
            movement["BrmCarpani"]=1m;
            movement["Brm"]=S(account,"Brm1");
            movement["AmbarFisAltSatiri"]=false;
            movement["AmbarKodu"]="";
            movement["KayitTarihi"]=DateTime.Now;
            movement["EkleyenKullaniciAdiSoyadi"]=context.UserName+" · Web App";
            movement["PlasiyerId"]=0;
            movement["EkKdv"]=0m;
            movement["Masraf"]=0m;
            movement["SiparisId"]=0;
            movement["GenelIsk1"]=0m;
            movement["GenelIskTutar1"]=0m;
            movement["PersonelId"]=0;
            movement["MasrafMerkeziId"]=line.CostCenterId;
            await Write("BelgeDetaylari","ID",0,movement,ct);
        }
        else if(line.Kind==6)
        {
            // Personnel movements are written without a project column.
            movement.Remove("ProjeId");
            movement["PersonelId"]=accountId;
            movement["DekontId"]=id;
            movement["Vade"]=due;
            movement["AcikTutar"]=amount.TryAmount;
            movement["Borc"]=amount.Debit*amount.Rate;
            movement["Alacak"]=amount.Credit*amount.Rate;
            // Like material rows, a personnel debit is +1.
            movement["GirisCikisKodu"]=(short)(amount.Debit>0?1:-1);
            await Write("PersonelHareketleri","ID",0,movement,ct);
        }
    }
    /// <summary>
    /// With `input` null it returns a ledger preview and its version. Otherwise it requires the
    /// same scope and version and writes the voucher. Each line's ledger account comes from its
    /// source record's accounting-code column.
    /// </summary>
    internal async Task<object> PostAccounting(int id,FinancePostingSave? input,AccountingVoucherContext ledger,BrivoVel.Application.AccountingCodes.Sirketler company,string department,CancellationToken ct)
    {
        verifySource();
        // The ledger context must belong to the same company and user as this store.
        if(ledger.Company!=context.Company || ledger.CompanyId!=context.CompanyId || ledger.UserId!=context.UserId) throw new ErpAccessDeniedException();
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var header=await Header(id,ct);
            if(B(header,"Muhasebelesti") || I(header,"MuhasebeFisId")>0) throw new CardRuleException("Dekont önceden muhasebeleşmiş. Bağlı muhasebe fişini açın.");
            if(I(header,"Durumu")!=0) throw new CardRuleException("Yalnız geçerli dekont muhasebeleştirilebilir.");
            if(!ledger.Visible(header)) throw new ErpAccessDeniedException();
            var date=Convert.ToDateTime(header["Tarih"]);
            await GuardDate(date,ct);
            await ErpDocumentPeriodRules.DemandDate(connection,tx,context.Company,11,date,timeout,ct);
            var rows=await Rows("SELECT * FROM dbo.DekontHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE DekontId=@id ORDER BY Id",ct,("@id",id));
            if(rows.Any(r=>S(r,"SirketKodu")!=context.Company)) throw new ErpAccessDeniedException();
            var accounts=await Rows("SELECT * FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",ct,("@company",context.Company));
            var options=await Rows("SELECT * FROM dbo.MuhasebelestirmeAyar WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",ct,("@company",context.Company));
            var references=new List<Dictionary<string,object?>>();
            var amounts=new List<SourceAccountingLine>();
            foreach(var row in rows)
            {
                var kind=I(row,"KalemTuru");
                var t=AccountTable(kind);
                var detail=await Account(kind,S(row,"KalemKodu"),false,ct);
                references.Add(detail);
                var sourceId=I(detail,t.Id);
                // For card lines both checks read `KalemId`, because `DekontHareketleri` has no
                // separate card column.
                var kindColumn=kind switch{0=>"CariId",1=>"KasaId",2=>"BankaId",3=>"MuhasebeHesapId",4 or 5=>"MalzemeId",6=>"PersonelId",7=>"KalemId",_=>throw new ArgumentException("Dekont satır türü geçersiz.")};
                if(I(row,"KalemId")!=sourceId || I(row,kindColumn)!=sourceId) throw new CardRuleException("Dekont satırının kaynak hesap kimlikleri uyuşmuyor.");
                if(kind==7)
                {
                    // Card lines post through their bank account, and both rows go into
                    // `references` so the version covers them.
                    detail=(await Rows("SELECT * FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(detail,"BankaHesapId")),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
                    references.Add(detail);
                }
                var codeColumn=kind switch{2 or 7=>"MuhasebeKoduNakit",3=>"Kod",4 or 5=>"MuhasebeHesapAlis",_=>"MuhasebeKodu"};
                var code=S(detail,codeColumn);
                var account=await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code",ct,("@company",context.Company),("@code",code));
                // An empty accounting code, or one that does not match exactly one chart row,
                // stops the posting.
                if(code.Length==0 || account.Count!=1) throw new CardRuleException("Dekont satırının muhasebe hesabı bulunamadı: "+S(row,"KalemKodu"));
                var lineAmount=DekontAccountingRules.Amount(row.GetValueOrDefault("TryTutar") as decimal?,row.GetValueOrDefault("Tutar") as decimal?,N(row,"Borc"),N(row,"Alacak"));
                // A line with positive `Borc` becomes a debit, any other line a credit, each for
                // the amount chosen by `DekontAccountingRules.Amount`.
                amounts.Add(new(I(account[0],"Id"),N(row,"Borc")>0?lineAmount:0,N(row,"Borc")>0?0:lineAmount,I(row,"ProjeId"),I(row,"MasrafMerkeziId"),I(row,"DovizTuru"),N(row,"DovizKuru"),N(row,"DovizTutar")));
            }
            var balanced=DekontAccountingRules.Balance(amounts,N(header,"Tutar"));
            var snapshot=new AccountingCodeSnapshot();
            snapshot.MuhasebeHesapPlani.AddRange(accounts.Select(CardRecordValues.Materialize<MuhasebeHesapPlani>));
            snapshot.MuhasebelestirmeAyar.AddRange(options.Select(CardRecordValues.Materialize<MuhasebelestirmeAyar>));
            // Each balanced line is paired with `rows` at the same index, so `Balance` must return
            // the lines in the same count and order.
            var prepared=new DocumentAccountingProjection(snapshot,company).PrepareFinanceLines(
                balanced.Select((line,index)=>new MuhasebeFisDetayi{HesapId=line.AccountId,Borc=line.Debit,Alacak=line.Credit,MasrafMerkeziId=line.CostCenterId,ProjeKoduId=line.ProjectId,DovizTuru=rows[index].GetValueOrDefault("DovizTuru") is null?null:I(rows[index],"DovizTuru"),DovizKuru=rows[index].GetValueOrDefault("DovizKuru") as decimal?,DovizTutari=rows[index].GetValueOrDefault("DovizTutar") as decimal?}).ToList());
            if(!ledger.Access.Unrestricted && !ledger.Access.Departments.Contains(department)) throw new ErpAccessDeniedException();
            // The version covers every input the preview depended on, so a change to the document,
            // accounts, options, company or department forces a new preview.
            var version=Version(new{Header=header,Rows=rows,Accounts=accounts,Options=options,References=references,Company=company,Department=department});
            var state=new DocumentAccountingState(snapshot,company,header,Array.Empty<DocumentAccountingRow>(),version);
            if(input==null)
            {
                await tx.CommitAsync(ct);
                // `Single` throws if a prepared line names an account missing from the company
                // chart.
                return new
                {Scope=context.Scope,Version=version,Key=$"{context.UserId}:{context.CompanyId}",Description=S(header,"No")+" · Dekont Fişi",Debit=prepared.Sum(l=>l.Borc),Lines=prepared.Select(l=>new{AccountCode=accounts.Single(a=>I(a,"Id")==l.HesapId)["Kod"],Debit=l.Borc,Credit=l.Alacak,CurrencyId=l.DovizTuru,Amount=l.DovizTutari})};
            }
            if(input.Scope!=context.Scope) throw new ErpAccessDeniedException();
            if(input.Version!=version) throw new CardRuleException("Dekont, kaynak hesaplar, bölüm veya muhasebe ayarları değişti. Önizlemeyi yenileyin.");
            var bankContext=new BankContext(context.Company,context.CompanyId,context.UserId,context.UserName,ledger.Access);
            var accountingId=await new DocumentPostingWriter(connection,tx,bankContext,timeout).Dekont(id,header,prepared,state,department,ledger.TriState,ct);
            await tx.CommitAsync(ct);
            return new{AccountingId=accountingId};
        }finally{transaction=null;}
    }
    /// <summary>
    /// Uses `TryTutar` when it is non-null, otherwise `Tutar`, otherwise 0.
    /// </summary>
    internal static decimal AmountTry(Dictionary<string,object?> row)=>Convert.ToDecimal(row.GetValueOrDefault("TryTutar")??row.GetValueOrDefault("Tutar")??0m);
}
