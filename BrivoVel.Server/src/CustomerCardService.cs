/*
 * Serves the customer card endpoints: loading, saving, deleting and previewing a card, account
 * totals, record history, quick transactions, electronic labels and the taxpayer lookup. When demo
 * mode is on, each endpoint hands off to the in-memory DemoCustomerCards helpers. Otherwise an
 * endpoint follows a fixed order: a permission check, then a row check through AuthorizeRow, then
 * a company connection. It then builds a column map of dbo.Cariler with Schema and reads the card
 * as strings with Read. Writes run in one serializable transaction that locks the rows it reads,
 * compares the client's Fingerprint version, writes an ErpBusinessLog entry and only then commits.
 */
using System.Data;
using System.Text;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;
using BrivoVel.Server;

namespace BrivoVel.Server;

/// <summary>
/// The dependencies are the per-request form menu (the active user, company and period), identity
/// and permission checks, database settings, the customer list reader and the electronic module
/// license. Nothing is cached between calls: every method reloads what it needs.
/// </summary>
internal sealed class CustomerCardService(FormMenu formMenu, ErpIdentityService identities, ErpDatabaseSettings settings, SqlCustomerReader scopeReader, IConfiguration config, ErpElectronicModuleLicense electronicLicense)
{
    internal const string HttpName = "customer-cards";
    /// <summary>
    /// Each entry names a card field, the table that holds its allowed values, the column stored on
    /// the card and the column shown as its label. Lookups turns these into drop-down options and
    /// ValidateLookups checks saved values against them. Both currency fields share one table.
    /// </summary>
    private static readonly (string ListField, string Table, string ValueColumn, string LabelColumn)[] LookupTables =
    [
        ("DovizTuru", "Dovizturleri", "DovizTuru", "MerkezBankasıKodu"),
        ("RaporlamaDovizTuru", "Dovizturleri", "DovizTuru", "MerkezBankasıKodu"),
        ("PlasiyerId", "Plasiyer", "PlasiyerId", "Adi"),
        ("ProjeId", "ProjeKodlari", "Id", "Adi"),
        ("BayiClientId", "BayiClientTanimlari", "Id", "Adi")
    ];

    /// <summary>
    /// True when the ERP database is not configured, or when the Platform:ForceDemo setting is
    /// true. A missing setting reads as false, so a configured server runs against the real
    /// database.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// One column of dbo.Cariler as sys.columns reports it. Length is max_length in bytes and is -1
    /// for max types. Default is true when the column has a default constraint. Generated marks a
    /// computed column.
    /// </summary>
    internal sealed record Column(string Name, string Type, int Length, byte Precision, byte Scale, bool Nullable, bool Identity, bool Default, bool Generated);

    /// <summary>
    /// Rejects demo mode and requires a known actor who may use the active company and create
    /// customers (false selects create rather than edit). It returns the customer access scope that
    /// the identity service computes for this actor and company.
    /// </summary>
    internal async Task<CustomerAccess> DemandNewConversion(CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await formMenu.YukleAsync(ct);
        // The non-null assertion on AktifKullanici relies on YukleAsync having loaded the active
        // user.
        var actor = await identities.FindAsync(formMenu.AktifKullanici!.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(actor, formMenu.SirketNo, ct) || !await identities.CanWriteCustomerAsync(actor, false, ct))
            throw new ErpAccessDeniedException();
        return await identities.CustomersAsync(actor, formMenu.SirketNo, ct, "4-1-1");
    }

    /// <summary>
    /// Runs on the caller's connection and transaction. The locked read keeps the row locked until
    /// the caller's transaction ends. AssertScope throws if the stored card lies outside the
    /// actor's scope.
    /// </summary>
    internal async Task DemandConversionRecord(SqlConnection connection, SqlTransaction transaction, int id, CancellationToken ct)
    {
        var scope = await DemandNewConversion(ct);
        var schema = await Schema(connection, transaction, ct);
        AssertScope(await Read(connection, transaction, id, schema, true, ct), scope);
    }

    /// <summary>
    /// Demo mode grants everything. Otherwise the create check result is passed in both the first
    /// and third positions, so copying is allowed exactly when creating is. Edit and delete each
    /// have their own check.
    /// </summary>
    internal async Task<CardPermissions> Permissions(CancellationToken ct)
    {
        if (Demo) return new(true, true, true, true);
        await formMenu.CariYetkileriniYukleAsync(ct);
        var user = formMenu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var create = await identities.CanWriteCustomerAsync(user, false, ct);
        var edit = await identities.CanWriteCustomerAsync(user, true, ct);
        var delete = await identities.CanDeleteCustomerAsync(user, ct);
        return new(create, edit, create, delete);
    }

