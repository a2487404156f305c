/*
 * Serves the material and stock report menus over HTTP: filter options, read-only report runs, and
 * a pivot workspace that loads and saves ERP pivot layouts. Each route code resolves to a mode
 * whose Kind (classic, stock, totals, or otherwise deposit) and SourceMode pick the field list,
 * the options queries and the store that builds rows. Report attaches a version hash of filter,
 * rows, user, company and access, and Workspace reruns the report and refuses to open unless the
 * client sends that same version. Workspace sessions and layout calls recompute a SHA-256 scope
 * from user, company and access on every request, so a permission change invalidates open sessions
 * and scope tokens.
 */
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class MaterialStockMenuService
{
    /// <summary>
    /// Returned with the layout list because the layouts read and written here are the
    /// Modul=4/Tur=99 rows of dbo.ReportsPivotLayout, which other reports use as well.
    /// </summary>
    private const string LegacyNotice =
        "ERP pivot düzenleri Modul=4/Tur=99 raporları arasında ortaktır. Kaydetme, silme ve öndeğer işlemleri ortak ERP düzenlerini etkiler.";
    /// <summary>
    /// Column source for deposit mode, which is any Kind other than classic, stock or totals; when
    /// monetary data is hidden, only Tutar and BrimFiyat are dropped from it.
    /// </summary>
    private static readonly string[] DepositFields =
    {
        "CariKodu", "CariAdi", "Il", "Ilce", "CariOzelkod1", "CariOzelkod2", "CariOzelkod3", "CariOzelkod4",
        "CariOzelkod5", "CariGrupKodu", "CariGrup", "Cari Kullanım Türü", "Cari Sektör", "CariAltGrup",
        "CariPlasiyer", "Aciklama", "Tarih", "Ay", "Quarter", "Yil", "FisNo", "MalzemeAdi", "MalzemeKodu",
        "MalzemeOzelKodu1", "MalzemeOzelKodu2", "MalzemeOzelKodu3", "MalzemeOzelKodu4", "MalzemeOzelKodu5",
        "Kategori", "AlKategori", "Turu", "AnaMiktar", "Miktar", "Giden", "Gelen", "Tutar", "BrimFiyat",
        "VergiNo", "VergiDaire", "TckNo", "NetKg", "BrutKg"
    };
    private FormMenu Menu;
    private ErpIdentityService Identity;
    private ErpDatabaseSettings Database;
    private IConfiguration Configuration;
    private StockStatusService Stock;
    private StockStatusStore StockStore;
    private MaterialStockMenuStore Store;
    private MaterialClassicMenuStore Classic;

    public MaterialStockMenuService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config,
        StockStatusService stock, StockStatusStore statusStore, MaterialStockMenuStore store, MaterialClassicMenuStore classic)
    {
        Menu = menu;
        Identity = identities;
        Database = settings;
        Configuration = config;
        Stock = stock;
        StockStore = statusStore;
        Store = store;
        Classic = classic;
    }

    /// <summary>
    /// Demo mode applies when no ERP database is configured or Platform:ForceDemo is true; in that
    /// mode Options returns static defaults, Report throws 409 and workspaces are refused.
    /// </summary>
    private bool Demo => !Database.Configured || Configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Per-mode numeric check; for stock, the opening extra fields count as numeric even in
    /// non-opening stock modes, and deposit uses the fixed inline list.
    /// </summary>
    private static bool Numeric(MaterialStockMode mode, string f) => mode.Kind == "classic"
        ? MaterialClassicFields.Numeric.Contains(f)
        : mode.Kind == "stock"
            ? StockStatusRules.Numeric.Contains(f) || StockOpeningRules.ExtraFields.Contains(f)
            : mode.Kind == "totals"
                ? MaterialTotalsRules.Numeric.Contains(f)
                : new[] { "AnaMiktar", "Miktar", "Giden", "Gelen", "Tutar", "BrimFiyat", "NetKg", "BrutKg" }.Contains(f);

    /// <summary>
    /// Builds client column descriptors. The source list depends on Kind and SourceMode: classic
    /// uses MalzemeKart for 100, the category table for 3, otherwise the default table; stock uses
    /// opening fields when SourceMode is 6 or more; totals uses opening fields when SourceMode is
    /// 2.
    /// </summary>
    internal static object[] Columns(MaterialStockMode mode, bool hide)
    {
        var source = mode.Kind == "classic"
            ? mode.SourceMode == 100 ? MaterialClassicFields.MalzemeKart
                : mode.SourceMode == 3 ? MaterialClassicFields.DataTableStokDurumuRaporKategori : MaterialClassicFields.DataTableStokDurumuRapor
            : mode.Kind == "stock"
            ? mode.SourceMode >= 6 ? StockOpeningRules.Fields : StockStatusRules.Fields
            : mode.Kind == "totals"
                ? mode.SourceMode == 2 ? MaterialTotalsRules.OpeningFields : MaterialTotalsRules.Fields
                : DepositFields;
        // With hide false every source field is kept; with hide true each mode removes its own
        // monetary set, e.g. a deposit column list loses only Tutar and BrimFiyat.
        return source.Where(f => !hide || (mode.Kind == "classic" ? !MaterialClassicRules.Monetary.Contains(f)
            : mode.Kind == "stock" ? !StockStatusRules.Monetary.Contains(f)
            : mode.Kind == "totals" ? !MaterialTotalsRules.Monetary.Contains(f)
            : f != "Tutar" && f != "BrimFiyat"))
            .Select<string, object>(f => {
                // Computed once because it feeds both the numeric flag and the type choice.
                var numeric = Numeric(mode, f);
                // Type is chosen in order: Tarih is date, then numeric fields are number, then
                // Aktif is boolean, else text. Names containing Adi or Adı (MalzemeAdi, CariAdi)
                // get width 240, others 150; Resim1, Resim2 and MalzemeDil* columns are not
                // aggregatable.
                return new {
                    field = f,
                    label = f == "CariPlasiyer" ? "Satış Tems(Plasiyer)" : f,
                    type = f == "Tarih" ? "date" : numeric ? "number" : f == "Aktif" ? "boolean" : "text",
                    numeric,
                    aggregatable = f != "Resim1" && f != "Resim2" && !f.StartsWith("MalzemeDil"),
                    width = f.Contains("Adi") || f.Contains("Adı") ? 240 : 150,
                    visible = true,
                    frozen = false
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Returns the mode, its columns and filter defaults; the defaults come from StockStore.Options
    /// and get per-mode lookup lists added.
    /// </summary>
    internal async Task<object> Options(string code, CancellationToken ct)
    {
        var mode = MaterialStockMenus.Mode(code);
        // Demo needs no access lookup, so columns are unhidden and the date range runs from
        // January 1 of the current year to today with empty lists.
        if (Demo) return new
        {
            mode,
            fields = Columns(mode, false),
            defaults = new
            {
                from = new DateOnly(DateTime.Today.Year, 1, 1),
                to = DateOnly.FromDateTime(DateTime.Today),
                rows = Array.Empty<object>(),
                values = Array.Empty<object>()
            },
            demo = true,
            notice = "Örnek ortamda gerçek rapor üretilmez."
        };
        var (access, _, hide, _) = await Stock.Access(ct, code);
        // Converted to a mutable JsonObject so keys below can be added or overwritten.
        var result = JsonSerializer.SerializeToNode(await StockStore.Options(access, ct))!.AsObject();
        // && binds tighter than ||, so totals always gets the January 1 start while stock gets it
        // only for opening modes (SourceMode 6 or more).
        if (mode.Kind == "totals" || mode.Kind == "stock" && mode.SourceMode >= 6)
            result["from"] = new DateOnly(DateTime.Today.Year, 1, 1).ToString("yyyy-MM-dd");
        if (mode.Kind == "classic")
        {
            // Classic mode adds the department list, limited by the item and movement scope
            // predicates; both helpers add their parameters to this same command.
            using var connection = Menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            using var command = new SqlCommand { Connection = connection, CommandTimeout = Database.CommandTimeoutSeconds };
            command.Parameters.AddWithValue("@company", Menu.SirketNo);
            var itemScope = MaterialService.Scope(command, access, "m");
            var movementScope = MaterialService.MovementScope(command, access);
            // The department code serves as both code and name; null codes are excluded.
            command.CommandText = $"""
                SELECT DISTINCT h.BolumKodu code,h.BolumKodu name FROM dbo.BelgeDetaylari h
                JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
                WHERE h.SirketKodu=@company AND {itemScope} AND {movementScope} AND h.BolumKodu IS NOT NULL ORDER BY code
                """;
            var departments = await MaterialService.Read(command, ct);
            result["departments"] = JsonSerializer.SerializeToNode(departments);
        }
        if (mode.Kind == "deposit")
        {
            // Deposit mode needs customer access, not the stock access above, to scope the
            // customer lookups.
            var plasiyer = await Identity.CustomersAsync(Menu.AktifKullanici, Menu.SirketNo, ct, "2-1-1");
            using var connection = Menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            using var command = new SqlCommand { Connection = connection, CommandTimeout = Database.CommandTimeoutSeconds };
            command.Parameters.AddWithValue("@company", Menu.SirketNo);
            var scope = MaterialService.Scope(command, plasiyer, "c");
            // The hidden-type parameter is added once and stays on the command, so both queries in
            // the loop reuse it.
            var hidden = SqlSelection.Json(command, "@hidden", plasiyer.HiddenTypes);
            // The interpolated column names come only from this fixed tuple list; null codes map
            // to -1 and null names to 'Tanımsız'.
            foreach (var (key, field, name) in new[] { ("sectors", "SektorKodu", "SektorAdi"), ("uses", "KullanimTuru", "KullanimAdi") })
            {
                command.CommandText = $"""
                    SELECT DISTINCT ISNULL(c.[{field}],-1) value,COALESCE(c.[{name}],N'Tanımsız') label FROM dbo.Cariler c
                    WHERE c.SirketKodu=@company AND {scope} AND {(plasiyer.Unrestricted ? "1=1" : $"(c.Turu IS NULL OR c.Turu NOT IN({hidden}))")} ORDER BY value
                    """;
                result[key] = JsonSerializer.SerializeToNode(await MaterialService.Read(command, ct));
            }
        }
        // Columns here honor hide from the access lookup, unlike the demo branch.
        return new { mode, fields = Columns(mode, hide), defaults = result, demo = false, notice = "Filtreleri seçip raporu hazırlayın." };
    }

    /// <summary>
    /// Runs the report for the mode and wraps rows with a version hash that Workspace later checks.
    /// </summary>
    internal async Task<object> Report(string code, MaterialStockMenuFilter input, CancellationToken ct)
    {
        var mode = MaterialStockMenus.Mode(code);
        // Validation happens before the demo check, so a bad filter yields 400 even in demo mode.
        input.Validate();
        var filter = input.Stock;
        if (Demo) throw new CardRuleException("Rapor için ERP bağlantısı ve şirket seçimi gereklidir.", 409);
        var (access, risk, hide, _) = await Stock.Access(ct, code);
        var actual = await Menu.FiiliGercekBelgeYapisiAsync(ct);
        // Only checked when departments are sent and access is restricted; any requested
        // department outside the allowed set gives 403, while an empty list passes.
        if (input.Departments is not null && !access.Unrestricted && input.Departments.Any(d => !access.Departments.Contains(d)))
            throw new ErpAccessDeniedException();
        // Dispatch mirrors Columns: classic goes to its own store, stock chooses opening or status
        // by SourceMode, totals passes SourceMode 2 as the opening flag, and deposit fetches
        // customer access for its store.
        var rows = mode.Kind == "classic"
            ? await Classic.Report(mode, input, access, actual, hide, ct)
            : mode.Kind == "stock"
            ? mode.SourceMode >= 6
                ? await StockStore.Opening(filter, access, risk, actual, hide, ct)
                : await StockStore.Report(filter, access, risk, actual, hide, ct)
            : mode.Kind == "totals"
                ? await Store.Totals(filter, access, mode.SourceMode == 2, hide, ct)
                : await Store.Deposit(input, access, await Identity.CustomersAsync(Menu.AktifKullanici, Menu.SirketNo, ct, "2-1-1"), hide, ct);
        // The version covers the rows themselves, so any change in data also changes it.
        return new { items = AccountingAuditService.Wire(rows), count = rows.Count, filter = input, version = ReportVersion(
            code, input, rows, Menu.SirketNo, Menu.AktifKullanici.Id, access, hide, actual), source = "Salt okunur rapor · Web App" };
    }

    /// <summary>
    /// Access lists are sorted (codes and departments ordinally) so the same permissions in a
    /// different order give the same version.
    /// </summary>
    internal static string ReportVersion(string code, MaterialStockMenuFilter filter, List<Dictionary<string, object?>> rows,
        string company, int user, CustomerAccess access, bool hide, bool actual)
        => AccountingVoucherStore.Version(new
        {
            code,
            filter,
            rows,
            company,
            user,
            unrestricted = access.Unrestricted,
            codes = access.Codes.Order(StringComparer.Ordinal),
            departments = access.Departments.Order(StringComparer.Ordinal),
            hidden = access.HiddenTypes.Order(),
            hide,
            actual
        });

    /// <summary>
    /// Report and options responses are marked no-store so results are not reused from a cache.
    /// </summary>
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        MapWorkspace(app);
        app.MapGet("/api/material-stock-menus/{code}/options", async (string code, MaterialStockMenuService s,
            HttpResponse r, CancellationToken ct) => { r.Headers.CacheControl = "no-store";
            return await Result(() => s.Options(code, ct)); });
        app.MapPost("/api/material-stock-menus/{code}", async (string code, MaterialStockMenuFilter f,
            MaterialStockMenuService s, HttpResponse r, CancellationToken ct) => { r.Headers.CacheControl = "no-store";
            return await Result(() => s.Report(code, f, ct)); });
    }

    /// <summary>
    /// Maps known exceptions to HTTP results: ArgumentException 400, CardRuleException its own
    /// status, access denied 403, missing company 409, SQL errors 503 with the error number. Other
    /// exceptions propagate.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new { message = ex.Message });
        }
        catch (CardRuleException ex)
        {
            return Results.Problem(title: ex.Message, statusCode: ex.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(statusCode: 403, title: "Rapor, malzeme veya cari hesap için yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(statusCode: 409, title: "Önce şirket seçin.");
        }
        catch (SqlException ex)
        {
            return Results.Problem(statusCode: 503, title: "Malzeme raporu okunamadı (SQL " + ex.Number + "). Kısmi sonuç üretilmedi.");
        }
    }

    /// <summary>
    /// Shared gate for every workspace and layout call; returns the voucher context and a scope
    /// token that identifies the user, company and permission set.
    /// </summary>
    private async Task<(AccountingVoucherContext Context, string Scope)> WorkspaceAccess(string code, CancellationToken ct)
    {
        var mode = MaterialStockMenus.Mode(code);
        if (mode.Kind == "classic" || Demo) throw new CardRuleException("Bu rapor için pivot çalışma alanı kullanılamaz.", 409);
        // For deposit, the menu is loaded and customer access fetched before the stock access
        // lookup; the customer result is not used here.
        if (mode.Kind == "deposit")
        {
            await Menu.YukleAsync(ct);
            await Identity.CustomersAsync(Menu.AktifKullanici, Menu.SirketNo, ct, "2-1-1");
        }
        var (access, _, hide, _) = await Stock.Access(ct, code);
        var actor = Menu.AktifKullanici;
        var context = new AccountingVoucherContext(Menu.SirketNo, Menu.AktifSirket.Id, actor.Id,
            actor.DisplayName, access, false, false, false, false, null, false);
        // Hex SHA-256 of the JSON shape below; property names and order are part of the hash, so
        // changing this shape invalidates every existing session and scope token.
        var scope = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            code,
            context.Company,
            context.CompanyId,
            context.UserId,
            hide,
            access.Unrestricted,
            codes = access.Codes.Order(),
            departments = access.Departments.Order(),
            hidden = access.HiddenTypes.Order()
        })));
        return (context, scope);
    }

    /// <summary>
    /// Opens a pivot workspace session seeded with the current report rows and, if found, a stored
    /// ERP pivot layout.
    /// </summary>
    internal async Task<object> Workspace(string code, MaterialMenuWorkspaceOpen input, WebReportDesignerHost host, CancellationToken ct)
    {
        // Rejects a negative layout id, more than 50000 material ids, or any id of 0 or less; a
        // null id list means all rows.
        if (input.LegacyLayoutId < 0 || input.MaterialIds?.Length > 50000 || input.MaterialIds?.Any(id => id <= 0) == true)
            throw new ArgumentException("Rapor çalışma alanı seçimi geçersiz.");
        // Runs before Report so classic and demo requests are refused with the workspace message.
        var (context, scope) = await WorkspaceAccess(code, ct);
        // Report output is turned into a JsonElement so version and items can be read back by
        // property name.
        var report = JsonSerializer.SerializeToElement(await Report(code, input.Filter, ct), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var mode = MaterialStockMenus.Mode(code);
        var (access, _, hide, _) = await Stock.Access(ct, code);
        // The client must send the version from its last Report call; any change in rows, filter
        // or access since then yields 409.
        if (input.Version != report.GetProperty("version").GetString())
            throw new CardRuleException("Rapor verileri veya yetki kapsamı değişti. Raporu yeniden hazırlayın.", 409);
        // Row ids may be serialized as strings or numbers, so both forms are read before matching
        // against MaterialIds.
        var items = report.GetProperty("items").EnumerateArray()
            .Where(r => input.MaterialIds is null || input.MaterialIds.Contains(r.GetProperty("id").ValueKind == JsonValueKind.String
                ? int.Parse(r.GetProperty("id").GetString()!) : r.GetProperty("id").GetInt32()))
            .ToArray();
        var columns = JsonSerializer.SerializeToElement(Columns(mode, hide), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // Row and data fields are filtered to column names actually present, so default names that
        // are not columns are dropped.
        var available = columns.EnumerateArray().Select(c => c.GetProperty("field").GetString()!).ToHashSet();
        // Worksheet names are cut to Excel's 31-character limit; a 40-character title keeps its
        // first 31.
        var design = new Dictionary<string, object?>
        {
            ["mode"] = "invoice-tax",
            ["worksheetName"] = mode.Title[..Math.Min(31, mode.Title.Length)],
            ["title"] = mode.Title,
            ["items"] = items,
            ["columns"] = columns,
            ["rowFields"] = (mode.Rows.Length == 0 ? new[] { "Malzeme Kodu", "Malzeme Adi", "Brm" } : mode.Rows).Where(available.Contains),
            ["dataFields"] = mode.Data.Where(available.Contains)
        };
        // The scope is stored on the session so Session can reject it once permissions change.
        var session = await host.Create(context.UserId, context.CompanyId, context.Company,
            "accounting-material-menu-" + code, "", Array.Empty<byte>(), design, ct, reportScope: scope);
        // A positive LegacyLayoutId loads that row; 0 loads the top default by Ondeger descending,
        // then ID. Bytes found are validated and written as the session's pivot-draft.xml; a
        // missing explicit layout gives 400, and any failure closes the session before rethrowing.
        try
        {
            using var connection = Menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var layouts = await SqlRowReader.Read(connection, null, input.LegacyLayoutId > 0
                ? "SELECT Desing FROM dbo.ReportsPivotLayout WHERE ID=@id AND Modul=4 AND Tur=99"
                : "SELECT TOP(1) Desing FROM dbo.ReportsPivotLayout WHERE Modul=4 AND Tur=99 ORDER BY Ondeger DESC,ID", Database.CommandTimeoutSeconds, ct, ("@id", input.LegacyLayoutId));
            if (layouts.Count == 1 && layouts[0]["Desing"] is byte[] bytes)
            {
                Quantum.Shared.PivotXmlPolicy.Validate(bytes);
                await File.WriteAllBytesAsync(Path.Combine(session.Directory, "pivot-draft.xml"), bytes, ct);
            }
            else if (input.LegacyLayoutId > 0) throw new ArgumentException("ERP pivot düzeni bulunamadı veya boş.");
        }
        catch { host.Close(session.Id); throw; }
        // The route points into the runtime proxy endpoint mapped in MapWorkspace.
        return new
        {
            id = session.Id,
            route = "/api/material-stock-menus/" + code + "/runtime/" + session.Id + "/Accounting.aspx?view=pivot"
        };
    }

    /// <summary>
    /// Resolves a session and checks that it belongs to this route code, user, company and current
    /// scope; any mismatch gives 403.
    /// </summary>
    internal async Task<WebReportDesignSession> Session(string code, Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        var (context, scope) = await WorkspaceAccess(code, ct);
        if (session.Kind != "accounting-material-menu-" + code || session.UserId != context.UserId ||
            session.CompanyId != context.CompanyId || session.Company != context.Company || session.ReportScope != scope)
            throw new ErpAccessDeniedException();
        return session;
    }

    /// <summary>
    /// A new store instance is created for each opened connection and context.
    /// </summary>
    private AccountingReportLegacyStore Legacy(SqlConnection c, AccountingVoucherContext context)
        => new(c, context, Database.CommandTimeoutSeconds, 1, "Malzeme/Stok", 4, 99);

    /// <summary>
    /// The returned scope must be echoed back by the client to LegacyMutate and LegacySave.
    /// </summary>
    internal async Task<object> LegacyLayouts(string code, CancellationToken ct)
    {
        var (context, scope) = await WorkspaceAccess(code, ct);
        using var connection = Menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { scope, notice = LegacyNotice, layouts = await Legacy(connection, context).List(ct) };
    }

    internal async Task<object> LegacyMutate(string code, AccountingLegacyDefault input, bool delete, CancellationToken ct)
    {
        var (context, scope) = await WorkspaceAccess(code, ct);
        // A stale or foreign scope token is refused before any layout change.
        if (input.Scope != scope) throw new ErpAccessDeniedException();
        using var connection = Menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The store receives context.Scope in place of the client's scope value.
        if (delete) await Legacy(connection, context).Delete(input with { Scope = context.Scope }, ct);
        else await Legacy(connection, context).SetDefault(input with { Scope = context.Scope }, ct);
        return new { ok = true };
    }

    /// <summary>
    /// Saves the session's pivot draft as a layout; Session verifies ownership, and the scope is
    /// checked again against the client's token.
    /// </summary>
    internal async Task<object> LegacySave(string code, AccountingLegacySave input, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = await Session(code, input.SessionId, host, ct);
        var (context, scope) = await WorkspaceAccess(code, ct);
        if (input.Scope != scope) throw new ErpAccessDeniedException();
        // The per-session lock serializes concurrent saves of the same draft.
        return await host.WithLayoutSaveLock<object>(input.SessionId, async () =>
        {
            var path = Path.Combine(session.Directory, "pivot-draft.xml");
            if (!File.Exists(path)) throw new ArgumentException("Önce çalışma alanında pivot düzenini hazırlayın.");
            var bytes = await File.ReadAllBytesAsync(path, ct);
            // The draft is validated again on read, since the file on disk is what gets stored.
            Quantum.Shared.PivotXmlPolicy.Validate(bytes);
            using var connection = Menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var id = await Legacy(connection, context).Save(input with { Scope = context.Scope }, bytes, ct);
            return new { id };
        }, ct);
    }

    /// <summary>
    /// Workspace routes; close verifies the session before closing it.
    /// </summary>
    private static void MapWorkspace(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapPost("/api/material-stock-menus/{code}/workspace", async (string code, MaterialMenuWorkspaceOpen input,
            MaterialStockMenuService s, WebReportDesignerHost host, CancellationToken ct) =>
            await Result(() => s.Workspace(code, input, host, ct)));
        app.MapPost("/api/material-stock-menus/{code}/runtime/{id:guid}/close", async (string code, Guid id,
            MaterialStockMenuService s, WebReportDesignerHost host, CancellationToken ct) =>
            await Result(async () => { await s.Session(code, id, host, ct); host.Close(id); return new { ok = true }; }));
        // The runtime proxy handles only CardRuleException and access denial itself; other
        // exceptions propagate from this handler.
        app.MapMethods("/api/material-stock-menus/{code}/runtime/{id:guid}/{**resource}", new[] { "GET", "POST" }, async (
            string code, Guid id, string resource, HttpContext context, MaterialStockMenuService s,
            WebReportDesignerHost host, CancellationToken ct) =>
        {
            try
            {
                var session = await s.Session(code, id, host, ct);
                // The base path lets the host rewrite resource links under this session's runtime
                // route.
                await host.Proxy(session, resource, context, ct, "/api/material-stock-menus/" + code + "/runtime/" + id + "/");
                return Results.Empty;
            }
            catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
            catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, title: "Rapor çalışma alanına erişim yetkiniz yok."); }
        });
        // Layout listing and the default, delete and save calls all go through WorkspaceAccess via
        // the service methods.
        app.MapGet("/api/material-stock-menus/{code}/legacy", async (string code, MaterialStockMenuService s, CancellationToken ct) =>
            await Result(() => s.LegacyLayouts(code, ct)));
        app.MapPost("/api/material-stock-menus/{code}/legacy/default", async (string code, AccountingLegacyDefault input,
            MaterialStockMenuService s, CancellationToken ct) => await Result(() => s.LegacyMutate(code, input, false, ct)));
        app.MapPost("/api/material-stock-menus/{code}/legacy/delete", async (string code, AccountingLegacyDefault input,
            MaterialStockMenuService s, CancellationToken ct) => await Result(() => s.LegacyMutate(code, input, true, ct)));
        app.MapPost("/api/material-stock-menus/{code}/legacy/save", async (string code, AccountingLegacySave input,
            MaterialStockMenuService s, WebReportDesignerHost host, CancellationToken ct) =>
            await Result(() => s.LegacySave(code, input, host, ct)));
    }
}
