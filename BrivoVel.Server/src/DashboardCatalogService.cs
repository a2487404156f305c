/*
 * Serves the ERP dashboard catalog over HTTP: listing, detail, option and link lookups, catalog
 * changes, XML export, and opening and saving dashboards in a designer or viewer runtime session.
 * Each handler first passes through Demand, which loads the active user and company and checks
 * permissions, then opens a system connection and works through a DashboardCatalogStore built for
 * that user. Results travel back as anonymous objects carrying the current "user:company" Scope,
 * which the client must echo on change and runtime calls so that requests made under another user
 * or company are refused. Runtime sessions are created in OpenRuntime, where a
 * dashboard-scope.json file is written into the session folder. RuntimeScope and SaveRuntime later
 * read that file back. Result and ResultFile turn the thrown exception types into HTTP status
 * codes.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class DashboardCatalogService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, ILogger<DashboardCatalogService> logger, IWebHostEnvironment environment)
{
    /// <summary>
    /// Catalog notice text, appended to the demo-mode notice returned by Read.
    /// </summary>
    internal const string Notice = "ERP dashboard kataloğu · Aktif kullanıcı ve şirket kapsamında görüntüleme, dizayn ve yönetim.";
    /// <summary>
    /// Demo mode is on when the ERP database settings are not configured, or when
    /// Platform:ForceDemo is set even though they are.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    internal async Task<object> Read(int? id, CancellationToken ct)
    {
        // The pattern only matches a non-null id; null means "list" and passes through.
        if (id is <= 0) throw new ArgumentException("Dashboard kimliği geçersiz.");
        // In demo mode a list request gets an empty payload marked read-only, while a detail
        // request is refused, which Result turns into 403.
        if (Demo) return id is null ? new { mode = "demo", sections = Array.Empty<DashboardCatalogNode>(), items = Array.Empty<DashboardCatalogItem>(), read = true, notice = "Örnek ortam. ERP dashboard kataloğuna erişim bulunmuyor. " + Notice } : throw new ErpAccessDeniedException();
        var user = await Demand("Oku", ct);
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new DashboardCatalogStore(connection, user, settings.CommandTimeoutSeconds);
        // Scope is "userId:companyId", e.g. user 7 in company 3 gives "7:3"; it is passed to the
        // store for both list and detail.
        var scope = $"{user.Id}:{menu.AktifSirket.Id}";
        // Permission flags are fetched only for the list, so the client can decide which add,
        // edit, delete and designer actions to offer.
        var result = id is null ? await store.List(scope, ct, await Permissions(ct)) : await store.Detail((int)id, scope, ct);
        logger.LogInformation("Web App | Dashboard katalog {Operation} | Kullanici {UserId} | Sirket {CompanyId} | Dashboard {DashboardId}", id is null ? "liste" : "inceleme", user.Id, menu.AktifSirket.Id, id);
        return result;
    }

    internal static void Map(WebApplication app)
    {
        // The int route constraint on the detail routes keeps "options" and "runtime" from being
        // read as an id.
        app.MapGet("/api/dashboard-catalog", (DashboardCatalogService s, CancellationToken ct) => Result(() => s.Read(null, ct)));
        app.MapGet("/api/dashboard-catalog/{id:int}", (int id, DashboardCatalogService s, CancellationToken ct) => Result(() => s.Read(id, ct)));
        app.MapGet("/api/dashboard-catalog/options", (DashboardCatalogService s, CancellationToken ct) => Result(() => s.Metadata(false, false, ct)));
        // Only "tv" and "favorites" are accepted; any other kind yields a faulted task, which
        // Result reports as 400 with the given message.
        app.MapGet("/api/dashboard-catalog/links/{kind}", (string kind, DashboardCatalogService s, CancellationToken ct) => Result(() => kind is "tv" or "favorites" ? s.Metadata(true, kind is "tv", ct) : Task.FromException<object>(new ArgumentException("Dashboard bağlantı türü geçersiz."))));
        app.MapPost("/api/dashboard-catalog/command", (DashboardCatalogChange input, DashboardCatalogService s, CancellationToken ct) => Result(() => s.Change(input, ct)));
        app.MapGet("/api/dashboard-catalog/{id:int}/xml", (int id, DashboardCatalogService s, CancellationToken ct) => ResultFile(() => s.Export(id, ct)));
        app.MapPost("/api/dashboard-catalog/{id:int}/runtime", (int id, DashboardRuntimeOpen input, DashboardCatalogService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.OpenRuntime(id, input, host, ct)));
        app.MapPost("/api/dashboard-catalog/runtime/{id:guid}/save", (Guid id, DashboardCatalogService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.SaveRuntime(id, host, ct)));
    }

    /// <summary>
    /// Maps the exception types to responses: argument and XML errors give 400, CardRuleException
    /// uses its own status, access denial gives 403, and a missing company selection gives 409. SQL
    /// errors 1205 and 1222 are reported as a busy record with 409, and other SQL errors as 503.
    /// Exceptions of any other type are not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException error) { return Results.BadRequest(new { error = error.Message }); }
        catch (CardRuleException error) { return Results.Problem(title: error.Message, statusCode: error.Status); }
        catch (System.Xml.XmlException) { return Results.BadRequest(new { error = "Dashboard XML biçimi geçersiz." }); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Dashboard veya şirket için görüntüleme yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (Microsoft.Data.SqlClient.SqlException error) { var busy = error.Number is 1205 or 1222; return Results.Problem(title: busy ? "Dashboard kaydı başka bir işlem tarafından kullanılıyor. Kataloğu yenileyip tekrar deneyin." : $"Dashboard işlemi tamamlanamadı (SQL {error.Number}).", statusCode: busy ? StatusCodes.Status409Conflict : StatusCodes.Status503ServiceUnavailable); }
    }

    /// <summary>
    /// Returns the bytes as an attachment named dashboard.xml; unlike Result, every SQL error
    /// becomes 503 here.
    /// </summary>
    private static async Task<IResult> ResultFile(Func<Task<byte[]>> action)
    {
        try { return Results.File(await action(), "application/xml", "dashboard.xml"); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Dashboard görüntüleme yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CardRuleException error) { return Results.Problem(title: error.Message, statusCode: error.Status); }
        catch (ArgumentException error) { return Results.BadRequest(new { error = error.Message }); }
        catch (System.Xml.XmlException) { return Results.BadRequest(new { error = "Dashboard XML biçimi geçersiz." }); }
        catch (Microsoft.Data.SqlClient.SqlException error) { return Results.Problem(title: $"Dashboard okunamadı (SQL {error.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }

    /// <summary>
    /// Depends on Demand having loaded the menu and set the active user earlier in the same
    /// request.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket.Id}";

    /// <summary>
    /// Refuses in demo mode with 409, loads the menu, and requires an active user who may use the
    /// selected company. Unless viewer is set, both "Oku" and the requested permission must not be
    /// false, and both are checked under "24-1-2" when designer is set or under "24-1-1" otherwise.
    /// Viewer mode skips these permission checks and keeps only the company check.
    /// </summary>
    private async Task<ErpIdentity> Demand(string permission, CancellationToken ct, bool designer = false, bool viewer = false)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek dashboard verisi ve ERP kayıt işlemleri kullanılamaz.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        if (!viewer && (await identities.CustomerPermission(user, "Oku", ct, designer ? "24-1-2" : "24-1-1") is false || await identities.CustomerPermission(user, permission, ct, designer ? "24-1-2" : "24-1-1") is false))
            throw new ErpAccessDeniedException();
        return user;
    }

    /// <summary>
    /// Called only after Demand, so the active user is loaded. A designer flag is true only when
    /// "Oku" and the matching action are both granted under "24-1-2".
    /// </summary>
    private async Task<object> Permissions(CancellationToken ct)
    {
        var user = menu.AktifKullanici;
        var add = await identities.CustomerPermission(user, "Ekle", ct, "24-1-1");
        var edit = await identities.CustomerPermission(user, "Duzenle", ct, "24-1-1");
        return new { add, edit, remove = await identities.CustomerPermission(user, "Cikar", ct, "24-1-1"), designerAccess = await identities.CustomerPermission(user, "Oku", ct, "24-1-2") && await identities.CustomerPermission(user, "Ekle", ct, "24-1-2"), designerEdit = await identities.CustomerPermission(user, "Oku", ct, "24-1-2") && await identities.CustomerPermission(user, "Duzenle", ct, "24-1-2") };
    }

    private async Task<object> Metadata(bool links, bool tv, CancellationToken ct)
    {
        // Links need only read permission, while the options list needs add permission.
        var user = await Demand(links ? "Oku" : "Ekle", ct);
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new DashboardCatalogStore(connection, user, settings.CommandTimeoutSeconds);
        return new { scope = Scope, data = links ? await store.Links(tv, ct) : await store.Options(ct) };
    }

    internal async Task<object> OpenRuntime(int id, DashboardRuntimeOpen input, WebReportDesignerHost host, CancellationToken ct)
    {
        // Id 0 means "create new" and is only allowed in edit mode; negative ids are always
        // rejected.
        if (id < 0 || (id == 0 && !input.Editable)) throw new ArgumentException("Görüntülenecek dashboard seçin.");
        if (!OperatingSystem.IsWindows()) throw new CardRuleException("DevExpress dashboard çalışma zamanı Windows/IIS Express gerektirir.", 503);
        // Edit mode asks for "Ekle" on a new dashboard and "Duzenle" on an existing one, with
        // designer permission codes. View mode asks for "Oku" as a viewer, so only company access
        // is enforced.
        var user = await Demand(input.Editable ? id == 0 ? "Ekle" : "Duzenle" : "Oku", ct, input.Editable, !input.Editable);
        // The client must send back the Scope it received, so a page opened under another user or
        // company cannot open a session.
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new DashboardCatalogStore(connection, user, settings.CommandTimeoutSeconds);
        byte[] xml;
        string name;
        int? folder;
        string? version;
        // A new dashboard gets a validated folder, a cleaned name defaulting to "Yeni Dashboard",
        // an empty version and blank layout XML built from that name.
        if (id == 0)
        {
            await store.ValidateFolder(input.FolderId, ct);
            name = DashboardCatalogEditing.Name(input.Name ?? "Yeni Dashboard");
            folder = input.FolderId;
            version = "";
            xml = System.Text.Encoding.UTF8.GetBytes(DashboardCatalogEditing.Blank(name));
        }
        else
        {
            var row = await store.Record(id, false, ct, false);
            xml = await Layout(row, ct);
            // A missing name falls back to "Dashboard", and a null folder column stays null.
            name = Convert.ToString(row["Adi"]) ?? "Dashboard";
            version = Convert.ToString(row["version"]);
            folder = row["KlasorId"] is null ? null : Convert.ToInt32(row["KlasorId"]);
        }
        // The session kind ("dashboard-design" or "dashboard-view") and the "new-dashboard" marker
        // decide which permission RuntimeScope demands later.
        var session = await host.Create(user.Id, menu.AktifSirket.Id, menu.SirketNo, input.Editable ? "dashboard-design" : "dashboard-view", version, xml, null, ct, id, null, null, id == 0 ? "new-dashboard" : null);
        // The scope file stores name, folder and edit mode for RuntimeScope and SaveRuntime; the
        // company connection string is handed to the session for dashboard data sources.
        try { await File.WriteAllBytesAsync(Path.Combine(session.Directory, "dashboard-scope.json"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { name, folderId = folder, editable = input.Editable }), ct); using (var company = menu.SirketBaglantisiOlustur()) await host.SetDashboardConnection(session, company.ConnectionString, ct); }
        catch { host.Close(session.Id); throw; }
        // Looks for any element whose local name contains "Shapefile" and that has a Url
        // attribute, and only then returns the map notice.
        var mapFile = System.Xml.Linq.XDocument.Load(new MemoryStream(xml)).Descendants().Any(x => x.Name.LocalName.Contains("Shapefile") && x.Attribute("Url") is not null);
        return new { notice = mapFile ? "Bu tasarım harici harita dosyası kullanıyor. Harita dosyası web adaptörüne aktarılmadığından bu harita katmanı görüntülenemeyebilir; diğer öğeler kullanılabilir." : null, scope = Scope, sessionId = session.Id, url = $"/api/report-designer/{session.Id}/Dashboard.aspx", name, editable = input.Editable };
    }

    /// <summary>
    /// Runs the checks again for a session created earlier: it must be a dashboard session, the
    /// permission is chosen as in OpenRuntime, and the session's user, company id and company
    /// number must all match the current ones. The stored layout record is read again, or, for a
    /// new dashboard, the folder stored in the scope file is validated again.
    /// </summary>
    internal async Task<WebReportDesignSession> RuntimeScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        if (session.Kind is not ("dashboard-view" or "dashboard-design")) throw new ErpAccessDeniedException();
        var user = await Demand(session.Kind == "dashboard-design" ? session.ReportScope == "new-dashboard" ? "Ekle" : "Duzenle" : "Oku", ct, session.Kind == "dashboard-design", session.Kind == "dashboard-view");
        if (session.UserId != user.Id || session.CompanyId != menu.AktifSirket.Id || session.Company != menu.SirketNo) throw new ErpAccessDeniedException();
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new DashboardCatalogStore(connection, user, settings.CommandTimeoutSeconds);
        if (session.LayoutId > 0) await store.Record(session.LayoutId, false, ct, false, session.ReportScope == "new-dashboard");
        else { using var data = System.Text.Json.JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "dashboard-scope.json"), ct)); var folder = data.RootElement.GetProperty("folderId"); await store.ValidateFolder(folder.ValueKind == System.Text.Json.JsonValueKind.Null ? null : folder.GetInt32(), ct); }
        return session;
    }

    private async Task<object> SaveRuntime(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = await RuntimeScope(id, host, ct);
        // Only design sessions can save; a view session passes RuntimeScope but is refused here.
        if (session.Kind != "dashboard-design") throw new ErpAccessDeniedException();
        var path = Path.Combine(session.Directory, "dashboard-draft.xml");
        // Prefers the designer's draft file and falls back to layout.repx when no draft exists.
        if (!File.Exists(path)) path = Path.Combine(session.Directory, "layout.repx");
        // Files over 5,000,000 bytes are rejected with 400 before being read.
        if (new FileInfo(path).Length > 5_000_000) throw new ArgumentException("Dashboard boyutu sınırı aşıyor.");
        byte[] xml = BrivoVel.Shared.DashboardXmlPolicy.Normalize(await File.ReadAllBytesAsync(path, ct));
        using var data = System.Text.Json.JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "dashboard-scope.json"), ct));
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new DashboardCatalogStore(connection, menu.AktifKullanici!, settings.CommandTimeoutSeconds);
        var folder = data.RootElement.GetProperty("folderId");
        // LayoutId, name, folder and the session's version are passed to SaveLayout together with
        // the normalized XML; the "new-dashboard" marker is passed as well.
        var saved = await store.SaveLayout(session.LayoutId, folder.ValueKind == System.Text.Json.JsonValueKind.Null ? null : folder.GetInt32(), data.RootElement.GetProperty("name").GetString(), session.Version, xml, ct, session.ReportScope == "new-dashboard");
        // The saved result is serialized so its "id" and "version" properties can be read; both
        // must be present or this line throws.
        var json = System.Text.Json.JsonSerializer.SerializeToElement(saved);
        // Points the session at the saved id and version, so later saves in the same session use
        // them.
        host.UpdateDashboard(id, json.GetProperty("id").GetInt32(), json.GetProperty("version").GetString());
        // Overwrites layout.repx with the saved XML, so a later save without a draft file falls
        // back to what was stored.
        await File.WriteAllBytesAsync(Path.Combine(session.Directory, "layout.repx"), xml, ct);
        logger.LogInformation("Web App | Dashboard dizayn kaydet | Kullanici {UserId} | Sirket {CompanyId} | Dashboard {DashboardId}", session.UserId, session.CompanyId, json.GetProperty("id").GetInt32());
        return new { scope = Scope, data = saved };
    }

    /// <summary>
    /// Uses the Report column when it holds bytes; otherwise loads a file under Erp:DashboardRoot
    /// using the row's YuklemeYolu path. Either way the content is passed through
    /// DashboardLayoutNormalizer.
    /// </summary>
    private async Task<byte[]> Layout(Dictionary<string, object?> row, CancellationToken ct)
    {
        var bytes = row["Report"] as byte[];
        if (bytes is { Length: > 0 }) return await new DashboardLayoutNormalizer(configuration, environment).Normalize(bytes, ct, false);
        var root = configuration["Erp:DashboardRoot"];
        if (string.IsNullOrWhiteSpace(root)) throw new CardRuleException("Dashboard XML içeriği veritabanında yok. Sunucuda Erp:DashboardRoot tanımlayın veya XML içeri aktarın.", 409);
        var relative = DashboardCatalogEditing.RelativePath(Convert.ToString(row["YuklemeYolu"]) ?? "");
        var trusted = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine(trusted, relative));
        // The resolved path must begin with the root plus a separator, compared
        // case-insensitively. For example, root "D:\Dash" and relative "a\b.xml" give
        // "D:\Dash\a\b.xml", which passes, while a path that resolves outside the root is refused.
        if (!path.StartsWith(trusted.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ErpAccessDeniedException();
        if (!File.Exists(path)) throw new CardRuleException("Sunucuda dashboard yedek XML dosyası bulunamadı. XML içeri aktarın.", 409);
        // Walks from the file up through each parent directory, stopping at the root, and refuses
        // if any of them is a reparse point such as a symbolic link or junction.
        for (var item = path; item.Length > trusted.Length; item = Path.GetDirectoryName(item)!) if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new ErpAccessDeniedException();
        if (new FileInfo(path).Length > 5_000_000) throw new ArgumentException("Dashboard XML boyutu sınırı aşıyor.");
        return await new DashboardLayoutNormalizer(configuration, environment).Normalize(await File.ReadAllBytesAsync(path, ct), ct, false);
    }

    /// <summary>
    /// Reads the record with read permission and returns the same normalized XML bytes that
    /// OpenRuntime loads.
    /// </summary>
    private async Task<byte[]> Export(int id, CancellationToken ct)
    {
        var user = await Demand("Oku", ct);
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var row = await new DashboardCatalogStore(connection, user, settings.CommandTimeoutSeconds).Record(id, false, ct, false);
        return await Layout(row, ct);
    }

    private async Task<object> Change(DashboardCatalogChange input, CancellationToken ct)
    {
        // The input is validated before any permission check or database work.
        DashboardCatalogEditing.Validate(input);
        // Delete actions need "Cikar", rename and move need "Duzenle", and every other action,
        // imports included, needs "Ekle".
        var user = await Demand(input.Action is "delete" or "shortcut-delete" or "tv-delete" ? "Cikar" : input.Action is "rename" or "move" ? "Duzenle" : "Ekle", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        var normalizer = new DashboardLayoutNormalizer(configuration, environment);
        // The imported XML is normalized as UTF-8 bytes and stored back as text in a copy of the
        // input record.
        if (input.Action == "import") input = input with { Xml = System.Text.Encoding.UTF8.GetString(await normalizer.Normalize(System.Text.Encoding.UTF8.GetBytes(input.Xml), ct, false)) };
        if (input.Action == "import-tree")
        {
            var normalized = new List<DashboardImportFile>();
            // Each file in a tree import is normalized the same way, and the normalized files
            // replace the original array.
            foreach (var file in input.Files!) normalized.Add(file with { Xml = System.Text.Encoding.UTF8.GetString(await normalizer.Normalize(System.Text.Encoding.UTF8.GetBytes(file.Xml), ct, false)) });
            input = input with { Files = normalized.ToArray() };
        }
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var result = await new DashboardCatalogStore(connection, user, settings.CommandTimeoutSeconds).Change(input, ct);
        logger.LogInformation("Web App | Dashboard {Action} | Kullanici {UserId} | Sirket {CompanyId} | Kayit {RecordId}", input.Action, user.Id, menu.AktifSirket.Id, input.Id);
        return new { scope = Scope, data = result };
    }
}