    /// <summary>
    /// Returns the card data together with its field definitions, required fields, permissions and
    /// risk. The version sent to the client is the fingerprint of the stored row even in copy mode,
    /// where the data returned is the copied values.
    /// </summary>
    internal async Task<CustomerCard> Load(string mode, int id, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(mode, id);
        var permissions = await Permissions(ct); CheckPermission(permissions, mode);
        if (Demo)
        {
            // In demo mode a positive id reads a demo card, and any other id starts from the
            // defaults. The demo branch then returns fixed department and currency options, a
            // fixed required list, a null risk and period 2025.
            var demo = id > 0 ? DemoCustomerCards.Read(id) : CustomerCardRules.Defaults();
            var data = mode == "copy" ? CustomerCardRules.Copy(demo) : demo;
            return new(id, mode, CustomerCardRules.Fingerprint(demo), data, CustomerCardFields.All.Select(f => f with
            {
                Options = f.Key == "BolumKodu" ? [new("01", "01 · Merkez")]
                    : f.Key is "DovizTuru" or "RaporlamaDovizTuru" ? [new("1", "TRY"), new("2", "USD"), new("3", "EUR"), new("5", "GBP")]
                    : f.Options
            }).ToArray(),
                ["Kodu", "Adi", "Ulke", "BolumKodu"], permissions, true, null, 2025);
        }
        // The row check runs before the connection opens. A card the user cannot see in the list
        // fails with access denied before any card data is read.
        if (id > 0) await AuthorizeRow(id, ct);
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var schema = await Schema(connection, null, ct);
        var original = id > 0 ? await Read(connection, null, id, schema, false, ct) : CustomerCardRules.Defaults();
        var required = await Required(ct);
        var modules = electronicLicense.Read();
        var options = await Lookups(connection, ct);
        // A field becomes read-only when its definition says so, when this company's table lacks
        // the column, or when the electronic rules disable it for the licensed invoice and
        // dispatch modules. Options read from the database replace the static options only for the
        // fields Lookups returned.
        var fields = CustomerCardFields.All.Select(f => f with
        {
            ReadOnly = f.ReadOnly || !schema.ContainsKey(f.Key) || !CustomerElectronicRules.Enabled(f.Key, modules.Invoice, modules.Dispatch),
            Options = options.GetValueOrDefault(f.Key) ?? f.Options
        }).ToArray();
        // Risk is computed for the stored id only in edit mode; new and copy cards pass 0. The
        // period falls back to the current calendar year when no active period is set.
        return new(id, mode, CustomerCardRules.Fingerprint(original), mode == "copy" ? CustomerCardRules.Copy(original) : original, fields,
            required, permissions, false, await CustomerFinancialReader.CardRisk(connection, formMenu.SirketNo, mode == "edit" ? id : 0, original.GetValueOrDefault("DovizTuru"), settings.CommandTimeoutSeconds, ct), formMenu.AktifDonem ?? DateTime.Today.Year);
    }

