/*
 * Serves the admin-only company definition screen: it lists companies, opens one definition with
 * its field catalog and lookup lists, saves changes together with division and bank-account child
 * rows, and deletes a bare company record. Every entry point calls Demand first, which loads the
 * menu state that later supplies the active user, the active company and the connections. Open,
 * Save, DeletePreview and Delete work on the system connection inside a serializable transaction.
 * Concurrency control compares the client's version string with CompanyDefinitionStore.Version of
 * a fresh snapshot, and a mismatch is refused with 409. Lookups and reference checks reach a
 * company's own database either through a separate connection or through a three-part name prefix
 * inside the system transaction.
 */
using System.Globalization;
using System.Text.Json;
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The optional protection provider is needed only when a save carries one of the two password
/// fields; without it those saves throw InvalidOperationException. Otherwise it is passed on,
/// possibly null, to the integration validator.
/// </summary>
internal sealed class CompanyDefinitionService(FormMenu menu, CompanyDefinitionStore store, CompanyDefinitionCatalog catalog, SqlCompanyCatalog companies, ErpDatabaseSettings settings, IConfiguration configuration, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider? protection = null)
{
    /// <summary>
    /// The configuration check runs before the menu is loaded, so demo or unconfigured setups get
    /// 409 without touching the database. The admin test is "!= true", so a missing user or a null
    /// Admin flag is denied just like false.
    /// </summary>
    private async Task Demand(CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Şirket Tanımı ERP bağlantısı ve yönetici girişi gerektirir.", 409);
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Joins the active user id and company id, for example user 7 in company 3 gives "7:3". It
    /// dereferences AktifKullanici with "!", so it is only valid after Demand has loaded the menu.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket.Id}";

    internal async Task<object> List(CancellationToken ct)
    {
        await Demand(ct);
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Ordering by code and then ID keeps rows with equal codes in a stable order.
        var rows = await store.Read(c, null, "SELECT ID id,SirketKodu,Adi,[Yıl],DovizTuru FROM dbo.Sirketler ORDER BY SirketKodu,ID", ct);
        return new { rows, scope = Scope };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        await Demand(ct);
        // Id 0 means a blank form for a new company, and negative ids are refused. A positive id
        // that does not exist is left to store.State.
        if (id < 0) throw new CardRuleException("Şirket kimliği geçersiz.", 400);
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Schema, snapshot and the company list are read under one serializable transaction so
        // they agree with each other. It is committed before the lookups, which use other
        // connections.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var schema = await store.Schema(c, t, "Sirketler", ct);
        // Column names of Sirketler, matched case-insensitively. Catalog fields without a column
        // are still listed but marked persisted=false and receive no value.
        var available = schema.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var snapshot = id == 0 ? null : await store.State(c, t, id, ct);
        var row = snapshot == null ? new Dictionary<string, object?>() : (Dictionary<string, object?>)snapshot["company"]!;
        // The EntegratorTuru field is forced read-only with a single fixed option, whatever the
        // catalog says. For lookupSource, a buttonEdit control wins over the CariId suffix, so a
        // field matching both gets "accounts".
        var fields = catalog.Fields.Select(f => new
        {
            key = f.Key,
            label = f.Label,
            tab = f.Tab,
            subtab = f.Subtab,
            section = f.Section,
            readOnly = f.ReadOnly || f.Key == "EntegratorTuru",
            readOnlyReason = f.Key == "EntegratorTuru" ? "Entegratör türü Quantum Smart olarak sabittir." : (string?)null,
            fixedValue = f.Key == "EntegratorTuru" ? "Quantum Smart" : (string?)null,
            kind = f.Kind,
            secret = f.Secret,
            placeholder = f.Placeholder,
            options = f.Key == "EntegratorTuru" ? new[] { "Quantum Smart" } : f.Options,
            optionIndex = f.OptionIndex,
            order = f.Order,
            lookupSource = f.Control.StartsWith("buttonEdit", StringComparison.Ordinal) ? "accounts" : f.Key.EndsWith("CariId", StringComparison.Ordinal) ? "customers" : null,
            persisted = available.Contains(f.Key),
            maxLength = MaxLength(schema, f.Key)
        }).ToArray();
        // Secret fields always come back as null, so stored secrets are never sent to the client;
        // maskedSecrets below reports only whether one exists. Decimals are formatted with the
        // invariant culture, so 12.5m becomes "12.5" on any server culture.
        var values = catalog.Fields.Where(f => available.Contains(f.Key)).ToDictionary(f => f.Key, f => f.Secret ? (object?)null : row.GetValueOrDefault(f.Key) is decimal d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : row.GetValueOrDefault(f.Key));
        // New-company defaults: a boolean is true only when the catalog default is JSON true, a
        // date is January 1 of the current year, and text is empty unless it is an address field
        // with a string default. Other kinds get null. Save repeats the same rule, so both places
        // must change together.
        if (id == 0)
            foreach (var f in catalog.Fields.Where(f => available.Contains(f.Key) && !f.Secret))
                values[f.Key] = f.Kind == "boolean" ? f.Default.ValueKind == System.Text.Json.JsonValueKind.True : f.Kind == "date" ? new DateTime(DateTime.Today.Year, 1, 1) : f.Kind == "text" ? HksRules.AddressFields.Contains(f.Key) && f.Default.ValueKind == System.Text.Json.JsonValueKind.String ? f.Default.GetString()! : "" : null;
        if (id == 0)
        {
            // The current year and currency 1 override the generic defaults. Save sets the same
            // values for a new company that is not a copy.
            values["Yıl"] = DateTime.Today.Year;
            values["DovizTuru"] = 1;
        }
        // Labels are built as "code - name", and a null name gives "code - " rather than a null
        // label.
        var all = await store.Read(c, t, "SELECT ID id,SirketKodu code,SirketKodu+N' - '+COALESCE(Adi,N'') label FROM dbo.Sirketler ORDER BY [Yıl],Adi", ct);
        await t.CommitAsync(ct);
        string? connectionWarning = null;
        var options = new Dictionary<string, object?>();
        // Lookups run only for existing companies and use that company's own database. SQL error
        // 4060 (database cannot be opened) becomes a warning so the form still opens; any other
        // error propagates.
        if (id > 0)
            try
            {
                options = await Lookups(id, ct);
            }
            catch (SqlException x) when (x.Number == 4060)
            {
                connectionWarning = "Şirket veritabanı açılamadı (SQL 4060). Şirketin veritabanı adı, veritabanının çevrimiçi olması ve SQL erişim yetkisi kontrol edilmelidir. Tanım bilgileri açıldı; cari ve muhasebe seçimleri yüklenemedi. Mevcut değerler korunur.";
            }
        await using var business = menu.SirketBaglantisiOlustur();
        await business.OpenAsync(ct);
        // Currencies are read from the active company's database, not from the company being
        // opened.
        var currencies = await store.Read(business, null, "SELECT DovizTuru id,Aciklama label FROM dbo.Dovizturleri ORDER BY DovizTuru,Aciklama", ct);
        // A missing or null stored integrator counts as 0, which produces no warning. Any non-zero
        // value warns that saving keeps the current integrator.
        string? entegratorWarning = Convert.ToInt32(row.GetValueOrDefault("EntegratorTuru") ?? 0) == 0 ? null : "Kayıtlı şirket harici entegratör kullanıyor. Diğer bilgileri mevcut türü koruyarak kaydedebilirsiniz. Quantum Smart’a geçmek için E-Entegratör Bilgileri sekmesindeki Quantum Smart’a Geç komutunu kullanıp Kaydet’e basın.";
        // version is null for a new company. Divisions and bank accounts fall back to empty lists
        // when there is no snapshot.
        return new { id, scope = Scope, version = snapshot == null ? null : CompanyDefinitionStore.Version(snapshot), fields, displayControls = catalog.DisplayControls, values, warning = entegratorWarning, connectionWarning, maskedSecrets = catalog.Fields.Where(f => f.Secret).ToDictionary(f => f.Key, f => row.GetValueOrDefault(f.Key) is string s && s.Length > 0), divisions = snapshot?.GetValueOrDefault("divisions") ?? new List<object>(), bankAccounts = snapshot?.GetValueOrDefault("bankAccounts") ?? new List<object>(), companies = all, currencies, lookupData = options };
    }

    /// <summary>
    /// Resolves the company's connection string through SqlCompanyCatalog and filters both lists by
    /// resolved.SectorCode. Customers must be active, and accounts must satisfy the leaf condition
    /// from SqlCardCodeLookup.AccountingLeaf.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Lookups(int id, CancellationToken ct)
    {
        await Demand(ct);
        var resolved = await companies.ResolveAsync(id, ct);
        await using var c = new SqlConnection(resolved.ConnectionString);
        await c.OpenAsync(ct);
        return new()
        {
            ["customers"] = await store.Read(c, null, "SELECT CariId id,Kodu+N' - '+COALESCE(Adi,N'') label FROM dbo.Cariler WHERE SirketKodu=@company AND Aktif=1 ORDER BY Kodu,CariId", ct, ("@company", resolved.SectorCode)),
            ["accounts"] = await store.Read(c, null, "SELECT a.Kod id,a.Kod+N' - '+COALESCE(a.Adi,N'') label FROM dbo.MuhasebeHesapPlani a WHERE a.SirketKodu=@company AND " + SqlCardCodeLookup.AccountingLeaf("a") + " ORDER BY a.Kod,a.Id", ct, ("@company", resolved.SectorCode))
        };
    }

    /// <summary>
    /// Returns 0 when the key has no column. The stored length is halved for nvarchar and nchar, so
    /// a reported length of 100 gives 50 characters; ConvertValue applies the same halving when it
    /// enforces the limit.
    /// </summary>
    private static int MaxLength(List<Dictionary<string, object?>> schema, string key)
    {
        var column = schema.FirstOrDefault(x => Convert.ToString(x["name"]) == key);
        if (column == null)
            return 0;
        var length = Convert.ToInt32(column["length"]!);
        var type = Convert.ToString(column["type"])!;
        return type is "nvarchar" or "nchar" ? length / 2 : length;
    }

    /// <summary>
    /// A client value typed by its column's SQL type; null stays null. Text longer than the column
    /// and a value of the wrong kind are refused with 400.
    /// </summary>
    private static object? ConvertValue(CompanyDefinitionField f, JsonElement value, Dictionary<string, object?> column)
    {
        // JSON null and an absent value both clear the column instead of failing.
        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return null;
        var type = Convert.ToString(column["type"])!;
        try
        {
            switch (type)
            {
                // Accepts a JSON boolean or a number, where any non-zero number means true. A
                // string such as "true" makes GetInt32 throw InvalidOperationException, which
                // becomes a 400.
                case "bit": return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : value.GetInt32() != 0;
                // Numeric strings are parsed with the invariant culture: "12" gives 12, while
                // "1.5" throws FormatException and is refused.
                case "tinyint" or "smallint" or "int": return value.ValueKind == JsonValueKind.String ? int.Parse(value.GetString()!, CultureInfo.InvariantCulture) : value.GetInt32();
                case "bigint": return value.ValueKind == JsonValueKind.String ? long.Parse(value.GetString()!, CultureInfo.InvariantCulture) : value.GetInt64();
                // float and real columns are also returned as decimal, and numeric strings use "."
                // as the decimal separator.
                case "decimal" or "numeric" or "money" or "smallmoney" or "float" or "real": return value.ValueKind == JsonValueKind.String ? decimal.Parse(value.GetString()!, CultureInfo.InvariantCulture) : value.GetDecimal();
                // A date must be a JSON string that GetDateTime can parse. Any other JSON kind
                // throws, and the catch turns that into a 400.
                case "date" or "datetime" or "datetime2" or "smalldatetime": return value.GetDateTime();
            }
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException) { throw new CardRuleException($"{f.Label} değeri geçersiz.", 400); }
        // Every type not handled above falls through to here and must arrive as a JSON string; for
        // example, a number sent for a varchar column is refused.
        if (value.ValueKind != JsonValueKind.String) throw new CardRuleException($"{f.Label} değeri geçersiz.", 400);
        var text = value.GetString()!;
        var length = Convert.ToInt32(column["length"]!);
        if (type is "nvarchar" or "nchar") length /= 2;
        // A length of 0, or a text/ntext column, skips the limit. For example, an nvarchar column
        // reported as 40 allows 20 characters, so a 21-character value is refused.
        if (length > 0 && type is not ("text" or "ntext") && text.Length > length) throw new CardRuleException($"{f.Label} en fazla {length} karakter olabilir.", 400);
        return text;
    }

    /// <summary>
    /// Steps run in this order: check the request shape, open the transaction, compare versions,
    /// build changes from a copy source, defaults and client input, validate, check references,
    /// write the company, handle child rows, audit, then commit. Any throw before commit leaves the
    /// transaction uncommitted, and disposing it rolls everything back.
    /// </summary>
    internal async Task<object> Save(CompanyDefinitionSave input, CancellationToken ct)
    {
        await Demand(ct);
        // Changes are keyed by field, so a request with more entries than the catalog has fields
        // cannot be valid.
        if (input.Id < 0 || input.Changes.Count > catalog.Fields.Length) throw new CardRuleException("Şirket isteği geçersiz.", 400);
        int[] deleted = input.DeletedBankAccountIds ?? [], removedDivisions = input.DeletedDivisionIds ?? [];
        // Deleted ids must be positive, distinct and at most 1000. The division list must also be
        // sent, because SaveChildren checks that every surviving existing row appears in it.
        if (removedDivisions.Length > 1000 || removedDivisions.Any(id => id <= 0) || removedDivisions.Distinct().Count() != removedDivisions.Length || (removedDivisions.Length != 0 && input.Divisions == null))
            throw new CardRuleException("Silinecek bölümler veya bölüm listesi geçersiz.", 400);
        // The catalog checks run before any database work when a company is created or divisions
        // are removed. They run again just before commit.
        if (input.Id == 0 || removedDivisions.Length != 0) catalog.VerifyLifecycle();
        if (deleted.Length > 1000 || deleted.Any(id => id <= 0) || deleted.Distinct().Count() != deleted.Length || (deleted.Length != 0 && input.BankAccounts == null))
            throw new CardRuleException("Silinecek şirket banka hesapları geçersiz veya hesap listesi eksik.", 400);
        if (deleted.Length != 0) catalog.VerifyBankAccountDeletion();
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var schema = await store.Schema(c, t, "Sirketler", ct);
        var snapshot = input.Id == 0 ? null : await store.State(c, t, input.Id, ct);
        // An existing company needs the exact version the client opened; a missing version counts
        // as stale.
        if (input.Id > 0 && (input.Version == null || CompanyDefinitionStore.Version(snapshot!) != input.Version))
            throw new CardRuleException("Şirket veya bağlı kayıtlar başka bir kullanıcı tarafından değiştirildi. Formu yeniden açın.", 409);
        var existing = snapshot == null ? new Dictionary<string, object?>() : (Dictionary<string, object?>)snapshot["company"]!;
        // merged is the full record (stored, copied, defaulted and client values) used by the
        // validators. changes holds only the columns to write.
        var merged = new Dictionary<string, object?>(existing, StringComparer.OrdinalIgnoreCase);
        var changes = new Dictionary<string, object?>();
        if (input.CopyFromId != null)
        {
            // Copying is allowed only into a new company, and the source's version must match what
            // the client saw.
            if (input.Id != 0 || input.CopyFromId <= 0) throw new CardRuleException("Şirket kopya isteği geçersiz.", 400);
            var copied = await store.State(c, t, input.CopyFromId.Value, ct);
            if (input.CopyVersion != CompanyDefinitionStore.Version(copied)) throw new CardRuleException("Kopyalanan şirket değişti; yeniden açın.", 409);
            var source = (Dictionary<string, object?>)copied["company"]!;
            if (Convert.ToInt32(source.GetValueOrDefault("EntegratorTuru") ?? 0) != 0) throw new CardRuleException("Harici entegratör şirketi Quantum Smart şirketine kimlik bilgileriyle kopyalanamaz.", 409);
            // Copies every catalog field that has a column, secret fields included, except keys
            // starting with "Xslt", which are cleared. The column match here is case-sensitive.
            foreach (var f in catalog.Fields.Where(f => schema.Any(col => Convert.ToString(col["name"]) == f.Key))) changes[f.Key] = merged[f.Key] = f.Key.StartsWith("Xslt", StringComparison.Ordinal) ? null : source.GetValueOrDefault(f.Key);
        }
        if (input.Id == 0)
        {
            // Defaults fill only the fields the copy did not set, using the same rule as Open.
            foreach (var f in catalog.Fields.Where(f => schema.Any(col => Convert.ToString(col["name"]) == f.Key) && !changes.ContainsKey(f.Key)))
                changes[f.Key] = merged[f.Key] = f.Kind == "boolean" ? f.Default.ValueKind == System.Text.Json.JsonValueKind.True : f.Kind == "date" ? new DateTime(DateTime.Today.Year, 1, 1) : f.Kind == "text" ? HksRules.AddressFields.Contains(f.Key) && f.Default.ValueKind == System.Text.Json.JsonValueKind.String ? f.Default.GetString()! : "" : null;
            // A copy keeps the source's year and currency. A new company's integrator is always
            // forced to 0, overriding the copied value.
            if (input.CopyFromId == null) { changes["Yıl"] = merged["Yıl"] = DateTime.Today.Year; changes["DovizTuru"] = merged["DovizTuru"] = 1; }
            changes["EntegratorTuru"] = merged["EntegratorTuru"] = 0;
        }
        // Client values are applied last, so they override both copied and default values. Each
        // key must be a known, writable catalog field that has a column.
        foreach (var pair in input.Changes)
        {
            var f = catalog.Fields.SingleOrDefault(f => f.Key == pair.Key) ?? throw new CardRuleException("Bilinmeyen şirket alanı.", 400);
            if (f.ReadOnly) throw new CardRuleException($"{f.Label} ERP kaynağında salt okunurdur; değiştirilemez.", 400);
            var column = schema.SingleOrDefault(s => Convert.ToString(s["name"]) == f.Key) ?? throw new CardRuleException($"{f.Label} ERP şemasında bulunamadı.", 400);
            var value = ConvertValue(f, pair.Value, column);
            // Only the int 0 is accepted for the integrator; null or any other value is refused.
            if (f.Key == "EntegratorTuru" && !(value is int changedIntegrator && changedIntegrator == 0)) throw new CardRuleException("Entegratör türü yalnız Quantum Smart olabilir.", 400);
            changes[f.Key] = merged[f.Key] = value;
        }
        // URL fields are passed to the address helpers only when the client sent a non-blank
        // value. The return value is not used, so these calls act as checks.
        if (input.Changes.ContainsKey("BrasarelServiceUrl") && changes.GetValueOrDefault("BrasarelServiceUrl") is string brasarel && !string.IsNullOrWhiteSpace(brasarel))
            BrasarelClient.Address(brasarel);
        foreach (var key in new[] { "MaterialImageDownloadUrl", "MaterialImageUploadUrl" })
            if (input.Changes.ContainsKey(key) && changes.GetValueOrDefault(key) is string material && !string.IsNullOrWhiteSpace(material))
                MaterialImageCompany.Address(material);
        // Any string the client sends, empty ones included, is replaced by its protected form
        // before it is written.
        if (input.Changes.ContainsKey("MaterialImagePassword") && changes.GetValueOrDefault("MaterialImagePassword") is string materialPassword)
            changes["MaterialImagePassword"] = MaterialImageCompany.Protect(materialPassword, protection ?? throw new InvalidOperationException("Merkez resim parola koruması kullanılamıyor."));
        if (input.Changes.ContainsKey("BrasarelPassword") && changes.GetValueOrDefault("BrasarelPassword") is string brasarelPassword)
            changes["BrasarelPassword"] = BrasarelCompany.Protect(brasarelPassword, protection ?? throw new InvalidOperationException("Brasarel parola koruması kullanılamıyor."));
        // The first validator receives all changes plus the client keys. The next two receive only
        // the keys the client sent, so copied and default values skip them.
        FourIntegrationCompany.ValidateChanges(changes, input.Changes.Keys, protection);
        ElectronicServiceAddresses.ValidateChanges(changes.Where(pair => input.Changes.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value));
        HksRules.ValidateAddressChanges(changes.Where(pair => input.Changes.ContainsKey(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value));
        // The numbering flag may only arrive through its partner field, which the coupled rule
        // below copies into it. Sending the partner alone sets both fields; sending only this
        // field is refused.
        if (changes.ContainsKey("EfaturaEarsivGonderilirkenNumaralandirilsin") && !changes.ContainsKey("EfaturaEarsivNumaraGonderirkenverilsin")) throw new CardRuleException("Numaralandırma ortak kontrol üzerinden değiştirilmelidir.", 400);
        // The sector name is derived below and cannot be sent without the sector.
        if (changes.ContainsKey("SirketSektorAdi") && !changes.ContainsKey("SirketSektor")) throw new CardRuleException("İşletme sektörü adı sektör seçimiyle birlikte değiştirilmelidir.", 400);
        string[][] coupledRules = [["EfaturaEarsivNumaraGonderirkenverilsin", "EfaturaEarsivGonderilirkenNumaralandirilsin"]];
        foreach (var keys in coupledRules)
            if (changes.TryGetValue(keys[0], out var changedValue))
            {
                if (!schema.Any(s => Convert.ToString(s["name"]) == keys[1])) throw new CardRuleException("Bağlı numaralandırma alanı ERP şemasında eksik.", 400);
                changes[keys[1]] = merged[keys[1]] = changedValue;
            }
        if (changes.ContainsKey("SirketSektor"))
        {
            var sector = catalog.Fields.Single(f => f.Key == "SirketSektor");
            // The name is the catalog option at the sector's index, so sector 2 gives Options[2].
            // A null sector clears the name.
            changes["SirketSektorAdi"] = merged["SirketSektorAdi"] = merged["SirketSektor"] == null ? null : sector.Options[Convert.ToInt32(merged["SirketSektor"])];
        }
        // Rules see the merged record and the integrator stored before this save, which is 0 for a
        // new company.
        CompanyDefinitionRules.Validate(merged, Convert.ToInt32(existing.GetValueOrDefault("EntegratorTuru") ?? 0));
        var code = Convert.ToString(merged["SirketKodu"])!;
        // Equals compares stored and merged values, so resending an unchanged code or database
        // setting still passes.
        if (input.Id > 0 && new[] { "SirketKodu", "DatabaseAyri", "DatabaseAdi", "SqlDatabaseName" }.Any(k=>changes.ContainsKey(k)&&!Equals(existing.GetValueOrDefault(k),merged.GetValueOrDefault(k))))
            throw new CardRuleException("Mevcut şirket kodu veya veritabanı bağlantısı değişikliği ilişkili kayıtların taşınmasını gerektirir. Bu değişiklik webde henüz desteklenmiyor.", 409);
        // UPDLOCK and HOLDLOCK keep the matching range locked until commit, so a concurrent save
        // cannot take the same code in between. For a new company ID<>0 matches every row.
        var duplicate = await store.Read(c, t, "SELECT ID FROM dbo.Sirketler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@code AND ID<>@id", ct, ("@code", code), ("@id", input.Id));
        if (duplicate.Count > 0) throw new CardRuleException("Şirket kodu başka bir şirkette kullanılmış.", 409);
        string database;
        bool isolated;
        if (input.Id > 0)
        {
            var resolved = await companies.ResolveAsync(c, t, input.Id, ct);
            // An existing company uses the database named in its resolved connection string, read
            // within the same transaction.
            database = new SqlConnectionStringBuilder(resolved.ConnectionString).InitialCatalog;
        }
        else
        {
            // This connection is never opened; only its Database name is read, as the target when
            // the new company does not use a separate database.
            await using var sourceCompany = menu.SirketBaglantisiOlustur();
            isolated = merged.GetValueOrDefault("DatabaseAyri") is true;
            database = isolated ? Convert.ToString(merged.GetValueOrDefault("SqlDatabaseName")) ?? "" : sourceCompany.Database;
        }
        if (string.IsNullOrWhiteSpace(database)) throw new CardRuleException("Şirket veritabanı belirlenemedi.", 409);
        // Brackets the name and doubles any "]", so the name a]b becomes "[a]]b].dbo.". scalar
        // then rewrites every "dbo." so the query hits that database inside the system
        // transaction.
        var prefix = "[" + database.Replace("]", "]]") + "].dbo.";
        Task<List<Dictionary<string, object?>>> scalar(string sql, params (string, object?)[] args) => store.Read(c, t, sql.Replace("dbo.", prefix, StringComparison.Ordinal), ct, args);
        // A changed currency must exist in the target database's currency table; null is refused.
        if (changes.TryGetValue("DovizTuru", out var currency) && (currency == null || (await scalar("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@currency", ("@currency", currency))).Count == 0))
            throw new CardRuleException("Geçerli döviz türü seçin.", 400);
        // A non-blank previous-year code must match exactly one company row on the system
        // database.
        if (changes.TryGetValue("GecenYilSirketKodu", out var previousYear) && !string.IsNullOrWhiteSpace(Convert.ToString(previousYear)) && (await store.Read(c, t, "SELECT ID FROM dbo.Sirketler WITH(HOLDLOCK) WHERE SirketKodu=@code", ct, ("@code", previousYear))).Count != 1)
            throw new CardRuleException("Geçen yıl şirketi bulunamadı.", 400);
        // Non-blank text account fields must match exactly one leaf account under the saved
        // company code in the target database.
        foreach (var f in catalog.Fields.Where(a => a.Control.StartsWith("buttonEdit", StringComparison.Ordinal) && a.Kind == "text"))
            if (changes.TryGetValue(f.Key, out var account) && !string.IsNullOrWhiteSpace(Convert.ToString(account)) && (await scalar("SELECT a.Id FROM dbo.MuhasebeHesapPlani a WHERE a.SirketKodu=@code AND a.Kod=@account AND " + SqlCardCodeLookup.AccountingLeaf("a"), ("@code", code), ("@account", account))).Count != 1)
                throw new CardRuleException($"{f.Label}: hareket gören alt muhasebe hesabı seçin.", 400);
        // Customer ids greater than 0 must be active customers of the saved code; 0 and null are
        // skipped.
        foreach (var f in catalog.Fields.Where(a => a.Control.StartsWith("gridLookUpEdit", StringComparison.Ordinal) && a.Key.EndsWith("CariId", StringComparison.Ordinal)))
            if (changes.TryGetValue(f.Key, out var customer) && Convert.ToInt32(customer ?? 0) > 0 && (await scalar("SELECT CariId FROM dbo.Cariler WHERE SirketKodu=@code AND Aktif=1 AND CariId=@id", ("@code", code), ("@id", customer))).Count != 1)
                throw new CardRuleException($"{f.Label}: aktif şirket carisi seçin.", 400);
        var savedId = await store.Write(c, t, "Sirketler", input.Id, changes, ct);
        // A new company has no division rows, so any requested division deletion fails the
        // ownership check.
        var divisionRows = snapshot == null ? new List<Dictionary<string, object?>>() : (List<Dictionary<string, object?>>)snapshot["divisions"]!;
        foreach (var id in removedDivisions)
        {
            if (!divisionRows.Any(r => Convert.ToInt32(r["ID"]) == id)) throw new CardRuleException("Silinecek bölüm bu şirkete ait değil.", 409);
            await store.DeleteDivision(c, t, id, code, database, ct);
        }
        // Rows that were just deleted are removed from the existing list so SaveChildren's
        // completeness check does not require them.
        if (input.Divisions != null) await SaveChildren(c, t, "Bolumler", code, input.Divisions, divisionRows.Where(r => !removedDivisions.Contains(Convert.ToInt32(r["ID"]))).ToList(), ct);
        var bankRows = snapshot == null ? new List<Dictionary<string, object?>>() : (List<Dictionary<string, object?>>)snapshot["bankAccounts"]!;
        foreach (var id in deleted)
        {
            if (!bankRows.Any(r => Convert.ToInt32(r["ID"]) == id)) throw new CardRuleException("Silinecek banka hesabı bu şirkete ait değil.", 409);
            await store.DeleteBankAccount(c, t, id, code, database, ct);
        }
        if (input.BankAccounts != null) await SaveChildren(c, t, "SirketBankaHesaplari", code, input.BankAccounts, bankRows.Where(r => !deleted.Contains(Convert.ToInt32(r["ID"]))).ToList(), ct);
        // This connection is used only for its database name, which is passed to the audit entry.
        await using (var audit = menu.SirketBaglantisiOlustur())
        {
            await store.Audit(c, t, menu.AktifKullanici!, menu.SirketNo, audit.Database, savedId, input.Id == 0, ct, deleted, removedDivisions);
            // The version is recomputed after all writes and returned, so the client can save
            // again without reopening the form.
            var savedVersion = CompanyDefinitionStore.Version(await store.State(c, t, savedId, ct));
            // These checks repeat after the writes. A throw here skips the commit, so every change
            // is rolled back.
            if (deleted.Length != 0) catalog.VerifyBankAccountDeletion();
            if (input.Id == 0 || removedDivisions.Length != 0) catalog.VerifyLifecycle();
            await t.CommitAsync(ct);
            return new { id = savedId, version = savedVersion, message = "Şirket tanımı kaydedildi." };
        }
    }

    /// <summary>
    /// Inserts or updates child rows. Id 0 means a new row, and a positive id must belong to this
    /// company and appear only once. Only the listed keys are allowed, and each value goes through
    /// ConvertValue. Codes must be unique within the request, ignoring case, and within the table.
    /// Every existing row must be resent, because rows are removed only through the explicit delete
    /// lists.
    /// </summary>
    private async Task SaveChildren(SqlConnection c, SqlTransaction t, string table, string code, List<Dictionary<string, System.Text.Json.JsonElement>> rows, List<Dictionary<string, object?>> existing, CancellationToken ct)
    {
        if (rows.Count > 1000) throw new CardRuleException("En fazla 1000 satır kaydedilebilir.", 400);
        var division = table == "Bolumler";
        var key = division ? "BolumKodu" : "HesapKodu";
        string[] keys = division ? ["BolumKodu", "Adi", "Aciklama", "EfaturaXsltSablon", "EirsaliyeXsltSablon", "BaslangicTarihi", "BitisTarihi"] : ["HesapKodu", "HesapAdi", "Iban", "DovizTuru", "SubeKodu", "SubeAdi"];
        var schema = await store.Schema(c, t, table, ct);
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<int>();
        foreach (var r in rows)
        {
            // Accepts either "ID" or "Id"; when both are absent the row is new.
            var id = r.TryGetValue("ID", out var oid) ? oid.GetInt32() : r.TryGetValue("Id", out oid) ? oid.GetInt32() : 0;
            if (id < 0 || (id > 0 && (!ids.Add(id) || !existing.Any(e => Convert.ToInt32(e["ID"]) == id)))) throw new CardRuleException("Bağlı kayıt başka şirkete ait veya yinelenmiş.", 400);
            if (r.Keys.Any(k => k is not ("ID" or "Id") and not null && !keys.Contains(k))) throw new CardRuleException("Bağlı kayıtta bilinmeyen alan.", 400);
            var values = new Dictionary<string, object?> { ["SirketKodu"] = code };
            foreach (var k in keys)
                if (r.TryGetValue(k, out var jv)) { var column = schema.SingleOrDefault(s => Convert.ToString(s["name"]) == k) ?? throw new CardRuleException($"Bağlı kayıt şemasında {k} eksik.", 400); values[k] = ConvertValue(new(k, k, k, "", "", k.EndsWith("Tarihi", StringComparison.Ordinal) ? "date" : "text", false, Array.Empty<string>(), false, default, 0, 0, "", null, false, null), jv, column); }
            var old = existing.SingleOrDefault(e => Convert.ToInt32(e["ID"]) == id);
            // When the row omits its code, the stored one is used, so editing only Adi on an
            // existing division still passes.
            var itemCode = Convert.ToString(values.GetValueOrDefault(key) ?? old?.GetValueOrDefault(key));
            if (string.IsNullOrWhiteSpace(itemCode) || !codes.Add(itemCode)) throw new CardRuleException("Bölüm/hesap kodu boş veya yinelenmiş.", 400);
            // Dates fall back to stored values too, so the range rule checks the row as it will be
            // after the save.
            if (division) { DateTime? Date(string k) => values.GetValueOrDefault(k) as DateTime? ?? old?.GetValueOrDefault(k) as DateTime?; CompanyDefinitionRules.ValidateDivisionDates(Date("BaslangicTarihi"), Date("BitisTarihi")); }
            // Table and key come only from the two fixed names chosen above; the code and id are
            // passed as parameters.
            var duplicate = await store.Read(c, t, $"SELECT ID FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@code AND [{key}]=@key AND ID<>@id", ct, ("@code", code), ("@key", itemCode), ("@id", id));
            if (duplicate.Count > 0) throw new CardRuleException("Bölüm/hesap kodu kullanılmış.", 409);
            await store.Write(c, t, table, id, values, ct);
        }
        // Only positive ids are collected. An existing row missing from the request triggers a
        // 409.
        if (existing.Any(e => !ids.Contains(Convert.ToInt32(e["ID"])))) throw new CardRuleException("Mevcut satırlar çıkarılamaz. Bölüm/hesap silme kuralları ayrıca doğrulanmalıdır.", 409);
    }

    /// <summary>
    /// Refuses the company the user is currently in, then locks that row. It finds every foreign
    /// key that references Sirketler and probes each referencing table for this company's value in
    /// the referenced column; a single hit blocks the deletion. The result holds only the company
    /// row, so preview and delete compute comparable versions.
    /// </summary>
    private async Task<Dictionary<string, object?>> DeletionState(SqlConnection c, SqlTransaction t, int id, CancellationToken ct)
    {
        if (id == menu.AktifSirket.Id) throw new CardRuleException("İçinde bulunduğunuz şirket silinemez; başka şirkete geçin.", 409);
        var row = (await store.Read(c, t, "SELECT * FROM dbo.Sirketler WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Şirket bulunamadı.", 404);
        var fks = await store.Read(c, t, "SELECT s.name [schema],tb.name tab,col.name col,dest.name dest FROM sys.foreign_key_columns fk JOIN sys.tables tb ON tb.object_id=fk.parent_object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id JOIN sys.columns col ON col.object_id=tb.object_id AND col.column_id=fk.parent_column_id JOIN sys.columns dest ON dest.object_id=fk.referenced_object_id AND dest.column_id=fk.referenced_column_id WHERE fk.referenced_object_id=OBJECT_ID(N'dbo.Sirketler')", ct);
        foreach (var fk in fks)
        {
            // The value probed is this company's value in the referenced column named by dest.
            // Names are bracket-quoted with Q.
            var used = await store.Read(c, t, $"SELECT TOP(1) 1 used FROM {Q(fk["schema"])}.{Q(fk["tab"])} WITH(UPDLOCK,HOLDLOCK) WHERE {Q(fk["col"])}=@value", ct, ("@value", row[Convert.ToString(fk["dest"])!]));
            if (used.Count > 0) throw new CardRuleException("Şirket tanımına veritabanı ilişkisiyle bağlı kayıt var; verileri korumak için silme uygulanmadı.", 409);
        }
        return new() { ["company"] = row };
    }

    /// <summary>
    /// Runs the same dependency checks as Delete and returns the version the delete request must
    /// echo back. The transaction only reads and is committed at the end.
    /// </summary>
    internal async Task<object> DeletePreview(int id, CancellationToken ct)
    {
        await Demand(ct);
        if (id <= 0) throw new CardRuleException("Şirket kimliği geçersiz.", 400);
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await DeletionState(c, t, id, ct);
        var row = (Dictionary<string, object?>)state["company"]!;
        var result = new { id, version = CompanyDefinitionStore.Version(state), code = row["SirketKodu"], name = row["Adi"] };
        await t.CommitAsync(ct);
        return result;
    }

    internal async Task<object> Delete(CompanyDefinitionDelete input, CancellationToken ct)
    {
        await Demand(ct);
        // The confirmation text must be exactly "Sil" (case-sensitive), and the Confirmed flag
        // must also be set.
        if (input.Id <= 0 || !input.Confirmed || input.ConfirmationText != "Sil") throw new CardRuleException("Şirket kaydını silmek için doğrulama alanına Sil yazın.", 400);
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await DeletionState(c, t, input.Id, ct);
        // Dependencies are rechecked here, and the version must still equal the preview's; any
        // change in between means the user must refresh.
        if (CompanyDefinitionStore.Version(state) != input.Version) throw new CardRuleException("Şirket kaydı değişmiş; silme önizlemesini yenileyin.", 409);
        var row = (Dictionary<string, object?>)state["company"]!;
        var code = Convert.ToString(row["SirketKodu"])!;
        // The delete matches both id and code and must affect exactly one row. Only the Sirketler
        // record is removed; divisions, bank accounts and company data stay.
        var deletedRows = await store.Execute(c, t, "DELETE dbo.Sirketler WHERE ID=@id AND SirketKodu=@code", ct, ("@id", input.Id), ("@code", code));
        if (deletedRows != 1) throw new CardRuleException("Şirket kaydı silinemedi; işlem geri alındı.", 409);
        await using var audit = menu.SirketBaglantisiOlustur();
        // The audit entry is marked as a deletion and carries the removed row.
        await store.Audit(c, t, menu.AktifKullanici!, menu.SirketNo, audit.Database, input.Id, false, ct, null, null, true, row);
        await t.CommitAsync(ct);
        return new { id = input.Id, message = "Yalnız şirket tanım kaydı silindi. Şirket verileri, bölümler ve banka hesapları korundu." };
    }

    /// <summary>
    /// Bracket-quotes an identifier and doubles any "]", so "a]b" becomes "[a]]b]".
    /// </summary>
    internal static string Q(object? value) => "[" + Convert.ToString(value)!.Replace("]", "]]") + "]";
}
