/*
 * Previews and executes Pelbetra imports of customers, products, invoices and collections against
 * the ERP tables, each step inside a serializable transaction. Preview resolves every ERP match
 * through State under update and range locks, seals the document, options, resolved state, scope,
 * batch and a two-hour expiry into a protected ticket, and returns a display object. Execute
 * unseals the ticket, checks scope and expiry, and resolves State again in a new transaction. It
 * returns early if the record now exists, otherwise requires the fresh state to hash-match the
 * snapshot before writing. The chosen save path is followed by a business log entry, the
 * reauthorize callback and the commit, in that order.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

// Keeps Pelbetra approval and writes in one transaction. The browser keeps only an opaque
// protected ticket, so a listing cannot be executed after a change.
sealed class PelbetraStore(SqlConnection db, BankContext context, int timeout, IDataProtector protector)
{
    /// <summary>
    /// Binds a ticket to user id, company id and company code; Execute rejects a ticket whose
    /// stored scope differs from the current context.
    /// </summary>
    internal string Scope => $"{context.UserId}:{context.CompanyId}:{context.Company}";
    /// <summary>
    /// A missing row or key yields an empty string, and invariant formatting keeps numeric values
    /// the same text whatever the server culture.
    /// </summary>
    internal static string S(Dictionary<string, object>? row, string key) => Convert.ToString(row?.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// A missing row or key yields 0, so callers casting to int, such as (int)N(branch, "CariId"),
    /// get 0 rather than an exception.
    /// </summary>
    static decimal N(Dictionary<string, object>? row, string key) => row?.GetValueOrDefault(key) is null ? 0 : Convert.ToDecimal(row[key]);
    /// <summary>
    /// Hashes the JSON serialization of a value; Verify compares the round-tripped snapshot state
    /// with a fresh one, so any serialized column difference in any resolved row counts as a
    /// change.
    /// </summary>
    static string Hash(object value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));

    Task<List<Dictionary<string, object>>> Rows(string sql, SqlTransaction? tx, CancellationToken ct, params (string, object)[] args) => SqlRowReader.Read(db, tx, sql, timeout, ct, args);
    /// <summary>
    /// An empty department or authorization code never restricts; a non-empty one must be in the
    /// allowed set. The hidden customer type check applies only when customer is true, and a null
    /// row passes because there is nothing to check.
    /// </summary>
    void Demand(Dictionary<string, object>? row, bool customer = false)
    {
        if (row is null || context.Access.Unrestricted) return;
        if ((S(row, "BolumKodu") != "" && !context.Access.Departments.Contains(S(row, "BolumKodu")))
            || (S(row, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(row, "YetkiKodu")))
            || customer && context.Access.HiddenTypes.Contains((short)N(row, "Turu"))) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Zero rows gives null; more than one row means the mapping is ambiguous and stops the import
    /// instead of picking one.
    /// </summary>
    async Task<Dictionary<string, object>?> One(string sql, SqlTransaction? tx, CancellationToken ct, params (string key, object value)[] args)
    {
        var rows = await Rows(sql, tx, ct, args);
        if (rows.Count > 1) throw new CardRuleException("Pelbetra eşlemesi birden fazla ERP kaydıyla eşleşiyor.");
        return rows.SingleOrDefault();
    }
    /// <summary>
    /// A blank code returns null without querying. Callers pass only literal table and field names.
    /// UPDLOCK with HOLDLOCK keeps the matched row, or the empty range, locked until the
    /// transaction ends, so the match cannot change between lookup and write.
    /// </summary>
    async Task<Dictionary<string, object>?> Code(string table, string field, string code, SqlTransaction? tx, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var row = await One($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code", tx, ct,
            ("@company", context.Company), ("@code", code.Trim()));
        Demand(row, table == "Cariler");
        return row;
    }
    /// <summary>
    /// Non-blank barcodes are tried in order, then the material code, then the manufacturer code;
    /// the label returned names the step that matched, or "Bulunamadı" when none did.
    /// </summary>
    async Task<(Dictionary<string, object>? Row, string Match)> Material(string code, IEnumerable<string> barcodes, SqlTransaction? tx, CancellationToken ct)
    {
        foreach (var barcode in barcodes.Where(b => !string.IsNullOrWhiteSpace(b)))
        {
            // Barcode rows are ranked by Oncelik, with null treated as 1, then by ID; TOP(1) means
            // One never sees duplicates here.
            var row = await One("SELECT TOP(1) m.* FROM dbo.MalzemeBarkodlari b WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) ON m.MalzemeId=b.MalzemeId AND m.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.Barkod=@barcode ORDER BY ISNULL(b.Oncelik,1),b.ID", tx, ct, ("@company", context.Company), ("@barcode", barcode));
            Demand(row);
            // An access-denied barcode hit throws rather than falling through to the e-commerce
            // barcode column.
            row ??= await Code("Malzemeler", "EticaretBarkod1", barcode, tx, ct);
            if (row is not null) return (row, "Barkod");
        }
        var product = await Code("Malzemeler", "Kodu", code, tx, ct); if (product is not null) return (product, "Malzeme kodu");
        product = await Code("Malzemeler", "UreticiKodu", code, tx, ct);
        return (product, product is null ? "Bulunamadı" : "Üretici kodu");
    }
    /// <summary>
    /// Mode 6 skips customer and salesperson lookups entirely. The result feeds both Preview, where
    /// it is sealed into the ticket, and Execute, where it is compared, so every lookup must be
    /// deterministic for unchanged data.
    /// </summary>
    internal async Task<PelbetraState> State(PelbetraDocument d, PelbetraOptions o, SqlTransaction? tx, CancellationToken ct)
    {
        Dictionary<string, object>? customer = null, branch = null, sales = null, warehouse = null, project = null, existing = null;
        Dictionary<string, object>? product = null, account = null; var materials = new List<Dictionary<string, object>?>(); var match = "";
        if (d.Mode != 6)
        {
            customer = await Code("Cariler", "Kodu", PelbetraImport.CustomerCode(d.CustomerCode, o.Prefix), tx, ct);
            // In mode 2 the customer itself is what gets imported, so the branch fallback is used
            // only for other modes.
            if (customer is null && d.Mode != 2)
            {
                branch = await Code("CariSube", "Kodu", PelbetraImport.CustomerCode(d.CustomerCode, o.Prefix), tx, ct);
                // A matched branch is replaced by its parent customer, which gets the customer
                // access check including hidden types.
                if (branch is not null) { customer = await One("SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id", tx, ct, ("@company", context.Company), ("@id", (int)N(branch, "CariId"))); Demand(customer, true); }
            }
            // A blank or unknown salesperson code from the document falls back to the option's
            // default salesperson.
            sales = await Code("Plasiyer", "Kodu", d.Invoice?.PlasiyerKodu ?? d.Collection?.PlasiyerKodu ?? o.Salesperson, tx, ct) ?? await Code("Plasiyer", "Kodu", o.Salesperson, tx, ct);
        }
        if (d.Invoice is { } f)
        {
            // The warehouse is tried by integration code, then warehouse code, then the configured
            // default depot.
            warehouse = await Code("MalzemeAmbarlari", "EntegrasyonKodu", f.DepoKodu, tx, ct) ?? await Code("MalzemeAmbarlari", "AmbarKodu", f.DepoKodu, tx, ct) ?? await Code("MalzemeAmbarlari", "AmbarKodu", o.Depot, tx, ct);
            project = await Code("ProjeKodlari", "Kodu", o.Project, tx, ct);
            // Materials stays index-aligned with Kalemler, holding null for an unmatched line;
            // Execute reads it by the same index.
            foreach (var line in f.Kalemler) { var found = await Material(line.MalzemeKodu, [line.Barkod], tx, ct); materials.Add(found.Row); }
            // Document type is 8 for mode 0 and 3 otherwise, matching what Execute saves. A
            // reference match is preferred, and blank document or number values are ignored
            // through the N'' guards.
            existing = await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND (BelgeNo=@reference OR (@doc<>N'' AND (No=@doc OR BelgeNo=@doc)) OR (@number<>N'' AND (No=@number OR BelgeNo=@number))) ORDER BY CASE WHEN BelgeNo=@reference THEN 0 ELSE 1 END,BelgeId", tx, ct, ("@company", context.Company), ("@type", d.Mode == 0 ? 8 : 3), ("@reference", d.Reference), ("@doc", f.BelgeNo.Trim()), ("@number", f.Numara.Trim()));
            // The existing invoice's customer must exist and pass the customer access check; a
            // missing customer is treated as denial.
            Demand(existing); if (existing is not null) Demand(await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id", tx, ct, ("@company", context.Company), ("@id", (int)N(existing, "CariId"))) ?? throw new ErpAccessDeniedException(), true);
        }
        else if (d.Collection is { } c)
        {
            existing = await One("SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND " +
                MobileCollectionCompany.Predicate("f", "@company", "dbo."), tx, ct, ("@company", context.Company), ("@reference", d.Reference));
            // Reading SirketKodu through JSON yields NULL whether the column is null, empty or
            // absent. Any same-reference slip without a company whose customer code belongs to
            // another company makes ownership undecidable, so it stops.
            var ambiguous = await Rows("SELECT f.ID FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference " +
                "AND NULLIF(JSON_VALUE((SELECT f.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu'),N'') IS NULL " +
                "AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.Kodu=f.CARIKOD AND ISNULL(c.SirketKodu,N'')<>@company)", tx, ct, ("@company", context.Company), ("@reference", d.Reference));
            if (ambiguous.Count > 0) throw new CardRuleException("Eski Pelbetra tahsilatının şirketi kesinleştirilemiyor.");
            // An existing slip whose customer cannot be found in this company is treated as access
            // denied.
            if (existing is not null) _ = await Code("Cariler", "Kodu", S(existing, "CARIKOD"), tx, ct) ?? throw new ErpAccessDeniedException();
            // Card collections look up a POS in VisaPoslar; others look up a cash box. For cheque
            // or note types AccountCode returns an empty string, so Code returns null.
            account = await Code(c.Tur == PelbetraTahsilatTur.Kart ? "VisaPoslar" : "KasaKartlari", c.Tur == PelbetraTahsilatTur.Kart ? "Kodu" : "KasaKodu", AccountCode(c, o, sales), tx, ct);
        }
        else if (d.Mode == 2) existing = customer;
        else if (d.Product is { } p) { var found = await Material(p.Kodu, p.Barkodlar, tx, ct); (product, match) = found; existing = product; }
        return new(customer, branch, sales, warehouse, project, existing, product, materials, match, account);
    }
    /// <summary>
    /// The serializable transaction only gives a consistent, locked read; nothing is written, and
    /// it commits after the ticket is built from the same state that is displayed.
    /// </summary>
    internal async Task<object> Preview(PelbetraDocument d, PelbetraOptions o, string batch, CancellationToken ct)
    {
        await using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var state = await State(d, o, tx, ct);
        var ticket = Protect(d, o, state, batch);
        await tx.CommitAsync(ct);
        // Source code and name come from the product in mode 6 and from the customer otherwise.
        var row = d.Mode == 6 ? state.Product : state.Customer;
        return new { id = d.Id, number = d.Number,
            docNumber = d.Invoice?.BelgeNo ?? "", collectionNumber = d.Collection?.MakbuzNo ?? "", date = d.Invoice?.Tarih ?? d.Collection?.Tarih, dueDate = d.Invoice?.VadeTarihi ?? d.Collection?.VadeTarihi,
            erpCode = d.Mode == 6 ? d.Product?.Kodu : PelbetraImport.CustomerCode(d.CustomerCode, o.Prefix), erpName = d.Mode switch { 6 => d.Product?.Adi, 2 => d.Customer?.Unvan, _ => !string.IsNullOrWhiteSpace(d.Collection?.CariAdi) ? d.Collection.CariAdi : S(state.Customer, "Adi") },
            sourceCode = S(row, "Kodu"), sourceName = S(row, "Adi"), salespersonCode = d.Invoice?.PlasiyerKodu ?? d.Collection?.PlasiyerKodu ?? "", salespersonName = S(state.Sales, "Adi"), amount = d.Invoice?.NetTutar ?? d.Collection?.Tutar ?? d.Product?.Kdv ?? 0, erpTotal = N(state.Existing, d.Collection is null ? "GenelToplam" : "TOPLAM"), alreadyRecorded = state.Existing is not null,
            recordedStatus = state.Existing is null ? "Kayıt edilecek" : "ERP’de kayıtlı",
            materialMatch = d.Invoice is not null ? $"{state.Materials.Count(m => m is not null)} eşleşti · {state.Materials.Count(m => m is null)} bulunamadı" : state.Match,
            note = d.Invoice is not null ? "Pelbetra " + d.Invoice.Numara : d.Collection?.Aciklama ?? "", paymentCode = d.Invoice?.OdemeKodu ?? "", warehouseCode = d.Invoice?.DepoKodu ?? "",
            taxNumber = d.Customer?.VergiNo ?? "", taxOffice = d.Customer?.VergiDaire ?? "", address = d.Customer?.Adres ?? "", barcode = d.Product?.Barkod ?? "",
            type = d.Collection?.Tur.ToString() ?? PelbetraImport.Modes[d.Mode], lines = (object?)d.Invoice?.Kalemler ?? d.Product?.Birimler ?? (d.Customer is null ? (object?)(d.Collection is { } c ? new[] { c } : null) : new[] { d.Customer }),
            ticket };
    }
    /// <summary>
    /// Demand checks the values about to be written. Customer and material cards go through the
    /// imported-card store and are then re-read and logged. Other tables are schema-validated and
    /// written directly.
    /// </summary>
    async Task<int> Insert(string table, string key, Dictionary<string, object> values, SqlTransaction tx, string batch, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(db, tx, table, timeout, ct); Demand(values, table == "Cariler");
        var id = table is "Cariler" or "Malzemeler"
            ? await ErpImportedCardStore.Insert(db, tx, table, key, values, context.Company, context.UserId, context.UserName, timeout, ct, (int)N(values, "Turu"))
            : await Write();
        if (table is "Cariler" or "Malzemeler")
        {
            // Single throws if the inserted key cannot be read back inside the transaction.
            var row = (await Rows($"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id", tx, ct, ("@id", id))).Single();
            // The marker "PelbetraBatch:{batch}:{table}:{version}" in the details is what Verify
            // searches for to recognise a customer created by an earlier attempt.
            await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName, table == "Cariler" ? 2 : 1, 0, id, "Pelbetra kart açıldı", true, ct, false, null, ErpBusinessLog.Card(S(row, "Kodu"), S(row, "Adi")) + " PelbetraBatch:" + batch + ":" + table + ":" + CardRecordValues.Version(row));
        }
        return id; async Task<int> Write() { SqlRecordSchema.Validate(schema, values, true); return await SqlRecordWriter.Write(db, tx, table, key, 0, values, timeout, ct); }
    }
    string Protect(PelbetraDocument document, PelbetraOptions options, PelbetraState state, string batch)
    {
        // The expiry is Unix seconds two hours ahead; a ticket made at 10:00 UTC is refused after
        // 12:00 UTC.
        var snapshot = new PelbetraSnapshot(document, options, state, Scope, batch, DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds());
        return protector.Protect(JsonSerializer.Serialize(snapshot));
    }
    async Task Verify(PelbetraSnapshot snapshot, PelbetraState state, SqlTransaction tx, CancellationToken ct)
    {
        // Equal hashes mean nothing changed since the listing, which is the usual path.
        if (Hash(snapshot.State) == Hash(state)) return;
        // A previous unacknowledged attempt may have committed the new customer before the
        // response failed. Only an exact customer-created log can roll this one historical
        // effect back; every other correspondence change remains a hard stale conflict.
        var restored = state;
        if (snapshot.State.Customer is null && state.Customer is not null && snapshot.Document.Invoice is not null)
        {
            // Must stay in step with the marker written in Insert:
            // "PelbetraBatch:{batch}:Cariler:{version}".
            var marker = "PelbetraBatch:" + snapshot.Batch + ":Cariler:" + CardRecordValues.Version(state.Customer);
            // The query must match this user, company and customer id, the exact header text and
            // the marker built from the customer's current version. A customer edited after
            // creation therefore no longer matches.
            var matches = await Rows("SELECT TOP(1) ID FROM dbo.Log WITH(HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND KayitId=@id AND Header=N'Web App · Pelbetra kart açıldı' AND CHARINDEX(@marker,Details)>0", tx, ct, ("@company", context.Company), ("@user", context.UserId), ("@id", (int)N(state.Customer, "CariId")), ("@marker", marker));
            // TOP(1) limits the count to 0 or 1; only a found log entry lets the new customer be
            // ignored for comparison.
            if (matches.Count == 1) restored = state with { Customer = null };
        }
        if (Hash(snapshot.State) != Hash(restored)) throw new CardRuleException("Pelbetra kaydı, seçenekler veya ERP eşlemeleri değişti. Yeniden listeleyin.");
    }
    internal async Task<object> Execute(PelbetraExecute input, InvoiceEditorService invoices, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        PelbetraSnapshot? snapshot;
        // A tampered, foreign-key, malformed or null ticket all map to one request to reopen the
        // listing.
        try { snapshot = JsonSerializer.Deserialize<PelbetraSnapshot>(protector.Unprotect(input.Ticket)); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException or ArgumentNullException) { throw new CardRuleException("Pelbetra listesini yeniden açın."); }
        if (snapshot is null || snapshot.Scope != Scope || snapshot.Expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new CardRuleException("Pelbetra listesi geçersiz veya süresi dolmuş.");
        var document = snapshot.Document; var options = snapshot.Options;
        await using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var state = await State(document, options, tx, ct);
        // This check runs before Verify, so re-executing a ticket whose record already exists
        // reports success instead of a stale conflict.
        if (state.Existing is not null) return new { ok = true, already = true, message = document.Number + " · Zaten kayıtlı; tekrar aktarılmadı." };
        await Verify(snapshot, state, tx, ct);
        int id;
        // Dispatch order is product, then customer mode, then collection; anything else is treated
        // as an invoice.
        if (document.Product is { } product) id = await SaveProduct(product, tx, snapshot.Batch, ct);
        else if (document.Mode == 2) id = await SaveCustomer(document.Customer!, options, (int)N(state.Sales, "PlasiyerId"), tx, snapshot.Batch, ct);
        else if (document.Collection is { } collection) id = await SaveCollection(document, options, state, tx, ct);
        else
        {
            var invoice = document.Invoice!; if (invoice.Kalemler.Count == 0) throw new ArgumentException("Fatura kalemleri bulunamadı.");
            if (state.Sales is null) throw new CardRuleException("Satış Tems(Plasiyer) bulunamadı.");
            if (state.Warehouse is null) throw new CardRuleException("Ambar bulunamadı. Ön tanımlı ambar girin.");
            // A project is required only when the options name one.
            if (options.Project != "" && state.Project is null) throw new CardRuleException("Proje kodu bulunamadı.");
            var customerId = (int)N(state.Customer, "CariId");
            // CariId 0 means State found no customer. One is created only when the options allow
            // it, from the document's customer or a stub built from the invoice customer code.
            if (customerId == 0)
            {
                if (!options.CreateCustomers) throw new CardRuleException("Cari bulunamadı.");
                customerId = await SaveCustomer(document.Customer ?? new PelbetraCariSatir { LogoKodu = invoice.CariKodu, Unvan = invoice.CariKodu }, options, (int)N(state.Sales, "PlasiyerId"), tx, snapshot.Batch, ct);
            }
            var lines = new List<InvoiceLineInput>();
            for (var i = 0; i < invoice.Kalemler.Count; i++)
            {
                // The same index i selects the material State resolved for this line; any
                // unmatched line aborts the whole invoice.
                var line = invoice.Kalemler[i]; var material = state.Materials[i] ?? throw new CardRuleException("Malzeme bulunamadı: " + line.MalzemeKodu + " / " + line.Barkod);
                var unit = PelbetraImport.Unit(material, line.Birim);
                // The line discount goes in the first of six discount slots; the rest stay 0.
                lines.Add(new(0, (int)N(material, "MalzemeId"), unit.Name, line.Miktar, line.Fiyat, line.KdvOrani, [PelbetraImport.Discount(line), 0, 0, 0, 0, 0], S(material, "Adi"),
                    unit.Sequence, unit.Factor, null, null, null, 0, null, null, null, null, 0));
            }
            // Missing confirmations default to all false, so the invoice service's warnings are
            // not pre-approved.
            var confirmations = options.Confirmations ?? new(false, false, false, false, false);
            var edit = new InvoiceEditInput("sales", 0, "", document.Mode == 0 ? 8 : 3, invoice.BelgeNo, invoice.Tarih, customerId, options.Department, (int)N(state.Warehouse, "ID"), (int)N(state.Sales, "PlasiyerId"), invoice.VadeTarihi, "Pelbetra aktarım " + invoice.Numara, "", document.Reference, document.Reference, "", 0m, false, lines.ToArray(),
                $"{context.UserId}:{context.CompanyId}", "manual", 0, confirmations.WithholdingBelowLimit, false, confirmations.BelowCost, null, confirmations.RiskLimit, null, confirmations.StockWarning, confirmations.ZeroPrice,
                null, null, null, null, null, (int)N(state.Branch, "CariSubeId"), null, null, true, null, null, null, null);
            // Every line is stocked from the single resolved warehouse, one id per line.
            id = (await invoices.SaveIntegrationInvoice(edit, db, tx, "98-014-13", ct, [.. Enumerable.Repeat((int)N(state.Warehouse, "ID"), lines.Count)])).id;
        }
        // The log entry type is 1 for products, 2 for customers, 15 for collections and 3 for
        // invoices.
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName, document.Mode == 6 ? 1 : document.Mode == 2 ? 2 : document.Collection is not null ? 15 : 3, 0, id, "Pelbetra aktarımı", true, ct, false, null, document.Number);
        // Reauthorize runs before the commit; if it throws, the transaction is disposed without
        // committing and the writes roll back. A card collection with no POS code still saves, but
        // gets a warning.
        await reauthorize(ct); await tx.CommitAsync(ct); return new { ok = true, id, message = document.Number + " · Aktarıldı." + (document.Collection is { Tur: PelbetraTahsilatTur.Kart } && AccountCode(document.Collection, options, state.Sales!) == "" ? " POS kodu boş; tahsilat havuzunda POS seçilmelidir." : "") };
    }
    async Task<int> SaveCustomer(PelbetraCariSatir c, PelbetraOptions o, int sales, SqlTransaction tx, string batch, CancellationToken ct)
    {
        // An 11-character tax number is stored as TckNo, anything else as VergiNo, and only a
        // 10-character one sets SirketTuru 1. For example, "12345678901" goes to TckNo with
        // SirketTuru 0.
        var code = PelbetraImport.CustomerCode(c.LogoKodu, o.Prefix); if (code == "") throw new ArgumentException("Cari kodu boş olamaz.");
        var taxNumber = c.VergiNo.Trim();
        return await Insert("Cariler", "CariId", new() { ["SirketKodu"] = context.Company, ["Kodu"] = code, ["Adi"] = string.IsNullOrWhiteSpace(c.Unvan) ? code : c.Unvan, ["Ilgili"] = "Pelbetra aktarım", ["Turu"] = 1, ["Aktif"] = true,
            ["Efatura"] = false, ["Adres"] = c.Adres, ["Il"] = c.Il, ["Ilce"] = c.Ilce, ["VergiDaire"] = c.VergiDaire, ["Ozelkod1"] = c.LogoKodu,
            ["PlasiyerId"] = sales, ["DevirId"] = 0, ["MuhasebeKodu"] = code, [taxNumber.Length == 11 ? "TckNo" : "VergiNo"] = taxNumber, ["SirketTuru"] = taxNumber.Length == 10 ? 1 : 0 }, tx, batch, ct);
    }
    async Task<int> SaveProduct(PelbetraUrun p, SqlTransaction tx, string batch, CancellationToken ct)
    {
        // The product code is reused as the manufacturer code and the single VAT rate serves both
        // sales and purchases.
        var row = new Dictionary<string, object> { ["SirketKodu"] = context.Company, ["Kodu"] = p.Kodu, ["Adi"] = string.IsNullOrWhiteSpace(p.Adi) ? p.Kodu : p.Adi,
            ["UreticiKodu"] = p.Kodu, ["Turu"] = 0, ["Aktif"] = true, ["Kdv"] = p.Kdv, ["AlisKdv"] = p.Kdv, ["Ozelkod1"] = "Pelbetra", ["AltKategorikodu"] = "", ["EticaretBarkod1"] = p.Barkod, ["DevirId"] = 0 };
        // Four unit slots are always filled; missing units get an empty code. Slots 2 to 4 take
        // Carpan from Conv2 and Bolen from Conv1, defaulting non-positive values to 1; for
        // example, Conv1 1 and Conv2 12 give Brm2Carpan 12 and Brm2Bolen 1.
        for (var i = 1; i <= 4; i++) { var unit = p.Birimler.ElementAtOrDefault(i - 1); row["Brm" + i] = unit?.BirimKodu.Trim() ?? string.Empty; foreach (var kind in new[] { "BrutKg", "NetKg", "Hacim" }) row["Brm" + i + kind] = 0m; if (i > 1) { row["Brm" + i + "Carpan"] = unit is null || unit.Conv2 <= 0 ? 1 : unit.Conv2; row["Brm" + i + "Bolen"] = unit is null || unit.Conv1 <= 0 ? 1 : unit.Conv1; } }
        var id = await Insert("Malzemeler", "MalzemeId", row, tx, batch, ct);
        // Barcodes are added only for the first four units, with BirimSira and Oncelik set to
        // position plus 1, which is the priority Material sorts by.
        for (var i = 0; i < Math.Min(4, p.Birimler.Count); i++) { var unit = p.Birimler[i]; if (string.IsNullOrWhiteSpace(unit.Barkod)) continue; await Insert("MalzemeBarkodlari", "ID", new() { ["SirketKodu"] = context.Company, ["MalzemeId"] = id, ["Barkod"] = unit.Barkod.Trim(), ["BirimSira"] = i + 1, ["Fiyat"] = 0m, ["Oncelik"] = i + 1 }, tx, batch, ct); }
        return id;
    }
    /// <summary>
    /// When the matching option is on and the salesperson has a non-blank default, that POS or cash
    /// box wins; otherwise the option's code is used. Types other than card and cash get an empty
    /// string.
    /// </summary>
    static string AccountCode(PelbetraTahsilat c, PelbetraOptions o, Dictionary<string, object> sales)
    {
        var result = c.Tur == PelbetraTahsilatTur.Kart ? (o.SalesPos && !string.IsNullOrWhiteSpace(S(sales, "OnTanimliPos")) ? S(sales, "OnTanimliPos") : o.Pos) :
                     c.Tur == PelbetraTahsilatTur.Nakit ? (o.SalesCash && !string.IsNullOrWhiteSpace(S(sales, "OnTanimliKasa")) ? S(sales, "OnTanimliKasa") : o.Cash) : "";
        return result.Trim();
    }
    /// <summary>
    /// Truncates to at most max characters; a 60-character value with max 50 keeps its first 50.
    /// </summary>
    static string Cut(string value, int max) => value.Length <= max ? value : value[..max];
    async Task<int> SaveCollection(PelbetraDocument d, PelbetraOptions o, PelbetraState s, SqlTransaction tx, CancellationToken ct)
    {
        // An unset date becomes today, and the date-lock check for four document types runs before
        // any validation or write.
        var c = d.Collection!; var date = c.Tarih == default ? DateTime.Today : c.Tarih.Date;
        foreach (var documentType in new[] { 15, 4, 6, 8 }) await ErpDocumentDateLock.Demand(db, tx, context.Company, documentType, date, "Pelbetra tahsilatı", timeout, ct);
        if (c.Tutar <= 0m) throw new ArgumentException("Tahsilat tutarı sıfır veya negatif; aktarılmadı.");
        if (s.Sales is null) throw new CardRuleException("Satış Tems(Plasiyer) bulunamadı.");
        if (s.Customer is null) throw new CardRuleException("Cari bulunamadı.");
        var account = AccountCode(c, o, s.Sales);
        // Cash requires a cash box code; card may proceed with an empty POS code, which Execute
        // reports.
        if (c.Tur == PelbetraTahsilatTur.Nakit && account == "") throw new CardRuleException("Kasa kodu boş. Ön tanımlı kasa girin.");
        // Any type that is not card, cash or note is labelled a cheque collection.
        var type = c.Tur == PelbetraTahsilatTur.Kart ? "Kredi Kartı Tahsilat" : c.Tur == PelbetraTahsilatTur.Nakit ? "Nakit Tahsilat" : c.Tur == PelbetraTahsilatTur.Senet ? "Senet Tahsilat" : "Çek Tahsilat";
        // Values are cut to the column widths; DigerReferansKodu carries the reference that State
        // uses to find an existing slip.
        var header = new Dictionary<string, object?>
        {
            ["SirketKodu"] = context.Company, ["TARIH"] = date, ["FISNO"] = Cut(c.Numara, 50), ["STKOD"] = Cut(S(s.Sales, "Kodu"), 50),
            ["CARIKOD"] = S(s.Customer, "Kodu"), ["TOPLAM"] = c.Tutar, ["ACIKLAMA"] = Cut(string.Join(" ", new[] { "Pelbetra", type, c.Aciklama, c.CariAdi }.Where(t => !string.IsNullOrWhiteSpace(t))), 499),
            ["AKTARIMZAMAN"] = DateTime.Now, ["MOBILKAYITZAMAN"] = DateTime.Now, ["SUBEKODU"] = 0, ["DURUMU"] = 1, ["MAKBUZNO"] = Cut(string.IsNullOrWhiteSpace(c.MakbuzNo) ? c.Numara : c.MakbuzNo, 49),
            ["KONUMLONG"] = 0m, ["CariZiyaretId"] = 0, ["DigerReferansKodu"] = d.Reference, ["PROJEKODU"] = o.Project
        };
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, "ST_TABLO_TAHSILATFIS", timeout, ct), header, true);
        // The header's new ID becomes FISID of the single detail row.
        var id = await SqlRecordWriter.Write(db, tx, "ST_TABLO_TAHSILATFIS", "ID", 0, header, timeout, ct);
        // An unset due date falls back to the slip date, and the Visa approval and POS fields are
        // filled only for card collections.
        var detail = new Dictionary<string, object?> { ["FISID"] = id, ["TUR"] = type, ["TURKOD"] = ((int)c.Tur).ToString(), ["VADE"] = c.VadeTarihi == default ? date : c.VadeTarihi, ["TUTAR"] = c.Tutar, ["ODEMEYER"] = "", ["BANKA"] = Cut(c.BankaAdi, 49), ["BANKAKOD"] = "", ["HESAPNO"] = Cut(account, 49), ["SERINO"] = Cut(c.MakbuzNo, 49), ["SENETNO"] = Cut(c.MakbuzNo, 49), ["NETSISFISNO"] = d.Reference, ["SENEDEIST"] = 0, ["VISAONAYKODU"] = c.Tur == PelbetraTahsilatTur.Kart ? Cut(c.MakbuzNo, 49) : "", ["VISAPOSKODU"] = c.Tur == PelbetraTahsilatTur.Kart ? Cut(account, 50) : "" };
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, tx, "ST_TABLO_TAHSILATDETAY", timeout, ct), detail, true);
        await SqlRecordWriter.Write(db, tx, "ST_TABLO_TAHSILATDETAY", "ID", 0, detail, timeout, ct);
        return id;
    }
}
