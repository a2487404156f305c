/*
 * Imports Torlanor Syrato documents into ERP tables for the caller's company. Each document is
 * either an invoice or a collection. State resolves the customer, project, salesperson, warehouse,
 * payment type, materials and any record already imported, all inside a serializable transaction
 * with update and range locks. Preview hashes that state together with the document, options and
 * access rights, and returns a protected token that expires after two hours. Execute rebuilds the
 * state and checks it against the token in Verify. It then either reports a duplicate or creates
 * missing cards and saves the invoice or collection. A non-empty batch string adds log markers so
 * later documents in the same batch can recognise rows the batch itself wrote.
 */
using ExcelDataReader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class TorlanorSyratoStore(
    SqlConnection db, BankContext context, int timeout,
    IDataProtector protector, string batch = "")
{
    SqlConnection db = db;
    BankContext context = context;
    int timeout = timeout;
    IDataProtector protector = protector;
    /// <summary>
    /// An empty batch turns off every batch marker and every batch-based lookup below.
    /// </summary>
    string batch = batch;
    /// <summary>
    /// Hash includes this value, so a token issued under one user or company fails verification
    /// under another.
    /// </summary>
    internal string Scope => $"{context.UserId}:{context.CompanyId}:{context.Company}";
    Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction tx, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(db, tx, sql, timeout, ct, args);
    /// <summary>
    /// Returns "" for a null row, a missing key or a null value. It formats with the invariant
    /// culture, so hashes and comparisons do not depend on the server culture.
    /// </summary>
    static string S(Dictionary<string, object?>? row, string key) =>
        Convert.ToString(row?.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Returns 0 for a null row or a missing key. Any other value goes through Convert.ToDecimal,
    /// which throws when the value is not numeric.
    /// </summary>
    static decimal N(Dictionary<string, object?>? row, string key)
    { object? value = row?.GetValueOrDefault(key); return value is null ? 0 : Convert.ToDecimal(value); }
    /// <summary>
    /// Unrestricted users pass. Otherwise both checks must hold: an empty department code or one
    /// the user holds, and an empty authorisation code or one the user holds. Example: BolumKodu
    /// "A", YetkiKodu "" and departments {A} passes.
    /// </summary>
    bool Allowed(Dictionary<string, object?>? row) => context.Access.Unrestricted || ((S(row, "BolumKodu") == "" || context.Access.Departments.Contains(S(row, "BolumKodu"))) &&
        (S(row, "YetkiKodu") == "" || context.Access.Codes.Contains(S(row, "YetkiKodu"))));
    /// <summary>
    /// A null row passes because callers handle a missing record themselves. For customer rows, a
    /// Turu listed in HiddenTypes is also refused unless access is unrestricted.
    /// </summary>
    void Demand(Dictionary<string, object?>? row, bool customer = false)
    {
        if (row is not null && (!Allowed(row) || (customer && !context.Access.Unrestricted &&
            context.Access.HiddenTypes.Contains((short)N(row, "Turu")))))
            throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Zero rows give null. Two or more rows throw instead of picking one, so a mapping never
    /// resolves silently to an arbitrary record.
    /// </summary>
    async Task<Dictionary<string, object?>?> One(string sql, SqlTransaction tx, CancellationToken ct, params (string, object?)[] args)
    {
        List<Dictionary<string, object?>> rows = await Rows(sql, tx, ct, args);
        if (rows.Count > 1) throw new CardRuleException("Torlanor Syrato eşlemesi birden fazla ERP kaydıyla eşleşiyor.");
        return rows.SingleOrDefault();
    }
    /// <summary>
    /// An empty code returns null without a query. Table and field are spliced into the SQL text,
    /// so only the constant names used in this class are passed; company and code go in as
    /// parameters. UPDLOCK with HOLDLOCK keeps the row and its key range locked until the
    /// transaction ends, so a code found missing stays missing.
    /// </summary>
    async Task<Dictionary<string, object?>?> Code(string table, string field, string code, SqlTransaction tx, CancellationToken ct)
    {
        if (code == "") return null;
        var row = await One($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code", tx, ct,
            ("@company", context.Company), ("@code", code));
        Demand(row, table == "Cariler");
        return row;
    }
    /// <summary>
    /// The order matters: the customer is resolved first because the salesperson and payment
    /// fallbacks read its columns. For a non-collection, Materials gets one entry per document
    /// line, in line order, with null where the code is missing or empty. Verify and Execute index
    /// it in parallel with d.Lines.
    /// </summary>
    internal async Task<TorlanorSyratoState> State(TorlanorSyratoDocument d, TorlanorSyratoOptions o, SqlTransaction tx, CancellationToken ct)
    {
        Dictionary<string, object?>? customer = await Code("Cariler", "Kodu", d.Customer, tx, ct);
        Dictionary<string, object?>? project = await Code("ProjeKodlari", "Kodu", o.Project, tx, ct);
        // Collections ignore the document's salesperson code and rely on the customer and
        // "TORLANOR" fallbacks.
        Dictionary<string, object?>? sales = d.Collection ? null : await Code("Plasiyer", "Kodu", d.Salesperson, tx, ct);
        // A missing or unknown salesperson falls back to the customer's PlasiyerId when that is
        // positive. The access check here does not apply the customer-type rule.
        if (sales is null && N(customer, "PlasiyerId") > 0)
        {
            sales = await One("SELECT * FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE SirketKodu=@company AND PlasiyerId=@id", tx, ct,
                ("@company", context.Company), ("@id", (int)N(customer, "PlasiyerId")));
            Demand(sales);
        }
        // For collections, the salesperson code "TORLANOR" is the last fallback.
        if (d.Collection && sales is null) sales = await Code("Plasiyer", "Kodu", "TORLANOR", tx, ct);
        Dictionary<string, object?>? warehouse = null, payment = null;
        List<Dictionary<string, object?>?> materials = [];
        if (!d.Collection)
        {
            // The XML warehouse is tried first. The depot from the options is used when the XML
            // code is empty or matches nothing.
            warehouse = await Code("MalzemeAmbarlari", "AmbarKodu", d.Warehouse, tx, ct) ??
                await Code("MalzemeAmbarlari", "AmbarKodu", o.Depot, tx, ct);
            // The document's payment code takes priority; otherwise the customer's default
            // OdemeKodu is used.
            payment = await Code("OdemeTipleri", "OdemeKodu", d.Payment != "" ? d.Payment : S(customer, "OdemeKodu"), tx, ct);
            foreach (TorlanorSyratoLine x in d.Lines) materials.Add(await Code("Malzemeler", "Kodu", x.Code, tx, ct));
        }
        Dictionary<string, object?>? existing;
        if (d.Collection)
        {
            // Matches an earlier collection by external reference, limited by the shared company
            // predicate.
            List<Dictionary<string, object?>> rows = await Rows("SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@ref AND " +
                MobileCollectionCompany.Predicate("f", "@company", "dbo."), tx, ct, ("@ref", d.Reference), ("@company", context.Company));
            if (rows.Count > 1) throw new CardRuleException("Aynı Torlanor tahsilat referansı birden fazla kayıtla eşleşiyor.");
            existing = rows.SingleOrDefault();
            // Finds rows with the same reference whose SirketKodu is null or empty and whose
            // CARIKOD belongs to a customer in another company. JSON_VALUE over FOR JSON of the
            // row yields NULL when the column is absent, so the query runs on tables without that
            // column. Any hit aborts the import, because the old row's company cannot be decided.
            var ambiguous = await Rows("SELECT f.ID FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@ref AND " +
                "NULLIF(JSON_VALUE((SELECT f.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu'),N'') IS NULL AND " +
                "EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.Kodu=f.CARIKOD AND c.SirketKodu<>@company)",
                tx, ct, ("@ref", d.Reference), ("@company", context.Company));
            if (ambiguous.Count > 0)
                throw new CardRuleException("Eski Torlanor tahsilatının şirketi kesinleştirilemiyor; havuz kaydının şirket eşlemesini kontrol edin.");
        }
        else
        {
            // An unknown customer gives @customer 0, which matches any CariId. Number and document
            // number are each compared against both No and BelgeNo, and an empty value is skipped.
            // TOP(1) prefers a row on the same date, then the lowest BelgeId. Example: Number "A1"
            // and DocumentNumber "" match on "A1" alone.
            existing = (await Rows("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type " +
                "AND (@customer=0 OR CariId=@customer) AND ((@no<>N'' AND (No=@no OR BelgeNo=@no)) OR (@doc<>N'' AND (No=@doc OR BelgeNo=@doc))) " +
                "ORDER BY CASE WHEN CONVERT(date,Tarih)=@date THEN 0 ELSE 1 END,BelgeId", tx, ct,
                ("@company", context.Company), ("@type", d.Type), ("@customer", (int)N(customer, "CariId")),
                ("@no", d.Number.Trim()), ("@doc", d.DocumentNumber.Trim()), ("@date", d.Date.Date))).SingleOrDefault();
            Demand(existing);
            // Without any number, only the import log can identify a prior import. It looks for
            // the "TorlanorDoc:batch:id:" marker that Execute writes. The trailing colon keeps id
            // 1 from matching id 12.
            if (existing is null && d.Number == "" && d.DocumentNumber == "" && batch != "")
            {
                existing = (await Rows("SELECT TOP(1) b.* FROM dbo.Log l WITH(HOLDLOCK) JOIN dbo.Belgeler b WITH(UPDLOCK,HOLDLOCK) " +
                    "ON b.BelgeId=l.KayitId AND b.SirketKodu=l.SirketKodu WHERE l.Header=N'Web App · Torlanor Syrato XML aktarımı' AND l.ModuleNo=3 " +
                    "AND l.SirketKodu=@company AND l.KullaniciId=@user AND CHARINDEX(@marker,l.Details)>0 AND b.Turu=@type", tx, ct,
                    ("@company", context.Company), ("@user", context.UserId), ("@marker", "TorlanorDoc:" + batch + ":" + d.Id + ":"),
                    ("@type", d.Type))).SingleOrDefault();
                Demand(existing);
            }
        }
        return new(customer, sales, project, warehouse, payment, existing, materials);
    }
    /// <summary>
    /// Serialises scope, document, options, resolved rows and access rights, then hashes them with
    /// SHA-256 and returns uppercase hex. Any change to a resolved row's columns changes the
    /// result.
    /// </summary>
    string Hash(TorlanorSyratoDocument d, TorlanorSyratoOptions o, TorlanorSyratoState s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Scope, d, o, s, context.Access }))));
    /// <summary>
    /// The transaction takes the same locks as Execute but only reads, and it is committed right
    /// after the state is built.
    /// </summary>
    internal async Task<TorlanorSyratoPreview> Preview(TorlanorSyratoDocument d, TorlanorSyratoOptions o, CancellationToken ct)
    {
        using SqlTransaction tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        TorlanorSyratoState state = await State(d, o, tx, ct);
        // The ERP total is TOPLAM for collections and GenelToplam for invoices. Both are 0 when no
        // record exists, and the difference is ERP minus source.
        decimal erp = N(state.Existing, d.Collection ? "TOPLAM" : "GenelToplam");
        // Token layout: hash|expiry|customer-missing|payment-missing|one flag per material.
        // Example: three lines with only the second material missing give "010" as the last part.
        string token = protector.Protect(Hash(d, o, state) + "|" +
            DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds() + "|" +
            (state.Customer is null ? "1" : "0") + "|" +
            (state.Payment is null ? "1" : "0") + "|" +
            string.Concat(state.Materials.Select(m => m is null ? "1" : "0")));
        await tx.CommitAsync(ct);
        return new(d.Id, d.Number, d.DocumentNumber, d.Date, d.Due, d.Customer, S(state.Customer, "Adi"), d.Salesperson,
            d.Warehouse, d.Description, d.SourceTotal, erp, erp - d.SourceTotal, state.Existing is not null, token, d.Lines);
    }
    async Task Verify(string token, TorlanorSyratoDocument d, TorlanorSyratoOptions o, TorlanorSyratoState state, SqlTransaction tx, CancellationToken ct)
    {
        // Handles a card that was missing at preview but exists now. If this batch's own Insert
        // left a trace with the same row version, it returns null so the state looks as it did at
        // preview. Otherwise it returns the row unchanged, and a card created outside the batch
        // still breaks the hash.
        async Task<Dictionary<string, object?>?> BeforeBatch(string table, string key, Dictionary<string, object?>? row)
        {
            if (row is null || batch == "") return row;
            string marker = "TorlanorBatch:" + batch + ":" + table + ":" + CardRecordValues.Version(row);
            List<Dictionary<string, object?>> traces = await Rows("SELECT TOP(1) ID FROM dbo.Log WITH(HOLDLOCK) WHERE SirketKodu=@company " +
                "AND KullaniciId=@user AND KayitId=@id AND Header=N'Web App · Torlanor Syrato kart eşleme izi' AND CHARINDEX(@marker,Details)>0", tx, ct,
                ("@company", context.Company), ("@user", context.UserId), ("@id", (int)N(row, key)), ("@marker", marker));
            return traces.Count == 1 ? null : row;
        }
        string[] parts;
        // A tampered, foreign or corrupt token makes Unprotect throw. The token is then treated as
        // having no parts, which fails validation.
        try { parts = protector.Unprotect(token).Split('|'); }
        catch (CryptographicException) { parts = []; }
        // Requires exactly five parts, one material flag per current line, and an unexpired Unix
        // time.
        bool valid = parts.Length == 5 && parts[4].Length == state.Materials.Count &&
            long.TryParse(parts[1], out long expiry) && expiry >= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // On a hash mismatch, only the cards flagged missing at preview are passed through
        // BeforeBatch before rehashing. Example: document 1 of a batch creates material X.
        // Document 2 previewed X as missing ("1") and now finds it. The trace nulls X, and the
        // hash matches again.
        if (valid && parts[0] != Hash(d, o, state))
        {
            List<Dictionary<string, object?>?> refreshed = [];
            for (int i = 0; i < state.Materials.Count; i++)
                refreshed.Add(parts[4][i] == '1'
                    ? await BeforeBatch("Malzemeler", "MalzemeId", state.Materials[i])
                    : state.Materials[i]);
            TorlanorSyratoState next = state with
            {
                Customer = parts[2] == "1" ? await BeforeBatch("Cariler", "CariId", state.Customer) : state.Customer,
                Payment = parts[3] == "1" ? await BeforeBatch("OdemeTipleri", "ID", state.Payment) : state.Payment,
                Materials = refreshed
            };
            valid = parts[0] == Hash(d, o, next);
        }
        if (!valid)
            throw new CardRuleException("Belge, seçenekler veya ERP eşlemeleri değişti. XML dosyasını yeniden listeleyin.");
    }
    /// <summary>
    /// Audit columns are added only when the table has them. TryAdd keeps any value the caller
    /// already set.
    /// </summary>
    async Task<int> Insert(string table, string key, Dictionary<string, object?> values, SqlTransaction tx, CancellationToken ct)
    {
        List<Dictionary<string, object?>> schema = await SqlRecordSchema.Read(db, tx, table, timeout, ct);
        foreach (KeyValuePair<string, object> pair in new Dictionary<string, object>
        {
            ["EkleyenKullaniciId"] = context.UserId,
            ["EkleyenKullaniciAdiSoyadi"] = context.UserName + " · Web App",
            ["EklemeZamani"] = DateTime.Now
        }) if (schema.Any(c => S(c, "name") == pair.Key)) values.TryAdd(pair.Key, pair.Value);
        // For tables with known defaults, fills every non-nullable, non-identity column the caller
        // left out.
        if (PanoramaEntityDefaults.Tables.TryGetValue(table, out IReadOnlyDictionary<string, object?>? fill))
            foreach (Dictionary<string, object?> column in schema)
            {
                string name = S(column, "name");
                if (column["nullable"] is bool nullable && !nullable && column["identityColumn"] is not true &&
                    !values.ContainsKey(name) && fill.TryGetValue(name, out object? value)) values[name] = value;
            }
        // Access rules are checked on the new card's own values before it is written.
        if (table is "Cariler" or "Malzemeler") Demand(values, table == "Cariler");
        SqlRecordSchema.Validate(schema, values, true);
        // Customer and material cards go through the imported-card store; other tables use the
        // generic writer with key 0 for a new row.
        int id = table is "Cariler" or "Malzemeler"
            ? await ErpImportedCardStore.Insert(db, tx, table, key, values, context.Company,
                context.UserId, context.UserName, timeout, ct)
            : await SqlRecordWriter.Write(db, tx, table, key, 0, values, timeout, ct);
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName,
            table == "Cariler" ? 2 : table == "Malzemeler" ? 1 : 0, 0, id, "Torlanor Syrato aktarımı kart açtı", true, ct);
        // The inserted row is read back so its version is computed from stored values, the same
        // way BeforeBatch computes it from State's row later in the batch.
        if (batch != "")
        {
            Dictionary<string, object?> created = (await Rows($"SELECT * FROM dbo.[{table}] WHERE [{key}]=@id", tx, ct,
                ("@id", id))).Single();
            await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName, 0, 0, id, "Torlanor Syrato kart eşleme izi",
                true, ct, details: "TorlanorBatch:" + batch + ":" + table + ":" + CardRecordValues.Version(created));
        }
        return id;
    }

    /// <summary>
    /// Every write happens inside one serializable transaction. An exception, including one from
    /// reauthorize, leaves it uncommitted, and disposing it rolls back all rows written so far.
    /// </summary>
    internal async Task<object> Execute(TorlanorSyratoDocument d, TorlanorSyratoCommand input, InvoiceEditorService invoices, CancellationToken ct,
        Func<CancellationToken, Task> reauthorize)
    {
        if (!input.Confirmed) throw new ArgumentException("Aktarım onayı gereklidir.");
        TorlanorSyratoOptions o = input.Options;
        using SqlTransaction tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        TorlanorSyratoState state = await State(d, o, tx, ct);
        // Verification runs against freshly locked state before any write.
        await Verify(input.Version, d, o, state, tx, ct);
        // A duplicate is reported as success, and the transaction is rolled back without writing
        // anything.
        if (state.Existing is not null)
        {
            await tx.RollbackAsync(ct);
            return new { d.Id, ok = true, already = true, message = "Belge zaten kayıtlı; tekrar aktarılmadı." };
        }
        if (string.IsNullOrWhiteSpace(d.Customer)) throw new ArgumentException("Cari kodu boş olamaz.");
        if (o.Project != "" && state.Project is null) throw new CardRuleException("Proje kodu bulunamadı.");
        // No project gives id 0.
        int project = (int)N(state.Project, "Id");
        Dictionary<string, object?>? customer = state.Customer;
        if (customer is null)
        {
            if (!o.CreateCustomers) throw new CardRuleException("Cari bulunamadı: " + d.Customer);
            Dictionary<string, object?> values = new() { ["Kodu"] = d.Customer, ["Adi"] = d.CustomerName, ["SirketKodu"] = context.Company,
                ["Aktif"] = true, ["Turu"] = 0, ["ProjeId"] = project };
            int id = await Insert("Cariler", "CariId", values, tx, ct);
            // The local copy gains the new CariId so later steps can read it like a looked-up row.
            customer = new(values) { ["CariId"] = id };
        }
        int target;
        if (d.Collection)
            target = await SaveCollection(d, o, customer, state.Sales, tx, ct);
        else
        {
            if (d.Lines.Length == 0) throw new ArgumentException("Fatura kalemleri bulunamadı.");
            if (state.Warehouse is null) throw new CardRuleException("XML ambarı veya seçilen depo bulunamadı.");
            // A department is required, and restricted users must hold it.
            if (o.Department == "" || (!context.Access.Unrestricted && !context.Access.Departments.Contains(o.Department))) throw new ErpAccessDeniedException();
            // A payment type is created only when the document names one. The code becomes the day
            // count if it parses as an integer, otherwise 0.
            if (state.Payment is null && d.Payment != "" && o.CreatePaymentTerms)
            {
                int days = int.TryParse(d.Payment, out int parsed) ? parsed : 0;
                await Insert("OdemeTipleri", "ID", new() { ["OdemeKodu"] = d.Payment, ["Aciklama"] = d.Payment, ["Gun"] = days,
                    ["SirketKodu"] = context.Company, ["Taksitli"] = false, ["TaksitAraligiTuru"] = 0, ["TaksitSayisi"] = 0 }, tx, ct);
            }
            List<InvoiceLineInput> lines = [];
            for (int i = 0; i < d.Lines.Length; i++)
            {
                TorlanorSyratoLine source = d.Lines[i];
                // Looks the material up again when State found none. This catches a card created
                // by an earlier line of the same document; two lines with code X create it only
                // once.
                Dictionary<string, object?>? material = state.Materials[i] ?? await Code("Malzemeler", "Kodu", source.Code, tx, ct);
                if (material is null)
                {
                    if (!o.CreateMaterials || string.IsNullOrWhiteSpace(source.Code))
                        throw new CardRuleException("Malzeme bulunamadı: " + source.Code);
                    Dictionary<string, object?> values = new() { ["Kodu"] = source.Code, ["Adi"] = source.Code, ["SirketKodu"] = context.Company, ["Aktif"] = true,
                        ["Kdv"] = source.Vat, ["AlisKdv"] = source.Vat, ["Brm1"] = source.Unit, ["Brm2"] = "", ["Brm3"] = "", ["Brm2Carpan"] = 1m,
                        ["Brm3Carpan"] = 1m, ["Ozelkod1"] = "Torlanor Aktarım"
                    };
                    int id = await Insert("Malzemeler", "MalzemeId", values, tx, ct);
                    material = new(values) { ["MalzemeId"] = id };
                }
                InvoiceUnit[] units = InvoiceUnits.Read(material);
                // An empty unit uses sequence 1 and factor 1 with a blank name. A named unit must
                // match exactly one unit of the material.
                InvoiceUnit unit = string.IsNullOrWhiteSpace(source.Unit) ? new(1, "", 1) :
                    units.SingleOrDefault(u => u.Name == source.Unit) ?? throw new CardRuleException(
                        "Malzeme birimi eşleşmedi: " + source.Code + " / " + source.Unit);
                lines.Add(new(0, (int)N(material, "MalzemeId"), unit.Name, source.Quantity, source.Price, source.Vat,
                    source.Discounts, "", unit.Sequence, unit.Factor,
                    new(project, 0, 0, "", 0, 0, "", "", "", "", "", "", "", "", 0, null, false, null),
                    null, null, 0, null, null, null, null, 0, null, null, null));
            }
            // Document number and number each fall back to the other when empty.
            string doc = d.DocumentNumber != "" ? d.DocumentNumber : d.Number;
            string num = d.Number != "" ? d.Number : d.DocumentNumber;
            // Missing confirmations count as all declined.
            GeneratedSalesConfirmations approvals = o.Confirmations ?? new(false, false, false, false, false);
            InvoiceEditInput edit = new(BrivoVel.Application.InvoiceDocumentTypes.Sales(d.Type) ? "sales" : "purchases", 0, "",
                d.Type, doc, d.Date, (int)N(customer, "CariId"), o.Department, (int)N(state.Warehouse, "ID"), (int)N(state.Sales, "PlasiyerId"),
                d.Due, d.Description, "", num, "Aktarım", "", 0, false, lines.ToArray(), context.UserId + ":" + context.CompanyId, "manual", 0,
                approvals.WithholdingBelowLimit, false, approvals.BelowCost, null, approvals.RiskLimit, null, approvals.StockWarning,
                approvals.ZeroPrice, null, null, null, null, null, null, null, null, true, null, null, null, null, null);
            InvoiceSaveReceipt receipt = await invoices.SaveTorlanor(edit, db, tx, ct);
            target = receipt.id;
        }
        // The marker written here is what State searches for when a rerun of the batch has no
        // document numbers.
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName, d.Collection ? 15 : 3,
            0, target, "Torlanor Syrato XML aktarımı", true, ct, details: batch == "" ? null : "TorlanorDoc:" + batch + ":" + d.Id + ":");
        // Reauthorisation runs last, so a failure there discards the whole import.
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return new { d.Id, ok = true, target, message = d.Number + " · Aktarıldı." };
    }
    async Task<int> SaveCollection(TorlanorSyratoDocument d, TorlanorSyratoOptions o, Dictionary<string, object?> customer, Dictionary<string, object?>? sales,
        SqlTransaction tx, CancellationToken ct)
    {
        // Date locks are checked for types 15 and 4; mode 2 (card payment) adds type 8.
        foreach (int type in d.Mode == 2 ? new[] { 15, 8, 4 } : [15, 4])
            await ErpDocumentDateLock.Demand(db, tx, context.Company, type, d.Date, "Torlanor Syrato tahsilatı", timeout, ct);
        // Free-text fields are cut to their column lengths with Short. The salesperson code falls
        // back to "TORLANOR".
        Dictionary<string, object?> header = new() { ["SirketKodu"] = context.Company, ["KONUMLONG"] = 0m, ["ACIKLAMA"] = Short(d.Description + " " + d.CustomerName, 499),
            ["AKTARIMZAMAN"] = DateTime.Now, ["TARIH"] = d.Date, ["STKOD"] = sales is null ? "TORLANOR" : S(sales, "Kodu"), ["SUBEKODU"] = 0,
            ["CARIKOD"] = S(customer, "Kodu"), ["CariZiyaretId"] = 0, ["MAKBUZNO"] = Short(d.Number, 49), ["DURUMU"] = 1, ["FISNO"] = d.Number,
            ["DigerReferansKodu"] = d.Reference, ["TOPLAM"] = d.SourceTotal, ["PROJEKODU"] = o.Project };
        List<Dictionary<string, object?>> headerSchema = await SqlRecordSchema.Read(db, tx, "ST_TABLO_TAHSILATFIS", timeout, ct);
        // Refuses to write when the header table lacks SirketKodu, since the duplicate checks in
        // State filter on company.
        if (!headerSchema.Any(c => S(c, "name") == "SirketKodu"))
            throw new CardRuleException("Şirketli tahsilat aktarımı için 039-TorlanorSyratoCollectionCompany.sql uygulanmalıdır.");
        SqlRecordSchema.Validate(headerSchema, header, true);
        int id = await SqlRecordWriter.Write(db, tx, "ST_TABLO_TAHSILATFIS", "ID", 0, header, timeout, ct);
        // The detail row links to the header through FISID. Mode 2 is recorded as a credit-card
        // collection and any other mode as cash.
        Dictionary<string, object?> detail = new() { ["ODEMEYER"] = "", ["NETSISFISNO"] = d.Reference, ["SERINO"] = "", ["BANKA"] = "", ["FISID"] = id,
            ["TUTAR"] = d.SourceTotal, ["SENETNO"] = "", ["TURKOD"] = d.Mode == 2 ? "2" : "1",
            ["TUR"] = d.Mode == 2 ? "Kredi Kartı Tahsilat" : "Nakit Tahsilat", ["SENEDEIST"] = 0,
            ["VADE"] = d.Date, ["HESAPNO"] = "", ["VISAONAYKODU"] = "", ["BANKAKOD"] = "" };
        // The salesperson's default POS code is copied only for card collections, when the option
        // is on and the code is non-empty.
        if (d.Mode == 2 && o.DefaultPos && S(sales, "OnTanimliPos") != "") detail["VISAPOSKODU"] = Short(S(sales, "OnTanimliPos"), 50);
        List<Dictionary<string, object?>> detailSchema = await SqlRecordSchema.Read(db, tx, "ST_TABLO_TAHSILATDETAY", timeout, ct);
        SqlRecordSchema.Validate(detailSchema, detail, true);
        await SqlRecordWriter.Write(db, tx, "ST_TABLO_TAHSILATDETAY", "ID", 0, detail, timeout, ct);
        return id;
    }
    /// <summary>
    /// Keeps at most the first n characters; shorter strings are returned unchanged.
    /// </summary>
    internal static string Short(string s, int n) => s.Length > n ? s[..n] : s;
}
