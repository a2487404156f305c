/*
 * Reads and writes the current company's Melrolia connection settings, and imports one Melrolia
 * invoice or collection into ERP tables. Every lookup is filtered by company and checked against
 * the user's access rules. Settings are opened with a protected hash of their row and saved only
 * if that hash still matches. Import runs in two steps: Preview resolves the ERP matches through
 * State, hashes them together with the settings and access, and returns a protected ticket that
 * expires after two hours. Execute takes that ticket, rebuilds State in a serializable transaction
 * and writes only if the hash is unchanged; each successful save logs, calls reauthorize and then
 * commits.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// Every query runs on the given SqlConnection, which must already be open because BeginTransaction
/// is called on it directly.
/// </summary>
internal sealed class MelroliaStore(SqlConnection db, BankContext context, int timeout, IDataProtector protector)
{
    private readonly SqlConnection connection = db;
    private readonly BankContext bank = context;
    private readonly int commandTimeout = timeout;
    private readonly IDataProtector dataProtector = protector;
    /// <summary>
    /// Scope is hashed into the settings version and stored in each import ticket, so a version or
    /// ticket issued for another user or company fails its comparison.
    /// </summary>
    internal string Scope => $"{bank.UserId}:{bank.CompanyId}:{bank.Company}";
    private Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction? tx, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, tx, sql, commandTimeout, ct, args);
    /// <summary>
    /// A missing row, a missing key or a null value all give "", and numbers are formatted with
    /// invariant culture, so comparing with "" serves as the emptiness check throughout.
    /// </summary>
    internal static string S(Dictionary<string, object?>? row, string key) => Convert.ToString(row?.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// A missing row, key or null value gives 0; for example, with no settings row SaveParameters
    /// passes Id 0 to SqlRecordWriter.
    /// </summary>
    private static decimal N(Dictionary<string, object?>? row, string key) => row?.GetValueOrDefault(key) is null ? 0 : Convert.ToDecimal(row[key]);
    /// <summary>
    /// Hashes the JSON form of the value, so the hash that is issued and the hash that is checked
    /// must be built from the same object shape with the same property order.
    /// </summary>
    private static string Hash(object? value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Unrestricted users pass. Otherwise a non-empty department or authority code that is not in
    /// the user's lists is refused, and when customer is true a hidden Turu is refused as well. A
    /// null row passes, so each caller decides what a missing record means.
    /// </summary>
    private void Demand(Dictionary<string, object?>? row, bool customer = false)
    {
        if (row is null || bank.Access.Unrestricted) return;
        if (S(row, "BolumKodu") != "" && !bank.Access.Departments.Contains(S(row, "BolumKodu"))
            || S(row, "YetkiKodu") != "" && !bank.Access.Codes.Contains(S(row, "YetkiKodu"))
            || customer && bank.Access.HiddenTypes.Contains((short)N(row, "Turu"))) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// No rows gives null and exactly one gives that row; two or more throw, so an ambiguous
    /// mapping stops the work instead of picking a record.
    /// </summary>
    private async Task<Dictionary<string, object?>?> One(string sql, SqlTransaction? tx, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        var rows = await Rows(sql, tx, ct, args); if (rows.Count > 1) throw new CardRuleException("Melrolia eşlemesi birden fazla ERP kaydıyla eşleşiyor."); return rows.SingleOrDefault();
    }
    /// <summary>
    /// An empty code returns null without running a query. Table and field are spliced into the SQL
    /// text and only company and code are parameters, so callers pass fixed literals.
    /// UPDLOCK,HOLDLOCK keep the row, or its absence, stable until the transaction ends.
    /// </summary>
    private async Task<Dictionary<string, object?>?> Code(string table, string field, string code, SqlTransaction? tx, CancellationToken ct)
    {
        if (code == "") return null;
        var row = await One($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code", tx, ct, ("@company", bank.Company), ("@code", code));
        Demand(row, table == "Cariler");
        return row;
    }
    /// <summary>
    /// With a transaction, the settings row stays locked until commit; with null, the locks last
    /// only for the statement.
    /// </summary>
    internal Task<Dictionary<string, object?>?> Parameters(SqlTransaction? tx, CancellationToken ct) =>
        One("SELECT * FROM dbo.EntegrasyonMelroliaParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company", tx, ct, ("@company", bank.Company));
    /// <summary>
    /// Key and password values are never returned, only whether they are set. The version returned
    /// here must be sent back unchanged to SaveParameters.
    /// </summary>
    internal async Task<object> OpenParameters(bool admin, CancellationToken ct)
    {
        var row = await Parameters(null, ct);
        // Shared rows are listed only for admins whose company has no row yet; NULLIF(...) IS NULL
        // matches both NULL and empty company codes.
        var legacy = admin && row is null ? await Rows("SELECT Id,ProjeKodu,OndegerAmbarKodu FROM dbo.EntegrasyonMelroliaParametre WHERE NULLIF(SirketKodu,N'') IS NULL ORDER BY Id", null, ct) : [];
        return new { version = dataProtector.Protect(Hash(new { scope = Scope, row })), address = S(row, "ServisAdresi"), project = S(row, "ProjeKodu"), prefix = S(row, "MuhasebeKoduOnEki"), depot = S(row, "OndegerAmbarKodu"), httpUser = S(row, "HttpKullaniciAdi"), hasKey = S(row, "IwKeyCode") != "", hasPassword = S(row, "HttpSifre") != "", legacy };
    }
    internal async Task<object> SaveParameters(MelroliaParameterSave input, bool admin, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        if (input is null || input.Version is null || input.Address is null || input.Project is null || input.Prefix is null || input.Depot is null || input.HttpUser is null) throw new ArgumentException("Melrolia bağlantı alanları geçersiz.");
        // A serializable transaction keeps the row read below, the hash check and the write
        // consistent with one another.
        await using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var row = await Parameters(tx, ct);
        string actual;
        // A version that was tampered with or protected elsewhere fails Unprotect and turns into a
        // request to reopen.
        try { actual = dataProtector.Unprotect(input.Version); } catch (CryptographicException) { throw new CardRuleException("Bağlantı tanımını yeniden açın."); }
        // Any change since OpenParameters, including the row being created or deleted, produces a
        // different hash.
        if (actual != Hash(new { scope = Scope, row })) throw new CardRuleException("Melrolia bağlantı tanımı değişti. Yeniden açın.");
        var values = new Dictionary<string, object?> { ["SirketKodu"] = bank.Company, ["ServisAdresi"] = input.Address, ["ProjeKodu"] = input.Project, ["MuhasebeKoduOnEki"] = input.Prefix, ["OndegerAmbarKodu"] = input.Depot, ["HttpKullaniciAdi"] = input.HttpUser };
        // Copying is allowed only for admins and only while the company has no row. All seven
        // fields come from the shared row, so the address, project, prefix, depot and user from
        // the input are overwritten.
        if (input.CopyLegacyId > 0)
        {
            if (!admin || row is not null) throw new ErpAccessDeniedException();
            var legacy = await One("SELECT * FROM dbo.EntegrasyonMelroliaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND NULLIF(SirketKodu,N'') IS NULL", tx, ct, ("@id", input.CopyLegacyId)) ?? throw new ArgumentException("Eski ortak tanım bulunamadı.");
            foreach (var key in new[] { "ServisAdresi", "IwKeyCode", "ProjeKodu", "MuhasebeKoduOnEki", "OndegerAmbarKodu", "HttpKullaniciAdi", "HttpSifre" }) values[key] = S(legacy, key);
        }
        else
        {
            // Only a changed, non-empty address goes through MelroliaClient.Address.
            if (input.Address != S(row, "ServisAdresi") && input.Address != "") MelroliaClient.Address(input.Address);
            // ClearKey empties the key, and a non-empty ApiKey replaces it. Otherwise a new row
            // gets "", while an existing row keeps its stored key because IwKeyCode is left out of
            // values.
            if (input.ClearKey) values["IwKeyCode"] = ""; else if (!string.IsNullOrEmpty(input.ApiKey)) values["IwKeyCode"] = input.ApiKey;
            else if (row is null) values["IwKeyCode"] = "";
            // The HTTP password follows the same three cases as the key above.
            if (input.ClearPassword) values["HttpSifre"] = ""; else if (!string.IsNullOrEmpty(input.HttpPassword)) values["HttpSifre"] = input.HttpPassword;
            else if (row is null) values["HttpSifre"] = "";
        }
        var columns = await SqlRecordSchema.Read(connection, tx, "EntegrasyonMelroliaParametre", commandTimeout, ct);
        // The final argument is true when the write inserts a new row.
        SqlRecordSchema.Validate(columns, values, row is null);
        int id = await SqlRecordWriter.Write(connection, tx, "EntegrasyonMelroliaParametre", "Id", (int)N(row, "Id"), values, commandTimeout, ct);
        await ErpBusinessLog.Write(connection, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, 0, 0, id, "Melrolia bağlantı tanımı", row is null, ct);
        // Runs inside the transaction before commit; if it throws, disposing the uncommitted
        // transaction rolls the save back.
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return new { versionId = id };
    }
    /// <summary>
    /// Resolves the customer, salespeople, project, and each line's material and warehouse, then
    /// any ERP record already holding this document. Every lookup runs in the caller's transaction
    /// with update locks.
    /// </summary>
    internal async Task<MelroliaState> State(MelroliaDocument d, MelroliaOptions o, SqlTransaction tx, CancellationToken ct)
    {
        // Invoices from customer Z001 are matched through the EFES Melrolia code. Collections use the
        // customer code as given.
        string matchCode = !d.Collection && d.Customer == "Z001" ? "EFES" : d.Customer;
        var customer = await Code("Cariler", "MelroliaKodu", matchCode, tx, ct);
        var sales = await Code("Plasiyer", "Kodu", d.Salesperson, tx, ct);
        // The salesperson row is reused when the listed code equals the document's own code.
        var listedSales = d.Salesperson == d.ListedSalesperson ? sales : await Code("Plasiyer", "Kodu", d.ListedSalesperson, tx, ct);
        var project = await Code("ProjeKodlari", "Kodu", o.Project, tx, ct);
        var materials = new List<Dictionary<string, object?>?>(); var warehouses = new List<Dictionary<string, object?>?>();
        foreach (var line in d.Lines)
        {
            // Matches by manufacturer code first, then by the material's own code. A null is still
            // added, so index i lines up with d.Lines[i].
            materials.Add(await Code("Malzemeler", "UreticiKodu", line.Code, tx, ct) ?? await Code("Malzemeler", "Kodu", line.Code, tx, ct));
            // Tries the warehouse code, then the integration code, then the default depot from the
            // options.
            warehouses.Add(await Code("MalzemeAmbarlari", "AmbarKodu", line.Warehouse, tx, ct) ?? await Code("MalzemeAmbarlari", "EntegrasyonKodu", line.Warehouse, tx, ct) ?? await Code("MalzemeAmbarlari", "AmbarKodu", o.Depot, tx, ct));
        }
        Dictionary<string, object?>? existing = null;
        if (d.Collection)
        {
            // The company condition comes from MobileCollectionCompany; a collection is matched by
            // reference and date.
            existing = await One("SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND f.TARIH=@date AND " + MobileCollectionCompany.Predicate("f", "@company", "dbo."), tx, ct, ("@company", bank.Company), ("@reference", d.Reference), ("@date", d.Date));
            // Rows with no company whose customer belongs to a different company make the owner
            // uncertain, so the import stops.
            var otherCompanyLegacy = await Rows("SELECT f.ID FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND f.TARIH=@date AND NULLIF(f.SirketKodu,N'') IS NULL AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.Kodu=f.CARIKOD AND c.SirketKodu<>@company)", tx, ct, ("@reference", d.Reference), ("@date", d.Date), ("@company", bank.Company));
            if (otherCompanyLegacy.Count > 0) throw new CardRuleException("Eski Melrolia tahsilatının şirketi kesinleştirilemiyor.");
            // Code returns null when the existing collection's customer is not in this company,
            // and Demand throws when it is not permitted; either way the user is refused.
            if (existing is not null && await Code("Cariler", "Kodu", S(existing, "CARIKOD"), tx, ct) is null) throw new ErpAccessDeniedException();
        }
        else if (customer is not null)
        {
            // With a number, the match is by No; with no number but a Sap value, it is by BelgeNo
            // and type. Both are limited to the matched customer. If number and Sap are both
            // empty, nothing matches. TOP(1) means One never sees duplicates here.
            existing = await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ((@number<>N'' AND No=@number) OR (@number=N'' AND @sap<>N'' AND BelgeNo=@reference AND Turu=@type)) AND CariId=@customer ORDER BY BelgeId", tx, ct, ("@company", bank.Company), ("@number", d.Number), ("@sap", d.Sap), ("@reference", d.Reference), ("@type", d.Type), ("@customer", (int)N(customer, "CariId")));
            Demand(existing);
        }
        return new MelroliaState(customer, sales, listedSales, project, existing, materials, warehouses);
    }
    /// <summary>
    /// Changes to the matches, the settings or the user's access between Preview and Execute all
    /// alter this hash.
    /// </summary>
    private string StateHash(MelroliaState state, Dictionary<string, object?>? parameters) => Hash(new { state, parameters, bank.Access });
    internal async Task<object> Preview(MelroliaDocument d, MelroliaOptions options, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var state = await State(d, options, tx, ct);
        var parameters = await Parameters(tx, ct);
        string erpStatus = state.Existing is null ? "Hiç Kayıtlı Değil" : S(state.Existing, d.Collection ? "FISNO" : "No") + " Numarası İle Kayıtlı.";
        // When this customer has no record, a record with the same number and type under any
        // customer changes the status, after the user's access to it is checked.
        if (!d.Collection && state.Existing is null && await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND Turu=@type ORDER BY BelgeId", tx, ct, ("@company", bank.Company), ("@number", d.Number), ("@type", d.Type)) is { } other)
        {
            Demand(other);
            erpStatus = "İlgili Caride Kayıtlı Değil";
        }
        // The ticket carries the whole document and options, so Execute imports what was previewed
        // rather than new request data. Expiry is two hours from now in Unix seconds.
        var ticket = dataProtector.Protect(JsonSerializer.Serialize(new MelroliaSnapshot(d, options, StateHash(state, parameters), Scope, DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds())));
        // Committing here releases the locks taken during preview.
        await tx.CommitAsync(ct);
        return new
        {
            id = d.Id,
            number = d.Number,
            documentNumber = d.DocumentNumber,
            sap = d.Sap,
            order = d.Order,
            reference = d.Reference,
            date = d.Date,
            dueDate = d.ListedDue,
            customer = d.Customer,
            customerName = d.CustomerName,
            erpCustomer = S(state.Customer, "Kodu"),
            erpCustomerName = S(state.Customer, "Adi"),
            customerLinked = state.Customer is not null,
            salesperson = d.ListedSalesperson,
            salespersonName = S(state.ListedSales, "Adi"),
            description = d.Description,
            total = d.Total,
            existingTotal = N(state.Existing, d.Collection ? "TOPLAM" : "GenelToplam"),
            exists = state.Existing is not null,
            erpStatus,
            typeName = MelroliaImport.TypeName(d.Type, d.Collection),
            invoiceType = d.InvoiceType,
            modified = d.Modified,
            receipt = d.Receipt,
            bank = d.Bank,
            check = d.Check,
            receiver = d.Receiver,
            currency = d.Currency,
            lines = d.Lines.Select((l, i) => new
            {
                code = l.Code,
                name = l.Name,
                unit = l.Unit,
                warehouse = l.Warehouse,
                quantity = l.Quantity,
                price = l.Price,
                vat = l.Vat,
                discount = MelroliaImport.Discount(l),
                net = l.Net,
                vatAmount = l.VatAmount,
                total = l.Total,
                currency = l.Currency,
                position = l.Position,
                erpUnit = S(state.Materials[i], "Brm1"),
                erpWarehouse = S(state.Warehouses[i], "AmbarKodu")
            }),
            ticket
        };
    }
    internal async Task<object> Execute(MelroliaExecute input, InvoiceEditorService invoices, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        if (!input.Confirmed || string.IsNullOrWhiteSpace(input.Ticket)) throw new ArgumentException("Melrolia aktarım onayı ve liste kaydı gereklidir.");
        MelroliaSnapshot? snapshot;
        try { snapshot = JsonSerializer.Deserialize<MelroliaSnapshot>(dataProtector.Unprotect(input.Ticket)); } catch (Exception e) when (e is CryptographicException or JsonException) { throw new CardRuleException("Melrolia listesini yeniden açın."); }
        // Rejects tickets from another scope or past their expiry.
        if (snapshot is null || snapshot.Scope != Scope || snapshot.Expiry < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new CardRuleException("Melrolia listesi geçersiz veya süresi dolmuş.");
        var d = snapshot.Document;
        var o = snapshot.Options;
        await using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var state = await State(d, o, tx, ct);
        var parameters = await Parameters(tx, ct);
        // State is rebuilt under serializable locks, so a hash match means nothing relevant
        // changed and nothing can change before commit.
        if (snapshot.State != StateHash(state, parameters)) throw new CardRuleException("Melrolia belgesi, ERP eşlemeleri veya ayarlar değişti. Yeniden listeleyin.");
        // An already registered document returns success with skipped set, with no log entry and
        // no reauthorize call.
        if (state.Existing is not null)
        {
            return new { ok = true, skipped = true, message = d.Number + " · Zaten kayıtlı; tekrar aktarılmadı." };
        }
        if (state.Customer is null) throw new CardRuleException("Cari Melrolia Kodu bulunamadı: " + d.Customer);
        int id;
        if (d.Collection)
        {
            id = await SaveCollection(d, o, state, tx, ct);
        }
        else
        {
            if (state.Sales is null) throw new CardRuleException("Satış Tems(Plasiyer) Kodu bulunamadı: " + d.Salesperson);
            if (o.Project != "" && state.Project is null) throw new CardRuleException("Proje kodu bulunamadı.");
            // Mode 0 accepts types 3, 4, 8 and 9, and mode 1 accepts types 1 and 6.
            if (d.Mode == 0 && d.Type is not (3 or 4 or 8 or 9) || d.Mode == 1 && d.Type is not (1 or 6)) throw new ArgumentException("Melrolia fatura türü geçersiz.");
            // The customer's ProjeId wins when present; otherwise the project row's Id is used, or
            // 0 when no project matched.
            int projectId = state.Customer.GetValueOrDefault("ProjeId") is null ? (int)N(state.Project, "Id") : (int)N(state.Customer, "ProjeId");
            var lines = new List<InvoiceLineInput>(); var materialWarehouseIds = new List<int>();
            for (int i = 0; i < d.Lines.Length; i++)
            {
                var line = d.Lines[i];
                var material = state.Materials[i] ?? throw new CardRuleException("Malzeme bulunamadı: " + line.Code);
                var warehouse = state.Warehouses[i] ?? throw new CardRuleException("Ambar kodu/entegrasyon kodu veya ön tanımlı ambar bulunamadı: " + line.Warehouse);
                // Single throws unless the material has exactly one unit with sequence 1.
                var unit = InvoiceUnits.Read(material).Single(u => u.Sequence == 1);
                // Only the first discount slot is filled, with MelroliaImport.Discount of the
                // line; the others are 0.
                lines.Add(new InvoiceLineInput(0, (int)N(material, "MalzemeId"), unit.Name, line.Quantity, line.Price, line.Vat, [MelroliaImport.Discount(line), 0, 0, 0, 0, 0], d.Lines[i].Name, 1, 1m, new InvoiceLineExtra(projectId, 0, 0, "", 0, 0, "", "", "", "", "", "", "", "", 0, null, false, null), null, null, 0, null, null, null, null, 0, null, null, null));
                materialWarehouseIds.Add((int)N(warehouse, "ID"));
            }
            if (lines.Count == 0) throw new ArgumentException("Melrolia fatura kalemleri boş.");
            // Without options, every confirmation is false.
            var confirmations = o.Confirmations ?? new GeneratedSalesConfirmations(false, false, false, false, false);
            // The header warehouse is the first line's warehouse, and the description is the
            // document number and the description joined by a newline.
            var edit = new InvoiceEditInput(InvoiceDocumentTypes.Sales(d.Type) ? "sales" : "purchases", 0, "", d.Type, d.Number, d.Date, (int)N(state.Customer, "CariId"), o.Department, materialWarehouseIds[0], (int)N(state.Sales, "PlasiyerId"), d.Due, d.DocumentNumber + "\n" + d.Description, "", d.Reference, "Aktarım", "", 0m, false, [.. lines], $"{bank.UserId}:{bank.CompanyId}", "manual", 0, confirmations.WithholdingBelowLimit, false, confirmations.BelowCost, null, confirmations.RiskLimit, null, confirmations.StockWarning, confirmations.ZeroPrice, null, null, null, null, null, null, null, null, true, null, null, null, null, null);
            var receipt = await invoices.SaveMelrolia(edit, connection, tx, materialWarehouseIds.ToArray(), ct);
            id = receipt.id;
        }
        // Logged as type 15 for a collection and 3 for an invoice.
        await ErpBusinessLog.Write(connection, tx, commandTimeout, bank.Company, bank.UserId, bank.UserName, d.Collection ? 15 : 3, 0, id, "Melrolia aktarımı", true, ct);
        await reauthorize(ct);
        await tx.CommitAsync(ct);
        return new { ok = true, id, message = d.Number + " · Aktarıldı." };
    }
    private async Task<int> SaveCollection(MelroliaDocument d, MelroliaOptions o, MelroliaState state, SqlTransaction tx, CancellationToken ct)
    {
        // Checks the date lock for each of these five modes before anything is written.
        foreach (int mode in new[] { 15, 4, 6, 8, 7 }) await ErpDocumentDateLock.Demand(connection, tx, bank.Company, mode, d.Date, "Melrolia tahsilatı", commandTimeout, ct);
        var customer = state.Customer;
        var header = new Dictionary<string, object?> { ["SirketKodu"] = bank.Company, ["KONUMLONG"] = 0m, ["ACIKLAMA"] = d.Description + " " + S(customer, "Adi"), ["AKTARIMZAMAN"] = DateTime.Now, ["TARIH"] = d.Date, ["STKOD"] = d.Salesperson, ["SUBEKODU"] = 0, ["CARIKOD"] = S(customer, "Kodu"), ["CariZiyaretId"] = 0, ["MAKBUZNO"] = d.Receipt, ["DURUMU"] = 1, ["FISNO"] = d.Number, ["DigerReferansKodu"] = d.Reference, ["TOPLAM"] = d.Total, ["PROJEKODU"] = o.Project };
        var columns = await SqlRecordSchema.Read(connection, tx, "ST_TABLO_TAHSILATFIS", commandTimeout, ct);
        SqlRecordSchema.Validate(columns, header, true);
        // Id 0 makes the writer insert; the new header id links the detail row below.
        int id = await SqlRecordWriter.Write(connection, tx, "ST_TABLO_TAHSILATFIS", "ID", 0, header, commandTimeout, ct);
        // TURKOD maps type 0→"1", 6→"2", 2→"3", 3 or 4→"4", 13→"7", and anything else→"-1"; for
        // example, type 4 gives "4".
        var detail = new Dictionary<string, object?> { ["ODEMEYER"] = "", ["NETSISFISNO"] = d.Reference, ["SERINO"] = d.Check, ["BANKA"] = d.Bank, ["FISID"] = id, ["TUTAR"] = d.Total, ["SENETNO"] = d.Check, ["TURKOD"] = d.Type == 0 ? "1" : d.Type == 6 ? "2" : d.Type == 2 ? "3" : d.Type is 3 or 4 ? "4" : d.Type == 13 ? "7" : "-1", ["TUR"] = MelroliaImport.TypeName(d.Type, true), ["SENEDEIST"] = 0, ["VADE"] = d.Due, ["HESAPNO"] = "", ["VISAONAYKODU"] = "", ["BANKAKOD"] = "" };
        // Only type 6 with DefaultPos set gets the salesperson's predefined POS, and only when
        // that POS is not empty.
        if (o.DefaultPos && d.Type == 6 && S(state.Sales, "OnTanimliPos") != "") detail["VISAPOSKODU"] = S(state.Sales, "OnTanimliPos");
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, "ST_TABLO_TAHSILATDETAY", commandTimeout, ct), detail, true);
        await SqlRecordWriter.Write(connection, tx, "ST_TABLO_TAHSILATDETAY", "ID", 0, detail, commandTimeout, ct);
        return id;
    }
}
