/*
 * Reads, lists, saves and deletes four kinds of bank-tracking records for one user and company:
 * POS terminals, DBS definitions, DBS records and loans. The mode key picks the table and the
 * rules. Single-record reads go through OpenRaw and Reference, which filter by company, check
 * department and authorization codes, and throw ErpAccessDeniedException for anything not visible.
 * Open and DeletePreview return a scope string and a version hash of the record plus its child
 * rows. Save and Delete reread the same data inside a serializable transaction and fail with 409
 * if either value differs. While a transaction runs, it is kept in a field so every helper query
 * joins it with lock hints, which means calls on one instance must not overlap.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The flags are fixed for each instance: changeApproved lets Delete remove approved DBS records,
/// dbsCustomerPosting makes a new DBS record also write a customer ledger row, and canHidden lets
/// hidden documents be listed and linked.
/// </summary>
internal sealed class BankTrackingStore(SqlConnection connection, BankContext context, int timeout, bool changeApproved = false, bool dbsCustomerPosting = false, bool canHidden = false)
{
    private SqlConnection connection = connection;
    private BankContext context = context;
    private int timeout = timeout;
    private bool changeApproved = changeApproved;
    private bool dbsCustomerPosting = dbsCustomerPosting;
    private bool canHidden = canHidden;
    /// <summary>
    /// Null between operations. Save and Delete set it before their first read and clear it in
    /// finally. Queries add UPDLOCK/HOLDLOCK only while it is set.
    /// </summary>
    SqlTransaction transaction = null!;
    /// <summary>
    /// Session compares this with the scope the client sends back, so a token issued for another
    /// user or company fails with 409.
    /// </summary>
    private string Scope => $"{context.UserId}:{context.Company}:{context.CompanyId}";
    /// <summary>
    /// I, N, S and B turn a missing or null value into 0, 0, "" or false. For example,
    /// I(row,"DevirId") on a row without that key gives 0, which callers treat as no link. B is
    /// true only for a boxed bool true.
    /// </summary>
    internal static int I(Dictionary<string,object?>r,string k) => Convert.ToInt32(r.GetValueOrDefault(k)??0);
    internal static decimal N(Dictionary<string,object?>r,string k) => Convert.ToDecimal(r.GetValueOrDefault(k)??0);
    internal static string S(Dictionary<string,object?>r,string k) => Convert.ToString(r.GetValueOrDefault(k))??"";
    internal static bool B(Dictionary<string,object?>r,string k) => r.GetValueOrDefault(k) is bool v && v;
    /// <summary>
    /// A null or empty authorization code passes, so records without a code are visible to every
    /// user.
    /// </summary>
    private bool Code(object? value) => context.Access.Unrestricted || string.IsNullOrEmpty(Convert.ToString(value)) || context.Access.Codes.Contains(Convert.ToString(value)!);
    /// <summary>
    /// Unlike Code, an empty department is not allowed by default: null becomes "" and must itself
    /// be in the list, unless access is unrestricted.
    /// </summary>
    private bool Department(object? value) => context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(value) ?? "");
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args)
        => SqlRowReader.Read(connection, transaction, sql, timeout, ct, args.Concat([("@company", context.Company)]).ToArray());
    private async Task Execute(string sql, CancellationToken ct, params (string, object?)[] args) => await Rows(sql, ct, args);
    /// <summary>
    /// Builds the column list: the id and company, then the mode's fields, then mode-specific
    /// columns, listed once each and bracketed. For example, POS with id PosId and fields Kodu and
    /// Adi gives [PosId],[SirketKodu],[Kodu],[Adi],[YetkiKodu],[BolumKodu].
    /// </summary>
    private static string Projection(BankTrackingMode m)
    {
        var fixedFields = new[] { m.Id, "SirketKodu" };
        // The extra columns are the ones DemandRow, List and Delete read. Loans and any other key
        // fall to the default branch, which includes the link ids that Delete checks.
        var extra = m.Key switch
        {
            "pos" => new[] { "YetkiKodu", "BolumKodu" },
            "dbs-definitions" => new[] { "BankaId", "Ekleyen", "EklemeZamani", "Duzelten", "DuzeltmeZamani" },
            "dbs-records" => new[] { "BolumKodu", "Turu", "No", "CariId", "Onaylandi", "OnayZamani", "Onaylayan", "OnaylayanAdiSoyadi", "TutarTRY", "DovizKuru", "Kapandi" },
            _ => new[] { "BolumKodu", "BankaHareketId", "DevirId", "DovizKuru" }
        };
        return string.Join(',', fixedFields.Concat(m.Fields.Select(f => f.Key)).Concat(extra).Distinct().Select(k => $"[{k}]"));
    }
    /// <summary>
    /// Decimals become invariant-culture strings and keep their scale, so 1234.50m is sent as
    /// "1234.50". All other values pass through unchanged.
    /// </summary>
    internal static Dictionary<string,object?> Exact(Dictionary<string,object?>row)
        => row.ToDictionary(p=>p.Key,p=>p.Value is decimal d ? (object)d.ToString(CultureInfo.InvariantCulture):p.Value);
    /// <summary>
    /// A missing row throws access denied, so an id that does not exist and an id from another
    /// company look the same to the caller. Inside a transaction, the row stays locked until
    /// commit.
    /// </summary>
    private async Task<Dictionary<string, object?>> Reference(string table, string key, int id, CancellationToken ct)
        => (await Rows($"SELECT * FROM dbo.[{table}] {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE [{key}]=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    private async Task<Dictionary<string, object?>> Bank(int id, CancellationToken ct)
    { var row = await Reference("BankaHesaplari", "ID", id, ct); if (!Code(row.GetValueOrDefault("YetkiKodu"))) throw new ErpAccessDeniedException(); return row; }
    /// <summary>
    /// Besides the code check, restricted users are denied customers whose type is in HiddenTypes.
    /// </summary>
    private async Task<Dictionary<string, object?>> Customer(int id, CancellationToken ct)
    { var row = await Reference("Cariler", "CariId", id, ct); if (!Code(row.GetValueOrDefault("YetkiKodu")) || (!context.Access.Unrestricted && context.Access.HiddenTypes.Contains((short)I(row,"Turu")))) throw new ErpAccessDeniedException(); return row; }
    /// <summary>
    /// Department applies to every mode except DBS definitions, and the authorization code applies
    /// only to POS. Then the linked bank and customer are checked. DBS records are checked through
    /// their definition, which OpenRaw checks recursively, and through their own customer.
    /// </summary>
    private async Task DemandRow(BankTrackingMode m, Dictionary<string, object?> r, CancellationToken ct)
    {
        if (m.Key != "dbs-definitions" && !Department(r.GetValueOrDefault("BolumKodu"))) throw new ErpAccessDeniedException();
        if (m.Key == "pos" && !Code(r.GetValueOrDefault("YetkiKodu"))) throw new ErpAccessDeniedException();
        if (m.Key == "dbs-records") { await OpenRaw(BankTracking.Mode("dbs-definitions"), I(r,"TanimId"), ct); await Customer(I(r,"CariId"),ct); return; }
        await Bank(I(r, "BankaHesapId"), ct);
        // The settlement account is checked only when set, because Bank(0) would be denied.
        if (m.Key == "pos" && I(r,"BankaHesapCozumId") > 0) await Bank(I(r,"BankaHesapCozumId"), ct);
        if (m.Key == "dbs-definitions") await Customer(I(r,"CariId"),ct);
    }
    private async Task<Dictionary<string,object?>> OpenRaw(BankTrackingMode m,int id,CancellationToken ct)
    {
        // Ids must be positive here. Callers handle id 0 (a new record) before calling OpenRaw.
        if(id<=0) throw new ArgumentException("Geçerli bir kayıt seçin.");
        var row=(await Rows($"SELECT {Projection(m)} FROM dbo.[{m.Table}] {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE [{m.Id}]=@id AND SirketKodu=@company",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
        await DemandRow(m,row,ct); return row;
    }
    /// <summary>
    /// Installment order, then Id, keeps the serialized plan order stable, so Version gives the
    /// same hash for unchanged data.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> Plan(int id,CancellationToken ct) => await Rows($"SELECT * FROM dbo.KrediOdemePlani {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE KrediId=@id AND SirketKodu=@company ORDER BY TaksitNo,Id",ct,("@id",id));
    private async Task<List<Dictionary<string,object?>>> Graph(BankTrackingMode m,int id,CancellationToken ct)
    {
        // Only loans (their payment plan) and DBS records (customer ledger rows linked by
        // DbsKayitId) have child rows. Other modes and id 0 get an empty list.
        var rows=id==0?[]:m.Key=="loans"?await Plan(id,ct):m.Key=="dbs-records"?await Rows($"SELECT * FROM dbo.CariHareketleri {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE DbsKayitId=@id AND SirketKodu=@company ORDER BY ID",ct,("@id",id)):[];
        // A single child row outside the user's departments denies the whole record.
        if(rows.Any(p=>!Department(p.GetValueOrDefault("BolumKodu")))) throw new ErpAccessDeniedException();
        return rows;
    }
    /// <summary>
    /// Serializes the record and its child rows to JSON and hashes them together. Any changed
    /// column or any added or removed child row gives a new version.
    /// </summary>
    private static string Version(Dictionary<string,object?>r,List<Dictionary<string,object?>> graph) => CashCardStore.Version(new(){{"record",JsonSerializer.Serialize(r)},{"graph",JsonSerializer.Serialize(graph)}});
    internal async Task<object> Open(string kind,int id,CancellationToken ct,bool copy=false)
    {
        // Id 0 opens an empty new record. Copy is allowed only for POS.
        var m=BankTracking.Mode(kind); if(id<0||copy&&kind!="pos") throw new ArgumentException("Kayıt seçimi geçersiz.");
        var r=id==0?[]:await OpenRaw(m,id,ct); var graph=await Graph(m,id,ct);
        if(graph.Any(p=>!Department(p.GetValueOrDefault("BolumKodu")))) throw new ErpAccessDeniedException();
        // A copy returns header 0 and the version of an empty record, so Save treats it as a new
        // insert. WebRemaining is TaksitTutari minus OdenenTutar, floored at zero: 1000 with 250
        // paid gives "750", and 1000 with 1200 paid gives "0".
        return new{header=copy?0:id,scope=Scope,version=Version(copy?new():r,copy?[]:graph),record=Exact(r),graph=graph.Select(p=>{var g=Exact(p);if(kind=="loans")g["WebRemaining"]=Math.Max(0,N(p,"TaksitTutari")-N(p,"OdenenTutar")).ToString(CultureInfo.InvariantCulture);return g;})};
    }
    /// <summary>
    /// Gives the scope and version that Delete requires. OpenRaw also makes id 0 invalid here.
    /// </summary>
    internal async Task<object> DeletePreview(string kind,int id,CancellationToken ct)
    { var m=BankTracking.Mode(kind); var r=await OpenRaw(m,id,ct); return new{id=id,scope=Scope,version=Version(r,await Graph(m,id,ct))}; }
    private void Session(string scope,string version,Dictionary<string,object?>r,List<Dictionary<string,object?>> graph)
    { if(scope!=Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden açın.",409); if(version!=Version(r,graph)) throw new CardRuleException("Kayıt veya bağlı hareketler değişti. Yeniden açın.",409); }
    /// <summary>
    /// Used for plan and ledger rows. The row is checked against the table's live schema first, and
    /// id 0 means insert.
    /// </summary>
    private async Task Write(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,transaction,table,timeout,ct),values,id==0);
        await SqlRecordWriter.Write(connection,transaction,table,key,id,values,timeout,ct);
    }
    internal async Task<int> Save(string kind,BankTrackingSave input,CancellationToken ct)
    {
        var m=BankTracking.Mode(kind); if(input.Id<0) throw new ArgumentException("Kayıt geçersiz.");
        // Parsing happens before the transaction starts, so bad input never takes locks.
        var values=BankTracking.Parse(m,input.Values);
        // Serializable isolation plus the lock hints keep every row read for version, duplicate
        // and link checks locked until commit. Any exception disposes the transaction without a
        // commit, which rolls back all writes.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            // Must be set before OpenRaw so the reads join this transaction and take their locks.
            transaction=tx;
            var old=input.Id==0?new Dictionary<string,object?>():await OpenRaw(m,input.Id,ct);
            var graph=await Graph(m,input.Id,ct);
            // A new record is compared with an empty record and empty graph, which matches what
            // Open returned for id 0.
            Session(input.Scope,input.Version,old,graph);
            // For every mode except DBS definitions, the submitted department must be allowed and
            // must exist exactly once in Bolumler for this company. It then overwrites any parsed
            // BolumKodu.
            if(m.Key!="dbs-definitions"){if(!Department(input.Department)||(await Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@code",ct,( "@code",input.Department))).Count!=1)throw new ErpAccessDeniedException();values["BolumKodu"]=input.Department;}
            // Validate may also add values, such as BankaId for definitions and the derived fields
            // for DBS records.
            await Validate(m,values,old,input,ct);
            // Definitions get audit columns: Ekleyen/EklemeZamani on insert,
            // Duzelten/DuzeltmeZamani on update, using local time.
            values["SirketKodu"]=context.Company; if(m.Key=="dbs-definitions"){values[input.Id==0?"Ekleyen":"Duzelten"]=context.UserName+" · Web App";values[input.Id==0?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;}
            // The schema check runs after all derived values have been added, so it covers them
            // too.
            var columns=await SqlRecordSchema.Read(connection,tx,m.Table,timeout,ct);SqlRecordSchema.Validate(columns,values,input.Id==0);
            var id=await SqlRecordWriter.Write(connection,tx,m.Table,m.Id,input.Id,values,timeout,ct);
            // The plan is compared with the graph read under lock above, not with the client's
            // copy.
            if(m.Key=="loans")await SavePlan(id,input.Department,input.Plan??[],graph,ct);
            // Posting to the customer ledger happens only when a DBS record is inserted, never on
            // update.
            if(m.Key=="dbs-records"&&input.Id==0&&dbsCustomerPosting)await PostDbs(id,values,ct);
            // Logged inside the transaction, so the log entry rolls back along with a failed save.
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,7,0,id,m.Title,input.Id==0,ct);
            await tx.CommitAsync(ct); return id;
        }
        finally{transaction=null;}
    }
    internal async Task Delete(string kind,BankTrackingCommand input,CancellationToken ct)
    {
        var m=BankTracking.Mode(kind);
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            transaction=tx;
            var r=await OpenRaw(m,input.Id,ct);var graph=await Graph(m,input.Id,ct);Session(input.Scope,input.Version,r,graph);
            // A closed DBS record cannot be deleted, and an approved one needs changeApproved. Its
            // ledger rows are removed before the record.
            if(kind=="dbs-records"){GuardDbs(r);await RemoveDbsLedger(input.Id,ct);}
            // A definition that any DBS record points to cannot be deleted.
            if(kind=="dbs-definitions"&&(await Rows("SELECT Id FROM dbo.BankaDbsKayitlari WITH(UPDLOCK,HOLDLOCK) WHERE TanimId=@id",ct,("@id",input.Id))).Count>0)throw new CardRuleException("DBS tanımı hareket görmüş; silinemez.",409);
            if(kind=="loans")
            {
                // Loans linked to a bank movement or a carry-over are refused.
                if(I(r,"BankaHareketId")>0||I(r,"DevirId")>0)throw new CardRuleException("Kredi giriş/devir bağlantısının silinmesi henüz aktarılmadı.",409);
                // Every installment must pass GuardPlan and have no references before the whole
                // plan is deleted ahead of the loan.
                foreach(var p in graph){GuardPlan(p);await PlanReferences(I(p,"Id"),ct);}
                await Execute("DELETE dbo.KrediOdemePlani WHERE KrediId=@id AND SirketKodu=@company",ct,("@id",input.Id));
            }
            // The reference columns checked depend on the kind.
            await SqlRecordReferenceGuard.DemandNone(connection,tx,timeout,m.Table,m.Id,input.Id,kind switch{"pos"=>["VisaPosId"],"dbs-definitions"=>["DbsTanimId"],"dbs-records"=>["DbsKayitId"],_=>["KrediId"]},(_,_,_)=>false,ct);
            await Execute($"DELETE dbo.[{m.Table}] WHERE [{m.Id}]=@id AND SirketKodu=@company",ct,("@id",input.Id));
            await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,7,0,input.Id,m.Title,false,ct,true);
            await tx.CommitAsync(ct); return;
        }
        finally{transaction=null;}
    }
    /// <summary>
    /// Opens the definition with the full access checks and returns its No, or "" when it is null.
    /// </summary>
    internal async Task<string> DbsDefinitionNumber(int id, CancellationToken ct)=>S(await OpenRaw(BankTracking.Mode("dbs-definitions"),id,ct),"No");
    internal async Task<List<Dictionary<string,object?>>> List(string kind,int parent,CancellationToken ct)
    {
        // Loads every row of the mode's table for the company, then filters and enriches each row
        // in memory.
        var m=BankTracking.Mode(kind); var rows=await Rows($"SELECT {Projection(m)} FROM dbo.[{m.Table}] WHERE SirketKodu=@company ORDER BY [{m.Id}]",ct);
        List<Dictionary<string,object?>> result=[];
        // A positive parent limits DBS records to one definition. If that definition is not
        // accessible, the whole call fails.
        if(kind=="dbs-records"&&parent>0)await OpenRaw(BankTracking.Mode("dbs-definitions"),parent,ct);
        foreach(var row in rows)
        {
            if(kind=="dbs-records"&&parent>0&&I(row,"TanimId")!=parent)continue;
            // Rows the user cannot see are skipped silently instead of failing the list.
            try{await DemandRow(m,row,ct);}catch(ErpAccessDeniedException){continue;}
            // PosMovements returns only visible movements, so the totals cover only those. For
            // example, movements of 100 (resolved), 250 and 50 give Bakiye 300 and ToplamCiro 400.
            if(kind=="pos"){var moves=await PosMovements(I(row,"PosId"),ct);row["Bakiye"]=moves.Where(h=>!B(h,"VisaPosCozuldu")).Sum(h=>N(h,"Tutar"));row["ToplamCiro"]=moves.Sum(h=>N(h,"Tutar"));}
            if(kind=="dbs-definitions"){
                var bank=await Bank(I(row,"BankaHesapId"),ct);var customer=await Customer(I(row,"CariId"),ct);var b=await Reference("Bankalar","ID",I(row,"BankaId"),ct);
                row["CariKodu"]=S(customer,"Kodu");row["CariAdi"]=S(customer,"Adi");row["BankaKodu"]=S(b,"Kodu");row["BankaAdi"]=S(b,"Adi");row["HesapAdi"]=S(bank,"HesapAdi");row["HesapNo"]=S(bank,"HesapNo");
                // Counts open records (Kapandi null or 0) in the user's departments. KalanLimit is
                // the limit minus their total: a limit of 10000 with 2500 and 1500 open leaves
                // 6000.
                var active=(await Rows("SELECT DovizTutar,BolumKodu FROM dbo.BankaDbsKayitlari WHERE SirketKodu=@company AND TanimId=@id AND ISNULL(Kapandi,0)=0",ct,("@id",I(row,"Id")))).Where(r=>Department(r.GetValueOrDefault("BolumKodu"))).ToList();
                row["KayitSayisi"]=active.Count;row["TahsilEdilecekBloke"]=active.Sum(r=>N(r,"DovizTutar"));row["KalanLimit"]=N(row,"LimitTutari")-N(row,"TahsilEdilecekBloke");row["TuruYazi"]=DbsType(I(row,"Turu"));
            }
            if(kind=="dbs-records"){
                // Customer, bank and number come from the record's definition, which is reopened
                // with full checks for each row.
                var definition=await OpenRaw(BankTracking.Mode("dbs-definitions"),I(row,"TanimId"),ct);var customer=await Customer(I(definition,"CariId"),ct);var b=await Reference("Bankalar","ID",I(definition,"BankaId"),ct);
                row["CariKodu"]=S(customer,"Kodu");row["CariAdi"]=S(customer,"Adi");row["BankaKodu"]=S(b,"Kodu");row["BankaAdi"]=S(b,"Adi");row["No"]=S(definition,"No");row["WebBankId"]=I(definition,"BankaHesapId");
                row["TuruYazi"]=DbsType(I(definition,"Turu"));
                // While the record is open, DovizTutar goes to Odenecek for type 2 or to Tahsil
                // for type 1, and the other field is 0. A closed record has 0 in both.
                row["Odenecek"]=!B(row,"Kapandi") && I(definition,"Turu")==2?N(row,"DovizTutar"):0m;row["Tahsil"]=!B(row,"Kapandi") && I(definition,"Turu")==1?N(row,"DovizTutar"):0m;
            }
            if(kind=="loans")
            {
                var plan = await Plan(I(row, "Id"), ct);
                // A loan with any installment outside the user's departments is left out of the
                // list.
                if(plan.Any(p=>!Department(p.GetValueOrDefault("BolumKodu")))) continue;
                var bank=row; var cashBank=await Bank(I(row,"BankaHesapId"),ct); bank["BankaAdi"]=S(cashBank,"HesapAdi");
                row["TurAdi"] = I(row, "Turu") == 0 ? "Aylık Sabit Ödemeli" : I(row, "Turu") == 1 ? "Spot Kredi" : "";
                row["ToplamTaksitTutari"] = plan.Sum(p => N(p, "TaksitTutari"));
                // Only installments with a payment bank movement count as paid.
                row["OdenenTaksitTutari"] = plan.Where(p => I(p, "OdemeBankaHareketId") > 0).Sum(p => N(p, "OdenenTutar"));
                // Unpaid installments add their principal share, which is the installment minus
                // interest and tax: 1000 with 150 interest and 50 tax adds 800.
                row["KalanAnaPara"] = plan.Where(p => N(p, "OdenenTutar") <= 0).Sum(p => N(p, "TaksitTutari") - N(p, "FaizTutari") - N(p, "VergiTutari"));
                // Unlike WebRemaining, this total is not floored, so overpaid installments lower
                // it.
                row["KalanTutar"] = plan.Sum(p => N(p, "TaksitTutari") - N(p, "OdenenTutar"));
                // A currency type above 1 uses the latest buying rate. A type of 1 or less
                // multiplies by 1, and a missing rate gives 0. For example, 800 at 32.5 gives
                // 26000.
                var f = I(row, "DovizTuru") > 1 ? await Rows("SELECT TOP(1) AlisKuru FROM dbo.DovizKurlari WHERE DovizTuru=@currency ORDER BY Tarih DESC", ct, ("@currency", I(row, "DovizTuru"))) : [];
                row["KalanAnaParaTRY"] = N(row, "KalanAnaPara") * (I(row, "DovizTuru") <= 1 ? 1 : f.Count == 0 ? 0m : N(f[0], "AlisKuru"));
            }
            if(kind is "loans" or "dbs-records")
            {
                // Display code of the currency, or null when that type is not found.
                var currency=await Rows("SELECT [MerkezBankasıKodu] code FROM dbo.Dovizturleri WHERE DovizTuru=@id",ct,("@id",I(row,"DovizTuru")));
                row["DovizTuruYazi"]=currency.FirstOrDefault()?.GetValueOrDefault("code");
            }
            result.Add(row);
        }
        return result;
    }
    private static string DbsType(int type) => type switch { 2 => "Dbs Satıcı Verilen Limiti", 1 => "Dbs Musteri Alınan Limiti", _ => "" };
    internal async Task<List<Dictionary<string,object?>>> PosMovements(int id,CancellationToken ct)
    {
        // Checks access to the POS itself before loading its movements.
        await OpenRaw(BankTracking.Mode("pos"),id,ct);
        var rows = await Rows("""
SELECT h.ID,h.BankaId,h.VisaPosId,h.VisaPosVirmanFisId,h.Tarih,h.No,h.Turu,h.Tutar,h.Aciklama,h.BolumKodu,h.HareketModul,h.HareketBelgeId,h.VisaPosCozuldu,h.BlokeCozulmeZamani,h.Komisyon,h.PlasiyerId,h.DovizTuru,h.DovizTutar,h.DovizKuru,h.CariId,
  b.HesapKodu BKodu,b.HesapAdi BAdi,b.YetkiKodu BankCode,c.Kodu CKodu,c.Adi CAdi,c.YetkiKodu CustomerCode,c.Turu CustomerType,p.Kodu PKodu,p.Adi PAdi,
  v.Adi PosAdi,v.TerminalNo,v.KomisyonOrani,bo.Adi Bolum
FROM dbo.BankaHareketleri h JOIN dbo.BankaHesaplari b ON b.ID=h.BankaId AND b.SirketKodu=h.SirketKodu
JOIN dbo.VisaPoslar v ON v.PosId=h.VisaPosId AND v.SirketKodu=h.SirketKodu
LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu
LEFT JOIN dbo.Bolumler bo ON bo.BolumKodu=h.BolumKodu AND bo.SirketKodu=h.SirketKodu
WHERE h.SirketKodu=@company AND h.VisaPosId=@id ORDER BY h.Tarih,h.ID
""",ct,("@id",id));
        // Movements without a customer have a null code and pass Code. Their customer type reads
        // as 0 and passes unless 0 is hidden.
        rows = rows.Where(r => Department(r.GetValueOrDefault("BolumKodu"))
            && Code(r.GetValueOrDefault("BankCode"))
            && Code(r.GetValueOrDefault("CustomerCode"))
            && (context.Access.Unrestricted || !context.Access.HiddenTypes.Contains((short)I(r, "CustomerType")))).ToList();
        foreach (var row in rows)
        {
            row["TuruSozel"] = BankRules.TypeName((short)I(row, "Turu"));
            // The helper columns are used only for filtering and are removed from the result.
            foreach (var key in new[] { "BankCode", "CustomerCode", "CustomerType" }) row.Remove(key);
        }
        return rows;
    }
    internal async Task<Dictionary<string,object?>> Catalog(string kind,CancellationToken ct)
    {
        Dictionary<string,object?> result=[];
        var banks=(await Rows("SELECT ID id,HesapKodu code,HesapAdi name,HesapTuru type,YetkiKodu,Aktif FROM dbo.BankaHesaplari WHERE SirketKodu=@company ORDER BY HesapKodu",ct)).Where(b=>Code(b.GetValueOrDefault("YetkiKodu"))).ToList();
        // The account types match Validate: 3 for POS blockage, 0 for settlement, 0 or 1 for DBS,
        // and 1 for loans.
        result["blockedBanks"]=banks.Where(b=>I(b,"type")==3);result["settlementBanks"]=banks.Where(b=>I(b,"type")==0);
        result["dbsBanks"]=banks.Where(b=>I(b,"type") is 0 or 1);result["loanBanks"]=banks.Where(b=>I(b,"type")==1);
        result["departments"]=(await Rows("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",ct)).Where(r=>Department(r["code"]));
        result["currencies"]=await Rows("SELECT DovizTuru id,[MerkezBankasıKodu] code,Aciklama name FROM dbo.Dovizturleri ORDER BY DovizTuru",ct);
        result["dbsTypes"]=new[]{new{id=1,name="Dbs Musteri Alınan Limiti"},new{id=2,name="Dbs Satıcı Verilen Limiti"}};
        result["loanTypes"]=new[]{new{id=0,name="Aylık Sabit Ödemeli"},new{id=1,name="Spot Kredi"}};
        if(kind=="dbs-definitions")result["customers"]=(await Rows("SELECT CariId id,Kodu code,Adi name,YetkiKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company ORDER BY Kodu",ct)).Where(r=>Code(r.GetValueOrDefault("YetkiKodu")) && (context.Access.Unrestricted || !context.Access.HiddenTypes.Contains((short)I(r,"Turu"))));
        // Definitions come through List, so they carry the same access checks, and only active
        // ones are offered. Documents must be open, of type 1, 8 or 9, and due no more than 7 days
        // ago. They are filtered like Validate filters a linked document, and a denied customer
        // skips the document.
        if(kind=="dbs-records"){result["definitions"]=(await List("dbs-definitions",0,ct)).Where(r=>B(r,"Aktif")).Select(r=>new{id=I(r,"Id"),no=S(r,"No"),title=S(r,"CariAdi")+" · "+S(r,"TuruYazi"),type=I(r,"Turu"),currency=I(r,"DovizTuru"),customerCode=S(r,"CariKodu"),customerName=S(r,"CariAdi"),bankCode=S(r,"BankaKodu"),bankName=S(r,"BankaAdi")});var documents=await Rows("SELECT BelgeId id,No code,No name,BolumKodu,CariId,Tarih,Vade,DovizTuru,DovizGenelToplam,GenelToplam,YetkiKodu,GizliBelge FROM dbo.Belgeler WHERE SirketKodu=@company AND Durumu=0 AND Turu IN(1,8,9) AND Vade>DATEADD(day,-7,CONVERT(date,GETDATE())) ORDER BY BelgeId DESC",ct);List<Dictionary<string,object?>> visible=[];foreach(var document in documents){if(!Department(document.GetValueOrDefault("BolumKodu"))||!Code(document.GetValueOrDefault("YetkiKodu"))||B(document,"GizliBelge")&&!canHidden)continue;try{if(I(document,"CariId")>0)await Customer(I(document,"CariId"),ct);}catch(ErpAccessDeniedException){continue;}visible.Add(document);}result["documents"]=visible;}
        // When Malzemeler has no YetkiKodu column, NULL is selected in its place so Code passes.
        // Services with an empty department are always offered.
        if(kind=="loans"){var cols=await SqlRecordSchema.Read(connection,transaction,"Malzemeler",timeout,ct);var code=cols.Any(c=>S(c,"name")=="YetkiKodu")?"YetkiKodu":"CAST(NULL AS nvarchar(50)) YetkiKodu";result["services"]=(await Rows("SELECT MalzemeId id,Kodu code,Adi name,"+code+",BolumKodu FROM dbo.Malzemeler WHERE SirketKodu=@company AND Turu=4 AND Aktif=1 ORDER BY Kodu",ct)).Where(r=>Code(r.GetValueOrDefault("YetkiKodu")) && (string.IsNullOrEmpty(S(r,"BolumKodu")) || Department(r["BolumKodu"])));result["costCenters"]=await Rows("SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu",ct);}
        return result;
    }
    private async Task Validate(BankTrackingMode m,Dictionary<string,object?>v,Dictionary<string,object?>old,BankTrackingSave input,CancellationToken ct)
    {
        // DBS definitions require type 1 or 2 and loans type 0 or 1. Other modes accept any type.
        bool ok=m.Key switch{"dbs-definitions"=>I(v,"Turu") is 1 or 2,"loans"=>I(v,"Turu") is 0 or 1,_=>true};
        // An invalid type is rejected only on insert or when it changes, so an existing record
        // that keeps its stored type still saves.
        if(!ok){if(input.Id==0||I(old,"Turu")!=I(v,"Turu"))throw new ArgumentException("Tür seçimi geçersiz.");}
        if(m.Key is "pos"or"loans")
        {
            // POS Kodu or loan No must be unique within the company, not counting the record
            // itself. The lock makes a concurrent insert of the same code wait.
            var field=m.Key=="pos"?"Kodu":"No";var duplicate=await Rows($"SELECT [{m.Id}] FROM dbo.[{m.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code AND [{m.Id}]<>@id",ct,("@code",v[field]),("@id",input.Id));if(duplicate.Count>0)throw new CardRuleException("Bu kod/numara başka bir kayıtta kullanılıyor.",409);
        }
        // The account type must fit the mode, but only on insert or when the account changes. POS
        // also needs a type 0 settlement account. Definitions check the customer and take BankaId
        // from the account.
        if(m.Key!="dbs-records"){var bank=await Bank(I(v,"BankaHesapId"),ct);var type=I(bank,"HesapTuru");bool ok2=m.Key=="pos"?type==3:m.Key=="loans"?type==1:type is 0 or 1;if(!ok2&&(input.Id==0||I(v,"BankaHesapId")!=I(old,"BankaHesapId")))throw new ArgumentException(m.Key=="pos"?"Visa blokaj hesabı seçin.":m.Key=="loans"?"Kredi hesabı seçin.":"Nakit veya kredi banka hesabı seçin.");if(m.Key=="pos"){var settlement=await Bank(I(v,"BankaHesapCozumId"),ct);if(I(settlement,"HesapTuru")!=0&&(input.Id==0||I(v,"BankaHesapCozumId")!=I(old,"BankaHesapCozumId")))throw new ArgumentException("Nakit banka çözüm hesabı seçin.");}if(m.Key=="dbs-definitions"){await Customer(I(v,"CariId"),ct);v["BankaId"]=I(bank,"BankaId");}}
        if(m.Key!="pos"&&(await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@id",ct,("@id",I(v,"DovizTuru")))).Count!=1)throw new ArgumentException("Döviz türü geçersiz.");
        if(m.Key=="loans")
        {
            // Each set service card must be of type 4 with an allowed code, and its department
            // must be allowed when it has one.
            foreach(var key in new[]{"HizmetKartiIdFaiz","HizmetKartiIdVergi","HizmetKartiIdKkdf"})if(I(v,key)>0){var svc=await Reference("Malzemeler","MalzemeId",I(v,key),ct);if(I(svc,"Turu")!=4 || !Code(svc.GetValueOrDefault("YetkiKodu")) || (!string.IsNullOrEmpty(S(svc,"BolumKodu")) && !Department(svc["BolumKodu"])))throw new ErpAccessDeniedException();}
            if(I(v,"MasrafMerkeziId")>0)await Reference("MasrafMerkezleri","Id",I(v,"MasrafMerkeziId"),ct);
            // The installment count must be between 1 and 1200.
            if(I(v,"TaksitSayisi")<1||I(v,"TaksitSayisi")>1200)throw new ArgumentException("Taksit sayısı geçersiz.");
            // Type 0 (fixed monthly) requires a plan, while a spot loan may have none.
            if(I(v,"Turu")==0&&(input.Plan==null||input.Plan.Length==0))throw new ArgumentException("Kredi ödeme planı oluşturulmamış.");
            if(input.Plan?.Length>1200)throw new ArgumentException("Ödeme planı çok uzun.");
        }
        if(m.Key=="dbs-records")
        {
            // DBS records can only be inserted.
            if(input.Id>0)throw new CardRuleException("DBS hareket düzeltme kaynak ekranda desteklenmiyor; açık kaydı silip yeniden oluşturun.",409);
            var bank=await OpenRaw(BankTracking.Mode("dbs-definitions"),I(v,"TanimId"),ct);if(!B(bank,"Aktif"))throw new CardRuleException("Aktif DBS tanımı seçin.",409);
            if(I(bank,"Turu") is not (1 or 2))throw new CardRuleException("Bu DBS tanım türünün hareket kaydı henüz desteklenmiyor.",409);
            // A due date before today is accepted only when the client confirms with
            // AcceptPastDue.
            if((DateTime)v["VadeTarihi"]!<DateTime.Today&&!input.AcceptPastDue)throw new CardRuleException("Geçmiş vade için devam onayı gereklidir.",409);
            if(I(v,"BelgeId")>0)
            {
                var document=await Reference("Belgeler","BelgeId",I(v,"BelgeId"),ct);
                if(!Department(document.GetValueOrDefault("BolumKodu"))||!Code(document.GetValueOrDefault("YetkiKodu"))||B(document,"GizliBelge")&&!canHidden)throw new ErpAccessDeniedException();
                if(I(document,"CariId")>0)await Customer(I(document,"CariId"),ct);
                // These invoice checks run only when the client sends the invoice version it
                // opened the form from.
                if(input.InvoiceVersion is not null)
                {
                    if(input.InvoiceVersion!=CashCardStore.Version(document))throw new CardRuleException("Fatura değişti. DBS formunu kapatıp faturadan yeniden açın.",409);
                    // The due date must be no more than 90 days ago.
                    if(document.GetValueOrDefault("Vade") is not DateTime due || due.Date<DateTime.Today.AddDays(-90))throw new CardRuleException("Belgenin DBS için vadesi uygun değil.",409);
                    // Document type 5 or below needs a type 2 definition, and anything above needs
                    // type 1. For example, invoice type 8 needs type 1.
                    if(I(bank,"Turu")!=(I(document,"Turu")<=5?2:1))throw new ArgumentException("DBS tanımının alınan/verilen türü faturayla uyuşmuyor.");
                }
                // A document can back only one DBS record.
                if((await Rows("SELECT Id FROM dbo.BankaDbsKayitlari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id",ct,("@id",I(v,"BelgeId")))).Count>0)throw new CardRuleException("Belgenin zaten DBS kaydı yapılmış.",409);
            }
            // Derived fields: No comes from BelgeNo, TutarTRY equals DovizTutar, type and customer
            // come from the definition, and the record starts open and unapproved.
            v["No"]=v["BelgeNo"];v["TutarTRY"]=v["DovizTutar"];v["Turu"]=(short)I(bank,"Turu");v["CariId"]=I(bank,"CariId");v["Kapandi"]=false;v["Onaylandi"]=false;
        }
    }
    /// <summary>
    /// An installment is locked once it has any paid amount, a payment movement, a service invoice
    /// or a carry-over flag.
    /// </summary>
    private static void GuardPlan(Dictionary<string,object?>p){if(N(p,"OdenenTutar")!=0||I(p,"OdemeBankaHareketId")>0||B(p,"HizmetFaturasiOlustu")||B(p,"Devirden"))throw new CardRuleException("Ödenmiş, devreden veya hizmet faturasına bağlı taksit korunur.",409);}
    private async Task PlanReferences(int id,CancellationToken ct)
        => await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"KrediOdemePlani","Id",id,["KrediOdemePlanıd","KrediOdemePlaniId"],(_,_,_)=>false,ct);
    private async Task SavePlan(int loan,string department,LoanScheduleLine[] lines,List<Dictionary<string,object?>> old,CancellationToken ct)
    {
        // Ids must not be negative or repeated, and each positive id must belong to this loan's
        // current plan. For example, ids [0,5,5] fail.
        if(lines.Where(l=>l.Id>0).GroupBy(l=>l.Id).Any(g=>g.Count()>1)||lines.Any(l=>l.Id<0||(l.Id>0&&!old.Any(p=>I(p,"Id")==l.Id))))throw new ArgumentException("Taksit başka kayda ait veya yinelenmiş.");
        // Old installments missing from the submission are deleted, but only after the guard and
        // reference checks pass.
        foreach(var removed in old.Where(p=>!lines.Any(l=>l.Id==I(p,"Id")))){GuardPlan(removed);await PlanReferences(I(removed,"Id"),ct);await Execute("DELETE dbo.KrediOdemePlani WHERE Id=@id AND KrediId=@loan AND SirketKodu=@company",ct,("@id",I(removed,"Id")),("@loan",loan));}
        int order=0;
        foreach(var l in lines)
        {
            // Order is the position in the submitted list and is used only as TaksitNo for new
            // lines, so existing installments keep their numbers.
            order++;
            // 1753 is the lower limit of the SQL datetime type.
            if(l.Vade.Year<1753)throw new ArgumentException("Taksit vadesi geçersiz.");
            Dictionary<string,object?> values=new(){{"Vade",l.Vade.Date},{"TaksitTutari",l.TaksitTutari},{"AnaParaTutar",l.AnaParaTutar},{"FaizTutari",l.FaizTutari},{"VergiTutari",l.VergiTutari},{"Aciklama",l.Aciklama}};
            if(l.Id>0)
            {
                var prior=old.Single(p=>I(p,"Id")==l.Id);
                // Unchanged lines are skipped, so locked installments can be sent back as they are
                // without failing GuardPlan.
                bool changed=values.Any(p=>!Equals(p.Value,prior.GetValueOrDefault(p.Key)));
                if(!changed)continue;
                GuardPlan(prior);
                await PlanReferences(l.Id,ct);
            }
            else
            {
                // New lines get the loan link, company, department and zero payment values.
                values["KrediId"]=loan;values["TaksitNo"]=order;values["SirketKodu"]=context.Company;values["BolumKodu"]=department;values["OdenenTutar"]=0m;values["OdemeBankaHareketId"]=0;
            }
            await Write("KrediOdemePlani","Id",l.Id,values,ct);
        }
    }
    /// <summary>
    /// Closed records are refused with 409, while approved records without changeApproved are
    /// denied.
    /// </summary>
    private void GuardDbs(Dictionary<string,object?>r){if(B(r,"Kapandi"))throw new CardRuleException("Ödenmiş/kapanmış DBS kaydı silinemez.",409);if(B(r,"Onaylandi")&&!changeApproved)throw new ErpAccessDeniedException();}
    private async Task RemoveDbsLedger(int id,CancellationToken ct)
    {
        foreach(var row in await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE DbsKayitId=@id",ct,("@id",id)))
        {
            // Only rows that look like the ones PostDbs writes may be removed: same company,
            // visible department, module 7, pointing back to this record, type 77 or 78, not
            // approved, not posted to accounting and still fully open.
            bool bad=S(row,"SirketKodu")!=context.Company||!Department(row.GetValueOrDefault("BolumKodu"))||I(row,"HareketModul")!=7||I(row,"HareketBelgeId")!=id||I(row,"Turu") is not (77 or 78)||B(row,"Onaylandi")||B(row,"Muhasebelesti")||N(row,"AcikTutar")!=N(row,"Tutar");
            if(bad)throw new CardRuleException("DBS cari hareketi bağlı, onaylı veya kapanmış.",409);
            await SqlRecordReferenceGuard.DemandNone(connection,transaction,timeout,"CariHareketleri","ID",I(row,"ID"),["CariHareketId","KarsiIslemCariHareketId","CariHareketBorcId","CariHareketAlacakId"],(_,_,_)=>false,ct);
            await Execute("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(row,"ID")));
        }
    }
    private async Task PostDbs(int id,Dictionary<string,object?>r,CancellationToken ct)
    {
        var customer=await Customer(I(r,"CariId"),ct);var definition=await OpenRaw(BankTracking.Mode("dbs-definitions"),I(r,"TanimId"),ct);
        // Type 1 posts a receivable: Turu 77, the amount in Alacak, GirisCikisKodu 1. Otherwise it
        // posts Turu 78, the amount in Borc, and -1. For example, TutarTRY 5000 with type 1 gives
        // Alacak 5000 and Borc 0, with AcikTutar 5000.
        bool receivable=I(r,"Turu")==1;decimal amount=N(r,"TutarTRY");
        await Write("CariHareketleri","ID",0,new(){{"Aciklama","Dbs Vade Bekleme Kaydı."},{"BolumKodu",r["BolumKodu"]},{"CariId",r["CariId"]},{"HareketBelgeId",id},{"DbsKayitId",id},{"HareketModul",7},{"SirketKodu",context.Company},{"Turu",(short)(receivable?77:78)},{"Tutar",amount},{"DovizTutar",r["DovizTutar"]},{"DovizTuru",(short)I(r,"DovizTuru")},{"DovizKuru",null},{"ProjeId",I(customer,"ProjeId")},{"PlasiyerId",I(customer,"PlasiyerId")},{"BelgeOzelKodu",S(definition,"No")},{"BelgeNo",r["No"]},{"AmbarId",-1},{"GizliBelge",false},{"Tarih",r["Tarih"]},{"Vade",r["VadeTarihi"]},{"KayitTarihi",DateTime.Now},{"No",r["No"]},{"GirisCikisKodu",(short)(receivable?1:-1)},{"Alacak",receivable?amount:0m},{"Borc",receivable?0m:amount},{"AcikTutar",amount}},ct);
    }
}
