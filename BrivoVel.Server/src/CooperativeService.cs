/*
 * Serves the cooperative module's requests by checking permissions, then passing the work to store
 * classes that query the active company's database. Nearly every entry point first calls Demand or
 * Writable. These resolve the mode to a program through CooperativeRules and ask the identity
 * service whether the operation is allowed. In demo mode a method then returns a fixed empty
 * payload or throws. Otherwise the method opens a company connection, builds a CooperativeStore
 * through Store, and delegates to it. Writes also compare the client's echoed Scope string with
 * the current one. The class also covers cross-company transfers, pivot layouts, report snapshots
 * and the external taxpayer lookup.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CooperativeService
{
    private readonly FormMenu menu; private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings; private readonly IConfiguration config;
    public CooperativeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
    {
        this.menu = menu; this.identities = identities; this.settings = settings; this.config = config;
    }
    /// <summary>
    /// Demo is true when the database settings are not configured or the Platform:ForceDemo flag is
    /// set. In demo mode Permission grants only "Oku", and each method then returns empty data or
    /// throws.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The scope joins user id, company id and company number. For example, user 7 in company 3
    /// with number 01 gives "7:3:01". Clients send this back on writes, and a mismatch in Writable
    /// or the layout methods means the session switched user or company.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
    /// <summary>
    /// The program is resolved before the demo check, so the mode goes through
    /// CooperativeRules.Program in every call. Outside demo, a company the user may not use raises
    /// ErpAccessDeniedException instead of returning false. Only the operation check itself yields
    /// a boolean.
    /// </summary>
    private async Task<bool> Permission(string mode, string op, CancellationToken ct)
    {
        var program = CooperativeRules.Program(mode);
        if (Demo) return op == "Oku";
        await menu.YukleAsync(ct);
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(menu.AktifKullanici, op, ct, program);
    }
    /// <summary>
    /// Turns a false from Permission into ErpAccessDeniedException, so callers simply await it as a
    /// guard.
    /// </summary>
    private async Task Demand(string mode, string op, CancellationToken ct)
    { if (!await Permission(mode, op, ct)) throw new ErpAccessDeniedException(); }

    /// <summary>
    /// Builds a read-only posting preview for one collection. It needs cooperative "Oku" and an
    /// accounting context that also allows "Oku".
    /// </summary>
    internal async Task<object> Posting(int id, AccountingVoucherService accounting, CancellationToken ct)
    {
        await Demand("collections", "Oku", ct);
        var ctx = await accounting.CooperativeAccess("Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await (await Store(c, ct)).PostingPreview(id, ctx, ct);
    }

    /// <summary>
    /// Posting creates an accounting voucher, so the accounting context is requested with "Ekle"
    /// while the cooperative side needs "Duzenle". The new id is returned wrapped in an object.
    /// </summary>
    internal async Task<object> Post(CooperativePostingSave input, AccountingVoucherService accounting, CancellationToken ct)
    {
        await Writable("collections", input.Scope, "Duzenle", ct);
        var ctx = await accounting.CooperativeAccess("Ekle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { id = await (await Store(c, ct)).Post(input, ctx, ct) };
    }

    /// <summary>
    /// Undoing a posting removes the voucher, so the accounting context is requested with "Cikar".
    /// </summary>
    internal async Task<object> UndoPosting(CooperativePostingUndo input, AccountingVoucherService accounting, CancellationToken ct)
    {
        await Writable("collections", input.Scope, "Duzenle", ct);
        var ctx = await accounting.CooperativeAccess("Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await (await Store(c, ct)).UndoPosting(input, ctx, ct);
    }

    /// <summary>
    /// Searches a reference table in another company's database. Demo mode always fails here, as
    /// does a search longer than 100 characters. The table must match a
    /// CooperativeCompanyTransferCatalog reference, so only catalog table and column names are ever
    /// spliced into the SQL text.
    /// </summary>
    internal async Task<object> TransferLookup(int targetId, string table, string search, CancellationToken ct)
    {
        await Demand("cards", "Oku", ct);
        if (Demo || search.Length > 100) throw new ArgumentException("Arama kapsamı geçersiz.");
        var reference = CooperativeCompanyTransferCatalog.References.FirstOrDefault(r => r.Table == table)
            ?? throw new ArgumentException("Tanım seçimi geçersiz.");
        var catalog = new SqlCompanyCatalog(settings);
        // The target must appear in the company catalog. SingleOrDefault also throws if two
        // entries share the id.
        var target = (await catalog.ListAsync(ct)).SingleOrDefault(d => d.Id == targetId)
            ?? throw new ArgumentException("Hedef şirket seçin.");
        var user = menu.AktifKullanici;
        // Access is checked against the target company's code. The customer restrictions are
        // loaded there for the program that ReferenceProgram maps this table to.
        if (!await identities.CanUseCompanyAsync(user, target.Code, ct)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, target.Code, ct, ReferenceProgram(table));
        var (targetConnection, _) = await catalog.ResolveAsync(target.Id, ct);
        using var c = new SqlConnection(targetConnection); await c.OpenAsync(ct);
        // Bolumler and SicilKartGruplari return their code column as the key, and every other
        // table returns the reference's key column.
        var key = table is "Bolumler" or "SicilKartGruplari" ? reference.Code : reference.Key;
        // The display column depends on the table and falls back to "Adi".
        var name = table switch { "BankaHesaplari" => "HesapAdi", "KooperatifOdemeTipleri" => "OdemeTipiAciklamasi",
            "Dovizturleri" => "MerkezBankasıKodu", "Ilceler" => "IlceAdi", _ => "Adi" };
        // Scoped tables are limited to the target company code. An empty search matches
        // everything; otherwise it matches a substring of the code (converted to nvarchar(200)) or
        // of the name column.
        var rows = await SqlRowReader.Read(c, null,
            $"SELECT * FROM dbo.[{table}] WHERE {(reference.Scoped ? "SirketKodu=@company AND " : "")}(@search=N'' OR CHARINDEX(@search,CONVERT(nvarchar(200),[{reference.Code}]))>0 OR CHARINDEX(@search,[{name}])>0) ORDER BY [{reference.Code}]",
            settings.CommandTimeoutSeconds, ct,
            ("@company", target.Code), ("@search", search));
        // Rows are filtered in memory. Cariler rows are dropped when Turu is a hidden type, with a
        // missing Turu counted as 0. Bolumler rows are kept only for permitted departments, and an
        // unrestricted user skips both checks. Any row with YetkiKodu must pass
        // MaterialCardRules.InScope. Take(100) runs after filtering, so the SQL may return more
        // rows than the caller sees.
        return new { rows = rows.Where(r => table != "Cariler" || access.Unrestricted
                || !access.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("Turu") ?? 0)))
            .Where(r => table != "Bolumler" || access.Unrestricted || access.Departments.Contains(Convert.ToString(r[reference.Code])!))
            .Where(r => !r.ContainsKey("YetkiKodu") || MaterialCardRules.InScope(access.Unrestricted,
                access.Codes, access.Departments, Convert.ToString(r["YetkiKodu"]), Convert.ToString(r.GetValueOrDefault("BolumKodu"))))
            .Take(100).Select(r => new { key = r[key], code = r[reference.Code], name = r[name] }) };
    }

    /// <summary>
    /// Maps a reference table to the program code used to load customer access. Any table not
    /// listed falls back to "39-001", the same code used for the transfer contexts.
    /// </summary>
    private static string ReferenceProgram(string table) => table switch
    { "MuhasebeHesapPlani" => "13-1-1", "Cariler" => "4-1-1", "KasaKartlari" => "4-1-4",
      "BankaHesaplari" => "4-1-6", "Bankalar" => "4-1-5", "VisaPoslar" => "4-1-7",
      "SicilKartGruplari" => "39-003", "KooperatifOdemeTipleri" => "39-005",
      "ProjeKodlari" => "21-1-001", "MasrafMerkezleri" => "13-1-2", _ => "39-001" };

    /// <summary>
    /// Lists every company other than the active one that the user may use; demo returns an empty
    /// list. Access is checked with one sequential call per company.
    /// </summary>
    internal async Task<object> TransferCompanies(CancellationToken ct)
    {
        await Demand("cards", "Oku", ct);
        if (Demo) return new { rows = Array.Empty<object>() };
        var companies = await new SqlCompanyCatalog(settings).ListAsync(ct);
        var items = new List<object>();
        foreach (var company in companies.Where(c => c.Id != menu.AktifSirket.Id)) {
            if (await identities.CanUseCompanyAsync(menu.AktifKullanici, company.Code, ct))
                items.Add(new { id = company.Id, code = company.Code, name = company.Name });
        }
        return new { rows = items };
    }

    /// <summary>
    /// When execute is false this is a dry run that needs only "Oku" on cards. A real transfer
    /// needs "Cikar", since records leave the source company. The target must differ from the
    /// active company and be usable by the user.
    /// </summary>
    internal async Task<object> CompanyTransfer(CooperativeCompanyTransfer input, bool execute, CancellationToken ct)
    {
        await Writable("cards", input.Scope, execute ? "Cikar" : "Oku", ct);
        var catalog = new SqlCompanyCatalog(settings);
        var companies = await catalog.ListAsync(ct);
        var company = companies.SingleOrDefault(c => c.Id == input.TargetId) ?? throw new ArgumentException("Hedef şirket seçin.");
        var user = menu.AktifKullanici;
        if (company.Id == menu.AktifSirket.Id || !await identities.CanUseCompanyAsync(user, company.Code, ct))
            throw new ErpAccessDeniedException();
        var (targetConnection, _) = await catalog.ResolveAsync(company.Id, ct);
        using var source = menu.SirketBaglantisiOlustur(); await source.OpenAsync(ct);
        var target = new SqlConnectionStringBuilder(targetConnection);
        var sourceParts = new SqlConnectionStringBuilder(source.ConnectionString);
        // The store receives only the source connection and the target's database name. Both
        // databases must therefore sit on the same server, compared case-insensitively, and
        // otherwise the call fails with 409.
        if (!target.DataSource.Equals(sourceParts.DataSource, StringComparison.OrdinalIgnoreCase))
            throw new CardRuleException("Hedef farklı SQL sunucusunda; atomik aktarım topolojisi kurulmadan kayıt taşınamaz.", StatusCodes.Status409Conflict);
        using var systemDb = menu.SistemBaglantisiOlustur(); await systemDb.OpenAsync(ct);
        // Single throws if the user row is missing from the system database.
        var user0 = (await SqlRowReader.Read(systemDb, null,
            "SELECT GizliBelgeKullanimi,GizliBelgeOndeger,OnaylanmisKayitlariDegistirebilsin FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        // An admin always gets GizliBelgeKullanimi. For anyone else each flag counts only when the
        // column holds boolean true, so DBNull reads as false.
        var sourceUser = new CooperativeContext(menu.SirketNo, user.Id, user.DisplayName, Scope, menu.BolumNo ?? "",
            await identities.CustomersAsync(user, menu.SirketNo, ct, "39-001"),
            user.Admin || user0["GizliBelgeKullanimi"] is true && (bool)user0["GizliBelgeKullanimi"]!,
            user0["GizliBelgeOndeger"] is true && (bool)user0["GizliBelgeOndeger"]!);
        // The target context copies the source user but carries the target company code, a
        // target-side scope string and customer access loaded for the target company.
        var targetUser = sourceUser with
        {
            Company = company.Code, Scope = $"{user.Id}:{company.Id}:{company.Code}",
            Access = await identities.CustomersAsync(user, company.Code, ct, "39-001")
        };
        // canModifyApproved follows the same rule: admin, or the column holding boolean true.
        var checkedPrograms = new HashSet<string>(); var canModifyApproved = user.Admin || user0["OnaylanmisKayitlariDegistirebilsin"] is true && (bool)user0["OnaylanmisKayitlariDegistirebilsin"]!;
        // Callback the transfer store uses to check a program on either side. The key like
        // "39-003:True" makes each program and side pair run only once. On execute the target
        // needs "Oku" and "Ekle" and the source needs "Oku", "Duzenle" and "Cikar"; a dry run
        // needs only "Oku". Customer access for the side's company is loaded before the permission
        // queries.
        async Task EnsurePrograms(string program, bool target) {
            var key = program + ":" + target;
            if (!checkedPrograms.Add(key)) return;
            await identities.CustomersAsync(user, target ? company.Code : menu.SirketNo, ct, program);
            foreach (var op in execute ? (target ? new[] { "Oku", "Ekle" } : new[] { "Oku", "Duzenle", "Cikar" }) : new[] { "Oku" })
                if (!await identities.CustomerPermission(user, op, ct, program)) throw new ErpAccessDeniedException();
        }
        // E-ledger settings come from the target company's row. The flag counts only if it is
        // boolean true, and the date is null unless the column holds a DateTime.
        var settingsParts = (await SqlRowReader.Read(systemDb, null,
            "SELECT EdefterKullanicisi,EdefterGecisTarihi FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", company.Id))).Single();
        var store = new CooperativeCompanyTransferStore(source,
            sourceUser, settings.CommandTimeoutSeconds, EnsurePrograms, canModifyApproved);
        var report = await store.Run(input,
            new CooperativeCompanyTarget(company.Id, company.Name, target.InitialCatalog,
                targetUser,
                settingsParts["EdefterKullanicisi"] is true && (bool)settingsParts["EdefterKullanicisi"]!,
                settingsParts["EdefterGecisTarihi"] as DateTime?), execute, ct);
        return report;
    }

    /// <summary>
    /// Builds a fresh CooperativeStore on the caller's connection; the caller still owns and
    /// disposes c. The full company row becomes the store's policy. The user's
    /// confidential-document flags are read with the same admin-or-true rule as the transfer
    /// context, and customer authorizations come from the menu. The system connection is opened and
    /// disposed here.
    /// </summary>
    private async Task<CooperativeStore> Store(SqlConnection c, CancellationToken ct)
    {
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var policy = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        var user = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,GizliBelgeOndeger FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
        return new CooperativeStore(c, new CooperativeContext(menu.SirketNo, menu.AktifKullanici.Id,
            menu.AktifKullanici.DisplayName, Scope, menu.BolumNo ?? "", await menu.CariYetkileriniYukleAsync(ct),
            menu.AktifKullanici.Admin || user["GizliBelgeKullanimi"] is true && (bool)user["GizliBelgeKullanimi"]!,
            user["GizliBelgeOndeger"] is true && (bool)user["GizliBelgeOndeger"]!), settings.CommandTimeoutSeconds, policy);
    }

    /// <summary>
    /// The permissions object tells the UI which actions to offer. For groups and types, creating
    /// and editing each require both "Ekle" and "Duzenle", matching what Save demands. For example,
    /// a user with only "Ekle" on groups gets create=false and edit=false.
    /// </summary>
    internal async Task<object> List(string mode, CooperativeFilter filter, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) return new { rows = Array.Empty<object>(), company = "demo", demo = true,
            permissions = new { create = false, edit = false, delete = false } };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await (await Store(c, ct)).List(mode, filter, ct);
        var company = Scope;
        var groupMode = mode is "groups" or "types";
        var create = await Permission(mode, "Ekle", ct) && (!groupMode || await Permission(mode, "Duzenle", ct));
        var edit = await Permission(mode, "Duzenle", ct) && (!groupMode || await Permission(mode, "Ekle", ct));
        var delete = await Permission(mode, "Cikar", ct);
        return new { rows, company, demo = false, permissions = new { create, edit, delete } };
    }

    /// <summary>
    /// Dispatches on action. "pending" reads pending receipts and "editor" reads editor data.
    /// "lookup:X" strips the seven-character prefix and looks up X. Anything else reads a card by
    /// id, with movement-board reading from collections. In demo, card reads throw instead of
    /// returning empty data.
    /// </summary>
    internal async Task<object> Read(string mode, string action, int id, string search, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) return action == "pending" ? new { rows = Array.Empty<object>(), collectionId = 0 }
            : action == "editor" ? new { accounts = Array.Empty<object>(), projects = Array.Empty<object>(), edited = false, projectsOptional = false, nextNumber = 0 }
            : action.StartsWith("lookup:") ? new { rows = Array.Empty<object>(), truncated = false }
            : throw new CardRuleException("Örnek ortamda sicil kaydı bulunmuyor.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = await Store(c, ct);
        return action == "pending" ? await store.PendingReceipts(ct)
            : action == "editor" ? await store.Editor(mode, ct)
            : action.StartsWith("lookup:") ? await store.Lookup(action[7..], search, ct)
            : await store.Card(mode == "movement-board" ? "collections" : mode, id, ct);
    }

    /// <summary>
    /// Always demands "Oku" plus the requested operation. In demo any operation other than "Oku"
    /// already fails in Demand with access denied. A demo "Oku" request, as in a transfer dry run,
    /// or a stale scope fails here with 409.
    /// </summary>
    private async Task Writable(string mode, string scope, string op, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct); await Demand(mode, op, ct);
        if (Demo || scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// An id above zero means an edit. Bulk receipts that change existing lines also need "Duzenle"
    /// on movements, and groups or types need both "Ekle" and "Duzenle". Movement-board saves go to
    /// collections.
    /// </summary>
    internal async Task<object> Save(string mode, CooperativeSave input, CancellationToken ct)
    {
        await Writable(mode, input.Scope, input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (mode == "bulk-receipts" && input.Lines?.Any(l => l.Id > 0) == true)
            await Demand("movements", "Duzenle", ct);
        if (mode is "groups" or "types") { await Demand(mode, "Ekle", ct); await Demand(mode, "Duzenle", ct); }
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await (await Store(c, ct)).Save(mode == "movement-board" ? "collections" : mode, input, ct);
    }

    /// <summary>
    /// Actions whose names start with "delete", plus activate, deactivate and the three interest
    /// marking actions, need "Cikar", and all others need "Duzenle". Deleting from collections also
    /// needs "Cikar" on movements. Prefix matching is ordinal.
    /// </summary>
    internal async Task<object> Command(string mode, CooperativeCommand input, CancellationToken ct)
    {
        await Writable(mode, input.Scope, input.Action.StartsWith("delete", StringComparison.Ordinal)
            || input.Action is "activate" or "deactivate" or "interest-mark" or "interest-unmark" or "interest-reset" ? "Cikar" : "Duzenle", ct);
        if (mode == "collections" && input.Action.StartsWith("delete", StringComparison.Ordinal))
            await Demand("movements", "Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await (await Store(c, ct)).Command(mode, input, ct);
    }

    /// <summary>
    /// debit-batch periods are computed only from the supplied schedule, without a database, so
    /// they work in demo too; a missing schedule raises ArgumentException. The only other accepted
    /// mode is interest.
    /// </summary>
    internal async Task<object> Preview(string mode, CooperativePreview input, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (mode == "debit-batch") return new
        {
            periods = CooperativeRules.Periods(input.Schedule ?? throw new ArgumentException("Dönem bilgisi gerekli."))
        };
        if (mode != "interest") throw new ArgumentException("Önizleme modu geçersiz.");
        if (Demo) return new { rows = Array.Empty<object>(), company = "demo" };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await (await Store(c, ct)).Preview(input, ct);
    }

    /// <summary>
    /// Batches need "Ekle", and interest batches also need "Duzenle".
    /// </summary>
    internal async Task<object> Batch(string mode, CooperativeBatch input, CancellationToken ct)
    {
        await Writable(mode, input.Scope, "Ekle", ct);
        if (mode == "interest") await Demand(mode, "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await (await Store(c, ct)).Batch(mode, input, ct);
    }

    /// <summary>
    /// Layouts are stored in the system database, keyed by user and company under the fixed name
    /// "cooperative-pivot".
    /// </summary>
    private WebPivotLayoutStore PivotStore(SqlConnection c) => new(c, settings.CommandTimeoutSeconds,
        menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.AktifKullanici.DisplayName, "cooperative-pivot");
    /// <summary>
    /// SQL error 208 means the layout table does not exist. In that case the method returns an
    /// empty list with available=false and a setup notice instead of failing. Older layouts are
    /// still listed from the company database, filtered by Modul=4 and Tur=99.
    /// </summary>
    internal async Task<object> Layouts(CancellationToken ct)
    {
        await Demand("pivot", "Oku", ct);
        if (Demo) return new { layouts = Array.Empty<object>(), legacyLayouts = Array.Empty<object>(),
            company = "demo", available = false, notice = "Örnek ortamda düzen kaydı kapalı." };
        using var systemDb = menu.SistemBaglantisiOlustur(); await systemDb.OpenAsync(ct);
        bool available = true; string? notice = null; List<Dictionary<string, object?>> rows;
        try { rows = await PivotStore(systemDb).List(ct); }
        catch (SqlException ex) when (ex.Number == 208) { rows = []; available = false;
            notice = "SystemDb 015-WebPivotLayout.sql kurulumu gerekli."; }
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var legacy = await SqlRowReader.Read(c, null,
            "SELECT ID Id,Adi Name FROM dbo.ReportsPivotLayout WHERE Modul=4 AND Tur=99 ORDER BY Adi",
            settings.CommandTimeoutSeconds, ct);
        return new { layouts = rows, legacyLayouts = legacy, company = Scope, available, notice };
    }
    /// <summary>
    /// Only "Oku" is required, since layouts belong to the user. The layout's fields are validated
    /// against PivotFields before the name is checked. The name must be non-blank and at most 200
    /// characters, and the id and revision must not be negative. The store returns the stored id
    /// and revision.
    /// </summary>
    internal async Task<object> SaveLayout(PivotLayoutSave input, CancellationToken ct)
    {
        await Demand("pivot", "Oku", ct);
        if (Demo || input.Scope != Scope) throw new ErpAccessDeniedException();
        PivotLayoutRules.Validate(input.Layout, PivotFields);
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 200 || input.Id < 0 || input.Revision < 0)
            throw new ArgumentException("Düzen adı/sürümü geçersiz.");
        using var systemDb = menu.SistemBaglantisiOlustur(); await systemDb.OpenAsync(ct);
        var (id, revision) = await PivotStore(systemDb).Save(input, ct);
        return new { id, revision };
    }
    /// <summary>
    /// Deletion needs an existing id above zero and a revision of at least 1.
    /// </summary>
    internal async Task<object> DeleteLayout(PivotLayoutDelete input, CancellationToken ct)
    {
        await Demand("pivot", "Oku", ct);
        if (Demo || input.Scope != Scope) throw new ErpAccessDeniedException();
        if (input.Id <= 0 || input.Revision < 1) throw new ArgumentException("Düzen seçin.");
        using var systemDb = menu.SistemBaglantisiOlustur(); await systemDb.OpenAsync(ct);
        await PivotStore(systemDb).Delete(input, ct);
        return new { ok = true };
    }
    /// <summary>
    /// Reads the stored Desing bytes, capped at 2,000,000. StreamReader detects the encoding from a
    /// byte-order mark. The XML is parsed against PivotFields. Any warning rejects the whole layout
    /// instead of applying only part of it; the layout is serialized to JSON only to count its
    /// warnings array, and GetProperty throws if that property is absent.
    /// </summary>
    internal async Task<object> LegacyLayout(int id, CancellationToken ct)
    {
        await Demand("pivot", "Oku", ct);
        if (Demo) throw new CardRuleException("Örnek ortamda ERP düzeni okunmaz.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var row = (await SqlRowReader.Read(c, null,
            "SELECT Desing FROM dbo.ReportsPivotLayout WHERE ID=@id AND Modul=4 AND Tur=99",
            settings.CommandTimeoutSeconds, ct, ("@id", id))).SingleOrDefault();
        var bytes = row?.GetValueOrDefault("Desing") as byte[];
        if (bytes is null || bytes.Length > 2_000_000) throw new ArgumentException("ERP pivot düzeni bulunamadı/geçersiz.");
        using var xml = new MemoryStream(bytes); using var reader = new StreamReader(xml, true);
        var layout = DynamicSalesService.ParseXml(await reader.ReadToEndAsync(ct), PivotFields);
        if (System.Text.Json.JsonSerializer.SerializeToElement(layout).GetProperty("warnings").GetArrayLength() > 0)
            throw new CardRuleException("ERP düzeni Kooperatif dışında veya eşlenmeyen alanlar içeriyor; kısmi düzen uygulanmadı.");
        return layout;
    }

    /// <summary>
    /// The mode is checked against the allowed list before any permission call. Reserving a number
    /// needs "Ekle".
    /// </summary>
    internal async Task<object> Number(string mode, CooperativeNumberRequest input, CancellationToken ct)
    {
        if (mode is not ("cards" or "debt" or "receipt" or "collections" or "bulk-receipts"))
            throw new ArgumentException("Numaralandırma modu geçersiz.");
        await Writable(mode, input.Scope, "Ekle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await (await Store(c, ct)).ReserveNumber(mode, ct);
    }

    /// <summary>
    /// Only module 39 and types 1 to 5 are accepted. Because &amp;&amp; binds tighter than ||, a
    /// positive DocumentId is required only for types 1, 4 and 5. All other filters must be empty
    /// with visibility "all". Type 4 falls to the default mapping, movements. The snapshot holds
    /// the company, data and user tables, in that order.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        ReportPrintRules.Validate(input);
        if (input.Module != 39 || input.Type is < 1 or > 5 || input.Type is 1 or 4 or 5 && input.DocumentId <= 0
            || input.CustomerId != 0 || input.CashIds?.Length > 0 || input.MaterialIds?.Length > 0
            || input.ProjectIds?.Length > 0 || input.Departments?.Length > 0 || input.Visibility != "all")
            throw new ArgumentException("Kooperatif rapor seçimi geçersiz.");
        var permission = input.Type switch { 1 => "movements", 2 => "list", 3 => "balances", 5 => "cards", _ => "movements" };
        await Demand(permission, "Oku", ct);
        if (Demo) throw new CardRuleException("Örnek ortamda ERP dizayn çıktısı hazırlanmaz.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var table = await (await Store(c, ct)).PrintAsync(input, config, ct);
        using var systemDb = menu.SistemBaglantisiOlustur(); await systemDb.OpenAsync(ct);
        var company = await SqlReportTable.Read(systemDb, null,
            "Sirket",
            "SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Ulke,PostaKodu,Tel,Tel2,Fax,Vdairesi,VNo,TckNo,MersisNo,TicaretSicilNo,YetkiliAdi,YetkiliSoyadi,Email,InternetAdresi,FirmaLogo FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifSirket.Id));
        var user = await SqlReportTable.Read(systemDb, null,
            "Kullanici",
            "SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifKullanici.Id));
        return new ReportDataSnapshot("NewDataSet", table.Name,
            CooperativeReportTemplate.Class(input.Type), [company, table, user]);
    }

    /// <summary>
    /// Querying needs "Duzenle" for an existing card or "Ekle" for a new one. For an existing id
    /// the card is read and discarded, so any error Card raises for that id stops the call before
    /// the external request. Both TÜRMOB credentials in the company row must be non-empty.
    /// </summary>
    internal async Task<object> Taxpayer(CooperativeTaxpayerQuery input, CancellationToken ct)
    {
        await Demand("cards", "Oku", ct);
        await Demand("cards", input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (Demo) throw new CardRuleException("Örnek ortamda TÜRMOB sorgusu yapılmaz.");
        if (input.Id > 0) {
            using var saved = menu.SirketBaglantisiOlustur(); await saved.OpenAsync(ct);
            await (await Store(saved, ct)).Card("cards", input.Id, ct);
        }
        var tax = CustomerTaxpayerRules.QueryId(input.VergiNo, input.TckNo);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var policy = (await SqlRowReader.Read(system, null, "SELECT Adi,TnbKullaniciAdi,TnbKullaniciSifresi FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        var user = Convert.ToString(policy["TnbKullaniciAdi"]) ?? ""; var secret = Convert.ToString(policy["TnbKullaniciSifresi"]) ?? "";
        if (user == "" || secret == "") throw new CardRuleException("Şirket tanımlarında TÜRMOB kullanıcı TCK No ve entegrasyon anahtarı gereklidir.");
        var endpoint = new Uri("https://taxpayer-query.example/VknoService.asmx");
        var row = await ErpTaxpayerClient.Query(endpoint, await ErpTaxpayerClient.LicenseKey(config, ct), tax,
            menu.AktifKullanici.DisplayName, Convert.ToString(policy["Adi"]) ?? "", user, secret, ct);
        return new { values = TaxpayerValues(row, tax) };
    }

    /// <summary>
    /// Maps the service's response fields to card fields, with missing keys read as "". A start
    /// date of "20190305" becomes "05.03.2019", and an unparseable one becomes "". TckNo prefers
    /// the response, then the queried id if it has 11 characters, and is null otherwise. The
    /// address separators appear even when parts are empty. Status "2" reads as Terk and any other
    /// value as Faal.
    /// </summary>
    internal static Dictionary<string, string?> TaxpayerValues(IReadOnlyDictionary<string, string> row, string queried)
    {
        string S(string key) => row.GetValueOrDefault(key) ?? "";
        var start = DateTime.TryParseExact(S("iseBaslamaTarihiTxt"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.ToString("dd.MM.yyyy") : "";
        return new() {
            ["Adi"] = S("ad"), ["Soyadi"] = S("soyad"),
            ["TckNo"] = S("tckn") != "" ? S("tckn") : queried.Length == 11 ? queried : null,
            ["VergiNo"] = S("vkn"),
            ["Adres"] = $"{S("adresBilgileriadresmahalleSemt")} {S("adresBilgileriadresSokak")} {S("adresBilgileriadresdisKapiNo")} / {S("adresBilgileriadresIcKapiNo")}",
            ["Il"] = S("adresBilgileriadresIlAdi"), ["Ilce"] = S("adresBilgileriadresIlceAdi"),
            ["Aciklama"] = $"Durumu: {(S("faalTerkDurumu") == "2" ? "Terk" : "Faal")}\n Meslek Durumu Nace : {S("NACEFaaliyetKoduveTanimiFaaliyetAdi")}\nİşe Başlama Tarih:{start}"
        };
    }

    /// <summary>
    /// Field names a cooperative pivot layout may use. They are checked when saving layouts and
    /// when parsing older ones.
    /// </summary>
    internal static readonly HashSet<string> PivotFields =
    [
        "SicilKodu", "SicilAdi", "Il", "Ilce", "Tel1", "CepTel1", "SicilOzelkod1", "SicilOzelkod2", "SicilOzelkod3",
        "SicilOzelkod4", "SicilOzelkod5", "SicilGrup", "SicilPlasiyer", "Aciklama", "Tarih", "Ay", "Quarter",
        "OdemeTipAdi", "Yil", "FisNo", "Ozelkod", "Borc", "Tutar", "Alacak", "FaizTutari", "Bakiye", "VergiNo",
        "ProjeKodu", "ProjeAdi", "TckNo"
    ];
}
