/*
 * Serves the HTTP endpoints for user-defined free reports and the saved SQL queries behind them:
 * listing, reading, saving, deleting, running, XML import/export, and designing layouts in a
 * runtime session. Each public method first calls Demand for permission, checks the client's scope
 * string against the current session where it changes data, then opens a company connection and
 * works through a FreeReportStore. OpenRuntime runs the report's query, stores a data snapshot and
 * layout in a designer session together with an access stamp. RuntimeScope rechecks that stamp
 * before Pdf, UploadRuntime and SaveRuntime touch the session files. SaveRuntime writes the draft
 * back inside a serializable transaction guarded by the row version.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Shared;
using System.Data;
using System.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrivoVel.Server;

// Serbest raporlar; XtraReports tasarımı ve bin dosyası.
internal sealed class FreeReportService(FormMenu menu, ErpIdentityService identities, AccountingAuditService authorization, ErpDatabaseSettings settings, Microsoft.Extensions.Logging.ILogger<FreeReportService> logger, IReportRenderer renderer) {
    /// <summary>
    /// A new store is built for each call over the caller's open connection and context, with the
    /// configured command timeout, so the store never outlives the connection.
    /// </summary>
    FreeReportStore Store(SqlConnection c, BankContext context) => new(c, context, settings.CommandTimeoutSeconds);
    /// <summary>
    /// Access is always checked for the program code of the chosen kind, which yields the context
    /// and the Hidden flag; "Oku" needs nothing more, while any other operation also needs the
    /// per-user permission for that code, or ErpAccessDeniedException is thrown.
    /// </summary>
    async Task<(BankContext Context, bool Hidden)> Demand(bool query, string operation, CancellationToken ct, bool requireAmounts = false) {
        var access = await authorization.Access(FreeReportStore.Program(query), ct, requireAmounts);
        if (operation != "Oku" && !await identities.CustomerPermission(menu.AktifKullanici, operation, ct, FreeReportStore.Program(query))) throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>
    /// The scope string the client received earlier must equal the one computed from the current
    /// context; a mismatch means the user or company changed since the screen was loaded and
    /// returns 409.
    /// </summary>
    static void Scope(string scope, BankContext context) {
        if (scope != AccountingAuditService.Scope(context)) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
    }

    /// <summary>
    /// Reports are listed together with whether the user may add or edit queries, so the client
    /// knows which query actions to offer alongside the report choices.
    /// </summary>
    internal async Task<object?> Options(CancellationToken ct) {
        var access = await Demand(false, "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var reports = await Store(connection, access.Context).QueryOptions(ct);
        return new { scope = AccountingAuditService.Scope(access.Context), reports, item = new { canAdd = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, FreeReportStore.Program(true)), canEdit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, FreeReportStore.Program(true)) } };
    }

    /// <summary>
    /// Only parameters of the report's linked query whose stored Deger is "INDX" are returned;
    /// these are exactly the ones Data refuses to run without a value supplied by the caller.
    /// </summary>
    internal async Task<object?> Parameters(int id, CancellationToken ct) {
        var access = await Demand(false, "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, access.Context);
        var report = await store.Read(false, id, ct: ct);
        var query = await store.Read(true, Convert.ToInt32(report.Item1["SorguId"]!), ct: ct);
        return new { scope = AccountingAuditService.Scope(access.Context), items = query.Item2.Where(p => p.GetValueOrDefault("Deger") as string == "INDX").Select(p => new { name = p["Name"], caption = p["Caption"], type = p["Type"] }) };
    }

    /// <summary>
    /// In demo mode the endpoint answers with an empty list and every action disabled, without
    /// touching the database or checking permissions.
    /// </summary>
    internal async Task<object?> List(bool query, CancellationToken ct) {
        if (authorization.Demo) return new { scope = "demo", status = true, items = Array.Empty<object>(), item = new { canAdd = false, canEdit = false, canDelete = false } };
        var access = await Demand(query, "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var actor = menu.AktifKullanici; var code = FreeReportStore.Program(query);
        return new { scope = AccountingAuditService.Scope(access.Context), items = await Store(connection, access.Context).List(query, ct), item = new { canAdd = await identities.CustomerPermission(actor, "Ekle", ct, code), canEdit = await identities.CustomerPermission(actor, "Duzenle", ct, code), canDelete = await identities.CustomerPermission(actor, "Cikar", ct, code), canRead = await identities.CustomerPermission(actor, "Oku", ct, FreeReportStore.Program(true)) } };
    }

    internal async Task<object?> Detail(bool query, int id, CancellationToken ct) {
        var access = await Demand(query, "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var (values, parameters, version) = await Store(connection, access.Context).Read(query, id, ct: ct);
        // Queries are returned whole, while reports drop every binary column except "Simge", so
        // layout bytes are not sent with the detail view.
        var item = query ? values : values.Where(p => p.Value is not byte[] || p.Key == "Simge").ToDictionary(p => p.Key, p => p.Value);
        return new { scope = AccountingAuditService.Scope(access.Context), item, parameters, version };
    }

    /// <summary>
    /// The required operation follows the request: delete needs "Cikar", a save with Id above zero
    /// needs "Duzenle", and a save with Id 0 needs "Ekle".
    /// </summary>
    internal async Task<object?> Change(bool query, FreeReportChange input, bool delete, CancellationToken ct) {
        var access = await Demand(query, delete ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle", ct);
        Scope(input.Scope, access.Context);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var id = await Store(connection, access.Context).Change(query, input, delete, ct);
        return new { id };
    }

    /// <summary>
    /// Running a query draft needs "Duzenle" for an existing query or "Ekle" for a new one, while
    /// running a saved report needs only "Oku"; both kinds also require access to amounts.
    /// </summary>
    internal async Task<object?> Run(bool query, FreeReportRun input, CancellationToken ct) {
        var access = await Demand(query, query ? input.Id > 0 ? "Duzenle" : "Ekle" : "Oku", ct, requireAmounts: true);
        Scope(input.Scope, access.Context);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var (result, report) = await Data(connection, access.Context, access.Hidden, query, input, ct);
        logger.LogInformation("Web App | Serbest rapor {Operation} | Kullanıcı {UserId} | Şirket {CompanyId} | Kayıt {RecordId}", query ? "önizleme" : "çalıştırma", access.Context.UserId, access.Context.CompanyId, input.Id);
        // Column titles are passed through DashboardXmlPolicy.Caption and rows through Wire before
        // they are returned.
        return new { columns = result.Columns.Select(c => c with { Title = DashboardXmlPolicy.Caption(c.Title) }), rows = AccountingAuditService.Wire(result.Rows), report };
    }

    /// <summary>
    /// Resolves the SQL and its parameters, either from the posted draft or from the query linked
    /// to a saved report, then merges caller values and runs it under the caller's company, access
    /// and hidden setting.
    /// </summary>
    async Task<(ExcelQueryResult Result, Dictionary<string, object?>? Report)> Data(SqlConnection connection, BankContext context, bool hidden, bool query, FreeReportRun input, CancellationToken ct) {
        var store = Store(connection, context);
        Dictionary<string, object?>? report = null;
        string sql; ExcelFunctionParameter[] parameters;
        if (query) {
            // The returned row is unused; the call only runs Read for the saved id before the
            // unsaved draft SQL is executed.
            if (input.Id > 0) await store.Read(true, input.Id, ct: ct);
            var draft = input.Draft ?? throw new ArgumentException("Sorgu bilgileri eksik.");
            (sql, parameters) = (draft.Sql, draft.Parameters ?? []);
        } else {
            // For a saved report the SQL comes from its SorguId query, and a report with no
            // SorguId is rejected with 400 before anything runs.
            report = (await store.Read(false, input.Id, ct: ct)).Item1;
            if (report["SorguId"] is null) throw new CardRuleException("Rapor verisi seçilmemiş.", 400);
            var saved = await store.Read(true, Convert.ToInt32(report["SorguId"]), ct: ct);
            (sql, parameters) = (saved.Item1["Sorgu"] as string, FreeReportStore.Parameters(saved.Item2));
        }
        // A caller value replaces Deger when its key matches the parameter name; for example, a
        // parameter "A" stored as "INDX" with Values {"A":"5"} runs with "5", and a null name is
        // looked up as "".
        parameters = [.. parameters.Select(p => input.Values?.TryGetValue(p.Name ?? "", out var v) == true ? p with { Deger = v } : p)];
        // Any parameter left at "INDX" after the merge has no caller value, so the run stops with
        // 400 instead of executing.
        if (parameters.Any(p => p.Deger == "INDX")) throw new CardRuleException("İndex parametresi için değer girin.", 400);
        var result = await ExcelFunctionQuery.Run(connection, context.Company, context.Access, settings.CommandTimeoutSeconds, sql!, parameters, query, hidden, ct);
        // Binary design columns are removed from the report row before it goes back to the client.
        if (report is not null) report = report.Where(p => p.Value is not byte[]).ToDictionary(p => p.Key, p => p.Value);
        return (result, report);
    }

    /// <summary>
    /// The loop registers the same list, detail, save, delete, run, import and export routes twice,
    /// under /reports for false and /queries for true; each lambda captures its own kind because
    /// the foreach variable is fresh per iteration.
    /// </summary>
    internal static void Map(WebApplication app) {
        app.MapPost("/api/free-reports/runtime", async (FreeReportRuntimeOpen input, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.OpenRuntime(input, host, ct)));
        app.MapPost("/api/free-reports/runtime/save", async (FreeReportRuntimeSave input, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.SaveRuntime(input.SessionId, host, ct)));
        app.MapPost("/api/free-reports/runtime/upload", async (FreeReportRuntimeUpload input, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.UploadRuntime(input, host, ct)));
        app.MapGet("/api/free-reports/runtime/{id:guid}/pdf", async (Guid id, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) => await FileResult(() => s.Pdf(id, host, ct), "rapor.pdf", "application/pdf", true));
        app.MapGet("/api/free-reports/options", async (FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Options(ct)));
        app.MapGet("/api/free-reports/reports/{id:int}/parameters", async (int id, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Parameters(id, ct)));
        foreach (var kind in new[] { false, true }) {
            var path = kind ? "/api/free-reports/queries" : "/api/free-reports/reports";
            app.MapGet(path, async (FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.List(kind, ct)));
            app.MapGet(path + "/{id:int}", async (int id, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Detail(kind, id, ct)));
            app.MapPost(path + "/save", async (FreeReportChange input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Change(kind, input, false, ct)));
            app.MapPost(path + "/delete", async (FreeReportChange input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Change(kind, input, true, ct)));
            app.MapPost(path + "/run", async (FreeReportRun input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Run(kind, input, ct)));
            app.MapPost(path + "/import", async (FreeReportImport input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Import(kind, input, ct)));
            // The download name follows the part: "queries" and "reports" get fixed names,
            // otherwise the kind decides between the query file and the report package file.
            app.MapGet(path + "/export", async (string? part, FreeReportService s, CancellationToken ct) => await FileResult(() => s.Export(kind, ct, part), part == "queries" ? "SerbestRaporSorgulari.xml" : part == "reports" ? "SerbestRaporlar.xml" : kind ? "sorgular.xml" : "rapor-paketi.xml"));
        }
    }

    /// <summary>
    /// The file result is assigned only after action has returned its bytes; when it stays null,
    /// whatever Result produced for the call is returned in its place. With inline set, no download
    /// name is passed.
    /// </summary>
    static async Task<IResult> FileResult(Func<Task<byte[]>> action, string name, string contentType = "application/xml", bool inline = false) {
        IResult? file = null;
        var status = await AccountingAuditService.Result(async () => { file = Results.File(await action(), contentType, inline ? null : name); return new { status = true }; });
        return file ?? status;
    }

    /// <summary>
    /// The lists are sorted with ordinal comparison before hashing, so the same rights in a
    /// different order give the same hex string. RuntimeScope compares this value against the one
    /// stored when the session was opened, rejecting a session once the user's rights or hidden
    /// setting have changed.
    /// </summary>
    static string AccessStamp(BankContext context, bool hidden) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new {
        context.Access.Unrestricted,
        Codes = context.Access.Codes.OrderBy(x => x, StringComparer.Ordinal),
        Departments = context.Access.Departments.OrderBy(x => x, StringComparer.Ordinal),
        Hidden = context.Access.HiddenTypes.OrderBy(x => x),
        hidden
    })));

    /// <summary>
    /// Maps report types 0 to 4 to the column holding that design; any other value is rejected.
    /// </summary>
    static string DesignField(int type) => type switch { 0 => "RaporDizayni", 1 => "RaporListeDesing", 2 => "RaporPivotDesing", 3 => "RaporDashBoardDizayni", 4 => "RaporExcelDizayni", _ => throw new ArgumentException("Rapor türü desteklenmiyor.") };
    /// <summary>
    /// Column titles are compared case-insensitively, so "Tutar" and "tutar" together fail with
    /// 400. A column without DataType gets one from Kind: "number" becomes decimal, "date" becomes
    /// dateTime, "bool" becomes boolean, anything else string. Each row becomes a dictionary keyed
    /// by title.
    /// </summary>
    static ReportDataSnapshot Snapshot(ExcelQueryResult result) {
        var names = result.Columns.Select(c => c.Title).ToArray();
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length) throw new CardRuleException("Rapor sütun adları benzersiz olmalı. Sorguya sütun takma adları ekleyin.", 400);
        return new("NewDataSet", "Table1", "XtraReportBosSerbestRapor",
            [new("Table1", result.Columns.Select((c, i) => new ReportDataColumn(names[i], c.DataType ?? (c.Kind switch { "number" => "decimal", "date" => "dateTime", "bool" => "boolean", _ => "string" }))).ToArray(), result.Rows.Select(r => names.Select((n, i) => new { n, v = r[i] }).ToDictionary(p => p.n, p => p.v)).ToList())]);
    }

    internal async Task<object?> OpenRuntime(FreeReportRuntimeOpen input, WebReportDesignerHost host, CancellationToken ct) {
        // Opening for editing needs "Duzenle", opening for viewing needs "Oku", and access to
        // amounts is required in both cases.
        var access = await Demand(false, input.Editable ? "Duzenle" : "Oku", ct, true);
        Scope(input.Scope, access.Context);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct); var saved = await Store(connection, access.Context).Read(false, input.Id, ct: ct);
        if (saved.Item1["RaporTipi"] is null) throw new CardRuleException("Rapor türü tanımlanmamış. Raporu düzenleyip tür seçin.", 400);
        var type = Convert.ToInt32(saved.Item1["RaporTipi"]!); var design = DesignField(type);
        // The title is the report name followed by the type label, for example "Satış (Liste)" for
        // type 1, with "Rapor" for an unknown type.
        var title = Convert.ToString(saved.Item1["Adi"])! + " (" + type switch { 0 => "Matbu", 1 => "Liste", 2 => "Pivot", 3 => "Dashboard", 4 => "Excel Mail Merge", _ => "Rapor" } + ")";
        var bytes = saved.Item1[design] as byte[] ?? [];
        // The report's query is run with the caller's parameter values, so the designer session
        // holds the same data a normal run would return.
        var (data, _) = await Data(connection, access.Context, access.Hidden, false, new(input.Scope, input.Id, null, input.Values), ct);
        var snapshot = Snapshot(data);
        // For the printed type, an empty stored design is replaced by a blank A4 layout with top
        // margin, detail and bottom margin bands, while a stored one is normalized by the renderer
        // first.
        if (type == 0) {
            if (bytes.Length == 0)
                bytes = Encoding.UTF8.GetBytes("<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"WebReport\" DisplayName=\"Yeni Tasarım\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Version=\"24.1\">\r\n  <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"50\"/><Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"100\"/><Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"50\"/></Bands>\r\n</XtraReportsLayoutSerializer>");
            else bytes = await renderer.NormalizeLayout(bytes, ct);
        }
        // The editable, type and access entries in this metadata use the same names that
        // RuntimeScope, UploadRuntime and SaveRuntime later read from snapshot.json in the session
        // directory. The scope "free-report:" plus the type is what those methods and Pdf check,
        // and the row version saved.Item3 is what SaveRuntime compares against.
        var session = await host.Create(access.Context.UserId,access.Context.CompanyId,access.Context.Company, type==0?"layout":"free-workspace", saved.Item3, bytes,
            new Dictionary<string,object?>{["freeReport"]=true,["type"]=type,["name"]=title,["editable"]=input.Editable,["access"]=AccessStamp(access.Context,access.Hidden)}, ct, input.Id,snapshot,null,"free-report:"+type, null, false);
        // A read-only printed report is sent to the PDF endpoint; every other case opens the
        // designer page, Default.aspx for type 0 and FreeReport.aspx for the rest.
        return new { id = session.Id, reportUrl = type == 0 && !input.Editable ? "/api/free-reports/runtime/" + session.Id + "/pdf" : "/api/report-designer/" + session.Id + "/" + (type == 0 ? "Default.aspx" : "FreeReport.aspx"), title, editable = input.Editable };
    }

    /// <summary>
    /// Only sessions opened for type 0 may render a PDF; the stored data snapshot and layout.repx
    /// from the session directory are rendered as a single PDF.
    /// </summary>
    internal async Task<byte[]> Pdf(Guid id, WebReportDesignerHost host, CancellationToken ct) {
        var session = await RuntimeScope(id, host, ct);
        if (session.ReportScope != "free-report:0") throw new ErpAccessDeniedException();
        var data = JsonSerializer.Deserialize<ReportDataSnapshot>(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "report-data.json"), ct), ErpDecimalJson.Report)
            ?? throw new CardRuleException("Rapor verisi okunamadı.", 400);
        return await renderer.Render(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "layout.repx"), ct), data, "pdf", 1, ct);
    }

    /// <summary>
    /// Runs under the session's layout save lock, so an upload and a save for the same session
    /// cannot overlap.
    /// </summary>
    internal Task<object?> UploadRuntime(FreeReportRuntimeUpload input, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock<object?>(input.SessionId, async () => {
        var session = await RuntimeScope(input.SessionId, host, ct);
        byte[] serialized = await File.ReadAllBytesAsync(Path.Combine(session.Directory,"snapshot.json"),ct);
        using var info = JsonDocument.Parse(serialized);
        if (!info.RootElement.GetProperty("editable").GetBoolean()) throw new ErpAccessDeniedException();
        // The upload must hold between 1 byte and 15,000,000 bytes; a null or empty content fails
        // the same check.
        if (input.Content is not { Length: > 0 and <= 15_000_000 }) throw new ArgumentException("Tasarım dosyası boş veya 15 MB sınırını aşıyor.");
        int type = info.RootElement.GetProperty("type").GetInt32();
        byte[] content = input.Content;
        // Type 0 layouts are normalized and then validated, type 4 is prepared as a workbook, and
        // types 1 to 3 must be XML of at most 5,000,000 bytes.
        if (type == 0) content = ReportLayoutService.ValidateLayout(await renderer.NormalizeLayout(content, ct));
        else if (type == 4) content = await renderer.PrepareWorkbook(content, ct);
        else {
            if (content.Length > 5_000_000) throw new ArgumentException("XML tasarım dosyası 5 MB sınırını aşıyor.");
            try {
                // DTD processing is prohibited, no resolver is set and the character count is
                // capped, so the parser reads only the uploaded bytes.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5_000_000 };
                using var reader = XmlReader.Create(new MemoryStream(content), readerSettings);
                var document = XDocument.Load(reader);
                // Dashboards (type 3) need a "Dashboard" root, while list and pivot layouts need
                // "XtraSerializer" with a matching application attribute.
                if (document.Root?.Name.LocalName != (type == 3 ? "Dashboard" : "XtraSerializer")) throw new ArgumentException("Seçili rapor türü için tasarım dosyası geçersiz.");
                var application = (string?)document.Root.Attribute("application");
                if (type == 1 && application is not ("View" or "GridView") || type == 2 && application is not ("PivotGrid" or "PivotGridControl" or "ASPxPivotGrid")) throw new ArgumentException("Tasarım dosyası seçili liste/pivot türüne ait değil.");
                // Every dashboard data source must be an ObjectDataSource named "Default
                // Datasource", the source bound to the report's query data.
                if (type == 3 && document.Root.Elements("DataSources").Elements().Any(s => s.Name.LocalName != "ObjectDataSource" || (string?)s.Attribute("Name") != "Default Datasource")) throw new ArgumentException("Dashboard bağlı rapor sorgusunun Default Datasource kaynağını kullanmalıdır.");
            } catch (XmlException) { throw new ArgumentException("Tasarım XML biçimi geçersiz."); }
        }
        // The content is first written to a ".upload" file and then moved over the target, so
        // readers see either the old draft or the complete new one.
        string target = Path.Combine(session.Directory, type == 0 ? "draft.repx" : "free-draft.bin"), temporary = target + ".upload";
        await File.WriteAllBytesAsync(temporary, content, ct);
        File.Move(temporary, target, true);
        // Workbook uploads also write a fresh revision token beside the draft.
        if (type == 4) await File.WriteAllTextAsync(Path.Combine(session.Directory, "free-upload-revision.txt"), Guid.NewGuid().ToString("N"), ct);
        return new { status = true };
    }, ct);

    /// <summary>
    /// Every session call checks here that the session belongs to a free report and that the caller
    /// still holds "Duzenle" or "Oku", matching how it was opened. The user, company and access
    /// stamp must also equal the session's, and the report row is read again before the session is
    /// returned.
    /// </summary>
    internal async Task<WebReportDesignSession> RuntimeScope(Guid id, WebReportDesignerHost host, CancellationToken ct) {
        var session = host.Session(id);
        if (session.ReportScope?.StartsWith("free-report:", StringComparison.Ordinal) != true) throw new ErpAccessDeniedException();
        byte[] serialized = await File.ReadAllBytesAsync(Path.Combine(session.Directory, "snapshot.json"), ct);
        using var snapshot = JsonDocument.Parse(serialized);
        var access = await Demand(false, snapshot.RootElement.GetProperty("editable").GetBoolean() ? "Duzenle" : "Oku", ct, true);
        if (session.UserId != access.Context.UserId || session.CompanyId != access.Context.CompanyId || session.Company != access.Context.Company || snapshot.RootElement.GetProperty("access").GetString() != AccessStamp(access.Context, access.Hidden)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct); await Store(connection, access.Context).Read(false, session.LayoutId, ct: ct);
        return session;
    }

    /// <summary>
    /// Runs under the same per-session lock as UploadRuntime, so an upload cannot replace the draft
    /// while it is being saved.
    /// </summary>
    internal Task<object?> SaveRuntime(Guid id, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock<object?>(id, async () => {
        var session = await RuntimeScope(id, host, ct);
        byte[] serialized = await File.ReadAllBytesAsync(Path.Combine(session.Directory, "snapshot.json"), ct);
        using var info = JsonDocument.Parse(serialized);
        if (!info.RootElement.GetProperty("editable").GetBoolean()) throw new ErpAccessDeniedException();
        int type = info.RootElement.GetProperty("type").GetInt32();
        var draftFile = Path.Combine(session.Directory, type == 0 ? "draft.repx" : "free-draft.bin");
        // A printed layout with no uploaded draft falls back to the session's layout.repx, so
        // saving works after editing in the designer without any upload.
        if (type == 0 && !File.Exists(draftFile)) draftFile = Path.Combine(session.Directory, "layout.repx");
        if (!File.Exists(draftFile)) throw new CardRuleException("Tasarımı önce çalışma alanında kaydedin.", 409);
        // Empty drafts and drafts over 25,000,000 bytes are rejected before being read into
        // memory.
        if (new FileInfo(draftFile).Length is > 25_000_000 or 0) throw new ArgumentException("Tasarım boyutu geçersiz.");
        var bytes = await File.ReadAllBytesAsync(draftFile, ct);
        if (type == 0) bytes = ReportLayoutService.ValidateLayout(bytes);
        var access = await Demand(false, "Duzenle", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The version check, the write, the business log entry and the reread of the version all
        // happen in one serializable transaction.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var store = Store(connection, access.Context);
        var existing = await store.Read(false, session.LayoutId, tx, ct);
        // The session keeps the version it was opened with, and a different stored version means
        // another save came first, so this one fails with 409 rather than overwrite it.
        if (existing.Item3 != session.Version) throw new CardRuleException("Rapor başka bir işlemde değişti. Yeniden açın.", 409);
        await store.SaveRow(false, session.LayoutId, new Dictionary<string, object?> { [DesignField(type)] = bytes }, tx, ct);
        await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, access.Context.Company, access.Context.UserId, access.Context.UserName, 24, 401, session.LayoutId, "Serbest rapor tasarımı kaydedildi", false, ct);
        // The new version is read inside the transaction and handed to the host after commit, so
        // the next save from this session compares against its own write.
        var version = (await store.Read(false, session.LayoutId, tx, ct)).Item3; await tx.CommitAsync(ct); host.UpdateVersion(id, version);
        return new { status = true };
    }, ct);

    internal async Task<byte[]> Export(bool query, CancellationToken ct, string? part = null) {
        // Part may be null, "queries" or "reports", and the query list cannot export the "reports"
        // part.
        if (part is not (null or "queries" or "reports") || (query && part == "reports")) throw new ArgumentException("XML aktarım türü geçersiz.");
        // A report export that includes queries, meaning any part except "reports", also needs
        // "Oku" on the query program.
        if (!query && part != "reports") await Demand(true, "Oku", ct); var access = await Demand(query, "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, access.Context); List<FreeReportXmlEntry> entries = [];
        var reports = query ? [] : await store.List(false, ct);
        HashSet<int> ids = [];
        foreach (var r in reports) {
            int id = Convert.ToInt32(r["Id"]);
            var row = await store.Read(false, id, ct: ct);
            // The ids of queries used by the exported reports are collected so only those queries
            // go into a report package.
            if (row.Item1["SorguId"] != null) ids.Add(Convert.ToInt32(row.Item1["SorguId"]));
            entries.Add(new(false, row.Item1.Where(p => FreeReportStore.ReportFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value), [], id));
        }
        foreach (var r in await store.List(true, ct)) {
            int id = Convert.ToInt32(r["Id"]); if (!query && !ids.Contains(id)) continue;
            var q = await store.Read(true, id, ct: ct);
            var values = q.Item1.Where(p => FreeReportStore.QueryFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            // A query without GuidName gets one from the first 16 bytes of a SHA-256 hash of
            // company and id, so the same query always gets the same value across exports.
            if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("GuidName") as string)) values["GuidName"] = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(access.Context.Company + ":" + id))[..16]).ToString();
            entries.Add(new(true, values, FreeReportStore.Parameters(q.Item2), id));
            // Reports pointing at this query get its GuidName as SorguGuidName, which lets Import
            // link them to the recreated query.
            foreach (var rep in entries.Where(e => !e.Query && Convert.ToInt32(e.Values.GetValueOrDefault("SorguId")) == id)) rep.Values["SorguGuidName"] = values["GuidName"];
        }
        return FreeReportXml.Write(entries, part);
    }

    // Sorgu XML’leri önce eşleme alır; rapor XML’i aynı paketteki sorgu eklendikten sonra yeni SorguId alır.
    internal async Task<object?> Import(bool query, FreeReportImport input, CancellationToken ct) {
        // Adding on the chosen kind is required before the XML is read; a report package that
        // carries queries also needs "Ekle" on the query program.
        var access = await Demand(query, "Ekle", ct); Scope(input.Scope, access.Context);
        var entries = FreeReportXml.Read(input.Xml);
        if (query && entries.Any(e => !e.Query)) throw new ArgumentException("Sorgu listesine rapor paketi aktarılamaz.");
        if (!query && entries.Any(e => e.Query)) await Demand(true, "Ekle", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var store = Store(connection, access.Context); Dictionary<int, int> mapping = []; Dictionary<string, int> guidMapping = new(StringComparer.Ordinal);
        // Queries sort first, so every query in the package already has its new id before a report
        // that uses it is saved.
        foreach (var entry in entries.OrderByDescending(e => e.Query)) {
            var values = new Dictionary<string, object?>(entry.Values);
            // The new SorguId comes from the GuidName mapping, then from the old id mapping, and
            // otherwise from a GuidName lookup among existing queries; the result is then read
            // inside the transaction.
            if (!entry.Query) { int oldQuery = Convert.ToInt32(values.GetValueOrDefault("SorguId")); string? queryGuid = values.GetValueOrDefault("SorguGuidName") as string; values["SorguId"] = queryGuid != null && guidMapping.TryGetValue(queryGuid, out var newQuery) || mapping.TryGetValue(oldQuery, out newQuery) ? newQuery : await store.QueryGuid(queryGuid, tx, ct); await store.Read(true, Convert.ToInt32(values["SorguId"]), tx, ct); }
            // Every entry is saved with id 0, and the id that SaveRow returns is used as the row's
            // new id.
            int id = await store.SaveRow(entry.Query, 0, values, tx, ct);
            // Parameters are saved with their query, and both the source id and the GuidName are
            // mapped to the new id for the reports that follow.
            if (entry.Query) { await store.SaveParameters(id, entry.Parameters, tx, ct); mapping[entry.SourceId] = id; if (values.GetValueOrDefault("GuidName") is string guid && guid.Length > 0) guidMapping[guid] = id; }
            await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, access.Context.Company, access.Context.UserId, access.Context.UserName, 24, entry.Query ? 402 : 401, id, "Serbest rapor XML içeri aktarıldı", true, ct);
        }
        // Nothing is committed until every entry has been saved and logged, and the count returned
        // is the number of entries read from the XML.
        await tx.CommitAsync(ct); return new { count = entries.Length };
    }
}
