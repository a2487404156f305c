/*
 * Gates each integration screen and run behind checks on the ERP company, program permissions and
 * customer scope, then hands a context built from those checks to a store or client for that
 * integration. Every entry point first calls a Demand method. It loads the session menu, confirms
 * the user may use the selected company, and checks Oku plus the requested operation on the
 * integration's program code. Long flows that call outside services or write data get a
 * Reauthorize callback that repeats the same Demand and throws if user, company or access has
 * changed. Several flows also re-read connection definitions or ERP rows after the outside call
 * and stop with 409 when these differ.
 */
using System.Net.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Entegrasyon modülünün mevcut ERP şirket bağlantısı, form izinleri ve müşteri kapsamı üzerinde yetki denetimi.
/// </summary>
internal sealed class IntegrationService
{
    /// <summary>
    /// Session state that YukleAsync loads: the active user, the company (SirketNo, AktifSirket)
    /// and the department (BolumNo). SirketBaglantisiOlustur creates the connection for company
    /// tables such as Bolumler and Malzemeler. SistemBaglantisiOlustur creates the connection for
    /// Sirketler and user options.
    /// </summary>
    private readonly FormMenu menu;
    /// <summary>
    /// Permission source: FindAsync reloads a user by id, CanUseCompanyAsync checks the company,
    /// CustomerPermission checks one operation on one program code, and CustomersAsync returns the
    /// customer access that later filters departments and materials.
    /// </summary>
    private readonly ErpIdentityService identities;
    /// <summary>
    /// Configured gates every entry point, and CommandTimeoutSeconds is applied to every query and
    /// store created here.
    /// </summary>
    private readonly ErpDatabaseSettings settings;
    /// <summary>
    /// Read for Platform:ForceDemo, which blocks all integrations when true, and handed to
    /// ErpElectronicModuleLicense for the B2b module check.
    /// </summary>
    private readonly IConfiguration configuration;
    /// <summary>
    /// Each store gets its own protector created from a distinct purpose string, so a payload
    /// protected for one integration cannot be unprotected by another integration's protector.
    /// </summary>
    private readonly IDataProtectionProvider protection;

    /// <summary>
    /// Program codes passed as the program argument of CustomerPermission and CustomersAsync, so
    /// each integration's permissions and customer scope are keyed by its own code. Liper, the
    /// e-commerce modes and B2b use codes written inline instead.
    /// </summary>
    private const string DalberaProgram = "98-014-12";
    private const string ElektraProgram = "98-014-06";
    private const string TorlanorProgram = "98-014-09";
    private const string BrasarelProgram = "98-014-07";
    private const string MelroliaProgram = "98-014-05";
    private const string TorvafenProgram = "98-014-11";
    private const string PdmProgram = "5-5-7";
    private const string PelbetraProgram = "98-014-13";
    private const string MelratorProgram = "98-014-02";
    private const string VisionPlusProgram = "98-014-04";

