/*
 * Runs the web screens for single operations of production work orders: listing and opening them,
 * changing their state, editing their consumption lines, recording production with its stock
 * vouchers, finishing them, and managing product serials, attachments and stock movements. Each
 * entry point opens its own transaction on the shared connection and builds a Snapshot through
 * Read, which checks every referenced row for company and access scope. Writing calls first lock
 * the operation row, then compare the snapshot Version with the one the client sent, write through
 * Write or Exec, add a business log entry and commit. A production entry goes from consumption and
 * waste vouchers to production rows, then quality control rows, then the receipt of finished goods
 * on the last operation, where serial numbers may also be merged.
 */
using System.Data;
using BrivoVel.Contracts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Holds no state beyond the three constructor values, so one instance can serve several calls in
/// sequence, but each call opens and commits its own transaction on the single connection.
/// </summary>
internal sealed class OperationalWorkOrderStore
{
    /// <summary>
    /// Every entry point calls BeginTransactionAsync on this connection, so it must already be open
    /// when a method is called.
    /// </summary>
    private readonly SqlConnection connection;
    private readonly ProductionDocumentContext context;
    /// <summary>
    /// Applied as SqlCommand.CommandTimeout, which is measured in seconds, and passed on to every
    /// helper that runs SQL.
    /// </summary>
    private readonly int timeout;

    public OperationalWorkOrderStore(
        SqlConnection connection,
        ProductionDocumentContext context,
        int timeout)
    {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
    }

    /// <summary>
    /// I, N and S forward to ProductionRecipeStore's helpers of the same names, so this store reads
    /// row values the same way that store does.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object?> r, string key) => ProductionRecipeStore.I(r, key);

    private static decimal N(IReadOnlyDictionary<string, object?> r, string key) => ProductionRecipeStore.N(r, key);

    private static string S(IReadOnlyDictionary<string, object?> r, string key) => ProductionRecipeStore.S(r, key);

