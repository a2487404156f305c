/*
 * Reads and changes orders stored as one header row in YuklemeEmirleri plus four child tables
 * keyed by EmirId, and builds list, candidate and report rows from them. Open, Save, Command and
 * Report each run in a serializable transaction from Atomic, which stores it in the shared tx
 * field that every Rows, Execute and Write call passes on. Save and Command first compare the
 * graph's SHA-256 Version with the client's, so edits on stale data fail with 409. They end by
 * logging and returning the new Version, and some of them also recompute header totals. Queries
 * are scoped by the company code in BankContext, and access failures throw
 * ErpAccessDeniedException.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

/// <summary>
/// One instance works on one connection for one caller context. The timeout is handed to every
/// command and row read it issues.
/// </summary>
internal sealed class LoadingOrderStore(SqlConnection connection, BankContext context, int timeout)
{
    SqlConnection cnn=connection;
    BankContext ctx=context;
    int wait=timeout;
    /// <summary>
    /// Null outside Atomic unless UseTransaction set it. SqlClient rejects commands on a connection
    /// with an open local transaction unless they carry that transaction, so every helper passes
    /// this field along.
    /// </summary>
    SqlTransaction? tx;

    /// <summary>
    /// Written into the loader, picker and cancel columns so rows record who acted through this
    /// path.
    /// </summary>
    string Actor=>ctx.UserName+" · Web App";

    /// <summary>
    /// For each selected document this removes the document from every other order that links it,
    /// unless that order already shows it as loaded. Each touched order is then recalculated and
    /// logged once. The current order g is only excluded from the search, never changed.
    /// </summary>
    async Task<object> RemoveOthers(LoadingOrderGraph g, LoadingOrderSelection[] documents, CancellationToken ct)
    {
        // The selection must hold between 1 and 1000 entries, or the command is rejected before
        // any database work.
        if(documents.Length<1 || documents.Length>1000) throw new CardRuleException("Kaldırılacak belgeleri seçin.");
        var removed=0; var skipped=0; var affected=new HashSet<int>();
        // Distinct relies on LoadingOrderSelection equality to drop repeated selections.
        foreach(var document in documents.Distinct())
        {
            // The returned header is discarded. The call is there for its checks: it throws if the
            // document is missing, has another type or a non-zero Durumu, or lies outside the
            // caller's departments.
            await SourceHeader(document.Type,document.DocumentId,ct);
            // UPDLOCK with HOLDLOCK keeps the links found here locked until commit, so no
            // concurrent transaction can change them between this read and the deletes below.
            foreach(var link in await Rows("SELECT * FROM dbo.YuklemeemirBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND BelgeTuru=@type AND SirketKodu=@company AND EmirId<>@order",ct,("@id",document.DocumentId),("@type",document.Type),("@company",ctx.Company),("@order",I(g.Header,"Id"))))
            {
                // Reading the other order's full graph also applies its department and company
                // checks. A single foreign-department order therefore aborts the whole command and
                // rolls everything back.
                var other=await Graph(I(link,"EmirId"),ct);
                // The document counts as loaded in the other order if its link is flagged
                // Yuklendi, if any order line has a positive loaded main quantity, or if any
                // warehouse line has a positive loaded quantity. Such links are only counted as
                // skipped.
                if(BOOL(link,"Yuklendi") || other.Lines.Any(l=>I(l,"BelgeId")==document.DocumentId && I(l,"BelgeTuru")==document.Type && N(l,"YuklenenAnaMiktar")>0) || other.WarehouseLines.Any(l=>I(l,"BelgeId")==document.DocumentId && I(l,"BelgeTuru")==document.Type && (N(l,"YuklenenMiktar")>0 || N(l,"YuklenenAnaMiktari")>0))) { skipped++; continue; }
                // Deletes the document's rows in the other order from the warehouse lines through
                // to the link row, always filtered by that order, document, type and company.
                foreach(var table in new[]{"DepoYuklemeDetaylari","DepoYuklemeFis","YuklemeemirDetaylari","YuklemeemirBelgeleri"}) await Execute("DELETE dbo.["+table+"] WHERE EmirId=@order AND BelgeId=@id AND BelgeTuru=@type AND SirketKodu=@company",ct,("@order",I(link,"EmirId")),("@id",document.DocumentId),("@type",document.Type),("@company",ctx.Company));
                affected.Add(I(link,"EmirId")); removed++;
            }
        }
        // The HashSet makes an order that lost several documents get only one recalculation and
        // one log entry.
        foreach(var order in affected) { await Recalculate(order,ct); await Log(order,"Diğer Yüklemelerden Kaldır",false,ct); }
        return new{Removed=removed,Skipped=skipped};
    }

    /// <summary>
    /// Copies a carrier firm and/or driver onto one or more orders. It also copies them onto their
    /// dispatch slips and invoices, except documents flagged GibeGonderildi, which are only
    /// counted.
    /// </summary>
    async Task<object> Carrier(LoadingOrderGraph g,LoadingOrderCommand input,CancellationToken ct)
    {
        // At least one of the two ids must be positive. The other may be zero and is then left
        // untouched everywhere.
        if(input.CarrierId<=0 && input.DriverId<=0) throw new CardRuleException("Taşıyıcı firma veya taşıyıcı personel seçiniz.");
        // An id that finds no row in this company is reported as access denied rather than as a
        // missing record.
        var carrier=input.CarrierId>0? (await Rows("SELECT * FROM dbo.TasiyiciFirma WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.CarrierId),("@company",ctx.Company))).SingleOrDefault()??throw new ErpAccessDeniedException():null;
        var driver=input.DriverId>0? (await Rows("SELECT * FROM dbo.TasiyiciPersoneller WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.DriverId),("@company",ctx.Company))).SingleOrDefault()??throw new ErpAccessDeniedException():null;
        // Builds only the columns for the parties that were chosen. The driver's full name joins
        // Adi and Soyadi, and Trim removes the stray space when one part is empty.
        Dictionary<string,object?> Patch(Dictionary<string,object?>? carrier,Dictionary<string,object?>? driver)
        {
            var values=new Dictionary<string,object?>();
            if(carrier!=null)
            {
                values["TasiyiciFirmaId"]=input.CarrierId;values["TasiyiciAdi"]=carrier.GetValueOrDefault("Adi");values["TasiyiciVkno"]=carrier.GetValueOrDefault("VergiNo");
            }
            if(driver!=null)
            {
                values["TasiciPersonelId"]=input.DriverId;values["TasiyiciPlaka"]=driver.GetValueOrDefault("Plaka");
                values["SoforAdi"]=(S(driver,"Adi")+" "+S(driver,"Soyadi")).Trim();values["DorsePlaka"]=driver.GetValueOrDefault("DorsePlaka");
            }
            return values;
        }
        // Without Ids only the current order is changed. A list must have 1 to 1000 distinct ids.
        var ids=input.Ids??[I(g.Header,"Id")]; if(ids.Length<1||ids.Length>1000||ids.Distinct().Count()!=ids.Length) throw new CardRuleException("Taşıyıcı güncelleme seçimi geçersiz.");
        int changedOrders=0,dispatches=0,invoices=0,skippedGib=0;
        foreach(var order in ids)
        {
            // Any other order must pass its own version check from input.Versions. A missing entry
            // becomes "", which never equals a hex hash, so that order fails with 409.
            var graph=order==I(g.Header,"Id")?g:await Expected(order,input.Versions?.GetValueOrDefault(order)??"",ct);
            // The order header's driver is written only when a driver was chosen. The carrier firm
            // is not stored on the header.
            if(input.DriverId>0) await Write("YuklemeEmirleri",order,new(){["TasiyiciPersonelId"]=input.DriverId},ct);
            changedOrders++;
            // Invoice ids come from three places merged in one set: type-0 links of the order,
            // Belgeler rows whose YuklemeemirId points to this order, and the FaturaId of each
            // linked dispatch slip.
            var invoiceIds=graph.Documents.Where(d=>I(d,"BelgeTuru")==0).Select(d=>I(d,"BelgeId")).ToHashSet();
            foreach(var linked in await Rows("SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE YuklemeemirId=@id AND SirketKodu=@company",ct,("@id",order),("@company",ctx.Company))) invoiceIds.Add(I(linked,"BelgeId"));
            // Type-1 links are dispatch slips. A missing slip is skipped, a slip in a foreign
            // department aborts the command, and a slip flagged GibeGonderildi is counted but left
            // unchanged.
            foreach(var id in graph.Documents.Where(d=>I(d,"BelgeTuru")==1).Select(d=>I(d,"BelgeId")).Distinct())
            {
                var h=(await Rows("SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",ctx.Company))).SingleOrDefault();
                if(h==null) continue;
                if(!Department(h)) throw new ErpAccessDeniedException();
                if(I(h,"FaturaId")>0) invoiceIds.Add(I(h,"FaturaId"));
                if(BOOL(h,"GibeGonderildi")) skippedGib++;
                else { await Write("MalzemeFisleri",id,Patch(carrier,driver),ct); dispatches++; }
            }
            foreach(var invoiceId in invoiceIds)
            {
                // UPDLOCK with HOLDLOCK locks each invoice until commit before it is patched.
                var invoice=(await Rows("SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",invoiceId),("@company",ctx.Company))).SingleOrDefault();
                if(invoice==null) continue;
                if(!Department(invoice)) throw new ErpAccessDeniedException();
                if(BOOL(invoice,"GibeGonderildi")) skippedGib++;
                else
                {
                    var values=Patch(carrier,driver);
                    // Belgeler is keyed by BelgeId, so this uses SqlRecordSchema and
                    // SqlRecordWriter directly, because Write always keys on Id.
                    SqlRecordSchema.Validate(await SqlRecordSchema.Read(cnn,tx,"Belgeler",wait,ct),values,false);
                    await SqlRecordWriter.Write(cnn,tx,"Belgeler","BelgeId",invoiceId,values,wait,ct);
                    invoices++;
                }
            }
            // The current order is logged by Command after this returns, so only the other orders
            // are logged here. None of them is recalculated.
            if(order!=I(g.Header,"Id")) await Log(order,"Taşıyıcı Firma / Personel Güncelle",false,ct);
        }
        // Invoices reached through more than one source are patched once, because invoiceIds is a
        // set.
        return new{ChangedOrders=changedOrders,Dispatches=dispatches,Invoices=invoices,SkippedSentToGib=skippedGib};
    }

    /// <summary>
    /// Applies a per-warehouse-line action to this order. The action either deletes the line
    /// (optionally cancelling the source order line) or rewrites its picked and loaded quantities.
    /// After that it refreshes the loaded total of the matching order line.
    /// </summary>
    async Task Warehouse(LoadingOrderGraph g,LoadingOrderCommand input,CancellationToken ct)
    {
        // Without Ids the single LineId is used. The ids must be 1 to 1000 distinct values.
        var ids=(input.Ids??[input.LineId]); if(ids.Length<1||ids.Length>1000||ids.Distinct().Count()!=ids.Length) throw new CardRuleException("Depo yükleme satırlarını seçin.");
        foreach(var id in ids)
        {
            // Each id must be a warehouse line of this graph. Otherwise access is denied, so ids
            // from other orders cannot be touched.
            var row=g.WarehouseLines.SingleOrDefault(w=>I(w,"Id")==id)??throw new ErpAccessDeniedException();
            var line=g.Lines.FirstOrDefault(l=>I(l,"Id")==I(row,"EmirDetayId"));
            // A missing or non-positive unit factor counts as 1. For example, 3 units with factor
            // 12 become 36 in main units.
            var factor=N(row,"BrmCarpani"); if(factor<=0) factor=1;
            if(input.Action is"warehouse-delete"or"warehouse-delete-close")
            {
                var closeOrder=input.Action=="warehouse-delete-close";
                // With close, a type 2 or 3 line also marks its source order line as
                // shipment-cancelled, with the time and actor. SourceLines then no longer offers
                // that line.
                if(closeOrder && I(row,"BelgeTuru") is 2 or 3) await Execute("UPDATE dbo.SiparisDetaylari SET KalemSevkIptal=1,KalemSevkIptalTarihi=@now,KalemSevkIptalEden=@name WHERE ID=@id AND SiparisId=@document AND SirketKodu=@company",ct,("@now",DateTime.Now),("@name",$"Yüklemeden İptal {Actor}"),("@id",I(row,"BelgeDetayId")),("@document",I(row,"BelgeId")),("@company",ctx.Company));
                await Execute("DELETE dbo.DepoYuklemeDetaylari WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",ctx.Company));
                // The order line is deleted only when its main quantity equals the picked main
                // quantity of the warehouse line just removed. Both values are compared from the
                // graph snapshot.
                if(line!=null && N(line,"AnaMiktari")==N(row,"ToplananAnaMiktari")) await Execute("DELETE dbo.YuklemeemirDetaylari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(line,"Id")),("@company",ctx.Company));
                var slip=I(row,"DepoyuklemeFisId");
                // The steps run in sequence so each NOT EXISTS sees the earlier deletes. The slip
                // goes only when it has no warehouse lines left.
                await Execute("DELETE dbo.DepoYuklemeFis WHERE Id=@id AND SirketKodu=@company AND NOT EXISTS(SELECT 1 FROM dbo.DepoYuklemeDetaylari WHERE DepoyuklemeFisId=@id)",ct,("@id",slip),("@company",ctx.Company));
                // The document link goes only when no slip remains for that document in this
                // order.
                await Execute("DELETE dbo.YuklemeemirBelgeleri WHERE EmirId=@order AND BelgeId=@doc AND BelgeTuru=@type AND NOT EXISTS(SELECT 1 FROM dbo.DepoYuklemeFis WHERE EmirId=@order AND BelgeId=@doc AND BelgeTuru=@type)",ct,("@order",I(g.Header,"Id")),("@doc",I(row,"BelgeId")),("@type",I(row,"BelgeTuru")));
            }
            else
            {
                // warehouse-not-picked zeroes the picked quantity. warehouse-not-loaded keeps the
                // current picked quantity. Any other action takes PickedQuantity from the input.
                var picked=input.Action=="warehouse-not-picked"?0:input.Action=="warehouse-not-loaded"?N(row,"ToplananMiktar"):input.PickedQuantity;
                // Both reset actions zero the loaded quantity. Other actions take Quantity from
                // the input.
                var loaded=input.Action is"warehouse-not-picked"or"warehouse-not-loaded"?0:input.Quantity;
                if(picked<0||loaded<0) throw new CardRuleException("Toplanan ve yüklenen miktarlar sıfırdan küçük olamaz.");
                // Main-unit columns are unit quantity times factor. For example, a load of 2 with
                // factor 6 stores 12.
                await Write("DepoYuklemeDetaylari",id,new()
                {
                    ["ToplananMiktar"]=picked,["ToplananAnaMiktari"]=picked*factor,
                    ["YuklenenMiktar"]=loaded,["YuklenenAnaMiktari"]=loaded*factor
                },ct);
            }
            // The loaded total is summed from the database, so it includes the writes just made in
            // this transaction. The write is skipped when the order line was deleted above.
            if(line!=null)
            {
                var sum=(await Rows("SELECT ISNULL(SUM(YuklenenAnaMiktari),0) Loaded FROM dbo.DepoYuklemeDetaylari WHERE EmirDetayId=@id AND SirketKodu=@company",ct,("@id",I(line,"Id")),("@company",ctx.Company))).Single();
                if((await Rows("SELECT Id FROM dbo.YuklemeemirDetaylari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(line,"Id")),("@company",ctx.Company))).Count>0)
                    await Write("YuklemeemirDetaylari",I(line,"Id"),new(){["YuklenenAnaMiktar"]=N(sum,"Loaded")},ct);
            }
        }
    }

    /// <summary>
    /// Missing keys and null values read as 0. Values go through Convert, so numeric strings are
    /// parsed.
    /// </summary>
    internal static int I(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
    internal static decimal N(Dictionary<string,object?> r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0);
    /// <summary>
    /// Missing keys and null values read as the empty string.
    /// </summary>
    internal static string S(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
    /// <summary>
    /// Only a boxed bool true counts as true. An integer 1 or the string "true" reads as false.
    /// </summary>
    static bool BOOL(Dictionary<string,object?> r, string k) {
        var value=r.GetValueOrDefault(k); return value is bool b && b;
    }

    /// <summary>
    /// The hash covers the JSON of every field in every row, and row order is part of it. Linked
    /// reads in Id order so the same data always gives the same hash.
    /// </summary>
    internal static string Version(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params (string N,object? V)[] p)
        =>SqlRowReader.Read(cnn,tx,sql,wait,ct,p);

    /// <summary>
    /// Null values are sent as DBNull.Value. SqlClient treats a parameter whose Value is null as
    /// not supplied, and the command would then fail.
    /// </summary>
    async Task Execute(string sql,CancellationToken ct,params (string N,object? V)[] p)
    {
        await using var c=new SqlCommand(sql,cnn,tx){CommandTimeout=wait};
        foreach(var (n,v) in p) c.Parameters.AddWithValue(n,v??DBNull.Value);
        await c.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The transaction must belong to this store's connection. The instance is returned so the call
    /// can be chained.
    /// </summary>
    internal LoadingOrderStore UseTransaction(SqlTransaction transaction)
    {
        if(!ReferenceEquals(transaction.Connection,cnn)) throw new ArgumentException("Yükleme transaction bağlantısı uyuşmuyor.");
        tx=transaction; return this;
    }

    /// <summary>
    /// Serializable isolation with the HOLDLOCK and UPDLOCK hints keeps every row read in the
    /// action stable until commit. tx is set before the action runs so all helpers join the
    /// transaction.
    /// </summary>
    async Task<T> Atomic<T>(Func<Task<T>> action,CancellationToken ct)
    {
        await using var t=(SqlTransaction)await cnn.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // Rollback uses CancellationToken.None so a cancelled request still rolls back. finally
        // clears tx so later calls do not reuse a finished transaction.
        try{tx=t;var result=await action();await t.CommitAsync(ct);return result;}
        catch{await t.RollbackAsync(CancellationToken.None);throw;} finally{tx=null;}
    }

    /// <summary>
    /// Unrestricted callers pass. Others need the row's BolumKodu in their department set, so an
    /// empty BolumKodu is denied unless the set contains "".
    /// </summary>
    bool Department(Dictionary<string,object?> h)=>ctx.Access.Unrestricted||ctx.Access.Departments.Contains(S(h,"BolumKodu"));
    /// <summary>
    /// Unlike Department, an empty BolumKodu or YetkiKodu passes here. A customer type listed in
    /// HiddenTypes always fails for restricted callers.
    /// </summary>
    bool Customer(Dictionary<string,object?> h)=>ctx.Access.Unrestricted||
        (!ctx.Access.HiddenTypes.Contains((short)I(h,"Turu")) && (S(h,"BolumKodu")==""||ctx.Access.Departments.Contains(S(h,"BolumKodu"))) && (S(h,"YetkiKodu")==""||ctx.Access.Codes.Contains(S(h,"YetkiKodu"))));
    /// <summary>
    /// Reads the header and its four child tables under HOLDLOCK. A missing header and a header in
    /// a foreign department throw the same exception, so the two cases look alike to the caller.
    /// </summary>
    internal async Task<LoadingOrderGraph> Graph(int id,CancellationToken ct)
    {
        var header=(await Rows("SELECT * FROM dbo.YuklemeEmirleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",ctx.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!Department(header)) throw new ErpAccessDeniedException();
        // Child rows are selected by EmirId alone. Any row whose SirketKodu differs from the
        // caller's company aborts with 409 instead of being filtered out.
        async Task<List<Dictionary<string,object?>>> Linked(string table)
        {
            var rows=await Rows("SELECT * FROM dbo.["+table+"] WITH(HOLDLOCK) WHERE EmirId=@id ORDER BY Id",ct,("@id",id));
            if(rows.Any(r=>S(r,"SirketKodu")!=ctx.Company))
                throw new CardRuleException("Yükleme emrinin bağlı şirket kayıtları uyuşmuyor. İşlem uygulanmadı.",409);
            return rows;
        }
        var documents=await Linked("YuklemeemirBelgeleri");
        var lines=await Linked("YuklemeemirDetaylari");
        var slips=await Linked("DepoYuklemeFis");
        var warehouseLines=await Linked("DepoYuklemeDetaylari");
        return new(header,documents,lines,slips,warehouseLines);
    }

    /// <summary>
    /// Runs in a transaction so the graph, decorated lines and totals come from one consistent
    /// read. The Version is hashed from the raw graph, matching what Expected computes on the next
    /// command.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct)=>await Atomic(async()=>
    {
        var g=await Graph(id,ct);
        // DecorateLines copies the line rows, so the extra columns it adds do not change g or the
        // Version computed next.
        var lines=await DecorateLines(g,ct);
        string version=Version(g);
        return new{Header=g.Header,Documents=g.Documents,Lines=lines,WarehouseLines=g.WarehouseLines,Slips=g.Slips,Version=version,Totals=await Totals(g,ct)};
    },ct);

    /// <summary>
    /// Lists the company's orders visible to the caller, each with picked and loaded document
    /// counts and percentages. Everything is computed in memory from two further company-wide
    /// queries.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> List(bool openOnly,CancellationToken ct)
    {
        // With openOnly false the @open=0 test passes every row. Department filtering happens
        // after the read.
        var rows=(await Rows("SELECT * FROM dbo.YuklemeEmirleri WHERE SirketKodu=@company AND (@open=0 OR ISNULL(Kapandi,0)=0) ORDER BY Id",ct,("@company",ctx.Company),("@open",openOnly))).Where(Department).ToList();
        var docs=await Rows("SELECT b.* FROM dbo.YuklemeemirBelgeleri b JOIN dbo.YuklemeEmirleri e ON e.Id=b.EmirId AND e.SirketKodu=@company WHERE b.SirketKodu=@company ORDER BY b.Id",ct,("@company",ctx.Company));
        var stats=await Rows("SELECT d.EmirId,d.BelgeId,d.BelgeTuru,d.ToplananMiktar,d.ToplananAnaMiktari,d.YuklenenMiktar,d.YuklenenAnaMiktari FROM dbo.DepoYuklemeDetaylari d JOIN dbo.YuklemeEmirleri e ON e.Id=d.EmirId AND e.SirketKodu=@company WHERE d.SirketKodu=@company",ct,("@company",ctx.Company));
        foreach(var row in rows)
        {
            int id=I(row,"Id");
            // One group per distinct (BelgeId, BelgeTuru) pair, so duplicate link rows count as
            // one document.
            var actual=docs.Where(d=>I(d,"EmirId")==id).GroupBy(d=>(I(d,"BelgeId"),I(d,"BelgeTuru"))).ToArray();
            // When the order has no link rows, the stored BelgeSayisi is used as the total.
            int total=actual.Length>0?actual.Length:I(row,"BelgeSayisi"),picked=0,loaded=0;
            foreach(var group in actual)
            {
                var lines=stats.Where(d=>I(d,"EmirId")==id && I(d,"BelgeId")==group.Key.Item1 && I(d,"BelgeTuru")==group.Key.Item2).ToArray();
                // A document counts as picked when any of its warehouse lines has a positive
                // picked quantity. For example, 2 such documents out of 4 give picked 2 and total
                // 4.
                if(lines.Any(d=>N(d,"ToplananMiktar")>0 || N(d,"ToplananAnaMiktari")>0)) picked++;
                // A document counts as loaded when any link row is flagged Yuklendi or any
                // warehouse line has a positive loaded quantity.
                if(!group.Any(d=>BOOL(d,"Yuklendi")) && !lines.Any(d=>N(d,"YuklenenMiktar")>0 || N(d,"YuklenenAnaMiktari")>0)) continue;
                loaded++;
            }
            // These computed columns are added to the returned header rows and are not written to
            // the database.
            row["BelgeAdetDurum"]=total;row["ToplananBelge"]=picked;row["YuklenenBelge"]=loaded;
            row["ToplamaYuzde"]=BrivoVel.Application.LoadingOrders.Percent(picked,total);
            row["YuklemeYuzde"]=BrivoVel.Application.LoadingOrders.Percent(loaded,total);
        }
        return rows;
    }

    /// <summary>
    /// Sums the link amounts and the weight and volume of all lines. Lines whose material is
    /// missing from Malzemeler add nothing to the weights.
    /// </summary>
    internal async Task<object> Totals(LoadingOrderGraph g,CancellationToken ct)
    {
        var materialRows=await Rows("SELECT m.MalzemeId,m.Brm1NetKg,m.Brm1BrutKg,m.Brm1Hacim,m.En,m.Boy,m.Yukseklik,m.OlcuBrm,m.Brm2Carpan FROM dbo.Malzemeler m WHERE m.SirketKodu=@company",ct,("@company",ctx.Company));
        // ToDictionary throws if two rows share a MalzemeId.
        var materials=materialRows.ToDictionary(r=>I(r,"MalzemeId"));
        decimal kg=0,brut=0,hacim=0;
        foreach(var line in g.Lines)
            if(materials.TryGetValue(I(line,"MalzemeId"),out var m)) {
                var q=N(line,"AnaMiktari");
                // Weights scale with the main-unit quantity. For example, 10 main units at 2.5 net
                // kg give 25 kg.
                kg+=q*N(m,"Brm1NetKg"); brut+=q*N(m,"Brm1BrutKg");
                hacim+=BrivoVel.Application.LoadingOrders.Volume(q,N(m,"Brm1Hacim"),N(m,"Yukseklik"),N(m,"En"),N(m,"Boy"),S(m,"OlcuBrm"),N(m,"Brm2Carpan"));
            }
        // NoktaSayisi counts distinct customer code plus branch code strings. These property names
        // are also the header columns that Recalculate writes.
        return new{ToplamTutar=g.Documents.Sum(r=>N(r,"Tutar")),Kg=kg,BrutKg=brut,HacimM3=hacim,BelgeSayisi=g.Documents.Count,NoktaSayisi=g.Documents.Select(r=>S(r,"CariKodu")+S(r,"SevkSubeKodu")).Distinct().Count()};
    }

    /// <summary>
    /// Returns copies of the order lines with document, customer and material columns, plus
    /// quantities summed from warehouse lines in line units.
    /// </summary>
    async Task<List<Dictionary<string,object?>>> DecorateLines(LoadingOrderGraph g,CancellationToken ct)
    {
        var rows=g.Lines.Select(r=>new Dictionary<string,object?>(r)).ToList();
        var materials=(await Rows("SELECT MalzemeId,Kodu,Adi FROM dbo.Malzemeler WHERE SirketKodu=@company",ct,("@company",ctx.Company))).ToDictionary(r=>I(r,"MalzemeId"));
        foreach(var row in rows)
        {
            // The customer columns come from the link row that matches the line's document and
            // type, if one exists.
            var doc=g.Documents.FirstOrDefault(d=>I(d,"BelgeId")==I(row,"BelgeId") && I(d,"BelgeTuru")==I(row,"BelgeTuru"));
            if(doc!=null) foreach(var k in new[]{"CariAdi","CariKodu","Il","Ilce","No","CariOzelKod1","CariOzelKod2"}) row[k]=doc.GetValueOrDefault(k);
            if(materials.TryGetValue(I(row,"MalzemeId"),out var m)) { row["MalzemeKodu"]=m["Kodu"]; row["MalzemeAdi"]=m["Adi"]; }
            row["YuklenenMiktar"]=g.WarehouseLines.Where(w=>I(w,"EmirDetayId")==I(row,"Id")).Sum(w=>N(w,"YuklenenMiktar"));
            row["ToplananMiktar"]=g.WarehouseLines.Where(w=>I(w,"EmirDetayId")==I(row,"Id")).Sum(w=>N(w,"ToplananMiktar"));
        }
        return rows;
    }

    /// <summary>
    /// Reads the table schema on every call, validates the values against it and passes id==0 to
    /// Validate. Callers use the returned value as the row Id, for example the new Id after an
    /// insert.
    /// </summary>
    async Task<int> Write(string table,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        var schema=await SqlRecordSchema.Read(cnn,tx,table,wait,ct);
        SqlRecordSchema.Validate(schema,values,id==0);
        return await SqlRecordWriter.Write(cnn,tx,table,"Id",id,values,wait,ct);
    }

    /// <summary>
    /// The action text is prefixed and every entry goes under the same fixed log arguments.
    /// </summary>
    Task Log(int id,string action,bool added,CancellationToken ct,bool deleted=false)=>ErpBusinessLog.Write(cnn,tx,wait,ctx.Company,ctx.UserId,ctx.UserName,19,6,id,"Yükleme Emri · "+action,added,ct,deleted);

    /// <summary>
    /// Re-reads the graph and throws 409 when its hash differs from the version the caller sent.
    /// </summary>
    async Task<LoadingOrderGraph> Expected(int id,string version,CancellationToken ct)
    {
        var g=await Graph(id,ct);
        if(Version(g)!=version) throw new CardRuleException("Yükleme emri veya bağlı kayıtları değişti. Yenileyin.",409);
        return g;
    }

    /// <summary>
    /// Inserts a header when Id is 0 and updates it when Id is positive. It then recalculates
    /// totals, logs, and returns the Id with a fresh Version.
    /// </summary>
    internal async Task<object> Save(LoadingOrderHeader input,CancellationToken ct)=>await Atomic(async()=>
    {
        // 1753 is the lowest year that SQL Server's datetime type stores.
        if(input.Number==null || input.Description==null || input.Department==null || input.Date.Year<1753 || input.Id<0 || input.DriverId<0)
            throw new CardRuleException("Yükleme emri başlığı geçersiz.");
        if(!ctx.Access.Unrestricted && !ctx.Access.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        // A null Version becomes "", which never matches, so an update without a version always
        // fails with 409.
        LoadingOrderGraph? existing=input.Id>0 ? await Expected(input.Id,input.Version??"",ct) : null;
        // The detailed flag decides whether Remove and Add work on lines or on whole documents, so
        // it cannot change after creation.
        if(existing!=null && BOOL(existing.Header,"DetayliEmir")!=input.Detailed) throw new CardRuleException("Emrin normal/detaylı modu değiştirilemez. Doğru editörü açın.",409);
        // The driver must exist exactly once in this company.
        if(input.DriverId>0 && (await Rows("SELECT Id FROM dbo.TasiyiciPersoneller WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.DriverId),("@company",ctx.Company))).Count!=1) throw new ErpAccessDeniedException();
        var values=new Dictionary<string,object?>
        {
            ["Aciklama"]=input.Description,["Tarih"]=input.Date,["No"]=input.Number,["BolumKodu"]=input.Department,["TasiyiciPersonelId"]=input.DriverId,
            ["DetayliEmir"]=input.Detailed,["SirketKodu"]=ctx.Company
        };
        // The insert and update paths fill different audit columns: creation time and user on
        // insert, edit time and user on update.
        bool added=input.Id==0;
        values[added?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;
        values[added?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=ctx.UserName+" · Web App";
        values[added?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=ctx.UserId;
        // The returned Id is the new row's Id on insert, and Recalculate and Log need it.
        int id=await Write("YuklemeEmirleri",input.Id,values,ct);
        await Recalculate(id,ct);
        await Log(id,added?"Yeni":"Düzenle",added,ct);
        return new{Id=id,Version=Version(await Graph(id,ct))};
    },ct);

    /// <summary>
    /// Writes the output of Totals back into the header row.
    /// </summary>
    async Task Recalculate(int id,CancellationToken ct)
    {
        var g=await Graph(id,ct);
        // The anonymous Totals object is serialized to JSON only so its properties can be walked
        // by name. Each name must match a YuklemeEmirleri column.
        var json=JsonSerializer.SerializeToElement(await Totals(g,ct));
        var values=new Dictionary<string,object?>();
        // The two counts are read as integers and turned into decimals, so every value takes the
        // same ComputedDecimal path.
        foreach(var p in json.EnumerateObject()) values[p.Name]=p.Name is "BelgeSayisi" or "NoktaSayisi"?(decimal)p.Value.GetInt32():p.Value.GetDecimal();
        var schema=await SqlRecordSchema.Read(cnn,tx,"YuklemeEmirleri",wait,ct);
        // Each decimal is passed through SqlRecordSchema.ComputedDecimal with the column's schema
        // before writing.
        foreach(var key in values.Keys.ToArray()) if(values[key] is decimal d) values[key]=SqlRecordSchema.ComputedDecimal(schema,key,d);
        await Write("YuklemeEmirleri",id,values,ct);
    }

    /// <summary>
    /// Runs one named action against a version-checked order inside a transaction. Most actions
    /// then recalculate where needed, log the action name, and return the new Version and an
    /// optional summary.
    /// </summary>
    internal async Task<object> Command(int id,LoadingOrderCommand input,CancellationToken ct)=>await Atomic<object>(async()=>
    {
        var g=await Expected(id,input.Version,ct); object? summary=null;
        switch(input.Action)
        {
            // Deletes every child table's rows and then the header. It returns early, so the
            // recalculation, the generic log and the final graph read are skipped.
            case "delete":
                foreach(var t in new[]{"DepoYuklemeDetaylari","DepoYuklemeFis","YuklemeemirDetaylari","YuklemeemirBelgeleri"})
                    await Execute("DELETE dbo.["+t+"] WHERE EmirId=@id AND SirketKodu=@company",ct,("@id",id),("@company",ctx.Company));
                await Execute("DELETE dbo.YuklemeEmirleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",ctx.Company));
                await Log(id,"Sil",false,ct,true);return new{Id=id,Deleted=true};
            case "reopen":await Write("YuklemeEmirleri",id,new(){["Kapandi"]=false},ct);break;
            // Before closing, links of types 2 and 3 not flagged Yuklendi are dropped with their
            // lines, so only loaded order documents stay on a closed order.
            case "close":
                foreach(var d in g.Documents.Where(m=>!BOOL(m,"Yuklendi") && I(m,"BelgeTuru") is 2 or 3))
                {
                    await Execute("DELETE dbo.YuklemeemirDetaylari WHERE EmirId=@id AND BelgeId=@document AND BelgeTuru=@type AND SirketKodu=@company",ct,("@id",id),("@document",I(d,"BelgeId")),("@type",I(d,"BelgeTuru")),("@company",ctx.Company));
                    await Execute("DELETE dbo.YuklemeemirBelgeleri WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(d,"Id")),("@company",ctx.Company));
                }
                await Write("YuklemeEmirleri",id,new(){["Kapandi"]=true},ct);break;
            case "add":await Add(g,input.Documents??[],ct);break;
            case "remove":await Remove(g,input.Ids??[],ct);break;
            case "all-picked":await AllPicked(g,ct);break;
            // A null Ids list resets every document of the order.
            case "not-picked":case "not-loaded":await Reset(g,input.Ids,input.Action=="not-picked",ct);break;
            case "loaded":case "unloaded":await LoadDocuments(g,input.Ids??[],input.Action=="loaded",ct);break;
            case "line-loaded":await LoadLine(g,input.LineId,input.Quantity,ct);break;
            case "lines-not-picked":case "lines-not-loaded":
                var selected=input.Ids??[];
                // Each selected id must be an order line of this graph.
                if(selected.Length<1||selected.Length>1000||selected.Distinct().Count()!=selected.Length||selected.Any(line=>!g.Lines.Any(l=>I(l,"Id")==line))) throw new ErpAccessDeniedException();
                // The selected order lines are mapped to their warehouse lines. When none exist
                // only the reconcile runs.
                var lineIds=g.WarehouseLines.Where(w=>selected.Contains(I(w,"EmirDetayId"))).Select(w=>I(w,"Id")).ToArray();
                if(lineIds.Length>0) await Warehouse(g,input with{Action=input.Action=="lines-not-picked"?"warehouse-not-picked":"warehouse-not-loaded",Ids=lineIds},ct);
                await ReconcileWarehouse(id,ct);
                break;
            case "remove-others":summary=await RemoveOthers(g,input.Documents??[],ct);break;
            case "carrier":summary=await Carrier(g,input,ct);break;
            case "warehouse-update":case "warehouse-delete":case "warehouse-delete-close":case "warehouse-not-loaded":case "warehouse-not-picked":
                await Warehouse(g,input,ct);await ReconcileWarehouse(id,ct);break;
            default:throw new CardRuleException("Yükleme emri komutu geçersiz.");
        }
        // Only these actions change which documents or lines belong to the order, so only they
        // refresh the header totals.
        if(input.Action is"add"or"remove"or"close"or"warehouse-delete"or"warehouse-delete-close") await Recalculate(id,ct);
        await Log(id,input.Action,false,ct);
        return new{Id=id,Version=Version(await Graph(id,ct)),Summary=summary};
    },ct);

    /// <summary>
    /// In a detailed order the ids are order line ids. Otherwise they are document link ids.
    /// Command recalculates totals afterwards.
    /// </summary>
    async Task Remove(LoadingOrderGraph g,int[] ids,CancellationToken ct)
    {
        if(ids.Length==0 || ids.Length>1000 || ids.Distinct().Count()!=ids.Length) throw new CardRuleException("Çıkarılacak satırları seçin.");
        foreach(var id in ids)
        {
            if(BOOL(g.Header,"DetayliEmir"))
            {
                var line=g.Lines.SingleOrDefault(l=>I(l,"Id")==id)??throw new ErpAccessDeniedException();
                await Execute("DELETE dbo.DepoYuklemeDetaylari WHERE EmirDetayId=@id AND SirketKodu=@company",ct,("@id",id),("@company",ctx.Company));
                // After the line goes, its document link is removed only if the document has no
                // other lines in this order.
                await Execute("DELETE dbo.YuklemeemirDetaylari WHERE Id=@id AND EmirId=@order",ct,("@id",id),("@order",I(g.Header,"Id")));
                await Execute("DELETE dbo.YuklemeemirBelgeleri WHERE EmirId=@order AND BelgeId=@doc AND BelgeTuru=@type AND NOT EXISTS(SELECT 1 FROM dbo.YuklemeemirDetaylari d WHERE d.EmirId=@order AND d.BelgeId=@doc AND d.BelgeTuru=@type)",ct,("@order",I(g.Header,"Id")),("@doc",I(line,"BelgeId")),("@type",I(line,"BelgeTuru")));
            }
            else
            {
                // A non-detailed removal clears all warehouse lines, slips and lines of the
                // document, then the link itself.
                var document=g.Documents.SingleOrDefault(d=>I(d,"Id")==id)??throw new ErpAccessDeniedException();
                foreach(var table in new[]{"DepoYuklemeDetaylari","DepoYuklemeFis"}) await Execute("DELETE dbo.["+table+"] WHERE EmirId=@order AND BelgeId=@doc AND BelgeTuru=@type AND SirketKodu=@company",ct,("@order",I(g.Header,"Id")),("@doc",I(document,"BelgeId")),("@type",I(document,"BelgeTuru")),("@company",ctx.Company));
                await Execute("DELETE dbo.YuklemeemirDetaylari WHERE EmirId=@order AND BelgeId=@doc AND BelgeTuru=@type AND SirketKodu=@company",ct,("@order",I(g.Header,"Id")),("@doc",I(document,"BelgeId")),("@type",I(document,"BelgeTuru")),("@company",ctx.Company));
                await Execute("DELETE dbo.YuklemeemirBelgeleri WHERE Id=@id AND EmirId=@order",ct,("@id",id),("@order",I(g.Header,"Id")));
            }
        }
    }

    /// <summary>
    /// Adds source documents to the order, or single source lines in a detailed order. It creates
    /// the link row once per document and one order line per source line.
    /// </summary>
    async Task Add(LoadingOrderGraph g,LoadingOrderSelection[] selections,CancellationToken ct)
    {
        // 1 to 1000 selections are allowed, each with a positive document id.
        if(selections.Length is<1 or>1000 || selections.Any(s=>s==null || s.DocumentId<=0)) throw new CardRuleException("Eklenecek belge/kalem seçimi geçersiz.");
        bool detailed=BOOL(g.Header,"DetayliEmir"); var order=I(g.Header,"Id");
        foreach(var selection in selections.Distinct())
        {
            var h=await SourceHeader(selection.Type,selection.DocumentId,ct);
            var lines=await SourceLines(selection.Type,selection.DocumentId,ct);
            if(detailed)
            {
                // A detailed order takes exactly one source line per selection. An id that
                // SourceLines did not return, for example a cancelled line, is denied.
                if(selection.LineId<=0) throw new CardRuleException("Detaylı emirde belge kalemini seçin.");
                lines=lines.Where(l=>I(l,"ID")==selection.LineId).ToList(); if(lines.Count==0) throw new ErpAccessDeniedException();
            }
            // A non-detailed order looks for the document in any order of the company. A detailed
            // order looks only in this one.
            var existing=await Rows("SELECT * FROM dbo.YuklemeemirBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@doc AND BelgeTuru=@type AND SirketKodu=@company AND (@detailed=0 OR EmirId=@order)",ct,("@doc",selection.DocumentId),("@type",selection.Type),("@company",ctx.Company),("@detailed",detailed),("@order",order));
            // In a non-detailed order, a document already linked to any order is skipped silently.
            if(!detailed && existing.Count>0) continue;
            // A document with no eligible lines gets no link, for example a type 3 order that is
            // fully delivered.
            if(lines.Count==0) continue;
            if(existing.Count==0)
            {
                var customers=await Rows("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",I(h,"CariId")),("@company",ctx.Company));
                // A missing customer is allowed and leaves the customer columns empty. A customer
                // that the caller may not see aborts the add.
                var customer=customers.SingleOrDefault();if(customer!=null && !Customer(customer)) throw new ErpAccessDeniedException();
                var v=new Dictionary<string,object?>{["BelgeId"]=selection.DocumentId,["BelgeTuru"]=selection.Type,["EmirId"]=order,["SirketKodu"]=ctx.Company,["Tarih"]=h["Tarih"],["No"]=h["No"],["Tutar"]=h.GetValueOrDefault("GenelToplam"),["CariKodu"]=customer?.GetValueOrDefault("Kodu")??"",["CariAdi"]=customer?.GetValueOrDefault("Adi")??"",["Il"]=customer?.GetValueOrDefault("Il")??"",["Ilce"]=customer?.GetValueOrDefault("Ilce")??"",["CariOzelKod1"]=customer?.GetValueOrDefault("Ozelkod1")??"",["CariOzelKod2"]=customer?.GetValueOrDefault("Ozelkod2")??"",["Aciklama"]=h.GetValueOrDefault("Aciklama")??""};
                // The branch columns are filled only in detailed orders whose document names a
                // branch.
                if(detailed && I(h,"CariSubeId")>0) {
                    var branchRows=await Rows("SELECT Kodu,Adi,Il,Ilce FROM dbo.CariSube WITH(HOLDLOCK) WHERE CariSubeId=@id AND CariId=@customer",ct,("@id",I(h,"CariSubeId")),("@customer",I(h,"CariId")));
                    var branch=branchRows.SingleOrDefault();
                    if(branch!=null) foreach(var k in new[]{"Kodu","Adi","Il","Ilce"}) v["SevkSube"+k]=branch.GetValueOrDefault(k);
                }
                await Write("YuklemeemirBelgeleri",0,v,ct);
            }
            foreach(var line in lines)
            {
                // A detailed order skips a source line that already has an order line here, so
                // adding it twice has no effect.
                var v=line; bool lineExists=detailed && (await Rows("SELECT Id FROM dbo.YuklemeemirDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE EmirId=@order AND BelgeId=@doc AND BelgeTuru=@type AND BelgeDetayId=@line",ct,("@order",order),("@doc",selection.DocumentId),("@type",selection.Type),("@line",I(v,"ID")))).Count>0;
                if(lineExists) continue;
                var u=new Dictionary<string,object?>{["EmirId"]=order,["BelgeId"]=selection.DocumentId,["BelgeTuru"]=selection.Type,["BelgeDetayId"]=I(v,"ID"),["SirketKodu"]=ctx.Company,["Tarih"]=g.Header["Tarih"],["YuklemeZamani"]=DateTime.Now};
                foreach(var key in new[]{"AnaMiktari","Miktar","Brm","BrmCarpani","BrmSira","MalzemeId"}) u[key]=v.GetValueOrDefault(key);
                // For type 3 only the quantity still open is taken. For example, 10 ordered with 4
                // realised gives 6.
                if(selection.Type==3) { u["Miktar"]=N(v,"Miktar")-N(v,"GerceklesenMiktar"); u["AnaMiktari"]=N(v,"AnaMiktari")-N(v,"GerceklesenAnaMiktar"); }
                await Write("YuklemeemirDetaylari",0,u,ct);
            }
        }
    }

    /// <summary>
    /// Returns the slip of this document from the graph snapshot, or inserts one already stamped as
    /// picked, loaded and complete. A slip inserted earlier in the same transaction is not in an
    /// old snapshot.
    /// </summary>
    async Task<int> EnsureSlip(LoadingOrderGraph g,Dictionary<string,object?> doc,CancellationToken ct)
    {
        var existing=g.Slips.FirstOrDefault(s=>I(s,"BelgeId")==I(doc,"BelgeId") && I(s,"BelgeTuru")==I(doc,"BelgeTuru"));
        if(existing!=null) return I(existing,"Id");
        var now=DateTime.Now;
        // EmirDetayId on the slip is set to the Id of the document link row.
        return await Write("DepoYuklemeFis",0,new(){["Aciklama"]="Depo Yükleme Emirden : "+S(g.Header,"No"),["SirketKodu"]=ctx.Company,["EmirDetayId"]=I(doc,"Id"),["EmirId"]=I(g.Header,"Id"),["BelgeId"]=I(doc,"BelgeId"),["BelgeTuru"]=I(doc,"BelgeTuru"),["KontrolEdildi"]=false,["Ozelkod"]="Yukleme",["YuklemeZamani"]=now,["Tamamlandi"]=true,["Tarih"]=now,["ToplamaZamani"]=now,["ToplayanKullaniciAdi"]=Actor,["YukleyenKullaniciAdi"]=Actor,["YukleyenKullaniciId"]=ctx.UserId,["ToplayanKullaniciId"]=ctx.UserId},ct);
    }

    /// <summary>
    /// Sets the loaded quantity of one order line. It then keeps its warehouse line, the document's
    /// loaded flag and the slip in step.
    /// </summary>
    async Task LoadLine(LoadingOrderGraph g,int lineId,decimal quantity,CancellationToken ct)
    {
        if(quantity<0) throw new CardRuleException("Yüklenen miktar sıfırdan küçük olamaz.");
        // The line must belong to this graph, and its document link must exist, or the call fails
        // with 409.
        var line=g.Lines.SingleOrDefault(l=>I(l,"Id")==lineId)??throw new ErpAccessDeniedException();
        var doc=g.Documents.FirstOrDefault(d=>I(d,"BelgeId")==I(line,"BelgeId") && I(d,"BelgeTuru")==I(line,"BelgeTuru")) ?? throw new CardRuleException("Emir kaleminin belge bağlantısı eksik.",409);
        var factor=N(line,"BrmCarpani"); if(factor<=0) factor=1;
        // For example, 5 units with factor 12 give 60 in main units.
        var main=quantity*factor;
        var existing=g.WarehouseLines.FirstOrDefault(l=>I(l,"EmirDetayId")==lineId);
        // A warehouse line is created only for a positive quantity. Zero with no warehouse line
        // just clears the order line below.
        if(existing!=null || quantity>0)
        {
            var values=new Dictionary<string,object?>{["YuklenenMiktar"]=quantity,["YuklenenAnaMiktari"]=main};
            if(existing==null)
            {
                var slip=await EnsureSlip(g,doc,ct);
                foreach(var key in new[]{"EmirId","BelgeId","BelgeTuru","BelgeDetayId","MalzemeId","Brm","BrmSira"})values[key]=line.GetValueOrDefault(key); values["SirketKodu"]=ctx.Company;
                values["Tarih"]=DateTime.Now;values["DepoyuklemeFisId"]=slip;values["EmirDetayId"]=lineId;values["BrmCarpani"]=factor;
            }
            // The picked quantity is raised to the loaded quantity when it is lower and is never
            // lowered here. For example, picked 3 and loaded 5 becomes picked 5.
            if(existing==null || N(existing,"ToplananMiktar")<quantity) { values["ToplananMiktar"]=quantity; values["ToplananAnaMiktari"]=main; }
            await Write("DepoYuklemeDetaylari",existing==null?0:I(existing,"Id"),values,ct);
        }
        // A zero main quantity clears the load time and loader columns of the order line.
        await Write("YuklemeemirDetaylari",lineId,new(){["YuklenenAnaMiktar"]=main,["YuklemeZamani"]=main>0?DateTime.Now:null,["YukleyenKullaniciAdiSoyadi"]=main>0?Actor:null,["YukleyenKullaniciId"]=main>0?line.GetValueOrDefault("YukleyenKullaniciId"):null},ct);
        // This query sees the write just made, so the document's Yuklendi flag reflects every line
        // of that document in this order.
        var anyDetail=(await Rows("SELECT Id FROM dbo.DepoYuklemeDetaylari WHERE EmirId=@order AND BelgeId=@document AND BelgeTuru=@type AND ISNULL(YuklenenMiktar,0)>0",ct,("@order",I(g.Header,"Id")),("@document",I(doc,"BelgeId")),("@type",I(doc,"BelgeTuru")))).Count>0;
        // An existing loader name and load date are kept. They are filled only when empty.
        await Write("YuklemeemirBelgeleri",I(doc,"Id"),new(){["Yuklendi"]=anyDetail,["YukleyenAdiSoyadi"]=anyDetail?string.IsNullOrWhiteSpace(S(doc,"YukleyenAdiSoyadi"))?Actor:doc["YukleyenAdiSoyadi"]:null,["YuklemeTarihi"]=anyDetail?doc.GetValueOrDefault("YuklemeTarihi")??DateTime.Now:null},ct);
        // The graph is re-read so EnsureSlip finds the slip possibly inserted above instead of
        // inserting a second one.
        if(quantity>0) { var fresh=await Graph(I(g.Header,"Id"),ct); var slip=await EnsureSlip(fresh,doc,ct);
            await Write("DepoYuklemeFis",slip,new(){["YuklemeZamani"]=DateTime.Now,["YukleyenKullaniciAdi"]=Actor,["Tamamlandi"]=true},ct);
        }
    }

    /// <summary>
    /// Loads every line of each selected document with its full quantity, or unloads it with 0. It
    /// then sets the link's flag, loader name and date directly.
    /// </summary>
    async Task LoadDocuments(LoadingOrderGraph g,int[] ids,bool loaded,CancellationToken ct)
    {
        if(ids.Length==0) throw new CardRuleException("Yüklenecek belgeleri seçin.");
        foreach(var id in ids.Distinct())
        {
            var doc=g.Documents.SingleOrDefault(d=>I(d,"Id")==id)??throw new ErpAccessDeniedException();
            foreach(var line in g.Lines.Where(l=>I(l,"BelgeId")==I(doc,"BelgeId") && I(l,"BelgeTuru")==I(doc,"BelgeTuru")))
                await LoadLine(await Graph(I(g.Header,"Id"),ct),I(line,"Id"),loaded?N(line,"Miktar"):0,ct);
            // This overwrites what LoadLine computed for the link, and the loader becomes the
            // current actor.
            await Write("YuklemeemirBelgeleri",id,new(){["Yuklendi"]=loaded,["YukleyenAdiSoyadi"]=loaded?Actor:null,["YuklemeTarihi"]=loaded?DateTime.Now:null},ct);
        }
    }

    /// <summary>
    /// Marks every document fully picked and loaded. Each document's slip is emptied and refilled
    /// with one warehouse line per order line carrying the full quantities.
    /// </summary>
    async Task AllPicked(LoadingOrderGraph g,CancellationToken ct)
    {
        foreach(var doc in g.Documents)
        {
            var slip=await EnsureSlip(g,doc,ct);
            // Existing warehouse lines of the slip are deleted first, so a repeated run does not
            // double the quantities.
            await Execute("DELETE dbo.DepoYuklemeDetaylari WHERE DepoyuklemeFisId=@id AND SirketKodu=@company",ct,("@id",slip),("@company",ctx.Company));
            foreach(var line in g.Lines.Where(l=>I(l,"BelgeId")==I(doc,"BelgeId") && I(l,"BelgeTuru")==I(doc,"BelgeTuru")))
            {
                var v=new Dictionary<string,object?>{["SirketKodu"]=ctx.Company,["Tarih"]=DateTime.Now,["DepoyuklemeFisId"]=slip,["EmirDetayId"]=I(line,"Id"),["ToplananMiktar"]=line.GetValueOrDefault("Miktar"),["ToplananAnaMiktari"]=line.GetValueOrDefault("AnaMiktari"),["YuklenenMiktar"]=line.GetValueOrDefault("Miktar"),["YuklenenAnaMiktari"]=line.GetValueOrDefault("AnaMiktari")};
                foreach(var k in new[]{"EmirId","BelgeId","BelgeTuru","BelgeDetayId","MalzemeId","Brm","BrmSira","BrmCarpani"}) v[k]=line.GetValueOrDefault(k);
                await Write("DepoYuklemeDetaylari",0,v,ct);
            }
            await Write("YuklemeemirBelgeleri",I(doc,"Id"),new(){["Yuklendi"]=true,["YuklemeTarihi"]=DateTime.Now,["YukleyenAdiSoyadi"]=Actor},ct);
        }
    }

    /// <summary>
    /// Zeroes loaded quantities, and picked ones too when picked is true, for the selected
    /// documents. It then clears the load marks on their order lines, links and slips.
    /// </summary>
    async Task Reset(LoadingOrderGraph g,int[]? selected,bool picked,CancellationToken ct)
    {
        var documents=selected==null?g.Documents:g.Documents.Where(d=>selected.Contains(I(d,"Id"))).ToList();
        // Every distinct selected id must be a link of this graph. Otherwise the whole reset is
        // denied.
        if(selected!=null && documents.Count!=selected.Distinct().Count()) throw new ErpAccessDeniedException();
        foreach(var doc in documents)
        {
            var lines=g.WarehouseLines.Where(l=>I(l,"BelgeId")==I(doc,"BelgeId") && I(l,"BelgeTuru")==I(doc,"BelgeTuru")).ToList();
            foreach(var line in lines)
            {
                var v=new Dictionary<string,object?>{["YuklenenMiktar"]=0m,["YuklenenAnaMiktari"]=0m};if(picked){v["ToplananMiktar"]=0m;v["ToplananAnaMiktari"]=0m;}
                await Write("DepoYuklemeDetaylari",I(line,"Id"),v,ct);
            }
            foreach(var line in g.Lines.Where(l=>I(l,"BelgeId")==I(doc,"BelgeId") && I(l,"BelgeTuru")==I(doc,"BelgeTuru")))
                await Write("YuklemeemirDetaylari",I(line,"Id"),new(){["YuklenenAnaMiktar"]=0m,["YuklemeZamani"]=null,["YukleyenKullaniciAdiSoyadi"]=null,["YukleyenKullaniciId"]=null},ct);
            await Write("YuklemeemirBelgeleri",I(doc,"Id"),new(){["Yuklendi"]=false,["YuklemeTarihi"]=null,["YukleyenAdiSoyadi"]=null},ct);
            foreach(var slip in g.Slips.Where(s=>I(s,"BelgeId")==I(doc,"BelgeId") && I(s,"BelgeTuru")==I(doc,"BelgeTuru")))
            {
                var v=new Dictionary<string,object?>{["YuklemeZamani"]=null,["YukleyenKullaniciAdi"]=null,["YukleyenKullaniciId"]=null};
                // Pick marks and Tamamlandi are cleared when picks are reset, or when no warehouse
                // line had picked quantity in the snapshot taken before the writes.
                if(picked || !lines.Any(l=>N(l,"ToplananMiktar")>0)) { v["ToplamaZamani"]=null;v["ToplayanKullaniciAdi"]=null;v["ToplayanKullaniciId"]=null;v["Tamamlandi"]=false; }
                await Write("DepoYuklemeFis",I(slip,"Id"),v,ct);
            }
        }
    }

    /// <summary>
    /// Rebuilds every derived load mark of an order from its warehouse lines after a warehouse
    /// action. It re-reads the graph so it sees those writes.
    /// </summary>
    async Task ReconcileWarehouse(int order,CancellationToken ct)
    {
        var g=await Graph(order,ct);
        foreach(var line in g.Lines)
        {
            // The line's loaded total is the sum of its warehouse lines' main loaded quantities. A
            // line without warehouse lines becomes 0.
            var qty=g.WarehouseLines.Where(w=>I(w,"EmirDetayId")==I(line,"Id")).Sum(w=>N(w,"YuklenenAnaMiktari"));
            var v=new Dictionary<string,object?>{["YuklenenAnaMiktar"]=qty};
            // A zero total clears the loader columns. A positive total stamps them only when no
            // load time exists yet.
            if(qty<=0) { v["YuklemeZamani"]=null;v["YukleyenKullaniciAdiSoyadi"]=null;v["YukleyenKullaniciId"]=null; }
            else if(line.GetValueOrDefault("YuklemeZamani")==null) { v["YuklemeZamani"]=DateTime.Now;v["YukleyenKullaniciAdiSoyadi"]=Actor; }
            await Write("YuklemeemirDetaylari",I(line,"Id"),v,ct);
        }
        foreach(var doc in g.Documents)
        {
            // A document counts as loaded when any of its warehouse lines has a positive loaded
            // quantity. An existing loader name and date are kept.
            var any=g.WarehouseLines.Any(w=>I(w,"BelgeId")==I(doc,"BelgeId") && I(w,"BelgeTuru")==I(doc,"BelgeTuru") && N(w,"YuklenenMiktar")>0);
            await Write("YuklemeemirBelgeleri",I(doc,"Id"),new(){["Yuklendi"]=any,["YukleyenAdiSoyadi"]=any?string.IsNullOrWhiteSpace(S(doc,"YukleyenAdiSoyadi"))?Actor:doc["YukleyenAdiSoyadi"]:null,["YuklemeTarihi"]=any?doc.GetValueOrDefault("YuklemeTarihi")??DateTime.Now:null},ct);
        }
        foreach(var slip in g.Slips)
        {
            var lines=g.WarehouseLines.Where(w=>I(w,"DepoyuklemeFisId")==I(slip,"Id")).ToArray();
            // head tracks picked quantities and load tracks loaded ones. A slip that has both is
            // left unwritten.
            bool head=lines.Any(w=>N(w,"ToplananMiktar")>0),load=lines.Any(w=>N(w,"YuklenenMiktar")>0);
            var values=new Dictionary<string,object?>();
            // Tamamlandi is reset only when the slip has neither picked nor loaded quantities.
            if(!head) { values["ToplayanKullaniciAdi"]=null;values["ToplamaZamani"]=null;values["ToplayanKullaniciId"]=null;if(!load) values["Tamamlandi"]=false; }
            if(!load) { values["YukleyenKullaniciAdi"]=null;values["YuklemeZamani"]=null;values["YukleyenKullaniciId"]=null; }
            if(values.Count>0) await Write("DepoYuklemeFis",I(slip,"Id"),values,ct);
        }
    }

    /// <summary>
    /// Builds one report table for an order. Type 1 gives one row per material, type 2 one row per
    /// document, and any other type one row per document line. Every row is keyed by the columns of
    /// LoadingReportSchema.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(int id,int type,Dictionary<string,object?> company,CancellationToken ct)=>await Atomic(async()=>
    {
        var schema=LoadingReportSchema.Columns(type);
        var g=await Graph(id,ct);
        var materials=(await Rows("SELECT m.*,(SELECT TOP(1) Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) KategoriAdi,(SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.BirimSira=1 ORDER BY ID) WebBarcode FROM dbo.Malzemeler m WHERE m.SirketKodu=@company",ct,("@company",ctx.Company))).ToDictionary(r=>I(r,"MalzemeId"));
        Dictionary<string,object?> Base()
        {
            // Each row starts with every schema column set to null, so all rows share one shape
            // even where a value is missing.
            var b=schema.ToDictionary(c=>c.Name,_=>(object?)null);
            b["SirketAdi"]=company.GetValueOrDefault("Adi");b["SirketUnvani"]=company.GetValueOrDefault("TicariUnvani");
            // The key is spelled with a dotless i, and the user name is filled only when the
            // schema has that column.
            if(b.ContainsKey("KullanıcıAdi")) b["KullanıcıAdi"]=ctx.UserName;
            return b;
        }
        Dictionary<string,object?> FillBase(Dictionary<string,object?> doc)
        {
            var b=Base();
            foreach(var k in new[]{"Tarih","No","Aciklama","CariAdi","Il","Ilce","CariOzelKod2","Mahalle"}) b[k]=doc.GetValueOrDefault(k);
            b["CariKod"]=doc.GetValueOrDefault("CariKodu");b["CariOzelKod"]=doc.GetValueOrDefault("CariOzelKod1");
            // Type 3 gets its own label. The other types use LoadingOrders.DocumentType.
            b["BelgeTuru"]=I(doc,"BelgeTuru")==3?"Bekleyen Siparişler":BrivoVel.Application.LoadingOrders.DocumentType(I(doc,"BelgeTuru"));
            b["SevkSube"]=doc.GetValueOrDefault("SevkSubeAdi");b["EmirNo"]=g.Header.GetValueOrDefault("No");b["EmirAciklama"]=g.Header.GetValueOrDefault("Aciklama");
            return b;
        }
        (decimal Kg,decimal BrutKg,decimal Hacim) Weights(IEnumerable<Dictionary<string,object?>> lines)
        {
            decimal kg=0,brut=0,hacim=0;
            foreach(var line in lines)
                if(materials.TryGetValue(I(line,"MalzemeId"),out var m)) {
                    var q=N(line,"AnaMiktari");
                    kg+=q*N(m,"Brm1NetKg"); brut+=q*N(m,"Brm1BrutKg");
                    hacim+=BrivoVel.Application.LoadingOrders.Volume(q,N(m,"Brm1Hacim"),N(m,"Yukseklik"),N(m,"En"),N(m,"Boy"),S(m,"OlcuBrm"),N(m,"Brm2Carpan"));
                }
            return (kg,brut,hacim);
        }
        var rows=new List<Dictionary<string,object?>>();
        if(type==1)
        {
            // Collects the distinct sales representative names across the documents. Only the
            // first two appear on each row, and an empty name counts as one entry.
            List<string> tempText=[];
            foreach(var document in g.Documents)
            {
                var source=Source(I(document,"BelgeTuru"));
                // The table and key names come from the fixed values in Source, so only those
                // reach the interpolated SQL.
                var waiters=await Rows($"SELECT p.Adi FROM dbo.[{source.H}] h JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=@company WHERE h.[{source.I}]=@id AND h.SirketKodu=@company",ct,("@id",I(document,"BelgeId")),("@company",ctx.Company));
                var tempName=waiters.FirstOrDefault()?.GetValueOrDefault("Adi")?.ToString()??"";
                if(!tempText.Contains(tempName)) tempText.Add(tempName);
            }
            // Lines are grouped by material. Materials missing from Malzemeler produce no row.
            foreach(var material in g.Lines.GroupBy(l=>I(l,"MalzemeId")))
            {
                if(!materials.TryGetValue(material.Key,out var m)) continue;
                var qty=material.Sum(l=>N(l,"AnaMiktari"));var row=Base();
                foreach(var k in new[]{"Tarih","No","Aciklama","ToplamTutar"}) row[k]=g.Header.GetValueOrDefault(k);
                row["MalzemeKodu"]=m.GetValueOrDefault("Kodu");row["MalzemeAdi"]=m.GetValueOrDefault("Adi");row["MalzemeKategori"]=m.GetValueOrDefault("KategoriAdi");
                foreach(var k in new[]{"Brm1","Brm2","Brm3"}) row[k]=m.GetValueOrDefault(k);
                row["AnaMiktarToplam"]=qty;var factor2=N(m,"Brm2Carpan");var factor3=N(m,"Brm3Carpan");
                // A non-positive second-unit factor stops the report with 409 and names the
                // material code.
                if(factor2<=0 || factor3>factor2 && factor3<=0) throw new CardRuleException("Toplama raporunda kaynak birim çarpanı geçersiz: "+S(m,"Kodu"),409);
                decimal piece,box,pallet;
                // Splits the main quantity into whole third units, then second units, then the
                // rest. For example, 150 with factors 12 and 120 gives 1 pallet, 2 boxes and 6
                // pieces.
                if(factor3>factor2) {
                    pallet=decimal.Floor(qty/factor3);var afterPallet=qty-pallet*factor3;
                    if(afterPallet>factor2) { box=decimal.Floor(afterPallet/factor2);piece=afterPallet-box*factor2; }
                    else { piece=afterPallet;box=0; }
                } else { pallet=0;box=decimal.Floor(qty/factor2);piece=qty-box*factor2; }
                // The Brm3 total is null when the third factor is 0, which avoids a division by
                // zero.
                row["Brm1Miktari"]=piece;row["Brm2Miktari"]=box;row["Brm3Miktari"]=pallet;row["Brm1MiktariToplam"]=qty;row["Brm2MiktariToplam"]=qty/factor2;row["Brm3MiktariToplam"]=factor3==0?null:qty/factor3;
                row["Barkod"]=m.GetValueOrDefault("WebBarcode");row["ToplamNetKg"]=qty*N(m,"Brm1NetKg");row["ToplamNetHacim"]=qty*N(m,"Brm1Hacim");
                // These counts come from the header columns that Recalculate stores, not from the
                // graph.
                row["ToplamNokta"]=g.Header.GetValueOrDefault("NoktaSayisi");row["ToplamBelge"]=g.Header.GetValueOrDefault("BelgeSayisi");
                row["EmirTemsilci1"]=tempText.ElementAtOrDefault(0)??"";row["EmirTemsilci2"]=tempText.ElementAtOrDefault(1)??"";
                rows.Add(row);
            }
        }
        else
            foreach(var doc in g.Documents)
            {
                var lines=g.Lines.Where(l=>I(l,"BelgeId")==I(doc,"BelgeId") && I(l,"BelgeTuru")==I(doc,"BelgeTuru")).ToArray();
                // Type 2 gives one summary row per document, with its amount and the weights of
                // its lines.
                if(type==2)
                {
                    var row=FillBase(doc);
                    var totals=Weights(lines);
                    row["Tutar"]=doc.GetValueOrDefault("Tutar");
                    row["Kg"]=totals.Kg;row["BrutKg"]=totals.BrutKg;row["HacimM3"]=totals.Hacim;
                    rows.Add(row);
                    continue;
                }
                // Any other type gives one row per line whose material exists, each row weighed on
                // its own.
                foreach(var line in lines)
                    if(materials.TryGetValue(I(line,"MalzemeId"),out var m))
                    {
                        var row=FillBase(doc);
                        var totals=Weights(new[]{line});
                        row["MalzemeKodu"]=m.GetValueOrDefault("Kodu");row["MalzemeAdi"]=m.GetValueOrDefault("Adi");row["MalzemeKategori"]=S(m,"Kategorikodu")+"-"+S(m,"KategoriAdi");
                        row["KategoriBilgisi"]=row["MalzemeKategori"];row["Miktar"]=line.GetValueOrDefault("Miktar");
                        row["Birim"]=line.GetValueOrDefault("Brm");row["BirimCarpan"]=line.GetValueOrDefault("BrmCarpani");
                        row["BirimSira"]=line.GetValueOrDefault("BrmSira");row["Barkod"]=m.GetValueOrDefault("WebBarcode");
                        row["ToplamNetKg"]=totals.Kg;row["ToplamBrutKg"]=totals.BrutKg;row["ToplamNetHacim"]=totals.Hacim;
                        rows.Add(row);
                    }
            }
        return new ReportDataSnapshot("LoadingOrderReport","Table1","XtraReportBosSerbestRapor",[new ReportDataTable("Table1",schema,rows)]);
    },ct);

    /// <summary>
    /// Maps a document type to its header table, key column and allowed Turu values. Types 2 and 3
    /// both read Siparisler. Any other value throws.
    /// </summary>
    static (string H,string I,string T) Source(int type)=>type switch
    {
        0=>("Belgeler","BelgeId","6,7,8"),
        1=>("MalzemeFisleri","Id","16,17,18"),
        2 or 3=>("Siparisler","SiparisId","2"),
        _=>throw new CardRuleException("Belge türü geçersiz.")
    };

    /// <summary>
    /// The document must be in this company, of an allowed Turu, have Durumu 0 and lie in the
    /// caller's departments.
    /// </summary>
    async Task<Dictionary<string,object?>> SourceHeader(int type,int id,CancellationToken ct)
    {
        var s=Source(type);
        var h=(await Rows($"SELECT * FROM dbo.[{s.H}] WITH(HOLDLOCK) WHERE [{s.I}]=@id AND SirketKodu=@company AND Turu IN({s.T}) AND Durumu=0",ct,("@id",id),("@company",ctx.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!Department(h)) throw new ErpAccessDeniedException();
        return h;
    }

    /// <summary>
    /// Types 0 and 1 share BelgeDetaylari and are told apart by Turu below 10 versus 11 to 19.
    /// Order types keep only uncancelled lines with Turu 2, and type 3 keeps only lines with main
    /// quantity still open.
    /// </summary>
    Task<List<Dictionary<string,object?>>> SourceLines(int type,int id,CancellationToken ct)
        =>Rows(type<2
            ?"SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND ((@type=0 AND Turu<10) OR (@type=1 AND Turu>10 AND Turu<20)) ORDER BY ID"
            :"SELECT * FROM dbo.SiparisDetaylari WITH(HOLDLOCK) WHERE SiparisId=@id AND SirketKodu=@company AND Turu=2 AND ISNULL(KalemSevkIptal,0)=0 AND (@type<>3 OR AnaMiktari>GerceklesenAnaMiktar) ORDER BY ID",
            ct,("@id",id),("@company",ctx.Company),("@type",type));

    /// <summary>
    /// Lists the documents, or in detailed mode the document lines, of one type that can be added
    /// to an order. Each row carries a composite id and a loading status.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Candidates(LoadingCandidateFilter filter,CancellationToken ct)
    {
        // The filter is passed to LoadingOrders.Filter before any value of it is used.
        BrivoVel.Application.LoadingOrders.Filter(filter);
        var s=Source(filter.Type);
        var rows=(await Rows($@"SELECT h.*,h.[{s.I}] WebDocumentId,c.Kodu CariKodu,c.Adi CariAdi,c.Il,c.Ilce,c.Ozelkod1 OzelKod1,c.Ozelkod2 OzelKod2,
c.Turu WebCustomerType,c.BolumKodu WebCustomerDepartment,c.YetkiKodu WebCustomerAuth,
p.Adi PlasiyerAdi,b.Adi Sube
FROM dbo.[{s.H}] h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=@company
LEFT JOIN dbo.CariSube b ON b.CariSubeId=h.CariSubeId AND b.CariId=h.CariId
WHERE h.SirketKodu=@company AND h.Turu IN({s.T}) AND h.Durumu=0 {(filter.Type>=2?"AND ISNULL(h.Birlestirilmis,0)=0 AND "+(filter.Type==3?"h.GerceklesmeDurumu IN(0,2)":"h.GerceklesmeDurumu<3"):"")} AND h.Tarih>=@from AND h.Tarih<=@until
AND (@search='' OR h.No LIKE @like OR c.Kodu LIKE @like OR c.Adi LIKE @like)
ORDER BY h.[{s.I}]",ct,
            ("@company",ctx.Company),("@from",filter.From.Date),("@until",ReportPrintRules.End(DateOnly.FromDateTime(filter.To))),("@search",filter.Search),("@like","%"+filter.Search+"%"))).Where(Department).ToList();
        var output=new List<Dictionary<string,object?>>();
        foreach(var row in rows)
        {
            // Repeats the Customer rules on the joined customer columns, so rows of hidden
            // customers are dropped.
            if(!ctx.Access.Unrestricted && (ctx.Access.HiddenTypes.Contains((short)I(row,"WebCustomerType")) || (S(row,"WebCustomerDepartment")!="" && !ctx.Access.Departments.Contains(S(row,"WebCustomerDepartment"))) || (S(row,"WebCustomerAuth")!="" && !ctx.Access.Codes.Contains(S(row,"WebCustomerAuth")))))
                continue;
            int document=I(row,"WebDocumentId");
            row["BelgeId"]=document;
            row["Turu"]=I(row,"Turu") switch{6=>"Alım İade Faturası",7=>"Perakende Satış Fişi",8=>"Toptan Satış Faturası",16=>"Alım İade İrsaliyesi",17=>"Perakende Satış İrsaliyesi",18=>"Toptan Satış İrsaliyesi",2=>"Alınan Siparişler",_=>""};
            row["SevkDurumu"]=I(row,"GerceklesmeDurumu") switch{0=>"Bekliyor",1=>"Tamamı Sevk Edildi",2=>"Kısmen Sevk Edildi",3=>"Onaylanmadı",4=>"Sevk Kapatıldı.",_=>""};
            row["Tutar"]=row.GetValueOrDefault("GenelToplam");row["TurKodu"]=filter.Type;row["BelgeTuru"]=BrivoVel.Application.LoadingOrders.DocumentType(filter.Type);
            // Non-detailed rows are keyed "type:document". A document shows as loaded once any
            // order in the company links it.
            if(!filter.Detailed)
            { row["id"]=filter.Type+":"+document;row["YuklemeDurumu"]=(await Rows("SELECT TOP(1) Id FROM dbo.YuklemeemirBelgeleri WHERE SirketKodu=@company AND BelgeId=@id AND BelgeTuru=@type",ct,("@company",ctx.Company),("@id",document),("@type",filter.Type))).Count>0 ? "Yüklenmiş." : "Bekliyor"; output.Add(row); }
            else
            {
                // Detailed mode gives one row per eligible source line, keyed
                // "type:document:line", with material columns from one query per line.
                var lines=await SourceLines(filter.Type,document,ct);
                foreach(var line in lines)
                {
                    var item=new Dictionary<string,object?>(row);
                    item["id"]=filter.Type+":"+document+":"+I(line,"ID");item["BelgeDetayId"]=I(line,"ID");
                    foreach(var k in new[]{"Brm","BrmSira","BrmCarpani","Miktar","AnaMiktari","MalzemeId"})item[k]=line.GetValueOrDefault(k);
                    // For type 3 only the open quantity is shown, for example 10 ordered with 4
                    // realised shows 6.
                    if(filter.Type==3)item["Miktar"]=N(line,"Miktar")-N(line,"GerceklesenMiktar");
                    var m=(await Rows("SELECT Kodu,Adi,Kategorikodu,AltKategorikodu,GrupKodu FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",I(line,"MalzemeId")),("@company",ctx.Company))).SingleOrDefault();
                    item["MalzemeKodu"]=m?.GetValueOrDefault("Kodu");item["MalzemeAdi"]=m?.GetValueOrDefault("Adi");item["Kategori"]=m?.GetValueOrDefault("Kategorikodu");item["AltKategori"]=m?.GetValueOrDefault("AltKategorikodu");item["GrupKodu"]=m?.GetValueOrDefault("GrupKodu");
                    var stat=await Rows("SELECT TOP(1) YuklenenAnaMiktari FROM dbo.DepoYuklemeDetaylari WHERE SirketKodu=@company AND BelgeId=@id AND BelgeTuru=@type AND BelgeDetayId=@line ORDER BY Id",ct,("@company",ctx.Company),("@id",document),("@type",filter.Type),("@line",I(line,"ID")));
                    // A line shows as loaded when the earliest warehouse line for it has loaded at
                    // least the line's main quantity. For example, 12 loaded of 12 counts, 11 of
                    // 12 does not.
                    item["YuklemeDurumu"]=stat.Count>0 && N(stat[0],"YuklenenAnaMiktari")>=N(line,"AnaMiktari")?"Yüklenmiş.":"Bekliyor";output.Add(item);
                }
            }
        }
        return output;
    }
}