    /// <summary>
    /// Returns account totals for one year. The year defaults to the active period and is checked
    /// against it before any data access. Outside demo mode a missing active period raises
    /// CompanySelectionRequiredException.
    /// </summary>
    internal async Task<CustomerAccountTotals> Totals(string mode, int id, int? year, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(mode, id);
        CheckPermission(await Permissions(ct), mode);
        var activePeriod = Demo ? 2025 : formMenu.AktifDonem ?? throw new CompanySelectionRequiredException();
        var requested = year ?? activePeriod;
        CustomerAccountTotalsRules.ValidateYear(requested, activePeriod);
        if (Demo)
        {
            // The demo read's result is not used here.
            if (id > 0) DemoCustomerCards.Read(id);
            var totals = DemoCustomerCards.AccountTotals(mode == "edit" ? id : 0, requested) with
            {
                Years = mode == "edit" ? [2025] : []
            };
            return totals;
        }
        if (id > 0) await AuthorizeRow(id, ct);
        // New and copied cards have no movements yet, so they get totals built from an empty
        // bucket list and no year list.
        if (mode != "edit") return CustomerAccountTotalsRules.Build(requested, activePeriod, []);
        var access = await formMenu.CariYetkileriniYukleAsync(ct);
        // Movement totals need their own read permission on top of the edit permission checked
        // above.
        if (!await identities.CanReadCustomerMovementsAsync(formMenu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Passing null for departments means the user is unrestricted. Otherwise only movements in
        // the user's departments count.
        var years = await CustomerFinancialReader.AccountYears(connection, formMenu.SirketNo, id, access.Unrestricted ? null : access.Departments, settings.CommandTimeoutSeconds, ct);
        // The requested year is used if it has data, else the active period if it has data, else
        // the first listed year, else the active period. For example, years [2023, 2024] with
        // request 2022 and active period 2025 give 2023.
        requested = years.Contains(requested) ? requested : years.Contains(activePeriod) ? activePeriod : years.FirstOrDefault(activePeriod);
        var buckets = await CustomerFinancialReader.AccountBuckets(connection, formMenu.SirketNo, id, requested, access.Unrestricted ? null : access.Departments, settings.CommandTimeoutSeconds, ct);
        return CustomerAccountTotalsRules.Build(requested, activePeriod, buckets) with { Years = years };
    }

    /// <summary>
    /// Gives the client what it needs to confirm a delete: code, name and a version fingerprint to
    /// send back to Delete. It refuses cards that are not marked inactive.
    /// </summary>
    internal async Task<object> DeletePreview(int id, CustomerDeleteRules rules, CancellationToken ct)
    {
        if (id <= 0) throw new CardRuleException("Cari seçin.");
        var permissions = await Permissions(ct);
        if (!permissions.Delete) throw new ErpAccessDeniedException();
        if (Demo)
        {
            var demo = DemoCustomerCards.Read(id);
            // Only the exact string "false" counts as inactive. A null or missing Aktif value is
            // treated as active and rejected with 409.
            if (demo.GetValueOrDefault("Aktif") != "false") throw new CardRuleException("Aktif cari silinemez. Önce pasif yapın.", 409);
            return new { id, code = demo["Kodu"], name = demo["Adi"], version = CustomerCardRules.Fingerprint(demo) };
        }
        await AuthorizeRow(id, ct);
        rules.Current();
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var schema = await Schema(connection, null, ct);
        var values = await Read(connection, null, id, schema, false, ct);
        // Read turns a bit column into "true" or "false", so this matches the demo check above.
        if (values.GetValueOrDefault("Aktif") != "false") throw new CardRuleException("Aktif cari silinemez. Önce pasif yapın.", 409);
        return new { id, code = values["Kodu"], name = values["Adi"], version = CustomerCardRules.Fingerprint(values) };
    }

    /// <summary>
    /// Deletes an inactive card that has no dependent records, inside one serializable transaction.
    /// The row read is locked and its fingerprint must equal the version the client got from
    /// DeletePreview; otherwise the request fails with 409.
    /// </summary>
    internal async Task Delete(DeleteCustomerCard input, CustomerDeleteRules rules, CancellationToken ct)
    {
        // An empty version is refused up front, because Delete has no other way to know the client
        // saw the current row.
        if (input.Id <= 0 || string.IsNullOrEmpty(input.Version)) throw new CardRuleException("Silme isteği geçersiz.");
        var permissions = await Permissions(ct);
        if (!permissions.Delete) throw new ErpAccessDeniedException();
        if (Demo) { DemoCustomerCards.Delete(input); return; }
        await AuthorizeRow(input.Id, ct);
        var dependencies = rules.Current();
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var schema = await Schema(connection, null, ct);
        // Serializable isolation, together with the UPDLOCK/HOLDLOCK hints below, keeps the card
        // and its dependency counts unchanged until commit. This closes the gap between the checks
        // and the delete.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var values = await Read(connection, transaction, input.Id, schema, true, ct);
        if (CustomerCardRules.Fingerprint(values) != input.Version) throw new CardRuleException("Cari değişti. Yeniden kontrol edip silin.", 409);
        if (values.GetValueOrDefault("Aktif") != "false") throw new CardRuleException("Aktif cari silinemez. Önce pasif yapın.", 409);
        await using var command = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", input.Id);
        command.Parameters.AddWithValue("@company", formMenu.SirketNo);
        var blockers = new List<string>();
        // The movement-table rule is placed first, ahead of the configured dependency rules. Every
        // rule is counted before failing, so the error lists all blockers at once.
        foreach (var rule in dependencies.Prepend(new("Cari hareket bağlantısı", "CariHareketleri", ["CariId"])))
        {
            // A rule's columns are joined with OR. For a rule on table T with columns A and B, the
            // query is: SELECT COUNT_BIG(*) FROM dbo.[T] WITH(UPDLOCK,HOLDLOCK) WHERE [A]=@id OR
            // [B]=@id.
            command.CommandText = $"SELECT COUNT_BIG(*) FROM dbo.[{rule.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE {string.Join(" OR ", rule.Columns.Select(c => $"[{c}]=@id"))}";
            var count = Convert.ToInt64(await command.ExecuteScalarAsync(ct));
            if (count > 0) blockers.Add($"{rule.Label}: {count}");
        }
        if (blockers.Count > 0) throw new CardRuleException("Cari silinemez. Bağlı kayıtlar var:\n" + string.Join('\n', blockers), 409);
        // The picture and document rows go first, then the customer row, which is restricted to
        // the active company. All three statements share the open transaction.
        command.CommandText = "DELETE FROM dbo.CariResimleri WHERE CariId=@id; DELETE FROM dbo.CariDokumanBelge WHERE CariId=@id; DELETE FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company;";
        await command.ExecuteNonQueryAsync(ct);
        var user = formMenu.AktifKullanici!;
        // The log entry is written inside the same transaction, so a failure before commit undoes
        // both the delete and its log. The final argument carries the card's code, name and
        // description as they were read.
        await ErpBusinessLog.Write(connection, transaction, settings.CommandTimeoutSeconds, formMenu.SirketNo, user.Id, user.DisplayName, 2, 0, input.Id,
            "Cari hesabı sildi", false, ct, true, null, ErpBusinessLog.Card(values["Kodu"], values["Adi"], values.GetValueOrDefault("Aciklama")));
        rules.Current();
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Returns the card's created and modified metadata plus one page of up to 50 log entries. Page
    /// must be between 1 and 100000, and the search text may be at most 100 characters.
    /// </summary>
    internal async Task<object> RecordInfo(int id, int page, string? search, CancellationToken ct)
    {
        if (id <= 0 || page < 1 || page > 100000 || search?.Length > 100)
            throw new CardRuleException("Kayıt bilgisi sorgusu geçersiz.");
        if (Demo)
        {
            var demo = DemoCustomerCards.Read(id);
            return new { createdBy = demo.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"), createdAt = demo.GetValueOrDefault("EklemeZamani"), modifiedBy = demo.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi"), modifiedAt = demo.GetValueOrDefault("DuzeltmeZamani"), items = Array.Empty<object>(), total = 0, empty = true };
        }
        await AuthorizeRow(id, ct);
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var metadata = new SqlCommand("SELECT EkleyenKullaniciAdiSoyadi,EklemeZamani,DuzeltenKullaniciAdiSoyadi,DuzeltmeZamani FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", connection)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        metadata.Parameters.AddWithValue("@id", id); metadata.Parameters.AddWithValue("@company", formMenu.SirketNo);
        object? createdBy, createdAt, modifiedBy, modifiedAt;
        await using (var reader = await metadata.ExecuteReaderAsync(ct))
        {
            // A card with no row for this id and company gives 404, even though AuthorizeRow
            // passed.
            if (!await reader.ReadAsync(ct)) throw new CardRuleException("Kayıt bulunamadı.", 404);
            createdBy = reader.IsDBNull(0) ? null : reader.GetValue(0); createdAt = reader.IsDBNull(1) ? null : reader.GetValue(1); modifiedBy = reader.IsDBNull(2) ? null : reader.GetValue(2); modifiedAt = reader.IsDBNull(3) ? null : reader.GetValue(3);
        }
        // An empty @search disables the filter. Otherwise CHARINDEX looks for the text anywhere in
        // the header, the details and the user name joined with spaces, with nulls treated as
        // empty.
        await using var command = new SqlCommand("SELECT COUNT(*) FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=2 AND ProgramNo=0 AND KayitId=@id AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)", connection)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", formMenu.SirketNo); command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@search", search ?? "");
        var total = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        // The same command and parameters are reused for the page: the count prefix is swapped for
        // the column list, and paging is appended. Ordering by date then id keeps pages stable
        // when dates tie. Page 3 gives offset 100, which is rows 101 to 150.
        command.CommandText = command.CommandText!.Replace("SELECT COUNT(*)", "SELECT Id,Tarih,Header,Details,KullaniciAdiSoyadi") + " ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY";
        command.Parameters.AddWithValue("@offset", (page - 1) * 50);
        var items = new List<object>();
        await using (var reader = await command.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct)) items.Add(new { id = reader.GetInt32(0), date = reader.IsDBNull(1) ? (DateTime?)null : reader.GetDateTime(1), header = reader.IsDBNull(2) ? "" : reader.GetString(2), details = reader.IsDBNull(3) ? "" : reader.GetString(3), user = reader.IsDBNull(4) ? "" : reader.GetString(4) });
        return new { createdBy, createdAt, modifiedBy, modifiedAt, items, total, empty = false };
    }

