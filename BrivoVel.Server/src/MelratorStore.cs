/*
 * Reads and writes one company's MELRATOR connection settings, and builds the batches of
 * customers, stock cards, depots, salespeople, stock balances and invoice lines sent to MELRATOR.
 * Every query is filtered by context.Company, and rows are trimmed by the caller's access scope
 * before they are exported. Lock and Unlock bracket a transfer with a session-level application
 * lock on the shared connection, so the same connection must be open for both calls. Build reads
 * all source tables in one repeatable-read transaction, so the batches come from one consistent
 * snapshot.
 */
using System.Data;
using Application = BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed class MelratorStore(SqlConnection db, FourIntegrationContext context, int timeout)
{
    /// <summary>
    /// Throws 409 when more than one parameter row exists for the company. When no row exists, S
    /// receives null and both credentials come back as empty strings.
    /// </summary>
    internal async Task<MelratorCredentials> Credentials(CancellationToken ct) {var r=await SqlRowReader.Read(db,null,"SELECT MelratorUserName,MelratorPass FROM dbo.DigerEntegrasyonParametreleri WHERE SirketKodu=@c",timeout,ct,("@c",context.Company));var rows=r;if(rows.Count>1)throw new Application.CardRuleException("Birden fazla Açılım MELRATOR parametresi bulundu.",409);return new MelratorCredentials(S(rows.SingleOrDefault(),"MelratorUserName"),S(rows.SingleOrDefault(),"MelratorPass"));}
    /// <summary>
    /// UPDLOCK with HOLDLOCK inside a serializable transaction blocks a concurrent save until this
    /// one finishes. Id 0 and the insert flag are used when no row exists; otherwise the existing
    /// row is updated. The reauthorize callback runs before the commit, so if it throws, the
    /// finally block disposes the uncommitted transaction and the change is rolled back.
    /// </summary>
    internal async Task SaveCredentials(MelratorCredentials credentials,Func<CancellationToken,Task> reauthorize,CancellationToken ct) {var tx=db.BeginTransaction(IsolationLevel.Serializable);try{var rows=await SqlRowReader.Read(db,tx,"SELECT Id FROM dbo.DigerEntegrasyonParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c",timeout,ct,("@c",context.Company));if(rows.Count>1)throw new Application.CardRuleException("Birden fazla Açılım MELRATOR parametresi bulundu.",409);var values=new Dictionary<string,object?> {{"SirketKodu",context.Company},{"MelratorUserName",credentials.UserName},{"MelratorPass",credentials.Password}};var schema=await SqlRecordSchema.Read(db,tx,"DigerEntegrasyonParametreleri",timeout,ct);SqlRecordSchema.Validate(schema,values,rows.Count==0);var id=await SqlRecordWriter.Write(db,tx,"DigerEntegrasyonParametreleri","Id",rows.Count==0?0:Convert.ToInt32(rows[0]["Id"]),values,timeout,ct);await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,98,14,id,"Açılım MELRATOR bağlantı tanımı",rows.Count==0,ct);await reauthorize(ct);await tx.CommitAsync(ct);}finally{tx?.Dispose();}}
    /// <summary>
    /// With LockTimeout 0, sp_getapplock returns a negative code at once if another session holds
    /// the lock, and that becomes a 409. The Session owner keeps the lock past any transaction
    /// until Unlock runs. The company code in the name means different companies never block each
    /// other.
    /// </summary>
    internal async Task Lock(CancellationToken ct) {const string sql="DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@name,@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0; SELECT @r";using var command=new SqlCommand(sql,db){CommandTimeout=timeout};command.Parameters.AddWithValue("@name","Web App:MELRATOR:"+context.Company);var result=await command.ExecuteScalarAsync(ct);if(Convert.ToInt32(result)<0)throw new Application.CardRuleException("Bu şirket için Açılım MELRATOR aktarımı sürüyor.",409);}
    /// <summary>
    /// Releases the lock taken by Lock, using the same resource name and owner on the same
    /// connection.
    /// </summary>
    internal async Task Unlock() {const string sql="EXEC sys.sp_releaseapplock @Resource=@name,@LockOwner=N'Session'";using var command=new SqlCommand(sql,db){CommandTimeout=timeout};command.Parameters.AddWithValue("@name","Web App:MELRATOR:"+context.Company);await command.ExecuteNonQueryAsync();}
    /// <summary>
    /// Writes a log entry in its own short transaction with record id 0, so it is committed
    /// regardless of whether a transfer transaction succeeds.
    /// </summary>
    internal async Task Audit(string attempt,string outcome,CancellationToken ct) {using var tx=db.BeginTransaction();await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,98,14,0,"Açılım MELRATOR "+attempt+" "+outcome,false,ct);await tx.CommitAsync(ct);}
    /// <summary>
    /// A null row or a missing key gives an empty string.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string,object>? r,string key)=>Convert.ToString(r?.GetValueOrDefault(key))??"";
    /// <summary>
    /// Returns null for a null row, which happens when a document has no matching customer or
    /// salesperson.
    /// </summary>
    static object O(IReadOnlyDictionary<string,object>? row,string key)=>row is null?null!:row.GetValueOrDefault(key)!;
    /// <summary>
    /// A missing key or null value counts as 0.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string,object> r,string key)=>Convert.ToDecimal(r.GetValueOrDefault(key)??0);
    static int I(IReadOnlyDictionary<string,object> r,string key)=>Convert.ToInt32(r.GetValueOrDefault(key)??0);
    bool Visible(IReadOnlyDictionary<string,object> r)=>Application.MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu"));
    /// <summary>
    /// Customer rows also pass through the hidden-type list unless access is unrestricted. A
    /// missing type counts as 0.
    /// </summary>
    bool CustomerVisible(IReadOnlyDictionary<string,object> r)=>Visible(r) && (context.Access.Unrestricted||!context.Access.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("Turu")??(short)0)));
    internal async Task<List<MelratorBatch>> Build(MelratorCommand input,CancellationToken ct) {
        // Dates are checked only when the date filter is on. The years must stay within 1753 to
        // 9998, and the end must not fall before the start.
        if(input.DateFilter&&(input.Start.Year<1753||input.End.Year>9998||input.End.Date<input.Start.Date))throw new ArgumentException("Tarih aralığını kontrol edin.");
        if(input.CategoryFilter&&string.IsNullOrWhiteSpace(input.Category))throw new ArgumentException("Kategori seçin.");
        // HOLDLOCK on every read, together with this isolation level, holds the read rows until
        // the commit at the end. Any exception disposes the transaction without committing.
        using var tx=db.BeginTransaction(IsolationLevel.RepeatableRead);
        async Task<List<Dictionary<string,object?>>> Rows(string sql,params (string Name,object Value)[] args)=>await SqlRowReader.Read(db,tx,sql,timeout,ct,args);
        var materials=await Rows("SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@c",("@c",context.Company));
        // allMaterials keeps every visible material regardless of category, for filtering moves
        // and looking up invoice lines. ToDictionary throws on a duplicate id.
        var allMaterials=materials.Where(Visible).ToDictionary(r=>I(r,"MalzemeId"));
        materials=allMaterials.Values.Where(m=>!input.CategoryFilter||S(m,"Kategorikodu")==input.Category).ToList();
        var materialIds=materials.Select(m=>I(m,"MalzemeId")).ToHashSet();
        var customerRows=await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@c",("@c",context.Company));
        var customers=customerRows.Where(CustomerVisible).ToDictionary(r=>I(r,"CariId"));
        var documentRows=await Rows("SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@c",("@c",context.Company));
        // A document is kept if it is visible, not hidden unless CanHidden is set, and has either
        // no customer (id 0) or a visible customer.
        var documents=documentRows.Where(r=>Visible(r)&&(context.CanHidden||!(r.GetValueOrDefault("GizliBelge") is true))&&(I(r,"CariId")==0||customers.ContainsKey(I(r,"CariId")))).ToDictionary(r=>I(r,"BelgeId"));
        // The end bound is the end date plus 23:59:59.099.
        bool InPeriod(IReadOnlyDictionary<string,object> r)=>!input.DateFilter||(r.GetValueOrDefault("Tarih") is DateTime d&&d>=input.Start.Date&&d<=input.End.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99));
        var moves=await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@c",("@c",context.Company));
        // A move needs a visible material of any category, and either no document or a kept
        // document.
        var visibleMoves=moves.Where(d=>(context.CanHidden||!(d.GetValueOrDefault("GizliBelge") is true))&&allMaterials.ContainsKey(I(d,"MalzemeId"))&&Visible(d)&&(I(d,"BelgeId")==0||documents.ContainsKey(I(d,"BelgeId")))).ToList();
        // Collects the documents that contain a move for a category-filtered material. These only
        // matter when the category filter is on.
        var headerIds=visibleMoves.Where(d=>materialIds.Contains(I(d,"MalzemeId"))).Select(d=>I(d,"BelgeId")).ToHashSet();
        // Only customers of open documents (Durumu 0) of types 3, 8 or 9 within the period are
        // exported. With a category filter, the document must also contain a selected material.
        var customerIds=documents.Values.Where(b=>I(b,"Turu") is 3 or 8 or 9&&I(b,"Durumu")==0&&InPeriod(b)&&(!input.CategoryFilter||headerIds.Contains(I(b,"BelgeId")))).Select(b=>I(b,"CariId")).ToHashSet();
        var depots=await Rows("SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY AmbarKodu",("@c",context.Company));
        depots=depots.Where(Visible).ToList();
        var plasiyerRows=await Rows("SELECT * FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY Kodu",("@c",context.Company));
        var plasiyers=plasiyerRows.Where(Visible).ToDictionary(r=>I(r,"PlasiyerId"));
        var batches=new List<MelratorBatch>{
            new("CariDataTransfer","cari_list","CariTanim_VM",customers.Values.Where(c=>customerIds.Contains(I(c,"CariId"))).Select(c=>new Dictionary<string,object?> { ["CARI_KODU"]=O(c,"Kodu"),["CARI_IL"]=O(c,"Il"),["CARI_ILCE"]=O(c,"Ilce"),["CARI_ISIM"]=O(c,"Adi")}).ToList(),"Cari Hesaplar"),
            new("StokDataTransfer","stok_list","StokTanim_VM",materials.Select(m=>new Dictionary<string,object?> { ["BIRIM_1"]=S(m,"Brm1"),["BIRIM_2"]=S(m,"Brm2"),["BIRIM_3"]=S(m,"Brm3"),["KDV_ORAN"]=N(m,"Kdv"),["PAYDA_1"]=N(m,"Brm2Carpan"),["PAY_1"]=1m,["PAYDA_2"]=N(m,"Brm3Carpan"),["PAY_2"]=1m,["STOK_ISIM"]=O(m,"Adi"),["STOK_KODU"]=O(m,"Kodu")}).ToList(),"Stok Kartları"),
            new("DepoDataTransfer","depo_list","DepoTanim_VM",depots.Select(d=>new Dictionary<string,object?> { ["DEPO_ISIM"]=O(d,"Adi"),["DEPO_KODU"]=O(d,"AmbarKodu")}).ToList(),"Depolar"),
            new("PlasiyerDataTransfer","plasiyer_list","PlasiyerTanim_VM",plasiyers.Values.Select(p=>new Dictionary<string,object?> { ["PLASIYER_ISIM"]=O(p,"Adi"),["PLASIYER_KODU"]=O(p,"Kodu")}).ToList(),"Satış Tems(Plasiyer)")
        };
        var balances=new List<Dictionary<string,object?>>();
        // One balance row is written for every depot and material pair, zeros included. For
        // example, 3 depots and 100 materials give 300 rows.
        foreach(var depot in depots)foreach(var material in materials)
        {
            // Sums quantity times direction code over all company moves for this pair. For
            // example, a move of 10 with code 1 and a move of 4 with code -1 give 6.
            var value=moves.Where(d=>I(d,"MalzemeId")==I(material,"MalzemeId")&&S(d,"AmbarKodu")==S(depot,"AmbarKodu")).Sum(d=>N(d,"AnaMiktari")*N(d,"GirisCikisKodu"));
            balances.Add(new Dictionary<string,object?> { ["BAKIYE"]=value,["BIRIM"]=S(material,"Brm1"),["DEPO_KODU"]=O(depot,"AmbarKodu"),["STOK_ISIM"]=O(material,"Adi"),["STOK_KODU"]=O(material,"Kodu")});
        }
        batches.Add(new MelratorBatch("StokBakiyeDataTransfer","bakiye_list","StokBakiyeTanim_VM",balances,"Stok Bakiyeleri"));
        var invoices=new List<Dictionary<string,object?>>();
        // Moves whose document is not among the kept documents, including document id 0, are
        // skipped by the TryGetValue below.
        foreach(var d in visibleMoves.Where(d=>I(d,"Turu") is 1 or 3 or 4 or 6 or 8 or 9&&N(d,"GirisCikisKodu")!=0&&materialIds.Contains(I(d,"MalzemeId"))&&InPeriod(d)))
        if(documents.TryGetValue(I(d,"BelgeId"),out var b))
        {
            // One incomplete line throws a 409 and aborts the whole build. The unit multiplier is
            // required only when the line has a unit. Header type 7 is accepted here, although
            // lines of type 7 are filtered out above.
            if(!(I(b,"Turu") is 1 or 3 or 4 or 6 or 7 or 8 or 9&&b.GetValueOrDefault("Tarih") is DateTime&&d.GetValueOrDefault("Miktar")!=null&&d.GetValueOrDefault("BrmFiyati")!=null&&(S(d,"Brm")==""||d.GetValueOrDefault("BrmCarpani")!=null))) throw new Application.CardRuleException("Açılım MELRATOR satırının belge türü, tarih, miktar, fiyat veya birim çarpanı eksik. ERP kaydını kontrol edin.",409);
            var m=allMaterials[I(d,"MalzemeId")];var c=customers.GetValueOrDefault(I(b,"CariId"));var p=plasiyers.GetValueOrDefault(I(b,"PlasiyerId"));var q=N(d,"Miktar");
            // Header type 3 or 6 gives movement type L, any other type gives J. Types 6 to 9 give
            // ISLEM_TUR "1", the rest "2".
            var cashOrReturn=I(b,"Turu") is 3 or 6;
            // The net price is Net divided by quantity, for example 250 / 10 = 25, and 0 when the
            // quantity is 0. An empty unit gives a conversion value of 1.
            invoices.Add(new Dictionary<string,object?> {["BELGE_NO"]=O(b,"No"),["TARIH"]=b["Tarih"],["CARI_KODU"]=O(c,"Kodu"),["HAREKET_TURU"]=cashOrReturn?"L":"J",["ISLEM_TUR"]=I(b,"Turu") is 6 or 7 or 8 or 9?"1":"2",["PLASIYER_KODU"]=O(p,"Kodu"),["STOK_KODU"]=O(m,"Kodu"),["BIRIM"]=S(d,"Brm"),["CEVRIM_DEGERI"]=S(d,"Brm")==""?1:N(d,"BrmCarpani"),["MIKTAR"]=q,["DEPO_KODU"]=O(d,"AmbarKodu"),["BRUT_FIYAT"]=N(d,"BrmFiyati"),["NET_FIYAT"]=q==0?0:N(d,"Net")/q,["KDV_ORAN"]=N(d,"KdvOran")});
            // For each of the six discounts, both the percentage and the amount become 0 when the
            // percentage column is null, even if an amount is stored.
            for(int i=1;i<=6;i++){invoices[^1]["ISK"+i+"_YUZDE"]=d.GetValueOrDefault("Isk"+i)==null?0:N(d,"Isk"+i);invoices[^1]["ISK"+i+"_TUTAR"]=d.GetValueOrDefault("Isk"+i)==null?0:N(d,"Isk"+i+"Tutar");}
        }
        batches.Add(new MelratorBatch("FaturaDataTransfer","fatura_list","FaturaDetayTanim_VM",invoices,"Fatura Detayları"));
        // Committing releases the held read locks only after every batch has been built.
        await tx.CommitAsync(ct);return batches;
    }
}
