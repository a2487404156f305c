/*
 * Exposes the production and cost recipe screens, and their bulk price tools, as HTTP endpoints;
 * each endpoint checks permissions before it touches data. Each request resolves a `kind`
 * ("production" or "cost"), passes permission checks through `Demand` or `DemandBulk`, and
 * compares the client's session scope with the current one. It then opens a company connection and
 * builds a `ProductionRecipeStore` that carries the user's and company's visibility flags, and the
 * store does the actual work. Demo mode blocks writes and record access. A per-kind creation
 * session lets a user who created a record in this session keep editing it with add rights alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ProductionRecipeService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly IConfiguration _config;
    private readonly IHttpContextAccessor _accessor;
    private readonly WebPreferencesStore _preferences;

    public ProductionRecipeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IHttpContextAccessor accessor, WebPreferencesStore preferences)
    {
        _menu = menu;
        _identities = identities;
        _settings = settings;
        _config = config;
        _accessor = accessor;
        _preferences = preferences;
    }

    /// <summary>
    /// Demo mode is on when the ERP database settings are not configured, or when the configuration
    /// flag forces it, even if a database is available.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Identifies the current session as "userId:companyId:companyNo", for example "7:3:01".
    /// Clients send this back on writes so `CheckScope` can reject requests made under a different
    /// user or company.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}";

    /// <summary>
    /// Creation sessions are keyed by kind and by the current scope, so a token issued for one kind
    /// or company never matches in another.
    /// </summary>
    private ErpCreationSession Creation(string kind) => new(_accessor, "production-recipe-" + kind, Scope);

    /// <summary>
    /// Maps a kind to the program code that permission checks use. Any other kind throws, so
    /// callers such as `PrintKind` also call it just to validate a kind.
    /// </summary>
    internal static string Program(string kind) => kind switch
    {
        "production" => "5-1-1",
        "cost" => "5-1-2",
        _ => throw new ArgumentException("Reçete modu geçersiz.")
    };

    /// <summary>
    /// Guards the bulk price tools, which use their own program codes. They require an admin user,
    /// access to the current company, read permission and, for any other operation, that permission
    /// too. Demo mode fails with 409 before the menu is loaded.
    /// </summary>
    private async Task DemandBulk(string kind, string operation, CancellationToken ct)
    {
        var program = kind switch
        {
            "production" => "5-1-3",
            "cost" => "5-1-4",
            _ => throw new ArgumentException("Reçete modu geçersiz.")
        };
        if (Demo)
            throw new CardRuleException("Toplu fiyat işlemi için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        await _menu.YukleAsync(ct);
        // The operation is only checked separately when it is not "Oku", because read permission
        // has already been required on the line above.
        if (!_menu.AktifKullanici.Admin
            || !await _identities.CanUseCompanyAsync(_menu.AktifKullanici, _menu.SirketNo, ct)
            || !await _identities.CustomerPermission(_menu.AktifKullanici, "Oku", ct, program)
            || operation != "Oku" && !await _identities.CustomerPermission(_menu.AktifKullanici, operation, ct, program))
            throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Read-only listing of bulk prices; the connection is disposed when the method returns, after
    /// the store has finished with it.
    /// </summary>
    internal async Task<object> BulkList(string kind, CancellationToken ct)
    {
        await DemandBulk(kind, "Oku", ct);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        return await store.BulkList(kind, ct);
    }

    /// <summary>
    /// Saving new price rows needs add permission; any change to an existing row (Id &gt; 0), or
    /// any rate entry, also needs edit permission.
    /// </summary>
    internal async Task<object> BulkSave(string kind, RecipeBulkPrices input, CancellationToken ct)
    {
        await DemandBulk(kind, "Ekle", ct);
        // This null check runs only after the first permission check, so callers without rights
        // get an access error rather than a validation error.
        if (input.Changes == null || input.Rates == null)
            throw new ArgumentException("Fiyat isteği geçersiz.");
        if (input.Changes.Any(r => r.Id > 0) || input.Rates.Count > 0)
            await DemandBulk(kind, "Duzenle", ct);
        CheckScope(input.Scope);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        return await store.BulkSave(kind, input, _settings, _menu.BolumNo ?? "", ct);
    }

    /// <summary>
    /// Only production passes the external purchase price reader to the store; cost recipes receive
    /// null and get no external prices.
    /// </summary>
    internal async Task<object> BulkPrepare(string kind, RecipeBulkPrepare input, CancellationToken ct)
    {
        await DemandBulk(kind, "Duzenle", ct);
        CheckScope(input.Scope);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        return await store.BulkPrepare(kind, input.Version, ct, kind == "production" ? ExternalPurchasePrices : null);
    }

    /// <summary>
    /// Bulk update needs edit rights on both the bulk program and the recipe program of this kind.
    /// </summary>
    internal async Task<object> BulkUpdate(string kind, RecipeBulkUpdate input, CancellationToken ct)
    {
        await DemandBulk(kind, "Duzenle", ct);
        await Demand(kind, "Duzenle", ct);
        CheckScope(input.Scope);
        // The parse result is cast with `as decimal?`, so a blank value, an unparsable value or
        // any non-decimal result becomes null and is rejected with 400 before a connection is
        // opened.
        var rate = MaterialCardEditing.Parse("Reçete USD Kuru", "number", input.CurrencyRate) as decimal?;
        if (!rate.HasValue)
            throw new CardRuleException("Reçete döviz kurunu kontrol edin.", 400);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        return await store.BulkUpdate(kind, input.Scope, input.Version, rate.Value, ct);
    }

    /// <summary>
    /// Looks up purchase prices in an external SQL database for materials that have an external
    /// program reference, keyed by an integer returned from the reader. If no material has one, it
    /// returns an empty map without reading settings or connecting.
    /// </summary>
    private async Task<Dictionary<int, decimal>> ExternalPurchasePrices(Dictionary<string, object>[] materials, CancellationToken ct)
    {
        var relevant = materials.Where(m => ProductionRecipeStore.S(m, "DisProgramFiziksel") != "").ToArray();
        if (relevant.Length == 0)
            return new Dictionary<int, decimal>();
        // Connection details come from settings.cfg in the folder of the legacy executable, whose
        // path can be overridden in configuration.
        var directory = Path.GetDirectoryName(Path.GetFullPath(_config["Erp:LegacyExecutablePath"] ?? "D:\\Belgeler\\Visual Studio 2017\\Projects\\Quantum Erp\\Quantum Erp\\bin\\Debug\\Quantum Erp.exe"));
        var keys = new[] { "ad", "veritaban", "kulad", "sifre" }.Select(k => "DisProgramsql/" + k)
            .Concat(new[] { "DisProgramLogo/FirmaNo", "DisProgramLogo/DonemNo" });
        var ini = await ErpLegacySettings.Read(Path.Combine(directory, "settings.cfg"), keys, ct);
        var library = _config["Erp:LegacyLibraryPath"] ?? Path.Combine(directory, "Kutuphanem.dll");
        var server = LegacyValue(library, ini, "DisProgramsql", "ad");
        var database = LegacyValue(library, ini, "DisProgramsql", "veritaban");
        var company = LegacyValue(library, ini, "DisProgramLogo", "FirmaNo");
        var period = LegacyValue(library, ini, "DisProgramLogo", "DonemNo");
        // Server and database must be non-empty, and company and period must each be 1 to 16
        // digits. Otherwise the request fails with 409 before any connection attempt.
        if (server == "" || database == "" || !Regex.IsMatch(company, "^\\d{1,16}$") || !Regex.IsMatch(period, "^\\d{1,16}$"))
            throw new CardRuleException("Mevcut ERP Logo SQL bağlantısı, firma veya dönem tanımı eksik/geçersiz. ERP bağlantı tanımını düzeltin.", 409);
        // This separate connection is opened only for this read and disposed when the method
        // returns; the company connection is not used.
        using var external = new SqlConnection(new SqlConnectionStringBuilder
        {
            DataSource = server,
            InitialCatalog = database,
            UserID = LegacyValue(library, ini, "DisProgramsql", "kulad"),
            Password = LegacyValue(library, ini, "DisProgramsql", "sifre"),
            IntegratedSecurity = false,
            TrustServerCertificate = true,
            ConnectTimeout = 15
        }.ConnectionString);
        await external.OpenAsync(ct);
        return await new ProductionExternalPriceReader(external, _settings.CommandTimeoutSeconds).Read(company, period, relevant, ct);
    }

    /// <summary>
    /// Reads a key from the legacy settings and passes it through `ErpLegacySettings.Crypt` with
    /// the given library before use. Every external connection value is obtained this way.
    /// </summary>
    private static string LegacyValue(string library, ErpLegacySettingsData ini, string section, string key)
        => ErpLegacySettings.Crypt(library, ini.Get(section, key), false, "Logo");

    /// <summary>
    /// Registers the four bulk price routes; each delegates to the matching service method, wrapped
    /// in `ProductionResults.Run`.
    /// </summary>
    private static void MapBulk(WebApplication app)
    {
        app.MapGet("/api/production/bulk-prices/{kind}", (string kind, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.BulkList(kind, ct)));
        app.MapPost("/api/production/bulk-prices/{kind}/save", (string kind, RecipeBulkPrices input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.BulkSave(kind, input, ct)));
        app.MapPost("/api/production/bulk-prices/{kind}/prepare", (string kind, RecipeBulkPrepare input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.BulkPrepare(kind, input, ct)));
        app.MapPost("/api/production/bulk-prices/{kind}/update", (string kind, RecipeBulkUpdate input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.BulkUpdate(kind, input, ct)));
    }

    /// <summary>
    /// Cost recipes always use the advanced layout. For production, the stored web preference is
    /// used, and only when it is unset (null) does the setting come from the legacy configuration.
    /// </summary>
    private async Task<bool> Advanced(string kind, CancellationToken ct)
    {
        if (kind == "cost")
            return true;
        var preferences = await _preferences.Read(ct);
        return preferences.Values.ProductionAdvancedRecipes ?? await ProductionRecipePreferences.LegacyAdvanced(_config, ct);
    }

    /// <summary>
    /// Returns whether the user may perform the operation on this kind. In demo mode only reading
    /// is allowed, and the menu is not loaded. Unknown kinds throw from `Program` before any check.
    /// </summary>
    private async Task<bool> Permission(string kind, string operation, CancellationToken ct)
    {
        var program = Program(kind);
        if (Demo)
            return operation == "Oku";
        await _menu.YukleAsync(ct);
        return await _identities.CanUseCompanyAsync(_menu.AktifKullanici, _menu.SirketNo, ct)
            && await _identities.CustomerPermission(_menu.AktifKullanici, operation, ct, program);
    }

    /// <summary>
    /// Throwing wrapper over `Permission`, used as the guard at the start of most endpoints.
    /// </summary>
    private async Task Demand(string kind, string operation, CancellationToken ct)
    {
        if (!await Permission(kind, operation, ct))
            throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Builds a store for the caller's open company connection, which the caller owns and disposes.
    /// The system connection is opened here only to read the user and company rows, and is disposed
    /// on return.
    /// </summary>
    private async Task<ProductionRecipeStore> Store(string kind, SqlConnection c, CancellationToken ct)
    {
        using var system = _menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // `Single` throws if the user or company row is missing or duplicated, so a store is never
        // built without both rows.
        var user = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", (object)_menu.AktifKullanici.Id))).Single();
        var company = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", (object)_menu.AktifSirket.Id))).Single();
        // The company row is given the current company number so the store sees it alongside the
        // database columns.
        company["SirketKodu"] = _menu.SirketNo;
        var access = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, Program(kind));
        var admin = _menu.AktifKullanici.Admin;
        // A missing or null flag counts as restricted: only an explicit false lets a non-admin see
        // other users' recipes. Admins are never restricted.
        var ownRecipesOnly = !admin && user.GetValueOrDefault("SadeceKendiReceteleriniGorebilir") is not false;
        // Prices stay visible unless the flag is exactly true; admins always see prices.
        var pricesVisible = admin || user.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true;
        // Only an explicit true turns on unit calculation by the main unit; null or missing means
        // off.
        var unitsByMain = company.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true;
        var advanced = await Advanced(kind, ct);
        return new ProductionRecipeStore(c, new ProductionRecipeContext(
            _menu.SirketNo,
            _menu.AktifKullanici.Id,
            _menu.AktifKullanici.UserName,
            _menu.AktifKullanici.DisplayName,
            Scope,
            access,
            admin,
            ownRecipesOnly,
            pricesVisible,
            unitsByMain,
            company,
            advanced), _settings.CommandTimeoutSeconds);
    }

    /// <summary>
    /// Shared path for the simple endpoints. It requires read permission, then the requested
    /// operation, then rejects demo mode with 409, and finally runs the action on a fresh store. In
    /// demo mode even read-only calls fail, because the check comes after the permission checks.
    /// </summary>
    private async Task<object> With(string kind, string operation, Func<ProductionRecipeStore, Task<object>> action, CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        if (operation != "Oku")
            await Demand(kind, operation, ct);
        if (Demo)
            throw new CardRuleException("Örnek ortamda reçete kaydı bulunmuyor; kayıt kapalıdır.", 409);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        return await action(store);
    }

    /// <summary>
    /// Also fails in demo mode, so every scope-checked write is blocked there regardless of the
    /// scope sent.
    /// </summary>
    private void CheckScope(string scope)
    {
        if (Demo || scope != Scope)
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
    }

    /// <summary>
    /// Returns everything the recipe screen needs on open: permissions, the advanced flag, every
    /// schema section, records and options. Demo mode returns the same shape with empty lists.
    /// </summary>
    internal async Task<object> Definition(string kind, CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        // These are evaluated with `Permission`, not `Demand`, so a missing right becomes false
        // instead of an error.
        var add = await Permission(kind, "Ekle", ct);
        var edit = await Permission(kind, "Duzenle", ct);
        var delete = await Permission(kind, "Cikar", ct);
        var permissions = new { add, edit, delete };
        var advanced = await Advanced(kind, ct);
        // Both the layout chosen by `Advanced` and the fixed advanced and common layouts are sent,
        // so the client has every variant available.
        var schema = new
        {
            header = ProductionRecipeSchema.Header(advanced, false),
            lines = ProductionRecipeSchema.Lines(advanced),
            packaging = ProductionRecipeSchema.Packaging,
            expenses = ProductionRecipeSchema.Expenses,
            byproducts = ProductionRecipeSchema.Byproducts,
            stages = ProductionRecipeSchema.Stages,
            stageControls = ProductionRecipeSchema.StageControls,
            advancedHeader = ProductionRecipeSchema.Header(true, false),
            advancedLines = ProductionRecipeSchema.Lines(true),
            commonHeader = ProductionRecipeSchema.Header(false, true),
            commonLines = ProductionRecipeSchema.CommonLines,
            commonOutputs = ProductionRecipeSchema.CommonOutputs,
            quality = ProductionRecipeSchema.Quality
        };
        if (Demo)
        {
            // The demo scope "demo" is never accepted back, because `CheckScope` rejects every
            // request in demo mode.
            return new
            {
                demo = true,
                scope = "demo",
                permissions,
                canPrices = false,
                advanced,
                schema,
                records = Array.Empty<object>(),
                options = new
                {
                    units = Array.Empty<object>(),
                    departments = Array.Empty<object>(),
                    currencies = Array.Empty<object>(),
                    stages = Array.Empty<object>()
                }
            };
        }
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        var scope = Scope;
        // Add, edit and delete are reported as granted only when the store also allows prices;
        // without price visibility all three report false.
        var effective = new { add = permissions.add && store.CanPrices, edit = permissions.edit && store.CanPrices, delete = permissions.delete && store.CanPrices };
        var canPrices = store.CanPrices;
        var admin = _menu.AktifKullanici.Admin;
        var records = await store.List(kind, ct);
        var options = await store.Options(kind, ct);
        return new
        {
            demo = false,
            scope,
            permissions = effective,
            canPrices,
            admin,
            advanced,
            schema,
            records,
            options
        };
    }

    internal Task<object> Open(string kind, int id, CancellationToken ct)
        => With(kind, "Oku", s => s.Open(kind, id, ct), ct);

    /// <summary>
    /// Movement access uses a separate program code from the recipe program. That access list is
    /// passed to the store in addition to the recipe access built into it.
    /// </summary>
    internal async Task<object> Movements(string kind, int id, CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        if (Demo)
            throw new CardRuleException("Örnek ortamda üretim kaydı bulunmuyor.", 409);
        var access = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, "5-2-2");
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        return await store.Movements(kind, id, access, ct);
    }

    internal Task<object> GuidePrices(string kind, RecipeGuidePrices input, CancellationToken ct)
        => With(kind, "Duzenle", s => s.GuidePrices(kind, input, ct), ct);

    internal Task<object> CostCenters(string kind, int id, CancellationToken ct)
        => With(kind, "Oku", s => s.CostCenters(kind, id, ct), ct);

    internal Task<object> SaveCostCenters(string kind, int id, RecipeCostCenters input, CancellationToken ct)
        => With(kind, "Duzenle", s => s.SaveCostCenters(kind, id, input, ct), ct);

    /// <summary>
    /// When the caller gives no mode, cost recipes default to "advanced" and production passes
    /// null.
    /// </summary>
    internal Task<object> Barcode(string kind, string value, string section, bool primary, CancellationToken ct, string mode = null)
        => With(kind, "Oku", s => s.Barcode(value, section, primary, ct, mode ?? (kind == "cost" ? "advanced" : null)), ct);

    internal Task<object> PriceSources(string kind, int exclude, string search, CancellationToken ct)
        => With(kind, "Oku", s => s.PriceSources(kind, exclude, search, ct), ct);

    internal Task<object> Lookup(string kind, string field, string search, CancellationToken ct)
        => With(kind, "Oku", s => s.Lookup(field, search, ct), ct);

    internal Task<object> Numbers(string kind, string department, CancellationToken ct)
        => With(kind, "Oku", s => s.Numbers(department, ct), ct);

    internal Task<object> CurrencyRate(string kind, int id, CancellationToken ct)
        => With(kind, "Oku", s => s.CurrencyRate(id, ct), ct);

    internal Task<object> MaterialInfo(string kind, int id, DateTime date, int sequence, CancellationToken ct, string mode = null)
        => With(kind, "Oku", s => s.MaterialInfo(kind, id, date, sequence, ct, mode), ct);

    /// <summary>
    /// A positive id that the creation session does not match counts as an edit. A new record (id
    /// 0), or one created in this session with a matching token, needs only add permission.
    /// </summary>
    internal Task<object> RefreshPrices(string kind, RecipeRefresh input, CancellationToken ct)
        => With(kind, input.Recipe.Id > 0 && !Creation(kind).Matches(input.Recipe.Id, input.Recipe.CreationToken) ? "Duzenle" : "Ekle", s =>
        {
            // The scope is checked inside the action, after permissions and store construction, so
            // a stale session still fails before prices are updated.
            CheckScope(input.Recipe.Scope);
            return s.UpdatePrices(kind, input, ct);
        }, ct);

    /// <summary>
    /// Calculation needs only read permission but still rejects a stale scope.
    /// </summary>
    internal Task<object> Calculate(string kind, RecipeWrite input, CancellationToken ct)
        => With(kind, "Oku", s =>
        {
            CheckScope(input.Scope);
            return s.Calculate(kind, input, ct);
        }, ct);

    /// <summary>
    /// Read permission and the scope check come before the add-or-edit decision, so a stale session
    /// fails with 409 regardless of the user's rights.
    /// </summary>
    internal async Task<object> Save(string kind, RecipeWrite input, CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        CheckScope(input.Scope);
        await Demand(kind, input.Id > 0 && !Creation(kind).Matches(input.Id, input.CreationToken) ? "Duzenle" : "Ekle", ct);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        // The callback lets the store copy data from another recipe, possibly of the other kind.
        // The source kind needs read permission, and its store reuses the same connection and the
        // transaction passed in.
        var saved = (RecipeSaved)await store.Save(kind, input, ct, async (source, tx, token) =>
        {
            await Demand(source.Kind, "Oku", token);
            var sourceStore = await Store(source.Kind, c, token);
            return await sourceStore.CopySource(source, tx, token);
        });
        return new
        {
            id = saved.Id,
            stageIds = saved.StageIds,
            creationToken = input.Id == 0 ? Creation(kind).Create(saved.Id) : input.CreationToken
        };
    }

    /// <summary>
    /// Ends the creation session for the record, so later saves of that id need edit permission.
    /// </summary>
    internal async Task<object> Close(string kind, RecipeClose input, CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        CheckScope(input.Scope);
        Creation(kind).Close(input.Id, input.CreationToken);
        return new { ok = true };
    }

    internal Task<object> Files(string kind, int id, int stage, CancellationToken ct)
        => With(kind, "Oku", s => s.StageFileMetadata(kind, id, stage, ct), ct);

    internal Task<object> File(string kind, int id, int stage, int file, bool image, CancellationToken ct)
        => With(kind, "Oku", s => s.StageFile(kind, id, stage, file, image, ct), ct);

    /// <summary>
    /// A token match counts as an add, so files can be attached to a record created in this
    /// session. Unlike `Save`, the id is not checked for being positive. A null scope is compared
    /// as an empty string.
    /// </summary>
    internal async Task<object> FileChange(string kind, int id, int stage, ProjectFileCommand input, CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        CheckScope(input.Scope ?? "");
        await Demand(kind, Creation(kind).Matches(id, input.CreationToken) ? "Ekle" : "Duzenle", ct);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        return await store.StageFileChange(kind, id, stage, input, ct);
    }

    /// <summary>
    /// Delete needs the remove permission; every other action needs edit.
    /// </summary>
    internal async Task<object> Command(string kind, RecipeCommand input, CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        await Demand(kind, input.Action == "delete" ? "Cikar" : "Duzenle", ct);
        CheckScope(input.Scope);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(kind, c, ct);
        // When a command affects a linked record of another kind, that kind needs read and edit
        // permission, and its store works on the same connection and transaction.
        return await store.Command(kind, input, ct, async (related, id, tx, token) =>
        {
            await Demand(related, "Oku", token);
            await Demand(related, "Duzenle", token);
            var relatedStore = await Store(related, c, token);
            return await relatedStore.LinkedOwner(related, id, tx, token);
        });
    }

    /// <summary>
    /// Registers the bulk routes and then every recipe route. Optional query values default here:
    /// primary is false, exclude is 0, and search and department are empty strings. The int route
    /// constraints keep paths such as "barcode" from matching the id routes.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        MapBulk(app);
        app.MapGet("/api/production/recipes/{kind}", (string kind, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Definition(kind, ct)));
        app.MapGet("/api/production/recipes/{kind}/{id:int}", (string kind, int id, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Open(kind, id, ct)));
        app.MapGet("/api/production/recipes/{kind}/{id:int}/movements", (string kind, int id, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Movements(kind, id, ct)));
        app.MapPost("/api/production/recipes/{kind}/guide-prices", (string kind, RecipeGuidePrices input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.GuidePrices(kind, input, ct)));
        app.MapGet("/api/production/recipes/{kind}/{id:int}/cost-centers", (string kind, int id, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.CostCenters(kind, id, ct)));
        app.MapPost("/api/production/recipes/{kind}/{id:int}/cost-centers", (string kind, int id, RecipeCostCenters input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.SaveCostCenters(kind, id, input, ct)));
        app.MapGet("/api/production/recipes/{kind}/barcode", (string kind, string value, string section, bool? primary, string mode, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Barcode(kind, value, section, primary.GetValueOrDefault(), ct, mode)));
        app.MapGet("/api/production/recipes/{kind}/price-sources", (string kind, int? exclude, string search, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.PriceSources(kind, exclude.GetValueOrDefault(), search ?? "", ct)));
        app.MapGet("/api/production/recipes/{kind}/lookup/{field}", (string kind, string field, string search, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Lookup(kind, field, search ?? "", ct)));
        app.MapGet("/api/production/recipes/{kind}/numbers", (string kind, string department, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Numbers(kind, department ?? "", ct)));
        app.MapGet("/api/production/recipes/{kind}/currency/{id:int}", (string kind, int id, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.CurrencyRate(kind, id, ct)));
        app.MapGet("/api/production/recipes/{kind}/materials/{id:int}", (string kind, int id, DateTime date, int sequence, string mode, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.MaterialInfo(kind, id, date, sequence, ct, mode)));
        app.MapPost("/api/production/recipes/{kind}/refresh-prices", (string kind, RecipeRefresh input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.RefreshPrices(kind, input, ct)));
        app.MapPost("/api/production/recipes/{kind}/calculate", (string kind, RecipeWrite input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Calculate(kind, input, ct)));
        app.MapPost("/api/production/recipes/{kind}/save", (string kind, RecipeWrite input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Save(kind, input, ct)));
        app.MapPost("/api/production/recipes/{kind}/close", (string kind, RecipeClose input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Close(kind, input, ct)));
        app.MapGet("/api/production/recipes/{kind}/{id:int}/stages/{stage:int}/files", (string kind, int id, int stage, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Files(kind, id, stage, ct)));
        app.MapGet("/api/production/recipes/{kind}/{id:int}/stages/{stage:int}/files/{file:int}", (string kind, int id, int stage, int file, bool image, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.File(kind, id, stage, file, image, ct)));
        app.MapPost("/api/production/recipes/{kind}/{id:int}/stages/{stage:int}/files", (string kind, int id, int stage, ProjectFileCommand input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.FileChange(kind, id, stage, input, ct)));
        app.MapPost("/api/production/recipes/{kind}/command", (string kind, RecipeCommand input, ProductionRecipeService s, CancellationToken ct) =>
            ProductionResults.Run(() => s.Command(kind, input, ct)));
    }

    /// <summary>
    /// Accepts only recipe print requests: module 9, type 1 to 3, no customer, no filter lists, and
    /// visibility "all". Type 1 must be production and type 3 must be cost. When no kind is given,
    /// type 3 defaults to cost and types 1 and 2 default to production. For example, type 2 with
    /// kind "cost" returns "cost", while type 1 with kind "cost" throws.
    /// </summary>
    internal static string PrintKind(ReportPrintFilter input)
    {
        var valid = input.Module == 9
            && input.Type >= 1 && input.Type <= 3
            && input.CustomerId == 0
            && !(input.CashIds is { Length: > 0 })
            && !(input.MaterialIds is { Length: > 0 })
            && !(input.Departments is { Length: > 0 })
            && !(input.ProjectIds is { Length: > 0 })
            && input.Visibility == "all";
        if (!valid)
            throw new ArgumentException("Reçete baskı filtreleri geçersiz.");
        var kind = input.ProductionKind ?? (input.Type == 3 ? "cost" : "production");
        // Called only to make an unknown kind throw before the type-to-kind checks.
        Program(kind);
        if (input.Type == 1 && kind != "production" || input.Type == 3 && kind != "cost")
            throw new ArgumentException("Reçete rapor türü uyuşmuyor.");
        return kind;
    }

    /// <summary>
    /// Printing needs read permission for the resolved kind and fails in demo mode like other
    /// `With` calls. The store's result is cast back to the snapshot type.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        var kind = PrintKind(input);
        var result = await With(kind, "Oku", async s => await s.Print(kind, input, catalog, ct), ct);
        return (ReportDataSnapshot)result;
    }
}