    /// <summary>
    /// Maps the mode to the matching flag. Any mode other than "edit" or "copy" is treated as
    /// create.
    /// </summary>
    private static void CheckPermission(CardPermissions p, string mode)
    {
        var allowed = mode == "edit" ? p.Edit : mode == "copy" ? p.Copy : p.Create;
        if (!allowed) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Reuses the customer list query with an id-equals filter and a page size of 1. A card is
    /// authorized only if the list's own scope rules return exactly one row for it.
    /// </summary>
    private async Task AuthorizeRow(int id, CancellationToken ct)
    {
        var filters = JsonSerializer.Serialize(new[] { new { field = "id", @operator = "eq", value = id.ToString() } });
        var rows = await scopeReader.ReadAsync(new CustomerListRequest(null, 1, 1, "all", "all", null, null, "code", false, null, null, null, filters, null, null), ct);
        if (rows.Items.Count != 1) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Saves a new, copied or edited card in one serializable transaction. The order is: normalize
    /// and validate the input, check permission and scope, lock and re-read the stored row, compare
    /// versions, merge the changes, check the code is unique and raise warnings, build the changed
    /// columns, then INSERT or UPDATE, log, run the optional hooks and commit.
    /// </summary>
    internal async Task<CardSaveResult> Save(SaveCustomerCard input, CancellationToken ct, CustomerCardSaveHooks? hooks = null)
    {
        // Location values are normalized before any validation, so every later check sees the
        // normalized form.
        input = input with { Values = CustomerLocationRules.Normalize(input.Values) };
        CustomerCardRules.ValidateMode(input.Mode, input.Id);
        CustomerCardRules.ValidateChanges(input.Values);
        CheckPermission(await Permissions(ct), input.Mode);
        if (Demo) return DemoCustomerCards.Save(input);
        var access = await formMenu.CariYetkileriniYukleAsync(ct);
        if (input.Id > 0) await AuthorizeRow(input.Id, ct);
        // The required-field list comes from the system database, so it is read before the company
        // connection and transaction open.
        var required = await Required(ct);
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var schema = await Schema(connection, null, ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The Before hook runs inside the transaction, before the card row is locked and read.
        if (hooks is not null) await hooks.Before(connection, transaction, ct);
        var original = input.Id > 0 ? await Read(connection, transaction, input.Id, schema, true, ct) : CustomerCardRules.Defaults();
        if (input.Id > 0)
        {
            // For an existing card, the stored values must be in scope and unchanged since the
            // client loaded them. A stale version gives 409.
            AssertScope(original, access);
            if (input.Version != CustomerCardRules.Fingerprint(original)) throw new CardRuleException("Cari başka bir işlemde değişti. Yeniden açıp kontrol edin.", 409);
        }
        // A copy starts from the copied original, and other modes from a fresh copy of it. Input
        // values then overwrite key by key, so a field absent from the input keeps its current
        // value.
        var values = input.Mode == "copy" ? CustomerCardRules.Copy(original) : new Dictionary<string, string?>(original);
        foreach (var change in input.Values) values[change.Key] = change.Value;
        // In edit mode only the keys the client sent are passed for validation. New and copy modes
        // pass null.
        CustomerCardRules.ValidateValues(values, required, input.Mode == "edit" ? input.Values.Keys : null);
        // The scope is checked again on the merged values, so an edit cannot move a card into an
        // authorization code, department or type the user may not use.
        AssertScope(values, access);
        CustomerCardRules.ValidateTypeTransition(input.Mode, original, values);
        var warnings = new List<string>();
        if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("VergiNo")) && string.IsNullOrWhiteSpace(values.GetValueOrDefault("TckNo"))) warnings.Add("missing-tax-id");
        // UPDLOCK/HOLDLOCK on the code check keeps another transaction from taking the same code
        // before this one commits. In edit mode the card's own id is excluded; otherwise @id is 0.
        await using var check = new SqlCommand("SELECT COUNT(*) FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND CariId<>@id", connection, transaction)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        check.Parameters.AddWithValue("@company", formMenu.SirketNo); check.Parameters.AddWithValue("@code", values["Kodu"]!); check.Parameters.AddWithValue("@id", input.Mode == "edit" ? input.Id : 0);
        if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) > 0) throw new CardRuleException("Cari kodu başka bir kartta kullanılıyor.", 409);
        // Duplicate-name and duplicate-tax-id checks apply only to new and copied cards, and they
        // add warnings rather than errors. The command is reused and each query adds its own
        // parameters.
        if (input.Mode != "edit")
        {
            check.CommandText = "SELECT COUNT(*) FROM dbo.Cariler WHERE SirketKodu=@company AND Adi=@name";
            check.Parameters.AddWithValue("@name", values["Adi"]!);
            if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) > 0) warnings.Add("duplicate-name");
            if (!warnings.Contains("missing-tax-id"))
            {
                // This runs only when at least one tax id is present. A match needs both the tax
                // number and the national id to match, with nulls compared as empty strings.
                check.CommandText = "SELECT COUNT(*) FROM dbo.Cariler WHERE SirketKodu=@company AND COALESCE(VergiNo,N'')=@tax AND COALESCE(TckNo,N'')=@national";
                check.Parameters.AddWithValue("@tax", values.GetValueOrDefault("VergiNo") ?? "");
                check.Parameters.AddWithValue("@national", values.GetValueOrDefault("TckNo") ?? "");
                if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) > 0) warnings.Add("duplicate-tax-id");
            }
        }
        // Confirm decides, from the client's acknowledgements, whether the collected warnings
        // block the save.
        CustomerCardRules.Confirm(warnings, input.Acknowledgements);
        // Edit writes only what the client sent. New and copy write every merged value whose field
        // is not read-only.
        var changes = input.Mode == "edit" ? new Dictionary<string, string?>(input.Values) :
            values.Where(p => CustomerCardFields.All.Any(f => f.Key == p.Key && !f.ReadOnly)).ToDictionary(p => p.Key, p => p.Value);
        // When an edit changes the code, the old code is kept in OncekiKodu. New cards start with
        // OncekiKodu and both accounting codes blank, and take the active company.
        if (input.Mode == "edit" && values["Kodu"] != original["Kodu"]) changes["OncekiKodu"] = original["Kodu"];
        if (input.Mode != "edit") { changes["MuhasebeKodu"] = ""; changes["MuhasebeNazimHesap"] = ""; changes["OncekiKodu"] = ""; changes["SirketKodu"] = formMenu.SirketNo; }
        var modules = electronicLicense.Read();
        // Module licensing is enforced only for keys the client actually sent, not for values
        // carried over from the original.
        CustomerElectronicRules.Demand(input.Values.Keys, modules.Invoice, modules.Dispatch);
        CustomerElectronicRules.MapScenarios(changes, values);
        // For each of these option fields, writing the code also writes its display label to the
        // paired column.
        foreach (var pair in new[] { ("KullanimTuru", "KullanimAdi"), ("SektorKodu", "SektorAdi"), ("OdemeTipi", "OdemeTipiYazi") })
            if (changes.ContainsKey(pair.Item1)) changes[pair.Item2] = CustomerCardRules.OptionLabel(pair.Item1, values.GetValueOrDefault(pair.Item1));
        var user = formMenu.AktifKullanici!;
        // Edits fill the Duzelten/Duzeltme audit columns and inserts fill the Ekleyen/Ekleme ones.
        // The timestamp is local time in round-trip format, which AddParameter parses back with
        // DateTime.Parse.
        var actor = input.Mode == "edit" ? "Duzelten" : "Ekleyen";
        changes[$"{actor}KullaniciId"] = user.Id.ToString();
        changes[$"{actor}KullaniciAdiSoyadi"] = $"{user.DisplayName} · Web App";
        changes[input.Mode == "edit" ? "DuzeltmeZamani" : "EklemeZamani"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        await ValidateLookups(connection, transaction, values, changes, access, ct);
        await using var command = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = settings.CommandTimeoutSeconds };
        var saved = new List<string>();
        // Keys with no column in this company's schema are skipped, unless the client itself sent
        // a non-empty value for one, which is an error. Parameters are numbered in the order of
        // the saved list, so @pN matches saved[N].
        foreach (var item in changes)
        {
            if (!schema.TryGetValue(item.Key, out var column))
            {
                if (input.Values.ContainsKey(item.Key) && !string.IsNullOrEmpty(item.Value)) throw new CardRuleException($"{item.Key} bu şirket şemasında bulunmuyor.");
                continue;
            }
            saved.Add(item.Key); AddParameter(command, "@p" + (saved.Count - 1), item.Value, column);
        }
        // An insert must supply every non-nullable column that has no identity, computed value,
        // default or timestamp type. Otherwise it fails with 409 before any SQL runs.
        if (input.Mode != "edit")
        {
            foreach (var column in schema.Values.Where(c => !c.Nullable && !c.Identity && !c.Generated && !c.Default && c.Type != "timestamp"))
                if (!saved.Contains(column.Name)) throw new CardRuleException("Şema zorunlu alanı henüz desteklenmiyor: " + column.Name, 409);
        }
        var id = input.Id;
        if (input.Mode == "edit")
        {
            command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@scope", formMenu.SirketNo);
            // The update is limited to this id and company, and anything other than exactly one
            // affected row is reported as a 409.
            command.CommandText = "UPDATE dbo.Cariler SET " + string.Join(',', saved.Select((n, i) => $"[{n}]=@p{i}")) + " WHERE CariId=@id AND SirketKodu=@scope";
            var affected = await command.ExecuteNonQueryAsync(ct);
            if (affected != 1) throw new CardRuleException("Cari kaydedilemedi.", 409);
        }
        else
        {
            // OUTPUT INSERTED.CariId returns the new identity value, which becomes the id used for
            // the log and the result.
            command.CommandText = $"INSERT INTO dbo.Cariler ({string.Join(',', saved.Select(n => $"[{n}]"))}) OUTPUT INSERTED.CariId VALUES ({string.Join(',', saved.Select((_, i) => $"@p{i}"))})";
            id = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        }
        await ErpBusinessLog.Write(connection, transaction, settings.CommandTimeoutSeconds, formMenu.SirketNo, user.Id, user.DisplayName,
            2, 0, id, input.Mode == "edit" ? "Cari Hesap Düzeltti" : "Cari Hesap Ekledi", input.Mode != "edit", ct);
        var receipt = new CardSaveResult(id, values["Kodu"]!);
        // The After hook sees the saved id and code inside the still-open transaction. If it
        // throws, the transaction is disposed without a commit.
        if (hooks is not null) await hooks.After(connection, transaction, receipt, ct);
        await transaction.CommitAsync(ct);
        return receipt;
    }

    /// <summary>
    /// Unrestricted access skips every check. An empty authorization code or department is allowed.
    /// Turu must parse as a short and must not be a hidden type, so a missing or non-numeric type
    /// is denied; for example, Turu "3" is denied when HiddenTypes contains 3.
    /// </summary>
    private void AssertScope(IReadOnlyDictionary<string, string?> values, CustomerAccess access)
    {
        if (access.Unrestricted) return;
        var code = values.GetValueOrDefault("YetkiKodu") ?? "";
        var department = values.GetValueOrDefault("BolumKodu") ?? "";
        if (code != "" && !access.Codes.Contains(code) ||
            department != "" && !access.Departments.Contains(department) ||
            !short.TryParse(values.GetValueOrDefault("Turu"), out var type) || access.HiddenTypes.Contains(type))
            throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Code, name, country and department are always required. Each company-settings column listed
    /// in MandatorySettings adds its mapped field when the column exists, is not null and converts
    /// to true. Distinct drops repeats.
    /// </summary>
    private async Task<IReadOnlyList<string>> Required(CancellationToken ct)
    {
        await using var connection = formMenu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand("SELECT * FROM dbo.Sirketler WHERE ID=@id", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", formMenu.AktifSirket!.Id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
        // Column names are collected first, so settings columns missing from an older company
        // table are skipped instead of failing on reader access.
        var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet();
        return new[] { "Kodu", "Adi", "Ulke", "BolumKodu" }.Concat(CustomerCardFields.MandatorySettings
            .Where(p => names.Contains(p.Key) && reader[p.Key] is not DBNull && Convert.ToBoolean(reader[p.Key])).Select(p => p.Value)).Distinct().ToArray();
    }

    /// <summary>
    /// Builds a case-insensitive map of dbo.Cariler's columns for the connection's database. If the
    /// table does not exist, OBJECT_ID is null and the map is empty.
    /// </summary>
    internal static async Task<Dictionary<string, Column>> Schema(SqlConnection connection, SqlTransaction? transaction, CancellationToken ct)
    {
        await using var command = new SqlCommand(@"SELECT c.name,t.name,c.max_length,c.precision,c.scale,c.is_nullable,c.is_identity,c.default_object_id,c.is_computed FROM sys.columns c JOIN sys.types t ON t.user_type_id=c.user_type_id WHERE c.object_id=OBJECT_ID(N'dbo.Cariler')", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(ct))
        {
            var name = reader.GetString(0);
            result[name] = new(name, reader.GetString(1), reader.GetInt16(2), reader.GetByte(3), reader.GetByte(4), reader.GetBoolean(5), reader.GetBoolean(6), reader.GetInt32(7) != 0, reader.GetBoolean(8));
        }
        return result;
    }

    /// <summary>
    /// Reads the card fields that exist in this company's schema and returns them as strings. It
    /// returns 404 when no row matches both the id and the active company.
    /// </summary>
    private async Task<Dictionary<string, string?>> Read(SqlConnection connection, SqlTransaction? transaction, int id, Dictionary<string, Column> schema, bool locked, CancellationToken ct)
    {
        var fields = CustomerCardFields.All.Select(f => f.Key).Where(schema.ContainsKey).ToArray();
        // With locked set, the UPDLOCK/HOLDLOCK hints keep the row from changing until the
        // surrounding transaction ends. The callers that pass true do so inside a transaction.
        await using var command = new SqlCommand($"SELECT {string.Join(',', fields.Select(n => $"[{n}]"))} FROM dbo.Cariler {(locked ? "WITH(UPDLOCK,HOLDLOCK)" : "")} WHERE CariId=@id AND SirketKodu=@company", connection, transaction) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", formMenu.SirketNo);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new CardRuleException("Cari bulunamadı.", 404);
        var result = new Dictionary<string, string?>();
        // Bits become "true" or "false", and dates become yyyy-MM-dd with the time dropped. Other
        // values use the invariant culture, so a decimal 12.5 becomes "12.5".
        for (var i = 0; i < fields.Length; i++) result[fields[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i) switch { bool b => b ? "true" : "false", DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), var v => Convert.ToString(v, CultureInfo.InvariantCulture)! };
        return result;
    }

    /// <summary>
    /// Turns one string value into a typed SQL parameter for the given column. Parse failures,
    /// values that are too long or out of range, and nulls for non-nullable columns all become
    /// CardRuleException.
    /// </summary>
    private static void AddParameter(SqlCommand command, string name, string? raw, Column column)
    {
        // text and ntext are sent as varchar(max) and nvarchar(max), with Length set to -1. Column
        // types outside the switch below are rejected.
        var clrType = column.Type is "text" or "ntext" ? column.Type == "ntext" ? "nvarchar" : "varchar" : column.Type;
        column = clrType == column.Type ? column : column with { Type = clrType, Length = -1 };
        var type = column.Type switch
        {
            "nvarchar" => SqlDbType.NVarChar, "varchar" => SqlDbType.VarChar, "nchar" => SqlDbType.NChar, "char" => SqlDbType.Char,
            "int" => SqlDbType.Int, "smallint" => SqlDbType.SmallInt, "tinyint" => SqlDbType.TinyInt, "bigint" => SqlDbType.BigInt,
            "bit" => SqlDbType.Bit, "decimal" or "numeric" => SqlDbType.Decimal, "money" => SqlDbType.Money,
            "datetime" => SqlDbType.DateTime, "datetime2" => SqlDbType.DateTime2, "date" => SqlDbType.Date, "float" => SqlDbType.Float,
            _ => throw new CardRuleException("Alan veri türü desteklenmiyor: " + column.Name)
        };
        var parameter = command.Parameters.Add(name, type);
        object? value = raw;
        if (type is SqlDbType.Char or SqlDbType.NChar or SqlDbType.NVarChar or SqlDbType.VarChar)
        {
            // max_length counts bytes, so n-types hold half as many characters: nvarchar(50) has
            // max_length 100 and capacity 50. A capacity of -1 means max and skips the length
            // check.
            var capacity = column.Length < 0 ? -1 : column.Length / (column.Type.StartsWith('n') ? 2 : 1);
            parameter.Size = capacity;
            if (raw?.Length > capacity && capacity >= 0)
                throw new CardRuleException($"{column.Name} en fazla {capacity} karakter olabilir.");
        }
        else if (string.IsNullOrWhiteSpace(raw)) value = null;
        else try
        {
            value = type switch
            {
                SqlDbType.Bit => bool.Parse(raw),
                SqlDbType.Int => int.Parse(raw, CultureInfo.InvariantCulture),
                SqlDbType.SmallInt => short.Parse(raw, CultureInfo.InvariantCulture),
                SqlDbType.TinyInt => byte.Parse(raw, CultureInfo.InvariantCulture),
                SqlDbType.BigInt => long.Parse(raw, CultureInfo.InvariantCulture),
                SqlDbType.Decimal or SqlDbType.Money => decimal.Parse(raw, CultureInfo.InvariantCulture),
                SqlDbType.Float => double.Parse(raw, CultureInfo.InvariantCulture),
                _ => DateTime.Parse(raw, CultureInfo.InvariantCulture)
            };
        }
        catch (FormatException) { throw new CardRuleException(column.Name + " değeri geçersiz."); }
        catch (OverflowException) { throw new CardRuleException(column.Name + " değeri sınır dışında."); }
        // Precision and scale come from the column. Values are rounded away from zero at the
        // column's scale, capped at 28, so "1.005" at scale 2 becomes 1.01. Money goes through the
        // decimal parser but is not rounded here.
        if (type == SqlDbType.Decimal)
        {
            parameter.Precision = column.Precision; parameter.Scale = column.Scale;
            if (value is decimal d) value = decimal.Round(d, Math.Min(28, (int)column.Scale), MidpointRounding.AwayFromZero);
        }
        if (value is null && !column.Nullable) throw new CardRuleException(column.Name + " boş bırakılamaz.");
        parameter.Value = value ?? DBNull.Value;
    }

    /// <summary>
    /// Builds the drop-down options: one list per LookupTables entry from the company database,
    /// then departments from the system database and authorization codes from the user's access.
    /// </summary>
    private async Task<Dictionary<string, IReadOnlyList<CardOption>>> Lookups(SqlConnection connection, CancellationToken ct)
    {
        var result = new Dictionary<string, IReadOnlyList<CardOption>>();
        foreach (var (field, table, value, label) in LookupTables)
        {
            // Tables with a SirketKodu column are filtered to the active company. Tables without
            // one return all their rows.
            var company = await HasColumn(connection, null, table, "SirketKodu", ct);
            await using var command = new SqlCommand($"SELECT CONVERT(nvarchar(100),[{value}]),CONVERT(nvarchar(300),[{label}]) FROM dbo.[{table}] {(company ? "WHERE SirketKodu=@company" : "")} ORDER BY [{value}]", connection);
            command.CommandTimeout = settings.CommandTimeoutSeconds;
            command.Parameters.AddWithValue("@company", formMenu.SirketNo);
            var rows = new List<CardOption>();
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) rows.Add(new(reader.GetString(0), reader.IsDBNull(1) ? reader.GetString(0) : reader.GetString(1)));
            result[field] = rows;
        }
        var access = await formMenu.CariYetkileriniYukleAsync(ct);
        await using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        await using var departments = new SqlCommand("SELECT BolumKodu,Adi FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", system)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        departments.Parameters.AddWithValue("@company", formMenu.SirketNo);
        var options = new List<CardOption>();
        await using (var reader = await departments.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
        {
            var code = Convert.ToString(reader.GetValue(0)) ?? "";
            // Departments outside a restricted user's allowed set are left out. Each label is
            // shown as "code · name".
            if (access.Unrestricted || access.Departments.Contains(code)) options.Add(new(code, code + " · " + Convert.ToString(reader.GetValue(1))));
        }
        result["BolumKodu"] = options;
        result["YetkiKodu"] = access.Codes.Select(c => new CardOption(c, c)).ToArray();
        return result;
    }

    /// <summary>
    /// Runs inside the save transaction against the merged values. It only checks lookup fields
    /// that are being written with a non-blank value.
    /// </summary>
    private async Task ValidateLookups(SqlConnection connection, SqlTransaction transaction, IReadOnlyDictionary<string, string?> values, IReadOnlyDictionary<string, string?> changes, CustomerAccess access, CancellationToken ct)
    {
        foreach (var (field, table, value, _) in LookupTables)
        {
            if (!changes.ContainsKey(field) || string.IsNullOrWhiteSpace(values.GetValueOrDefault(field))) continue;
            var company = await HasColumn(connection, transaction, table, "SirketKodu", ct);
            await using var command = new SqlCommand($"SELECT COUNT(*) FROM dbo.[{table}] WHERE [{value}]=@value {(company ? "AND SirketKodu=@company" : "")}", connection, transaction);
            command.Parameters.AddWithValue("@value", values[field]!); command.Parameters.AddWithValue("@company", formMenu.SirketNo);
            // Exactly one matching row is required, so both a missing value and a duplicated one
            // are rejected.
            if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) != 1) throw new CardRuleException(field + " seçimi geçersiz.");
        }
        // A department that is being written must exist for the active company in the system
        // database. An empty code fails this check.
        if (changes.ContainsKey("BolumKodu"))
        {
            await using var system = formMenu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            await using var command = new SqlCommand("SELECT COUNT(*) FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", system)
            { CommandTimeout = settings.CommandTimeoutSeconds };
            command.Parameters.AddWithValue("@company", formMenu.SirketNo); command.Parameters.AddWithValue("@code", values.GetValueOrDefault("BolumKodu") ?? "");
            if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) == 0) throw new CardRuleException("Şube / bölüm seçimi geçersiz.");
        }
        // Restricted users need the card's department in their allowed set, even when the
        // department is not changing. A null department is compared as an empty string.
        if (!access.Unrestricted && values.TryGetValue("BolumKodu", out var department) && !access.Departments.Contains(department ?? "")) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Looks up the table name with a dbo. prefix. A table that does not exist gives a null
    /// OBJECT_ID, a count of 0 and false.
    /// </summary>
    private static async Task<bool> HasColumn(SqlConnection connection, SqlTransaction? transaction, string table, string column, CancellationToken ct)
    {
        await using var command = new SqlCommand("SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=@column", connection, transaction);
        command.Parameters.AddWithValue("@table", "dbo." + table); command.Parameters.AddWithValue("@column", column);
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct)) > 0;
    }

    /// <summary>
    /// Returns the electronic invoice or dispatch labels registered for a tax id. The request needs
    /// the same mode permission and row authorization as the card. It also needs a license for the
    /// module matching the kind.
    /// </summary>
    internal async Task<object> ElectronicLabels(CustomerElectronicLabelQuery input, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(input.Mode, input.Id);
        CheckPermission(await Permissions(ct), input.Mode);
        if (input.Id > 0 && !Demo) await AuthorizeRow(input.Id, ct);
        CustomerElectronicRules.Table(input.Kind, input.Type);
        var tax = CustomerElectronicRules.Tax(input.VergiNo, input.TckNo);
        var license = Demo ? (Invoice: true, Dispatch: true) : electronicLicense.Read();
        // Kind "invoice" demands the Efatura module. Any other kind that passed the Table check
        // demands EIrsaliye.
        CustomerElectronicRules.Demand([input.Kind == "invoice" ? "Efatura" : "EIrsaliye"], license.Invoice, license.Dispatch);
        if (Demo) return new { labels = new[] { new { mail = $"urn:mail:demo-{input.Kind}-{input.Type.ToLowerInvariant()}@example.test" } }, named = true };
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await ElectronicLabelStore.Read(connection, tax, input.Kind, input.Type, settings.CommandTimeoutSeconds, ct);
    }

    /// <summary>
    /// Lists up to 100 matching customers on the first page. The list uses the "allactive" filter
    /// and leaves out rows whose type name is the archive type. The total comes from the list
    /// reader and can exceed the number of items returned.
    /// </summary>
    internal async Task<object> QuickTransactionCustomers(string? search, CancellationToken ct)
    {
        if ((search?.Length ?? 0) > 100) throw new CardRuleException("Arama en fazla 100 karakter olabilir.");
        if (Demo) return new { items = CustomerLookupReader.Demo(), total = 1 };
        await QuickTransactionAccess(ct);
        var rows = await scopeReader.ReadAsync(new CustomerListRequest(search, 1, 100, "allactive", "all", null, null, "code", false, null, null, null,
            """[{"field":"typeName","operator":"neq","value":"Arşiv"}]""", null, null), ct);
        return new { items = rows.Items.Select(c => new { id = c.Id, code = c.Code, name = c.Name }), total = rows.Total };
    }

    /// <summary>
    /// Reads the user's quick-transaction flags from the system database. Non-admins need the
    /// quick-entry flag stored as true; a null or false value is denied.
    /// </summary>
    private async Task<(CustomerAccess Access, bool ShowDocuments, bool SuppressPrices)> QuickTransactionAccess(CancellationToken ct)
    {
        var access = await formMenu.CariYetkileriniYukleAsync(ct);
        var user = formMenu.AktifKullanici ?? throw new ErpAccessDeniedException();
        await using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null, "SELECT YetkiCariHizliFisFatura,DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // SingleOrDefault throws when more than one row matches.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!user.Admin && row["YetkiCariHizliFisFatura"] is not (true)) throw new ErpAccessDeniedException();
        // Admins see hidden documents and never have prices suppressed. For other users both
        // depend on their stored flags.
        return (access, user.Admin || row["GizliBelgeKullanimi"] is true, !user.Admin && row["DigerYetkiFiyatTutarsalAlanlarKapali"] is true);
    }

    /// <summary>
    /// Loads the quick-transaction view for one card after the row check and the quick-transaction
    /// access check. It passes the user's scope and display flags to the store.
    /// </summary>
    internal async Task<object> QuickTransactions(int id, CancellationToken ct)
    {
        if (id <= 0) throw new CardRuleException("Yeni işlem için bir cari seçin.");
        if (Demo)
        {
            var demo = DemoCustomerCards.Read(id);
            return new { customer = new { id, code = demo["Kodu"], name = demo["Adi"] }, balances = new Dictionary<string, decimal>(), risk = (decimal?)0, transactionCount = 0, empty = true };
        }
        await AuthorizeRow(id, ct);
        var users = await QuickTransactionAccess(ct);
        await using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new CustomerQuickTransactionStore(connection, formMenu.SirketNo, settings.CommandTimeoutSeconds).Load(id, users.Access, users.ShowDocuments, users.SuppressPrices, ct);
    }

    /// <summary>
    /// Looks up taxpayer details for the given tax id through an external service. The query id is
    /// derived and validated before the demo check, so demo mode still reports invalid ids before
    /// refusing with 409.
    /// </summary>
    internal async Task<object> QueryTaxpayer(CustomerTaxpayerQuery input, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(input.Mode, input.Id);
        CheckPermission(await Permissions(ct), input.Mode);
        if (input.Id > 0 && !Demo) await AuthorizeRow(input.Id, ct);
        var tax = CustomerTaxpayerRules.QueryId(input.VergiNo, input.TckNo);
        if (Demo) throw new CardRuleException("Örnek ortamda TÜRMOB sorgusu yapılamaz; gerçek mükellef verisi kullanılmaz.", 409);
        await using var connection = formMenu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand("SELECT TnbKullaniciAdi,TnbKullaniciSifresi,Adi FROM dbo.Sirketler WHERE ID=@id", connection)
        { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", formMenu.AktifSirket!.Id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
        var user = Convert.ToString(reader.GetValue(0)); var secret = Convert.ToString(reader.GetValue(1)); var company = Convert.ToString(reader.GetValue(2));
        // The company's stored service user and key must both be present, or the request fails
        // with 409 before any outside call.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(secret)) throw new CardRuleException("Mükellef sorgulama için şirket tanımlarında TÜRMOB kullanıcı TCK No ve entegrasyon anahtarı gereklidir.", 409);
        var license = await ErpTaxpayerClient.LicenseKey(config, ct);
        // The request carries the tax id, the active user's display name, the company name and the
        // company's service user and key, together with a license key read from configuration. The
        // reply is mapped onto card fields.
        var data = await ErpTaxpayerClient.Query(new Uri("https://taxpayer-query.example/VknoService.asmx"), license, tax, formMenu.AktifKullanici!.DisplayName, company ?? "", user, secret, ct);
        return new { customer = CustomerTaxpayerRules.Map(data, tax) };
    }
}
