/*
 * Handles the read side of order import for the active user and company: permission checks,
 * defaults for the import screen, filtered lookup searches, and a dry-run preview. Demand runs
 * first in each public path and needs the ERP connection, company access and read permission on
 * the mode's program. Lookup and Preview also scope rows by the caller's departments and
 * authorization codes. Preview validates the command, runs Plan in a serializable transaction it
 * then rolls back, and returns a data-protected ticket. The ticket ties the preview to Scope,
 * mode, an input hash, the plan stamp, a context hash and a 30-minute expiry.
 */
using BrivoVel.Contracts;
using BrivoVel.Application;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using ErpIdentity = BrivoVel.Server.ErpIdentity;
using FormMenu = BrivoVel.Server.FormMenu;

namespace BrivoVel.Server;

internal sealed partial class OrderImportService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
 Microsoft.Extensions.Configuration.IConfiguration configuration, OrderEditorService orders,
 Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection, Microsoft.Extensions.Logging.ILogger<OrderImportService> logger,
 WebPreferencesStore? preferences = null, ReportLayoutStore? importLayouts = null, IReportRenderer? importRenderer = null,
 ReportDataCatalog? importReportData = null, InvoiceEditorService? importInvoices = null)
{
    /// <summary>
    /// Mode names that Context compares against the incoming mode, next to string literals for the
    /// same values.
    /// </summary>
    const string LantekMode = "lantek"; const string LantekDepotMode = "lantek-depot"; const string LantekTrackingMode = "lantek-tracking";
    const string RsProductionMode = "rsproduction";
    /// <summary>
    /// Defaults to "rs" and is passed through OrderImportRules.Normalize in Context. Only when it
    /// normalizes to "rsproduction" is stampProcessAction sent as true instead of 0.
    /// </summary>
    internal string RsMode { get; set; } = "rs";
    /// <summary>
    /// Read-only aliases over the primary constructor parameters; each one returns the same
    /// injected instance under another name.
    /// </summary>
    FormMenu _menu => menu; ErpDatabaseSettings _settings => settings; FormMenu forms => menu; ErpIdentityService identity => identities; ErpIdentityService _identity => identities; ErpDatabaseSettings database => settings; InvoiceEditorService? invoices => importInvoices;
    /// <summary>
    /// Used both for hashing and for serializing the ticket, so changing the naming policy changes
    /// every hash this class produces.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Combines the active user id and company id, for example "7:3". Check rejects any command
    /// whose Scope differs, so a preview made for one user or company cannot be sent under another.
    /// </summary>
    internal string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    /// <summary>
    /// Serializes the value to camel-case UTF-8 JSON and hashes it with SHA-256, giving 64
    /// uppercase hex characters. Values that serialize the same always hash the same.
    /// </summary>
    internal static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, Json)));
    /// <summary>
    /// A missing key or a null value gives "". Other values are formatted with the invariant
    /// culture, so decimals keep a dot separator.
    /// </summary>
    internal static string Text(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// A missing key or a null value yields 0. Other values go through Convert.ToInt32, which
    /// throws on values it cannot convert.
    /// </summary>
    internal static int Int(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
    /// <summary>
    /// Parses with the invariant culture, so a string such as "1.5" reads as one and a half
    /// whatever the server culture is.
    /// </summary>
    internal static decimal Num(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts UTC to the "Turkey Standard Time" zone, so dates built from it do not depend on the
    /// server's own time zone.
    /// </summary>
    internal static DateTime Now => TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time");
    internal static DateTime Today => Now.Date;

    /// <summary>
    /// Returns the caller's identity or throws. An unconfigured connection or forced demo gives a
    /// rule error. An unknown user, no company access or a missing permission gives access denied.
    /// </summary>
    internal async Task<ErpIdentity> Demand(string mode, string operation, CancellationToken ct)
    {
        var program = OrderImportRules.Program(mode);
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new Application.CardRuleException("Aktarım için ERP bağlantısı ve şirket seçimi gerekir.");
        // The menu is loaded before its active user and company number are read below.
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        // Read permission on the program is always required. Any other operation, such as "Ekle",
        // needs that permission as well. For "Oku" the second check is skipped by the
        // short-circuit.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program)
         || operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, program)) throw new ErpAccessDeniedException();
        return user;
    }
    /// <summary>
    /// Every query uses the configured command timeout. A null transaction runs the query outside
    /// any transaction.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction? t, string sql, CancellationToken ct,
     params (string Name, object? Value)[] args) => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);

    /// <summary>
    /// Unrestricted access passes every row. Otherwise a row passes only if its BolumKodu is empty
    /// or listed and its YetkiKodu is empty or listed. For example, BolumKodu "" with YetkiKodu "A"
    /// needs "A" in Codes. With customer set, the row's Turu must also not be a hidden type.
    /// </summary>
    internal static bool Allowed(Dictionary<string, object?> row, CustomerAccess access, bool customer = false)
        => access.Unrestricted || ((Text(row, "BolumKodu") == "" || access.Departments.Contains(Text(row, "BolumKodu")))
            && (Text(row, "YetkiKodu") == "" || access.Codes.Contains(Text(row, "YetkiKodu"))) && (!customer || !access.HiddenTypes.Contains((short)Int(row, "Turu"))));

    /// <summary>
    /// Builds the screen setup for a mode from the active user and company, the screen settings and
    /// the database defaults. It does not call Demand.
    /// </summary>
    internal async Task<object> Context(string mode, CancellationToken ct)
    {
        var defaults = await ImportDefaults(ct);
        var company = menu.AktifSirket;
        // The first warehouse and department read by ImportDefaults go to
        // OrderImportRules.Default, whose result fills departmentCode and warehouseId.
        var preferred = OrderImportRules.Default(mode, defaults.DepartmentCode, defaults.WarehouseId);
        return new
        {
            scope = Scope, user = new { menu.AktifKullanici.Id, Adi = menu.AktifKullanici.DisplayName },
            company = new { company.Id, Kodu = company.Code, Adi = company.Name }, mode, group = OrderImportRules.Group(mode),
            screenCode = OrderImportRules.ScreenCode(mode), createDocumentNumbers = new CustomerScreenSettingsService(menu.SistemBaglantisiOlustur, identities, configuration)
                .Get(OrderImportRules.ScreenCode(mode)).CreateDocumentNumbers,
            defaults = new
            {
                departmentCode = preferred.Department, warehouseId = preferred.Warehouse,
                date = Today, deliveryDate = Today.AddDays(7), orderType = OrderImportRules.DefaultType(mode),
                payment = mode is "pano" or "form" or "lantek-depot" or LantekTrackingMode ? "PE" : "E",
                description = mode == "form" ? "Sipariş Formu" : "Siparişten Aktarılan",
                rsMode = OrderImportRules.Normalize(RsMode),
                stampProcessAction = RsProductionMode == OrderImportRules.Normalize(RsMode) ? (object)true : 0,
                lineLimit = mode == "excel3" ? 10000 : 500, accessories = mode == "excel3",
                printReport = mode is "lantek" or LantekTrackingMode,
                printReportReadOnly = mode is "lantek" or LantekTrackingMode
                    ? (object)new HierarchicalOaConfig(menu.SistemBaglantisiOlustur, identities, configuration)
                        .Read(company.Id, OrderImportRules.ScreenCode(mode)).ReportPrintPreview : false,
                lantekProcessAction = mode == LantekTrackingMode ? (object)true : 0
            }
        };
    }
    /// <summary>
    /// Opens both a company and a system connection. It takes the lowest AmbarKodu warehouse and
    /// the lowest BolumKodu department for the company. If either table has no row, warehouse id 0
    /// or department "0" is returned.
    /// </summary>
    async Task<(int WarehouseId, string DepartmentCode)> ImportDefaults(CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var s = menu.SistemBaglantisiOlustur(); await s.OpenAsync(ct);
        var warehouses = await Read(c, null, "SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", menu.SirketNo));
        var departments = await Read(s, null, "SELECT TOP(1) BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", menu.SirketNo));
        return (warehouses.Count > 0 ? Int(warehouses[0], "ID") : 0, departments.Count > 0 ? Text(departments[0], "BolumKodu") : "0");
    }
    /// <summary>
    /// Serves picker searches after a read-permission check. A null search becomes "", which the
    /// SQL treats as match all. Each branch returns at most 100 items. An unknown target throws.
    /// </summary>
    internal async Task<object> Lookup(string mode, string target, string? search, CancellationToken ct)
    {
        var user = await Demand(mode, "Oku", ct);
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var access = await identities.CustomerScopeAsync(user, menu.SirketNo, ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        if (target == "customers") return new { items = await CustomerLookupReader.Read(c, menu.SirketNo, access, search ?? "", settings.CommandTimeoutSeconds, ct, true, true) };
        // Jobs are all fetched, then filtered in memory with Allowed, and only then cut to 100.
        // Filtering before taking keeps forbidden rows from using up the limit.
        if (target == "jobs") { var rows = await Read(c, null, "SELECT * FROM dbo.IsTanimlari WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,ISNULL(Kodu,'')+' '+ISNULL(Adi,''))>0) ORDER BY Kodu,Id", ct, ("@company", menu.SirketNo), ("@search", search ?? "")); return new { items = rows.Where(r => Allowed(r, access)).Take(100).Select(r => new { id = Int(r, "Id"), code = Text(r, "Kodu"), name = Text(r, "Adi") }) }; }
        if (target == "lots")
        {
            await using var query = new Microsoft.Data.SqlClient.SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
            query.Parameters.AddWithValue("@company", menu.SirketNo); query.Parameters.AddWithValue("@search", search ?? "");
            var filter = "";
            // Each department and code gets its own parameter, such as @ld0 and @ld1. Values are
            // never joined into the SQL text.
            if (!access.Unrestricted)
            {
                string InList(IEnumerable<string> values, string prefix)
                {
                    // ToArray forces the lazy Select to run, so the parameters exist on the
                    // command before it executes.
                    var names = values.Select((value, index) => { var name = "@" + prefix + index; query.Parameters.AddWithValue(name, value); return name; }).ToArray();
                    return string.Join(',', names);
                }
                var departments = InList(access.Departments, "ld"); var codes = InList(access.Codes, "lc");
                // An empty list adds no IN clause. Only rows with a blank code then pass. With
                // Departments {"A","B"} the clause reads "(ISNULL(m.BolumKodu,'')='' OR
                // m.BolumKodu IN(@ld0,@ld1))".
                filter = " AND (ISNULL(m.BolumKodu,'')=''" + (departments.Length > 0 ? " OR m.BolumKodu IN(" + departments + ")" : "") + ") AND (ISNULL(m.YetkiKodu,'')=''" + (codes.Length > 0 ? " OR m.YetkiKodu IN(" + codes + ")" : "") + ")"; 
            }
            // Lots are restricted to the company, TURU=2 and the joined material's access codes.
            // The search matches the lot number or the material name.
            query.CommandText = "SELECT TOP(100) l.ID id,l.LOTNO code,m.Adi name,l.MalzemeID materialId,l.Yukseklik thickness,l.ACIKLAMA description FROM dbo.TBL_DEPO_LOTURUNYERI l JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeID AND m.SirketKodu=@company WHERE l.FIRMA=@company AND l.TURU=2 AND (@search='' OR CHARINDEX(@search,ISNULL(l.LOTNO,'')+' '+ISNULL(m.Adi,''))>0)" + filter + " ORDER BY l.LOTNO,l.ID";
            await using var lotReader = await query.ExecuteReaderAsync(ct);
            var lots = await SqlInvoiceReader.Rows(lotReader, ct); return new { items = lots };
        }
        // Only the first 1000 matching personnel rows are read before Allowed filters them. Fewer
        // than 100 items can come back even when more permitted rows exist beyond that window.
        if (target == "personnel") { var rows = await Read(c, null, "SELECT TOP(1000) * FROM dbo.Personel WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,ISNULL(Kodu,'')+' '+ISNULL(Adi,''))>0) ORDER BY Kodu,PersonelId", ct, ("@company", menu.SirketNo), ("@search", search ?? "")); return new { items = rows.Where(r => Allowed(r, access)).Take(100).Select(r => new { id = Int(r, "PersonelId"), code = Text(r, "Kodu"), name = Text(r, "Adi") }) }; }
        if (target == "projects")
        {
            await using var project = new Microsoft.Data.SqlClient.SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
            project.Parameters.AddWithValue("@company", menu.SirketNo); project.Parameters.AddWithValue("@search", search ?? "");
            var filter = "";
            if (!access.Unrestricted)
            {
                // Projects are filtered by department only. YetkiKodu is not checked in this
                // branch.
                var departments = access.Departments.Select((v, i) => { var name = "@dep" + i; project.Parameters.AddWithValue(name, v); return name; }).ToArray();
                filter = " AND (ISNULL(BolumKodu,'')=''" + (departments.Length > 0 ? " OR BolumKodu IN(" + string.Join(',', departments) + ")" : "") + ")";
            }
            // Projects whose Durumu is non-zero are left out. A null Durumu counts as 0.
            project.CommandText = "SELECT TOP(100) Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND ISNULL(Durumu,0)=0 AND (@search='' OR CHARINDEX(@search,ISNULL(Kodu,'')+' '+ISNULL(Adi,''))>0)" + filter + " ORDER BY Kodu,Id";
            await using var lotReader = await project.ExecuteReaderAsync(ct);
            var projects = await SqlInvoiceReader.Rows(lotReader, ct); return new { items = projects };
        }
        // By this point only materials and services remain valid targets.
        if (target is not ("materials" or "services")) throw new ArgumentException("Seçim türü geçersiz.");
        await using var q = new Microsoft.Data.SqlClient.SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@search", search ?? "");
        // A null Aktif counts as active, and Turu 5 rows are always excluded. Services further
        // narrow the result to Turu=4.
        var filterBody = "SirketKodu=@company AND ISNULL(Aktif,1)=1 AND ISNULL(Turu,0)<>5 AND (@search='' OR CHARINDEX(@search,ISNULL(Kodu,'')+' '+ISNULL(Adi,''))>0)";
        if (target == "services") filterBody += " AND Turu=4";
        if (!access.Unrestricted)
        {
            string InList(IEnumerable<string> values, string prefix)
            {
                var names = values.Select((value, index) => { var name = "@" + prefix + index; q.Parameters.AddWithValue(name, value); return name; }).ToArray();
                return string.Join(',', names);
            }
            var departments = InList(access.Departments, "dep");
            var codes = InList(access.Codes, "code");
            filterBody += " AND (ISNULL(BolumKodu,'')=''" + (departments.Length > 0 ? " OR BolumKodu IN(" + departments + ")" : "") + ") AND (ISNULL(YetkiKodu,'')=''" + (codes.Length > 0 ? " OR YetkiKodu IN(" + codes + ")" : "") + ")";
        }
        // The interpolated text holds only the column list and the filter built above. The search
        // and access values stay in parameters.
        q.CommandText = $"SELECT TOP(100) MalzemeId id,Kodu code,Adi name,{MaterialLookupPresentation.Columns("Malzemeler")} FROM dbo.Malzemeler WHERE {filterBody} ORDER BY Kodu,MalzemeId";
        await using var reader = await q.ExecuteReaderAsync(ct);
        var found = await SqlInvoiceReader.Rows(reader, ct); return new { items = found };
    }

    /// <summary>
    /// Produces a dry-run result. Nothing Plan writes survives, because the transaction is rolled
    /// back.
    /// </summary>
    internal async Task<object> Preview(string mode, OrderImportCommand input, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        Check(input);
        CheckExcel3(mode, input);
        var context = await orders.ImportContext(OrderImportRules.Program(mode), ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Serializable isolation keeps the rows Plan reads stable for as long as the plan runs.
        await using var t = (Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var plan = await Plan(c, t, mode, input, context, ct); await t.RollbackAsync(ct);
        // Expiry is 30 minutes from now in UTC. The random GUID makes each ticket unique even for
        // identical input.
        var ticket = new OrderImportTicket(Scope, mode, InputHash(input), plan.Stamp, Hash(context), DateTime.UtcNow.AddMinutes(30), Guid.NewGuid().ToString("N"));
        return new
        {
            scope = Scope,
            applyDescriptions = context.CompanyOptions.GetValueOrDefault("AlislardaProjeKoduZorunlu") is true,
            ticket = protection.CreateProtector("Allevik.OrderImport.v1").Protect(JsonSerializer.Serialize(ticket, Json)),
            lines = plan.Lines, groups = plan.Groups.Select(g => new { g.DocumentNumber, g.Description, Count = g.Lines.Length, Amount = g.Lines.Sum(l =>
                OrderImportRules.Amounts(l.Source.Quantity, l.Price, l.Vat, mode == "pano" ? l.Discounts.Take(5) : l.Discounts).Total) }),
            found = plan.Lines.Count(l => l.Status == "Bulunamadı"), excluded = plan.Lines.Count(l => l.Status == "Hariç kategori"), registered = plan.Lines.Count(l => l.Status == "Kayıtlı"),
            message = $"{plan.Groups.Length} sipariş, {plan.Groups.Sum(g => g.Lines.Length)} aktarılacak satır."
        };
    }
    /// <summary>
    /// Null input, null options or a Scope mismatch are treated as access denied. Missing fields
    /// and out-of-range values throw ArgumentException. Dates must fall in years 1900–9998, the ids
    /// must be positive, the line limit must be 1–10000, and at most 100 files are allowed, each
    /// with a name of at most 255 characters.
    /// </summary>
    void Check(OrderImportCommand input)
    {
        if (input is null || input.Options is null || input.Scope != Scope) throw new ErpAccessDeniedException();
        var options = input.Options;
        if (input.Text == null || input.Version == null || options.Description == null || options.Payment == null
            || options.ExcludedCategories == null || options.ProjectId < 0 || input.Files?.Any(f => f is null || f.Name == null || f.Name.Length > 255 || f.Content == null) == true) throw new ArgumentException("Aktarım verisi veya seçenekleri geçersiz.");
        if (options.Date.Year < 1900 || options.Date.Year >= 9999 || options.DeliveryDate.Year < 1900 || options.DeliveryDate.Year >= 9999
            || options.CustomerId <= 0 || options.SalespersonId <= 0 || options.WarehouseId <= 0 || string.IsNullOrWhiteSpace(options.Department)
            || options.Description?.Length > 2000 || options.Payment?.Length > 100 || options.ExcludedCategories?.Length > 4000 || options.LineLimit is < 1 or > 10000 || input.Files?.Length > 100)
            throw new ArgumentException("Cari, Satış Tems(Plasiyer), tarih, bölüm, depo ve aktarım seçeneklerini kontrol edin.");
    }
    static void CheckExcel3(string mode, OrderImportCommand input)
    {
        // Pool import is not offered for excel3, so that combination is rejected before planning.
        if (mode == "excel3" && input.Options.Pool) throw new ArgumentException("Şablon 3 doğrudan sipariş aktarır; havuz aktarımı bu modda bulunmuyor.");
    }
    /// <summary>
    /// Hashes options, text, files, edits and row order, so changing any of them gives a different
    /// hash. Version and Scope are not part of it.
    /// </summary>
    static string InputHash(OrderImportCommand input) => Hash(new { input.Options, input.Text, input.Files, input.Edits, input.RowOrder });
}