    /// <summary>
    /// Every query passes the current transaction because SqlClient refuses commands on a
    /// connection that has a pending local transaction unless the command is enlisted in it.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(
        SqlTransaction t,
        string sql,
        CancellationToken ct,
        params (string name, object? value)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);

    /// <summary>
    /// Runs statements that return no rows, such as the DELETE statements used by Command, Edit and
    /// DeleteSerial.
    /// </summary>
    private async Task Exec(
        SqlTransaction t,
        string sql,
        CancellationToken ct,
        params (string name, object? value)[] args)
    {
        using var cmd = new SqlCommand(sql, connection, t) { CommandTimeout = timeout };

        foreach (var item in args)
            cmd.Parameters.AddWithValue(item.name, item.value ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Reads the table's column metadata inside the same transaction and validates the values
    /// against it before any SQL is written; an id of 0 tells Validate and SqlRecordWriter that
    /// this is an insert. Insert callers use the returned value as the new row's key, as Edit,
    /// Voucher and Entry do.
    /// </summary>
    private async Task<int> Write(
        SqlTransaction t,
        string table,
        string key,
        int id,
        Dictionary<string, object?> values,
        CancellationToken ct)
    {
        var metadata = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
        SqlRecordSchema.Validate(metadata, values, id == 0);
        var result = await SqlRecordWriter.Write(connection, t, table, key, id, values, timeout, ct);

        return result;
    }

    /// <summary>
    /// Used both inside Reference and as a filter over list queries, so a row outside the user's
    /// authorisation or department codes is either hidden from a list or turns a single lookup into
    /// an access denial.
    /// </summary>
    private bool Allowed(IReadOnlyDictionary<string, object?> r) =>
        MaterialCardRules.InScope(
            context.Access.Unrestricted,
            context.Access.Codes,
            context.Access.Departments,
            S(r, "YetkiKodu"),
            S(r, "BolumKodu"));

    /// <summary>
    /// The client sends back the scope it received from Open, Editor, EntryOptions or
    /// SerialOptions; a mismatch means the user or company session changed since the screen loaded,
    /// and the call ends with 409 before any transaction opens.
    /// </summary>
    private void Scope(string value)
    {
        if (value != context.Scope)
            throw new CardRuleException(
                "Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",
                StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// Loads one row of the current company by its key and applies the access rules to it. Table
    /// and key names are written into the SQL, and every caller passes fixed names from literals
    /// while the id and company go in as parameters. HOLDLOCK keeps the row from changing until the
    /// transaction ends.
    /// </summary>
    private async Task<Dictionary<string, object?>> Reference(
        string table,
        string key,
        int id,
        SqlTransaction t,
        CancellationToken ct)
    {
        var rows = await Rows(
            t,
            $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@c",
            ct,
            ("@id", id),
            ("@c", context.Company));
        // A missing row and a row outside the user's scope both end in ErpAccessDeniedException,
        // so the caller cannot tell them apart; more than one matching row makes SingleOrDefault
        // throw InvalidOperationException instead.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();

        if (!Allowed(row))
            throw new ErpAccessDeniedException();

        // Customer rows have one more rule: a Turu listed in the user's hidden types is refused
        // even when the authorisation codes allow the row.
        if (table == "Cariler" && context.Access.HiddenTypes.Contains((short)I(row, "Turu")))
            throw new ErpAccessDeniedException();

        return row;
    }

    /// <summary>
    /// Builds the Snapshot that every screen and command works from: the operation row, then its
    /// owning work order through TreeWorkOrderStore.Read, then checks on the rows the operation
    /// points to. An optional cache keyed by work order id lets List load each order once even when
    /// it has many operations.
    /// </summary>
    private async Task<Snapshot> Read(
        int id,
        SqlTransaction t,
        CancellationToken ct,
        Dictionary<int, TreeWorkOrderStore.Snapshot>? orderCache = null)
    {
        var operation = await Reference(
            "UrunAgacIsemirleriOperasyonlari",
            "Id",
            id,
            t,
            ct);
        // The operation's own row decides which work order is loaded, so the order's access checks
        // inside TreeWorkOrderStore.Read also apply to the operation.
        var orderId = I(operation, "UrunAgaciIsEmriId");

        TreeWorkOrderStore.Snapshot order;

        if (orderCache is not null && orderCache.TryGetValue(orderId, out var cachedOrder))
        {
            order = cachedOrder;
        }
        else
        {
            order = await new TreeWorkOrderStore(connection, context, timeout)
                .Read(orderId, t, ct);

            if (orderCache is not null)
                orderCache[orderId] = order;
        }

        // A positive tree id on the operation must match the order header. For example 0 skips the
        // test, while 5 against a header value of 7 is refused as access denied.
        if (I(operation, "UrunAgaciId") > 0 &&
            I(operation, "UrunAgaciId") != I(order.Header, "UrunAgaciId"))
            throw new ErpAccessDeniedException();

        // Each positive planned machine, planned station and operation definition id is run
        // through Reference, so a snapshot is refused if any of them is missing or out of scope;
        // the loaded rows are not kept.
        foreach (var r in new[]
        {
            ("PlanlananMakineId", "Makineler"),
            ("PlanlananIstasyonId", "IsIstasyonlari"),
            ("OperasyonId", "UretimOperasyonlari")
        })
        {
            if (I(operation, r.Item1) > 0)
                await Reference(r.Item2, "Id", I(operation, r.Item1), t, ct);
        }

        return new Snapshot(operation, order);
    }

    /// <summary>
    /// Writes one business log entry keyed by the operation Id, with the action name after a fixed
    /// prefix and field values taken from the order header, the operation and the order's material.
    /// The material goes through Reference first, so an out-of-scope material makes the whole
    /// calling transaction fail before it commits.
    /// </summary>
    private async Task Audit(
        SqlTransaction t,
        Snapshot s,
        string action,
        CancellationToken ct,
        bool deleted = false)
    {
        var material = await Reference(
            "Malzemeler",
            "MalzemeId",
            I(s.Order.Header, "MalzemeId"),
            t,
            ct);
        
        await ErpBusinessLog.Write(
            connection,
            t,
            timeout,
            context.Company,
            context.UserId,
            context.Name,
            9,
            1,
            I(s.Operation, "Id"),
            "Operasyonel İş Emri · " + action,
            false,
            ct,
            deleted,
            null,
            ErpBusinessLog.Fields(
                ("İş Emri Tarihi", s.Order.Header.GetValueOrDefault("Tarih")),
                ("İş Emri No", S(s.Order.Header, "No")),
                ("Malzeme Kodu", S(material, "Kodu")),
                ("Malzeme Adı", S(material, "Adi")),
                ("Operasyon Sırası", s.Operation.GetValueOrDefault("SiraNo")),
                ("Operasyon Id", I(s.Operation, "OperasyonId")),
                ("Miktar", N(s.Order.Header, "Miktar")),
                ("Birim", S(s.Order.Header, "Brm")),
                ("Açıklama", S(s.Order.Header, "Aciklama"))));
    }
    /// <summary>
    /// Builds the flat rows of the operation list screen. The filter goes through
    /// TreeWorkOrderRules.Matches before the transaction opens.
    /// </summary>
    internal async Task<object> List(int filter, CancellationToken ct)
    {
        TreeWorkOrderRules.Matches(0, filter);
        await using var c = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The filter selects on the order's Durumu: 0 returns everything, 1 status 0, 2 statuses 1
        // and 3, 3 status 2 and 4 status 4. Command writes 1 for start, 3 for pause, 2 for
        // mark-complete and 4 for cancel, so filter 2 returns started and paused orders. Rows come
        // back by order id, then operation sequence, then operation id.
        var matches = await Rows(c, "SELECT o.Id FROM dbo.UrunAgacIsemirleriOperasyonlari o JOIN dbo.UrunAgacIsemirleri h ON h.Id=o.UrunAgaciIsEmriId WHERE o.SirketKodu=@c AND h.SirketKodu=@c AND (@f=0 OR @f=1 AND h.Durumu=0 OR @f=2 AND h.Durumu IN(1,3) OR @f=3 AND h.Durumu=2 OR @f=4 AND h.Durumu=4) ORDER BY h.Id,o.SiraNo,o.Id", ct, ("@c", context.Company), ("@f", filter));
        var result = new List<Dictionary<string, object?>>();
        // Shared by every Read in this loop so operations of the same work order reuse one loaded
        // order snapshot.
        var orderCache = new Dictionary<int, TreeWorkOrderStore.Snapshot>();
        foreach (var match in matches)
        {
            Snapshot current;
            // An operation whose snapshot is refused is left out of the list instead of failing
            // the call; lookups after this point are not caught, so a refusal there ends the whole
            // call.
            try { current = await Read(I(match, "Id"), c, ct, orderCache); }
            catch (ErpAccessDeniedException) { continue; }
            var order = current.Order.Header; var operation = current.Operation;
            // Starts from a copy of the order header and overwrites the listed keys with the
            // operation's values, so Id, SiraNo and Logtxt in the result belong to the operation,
            // while the header's own Id is moved to UrunAgaciIsEmriId.
            var item = new Dictionary<string, object?>(order);
            foreach (var key in new[] { "Id", "SiraNo", "OperasyonId", "Tamamlandi", "PlanlananBaslamaZamani", "PlanlamaZamani", "Planlayan", "PlanlananIstasyonId", "PlanlananMakineId", "Logtxt" })
                item[key] = operation.GetValueOrDefault(key);
            item["UrunAgaciIsEmriId"] = I(order, "Id"); item["OperasyonDurumYazi"] = S(operation, "DurumYazi"); item["DurumKodu"] = I(order, "Durumu");
            item["DurumuYazi"] = TreeWorkOrderRules.Status(I(order, "Durumu"));
            var material = await Reference("Malzemeler", "MalzemeId", I(order, "MalzemeId"), c, ct);
            item["MKodu"] = S(material, "Kodu"); item["MAdi"] = S(material, "Adi");
            // For each positive foreign key on the header, the named columns of the referenced row
            // are copied under a prefix. For example CariId yields CariKodu and CariAdi, and
            // SiparisId yields SiparisNo and SiparisTarihi. A key of 0 leaves those entries
            // absent, and they become null in the final projection.
            foreach (var (fk,table,key,prefix,names) in new[]{("UrunAgaciId","UrunAgaclari","Id","UrunAgaci",new[]{"Adi"}),("AnaUrunAgacId","UrunAgaclari","Id","AnaUrunAgac",new[]{"Adi"}),("CariId","Cariler","CariId","Cari",new[]{"Kodu","Adi"}),("SiparisId","Siparisler","SiparisId","Siparis",new[]{"No","Tarih"}),("TalepId","Talepler","Id","Talep",new[]{"No","Tarih"})})
                if(I(order,fk)>0){var row=await Reference(table,key,I(order,fk),c,ct);foreach(var name in names)item[prefix+name]=row.GetValueOrDefault(name);
                    // The tree's serial behaviour 0, 1 or 2 is turned into its display text, and
                    // any other value shows as empty. Entry treats the same values as generating
                    // new serials, picking existing ones, or carrying serials over from
                    // consumption.
                    if(fk=="UrunAgaciId")item["UrunAgaciSeriDavranimiYazi"]=I(row,"UretimSeriDavranimi") switch{0=>"Otomatik Seri No Oluştur",1=>"Mevcut Seriden Seçip Seriye Üretecek",2=>"Sarfdan Gelen Seri Taşınacak",_=>""};}
            // AltEmir is true when the order has a parent tree; the operation definition is then
            // always looked up, because its name, number and group are shown.
            item["AltEmir"] = I(order, "AnaUrunAgacId") > 0; var definition = await Reference("UretimOperasyonlari", "Id", I(operation, "OperasyonId"), c, ct);
            item["OperasyonAdi"] = S(definition, "Adi"); item["OperasyonKodu"] = definition.GetValueOrDefault("No"); item["OperasyonGrubu"] = definition.GetValueOrDefault("OperasyonGrubu");
            foreach (var (key, table, prefix) in new[] { ("PlanlananMakineId", "Makineler", "PlanlananMakine"), ("PlanlananIstasyonId", "IsIstasyonlari", "PlanlananIstasyon") })
                item[prefix] = I(operation, key) > 0 ? S(await Reference(table, "Id", I(operation, key), c, ct), "Adi") : "";
            // TamamlananMiktar counts only this operation's production rows, while the next three
            // values cover the whole order. For example 3 operations with AnaMiktari 10 give 30,
            // and productions of 10 and 5 across them give 15, which goes to
            // TreeWorkOrderRules.Completion.
            item["TamamlananMiktar"] = current.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(operation, "Id")).Sum(r => N(r, "TamamlananMiktar"));
            item["ToplamOperasyonMiktari"] = current.Order.Operations.Count * N(order, "AnaMiktari");
            item["TamamlananOperasyonMiktari"] = current.Order.OperationProductions.Sum(r => N(r, "TamamlananMiktar"));
            item["OperasyonTamamlanmaOran"] = TreeWorkOrderRules.Completion(N(item, "ToplamOperasyonMiktari"), N(item, "TamamlananOperasyonMiktari"));
            // Counts the draft serial records linked to this work order, which Serials creates in
            // "new" mode; SeriDurumu shows that count over this operation's completed quantity in
            // Turkish number format, for example 3 and 5 become "3,00/5,00".
            var counts = await Rows(c, "SELECT COUNT(*) n FROM dbo.TeknikServisMalzemeler WHERE SirketKodu=@c AND IsEmriId=@id AND Taslak=1", ct, ("@c", context.Company), ("@id", I(order, "Id")));
            item["TanimliSeriSayisi"] = I(counts.Single(), "n"); item["SeriDurumu"] = I(counts.Single(), "n").ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + "/" + N(item, "TamamlananMiktar").ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            // Planning fields are filled only when the order came from a planning record; the
            // planned material and requesting customer are added only when their ids are positive.
            if (I(order, "PlanlamaId") > 0)
            {
                var planning = await Reference("UretimPlanlama", "Id", I(order, "PlanlamaId"), c, ct);
                foreach (var key in new[] { "No", "Aciklama" })
                    item["Planlama" + key] = planning.GetValueOrDefault(key);
                item["PlanlamaMiktari"] = planning.GetValueOrDefault("Miktar");
                foreach (var (key, table, idName, prefix) in new[] { ("MalzemeId", "Malzemeler", "MalzemeId", "PlanlananMalzeme"), ("IsteyenCariId", "Cariler", "CariId", "PlanlananCari") })
                    if (I(planning, key) > 0) { var row = await Reference(table, idName, I(planning, key), c, ct); item[prefix + "Kodu"] = row.GetValueOrDefault("Kodu"); item[prefix + "Adi"] = row.GetValueOrDefault("Adi"); }
            }
            // The client must send this value back with Command and the other writes, where it is
            // compared against a freshly read snapshot.
            item["version"] = current.Version;
            // This key list fixes the shape of each row; any key never set on item is returned as
            // null instead of being left out.
            string[] keys = new[] { "Id", "SiraNo", "OperasyonDurumYazi", "DurumuYazi", "DurumKodu", "UrunAgaciIsEmriId", "AnaMiktari", "OperasyonId", "Brm", "OperasyonAdi", "OperasyonKodu", "OperasyonGrubu", "BrmCarpani", "BrmSira", "MalzemeId", "Miktar", "TamamlananMiktar", "MKodu", "MAdi", "UrunAgaciAdi", "UrunAgaciSeriDavranimiYazi", "AnaUrunAgacAdi", "AltEmir", "CariAdi", "CariKodu", "SiparisNo", "SiparisTarihi", "TalepNo", "TalepTarihi", "PlanlamaNo", "PlanlamaAciklama", "PlanlananMalzemeKodu", "PlanlananMalzemeAdi", "PlanlamaMiktari", "PlanlananCariKodu", "PlanlananCariAdi", "TanimliSeriSayisi", "SeriDurumu", "Onaylandi", "No", "TerminOnaylayan", "TerminTarihi", "OnayliTerminZamani", "Tarih", "OnaylamaZamani", "OnaylayanAdiSoyadi", "OnaylayanKullaniciId", "TalepId", "SiparisId", "CariId", "UrunAgaciId", "AnaUrunAgacId", "ToplamOperasyonMiktari", "TamamlananOperasyonMiktari", "OperasyonTamamlanmaOran", "Tamamlandi", "PlanlananBaslamaZamani", "PlanlamaZamani", "Planlayan", "PlanlananIstasyonId", "PlanlananMakineId", "PlanlananMakine", "PlanlananIstasyon", "Logtxt", "Aciklama", "version" };
            result.Add(keys.ToDictionary(k => k, k => item.GetValueOrDefault(k)));
        }
        await c.CommitAsync(ct); return result;
    }
    /// <summary>
    /// Returns one operation with its selectable machines, stations and personnel and its
    /// production rows, all read in one serializable transaction. The WHERE fragments inserted into
    /// the option queries are fixed literals, and every option row must also pass Allowed.
    /// </summary>
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct); var s=await Read(id,c,ct,null);
        var options=new Dictionary<string,object?>();foreach(var set in new[]{("machines","Makineler","Id","Aktif=1"),("stations","IsIstasyonlari","Id","Aktif=1"),("personnel","Personel","PersonelId","ISNULL(IstenAyrildi,0)=0 AND ISNULL(CalismaPlanindaGorunmez,0)=0")}){var rows=await Rows(c,$"SELECT * FROM dbo.[{set.Item2}] WHERE SirketKodu=@c AND {set.Item4} ORDER BY [{set.Item3}]",ct,("@c",context.Company));options[set.Item1]=rows.Where(Allowed).Select(r=>new{Id=I(r,set.Item3),Name=S(r,"Adi")}).ToArray();}
        // ProductionDocumentStore lists production for the whole work order, and only the rows for
        // this operation id are returned.
        var productions=await new ProductionDocumentStore(connection,context,timeout,false).OperationalListForTransaction(I(s.Order.Header,"Id"),c,ct);var selected=((IEnumerable<Dictionary<string,object?>>)productions).Where(r=>I(r,"UrunAgacIsemirleriOperasyonId")==id).ToArray();await c.CommitAsync(ct);return new{scope=context.Scope,version=s.Version,operation=s.Operation,options,productions=selected};
    }
    /// <summary>
    /// Applies one action to a selection of operations in one transaction, so either every selected
    /// operation is changed or none is.
    /// </summary>
    internal async Task<object> Command(OperationalWorkOrderCommand input,CancellationToken ct)
    {
        // A selection must hold 1 to 10000 entries with no repeated operation id; the action must
        // be one of the listed names, and delete also needs an explicit confirmation.
        Scope(input.Scope); if(input.Selected is not {Length:>0 and <=10000}||input.Selected.Select(r=>r.Id).Distinct().Count()!=input.Selected.Length)throw new ArgumentException("Operasyon seçimini kontrol edin.");
        if(!new[]{"start","undo-complete","plan","delete","order-start","order-pause","orders-start","order-cancel","order-mark-complete"}.Contains(input.Action))throw new ArgumentException("Operasyon komutu geçersiz.");
        if(input.Action=="delete"&&!input.Confirmed)throw new ArgumentException("Operasyon silme onayı gerekiyor.");
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // Selections are handled in ascending id order, and each operation row is locked with
        // UPDLOCK and HOLDLOCK before it is read. Concurrent commands on overlapping selections
        // therefore take their locks in the same order, and any snapshot whose Version differs
        // from the client's ends the call with 409 before anything is written.
        var snapshots=new List<Snapshot>();foreach(var selection in input.Selected.OrderBy(r=>r.Id)){await Rows(c,"SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@c",ct,("@id",selection.Id),("@c",context.Company));var s=await Read(selection.Id,c,ct,null);if(s.Version!=selection.Version)throw new CardRuleException("İş emri, operasyon veya bağlı kayıtları değişti. Yeniden yükleyin.",409);snapshots.Add(s);}
        // Timestamps are Istanbul local time; ConvertTimeBySystemTimeZoneId throws
        // TimeZoneNotFoundException on a host that does not know that zone id.
        var now=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Istanbul").DateTime;
        // skipped collects work order ids that orders-start left alone; orders makes sure each
        // work order is changed at most once per command.
        var skipped=new List<int>();var orders=new HashSet<int>();
        foreach(var s in snapshots){var op=s.Operation;var o=s.Order.Header;var id=I(op,"Id");
            // Actions whose name starts with "order" change the owning work order rather than the
            // operation, so a second selected operation of the same order is skipped by the orders
            // set.
            if(input.Action.StartsWith("order",StringComparison.Ordinal)){
                // orders-start becomes "start", and the other order actions lose their "order-"
                // prefix, so "order-mark-complete" becomes "mark-complete".
                if(!orders.Add(I(o,"Id")))continue;var action=input.Action=="orders-start"?"start":input.Action["order-".Length..];
                bool demandStart=input.Action=="orders-start";
                // For the bulk start, orders already in status 2 or 4 are reported in skipped and
                // get no log entry; a single order-start leaves that decision to
                // TreeWorkOrderRules.DemandState.
                if(demandStart&&I(o,"Durumu") is 2 or 4){skipped.Add(I(o,"Id"));continue;}
                TreeWorkOrderRules.DemandState(I(o,"Durumu"),action);
                // New Durumu values: start 1, pause 3, cancel 4, and anything else, which here can
                // only be mark-complete, 2.
                var changes=new Dictionary<string,object?>{["Durumu"]=action=="start"?1:action=="pause"?3:action=="cancel"?4:2};
                if(action=="start")changes["BaslamaZamani"]=now;
                if(action=="pause"||action=="mark-complete")changes["BitirmeZamani"]=now;
                // Pausing adds the time since BaslamaZamani to the stored total minutes through
                // TreeWorkOrderRules.Elapsed; a start time that is not a DateTime is passed as
                // null.
                if(action=="pause")changes["ToplamDakika"]=TreeWorkOrderRules.Elapsed(N(o,"ToplamDakika"),o.GetValueOrDefault("BaslamaZamani") as DateTime?,now);
                await Write(c,"UrunAgacIsemirleri","Id",I(o,"Id"),changes,ct);
            }else if(input.Action=="delete"){await Exec(c,"DELETE dbo.UrunAgacIsemirDetaylari WHERE UrunAgaciIsEmriId=@order AND TuketimOperasyonId=@op; DELETE dbo.UrunAgacIsemirleriOperasyonlari WHERE Id=@id AND SirketKodu=@c",ct,("@order",I(o,"Id")),("@op",I(op,"OperasyonId")),("@id",id),("@c",context.Company));}
            else{BrivoVel.Application.OperationalWorkOrderRules.DemandStarted(I(o,"Durumu"));var changes=new Dictionary<string,object?>();if(input.Action=="start"){changes["Baslandi"]=true;changes["BaslamaZamani"]=now;changes["Baslatan"]=context.Name+" · Web App";if(op.GetValueOrDefault("PlanlananBaslamaZamani")is null)changes["PlanlananBaslamaZamani"]=now;changes["Durum"]=1;changes["DurumYazi"]="Üretim Başladı.";}if(input.Action=="undo-complete"){if(op.GetValueOrDefault("Tamamlandi")is not true)throw new CardRuleException("Üretim operasyonu zaten tamamlanmamış durumda.",409);changes["Tamamlandi"]=false;}if(input.Action=="plan"){foreach(var item in new[]{(Value:input.Machine,Table:"Makineler"),(Value:input.Station,Table:"IsIstasyonlari")})if(item.Value>0){var row=await Reference(item.Table,"Id",item.Value,c,ct);if(row.GetValueOrDefault("Aktif")is not true&&item.Value!=I(op,item.Table=="Makineler"?"PlanlananMakineId":"PlanlananIstasyonId"))throw new CardRuleException("Etkin makine/istasyon seçin.",409);}changes["PlanlananMakineId"]=input.Machine;changes["PlanlananIstasyonId"]=input.Station;changes["PlanlananBaslamaZamani"]=input.PlannedStart;changes["PlanlamaZamani"]=now;changes["Planlayan"]=context.Name+" · Web App";}else{changes["DurumDegistiren"]=context.Name+" · Web App";changes["DurumDegismeZamani"]=now;changes["Logtxt"]=(S(op,"Logtxt")+"\n"+(input.Action=="start"?"Üretimi Başlattı":"Üretimi Tamamlanma GeriAldı")+" | "+context.Name+" · Web App | "+now.ToString("O")).TrimStart('\n');}await Write(c,"UrunAgacIsemirleriOperasyonlari","Id",id,changes,ct);}
            // Each changed operation gets its own log entry, marked deleted for the delete action;
            // operations skipped above get none.
            await Audit(c,s,input.Action,ct,input.Action=="delete");
        }
        await c.CommitAsync(ct);return new{saved=true,skipped};
    }
    /// <summary>
    /// Returns what the consumption editor needs: selectable operation definitions and warehouses
    /// filtered by Allowed, and every consumption line of the work order with its material. A
    /// stored unit sequence of 0 is shown as 1, and a missing unit factor as 1.
    /// </summary>
    internal async Task<object> Editor(int id,CancellationToken ct)
    {
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,c,ct,null);
        var definitions=(await Rows(c,"SELECT * FROM dbo.UretimOperasyonlari WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company))).Where(Allowed).Select(r=>new{Id=I(r,"Id"),Name=S(r,"Adi")}).ToArray();
        var warehouses=(await Rows(c,"SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu",ct,("@c",context.Company))).Where(Allowed).Select(r=>new{Code=S(r,"AmbarKodu"),Name=S(r,"Adi")}).ToArray();
        var lines=new List<object?>();foreach(var line in s.Order.Details){var material=await Reference("Malzemeler","MalzemeId",I(line,"MalzemeId"),c,ct);lines.Add(new{Id=I(line,"Id"),OperationId=I(line,"TuketimOperasyonId"),MaterialId=I(line,"MalzemeId"),Quantity=N(line,"Miktar"),Unit=S(line,"Brm"),Sequence=I(line,"BrmSira")==0?1:I(line,"BrmSira"),Factor=line.GetValueOrDefault("BrmCarpani")??1m,Warehouse=S(line,"AmbarKodu"),Quality=I(line,"KaliteKontrolId"),Description=S(line,"Aciklama"),Code=S(material,"Kodu"),Name=S(material,"Adi"),Units=BrivoVel.Application.InvoiceUnits.Read(material)});}
        await c.CommitAsync(ct);return new{scope=context.Scope,version=s.Version,definitions,warehouses,lines,operationId=I(s.Operation,"OperasyonId"),sequence=I(s.Operation,"SiraNo")};
    }
    /// <summary>
    /// Searches materials for consumption lines, excluding Turu 4, 5 and 6, which Edit also
    /// refuses. An empty search matches every material. Rows are checked with Allowed after the
    /// query, and the loop stops once 100 permitted rows are collected.
    /// </summary>
    internal async Task<object> MaterialLookup(string search,CancellationToken ct)
    {
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        var result=new List<object?>();
        foreach(var row in await Rows(c,"SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@c AND ISNULL(Turu,0) NOT IN(4,5,6) AND (@s='' OR Kodu LIKE @like OR Adi LIKE @like) ORDER BY Kodu,MalzemeId",ct,("@c",context.Company),("@s",search),("@like","%"+search+"%")))
            if(Allowed(row)){result.Add(new{Id=I(row,"MalzemeId"),Code=S(row,"Kodu"),Name=S(row,"Adi"),Unit=S(row,"Brm1"),G1=S(row,"Kategorikodu"),G2=S(row,"AltKategorikodu"),Brand=S(row,"Marka"),Units=BrivoVel.Application.InvoiceUnits.Read(row)});if(result.Count==100)break;}
        await c.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Changes an operation's definition and sequence, or adds a new operation to the same order
    /// when input.Add is set, and then replaces that definition's consumption lines with the
    /// submitted ones.
    /// </summary>
    internal async Task<object> Edit(int id,OperationalEdit input,CancellationToken ct)
    {
        // Lines may be an empty array, which removes all consumption lines of the chosen
        // definition, but not null or longer than 10000.
        Scope(input.Scope);if(input.Lines is null||input.Lines.Length>10000)throw new ArgumentException("Tüketim satırlarını kontrol edin.");
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // The operation row is locked before the snapshot is read, so the Version comparison and
        // the writes below see the same data.
        await Rows(c,"SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@c",ct,("@id",id),("@c",context.Company));var s=await Read(id,c,ct,null);if(s.Version!=input.Version)throw new CardRuleException("İş emri veya operasyon değişti. Yeniden açın.",409);
        // The target definition must exist in the company and be in scope before anything is
        // written.
        await Reference("UretimOperasyonlari","Id",input.Definition,c,ct);
        var values=new Dictionary<string,object?>{["OperasyonId"]=input.Definition,["SiraNo"]=input.Sequence};int operation=id;
        // A new operation copies company, tree and order from the header, and defaults from the
        // first tree operation row with the same definition when one exists: its station,
        // subcontracting and special machine fields, and its unit processing minutes. The machine
        // is left as 0.
        if(input.Add){values["SirketKodu"]=context.Company;values["UrunAgaciId"]=I(s.Order.Header,"UrunAgaciId");values["UrunAgaciIsEmriId"]=I(s.Order.Header,"Id");values["Tarih"]=Now;var tree=(await Rows(c,"SELECT TOP(1) * FROM dbo.UrunAgacOperasyonlari WHERE [Agacıd]=@tree AND OperasyonId=@op ORDER BY Id",ct,("@tree",I(s.Order.Header,"UrunAgaciId")),("@op",input.Definition))).FirstOrDefault();
            if(tree is not null){values["PlanlananMakineId"]=0;values["PlanlananIstasyonId"]=I(tree,"IsIstasyonId");foreach(var key in new[]{"Fason","OzelMakine","OzelMakineId"})values[key]=tree.GetValueOrDefault(key);values["IslemSuresiDk"]=tree.GetValueOrDefault("BirimIslemSuresiDk");}
            // operation holds the id of the inserted row here, otherwise the edited id; it is
            // returned to the client.
            operation=await Write(c,"UrunAgacIsemirleriOperasyonlari","Id",0,values,ct);}
        else await Write(c,"UrunAgacIsemirleriOperasyonlari","Id",id,values,ct);
        // Delete-then-insert: all of the order's lines for the target definition are removed, so
        // any line left out of the request is gone after commit.
        await Exec(c,"DELETE dbo.UrunAgacIsemirDetaylari WHERE UrunAgaciIsEmriId=@order AND TuketimOperasyonId=@op",ct,("@order",I(s.Order.Header,"Id")),("@op",input.Definition));
        // Every line's material must be accessible and may not be of Turu 4, 5 or 6.
        foreach(var line in input.Lines){var material=await Reference("Malzemeler","MalzemeId",line.Material,c,ct);var type=I(material,"Turu");if(type is 4 or 5 or 6)throw new ArgumentException("Bu malzeme türü tüketim satırında kullanılamaz.");
            // A positive line id must name an existing line of this order with the same definition
            // and material, otherwise the call is refused; the line is still inserted as a new row
            // with a new id.
            if(line.Id>0&&!s.Order.Details.Any(r=>I(r,"Id")==line.Id&&I(r,"TuketimOperasyonId")==input.Definition&&I(r,"MalzemeId")==line.Material))throw new ErpAccessDeniedException();
            // Quantities are parsed with the invariant culture; the unit name, sequence and factor
            // stored on the line come from InvoiceUnits.Resolve for the material.
            var quantity=Parse(line.Quantity);var unit=BrivoVel.Application.InvoiceUnits.Resolve(material,new BrivoVel.Application.InvoiceLineInput(0,line.Material,line.Unit??string.Empty,quantity,0,0,Array.Empty<decimal>(),"",line.Sequence,line.Factor,null,null,null));
            // An empty warehouse code is allowed; a non-empty one must match exactly one warehouse
            // of the company that passes Allowed.
            if(line.Warehouse.Length>0){var warehouse=(await Rows(c,"SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c AND AmbarKodu=@w",ct,("@c",context.Company),("@w",line.Warehouse))).SingleOrDefault();if(warehouse is null||!Allowed(warehouse))throw new ErpAccessDeniedException();}
            // A quality criterion of 0 or less is stored as null.
            await Write(c,"UrunAgacIsemirDetaylari","Id",0,new Dictionary<string,object?>{["UrunAgaciIsEmriId"]=I(s.Order.Header,"Id"),["UrunAgaciId"]=I(s.Order.Header,"UrunAgaciId"),["MalzemeId"]=line.Material,["Miktar"]=quantity,["Brm"]=unit.Name,["BrmSira"]=unit.Sequence,["BrmCarpani"]=unit.Factor,["AmbarKodu"]=line.Warehouse,["TuketimOperasyonId"]=input.Definition,["KaliteKontrolId"]=line.Quality>0?line.Quality:null,["Aciklama"]=line.Description},ct);}
        await Audit(c,s,input.Add?"Ek Operasyon Ekle":"Operasyon / Tüketim Düzenle",ct);await c.CommitAsync(ct);return new{operation,saved=true};
    }
    /// <summary>
    /// Creates a new ProductTreeStore on every access, on the same connection, from a context
    /// copied out of this store's context with two flags set to false; the unit volume and weight
    /// flag is on only when that policy value is exactly true.
    /// </summary>
    private ProductTreeStore GeneralProductionStore =>
        new(
            connection,
            new ProductionRecipeContext(
                context.Company,
                context.UserId,
                context.Login,
                context.Name,
                context.Scope,
                context.Access,
                context.Admin,
                false,
                context.CanPrices,
                context.Policy.GetValueOrDefault(
                    "BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true,
                context.Policy,
                false),
            timeout);

    /// <summary>
    /// Runs Read in its own short transaction only to apply its access checks and to get the owning
    /// tree and order ids; it commits before returning, so the ProductTreeStore call that follows
    /// runs outside that transaction.
    /// </summary>
    private async Task<(int Tree, int Order)> ProductionOwner(int operation, CancellationToken ct)
    {
        await using var c = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var s = await Read(operation, c, ct, null);
        var owner = (I(s.Order.Header, "UrunAgaciId"), I(s.Order.Header, "Id"));
        await c.CommitAsync(ct);
        return owner;
    }

    internal async Task<object> GeneralProduction(
        int operation,
        TreeProductionWrite? input,
        bool apply,
        CancellationToken ct)
    {
        var (tree, order) = await ProductionOwner(operation, ct);

        // Without input only the production options for the owning tree and order are returned.
        if (input is null)
            return await GeneralProductionStore.ProductionOptions(tree, ct, order);

        Scope(input.Scope);

        // The work order the client claims to produce for must be the one that owns this
        // operation.
        if (input.WorkOrderId != order)
            throw new ErpAccessDeniedException();

        return await GeneralProductionStore.Produce(tree, input, apply, ct);
    }

    internal async Task<object> GeneralNumbers(
        int operation,
        string department,
        CancellationToken ct)
    {
        // Called only for its access checks; the returned ids are not used.
        await ProductionOwner(operation, ct);

        return await GeneralProductionStore.ProductionNumbers(department, ct);
    }

    internal async Task<object> GeneralLookup(
        int operation,
        string kind,
        string search,
        CancellationToken ct)
    {
        await ProductionOwner(operation, ct);

        // Only these two lookup kinds are passed on to the general store.
        if (kind is not "services" and not "route-materials")
            throw new ArgumentException("Üretim seçim türü geçersiz.");

        return await GeneralProductionStore.Lookup(kind, search, ct);
    }

    /// <summary>
    /// Istanbul local time with the offset dropped; it is read again on every use, so several uses
    /// in one call can differ slightly.
    /// </summary>
    private static DateTime Now => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").DateTime;

    /// <summary>
    /// Accepts only an optional leading sign and a decimal point under the invariant culture:
    /// "12.5" gives 12.5, while "12,5", "1,000", surrounding spaces and null all end in
    /// ArgumentException.
    /// </summary>
    private static decimal Parse(string value)
    {
        if (!decimal.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var v)) throw new ArgumentException("Sayısal değer geçersiz.");
        return v;
    }

    /// <summary>
    /// Department code used for vouchers and movements; it comes from the policy, not from the
    /// user.
    /// </summary>
    private string Department => S(context.Policy, "OperationalDepartment");

    /// <summary>
    /// Returns the warehouse with the given code or, when no warehouse has that code, the first one
    /// marked RehberSira=1 by lowest ID; null when neither exists. A found warehouse outside the
    /// user's scope ends the call instead of falling back.
    /// </summary>
    private async Task<Dictionary<string, object?>?> Warehouse(string code, SqlTransaction t, CancellationToken ct)
    {
        var rows = await Rows(t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@c AND (AmbarKodu=@code OR RehberSira=1) ORDER BY CASE WHEN AmbarKodu=@code THEN 0 ELSE 1 END,ID", ct, ("@c", context.Company), ("@code", code));
        var row = rows.FirstOrDefault();
        if (row is not null && !Allowed(row)) throw new ErpAccessDeniedException();
        return row;
    }

    /// <summary>
    /// Lists the active serial records of a material, which must itself pass Reference. When a
    /// warehouse code is given, only serials whose summed in and out codes in that warehouse are
    /// positive qualify; one entry (+1) followed by one issue (-1) gives 0, so that serial is
    /// excluded. An empty code skips the stock test.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> StockSerials(int material, string warehouse, SqlTransaction t, CancellationToken ct)
    {
        await Reference("Malzemeler", "MalzemeId", material, t, ct);
        return await Rows(t, @"SELECT s.Id,s.SeriNo,s.SeriNo2,s.SeriNo3,s.SaseNo,s.Kodu,s.Tarih FROM dbo.TeknikServisMalzemeler s WITH(HOLDLOCK)
WHERE s.SirketKodu=@c AND s.MalzemeId=@m AND s.Aktif=1 AND
(@w='' OR (SELECT SUM(CONVERT(decimal(28,8),b.GirisCikisKodu)) FROM dbo.BelgeDetaySeriler b WITH(HOLDLOCK)
    JOIN dbo.BelgeDetaylari d WITH(HOLDLOCK) ON d.ID=b.BelgeDetayId AND d.SirketKodu=@c
    WHERE b.SirketKodu=@c AND b.MalzemeSeriId=s.Id AND b.AmbarKodu=@w AND b.GirisCikisKodu<>0 AND d.GirisCikisKodu<>0)>0)
ORDER BY s.Id", ct, ("@c", context.Company), ("@m", material), ("@w", warehouse));
    }

    /// <summary>
    /// Picks the serials the finished product may be produced under in this operation, leaving out
    /// those this operation already used.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> OutputSerials(Snapshot s, SqlTransaction t, CancellationToken ct)
    {
        var op = s.Operation; var h = s.Order.Header;
        // The previous operation is the one whose SiraNo is exactly one lower; with a gap in the
        // sequence none is found and previousIds stays empty.
        var previous = s.Order.Operations.FirstOrDefault(r => I(r, "SiraNo") == I(op, "SiraNo") - 1);
        var used = s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(op, "Id")).Select(r => I(r, "TSSeriNoId")).ToHashSet();
        var previousIds = previous is null ? [] : s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(previous, "Id")).Select(r => I(r, "TSSeriNoId")).ToHashSet();
        // Operations after the first also see inactive serials, because a serial produced by the
        // previous operation must stay selectable.
        var rows = await Rows(t, "SELECT s.Id,s.Kodu,s.SeriNo,s.SeriNo2,s.SeriNo3,s.SaseNo,s.Tarih,CASE WHEN EXISTS(SELECT 1 FROM dbo.BelgeDetaySeriler b WHERE b.MalzemeSeriId=s.Id AND b.SirketKodu=@c) THEN 1 ELSE 0 END HasMovement FROM dbo.TeknikServisMalzemeler s WITH(HOLDLOCK) WHERE s.SirketKodu=@c AND s.MalzemeId=@m AND (@later=1 OR s.Aktif=1) ORDER BY s.Id", ct, ("@c", context.Company), ("@m", I(h, "MalzemeId")), ("@later", I(op, "SiraNo") > 1));
        // For the first operation a serial qualifies only if it has never appeared on any
        // document; later operations may take only serials the previous one produced. For example,
        // if operation 1 produced 10, 11 and 12 and operation 2 already used 10, operation 2 is
        // offered 11 and 12.
        return rows.Where(r => !used.Contains(I(r, "Id")) && (I(op, "SiraNo") > 1 ? previousIds.Contains(I(r, "Id")) : I(r, "HasMovement") == 0)).ToList();
    }

    /// <summary>
    /// Supplies the production entry screen: whether the product is serial tracked, the serial
    /// behaviour, the selectable output serials, the serial-tracked consumption lines with their
    /// stock serials, and the quantities ordered, already done and done by the previous operation.
    /// </summary>
    internal async Task<object> EntryOptions(int id, CancellationToken ct)
    {
        await using var c = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var s = await Read(id, c, ct, null); var op = s.Operation; var h = s.Order.Header;
        var material = await Reference("Malzemeler", "MalzemeId", I(h, "MalzemeId"), c, ct);
        var tree = await Reference("UrunAgaclari", "Id", I(h, "UrunAgaciId"), c, ct);
        // A product counts as tracked when either flag is exactly true; Entry uses the same rule.
        var tracked = material.GetValueOrDefault("TeknikServisTakipli") is true || material.GetValueOrDefault("SeriNoZorunlu") is true;
        var mode = I(tree, "UretimSeriDavranimi");
        var consumption = new List<object>();
        // Only consumption lines of this operation's definition are shown, and only serial-tracked
        // materials get an entry, because Entry asks for serial choices only for those.
        foreach (var line in s.Order.Details.Where(r => I(r, "TuketimOperasyonId") == I(op, "OperasyonId")))
        {
            var material2 = await Reference("Malzemeler", "MalzemeId", I(line, "MalzemeId"), c, ct);
            if (material2.GetValueOrDefault("TeknikServisTakipli") is true)
            {
                var warehouse = await Warehouse(S(line, "AmbarKodu"), c, ct);
                consumption.Add(new { line = I(line, "Id"), code = S(material2, "Kodu"), name = S(material2, "Adi"), quantity = N(line, "Miktar"), factor = line.GetValueOrDefault("BrmCarpani") ?? 1m, serials = await StockSerials(I(line, "MalzemeId"), warehouse == null ? "" : S(warehouse, "AmbarKodu"), c, ct) });
            }
        }
        // Output serials are chosen by the user only in behaviour 1; in the other modes Entry
        // creates them or carries them over.
        var serials = tracked && mode == 1 ? await OutputSerials(s, c, ct) : [];
        var previous = s.Order.Operations.FirstOrDefault(r => I(r, "SiraNo") == I(op, "SiraNo") - 1);
        // previousQuantity is null for the first operation, so the client can tell "no previous
        // step" apart from "previous step produced 0".
        decimal? previousQuantity = previous is null ? null : s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(previous, "Id")).Sum(r => N(r, "TamamlananMiktar"));
        await c.CommitAsync(ct);
        return new
        {
            scope = context.Scope,
            version = s.Version,
            tracked,
            mode,
            serials,
            consumption,
            labels = SerialLabels(context.Policy),
            ordered = h.GetValueOrDefault("Miktar"),
            done = s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == id).Sum(r => N(r, "TamamlananMiktar")),
            previousQuantity
        };
    }

    /// <summary>
    /// Creates a voucher header of the given type with zero totals and returns its id; Voucher and
    /// Movement together write the stock documents of a production entry.
    /// </summary>
    private async Task<int> Voucher(SqlTransaction t, Snapshot s, int type, DateTime date, Dictionary<string, object?>? warehouse, string description, CancellationToken ct)
    {
        // When the policy names a department, a restricted user must belong to it before any
        // voucher is written.
        if (!context.Access.Unrestricted && Department.Length > 0 && !context.Access.Departments.Contains(Department))
            throw new ErpAccessDeniedException();
        var numberScope = new ErpNumberScope(context.Company, context.UserId, Department, 3, type);
        var options = await ErpNumbering.Read(connection, t, numberScope, ct, true);
        var template = options.FirstOrDefault(r => r.Mode == "standard");
        // Without a standard template the number is empty, and the uniqueness check below is
        // skipped for it.
        var number = template?.Preview ?? string.Empty;
        // The existing number is looked up with UPDLOCK and HOLDLOCK, so a concurrent insert of
        // the same type and number has to wait until this transaction ends.
        if (number.Length > 0 && (await Rows(t,
                "SELECT Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND Turu=@type AND No=@no",
                ct, ("@c", context.Company), ("@type", type), ("@no", number))).Count > 0)
            throw new CardRuleException(
                "Fiş numarası zaten kullanılıyor. Numara şablonunu kontrol edin.",
                StatusCodes.Status409Conflict);
        // The voucher carries the order and operation ids and the order number, and is stored
        // under the given warehouse or AmbarId 1 when none was found. Type 27 gets its own special
        // code; every other type gets "ÜRETİM".
        var id = await Write(t, "MalzemeFisleri", "Id", 0, new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["BolumKodu"] = Department, ["Turu"] = type, ["Durumu"] = 0, ["Tarih"] = date, ["Vade"] = date, ["No"] = number, ["BelgeNo"] = S(s.Order.Header, "No"), ["Aciklama"] = description, ["Ozelkod"] = type == 27 ? "ÜRETİM-FİRE" : "ÜRETİM", ["UrunAgaciIsEmriId"] = I(s.Order.Header, "Id"), ["UrunAgaciOperasyonIsEmriId"] = I(s.Operation, "Id"), ["EkleyenKullaniciAdiSoyadi"] = context.Name + " · Web App", ["EkleyenKullaniciId"] = context.UserId, ["EklemeZamani"] = Now, ["Muhasebelesti"] = false, ["GizliBelge"] = false, ["Eirsaliye"] = false, ["AmbarId"] = warehouse is null ? 1 : I(warehouse, "ID"), ["Brut"] = 0m, ["Net"] = 0m, ["Kdv"] = 0m, ["GenelToplam"] = 0m }, ct);
        // The template number is consumed only after the voucher row exists, within the same
        // transaction, so a failure further on rolls both back.
        if (template is not null)
            await ErpNumbering.Consume(connection, t, numberScope, template.Mode, template.Id, number, ct, true);
        // The log names the voucher as a consumption voucher for type 25, a receipt from
        // production for 26, and a waste voucher for anything else.
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, 1, id, "Operasyonel Üretim · Fiş Oluştur", false, ct, false, null, ErpBusinessLog.Document(date, number, type == 25 ? "Sarf Fişi" : type == 26 ? "Üretimden Giriş Fişi" : "Fire Fişi", 0m, null, null, null, description, "Tutar (TL)"));
        return id;
    }

    /// <summary>
    /// Writes one stock line on a voucher for the material of the given row. The row is either a
    /// consumption line or, when Receive calls, the order header, whose material, unit and factor
    /// are used in the same way.
    /// </summary>
    private async Task<int> Movement(SqlTransaction t, Snapshot s, int voucher, int type, DateTime date, Dictionary<string, object?> line, decimal quantity, Dictionary<string, object?>? warehouse, int[] serials, string description, CancellationToken ct)
    {
        var material = await Reference("Malzemeler", "MalzemeId", I(line, "MalzemeId"), t, ct);
        // The row's stored unit is resolved against the material, with a unit sequence of 0
        // treated as 1 and a missing factor passed as null.
        var unit = BrivoVel.Application.InvoiceUnits.Resolve(material, new BrivoVel.Application.InvoiceLineInput(0, I(line, "MalzemeId"), S(line, "Brm"), quantity, 0, 0, Array.Empty<decimal>(), "", I(line, "BrmSira") == 0 ? 1 : I(line, "BrmSira"), line.GetValueOrDefault("BrmCarpani") is null ? null : N(line, "BrmCarpani"), null, null, null));
        var no = S((await Rows(t, "SELECT No FROM dbo.MalzemeFisleri WHERE Id=@id", ct, ("@id", voucher))).Single(), "No");
        // A fresh GUID ties the line to its serial rows only when serials are given.
        var guid = serials.Length == 0 ? null : Guid.NewGuid().ToString();
        // Receipts (type 26) book in with +1 and everything else books out with -1. AnaMiktari is
        // the quantity in the main unit: 3 boxes with factor 12 give 36. With no warehouse the
        // code "0" is stored.
        var values = new Dictionary<string, object?> { ["BelgeId"] = voucher, ["IrsaliyeId"] = voucher, ["MalzemeId"] = I(line, "MalzemeId"), ["Tarih"] = date, ["No"] = no, ["Turu"] = type, ["SirketKodu"] = context.Company, ["BolumKodu"] = Department, ["AmbarKodu"] = warehouse is null ? "0" : S(warehouse, "AmbarKodu"), ["Miktar"] = quantity, ["AnaMiktari"] = quantity * unit.Factor, ["Brm"] = unit.Name, ["BrmCarpani"] = unit.Factor, ["BrmSira"] = unit.Sequence, ["GirisCikisKodu"] = type == 26 ? 1 : -1, ["Aciklama"] = description, ["GizliBelge"] = false, ["DovizTuru"] = 1, ["DovizKuru"] = 1m, ["UrunAgaciIsEmriId"] = I(s.Order.Header, "Id"), ["UrunAgaciOperasyonIsEmriId"] = I(s.Operation, "Id") };
        foreach (var key in new[] { "BrmFiyati", "Brut", "Net", "Kdv", "KdvOran", "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6", "IskTutari", "CariHesapId" })
            values[key] = 0;
        if (guid is not null)
        {
            // The first serial is also kept on the line itself; MergeSerial reads it from there
            // when a voucher has no serial rows.
            values["MalzemeSeriGuid"] = guid; values["TeknikServisMalzemeId"] = serials[0];
        }
        var id = await Write(t, "BelgeDetaylari", "ID", 0, values, ct);
        // Each serial must belong to the same material and becomes one serial row numbered from 1,
        // carrying the line's warehouse and in or out code, which StockSerials later sums into
        // stock balances.
        for (var i = 0; i < serials.Length; i++)
        {
            var serial = await Reference("TeknikServisMalzemeler", "Id", serials[i], t, ct);
            if (I(serial, "MalzemeId") != I(line, "MalzemeId")) throw new ErpAccessDeniedException();
            await Write(t, "BelgeDetaySeriler", "Id", 0, new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["BelgeId"] = voucher, ["BelgeDetayId"] = id, ["MalzemeSeriId"] = serials[i], ["MalzemeId"] = I(line, "MalzemeId"), ["AmbarKodu"] = values["AmbarKodu"], ["KalemSira"] = i + 1, ["GuidTemp"] = guid, ["GirisCikisKodu"] = values["GirisCikisKodu"], ["Turu"] = type }, ct);
        }
        return id;
    }

    /// <summary>
    /// Records production for one operation in one serializable transaction: consumption and waste
    /// vouchers, new or carried-over product serials, production rows, operation state, quality
    /// control rows and, on the last operation, the receipt of finished goods.
    /// </summary>
    internal async Task<object> Entry(int id, OperationalEntry input, CancellationToken ct)
    {
        Scope(input.Scope);
        // All four numbers must parse, even when waste or preparation time is not used.
        var quantity = Parse(input.Quantity); var preparation = Parse(input.Preparation); var minutes = Parse(input.UnitMinutes); var waste = Parse(input.Waste);
        // Each consumption line may be chosen once, and both arrays must be present, even if
        // empty.
        if (input.Serials is null || input.Consumption is null || input.Consumption.Select(r => r.Line).Distinct().Count() != input.Consumption.Length) throw new ArgumentException("Seri seçimlerini kontrol edin.");
        await using var c = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await Rows(c, "SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", context.Company));
        var s = await Read(id, c, ct, null);
        if (input.Version != s.Version) throw new CardRuleException("İş emri veya operasyon değişti. Yeniden açın.", 409);
        // An operation already completed refuses further entries with 409.
        if (s.Operation.GetValueOrDefault("Tamamlandi") is true) throw new CardRuleException("Bu operasyon zaten tamamlanmış.", 409);
        var h = s.Order.Header; var op = s.Operation;
        var tree = await Reference("UrunAgaclari", "Id", I(h, "UrunAgaciId"), c, ct);
        var material = await Reference("Malzemeler", "MalzemeId", I(tree, "AnaMalzemeId"), c, ct);
        // The tree's main material must be the order's material, because the output serials and
        // the receipt use that material.
        if (I(material, "MalzemeId") != I(h, "MalzemeId")) throw new CardRuleException("İş emri ile ürün ağacının ana malzemesi farklı. Kaydı kontrol edin.", 409);
        var tracked = material.GetValueOrDefault("TeknikServisTakipli") is true || material.GetValueOrDefault("SeriNoZorunlu") is true;
        var mode = I(tree, "UretimSeriDavranimi");
        // In behaviour 1 the user picks the serials: they must be distinct and at least one, the
        // quantity becomes their count whatever was typed, and each must still be offered by
        // OutputSerials.
        if (tracked && mode == 1)
        {
            if (input.Serials.Length == 0 || input.Serials.Distinct().Count() != input.Serials.Length) throw new ArgumentException("En az bir farklı seri seçin.");
            quantity = input.Serials.Length;
            var available = await OutputSerials(s, c, ct);
            if (input.Serials.Any(n => !available.Any(r => I(r, "Id") == n))) throw new CardRuleException("Seri bu operasyon için kullanılamıyor. Yeniden seçin.", 409);
        }
        var previous = s.Order.Operations.FirstOrDefault(r => I(r, "SiraNo") == I(op, "SiraNo") - 1);
        var done = s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == id).Sum(r => N(r, "TamamlananMiktar"));
        decimal? previousDone = previous is null ? null : s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(previous, "Id")).Sum(r => N(r, "TamamlananMiktar"));
        // OperationalWorkOrderRules.DemandQuantity receives the ordered quantity as null when the
        // header has none, and the previous operation's total as null for the first operation.
        BrivoVel.Application.OperationalWorkOrderRules.DemandQuantity(quantity, done, h.GetValueOrDefault("Miktar") is null ? null : N(h, "Miktar"), previousDone);
        // Tracked products are counted serial by serial below, so the quantity must be a whole
        // number that fits in an int.
        if (tracked && (quantity % 1 != 0 || quantity > int.MaxValue)) throw new ArgumentException("Seri takipli üretimde miktar tam sayı olmalıdır.");
        // Personnel must not have left or be hidden from work planning; a machine or station must
        // be active unless it is the one already planned for this operation.
        foreach (var line in new[] { (Value: input.Machine, Table: "Makineler", Key: "Id"), (Value: input.Station, Table: "IsIstasyonlari", Key: "Id"), (Value: input.Personnel, Table: "Personel", Key: "PersonelId") })
            if (line.Value > 0)
            {
                var row = await Reference(line.Table, line.Key, line.Value, c, ct);
                if (line.Table == "Personel"
                        ? row.GetValueOrDefault("IstenAyrildi") is true ||
                          row.GetValueOrDefault("CalismaPlanindaGorunmez") is true
                        : row.GetValueOrDefault("Aktif") is not true &&
                          line.Value != I(op, line.Table == "Makineler" ? "PlanlananMakineId" : "PlanlananIstasyonId"))
                    throw new CardRuleException("Etkin personel / makine / istasyon seçin.", 409);
            }
        var consumed = s.Order.Details.Where(r => I(r, "TuketimOperasyonId") == I(op, "OperasyonId")).ToArray();
        // Consumption choices may only name lines of this operation's definition.
        if (input.Consumption.Any(r => !consumed.Any(line => I(line, "Id") == r.Line))) throw new ErpAccessDeniedException();
        // Earlier consumption lines of this operation row are locked so two entries cannot both
        // count them before either writes.
        var previousEntries = await Rows(c, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE UrunAgaciOperasyonIsEmriId=@op AND Turu=25 AND GirisCikisKodu=-1", ct, ("@op", id));
        if (previousEntries.Any(r => S(r, "SirketKodu") != context.Company || !Allowed(r))) throw new ErpAccessDeniedException();
        var firstMaterial = consumed.FirstOrDefault();
        // Converts what was already consumed of the first consumption material back into finished
        // quantity: consumed amount divided by the line quantity, times the order quantity. A line
        // of 20 for an order of 10 with 8 already consumed gives 8 / 20 × 10 = 4. With no earlier
        // lines, no consumption line, or a line quantity of 0 it is 0.
        var previousFromConsumption = previousEntries.Count > 0 && firstMaterial is not null && N(firstMaterial, "Miktar") > 0
            ? previousEntries.Where(r => I(r, "MalzemeId") == I(firstMaterial, "MalzemeId")).Sum(r => N(r, "Miktar")) / N(firstMaterial, "Miktar") * N(h, "Miktar")
            : 0;
        var remainingFromConsumption = N(h, "Miktar") - previousFromConsumption;
        // With 4 of 10 already covered, 6 remain, and an entry of 7 consumes for only 6 below;
        // when nothing remains the entry is refused.
        if (remainingFromConsumption <= 0) throw new CardRuleException("Bu operasyon için zaten yeterli miktar sarf edilmiş.", 409);
        var consumptionQuantity = Math.Min(quantity, remainingFromConsumption);
        var defaultWarehouse = await Warehouse("", c, ct);
        var prefix = "İş Emri: " + S(h, "No") + " - Operasyon " + I(op, "SiraNo");
        // Each entry writes one consumption voucher; a waste voucher is written only for untracked
        // products with waste, otherwise fire stays 0.
        var sarf = await Voucher(c, s, 25, input.Date, defaultWarehouse, prefix + " Sarf Fişi", ct);
        var fire = !tracked && waste > 0 ? await Voucher(c, s, 27, input.Date, defaultWarehouse, prefix + " Fire Fişi - Fire Nedeni: " + input.WasteReason, ct) : 0;
        foreach (var line in consumed)
        {
            var material2 = await Reference("Malzemeler", "MalzemeId", I(line, "MalzemeId"), c, ct); var warehouse = await Warehouse(S(line, "AmbarKodu"), c, ct);
            // Each line's consumption quantity comes from OperationalWorkOrderRules.Consumption
            // with the line quantity, the capped entry quantity and the order quantity.
            var amount = BrivoVel.Application.OperationalWorkOrderRules.Consumption(N(line, "Miktar"), consumptionQuantity, N(h, "Miktar")); var serials = Array.Empty<int>();
            if (material2.GetValueOrDefault("TeknikServisTakipli") is true)
            {
                // A serial-tracked material needs exactly OperationalWorkOrderRules.SerialCount
                // distinct serials, all in stock in the line's warehouse; when the count is 0 or
                // less the line is skipped and gets no movement.
                var count = BrivoVel.Application.OperationalWorkOrderRules.SerialCount(amount, line.GetValueOrDefault("BrmCarpani") is null ? 1 : N(line, "BrmCarpani"));
                if (count <= 0) continue;
                serials = input.Consumption.SingleOrDefault(r => r.Line == I(line, "Id"))?.Serials ?? Array.Empty<int>();
                if (serials.Length != count || serials.Distinct().Count() != count) throw new CardRuleException(S(material2, "Adi") + " için gerekli seri adedi: " + count, 409);
                var available = await StockSerials(I(line, "MalzemeId"), warehouse == null ? "" : S(warehouse, "AmbarKodu"), c, ct);
                if (serials.Any(n => !available.Any(r => I(r, "Id") == n))) throw new CardRuleException("Sarf serisi seçili ambarda kullanılabilir değil.", 409);
            }
            await Movement(c, s, sarf, 25, input.Date, line, amount, warehouse, serials, S(line, "Aciklama"), ct);
            // Waste is booked on the waste voucher per consumption line, in proportion to the
            // waste entered, without serials.
            if (fire > 0) await Movement(c, s, fire, 27, input.Date, line, BrivoVel.Application.OperationalWorkOrderRules.Consumption(N(line, "Miktar"), waste, N(h, "Miktar")), warehouse, [], "Fire - " + input.WasteReason + " - " + S(line, "Aciklama"), ct);
        }
        // In behaviour 1 the output serials are the chosen ones; the other modes clear the list
        // and fill it below.
        var output = tracked ? input.Serials.ToList() : [];
        if (tracked && mode != 1)
        {
            output.Clear();
            // Serials the previous operation produced, by production date and id, with each serial
            // taken once.
            var incoming = previous is null ? [] : s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(previous, "Id") && I(r, "TSSeriNoId") > 0).OrderBy(r => r.GetValueOrDefault("Tarih")).ThenBy(r => I(r, "Id")).Select(r => I(r, "TSSeriNoId")).Distinct().ToArray();
            // Behaviour 2 carries over previous-operation serials this operation has not used yet,
            // taking as many as the quantity; too few fails with 409.
            if (mode == 2 && incoming.Length != 0)
            {
                var used = s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == id).Select(r => I(r, "TSSeriNoId")).ToHashSet();
                output.AddRange(incoming.Where(n => !used.Contains(n)).Take((int)quantity));
                if (output.Count < quantity) throw new CardRuleException("Önceki operasyondan yeterli seri bulunamadı.", 409);
            }
            else
                for (var i = 0; i < quantity; i++)
                {
                    // Otherwise one new active serial record is created per unit. Behaviour 0 then
                    // names it after its own new id, such as "OtoSeri57", which needs a second
                    // write because the id exists only after the insert.
                    var serial = await Write(c, "TeknikServisMalzemeler", "Id", 0, new Dictionary<string, object?> { ["MalzemeId"] = I(material, "MalzemeId"), ["Adi"] = S(material, "Adi"), ["CariId"] = 0, ["Aktif"] = true, ["Durumu"] = 1, ["Aciklama"] = "Üretim İş Emri: " + I(h, "Id"), ["Tarih"] = Now, ["SirketKodu"] = context.Company }, ct);
                    if (mode == 0) await Write(c, "TeknikServisMalzemeler", "Id", serial, new Dictionary<string, object?> { ["SeriNo"] = "OtoSeri" + serial, ["Kodu"] = "OtoSeri" + serial }, ct);
                    output.Add(serial);
                }
        }
        var entries = new List<int>();
        // A tracked product gets one production row per serial with quantity 1 and an equal share
        // of the preparation time, so 30 minutes over 3 serials gives 10 each; an untracked
        // product gets a single row with the full quantity and waste.
        for (var i = 0; i < (tracked ? output.Count : 1); i++)
            entries.Add(await Write(c, "UrunAgacIsemirleriOperasyonlariUretimleri", "Id", 0, new Dictionary<string, object?> { ["TamamlananMiktar"] = tracked ? 1m : quantity, ["SirketKodu"] = context.Company, ["Tarih"] = input.Date, ["HazirlikSuresiDk"] = tracked ? preparation / output.Count : preparation, ["Aciklama"] = tracked ? "Seri No: " + output[i] : "", ["Fason"] = op.GetValueOrDefault("Fason"), ["GercekSureDk"] = minutes * (tracked ? 1m : quantity), ["MakineTezgahId"] = input.Machine, ["OperasyonId"] = I(op, "OperasyonId"), ["PersonelId"] = input.Personnel, ["UrunAgaciId"] = I(op, "UrunAgaciId"), ["UrunAgaciIsEmriId"] = I(h, "Id"), ["UrunAgacIsemirleriOperasyonId"] = id, ["KullaniciId"] = context.UserId, ["FireMiktari"] = tracked ? 0m : waste, ["FireNedeni"] = input.WasteReason, ["TSSeriNoId"] = tracked ? output[i] : 0, ["OlusanSarfFisiId"] = sarf, ["OlusanFireFisId"] = fire }, ct));
        // The operation's actual minutes grow by unit minutes times quantity, and the log gets one
        // more line.
        var opChanges = new Dictionary<string, object?> { ["GercekSureDk"] = N(op, "GercekSureDk") + minutes * quantity, ["Logtxt"] = S(op, "Logtxt") + "\nÜretim Yaptı | " + context.Name + " · Web App | " + Now.ToString("O") };
        // The first production on an operation that was never started also marks it started.
        if (op.GetValueOrDefault("Baslandi") is not true)
        {
            opChanges["Baslandi"] = true; opChanges["BaslamaZamani"] = Now; opChanges["Baslatan"] = context.Name + " · Web App"; opChanges["PlanlananBaslamaZamani"] = op.GetValueOrDefault("PlanlananBaslamaZamani") ?? Now; opChanges["DurumYazi"] = "Üretim Başladı."; opChanges["Durum"] = 1; opChanges["DurumDegistiren"] = context.Name + " · Web App"; opChanges["DurumDegismeZamani"] = Now;
        }
        // The operation counts as completed when the consumption-based total reaches the order
        // quantity: 4 earlier plus 6 now against 10 sets Tamamlandi.
        if (previousFromConsumption + consumptionQuantity >= N(h, "Miktar"))
        {
            opChanges["Tamamlandi"] = true; opChanges["TamamlanmaZamani"] = Now; opChanges["Tamamlayan"] = context.Name + " · Web App";
        }
        await Write(c, "UrunAgacIsemirleriOperasyonlari", "Id", id, opChanges, ct);
        // In behaviour 2 each carried-over serial receives the serial numbers consumed on this
        // entry's consumption voucher, split by its position among the outputs.
        if (tracked && mode == 2)
            for (var i = 0; i < entries.Count; i++) await MergeSerial(c, s, sarf, output[i], i, output.Count, ct, true);
        await Quality(c, s, ct);
        // Receive gets a fresh snapshot so it sees the production rows written above; serial
        // merging there is turned off for behaviour 1.
        await Receive(c, await Read(id, c, ct, null), input.Date, ct, mode != 1);
        await Audit(c, s, "Üretim Girişi", ct);
        await c.CommitAsync(ct); return new { saved = true, entries };
    }

    /// <summary>
    /// Creates the input quality control tasks for this operation: one per tree detail line with a
    /// quality criterion that belongs to the operation's definition. The existing row is checked
    /// under an update lock, so a repeated entry adds nothing for a line already done.
    /// </summary>
    private async Task Quality(SqlTransaction t, Snapshot s, CancellationToken ct)
    {
        foreach (var line in (await Rows(t, "SELECT * FROM dbo.UrunAgaciDetaylari WITH(HOLDLOCK) WHERE AgacId=@tree AND KaliteKontrolId IS NOT NULL AND TuketimOperasyonId=@op ORDER BY Id", ct, ("@tree", I(s.Operation, "UrunAgaciId")), ("@op", I(s.Operation, "OperasyonId")))))
        {
            if (I(line, "MalzemeId") > 0) await Reference("Malzemeler", "MalzemeId", I(line, "MalzemeId"), t, ct);
            if (I(line, "KaliteKontrolId") > 0) await Reference("UretimKaliteKontrolKriterleri", "Id", I(line, "KaliteKontrolId"), t, ct);
            if ((await Rows(t, "SELECT Id FROM dbo.KaliteKontrolUretimUrunAgaciEmirleri WITH(UPDLOCK,HOLDLOCK) WHERE UrunAgaciDetayId=@line AND OperasyonIEmriId=@op", ct, ("@line", I(line, "Id")), ("@op", I(s.Operation, "Id")))).Count > 0) continue;
            await Write(t, "KaliteKontrolUretimUrunAgaciEmirleri", "Id", 0, new Dictionary<string, object?> { ["UAIsemriId"] = I(s.Order.Header, "Id"), ["OperasyonIEmriId"] = I(s.Operation, "Id"), ["Sira"] = line.GetValueOrDefault("Sira"), ["UretimKaliteKontrolId"] = line.GetValueOrDefault("KaliteKontrolId"), ["UrunAgaciDetayId"] = I(line, "Id"), ["MalzemeId"] = line.GetValueOrDefault("MalzemeId"), ["KaliteKontrolAdimi"] = "Girdi Kontrol", ["Yapildi"] = false }, ct);
        }
    }

    /// <summary>
    /// Copies serial numbers of consumed or carried-over serials onto one produced serial. index is
    /// the produced serial's position among total outputs, and total must be at least 1 because it
    /// divides below; both callers pass at least 1.
    /// </summary>
    private async Task MergeSerial(SqlTransaction t, Snapshot s, int sarf, int target, int index, int total, CancellationToken ct, bool required = true)
    {
        var destination = await Reference("TeknikServisMalzemeler", "Id", target, t, ct);
        // Consumed serials come from the voucher's serial rows; when there are none, the serial
        // kept on each consumption line itself is used.
        var rows = await Rows(t, "SELECT MalzemeId,MalzemeSeriId FROM dbo.BelgeDetaySeriler WITH(HOLDLOCK) WHERE BelgeId=@id AND Turu=25 AND SirketKodu=@c AND MalzemeId IS NOT NULL AND MalzemeSeriId IS NOT NULL ORDER BY BelgeDetayId,KalemSira,Id", ct, ("@id", sarf), ("@c", context.Company));
        if (rows.Count == 0)
            rows = await Rows(t, "SELECT MalzemeId,TeknikServisMalzemeId MalzemeSeriId FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE BelgeId=@id AND Turu=25 AND SirketKodu=@c AND MalzemeId IS NOT NULL AND TeknikServisMalzemeId IS NOT NULL ORDER BY ID", ct, ("@id", sarf), ("@c", context.Company));
        // One group per consumed material, each with its serial ids in order and without repeats.
        var groups = rows.GroupBy(r => I(r, "MalzemeId")).Select(g => g.Select(r => I(r, "MalzemeSeriId")).Distinct().ToArray()).ToList();
        // With nothing consumed, the previous operation's produced serials become the only group.
        if (groups.Count == 0)
        {
            var previous = s.Order.Operations.FirstOrDefault(r => I(r, "SiraNo") == I(s.Operation, "SiraNo") - 1);
            var incoming = previous is null
                ? Array.Empty<int>()
                : s.Order.OperationProductions
                    .Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(previous, "Id") &&
                                I(r, "TSSeriNoId") > 0)
                    .OrderBy(r => r.GetValueOrDefault("Tarih"))
                    .ThenBy(r => I(r, "Id"))
                    .Select(r => I(r, "TSSeriNoId"))
                    .Distinct()
                    .ToArray();
            if (incoming.Length != 0) groups.Add(incoming);
        }
        var share = new List<int>();
        foreach (var serials in groups)
        {
            // Each group is split as evenly as possible, with the first outputs taking one extra.
            // For 7 serials over 3 outputs: groupCount 2, extra 1, so index 0 takes positions 0 to
            // 2, index 1 positions 3 and 4, and index 2 positions 5 and 6.
            var groupCount = serials.Length / total;
            var extra = serials.Length % total;
            share.AddRange(serials.Skip(index * groupCount + Math.Min(index, extra)).Take(groupCount + (index < extra ? 1 : 0)));
        }
        var sources = new List<Dictionary<string, object?>>();
        foreach (var id in share) sources.Add(await Reference("TeknikServisMalzemeler", "Id", id, t, ct));
        // With nothing to copy the call ends silently when not required and with 409 when
        // required.
        if (sources.Count == 0 && !required) return;
        if (sources.Count == 0) throw new CardRuleException("Sarf edilen malzemelerde veya önceki operasyonda aktarılacak seri bulunamadı.", 409);
        // The target's own non-blank serial numbers come first, then from each source the first
        // non-blank of its serial, chassis, second or third serial, or code, falling back to
        // "SeriId:" and its id. Repeats are dropped, and the first three values become the
        // target's three serial fields.
        var values = new[] { "SeriNo", "SeriNo2", "SeriNo3" }.Select(k => S(destination, k).Trim()).Where(v => v.Length > 0).ToList();
        foreach (var row in sources)
            values.Add(new[] { "SeriNo", "SaseNo", "SeriNo2", "SeriNo3", "Kodu" }.Select(k => S(row, k).Trim()).FirstOrDefault(v => v.Length > 0) ?? "SeriId:" + I(row, "Id"));
        values = values.Distinct(StringComparer.Ordinal).ToList();
        var serial1 = values.ElementAtOrDefault(0);
        var serial2 = values.ElementAtOrDefault(1);
        var serial3 = values.ElementAtOrDefault(2);
        // With exactly one source, empty second and third fields are filled from that source's own
        // second and third serials.
        if (sources.Count == 1)
        {
            if (string.IsNullOrWhiteSpace(serial2))
                serial2 = S(sources[0], "SeriNo2").Trim();
            if (string.IsNullOrWhiteSpace(serial3))
                serial3 = S(sources[0], "SeriNo3").Trim();
        }
        // Aciklama records the resulting serials, with "-" for empty ones, and Ozellik5 records
        // the time and the consumption voucher id; both are appended to the existing text.
        await Write(t, "TeknikServisMalzemeler", "Id", target, new Dictionary<string, object?> { ["SeriNo"] = serial1, ["SeriNo2"] = serial2, ["SeriNo3"] = serial3, ["Aciklama"] = (S(destination, "Aciklama") + "\n\nÜretimde Kullanılan Seriler: SeriNo1=" + (serial1 ?? "-") + "; SeriNo2=" + (serial2 ?? "-") + "; SeriNo3=" + (serial3 ?? "-")).TrimStart('\n'), ["Ozellik5"] = (S(destination, "Ozellik5") + "\nAktarım: " + Now.ToString("dd.MM.yyyy HH:mm") + " | Sarf Fişi: " + sarf + " | Web App").TrimStart('\n') }, ct);
    }

    /// <summary>
    /// Books finished goods into stock for whatever the last operation has produced but not yet
    /// received. It returns without writing when this is not the operation with the highest SiraNo,
    /// or when nothing is outstanding.
    /// </summary>
    private async Task Receive(SqlTransaction t, Snapshot s, DateTime date, CancellationToken ct, bool merge)
    {
        var op = s.Operation; var h = s.Order.Header;
        if (I(s.Order.Operations.OrderByDescending(r => I(r, "SiraNo")).First(), "Id") != I(op, "Id")) return;
        var entries = s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(op, "Id") && N(r, "TamamlananMiktar") > 0).OrderBy(r => r.GetValueOrDefault("Tarih")).ThenBy(r => I(r, "Id")).ToArray();
        var done = entries.Sum(r => N(r, "TamamlananMiktar"));
        var receipts = await Rows(t, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE UrunAgaciIsEmriId=@id AND Turu=26 AND GirisCikisKodu=1 AND MalzemeId=@m", ct, ("@id", I(h, "Id")), ("@m", I(h, "MalzemeId")));
        if (receipts.Any(r => S(r, "SirketKodu") != context.Company || !Allowed(r))) throw new ErpAccessDeniedException();
        var received = receipts.Sum(r => N(r, "Miktar"));
        // Outstanding quantity is capped by both production and order: done 8, ordered 10,
        // received 5 gives 3; done 12 gives min(7, 5) = 5.
        var remaining = Math.Min(done - received, N(h, "Miktar") - received);
        if (remaining <= 0) return;
        var material = await Reference("Malzemeler", "MalzemeId", I(h, "MalzemeId"), t, ct);
        var tree = await Reference("UrunAgaclari", "Id", I(h, "UrunAgaciId"), t, ct);
        // Goods go to the tree's warehouse when one is set, otherwise to the warehouse Warehouse
        // falls back to.
        var warehouse = I(tree, "AmbarId") > 0 ? await Reference("MalzemeAmbarlari", "ID", I(tree, "AmbarId"), t, ct) : await Warehouse("", t, ct);
        var serials = Array.Empty<int>();
        Dictionary<string, object?>[] assigned;
        if (material.GetValueOrDefault("TeknikServisTakipli") is true)
        {
            // For a tracked product each production row holds one unit, so skipping
            // floor(received) rows and taking floor(remaining) rows picks the units not yet
            // received; their distinct serials set the receipt quantity, and with none the call
            // returns without a voucher.
            assigned = entries.Skip((int)decimal.Floor(received)).Take((int)decimal.Floor(remaining)).ToArray();
            serials = assigned.Select(r => I(r, "TSSeriNoId")).Where(n => n > 0).Distinct().ToArray();
            if (serials.Length == 0) return;
            remaining = serials.Length;
        }
        else
        {
            // For an untracked product, rows without a receipt voucher are taken in order until
            // their quantities cover the outstanding amount, and each taken row is then marked
            // with the new voucher.
            var selected = new List<Dictionary<string, object?>>();
            var value = remaining;
            foreach (var row in entries.Where(r => r.GetValueOrDefault("OlusanUretimdenGirisFisId") is null))
            {
                if (value <= 0) break;
                selected.Add(row);
                value -= N(row, "TamamlananMiktar");
            }
            assigned = [.. selected];
        }
        var voucher = await Voucher(t, s, 26, date, warehouse, "İş Emri: " + S(h, "No") + " - Üretimden Giriş Fişi", ct);
        await Movement(t, s, voucher, 26, date, h, remaining, warehouse, serials, "Üretilen Ürün: " + S(material, "Adi"), ct);
        foreach (var row in assigned) await Write(t, "UrunAgacIsemirleriOperasyonlariUretimleri", "Id", I(row, "Id"), new Dictionary<string, object?> { ["OlusanUretimdenGirisFisId"] = voucher }, ct);
        if (merge && serials.Length != 0)
            foreach (var row in assigned.Where(r => I(r, "TSSeriNoId") > 0))
            {
                // The serial's group is the set of this operation's productions that share its
                // consumption voucher; its index is the whole quantity produced before it in that
                // group, clamped into range. Merging is required only in behaviour 2.
                var group = s.Order.OperationProductions.Where(r => I(r, "UrunAgacIsemirleriOperasyonId") == I(op, "Id") && I(r, "OlusanSarfFisiId") == I(row, "OlusanSarfFisiId") && N(r, "TamamlananMiktar") > 0).OrderBy(r => r.GetValueOrDefault("Tarih")).ThenBy(r => I(r, "Id")).ToArray();
                var total = (int)decimal.Truncate(group.Sum(r => N(r, "TamamlananMiktar")));
                if (total <= 0) total = Math.Max(group.Length, 1);
                var index = group.TakeWhile(r => I(r, "Id") != I(row, "Id")).Sum(r => (int)decimal.Truncate(N(r, "TamamlananMiktar")));
                await MergeSerial(t, s, I(row, "OlusanSarfFisiId"), I(row, "TSSeriNoId"), Math.Clamp(index, 0, total - 1), total, ct, I(tree, "UretimSeriDavranimi") == 2);
            }
        // Logtxt is read again because the caller may have changed it in this transaction after
        // its snapshot was taken, as Complete does, and writing the snapshot's text back would
        // drop that line.
        var opRow = await Rows(t, "SELECT Logtxt FROM dbo.UrunAgacIsemirleriOperasyonlari WHERE Id=@id", ct, ("@id", I(op, "Id")));
        await Write(t, "UrunAgacIsemirleriOperasyonlari", "Id", I(op, "Id"), new Dictionary<string, object?> { ["Logtxt"] = S(opRow.Single(), "Logtxt") + "\nÜretimden Giriş Fişi Oluşturuldu (" + remaining + " adet, Fiş ID: " + voucher + ") | " + context.Name + " · Web App | " + Now.ToString("O") }, ct);
    }

    /// <summary>
    /// Marks an operation completed without a production entry, after
    /// OperationalWorkOrderRules.DemandCompletion accepts the order status and whether the
    /// operation was started, and then books any outstanding finished goods.
    /// </summary>
    internal async Task<object> Complete(int id, ProductionDocumentCommand input, CancellationToken ct)
    {
        Scope(input.Scope);
        await using var c = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await Rows(c, "SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", context.Company));
        var s = await Read(id, c, ct, null);
        // The id in the body must match the route id as well as the Version.
        if (s.Version != input.Version || input.Id != id) throw new CardRuleException("İş emri veya operasyon değişti. Yeniden açın.", 409);
        BrivoVel.Application.OperationalWorkOrderRules.DemandCompletion(
            I(s.Order.Header, "Durumu"),
            s.Operation.GetValueOrDefault("Baslandi") is true);
        await Write(c, "UrunAgacIsemirleriOperasyonlari", "Id", id, new Dictionary<string, object?> { ["Tamamlandi"] = true, ["TamamlanmaZamani"] = Now, ["Tamamlayan"] = context.Name + " · Web App", ["DurumYazi"] = "Üretim Tamamlandı.", ["Durum"] = 2, ["DurumDegistiren"] = context.Name + " · Web App", ["DurumDegismeZamani"] = Now, ["Logtxt"] = S(s.Operation, "Logtxt") + "\nÜretimi Tamamlandı | " + context.Name + " · Web App | " + Now.ToString("O") }, ct);
        // Receive gets the snapshot taken before the completion write and re-reads Logtxt itself
        // before appending to it.
        await Receive(c, s, Now, ct, true);
        await Audit(c, s, "Tamamla", ct);await c.CommitAsync(ct);return new{saved=true};
    }
    /// <summary>
    /// Lists or returns the images and documents attached to the tree operation that this
    /// work-order operation comes from.
    /// </summary>
    internal async Task<object> Files(int id,int? file,bool image,CancellationToken ct)
    {
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,c,ct,null);
        // Among tree operations with the same definition, the one with the same sequence number is
        // preferred, otherwise the first by sequence and id.
        var operations=await Rows(c,"SELECT Id,SiraNo FROM dbo.UrunAgacOperasyonlari WHERE [Agacıd]=@tree AND OperasyonId=@op ORDER BY SiraNo,Id",ct,("@tree",I(s.Order.Header,"UrunAgaciId")),("@op",I(s.Operation,"OperasyonId")));var row=operations.FirstOrDefault(r=>I(r,"SiraNo")==I(s.Operation,"SiraNo"))??operations.FirstOrDefault();
        // Without a matching tree operation the listing is empty, while a request for a specific
        // file is refused.
        if(row is null){await c.CommitAsync(ct);return file.HasValue?throw new ErpAccessDeniedException():(object)new{images=Array.Empty<object>(),documents=Array.Empty<object>(),groups=Array.Empty<object>()}; }
        var attachments=new ErpCardAttachments(connection,c,timeout,new ErpCardAttachmentSchema("UrunAgaciOperasyonResimleri","UrunAgaciOperasyonDokumanBelge","UrunAgacOperasyonId",false,false,"operasyon-resim"));
        if(file.HasValue)
        {
            var (bytes,name)=await attachments.Read(I(row,"Id"),file.Value,image,ct);
            var mime=image?ErpCardAttachments.ImageMime(bytes):"application/octet-stream";
            await c.CommitAsync(ct);
            // Files are returned with range processing on; an image whose type ImageMime
            // recognises is sent without a download name, everything else with its stored name.
            return Results.File(bytes,mime,image&&mime!="application/octet-stream"?null:name,true);
        }
        var (images,documents)=await attachments.Metadata(I(row,"Id"),ct);
        await c.CommitAsync(ct);
        return new{images,documents,groups=images.Select(r=>S(r,"GrupAdi")).Distinct()};
    }
    /// <summary>
    /// Lists the order's consumption, receipt and waste lines (types 25, 26 and 27) whose voucher
    /// is not hidden. Lines outside the user's scope, or whose material is, are left out rather
    /// than failing the call.
    /// </summary>
    internal async Task<object> Movements(int id,CancellationToken ct)
    {
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,c,ct,null);var items=new List<Dictionary<string,object?>>();foreach(var row in await Rows(c,"SELECT d.* FROM dbo.BelgeDetaylari d JOIN dbo.MalzemeFisleri f ON f.Id=d.BelgeId AND f.Turu=d.Turu WHERE d.UrunAgaciIsEmriId=@order AND d.Turu IN(25,26,27) AND d.SirketKodu=@c AND f.SirketKodu=@c AND ISNULL(f.GizliBelge,0)=0 ORDER BY d.Tarih,d.ID",ct,("@order",I(s.Order.Header,"Id")),("@c",context.Company)))if(Allowed(row)){Dictionary<string,object?> material;try{material=await Reference("Malzemeler","MalzemeId",I(row,"MalzemeId"),c,ct);}catch(ErpAccessDeniedException){continue;}var item=new Dictionary<string,object?>{["ID"]=row.GetValueOrDefault("ID"),["BelgeId"]=row.GetValueOrDefault("BelgeId"),["Tarih"]=row.GetValueOrDefault("Tarih"),["No"]=row.GetValueOrDefault("No"),["Turu"]=row.GetValueOrDefault("Turu"),["GirisCikisKodu"]=row.GetValueOrDefault("GirisCikisKodu"),["Miktar"]=row.GetValueOrDefault("Miktar"),["AnaMiktari"]=row.GetValueOrDefault("AnaMiktari"),["Brm"]=row.GetValueOrDefault("Brm"),["AmbarKodu"]=row.GetValueOrDefault("AmbarKodu"),["Aciklama"]=row.GetValueOrDefault("Aciklama"),["UrunAgaciOperasyonIsEmriId"]=row.GetValueOrDefault("UrunAgaciOperasyonIsEmriId"),["Kodu"]=S(material,"Kodu"),["Adi"]=S(material,"Adi")};items.Add(item);}
        await c.CommitAsync(ct);return new{items};
    }
        /// <summary>
        /// Uses the policy's display names for the three serial fields, defaulting to "Seri No",
        /// "Seri No 2" and "Seri No 3".
        /// </summary>
        internal static string[] SerialLabels(IReadOnlyDictionary<string, object?> policy) => new[] { "TeknikServisSeriNo1Adi", "TeknikServisSeriNo2Adi", "TeknikServisSeriNo3Adi" }.Select((key, index) => S(policy, key) is { Length: > 0 } value ? value : "Seri No" + (index == 0 ? "" : " " + (index + 1))).ToArray();
    /// <summary>
    /// Supplies the serial editor: the product's existing serial records with their versions for
    /// later edits, the customer of the linked sales order, and brand and model suggestions.
    /// </summary>
    internal async Task<object> SerialOptions(int id, CancellationToken ct)
    {
        await using var c = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var s = await Read(id, c, ct, null);
        var material = await Reference("Malzemeler", "MalzemeId", I(s.Order.Header, "MalzemeId"), c, ct);
        var customer = 0;
        var customerLabel = string.Empty;
        // The customer is taken only from a linked sales order; without one it stays 0 with an
        // empty label.
        if (I(s.Order.Header, "SiparisId") > 0)
        {
            var order = await Reference("Siparisler", "SiparisId", I(s.Order.Header, "SiparisId"), c, ct);
            customer = I(order, "CariId");
            if (customer > 0)
            {
                var company = await Reference("Cariler", "CariId", customer, c, ct);
                customerLabel = S(company, "Kodu") + " · " + S(company, "Adi");
            }
        }
        var items = new List<object>();
        foreach (var row in await Rows(c, "SELECT * FROM dbo.TeknikServisMalzemeler WITH(HOLDLOCK) WHERE SirketKodu=@c AND MalzemeId=@m ORDER BY Id", ct, ("@c", context.Company), ("@m", I(material, "MalzemeId"))))
            if (Allowed(row))
                items.Add(new
                {
                    id = I(row, "Id"),
                    version = SectoralDefinitionStore.Version(row),
                    serial = S(row, "SeriNo"),
                    serial2 = S(row, "SeriNo2"),
                    serial3 = S(row, "SeriNo3")
                });
        var labels = SerialLabels(context.Policy);
        // Suggestions come from every serial record in the company whose material passes Allowed,
        // not just this product's.
        var history = (await Rows(c, "SELECT s.Marka,s.Model,m.YetkiKodu,m.BolumKodu FROM dbo.TeknikServisMalzemeler s JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@c WHERE s.SirketKodu=@c", ct, ("@c", context.Company))).Where(Allowed).ToArray();
        await c.CommitAsync(ct);
        return new
        {
            scope = context.Scope,
            version = s.Version,
            serials = items,
            labels,
            brands = history.Select(r => S(r, "Marka")).Where(v => v.Length > 0).Distinct(),
            models = history.Select(r => S(r, "Model")).Where(v => v.Length > 0).Distinct(),
            material = I(material, "MalzemeId"),
            code = S(material, "Kodu"),
            name = S(material, "Adi"),
            customer,
            customerLabel
        };
    }

    /// <summary>
    /// Searches branches, materials or customers for the serial editor. The operation is read first
    /// only to apply its access checks. Results stop at 100 permitted rows.
    /// </summary>
    internal async Task<object> SerialLookup(
        int id,
        string kind,
        string search,
        int customer,
        CancellationToken ct)
    {
        await using var c = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.RepeatableRead,
            ct);
        await Read(id, c, ct, null);
        var result = new List<object>();

        if (kind == "branches")
        {
            // Branches are listed only for a given customer, which must itself be accessible;
            // without one the result is empty.
            if (customer > 0)
            {
                await Reference("Cariler", "CariId", customer, c, ct);

                foreach (var row in await Rows(
                    c,
                    "SELECT * FROM dbo.CariSube WHERE SirketKodu=@c AND CariId=@customer " +
                    "AND (@s='' OR Adi LIKE @like) ORDER BY CariSubeId",
                    ct,
                    ("@c", context.Company),
                    ("@customer", customer),
                    ("@s", search),
                    ("@like", "%" + search + "%")))
                {
                    if (Allowed(row))
                    {
                        result.Add(new
                        {
                            id = I(row, "CariSubeId"),
                            code = "",
                            name = S(row, "Adi")
                        });

                        if (result.Count == 100)
                            break;
                    }
                }
            }
        }
        else if (kind is "materials" or "customers")
        {
            var material = kind == "materials";
            var table = material ? "Malzemeler" : "Cariler";
            var pk = material ? "MalzemeId" : "CariId";
            // The table and key names come from two literals chosen by kind; materials of Turu 4
            // are excluded, and customers of hidden types are skipped in the loop.
            var rows = await Rows(
                c,
                $"SELECT * FROM dbo.[{table}] WHERE SirketKodu=@c " +
                "AND (@s='' OR Kodu LIKE @like OR Adi LIKE @like) " +
                $"{(material ? "AND ISNULL(Turu,0)<>4" : "")} " +
                $"ORDER BY Kodu,[{pk}]",
                ct,
                ("@c", context.Company),
                ("@s", search),
                ("@like", "%" + search + "%"));

            foreach (var row in rows)
            {
                if (Allowed(row))
                {
                    if (!material &&
                        context.Access.HiddenTypes.Contains((short)I(row, "Turu")))
                    {
                        continue;
                    }

                    result.Add(new
                    {
                        id = I(row, pk),
                        code = S(row, "Kodu"),
                        name = S(row, "Adi"),
                        unit = material ? S(row, "Brm1") : "",
                        g1 = material ? S(row, "Kategorikodu") : "",
                        g2 = material ? S(row, "AltKategorikodu") : "",
                        brand = material ? S(row, "Marka") : ""
                    });

                    if (result.Count == 100)
                        break;
                }
            }
        }
        else
        {
            throw new ArgumentException("Seçim türü geçersiz.");
        }

        await c.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Creates or edits serial records for the order's product in one transaction: "new" adds draft
    /// serials linked to this work order, "batch" adds serials for materials looked up by code, and
    /// "edit" renames existing ones.
    /// </summary>
    internal async Task<object> Serials(int id,OperationalSerialWrite input,CancellationToken ct)
    {
        Scope(input.Scope);
        if (input.Rows is not {Length:>0 and <=10000} || input.Mode is not ("new" or "batch" or "edit"))
            throw new ArgumentException("Seri satırlarını kontrol edin.");
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        await Rows(c,"SELECT Id FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@c",ct,("@id",id),("@c",context.Company));
        var s=await Read(id,c,ct,null);if(s.Version!=input.Version)throw new CardRuleException("İş emri veya operasyon değişti. Yeniden açın.",409);
        // Creating serials needs a started order; editing does not.
        if(input.Mode!="edit")BrivoVel.Application.OperationalWorkOrderRules.DemandStarted(I(s.Order.Header,"Durumu"));
        var errors=new List<string>();var saved=new List<int>();var seen=new HashSet<int>();
        foreach(var row in input.Rows)
        {
            if(input.Mode=="edit")
            {
                // In edit mode each serial may appear once; it must belong to the product's
                // material and still have the version the client loaded, and only the three
                // trimmed serial fields are written.
                if(!seen.Add(row.Id))throw new ArgumentException("Seri satırı yineleniyor.");
                var existing=await Reference("TeknikServisMalzemeler","Id",row.Id,c,ct);
                if(I(existing,"MalzemeId")!=I(s.Order.Header,"MalzemeId"))throw new ErpAccessDeniedException();
                if(SectoralDefinitionStore.Version(existing)!=row.Version)throw new CardRuleException("Seri başka oturumda değişti. Yeniden açın.",409);
                await Write(c,"TeknikServisMalzemeler","Id",row.Id,new Dictionary<string,object?>{["SeriNo"]=row.Serial.Trim(),["SeriNo2"]=row.Serial2.Trim(),["SeriNo3"]=row.Serial3.Trim()},ct);
                saved.Add(row.Id);continue;
            }
            // In batch mode a row with an empty code or serial is skipped silently; a code with no
            // permitted material is collected into errors, and the other rows continue.
            int mid=row.Material;var serial=input.Mode=="batch"?row.Serial.Trim():row.Serial;if(input.Mode=="batch"){if(row.Code.Trim().Length==0||serial.Length==0)continue;var candidate=(await Rows(c,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@c AND Kodu=@code AND ISNULL(Turu,0)<>4 ORDER BY MalzemeId",ct,("@c",context.Company),("@code",row.Code.Trim()))).FirstOrDefault();if(candidate is null||!Allowed(candidate)){errors.Add(row.Code+" - "+serial+": Malzeme bulunamadı veya erişilemiyor.");continue;}mid=I(candidate,"MalzemeId");}
            if(serial.Length==0)throw new ArgumentException("Seri numarası girilmemiş.");
            var material=await Reference("Malzemeler","MalzemeId",mid,c,ct);
            if(I(material,"Turu")==4)throw new ArgumentException("Bu malzeme türü seçilemez.");
            if(row.Customer>0)await Reference("Cariler","CariId",row.Customer,c,ct);
            if(row.Branch>0){var branch=await Reference("CariSube","CariSubeId",row.Branch,c,ct);if(I(branch,"CariId")!=row.Customer)throw new ErpAccessDeniedException();}
            // Each candidate is checked against existing serials of the same material and serial
            // number, together with its stock balance from the serial movement rows.
            var duplicates=await Rows(c,"SELECT s.Id,COALESCE((SELECT SUM(CONVERT(decimal(28,8),b.GirisCikisKodu)) FROM dbo.BelgeDetaySeriler b JOIN dbo.BelgeDetaylari d ON d.ID=b.BelgeDetayId AND d.SirketKodu=@c WHERE b.MalzemeSeriId=s.Id AND b.SirketKodu=@c AND b.GirisCikisKodu<>0 AND d.GirisCikisKodu<>0),0) Balance FROM dbo.TeknikServisMalzemeler s WITH(UPDLOCK,HOLDLOCK) WHERE s.SirketKodu=@c AND s.MalzemeId=@m AND s.SeriNo=@serial",ct,("@c",context.Company),("@m",mid),("@serial",serial));
            // Batch refuses any existing serial with that number and keeps going; "new" refuses
            // only one still in stock, and fails the whole call.
            if(input.Mode=="batch"?duplicates.Count>0:duplicates.Any(r=>N(r,"Balance")>0)){if(input.Mode=="batch")errors.Add(row.Code+" - "+serial+": Bu seri numarası mevcut.");else throw new CardRuleException("İlgili malzeme için bu seri numarası stokta mevcut.",409);continue;}
            // Batch rows use the serial as the code, the material's name as the name, are always
            // active, and are trimmed; "new" rows keep the submitted text and link the serial to
            // this work order.
            var values=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["MalzemeId"]=mid,["Kodu"]=input.Mode=="batch"?row.Serial:row.Code,["Adi"]=input.Mode=="batch"?S(material,"Adi"):row.Name,["SeriNo"]=serial,["SeriNo2"]=input.Mode=="batch"?row.Serial2.Trim():row.Serial2,["SeriNo3"]=input.Mode=="batch"?row.Serial3.Trim():row.Serial3,["Aciklama"]=input.Mode=="batch"?row.Description.Trim():row.Description,["Aktif"]=input.Mode=="batch"||row.Active,["CariId"]=row.Customer,["ServisTakipDurumuAciklama"]="Taslak Hızlı",["IsEmriId"]=input.Mode=="new"?I(s.Order.Header,"Id"):0};
            // "new" rows are saved as drafts with branch, brand, model, year and trace, which List
            // counts per work order; batch rows get status 0 instead.
            if(input.Mode=="new"){values["Taslak"]=true;values["CariSubeId"]=row.Branch;values["Marka"]=row.Brand;values["Model"]=row.Model;values["ModelYili"]=row.Year;values["ProducTrace"]=row.Trace;}else{values["Durumu"]=0;values["ServisTakipDurumu"]=0;}
            saved.Add(await Write(c,"TeknikServisMalzemeler","Id",0,values,ct));
        }
        // When nothing was saved the call fails with the collected errors, so skipped rows alone
        // never count as success.
        if(saved.Count==0)throw new CardRuleException(errors.Count>0?string.Join("\n",errors):"Kaydedilecek seri satırı bulunmuyor.",409);
        await Audit(c,s,"Seri · "+input.Mode,ct);await c.CommitAsync(ct);return new{saved=true,ids=saved,errors};
    }
    /// <summary>
    /// Deletes an inactive serial of the order's product that no movement, service or order line
    /// refers to.
    /// </summary>
    internal async Task<object> DeleteSerial(int id,int serial,ProductionDocumentCommand input,CancellationToken ct)
    {
        Scope(input.Scope);if(!input.Confirmed)throw new ArgumentException("Seri silme onayı gerekiyor.");
        await using var c=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var s=await Read(id,c,ct,null);
        var row=await Reference("TeknikServisMalzemeler","Id",serial,c,ct);if(I(row,"MalzemeId")!=I(s.Order.Header,"MalzemeId"))throw new ErpAccessDeniedException();
        if(SectoralDefinitionStore.Version(row)!=input.Version)throw new CardRuleException("Seri değişti. Yeniden açın.",409);
        if(row.GetValueOrDefault("Aktif") is true)throw new CardRuleException("Teknik servis malzemesi aktif, silinemez.",409);
        // References are counted across serial movement rows, service forms, service items,
        // document lines and order lines under update locks, so none can be added before this
        // transaction ends; any count above 0 blocks the delete.
        var count=I((await Rows(c,"SELECT (SELECT COUNT(*) FROM dbo.BelgeDetaySeriler b WITH(UPDLOCK,HOLDLOCK) WHERE b.MalzemeSeriId=@id AND (ISNULL(b.GirisCikisKodu,0)=0 OR EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d WHERE d.ID=b.BelgeDetayId)))+(SELECT COUNT(*) FROM dbo.TeknikServisFisi WITH(UPDLOCK,HOLDLOCK) WHERE BakimTsMalzemeId=@id)+(SELECT COUNT(*) FROM dbo.TeknikServisFisiBakimaTabiMalzemeler WITH(UPDLOCK,HOLDLOCK) WHERE TeknikServisMalzemeId=@id)+(SELECT COUNT(*) FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE TeknikServisMalzemeId=@id)+(SELECT COUNT(*) FROM dbo.SiparisDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE TeknikServisMalzemeId=@id) n",ct,("@id",serial))).Single(),"n");if(count>0)throw new CardRuleException("Teknik servis malzemesi hareket görmüş, silinemez.",409);
        await Exec(c,"DELETE dbo.TeknikServisMalzemeler WHERE Id=@id AND SirketKodu=@c",ct,("@id",serial),("@c",context.Company));
        // The log entry is keyed by the serial id and marked as deleted.
        await ErpBusinessLog.Write(connection,c,timeout,context.Company,context.UserId,context.Name,9,1,serial,"Operasyonel İş Emri · Seri Sil",false,ct,true,null,ErpBusinessLog.Card(S(row,"Kodu"),S(row,"Adi"),S(row,"Aciklama")));await c.CommitAsync(ct);return new{deleted=true};
    }
    /// <summary>
    /// Version is derived from the whole snapshot, operation and order together, so a change to
    /// either makes a client's stored version stale and its next write ends with 409.
    /// </summary>
    internal sealed record Snapshot(Dictionary<string,object?> Operation,TreeWorkOrderStore.Snapshot Order){internal string Version=>SectoralDefinitionStore.Version(this);}
}