    /// <summary>
    /// Only stores the dependencies; no connection or permission lookup happens until an entry
    /// point runs.
    /// </summary>
    public IntegrationService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config,
        IDataProtectionProvider protection)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        configuration = config;
        this.protection = protection;
    }

    /// <summary>
    /// Shared gate for the integrations that carry a FourIntegrationContext (Elektra, Pdm,
    /// Melrator, VisionPlus). It returns company, user, customer access and the hidden-document
    /// flag, or throws 409 or ErpAccessDeniedException.
    /// </summary>
    private async Task<FourIntegrationContext> DemandFour(string program, string operation, CancellationToken ct)
    {
        // GetValue<bool> yields false for a missing key, so only an explicit true for ForceDemo,
        // or unconfigured settings, gives the 409. This happens before any database access.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Entegrasyon için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }

        // Must run before AktifKullanici, SirketNo and AktifSirket are read; they come from this
        // load.
        await menu.YukleAsync(ct);
        // The user is reloaded through identities by id, so the checks below use the current
        // stored record rather than the session copy; no active user or an unknown id both yield
        // null.
        var user = menu.AktifKullanici is null ? null : await identities.FindAsync(menu.AktifKullanici.Id, ct);
        // && binds tighter than ||, so the second permission call runs only when operation is not
        // Oku. Example: operation Ekle needs both Oku and Ekle on the program; operation Oku makes
        // one call. Short-circuiting stops at the first failing check.
        if (user is null || !await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct)
            || !await identities.CustomerPermission(user, "Oku", ct, program)
            || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, program))
        {
            throw new ErpAccessDeniedException();
        }

        // A system connection opened only to read the user and company options, and disposed when
        // the method returns.
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        // Admins skip this. For others, the pattern matches only a stored bool true, so a missing
        // key or a non-bool value lets the user through.
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
        {
            throw new ErpAccessDeniedException();
        }

        // CanHidden is true for admins, or when the user option GizliBelgeKullanimi is a bool
        // true; the customer access is loaded for this program's code.
        return new(menu.SirketNo!, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo!, ct, program),
            user.Admin || options.User.GetValueOrDefault("GizliBelgeKullanimi") is bool hidden && hidden);
    }

    /// <summary>
    /// Joins user id, company id and company code. Example: user 7, company id 3, company 01 gives
    /// "7:3:01". Several run methods require the client to send this string back unchanged.
    /// </summary>
    private static string FourScope(FourIntegrationContext c)
        => $"{c.UserId}:{c.CompanyId}:{c.Company}";

    /// <summary>
    /// Repeats every DemandFour check with fresh data, then requires the same scope, the same
    /// CanHidden and the same customer access as the context taken when the flow began.
    /// </summary>
    private async Task ReauthorizeFour(FourIntegrationContext expected, string program, string operation, CancellationToken ct)
    {
        var current = await DemandFour(program, operation, ct);
        // Access is compared by its JSON text, so any change in the serialized access scope, not
        // only in the user or company, raises ErpAccessDeniedException.
        if (FourScope(current) != FourScope(expected) || current.CanHidden != expected.CanHidden
            || System.Text.Json.JsonSerializer.Serialize(current.Access) != System.Text.Json.JsonSerializer.Serialize(expected.Access))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Gives the Liper screen its two permission flags after the lighter Demand gate; nothing else
    /// is loaded.
    /// </summary>
    internal async Task<object> LiperContext(CancellationToken ct)
    {
        var user = await Demand(ct);
        return new
        {
            canInsert = await identities.CustomerPermission(user, "Ekle", ct, "7-2-9"),
            canUpdate = await identities.CustomerPermission(user, "Duzenle", ct, "7-2-9")
        };
    }

    /// <summary>
    /// Lighter gate used only by Liper. It uses the session user object as is, checks the company
    /// and loads customer access for 7-2-9. It makes no program permission call and reads no user
    /// options.
    /// </summary>
    private async Task<ErpIdentity> Demand(CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Entegrasyon için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }

        await menu.YukleAsync(ct);
        // No active user in the session means denial, not a 409.
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct))
        {
            throw new ErpAccessDeniedException();
        }
        await identities.CustomersAsync(user, menu.SirketNo!, ct, "7-2-9");
        return user;
    }

    /// <summary>
    /// Previews or executes a Liper import on the company connection with a store bound to this
    /// company and user.
    /// </summary>
    internal async Task<object> Liper(LiperImportCommand input, bool execute, CancellationToken ct)
    {
        var user = await Demand(ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The store receives company code and id, user id and name, and a protector with its own
        // purpose string.
        var store = new LiperImportStore(connection, settings.CommandTimeoutSeconds, menu.SirketNo!, menu.AktifSirket!.Id,
            user.Id, user.DisplayName, protection.CreateProtector("Quantum.Integrations.Liper.v1"));
        // Because of &&, a preview (execute false) makes no permission calls and passes false for
        // both flags. When executing, the Ekle and Duzenle results are passed separately for the
        // store to apply. DateTime.Today is the server's local date.
        return await store.Run(input, execute, DateTime.Today, ct,
            execute && await identities.CustomerPermission(user, "Ekle", ct, "7-2-9"),
            execute && await identities.CustomerPermission(user, "Duzenle", ct, "7-2-9"));
    }

    /// <summary>
    /// Same checks as DemandFour, for the Dalbera program. The returned authority also carries
    /// versions of the user and company options, which ReauthorizeDalbera compares.
    /// </summary>
    private async Task<DalberaAuthority> DemandDalbera(string operation, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Dalbera için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }
        // Loads the session before the active user's id is read on the next line.
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici!.Id, ct) ?? throw new ErpAccessDeniedException();
        // Same precedence as DemandFour: Oku on the Dalbera program is always needed, and the
        // requested operation is checked only when it differs from Oku.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct) || !await identities.CustomerPermission(user, "Oku", ct, DalberaProgram)
            || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, DalberaProgram))
        {
            throw new ErpAccessDeniedException();
        }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        // Same option rule as the other gates: only a stored true closes the integration, and
        // admins are never stopped here.
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
        {
            throw new ErpAccessDeniedException();
        }
        // BankContext carries company code, company id, user id, display name and the Dalbera
        // customer access; it is wrapped with the option versions and the hidden flag.
        var context = new BankContext(menu.SirketNo!, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo!, ct, DalberaProgram));
        // AllowHidden follows the same admin-or-GizliBelgeKullanimi rule as CanHidden in
        // DemandFour and is passed to the store.
        return new(context, CardRecordValues.Version(options.User), CardRecordValues.Version(options.Company),
            user.Admin || options.User.GetValueOrDefault("GizliBelgeKullanimi") is bool hidden && hidden);
    }

    /// <summary>
    /// Builds the store synchronously and wraps it in a completed task; the store receives the
    /// context, the timeout, a Dalbera protector and the hidden flag.
    /// </summary>
    private Task<DalberaStore> Dalbera(SqlConnection db, DalberaAuthority authority, CancellationToken ct)
        => Task.FromResult(new DalberaStore(db, authority.Context, settings.CommandTimeoutSeconds,
            protection.CreateProtector("Quantum.Dalbera.v1"), authority.AllowHidden));

    /// <summary>
    /// Reruns DemandDalbera for the operation and compares the whole authority as JSON. A change to
    /// access, to any user or company option value, or to the hidden flag raises
    /// ErpAccessDeniedException.
    /// </summary>
    private async Task ReauthorizeDalbera(DalberaAuthority expected, string operation, CancellationToken ct)
    {
        var current = await DemandDalbera(operation, ct);
        if (System.Text.Json.JsonSerializer.Serialize(current) != System.Text.Json.JsonSerializer.Serialize(expected))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Returns parameters, visible departments, the session department and the Ekle and Duzenle
    /// flags for the Dalbera screen.
    /// </summary>
    internal async Task<object> DalberaContext(CancellationToken ct)
    {
        var context = await DemandDalbera("Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // All departments of the company are read ordered by code; the restriction comes after the
        // read.
        var departments = await SqlRowReader.Read(db, null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds,
            ct, ("@company", context.Company));
        // Restricted users keep only departments listed in their access. Example: access
        // departments {01} and rows 01 and 02 leave only 01. A null id becomes an empty string,
        // which matches only an empty entry.
        if (!context.Access.Unrestricted)
        {
            departments = departments.Where(r => context.Access.Departments.Contains(Convert.ToString(r["id"]) ?? "")).ToList();
        }
        var store = await Dalbera(db, context, ct);
        return new
        {
            parameters = await store.OpenParameters(await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, DalberaProgram), ct),
            departments,
            defaultDepartment = menu.BolumNo!,
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, DalberaProgram),
            canUpdate = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, DalberaProgram)
        };
    }

    /// <summary>
    /// Saves Dalbera parameters under Duzenle. The store receives true and a callback that repeats
    /// the full Duzenle authorization before the write is committed.
    /// </summary>
    internal async Task<object> DalberaSaveParameters(DalberaParameterSave input, CancellationToken ct)
    {
        var context = await DemandDalbera("Duzenle", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, context, ct);
        await store.SaveParameters(input, true, t => ReauthorizeDalbera(context, "Duzenle", t), ct);
        // Reopens the parameters after saving so the response shows what is now stored.
        return await store.OpenParameters(await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, DalberaProgram), ct);
    }

    /// <summary>
    /// Lists documents from the Dalbera service and previews each against ERP data, with
    /// authorization checked before and after the outside call.
    /// </summary>
    internal async Task<object> DalberaListDocuments(DalberaList input, CancellationToken ct)
    {
        var context = await DemandDalbera("Oku", ct);
        // A department is required and limited to 100 characters; other options are left to
        // Preview.
        if (input.Options?.Department is null || input.Options.Department.Length > 100)
        {
            throw new ArgumentException("Dalbera aktarım seçenekleri geçersiz.");
        }
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, context, ct);
        // A company without a saved Dalbera definition gets 409 before any outside call.
        var parameters = await store.Parameters(null, ct)
            ?? throw new CardRuleException("Seçili şirkete Dalbera bağlantı tanımı kaydedin.", 409);
        // Redirects are disabled and the client is disposed with the method; the 3-minute timeout
        // bounds the outside call.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(3);
        // Service address, user name and password come from the stored parameters, not from the
        // request.
        var documents = await new DalberaClient(http).List(
            DalberaStore.S(parameters, "ServisAdresi"), DalberaStore.S(parameters, "KullaniciAdi"),
            DalberaStore.S(parameters, "Sifre"), input.Mode, input.Start, input.End, ct);
        // The listing can take minutes, so the full authorization is repeated before any ERP data
        // is previewed.
        await ReauthorizeDalbera(context, "Oku", ct);
        // The definition is hashed before and after the outside call. If it was saved or deleted
        // in between (a deleted definition is hashed as an empty dictionary), the listing is
        // refused with 409 instead of using stale settings.
        var version = DalberaStore.Hash(parameters);
        var currentParameters = await store.Parameters(null, ct);
        if (version != DalberaStore.Hash(currentParameters ?? new Dictionary<string, object?>()))
        {
            throw new CardRuleException("Dalbera bağlantı tanımı değişti. Yeniden listeleyin.", 409);
        }
        var items = new List<object>();
        var errors = new List<string>();
        foreach (var document in documents)
        {
            // A CardRuleException on one document is recorded as "number · message" and the loop
            // goes on; any other exception ends the whole listing. Preview receives the parameter
            // hash checked above.
            try { items.Add(await store.Preview(document, input.Options, ct, DalberaStore.Hash(parameters))); }
            catch (CardRuleException error) { errors.Add(document.Number + " · " + error.Message); }
        }
        // Authorization is checked once more after all previews, so a permission change during the
        // loop still fails the response.
        await ReauthorizeDalbera(context, "Oku", ct);
        return new { documents = items, errors };
    }

    /// <summary>
    /// Runs the transfer under Ekle. The store gets both editor services and a callback that
    /// repeats the Ekle authorization and the authority comparison each time it is called.
    /// </summary>
    internal async Task<object> DalberaTransfer(DalberaExecute input, InvoiceEditorService invoices, OrderEditorService orders, CancellationToken ct)
    {
        var context = await DemandDalbera("Ekle", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, context, ct);
        return await store.Execute(input, invoices, orders, t => ReauthorizeDalbera(context, "Ekle", t), ct);
    }

    /// <summary>
    /// Resolves the e-commerce mode to its program code, checks read access, then returns
    /// warehouses, stored options, the order-date flag and default date ranges.
    /// </summary>
    internal async Task<object> ECommerceContext(string mode, CancellationToken ct)
    {
        // An unknown mode gives 404 before any session or permission work.
        var program = mode switch
        {
            "nop" => "32-01-001",
            "ticimax" => "32-01-002",
            "marketplace" => "32-02-001",
            "entegra" => "32-02-002",
            "sentos" => "32-02-003",
            _ => throw new CardRuleException("E-ticaret entegrasyon modu bulunamadı.", 404)
        };
        // Only company use and Oku on the mode's program are checked; user options are not read
        // for e-commerce.
        var company = await DemandCommerceRead(program, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new ECommerceContextStore(connection, settings.CommandTimeoutSeconds, company);
        var warehouses = await store.Warehouses(ct);
        var options = await store.Options(mode, ct);
        var showOrderDate = true;
        // Only entegra reads the order-date setting, using the system connection and the company
        // id; every other mode keeps true.
        if (mode == "entegra")
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            showOrderDate = await store.EntegraShowsOrderDate(system, menu.AktifSirket!.Id, ct);
        }
        // Today is taken from UTC now converted to the Turkey Standard Time zone id, so the
        // defaults do not depend on the server's own zone.
        var turkeyToday = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time"));
        // With Turkey date D: nop gets defaultStart null, marketplace gets D minus 7, every other
        // mode gets D minus 5; defaultQueryStart is D minus 5 for all modes.
        return new
        {
            warehouses,
            options,
            showOrderDate,
            defaultStart = mode is "nop" ? null : (DateOnly?)turkeyToday.AddDays(mode == "marketplace" ? -7 : -5),
            defaultQueryStart = turkeyToday.AddDays(-5)
        };
    }

    /// <summary>
    /// Read-only gate for e-commerce and B2b that returns just the company code. A missing company
    /// selection raises CompanySelectionRequiredException instead of being assumed present.
    /// </summary>
    private async Task<string> DemandCommerceRead(string program, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("E-ticaret için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var company = menu.SirketNo ?? throw new CompanySelectionRequiredException();
        if (!await identities.CanUseCompanyAsync(user, company, ct) || !await identities.CustomerPermission(user, "Oku", ct, program))
        {
            throw new ErpAccessDeniedException();
        }
        return company;
    }

    /// <summary>
    /// Returns B2b user or slide rows, after the permission and license checks.
    /// </summary>
    internal async Task<object> B2bDirectory(string mode, CancellationToken ct)
    {
        var program = mode switch
        {
            "users" => "43-001",
            "slides" => "43-002",
            _ => throw new CardRuleException("B2b rehberi bulunamadı.", 404)
        };
        var company = await DemandCommerceRead(program, ct);
        // The license is checked after the permission check, so an unauthorized user gets access
        // denied rather than the 403 license message.
        if (!new ErpElectronicModuleLicense(configuration).HasModule("B2b"))
        {
            throw new CardRuleException("B2b lisansı bulunamadı.", 403);
        }
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new B2bDirectoryStore(connection, settings.CommandTimeoutSeconds, company);
        // mode is already limited to users or slides by the switch, so anything other than users
        // reads slides.
        return new { rows = mode == "users" ? await store.Users(ct) : await store.Slides(ct) };
    }

    /// <summary>
    /// Returns scope, Ekle flag, visible departments and all company depots for the Elektra screen.
    /// </summary>
    internal async Task<object> ElektraContext(CancellationToken ct)
    {
        var context = await DemandFour(ElektraProgram, "Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The department filter is deferred and runs when the result is enumerated; unrestricted
        // users see every row.
        var departments = (await SqlRowReader.Read(db, null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@c ORDER BY BolumKodu", settings.CommandTimeoutSeconds,
            ct, ("@c", context.Company)))
            .Where(r => context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(r["id"]) ?? ""));
        return new
        {
            scope = FourScope(context),
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, ElektraProgram),
            departments,
            depots = await SqlRowReader.Read(db, null,
                "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu", settings.CommandTimeoutSeconds,
                ct, ("@c", context.Company))
        };
    }

    /// <summary>
    /// Material search for Elektra returning at most 100 rows plus a hasMore flag.
    /// </summary>
    internal async Task<object> ElektraLookup(string search, CancellationToken ct)
    {
        var context = await DemandFour(ElektraProgram, "Oku", ct);
        // The length is checked after authorization; a null search is sent as an empty string,
        // which matches every material in scope.
        if (search?.Length > 100) { throw new ArgumentException("Arama en fazla 100 karakter olabilir."); }
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        using var query = new SqlCommand("", db) { CommandTimeout = settings.CommandTimeoutSeconds };
        // Scope is given the command before its text is set and returns a SQL fragment built from
        // context.Access for alias m, which is spliced in with the fixed conditions.
        var filter = MaterialService.Scope(query, context.Access, "m");
        // An empty @s matches every row; otherwise the term must appear in code and name joined by
        // a space. Rows are ordered by code then id so paging is stable.
        query.CommandText = "SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka FROM dbo.Malzemeler m WHERE SirketKodu=@c AND Aktif=1 AND Turu<5 AND " + filter + " AND (@s='' OR CHARINDEX(@s,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu,m.MalzemeId";
        query.Parameters.AddWithValue("@c", context.Company);
        query.Parameters.AddWithValue("@s", search ?? "");
        var rows = await MaterialService.Read(query, ct);
        // One extra row is fetched to detect more. Example: 101 rows returned gives 100 rows and
        // hasMore true; 60 rows gives 60 rows and hasMore false.
        return new { rows = rows.Take(100), hasMore = rows.Count > 100 };
    }

    /// <summary>
    /// Reads an uploaded Excel file through OrderImportBridge and returns its data rows as string
    /// arrays of at most 13 cells.
    /// </summary>
    internal async Task<object> ElektraExcel(OrderImportFile input, CancellationToken ct)
    {
        await DemandFour(ElektraProgram, "Oku", ct);
        // Rejects a missing name or content, content longer than 22,000,000, and any extension
        // outside .xls, .xlsx, .xlsm and .xlsb (compared in lower case).
        if (input.Name is null || input.Content is null || input.Content.Length > 22_000_000
            || Path.GetExtension(input.Name).ToLowerInvariant() is not (".xls" or ".xlsx" or ".xlsm" or ".xlsb"))
        {
            throw new ArgumentException("Elektra Excel dosyası geçersiz.");
        }
        // maxRows 20001 leaves room for a header row plus 20,000 data rows; maxColumns matches the
        // 13-cell cut below.
        var result = await OrderImportBridge.Run(new { mode = "sheet", content = input.Content,
            extension = Path.GetExtension(input.Name).ToLowerInvariant(), maxRows = 20001, maxColumns = 13 }, ct);
        // A null deserialization result becomes an empty array, so a missing rows value gives an
        // empty response.
        var rows = System.Text.Json.JsonSerializer.Deserialize<string[][]>(result.GetProperty("rows")) ?? [];
        // The first row is skipped as the header, and reading stops at the first row that is empty
        // or has a blank first cell. Example: rows header, A, B, blank, C gives A and B only.
        return new { rows = rows.Skip(1).TakeWhile(r => r.Length > 0 && !string.IsNullOrWhiteSpace(r[0])).Take(20000).Select(r => r.Take(13).ToArray()) };
    }

    /// <summary>
    /// Previews or executes Elektra rows under Oku or Ekle respectively.
    /// </summary>
    internal async Task<object> ElektraRun(ElektraCommand input, bool execute, InvoiceEditorService invoices, OrderEditorService orders, CancellationToken ct)
    {
        var context = await DemandFour(ElektraProgram, execute ? "Ekle" : "Oku", ct);
        if (input.Options is null || input.Rows is null)
        {
            throw new ArgumentException("Elektra aktarım seçenekleri eksik.");
        }
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The store gets a permission callback for any program and operation pair it needs, and a
        // callback that repeats the full Elektra authorization for the same operation used at the
        // start.
        return await new ElektraStore(db, context, settings.CommandTimeoutSeconds, protection.CreateProtector("Quantum.Elektra.Preview.v1"))
            .Run(input, execute, invoices, orders, async (program, operation, token) =>
            {
                // Checked against the session user for the program and operation the store passes,
                // so the store can require permissions of other programs during a transfer.
                if (!await identities.CustomerPermission(menu.AktifKullanici!, operation, token, program))
                {
                    throw new ErpAccessDeniedException();
                }
            }, t => ReauthorizeFour(context, ElektraProgram, execute ? "Ekle" : "Oku", t), ct);
    }

    /// <summary>
    /// Same checks as DemandFour for the Torlanor program, returning a BankContext without a
    /// hidden-document flag.
    /// </summary>
    private async Task<BankContext> DemandTorlanor(string operation, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Torlanor Syrato aktarımı için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }

        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici!.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct) || !await identities.CustomerPermission(user, "Oku", ct, TorlanorProgram)
            || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, TorlanorProgram))
        {
            throw new ErpAccessDeniedException();
        }

        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
        {
            throw new ErpAccessDeniedException();
        }

        return new BankContext(menu.SirketNo!, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo!, ct, TorlanorProgram));
    }

    /// <summary>
    /// Each store is bound to one batch string, the hash computed in TorlanorRun.
    /// </summary>
    private TorlanorSyratoStore TorlanorStore(SqlConnection db, BankContext context, string batch)
        => new(db, context, settings.CommandTimeoutSeconds, protection.CreateProtector("Quantum.TorlanorSyrato.v1"), batch);

    /// <summary>
    /// Returns modes, visible departments, the session department, the Ekle flag and the company
    /// code as scope.
    /// </summary>
    internal async Task<object> TorlanorContext(CancellationToken ct)
    {
        var context = await DemandTorlanor("Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var departments = await SqlRowReader.Read(db, null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds,
            ct, ("@company", context.Company));
        if (!context.Access.Unrestricted)
        {
            departments = departments.Where(r => context.Access.Departments.Contains(Convert.ToString(r["id"]) ?? "")).ToList();
        }

        return new
        {
            modes = TorlanorSyratoImport.Modes,
            departments,
            defaultDepartment = menu.BolumNo!,
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, TorlanorProgram),
            scope = context.Company
        };
    }

    /// <summary>
    /// Parses the uploaded content, then previews every document, or executes the single document
    /// chosen by Id.
    /// </summary>
    internal async Task<object> TorlanorRun(TorlanorSyratoCommand input, bool execute, InvoiceEditorService invoices, CancellationToken ct)
    {
        var context = await DemandTorlanor(execute ? "Ekle" : "Oku", ct);
        // Department, depot and project are required and each limited to 100 characters.
        if (input.Options is null || input.Options.Department is null || input.Options.Depot is null || input.Options.Project is null
            || input.Options.Department.Length > 100 || input.Options.Depot.Length > 100 || input.Options.Project.Length > 100)
        {
            throw new ArgumentException("Aktarım seçenekleri geçersiz.");
        }

        // Parsing uses the server's local date and happens before any database work.
        var documents = TorlanorSyratoImport.Parse(input.Content, input.Mode, DateTime.Today);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Batch version: hex SHA-256 of the JSON of content, mode, options, company code, company
        // id and user id. Changing any of these, such as one character of the file or another
        // depot, gives a different batch.
        var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
            {
                content = input.Content,
                input.Mode,
                input.Options,
                scope = context.Company,
                context.CompanyId,
                context.UserId
            }))));

        var store = TorlanorStore(db, context, version);
        if (execute)
        {
            // No match raises ArgumentException; SingleOrDefault also throws if more than one
            // document shares the Id.
            var document = documents.SingleOrDefault(r => r.Id == input.Id) ?? throw new ArgumentException("Aktarılacak belge seçimi geçersiz.");
            // The callback repeats DemandTorlanor with Ekle and requires the same company, company
            // id, user and JSON-equal access as at the start.
            return await store.Execute(document, input, invoices, ct, async token =>
            {
                var current = await DemandTorlanor("Ekle", token);
                if (current.Company != context.Company || current.CompanyId != context.CompanyId || current.UserId != context.UserId
                    || System.Text.Json.JsonSerializer.Serialize(current.Access) != System.Text.Json.JsonSerializer.Serialize(context.Access))
                {
                    throw new ErpAccessDeniedException();
                }
            });
        }

        // Preview path: every parsed document is previewed in order; an exception on any one ends
        // the request.
        var rows = new List<object>();
        foreach (var document in documents)
        {
            rows.Add(await store.Preview(document, input.Options, ct));
        }

        return new { documents = rows };
    }

    /// <summary>
    /// Read gate for Brasarel: checks company and Oku only, then applies the option rule. Ekle is
    /// checked separately by BrasarelRun.
    /// </summary>
    private async Task<BankContext> DemandBrasarel(CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Brasarel için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }

        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici is null ? null : await identities.FindAsync(menu.AktifKullanici.Id, ct);
        if (user is null || !await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct)
            || !await identities.CustomerPermission(user, "Oku", ct, BrasarelProgram))
        {
            throw new ErpAccessDeniedException();
        }

        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
        {
            throw new ErpAccessDeniedException();
        }

        return new BankContext(menu.SirketNo!, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo!, ct, BrasarelProgram));
    }

    /// <summary>
    /// Same shape as FourScope: user id, company id and company code joined by colons.
    /// </summary>
    private static string BrasarelScope(BankContext c) => $"{c.UserId}:{c.CompanyId}:{c.Company}";

    /// <summary>
    /// Repeats DemandBrasarel and requires the same scope string and JSON-equal access; it always
    /// checks Oku, even during a send.
    /// </summary>
    private async Task ReauthorizeBrasarel(BankContext expected, CancellationToken ct)
    {
        var current = await DemandBrasarel(ct);
        if (BrasarelScope(current) != BrasarelScope(expected)
            || System.Text.Json.JsonSerializer.Serialize(current.Access) != System.Text.Json.JsonSerializer.Serialize(expected.Access))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Returns categories, the saved category preference, stored Brasarel connection metadata and
    /// the Ekle flag for the screen.
    /// </summary>
    internal async Task<object> BrasarelContext(WebPreferencesStore preferences, CancellationToken ct)
    {
        var context = await DemandBrasarel(ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var categories = await SqlRowReader.Read(db, null,
            "SELECT Kategorikodu id,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Kategorikodu",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Metadata comes from the system connection and carries only whether a password is set,
        // not the password itself.
        var profile = await BrasarelCompany.Metadata(system, context, settings.CommandTimeoutSeconds, ct);
        return new
        {
            scope = BrasarelScope(context),
            categories,
            category = (await preferences.Read(ct)).Values.BrasarelCategory,
            userName = profile.UserName,
            fallbackUserName = context.UserName,
            customerNo = profile.CustomerNo,
            passwordSet = profile.PasswordSet,
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, BrasarelProgram),
            fields = BrasarelInvoice.Fields
        };
    }

    internal async Task<object> BrasarelRun(BrasarelCommand input, bool send, WebPreferencesStore preferences, CancellationToken ct)
    {
        var context = await DemandBrasarel(ct);
        // The scope returned by BrasarelContext must come back unchanged, so a request prepared
        // for another user or company is denied.
        if (input.Scope != BrasarelScope(context)) { throw new ErpAccessDeniedException(); }
        // DemandBrasarel checks only Oku. Ekle is required here, and only for sending.
        if (send && !await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, BrasarelProgram))
        {
            throw new ErpAccessDeniedException();
        }
        // Start must be set with a year from 1753 to 9998. End is checked only when sending: set,
        // year at most 9998, and not before Start. Example: Start on day 10 and End on day 9 of
        // the same month is rejected.
        if (input.Start == default || input.Start.Year is < 1753 or > 9998
            || send && (input.End == default || input.End.Year > 9998 || input.End.Date < input.Start.Date))
        {
            throw new ArgumentException("Brasarel tarih aralığını kontrol edin.");
        }
        // A category is required only for sending; listing works without one.
        if (send && string.IsNullOrWhiteSpace(input.Category)) { throw new ArgumentException("Kategori seçilmemiş."); }
        if (send && input.Category?.Length > 100) { throw new ArgumentException("Kategori kodu geçersiz."); }

        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The store works on the company connection, which also carries the lock taken next.
        var store = new BrasarelStore(db, context, settings.CommandTimeoutSeconds);
        // Start..Unlock runs entirely on this connection so the session lock is held for the whole flow.
        await store.Lock(ct);
        // The finally below releases the lock on every exit, including 409, 502 and argument
        // errors.
        try
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // The connection definition is read once before login and again after it, so the two
            // reads can be compared.
            var connection = await BrasarelCompany.Read(system, context, settings.CommandTimeoutSeconds, protection, ct, true);
            // The category must exist exactly once in this company; a code from another company or
            // an unknown code is refused.
            if (send && (await SqlRowReader.Read(db, null,
                "SELECT Kategorikodu FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company AND Kategorikodu=@category",
                settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@category", input.Category))).Count != 1)
            {
                throw new ArgumentException("Seçili şirkette kategori bulunamadı.");
            }
            // The chosen category is saved as the user's preference only when sending, before any
            // outside call.
            if (send) { await preferences.SaveBrasarelCategory(input.Category!, ct); }
            // ERP rows are mapped using the stored customer number and company title; a listing
            // sends nothing, so rows stays empty.
            var rows = send
                ? (await store.Rows(input.Start, input.End, input.Category, ct))
                    .Select(r => BrasarelInvoice.Map(r, connection.CustomerNo, connection.CompanyTitle)).ToList()
                : [];

            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromMinutes(3);
            var client = new BrasarelClient(http, connection);
            // Login happens before the final checks, so the credentials are tested even when the
            // checks later refuse.
            await client.Login(ct);
            await ReauthorizeBrasarel(context, ct);
            var afterLogin = await BrasarelCompany.Read(system, context, settings.CommandTimeoutSeconds, protection, ct, true);
            // Any difference between the two connection reads, as judged by !=, stops the flow
            // with 409 before rows are sent or listings returned.
            if (connection != afterLogin)
            {
                throw new CardRuleException("Brasarel şirket bağlantısı değişti. Ekranı yenileyin.", 409);
            }
            if (send)
            {
                // Rows are read and mapped again after login and compared as JSON with the first
                // read, so ERP changes made during login stop the send with 409.
                var currentRows = (await store.Rows(input.Start, input.End, input.Category, ct))
                    .Select(r => BrasarelInvoice.Map(r, connection.CustomerNo, connection.CompanyTitle)).ToList();
                if (System.Text.Json.JsonSerializer.Serialize(currentRows) != System.Text.Json.JsonSerializer.Serialize(rows))
                {
                    throw new CardRuleException("ERP fatura satırları işlem hazırlanırken değişti. Yeniden gönderin.", 409);
                }
            }
            if (!send)
            {
                // Listing starts at Start only; End is not passed to the service.
                var listed = await client.List(input.Start, ct);
                await ReauthorizeBrasarel(context, ct);
                // For a restricted user, only Brasarel rows whose RowNum and InvoiceNo pair matches
                // an ERP row visible to that user are kept. A RowNum that is not an int drops the
                // row. Example: ERP row (15, A1) keeps Brasarel row (15, A1) but not (15, A2).
                if (!context.Access.Unrestricted)
                {
                    var permitted = (await store.Rows(null, null, null, ct))
                        .Select(r => (Id: Convert.ToInt32(r["ID"]), InvoiceNo: Convert.ToString(r["BelgeNo"])!)).ToHashSet();
                    listed = listed.Where(r => r.GetValueOrDefault("RowNum") is int id
                        && permitted.Contains((id, Convert.ToString(r.GetValueOrDefault("InvoiceNo"))!))).ToList();
                }
                // Only rows whose CustomerNo equals the stored customer number are returned, for
                // every user, after any access filtering above.
                listed = listed.Where(r => Convert.ToString(r.GetValueOrDefault("CustomerNo")) == connection.CustomerNo).ToList();
                return new { rows = listed, message = $"{listed.Count} Brasarel kaydı getirildi." };
            }

            // Each send gets a fresh id so its START and final audit entries can be matched.
            var attempt = Guid.NewGuid().ToString("N");
            await store.Audit(attempt, "START", ct);
            BrasarelResult result;
            // Any exception from Save, including cancellation, is treated as an unknown outcome:
            // UNKNOWN is audited, and the request fails with 502 without retrying.
            try { result = await client.Save(rows, ct); }
            catch (Exception)
            {
                // Günlüğün başlamış olan işlemi yaşamını iptal tokenından bağımsız kapatmak zorunludur.
                try { await store.Audit(attempt, "UNKNOWN", CancellationToken.None); } catch (SqlException) { }
                throw new CardRuleException("Brasarel gönderiminin sonucu belirsiz. Kayıtları Getir ile kontrol edebilirsiniz; otomatik tekrar yapılmadı.",
                    502);
            }
            var auditWarning = "";
            // The final audit ignores the request token so a cancelled request still records
            // SUCCESS or REJECTED.
            try { await store.Audit(attempt, result.Success ? "SUCCESS" : "REJECTED", CancellationToken.None); }
            catch (SqlException)
            {
                // Brasarel sonucu zaten alındı; günlük yazılamamış olsa da başarı bilgisi kaybolmamalı.
                auditWarning = "Kesin Brasarel yanıtı alındı ancak sonuç işlem günlüğüne yazılamadı. Kayıtları Getir ile kontrol edebilirsiniz.";
            }
            // inserted reports the number of rows sent, even when the service rejected them;
            // success and the message reflect the service result.
            return new
            {
                success = result.Success,
                inserted = rows.Count,
                auditWarning,
                message = (result.Success ? "Brasarel aktarım tamamlandı. " : "Brasarel aktarımı reddedildi. ") + result.Message
            };
        }
        finally
        {
            // The lock is released whether the flow returned or threw.
            await store.Unlock();
        }
    }

    /// <summary>
    /// Same checks as DemandFour for the Melrolia program, returning a BankContext.
    /// </summary>
    private async Task<BankContext> DemandMelrolia(string operation, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Melrolia için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }

        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici!.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct) || !await identities.CustomerPermission(user, "Oku", ct, MelroliaProgram)
            || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, MelroliaProgram))
        {
            throw new ErpAccessDeniedException();
        }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
        {
            throw new ErpAccessDeniedException();
        }
        return new BankContext(menu.SirketNo!, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo!, ct, MelroliaProgram));
    }

    /// <summary>
    /// Creates a store with its own Melrolia protector; a new store is built on each call.
    /// </summary>
    private MelroliaStore Melrolia(SqlConnection db, BankContext context)
        => new(db, context, settings.CommandTimeoutSeconds, protection.CreateProtector("Quantum.Melrolia.v1"));

    /// <summary>
    /// Repeats DemandMelrolia and requires the same company code, company id, user id and
    /// JSON-equal access.
    /// </summary>
    private async Task ReauthorizeMelrolia(BankContext expected, string operation, CancellationToken ct)
    {
        var current = await DemandMelrolia(operation, ct);
        if (current.Company != expected.Company || current.CompanyId != expected.CompanyId || current.UserId != expected.UserId
            || System.Text.Json.JsonSerializer.Serialize(current.Access) != System.Text.Json.JsonSerializer.Serialize(expected.Access))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Returns parameters, visible departments, the session department, Ekle and Duzenle flags and
    /// the company code.
    /// </summary>
    internal async Task<object> MelroliaContext(CancellationToken ct)
    {
        var context = await DemandMelrolia("Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var departments = await SqlRowReader.Read(db, null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds,
            ct, ("@company", context.Company));
        if (!context.Access.Unrestricted)
        {
            departments = departments.Where(r => context.Access.Departments.Contains(Convert.ToString(r["id"]) ?? "")).ToList();
        }

        // OpenParameters receives the session user's admin flag, not a permission result.
        return new
        {
            parameters = await Melrolia(db, context).OpenParameters(menu.AktifKullanici!.Admin, ct),
            departments,
            defaultDepartment = menu.BolumNo!,
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, MelroliaProgram),
            canUpdate = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, MelroliaProgram),
            scope = context.Company
        };
    }

    /// <summary>
    /// Saves Melrolia parameters under Duzenle; the returned value is the reopened parameter set.
    /// </summary>
    internal async Task<object> MelroliaSaveParameters(MelroliaParameterSave input, CancellationToken ct)
    {
        var context = await DemandMelrolia("Duzenle", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Melrolia(db, context);
        // The callback passed to SaveParameters repeats the Duzenle authorization and, when a
        // legacy copy is requested, reloads the user and requires admin.
        await store.SaveParameters(input, menu.AktifKullanici!.Admin, async t =>
        {
            await ReauthorizeMelrolia(context, "Duzenle", t);
            // CopyLegacyId of zero or less means no copy, so the admin check runs only for a
            // positive id.
            if (input.CopyLegacyId > 0)
            {
                var owner = await identities.FindAsync(context.UserId, t);
                if (owner?.Admin != true) { throw new ErpAccessDeniedException(); }
            }
        }, ct);
        return await store.OpenParameters(menu.AktifKullanici!.Admin, ct);
    }

    /// <summary>
    /// Lists one day of Melrolia documents and previews each against ERP data.
    /// </summary>
    internal async Task<object> MelroliaListDocuments(MelroliaList input, CancellationToken ct)
    {
        var context = await DemandMelrolia("Oku", ct);
        // Mode must be 0 to 2 and the day's year at least 1900. Department, project and depot are
        // required and each limited to 100 characters.
        if (input.Mode is < 0 or > 2 || input.Day.Year < 1900 || input.Options is null
            || input.Options.Department is null || input.Options.Project is null || input.Options.Depot is null
            || input.Options.Department.Length > 100 || input.Options.Project.Length > 100 || input.Options.Depot.Length > 100)
        {
            throw new ArgumentException("Melrolia aktarım seçenekleri geçersiz.");
        }

        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Melrolia(db, context);
        // A company without saved parameters gets 409 before any outside call.
        var parameters = await store.Parameters(null, ct) ?? throw new CardRuleException("Seçili şirkete Melrolia bağlantı tanımı kaydedin.", 409);
        var service = MelroliaStore.S(parameters, "ServisAdresi");
        var key = MelroliaStore.S(parameters, "IwKeyCode");
        // Service address and key must both be non-blank, or the request stops with 409.
        if (string.IsNullOrWhiteSpace(service) || string.IsNullOrWhiteSpace(key))
        {
            throw new CardRuleException("Melrolia adresi ve kullanıcı şifresi gereklidir.", 409);
        }

        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(3);
        // The HTTP user name and password are optional parameters; Renew is passed through to the
        // service call.
        var documents = await new MelroliaClient(http).ListDay(service, key, MelroliaStore.S(parameters, "HttpKullaniciAdi"),
            MelroliaStore.S(parameters, "HttpSifre"), input.Mode, input.Day, input.Renew, ct);
        // Authorization is repeated after the outside call and before previews.
        await ReauthorizeMelrolia(context, "Oku", ct);
        // The parameter version is taken before and after the call; a change, including deletion
        // (read as an empty dictionary), gives 409.
        var version = CardRecordValues.Version(parameters);
        var currentParameters = await store.Parameters(null, ct);
        if (version != CardRecordValues.Version(currentParameters ?? new Dictionary<string, object?>()))
        {
            throw new CardRuleException("Melrolia bağlantı tanımı değişti. Yeniden listeleyin.", 409);
        }

        // Each document is previewed in order; any exception ends the listing.
        var items = new List<object>();
        foreach (var document in documents)
        {
            items.Add(await store.Preview(document, input.Options, ct));
        }

        return new { documents = items };
    }

    /// <summary>
    /// Transfers under Ekle; the store gets a callback that repeats the Ekle authorization.
    /// </summary>
    internal async Task<object> MelroliaTransfer(MelroliaExecute input, InvoiceEditorService invoices, CancellationToken ct)
    {
        var context = await DemandMelrolia("Ekle", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await Melrolia(db, context).Execute(input, invoices, t => ReauthorizeMelrolia(context, "Ekle", t), ct);
    }

    /// <summary>
    /// Same checks as DemandFour for the Torvafen program, returning a BankContext.
    /// </summary>
    private async Task<BankContext> DemandTorvafen(string operation, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Torvafen için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici!.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct) || !await identities.CustomerPermission(user, "Oku", ct, TorvafenProgram)
            || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, TorvafenProgram))
        {
            throw new ErpAccessDeniedException();
        }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
        {
            throw new ErpAccessDeniedException();
        }
        return new BankContext(menu.SirketNo!, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo!, ct, TorvafenProgram));
    }

    /// <summary>
    /// Creates a store with its own Torvafen protector on each call.
    /// </summary>
    private TorvafenStore Torvafen(SqlConnection db, BankContext context)
        => new(db, context, settings.CommandTimeoutSeconds, protection.CreateProtector("Quantum.Torvafen.v1"));

    /// <summary>
    /// Repeats DemandTorvafen and requires the same company code, company id, user id and
    /// JSON-equal access.
    /// </summary>
    private async Task ReauthorizeTorvafen(BankContext expected, string operation, CancellationToken ct)
    {
        var current = await DemandTorvafen(operation, ct);
        if (current.Company != expected.Company || current.CompanyId != expected.CompanyId || current.UserId != expected.UserId
            || System.Text.Json.JsonSerializer.Serialize(current.Access) != System.Text.Json.JsonSerializer.Serialize(expected.Access))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Returns parameters, visible departments, the session department, Ekle and Duzenle flags and
    /// the company code.
    /// </summary>
    internal async Task<object> TorvafenContext(CancellationToken ct)
    {
        var context = await DemandTorvafen("Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var departments = await SqlRowReader.Read(db, null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds,
            ct, ("@company", context.Company));
        if (!context.Access.Unrestricted)
        {
            departments = departments.Where(r => context.Access.Departments.Contains(Convert.ToString(r["id"]) ?? "")).ToList();
        }
        return new
        {
            parameters = await Torvafen(db, context).OpenParameters(menu.AktifKullanici!.Admin, ct),
            departments,
            defaultDepartment = menu.BolumNo!,
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, TorvafenProgram),
            canUpdate = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, TorvafenProgram),
            scope = context.Company
        };
    }

    /// <summary>
    /// Saves Torvafen parameters under Duzenle, then reopens them.
    /// </summary>
    internal async Task<object> TorvafenSaveParameters(TorvafenParameterSave input, CancellationToken ct)
    {
        var context = await DemandTorvafen("Duzenle", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Torvafen(db, context);
        // As with Melrolia, the callback repeats the Duzenle authorization and requires admin when
        // a positive CopyLegacyId asks for a copy.
        await store.SaveParameters(input, menu.AktifKullanici!.Admin, async t =>
        {
            await ReauthorizeTorvafen(context, "Duzenle", t);
            if (input.CopyLegacyId > 0)
            {
                var owner = await identities.FindAsync(context.UserId, t);
                if (owner?.Admin != true) { throw new ErpAccessDeniedException(); }
            }
        }, ct);
        return await store.OpenParameters(menu.AktifKullanici!.Admin, ct);
    }

    /// <summary>
    /// Lists Torvafen documents for a collection and date range and previews each.
    /// </summary>
    internal async Task<object> TorvafenListDocuments(TorvafenList input, CancellationToken ct)
    {
        var context = await DemandTorvafen("Oku", ct);
        if (input.Options is null || input.Options.Department is null || input.Options.Project is null || input.Options.Depot is null
            || input.Options.Department.Length > 100 || input.Options.Project.Length > 100 || input.Options.Depot.Length > 100)
        {
            throw new ArgumentException("Torvafen aktarım seçenekleri geçersiz.");
        }

        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Torvafen(db, context);
        // A company without saved parameters gets 409.
        var parameters = await store.Parameters(null, ct) ?? throw new CardRuleException("Seçili şirkete Torvafen bağlantı tanımı kaydedin.", 409);
        var service = TorvafenStore.S(parameters, "ServisAdresi");
        var apiKey = TorvafenStore.S(parameters, "ApiKey");
        // Service address and API key must both be non-blank.
        if (string.IsNullOrWhiteSpace(service) || string.IsNullOrWhiteSpace(apiKey))
        {
            throw new CardRuleException("Torvafen adresi ve API anahtarı gereklidir.", 409);
        }

        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(3);
        // Collection, start and end are passed through unchanged to the service call.
        var documents = await new TorvafenClient(http).List(service, apiKey, input.Collection, input.Start, input.End, ct);
        // Authorization is repeated after the outside call and before any preview.
        await ReauthorizeTorvafen(context, "Oku", ct);
        var items = new List<object>();
        foreach (var document in documents)
        {
            items.Add(await store.Preview(document, input.Options, ct));
        }

        return new { documents = items };
    }

    /// <summary>
    /// Transfers under Ekle; the store gets a callback that repeats the Ekle authorization.
    /// </summary>
    internal async Task<object> TorvafenTransfer(TorvafenExecute input, InvoiceEditorService invoices, CancellationToken ct)
    {
        var context = await DemandTorvafen("Ekle", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await Torvafen(db, context).Execute(input, invoices, t => ReauthorizeTorvafen(context, "Ekle", t), ct);
    }

    /// <summary>
    /// Returns scope, Ekle flag and company depots for the Pdm screen.
    /// </summary>
    internal async Task<object> PdmContext(CancellationToken ct)
    {
        var context = await DemandFour(PdmProgram, "Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return new
        {
            scope = FourScope(context),
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, PdmProgram),
            depots = await SqlRowReader.Read(db, null,
                "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu", settings.CommandTimeoutSeconds,
                ct, ("@c", context.Company))
        };
    }

    /// <summary>
    /// Material search for Pdm that returns at most 100 rows plus hasMore, like ElektraLookup but
    /// with its own type filter.
    /// </summary>
    internal async Task<object> PdmLookup(string? search, CancellationToken ct)
    {
        // Here the search length is checked before authorization, so an over-long term fails
        // without a session load.
        if (search?.Length > 100) { throw new ArgumentException("Arama en fazla 100 karakter olabilir."); }
        var context = await DemandFour(PdmProgram, "Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        using var query = new SqlCommand("", db) { CommandTimeout = settings.CommandTimeoutSeconds };
        var filter = MaterialService.Scope(query, context.Access, "m");
        // Conditions are qualified with alias m and Turu is limited to the listed values; Scope
        // adds the access fragment.
        query.CommandText = "SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka FROM dbo.Malzemeler m WHERE m.SirketKodu=@c AND m.Aktif=1 AND m.Turu IN(0,2,3) AND " + filter + " AND (@s='' OR CHARINDEX(@s,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu,m.MalzemeId";
        query.Parameters.AddWithValue("@c", context.Company);
        query.Parameters.AddWithValue("@s", search ?? "");
        var rows = await MaterialService.Read(query, ct);
        return new { rows = rows.Take(100), hasMore = rows.Count > 100 };
    }

    /// <summary>
    /// Previews or saves a Pdm import under Oku or Ekle respectively.
    /// </summary>
    internal async Task<object> PdmRun(PdmCommand input, bool save, CancellationToken ct)
    {
        var context = await DemandFour(PdmProgram, save ? "Ekle" : "Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The store gets the session department (empty string when none), the session user name
        // and a Pdm protector.
        var store = new PdmImportStore(db, context, settings.CommandTimeoutSeconds, protection.CreateProtector("Quantum.Pdm.Preview.v1"),
            menu.BolumNo ?? "", menu.AktifKullanici!.UserName);
        // The first callback checks any program and operation pair for the session user; the
        // second repeats the Pdm authorization for the same operation used at the start.
        return await store.Run(input, save, async (program, operation, token) =>
        {
            if (!await identities.CustomerPermission(menu.AktifKullanici!, operation, token, program)) { throw new ErpAccessDeniedException(); }
        }, token => ReauthorizeFour(context, PdmProgram, save ? "Ekle" : "Oku", token), ct);
    }

    /// <summary>
    /// Same checks as DemandFour for the Pelbetra program, returning a BankContext.
    /// </summary>
    private async Task<BankContext> DemandPelbetra(string operation, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Pelbetra aktarımı için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        }
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici!.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo!, ct) || !await identities.CustomerPermission(user, "Oku", ct, PelbetraProgram)
            || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, PelbetraProgram))
        {
            throw new ErpAccessDeniedException();
        }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket!.Id, settings.CommandTimeoutSeconds, ct);
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is bool closed && closed)
        {
            throw new ErpAccessDeniedException();
        }
        return new BankContext(menu.SirketNo!, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo!, ct, PelbetraProgram));
    }

    /// <summary>
    /// Repeats DemandPelbetra and requires the same company code, company id, user id and
    /// JSON-equal access.
    /// </summary>
    private async Task ReauthorizePelbetra(BankContext expected, string operation, CancellationToken ct)
    {
        var current = await DemandPelbetra(operation, ct);
        if (current.Company != expected.Company || current.CompanyId != expected.CompanyId || current.UserId != expected.UserId
            || System.Text.Json.JsonSerializer.Serialize(current.Access) != System.Text.Json.JsonSerializer.Serialize(expected.Access))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Store for previews and transfers on the company connection, with its own Pelbetra protector.
    /// </summary>
    private PelbetraStore Pelbetra(SqlConnection db, BankContext context)
        => new(db, context, settings.CommandTimeoutSeconds, protection.CreateProtector("Quantum.Pelbetra.v1"));

    /// <summary>
    /// The parameter store works on the connection it is given, which is the system connection in
    /// the callers below.
    /// </summary>
    private PelbetraParameters PelbetraParameterStore(SqlConnection db, BankContext context)
    {
        // A company connection is created only to read the database name (InitialCatalog) from its
        // connection string. It is never opened and is disposed on return.
        using var current = menu.SirketBaglantisiOlustur();
        return new PelbetraParameters(db, context, settings.CommandTimeoutSeconds,
            protection.CreateProtector("Quantum.Pelbetra.Parameters.v1"),
            new SqlConnectionStringBuilder(current.ConnectionString).InitialCatalog);
    }

    /// <summary>
    /// All seven option strings must be present and each at most 100 characters.
    /// </summary>
    private static void ValidatePelbetraOptions(PelbetraOptions? o)
    {
        if (o is null || o.Department is null || o.Prefix is null || o.Project is null || o.Depot is null
            || o.Pos is null || o.Salesperson is null || o.Cash is null
            || new[] { o.Department, o.Prefix, o.Project, o.Depot, o.Pos, o.Salesperson, o.Cash }.Any(s => s.Length > 100))
        {
            throw new ArgumentException("Pelbetra aktarım seçenekleri geçersiz.");
        }
    }

    /// <summary>
    /// Opens both connections: the company one for departments and the system one for Pelbetra
    /// parameters.
    /// </summary>
    internal async Task<object> PelbetraContext(CancellationToken ct)
    {
        var context = await DemandPelbetra("Oku", ct);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var departments = await SqlRowReader.Read(db, null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        // Restricted users keep only departments in their access.
        if (!context.Access.Unrestricted)
        {
            departments = departments.Where(r => context.Access.Departments.Contains(Convert.ToString(r["id"]) ?? "")).ToList();
        }
        var store = PelbetraParameterStore(system, context);
        var parameters = await store.Open(ct);
        return new
        {
            parameters,
            modes = PelbetraImport.Modes,
            departments,
            defaultDepartment = menu.BolumNo!,
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, PelbetraProgram),
            canUpdate = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, PelbetraProgram),
            scope = context.Company
        };
    }

    /// <summary>
    /// Saves Pelbetra parameters after checking options and folder name, then reopens them.
    /// </summary>
    internal async Task<object> PelbetraSaveParameters(PelbetraParameterSave input, CancellationToken ct)
    {
        // Input is checked before authorization, so malformed options fail without any database
        // access.
        ValidatePelbetraOptions(input.Options);
        // The XML folder name is required and limited to 500 characters.
        if (input.XmlFolder is null || input.XmlFolder.Length > 500)
        {
            throw new ArgumentException("XML klasör adı geçersiz.");
        }
        var context = await DemandPelbetra("Duzenle", ct);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var store = PelbetraParameterStore(system, context);
        // The callback passed to Save repeats the Duzenle authorization.
        await store.Save(input, t => ReauthorizePelbetra(context, "Duzenle", t), ct);
        return await store.Open(ct);
    }

    /// <summary>
    /// Parses uploaded XML files and previews each document under one batch hash.
    /// </summary>
    internal async Task<object> PelbetraListDocuments(PelbetraList input, CancellationToken ct)
    {
        var context = await DemandPelbetra("Oku", ct);
        ValidatePelbetraOptions(input.Options);
        // A null file list is refused. A null file or content counts as zero. The Content lengths
        // are summed as long and refused above 24,000,000.
        if (input.Files is null || input.Files.Sum(f => (long)(f?.Content?.Length ?? 0)) > 24_000_000L)
        {
            throw new ArgumentException("XML dosyalarının toplam boyutu sınırı aşıldı.");
        }
        // Parsing happens before any connection is opened.
        var documents = PelbetraImport.Parse(input.Files, input.Mode);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Batch: hex SHA-256 of the JSON of the whole request plus company code and user id, so
        // any change to files, mode or options gives a different batch.
        var batch = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
            {
                input,
                scope = context.Company,
                context.UserId
            }))));
        var store = Pelbetra(db, context);
        var rows = new List<object>();
        foreach (var document in documents)
        {
            // Every document is previewed under the same batch; an exception ends the listing.
            rows.Add(await store.Preview(document, input.Options, batch, ct));
        }
        // Authorization is repeated after all previews, before the rows are returned.
        await ReauthorizePelbetra(context, "Oku", ct);
        return new { documents = rows };
    }

    /// <summary>
    /// Transfers under Ekle; the store gets a callback that repeats the Ekle authorization.
    /// </summary>
    internal async Task<object> PelbetraTransfer(PelbetraExecute input, InvoiceEditorService invoices, CancellationToken ct)
    {
        var context = await DemandPelbetra("Ekle", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await Pelbetra(db, context).Execute(input, invoices, t => ReauthorizePelbetra(context, "Ekle", t), ct);
    }

    /// <summary>
    /// Returns the stored Melrator user name, whether a password is stored, the Duzenle flag and
    /// the company categories.
    /// </summary>
    internal async Task<object> MelratorContext(CancellationToken ct)
    {
        var context = await DemandFour(MelratorProgram, "Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The query returns only whether a password is non-empty, never the password.
        // SingleOrDefault throws if the company has more than one parameter row.
        var row = (await SqlRowReader.Read(db, null,
            "SELECT MelratorUserName,CASE WHEN NULLIF(MelratorPass,'') IS NULL THEN 0 ELSE 1 END passwordSet FROM dbo.DigerEntegrasyonParametreleri WHERE SirketKodu=@c",
            settings.CommandTimeoutSeconds, ct, ("@c", context.Company))).SingleOrDefault();
        return new
        {
            scope = FourScope(context),
            userName = MelratorStore.S(row, "MelratorUserName"),
            passwordSet = Convert.ToInt32(row?.GetValueOrDefault("passwordSet") ?? 0) == 1,
            canUpdate = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, MelratorProgram),
            categories = await SqlRowReader.Read(db, null, "SELECT Kategorikodu id,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@c ORDER BY Kategorikodu", settings.CommandTimeoutSeconds, ct, ("@c", context.Company))
        };
    }

    /// <summary>
    /// Builds Melrator batches and either returns their counts as a preview or sends them under a
    /// lock, with credentials and data checked again before and during the send.
    /// </summary>
    internal async Task<object> MelratorRun(MelratorCommand input, bool send, CancellationToken ct)
    {
        var context = await DemandFour(MelratorProgram, "Oku", ct);
        // The scope from MelratorContext must be sent back unchanged.
        if (input.Scope != FourScope(context)) { throw new ErpAccessDeniedException(); }
        // Category up to 100, user name up to 200 and password up to 1000 characters; null values
        // are allowed and fall back to stored credentials later.
        if (input.Category?.Length > 100 || input.UserName?.Length > 200 || input.Password?.Length > 1000)
        {
            throw new ArgumentException("Açılım MELRATOR seçenekleri geçersiz.");
        }
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new MelratorStore(db, context, settings.CommandTimeoutSeconds);
        // Batches are built from ERP data before any send decision; the preview only reports
        // operation, label and row count.
        var batches = await store.Build(input, ct);
        if (!send)
        {
            return new { preview = batches.Select(b => new { operation = b.Operation, label = b.Label, count = b.Rows.Count }), message = "Açılım MELRATOR paketleri hazırlandı." };
        }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The service address is read from the company's own Sirketler row, matched on both id and
        // code.
        var companies = await SqlRowReader.Read(system, null,
            "SELECT MelratorServiceUrl FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@c", this.settings.CommandTimeoutSeconds,
            ct, ("@id", context.CompanyId), ("@c", context.Company));
        // No matching company row means denial rather than a missing-address error.
        var row = companies.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var address = MelratorStore.S(row, "MelratorServiceUrl");
        // An empty stored address stops the send with 409.
        if (address == "") { throw new CardRuleException("Şirket kartında Açılım MELRATOR servis adresini girin.", 409); }
        FourIntegrationCompany.Address(address);
        // Kimlik bilgileri ve satırlar lock'tan sonra yeniden okunur; önceki listede servis adresi değiştirilip
        // parolaya ilk erişim yapılamaz, eski satırlar yeni başvuruyla giden pakete taşınamaz.
        async Task GateAsync(CancellationToken t) => await ReauthorizeFour(context, MelratorProgram, "Duzenle", t);
        // The lock is taken before credentials are read; the finally below releases it on every
        // exit.
        await store.Lock(ct);
        try
        {
            var stored = await store.Credentials(ct);
            // Request values override stored ones field by field. Example: a new password with no
            // user name sends the stored user name with the new password.
            var user = input.UserName ?? stored.UserName;
            var password = input.Password ?? stored.Password;
            // The user name must be non-blank and the password not an empty string.
            if (string.IsNullOrWhiteSpace(user) || password == "")
            {
                throw new ArgumentException("Açılım MELRATOR kullanıcı ve parolasını girin.");
            }
            // Before each step, repeats the Oku authorization and re-reads the address and stored
            // credentials. Only credentials that came from storage are compared, since request
            // values cannot change underneath.
            async Task VerifyAsync(CancellationToken token)
            {
                await ReauthorizeFour(context, MelratorProgram, "Oku", token);
                var current = (await SqlRowReader.Read(system, null,
                    "SELECT MelratorServiceUrl FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@c", settings.CommandTimeoutSeconds,
                    token, ("@id", context.CompanyId), ("@c", context.Company))).SingleOrDefault();
                var credentials = await store.Credentials(token);
                if (MelratorStore.S(current, "MelratorServiceUrl") != address
                    || input.UserName is null && credentials.UserName != user
                    || input.Password is null && credentials.Password != password)
                {
                    throw new CardRuleException("Açılım MELRATOR bağlantı tanımı değişti. Yeniden gönderin.", 409);
                }
            }
            // Saving credentials additionally needs Duzenle, checked here and again through
            // GateAsync when the store writes.
            if (input.SaveCredentials)
            {
                await DemandFour(MelratorProgram, "Duzenle", ct);
                await store.SaveCredentials(new MelratorCredentials(user, password), GateAsync, ct);
            }
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            http.Timeout = TimeSpan.FromMinutes(3);
            // No redirects, 3-minute timeout; the client uses the resolved address, user and
            // password.
            var client = new MelratorClient(new IntegrationSoapClient(http), address, user, password);
            await client.Login(ct);
            var attempt = Guid.NewGuid().ToString("N");
            // Every audit entry of this send carries the same attempt id.
            Task Audit(string outcome, CancellationToken token) => store.Audit(attempt, outcome, token);
            var completed = new List<object>();
            // Stays true only if every batch and the final completion are acknowledged with true.
            var confirmed = true;
            // Verification and a fresh build of the batches run after login; a JSON difference
            // from the first build stops with 409 before anything is sent.
            await VerifyAsync(ct);
            var currentBatches = await new MelratorStore(db, context, settings.CommandTimeoutSeconds).Build(input, ct);
            if (System.Text.Json.JsonSerializer.Serialize(currentBatches) != System.Text.Json.JsonSerializer.Serialize(batches))
            {
                throw new CardRuleException("ERP verisi hazırlanırken değişti. Yeniden gönderin.", 409);
            }
            // START is audited with the request token, before the first batch.
            await Audit("START", ct);
            try
            {
                foreach (var batch in batches)
                {
                    // Checked before every batch, so a change during the send stops the remaining
                    // batches.
                    await VerifyAsync(ct);
                    var acknowledgement = await client.Transfer(batch, ct);
                    // Example: acknowledgements true, true and null leave confirmed false, and the
                    // response reports an unconfirmed result.
                    confirmed &= acknowledgement == true;
                    // Per-batch audits ignore the request token, so each outcome is recorded even
                    // after cancellation.
                    await Audit(batch.Operation + (acknowledgement == true ? " SUCCESS" : " ACK_UNKNOWN"), CancellationToken.None);
                    completed.Add(new { batch.Operation, batch.Label, batch.Rows.Count,
                        status = acknowledgement == true ? "Aktarıldı" : "Yanıt alındı; kesin sonuç belirtilmedi" });
                }
                await VerifyAsync(ct);
                // Completion is requested only after all batches and one more verification.
                confirmed &= await client.Complete(ct) == true;
                await Audit(confirmed ? "SUCCESS" : "UNKNOWN", CancellationToken.None);
            }
            catch (Exception)
            {
                // Any failure inside the send, including a 409 from VerifyAsync, is audited as
                // UNKNOWN and reported as 502 without retrying; an audit SqlException here is
                // ignored.
                try { await Audit("UNKNOWN", CancellationToken.None); } catch (SqlException) { }
                throw new CardRuleException("Açılım MELRATOR gönderimi tamamlanamadı; bazı paketler alınmış olabilir. Sağlayıcıdaki sonucu kontrol edebilirsiniz. Otomatik tekrar yapılmadı.",
                    502);
            }
            // success is the combined acknowledgement, and completed lists each batch sent with
            // its status.
            return new
            {
                batches = completed,
                success = confirmed,
                message = confirmed
                    ? "Açılım MELRATOR aktarımı tamamlandı."
                    : "Açılım MELRATOR paketleri gönderildi; sağlayıcı yanıtı kesin sonuç belirtmiyor. Sağlayıcı kayıtlarından kontrol edebilirsiniz."
            };
        }
        finally
        {
            // The Melrator lock is released whether the send returned or threw.
            await store.Unlock();
        }
    }

    /// <summary>
    /// Returns scope, Ekle flag, visible departments, the session department and company depots for
    /// VisionPlus.
    /// </summary>
    internal async Task<object> VisionPlusContext(CancellationToken ct)
    {
        var context = await DemandFour(VisionPlusProgram, "Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var departments = (await SqlRowReader.Read(db, null,
            "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@c ORDER BY BolumKodu", settings.CommandTimeoutSeconds,
            ct, ("@c", context.Company)))
            .Where(r => context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(r["id"]) ?? ""));
        return new
        {
            scope = FourScope(context),
            canInsert = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, VisionPlusProgram),
            departments,
            defaultDepartment = menu.BolumNo!,
            depots = await SqlRowReader.Read(db, null,
                "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu", settings.CommandTimeoutSeconds,
                ct, ("@c", context.Company))
        };
    }

    /// <summary>
    /// Lists VisionPlus documents for a mode and date range and previews each, checking
    /// authorization and the connection profile again afterwards.
    /// </summary>
    internal async Task<object> VisionPlusList(VisionPlusQuery input, CancellationToken ct)
    {
        var context = await DemandFour(VisionPlusProgram, "Oku", ct);
        // The scope from VisionPlusContext must come back unchanged.
        if (input.Scope != FourScope(context)) { throw new ErpAccessDeniedException(); }
        // Mode must be 0 to 2, Start year 1753 to 9998, End year at most 9998, and End not before
        // Start.
        if (input.Mode is < 0 or > 2 || input.Start.Year is < 1753 or > 9998 || input.End.Year > 9998 || input.End < input.Start)
        {
            throw new ArgumentException("VisionPlus tarih aralığı veya modu geçersiz.");
        }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The company's VisionPlus profile is read from the system connection with the shared
        // protector.
        var profile = await FourIntegrationCompany.Read(system, context, settings.CommandTimeoutSeconds, protection, ct);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(3);
        var client = new VisionPlusClient(new IntegrationSoapClient(http), profile);
        // Login and listing happen before the company connection is opened.
        await client.Login(ct);
        var documents = await client.List(input.Mode, input.Start, input.End, ct);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The store is bound to the version of the profile used for listing.
        var store = new VisionPlusStore(db, context, settings.CommandTimeoutSeconds,
            protection.CreateProtector("Quantum.VisionPlus.Document.v1"), FourIntegrationCompany.Version(profile));
        var items = new List<object>();
        foreach (var document in documents)
        {
            // A document whose preview is denied is dropped without notice; other exceptions end
            // the listing.
            try { items.Add(await store.Preview(document, ct)); }
            catch (ErpAccessDeniedException) { }
        }

        // After previews, authorization is repeated and the profile is read again; a changed
        // version gives 409.
        await ReauthorizeFour(context, VisionPlusProgram, "Oku", ct);
        var afterList = await FourIntegrationCompany.Read(system, context, settings.CommandTimeoutSeconds, protection, ct);
        if (FourIntegrationCompany.Version(afterList) != FourIntegrationCompany.Version(profile))
        {
            throw new CardRuleException("VisionPlus şirket bağlantısı değişti. Yeniden listeleyin.", 409);
        }
        // The message count includes only documents that passed preview.
        return new { documents = items, message = items.Count + " kayıt listelendi." };
    }

    /// <summary>
    /// Transfers a previously listed VisionPlus ticket under Ekle, bound to the current profile
    /// version.
    /// </summary>
    internal async Task<object> VisionPlusTransfer(VisionPlusExecute input, InvoiceEditorService invoices, CancellationToken ct)
    {
        var context = await DemandFour(VisionPlusProgram, "Ekle", ct);
        // The ticket is required and limited to 8,000,000 characters.
        if (input.Ticket is null || input.Ticket.Length > 8_000_000) { throw new ArgumentException("VisionPlus belge seçimi geçersiz."); }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var profile = await FourIntegrationCompany.Read(system, context, settings.CommandTimeoutSeconds, protection, ct);
        // This version is passed to the store and compared again inside the reauthorization
        // callback.
        var version = FourIntegrationCompany.Version(profile);
        using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new VisionPlusStore(db, context, settings.CommandTimeoutSeconds,
            protection.CreateProtector("Quantum.VisionPlus.Document.v1"), version);
        // The first callback checks any program and operation pair for the session user, for the
        // store's needs during the transfer.
        return await store.Execute(input, invoices, async (program, operation, token) =>
        {
            if (!await identities.CustomerPermission(menu.AktifKullanici!, operation, token, program))
            {
                throw new ErpAccessDeniedException();
            }
        }, async token =>
        {
            // Repeats the Ekle authorization and re-reads the profile; a version change gives 409,
            // the same message as listing.
            await ReauthorizeFour(context, VisionPlusProgram, "Ekle", token);
            var current = await FourIntegrationCompany.Read(system, context, settings.CommandTimeoutSeconds, protection, token);
            if (FourIntegrationCompany.Version(current) != version)
            {
                throw new CardRuleException("VisionPlus şirket bağlantısı değişti. Yeniden listeleyin.", 409);
            }
        }, ct);
    }
}
