/*
 * Serves the web endpoints for two features: stored SQL "functions" with their parameter rows, and
 * a library of Excel workbooks that can be opened in a designer session hosted by
 * WebReportDesignerHost. Every entry point first calls Demand, which loads the active user and
 * company and checks permissions on one of two program codes. Most changing calls also compare a
 * client-supplied scope string with the current one. When a workbook is opened, an access stamp (a
 * hash of the user's customer scope and hidden-document right) is stored on the session. Saving
 * and proxying recompute the stamp, and formulas in the workbook reach RunWorkbook through a query
 * bridge.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ExcelEngineService
{
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment;
    private readonly Microsoft.Extensions.Logging.ILogger<ExcelEngineService> logger;
    /// <summary>
    /// Program codes passed to every permission check: Functions guards the function definitions
    /// and Reports guards the workbook library, legacy catalog and workbook sessions.
    /// </summary>
    internal const string Functions = "37-002";
    internal const string Reports = "37-001";
    /// <summary>
    /// Used for every conversion of query values to text and for number parsing, so a comma is the
    /// decimal separator and a dot groups thousands.
    /// </summary>
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Leading bytes an .xls file must start with before ValidateWorkbook accepts it.
    /// </summary>
    private static ReadOnlySpan<byte> LegacyWorkbookSignature => [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    public ExcelEngineService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
        Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,
        Microsoft.Extensions.Logging.ILogger<ExcelEngineService> logger)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.configuration = configuration;
        this.environment = environment;
        this.logger = logger;
    }

    /// <summary>
    /// Identifies the session the client screen was built for, e.g. user 7 in company 3 gives
    /// "7:3". It is returned as kapsam and later compared by CheckScope.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";

    /// <summary>
    /// True when database settings are missing or Platform:ForceDemo is set. The two list endpoints
    /// then return empty demo payloads, and every call that goes through Demand is denied.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Loads the menu first, so AktifKullanici reflects the current request. It then requires "Oku"
    /// on the program plus the requested operation when that differs. Callers use the returned
    /// identity for all later store and library calls.
    /// </summary>
    private async Task<ErpIdentity> Demand(string program, string operation, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici;
        // Read permission is always required, so a user holding only "Ekle" or "Duzenle" is still
        // denied.
        if (!await Allowed(user, program, "Oku", ct) || (operation != "Oku" && !await Allowed(user, program, operation, ct)))
            throw new ErpAccessDeniedException();
        return user;
    }

    private Task<bool> Allowed(ErpIdentity user, string program, string action, CancellationToken ct)
        => identities.CustomerPermission(user, action, ct, program);

    private void CheckScope(string value)
    {
        // Answers 409 when the scope sent by the client differs from the live one, e.g. after the
        // user switched company in another tab. The screen must be reopened to get a fresh scope.
        if (value != Scope) throw new CardRuleException("Kullanıcı veya şirket oturumu değişti. Ekranı yeniden açın.", 409);
    }

    /// <summary>
    /// Admins always pass. For others the flag is read from dbo.Kullanicilar on the system
    /// connection; a missing row or a NULL or false value gives false, because only a boxed true
    /// matches.
    /// </summary>
    private async Task<bool> CanReadHidden(ErpIdentity actor, CancellationToken ct)
    {
        if (actor.Admin) return true;
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        const string sql = "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE Id=@id";
        var rows = await SqlRowReader.Read(system, null, sql, settings.CommandTimeoutSeconds, ct, ("@id", actor.Id));
        return rows.SingleOrDefault()?.GetValueOrDefault("GizliBelgeKullanimi") is true;
    }

    /// <summary>
    /// A new store is created per call, bound to the open company connection, company number, actor
    /// and command timeout.
    /// </summary>
    private ExcelFunctionStore Store(SqlConnection connection, ErpIdentity actor)
        => new(connection, menu.SirketNo, actor, settings.CommandTimeoutSeconds);

    /// <summary>
    /// Permission flags are computed here so the client can enable the new, edit and remove
    /// buttons. The demo payload carries no scope, so changing calls cannot pass CheckScope in
    /// demo.
    /// </summary>
    internal async Task<object> ListFunctions(CancellationToken ct)
    {
        if (Demo) return new { hazır = true, mesaj = "demo", kayıtlar = Array.Empty<object>(), izinler = new { } };
        var actor = await Demand(Functions, "Oku", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var permissions = new
        {
            yeni = await Allowed(actor, Functions, "Ekle", ct),
            değiştir = await Allowed(actor, Functions, "Duzenle", ct),
            çıkar = await Allowed(actor, Functions, "Cikar", ct)
        };
        var scope = Scope;
        return new { kapsam = scope, kayıtlar = await Store(connection, actor).List(ct), izinler = permissions };
    }

    /// <summary>
    /// Read-only, so no scope check is made. Returns the header fields, parameter rows and SQL text
    /// of one definition.
    /// </summary>
    internal async Task<object> Function(int id, CancellationToken ct)
    {
        var actor = await Demand(Functions, "Oku", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var (fields, queries, sql) = await Store(connection, actor).Read(id, null, ct);
        return new { kapsam = Scope, kayıt = fields, sorgular = queries, sqlKodu = sql };
    }

    /// <summary>
    /// The required operation follows the request: delete needs "Cikar", an existing id (Id &gt; 0)
    /// needs "Duzenle", and id 0 or below needs "Ekle". The scope check happens only after the
    /// permission check succeeds.
    /// </summary>
    internal async Task<object> Change(ExcelFunctionChange change, bool delete, CancellationToken ct)
    {
        var actor = await Demand(Functions, delete ? "Cikar" : change.Id > 0 ? "Duzenle" : "Ekle", ct);
        CheckScope(change.Scope);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { id = await Store(connection, actor).Change(change, delete, ct) };
    }

    /// <summary>
    /// Runs one query of an unsaved draft, so it needs the same right that saving the draft would
    /// need. Query numbers 1, 2 and 3 select Sorgu, Sorgu2 and Sorgu3; any other number is rejected
    /// before the database is touched.
    /// </summary>
    internal async Task<object> Preview(ExcelFunctionPreview input, CancellationToken ct)
    {
        var actor = await Demand(Functions, input.Id > 0 ? "Duzenle" : "Ekle", ct);
        CheckScope(input.Scope);
        var draft = input.Draft ?? throw new ArgumentException("Fonksiyon bilgisi eksik.");
        var sql = input.Query switch { 1 => draft.Sorgu, 2 => draft.Sorgu2, 3 => draft.Sorgu3, _ => throw new ArgumentException("Sorgu numarası geçersiz.") };
        var access = await identities.CustomerScopeAsync(actor, menu.SirketNo, ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // For an existing id the saved record is read and the result discarded; an exception from
        // that read stops the preview.
        if (input.Id > 0) await Store(connection, actor).Read(input.Id, null, ct);
        // Results are capped at 50000 rows. The hidden-document right is looked up per call and
        // passed along with the customer scope.
        var result = await ExcelFunctionQuery.Run(connection, menu.SirketNo, access, settings.CommandTimeoutSeconds,
            sql, draft.Parameters ?? [], input.Query == 1, await CanReadHidden(actor, ct), ct, maxRows: 50000);
        // Only the user, company and query number are logged; the SQL text and the result are not.
        logger.LogInformation("Web App | Excel veri önizleme | Kullanıcı {UserId} | Şirket {CompanyId} | Sorgu {Query}",
            actor.Id, menu.AktifSirket.Id, input.Query);
        return result;
    }

    /// <summary>
    /// The XML is parsed before a connection is opened, so malformed input fails without database
    /// work. The response carries the count the store reports.
    /// </summary>
    internal async Task<object> Import(ExcelFunctionImport input, CancellationToken ct)
    {
        var actor = await Demand(Functions, "Ekle", ct);
        CheckScope(input.Scope);
        var drafts = ExcelFunctionXml.Read(input.Xml);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { adet = await Store(connection, actor).Import(drafts, ct) };
    }

    /// <summary>
    /// Reads each listed definition in full with one extra Read per row, then serializes all
    /// entries into one XML document.
    /// </summary>
    internal async Task<byte[]> Export(CancellationToken ct)
    {
        var actor = await Demand(Functions, "Oku", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = Store(connection, actor);
        var entries = new List<(Dictionary<string, object?> Fields, List<Dictionary<string, object?>> Queries, string Sql)>();
        foreach (var row in await store.List(ct))
            entries.Add(await store.Read(Convert.ToInt32(row["Id"]), null, ct));
        return ExcelFunctionXml.Write(entries);
    }

    /// <summary>
    /// The library is bound to the company id and number, the actor and the access stamp, so every
    /// library operation runs under the caller's current rights.
    /// </summary>
    private ExcelReportLibrary Library(SqlConnection connection, ErpIdentity actor, string access)
        => new(connection, menu.AktifSirket.Id, menu.SirketNo, actor, access, settings.CommandTimeoutSeconds);

    /// <summary>
    /// Combines the customer scope and the hidden-document right into the hash that is stored on
    /// workbook sessions and compared later.
    /// </summary>
    private async Task<string> AccessStamp(ErpIdentity actor, CancellationToken ct)
    {
        var access = await identities.CustomerScopeAsync(actor, menu.SirketNo, ct);
        var hidden = await CanReadHidden(actor, ct);
        return WorkbookAccess(access, hidden);
    }

    internal async Task<ExcelLibraryItem> ChangeLibrary(ExcelLibraryCommand input, CancellationToken ct)
    {
        // Maps the action to a permission: folder and copy need "Ekle", rename, move and restore
        // need "Duzenle", and archive needs "Cikar". An unknown action is rejected before any
        // permission lookup.
        var operation = input.Action switch
        {
            "folder" or "copy" => "Ekle",
            "rename" or "move" or "restore" => "Duzenle",
            "archive" => "Cikar",
            _ => throw new ArgumentException("Kitaplık işlemi geçersiz.")
        };
        var actor = await Demand(Reports, operation, ct);
        CheckScope(input.Scope);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await Library(connection, actor, await AccessStamp(actor, ct)).Change(input, ct);
    }

    /// <summary>
    /// Expects a multipart form with scope, an optional folderId, and either an uploaded "file" or
    /// a "legacyPath" into the company's legacy catalog.
    /// </summary>
    internal async Task<ExcelLibraryItem> ImportWorkbook(HttpRequest request, CancellationToken ct)
    {
        var actor = await Demand(Reports, "Ekle", ct);
        if (!request.HasFormContentType) throw new ArgumentException("Excel dosyası seçin.");
        var form = await request.ReadFormAsync(ct);
        CheckScope(form["scope"].ToString());
        var folder = ParseFolder(form["folderId"].ToString());
        var file = form.Files.GetFile("file");
        var legacy = form["legacyPath"].ToString();
        // Rejects the request when both sources are given or when neither is.
        if ((file == null) == string.IsNullOrEmpty(legacy)) throw new ArgumentException("Bilgisayarınızdan veya eski ERP klasöründen bir Excel dosyası seçin.");
        string name;
        byte[] bytes;
        if (file != null)
        {
            name = file.FileName;
            // Accepts 1 to 25,000,000 bytes. That bound also makes the int cast on the next lines
            // safe.
            if (file.Length is < 1 or > 25_000_000L) throw new ArgumentException("Excel dosyası en fazla 25 MB olabilir.");
            await using var source = file.OpenReadStream();
            bytes = new byte[(int)file.Length];
            await source.ReadExactlyAsync(bytes, ct);
        }
        else
        {
            bytes = await Catalog().Open(legacy, ct);
            name = Path.GetFileName(legacy);
        }
        // Name and content are validated before a connection is opened. Save receives id 0 and no
        // version, which creates a new library item.
        ValidateWorkbook(name, bytes);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await Library(connection, actor, await AccessStamp(actor, ct)).Save(0, null, name, folder, bytes, null, 0, ct);
    }

    internal async Task<object> ImportLegacyFolder(ExcelLegacyFolderImport input, CancellationToken ct)
    {
        var actor = await Demand(Reports, "Ekle", ct);
        CheckScope(input.Scope);
        var catalog = Catalog();
        var root = catalog.List();
        // An empty path imports the whole catalog root. Otherwise the one folder node whose path
        // matches exactly is looked up anywhere in the tree.
        var source = input.Path == ""
            ? root
            : [ExcelEngineService.Flatten(root).FirstOrDefault(node => node.Folder && node.Path == input.Path)
                ?? throw new CardRuleException("Eski ERP klasörü bulunamadı. Kataloğu yenileyin.", 404)];
        // Take(501) stops the walk early on large trees. The count includes folders and the
        // selected folder itself, so a folder holding 500 files yields 501 nodes and is rejected.
        if (ExcelEngineService.Flatten(source).Take(501).Count() > 500)
            throw new CardRuleException("Tek seferde en fazla 500 öğe aktarılabilir. Bir alt klasör seçin.", 409);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // catalog.Open is passed as a delegate, so the library reads each legacy file only when it
        // imports that node.
        return await Library(connection, actor, await AccessStamp(actor, ct)).ImportTree(source, input.FolderId, catalog.Open, ct);
    }

    /// <summary>
    /// With tables set, the saved table JSON is returned, named from the item, e.g. "Satış.xlsx"
    /// becomes "Satış-tablolar.json". Otherwise the stored workbook bytes are returned under the
    /// item's own name.
    /// </summary>
    internal async Task<IResult> LibraryFile(int id, bool tables, CancellationToken ct)
    {
        var actor = await Demand(Reports, "Oku", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var library = Library(connection, actor, await AccessStamp(actor, ct));
        if (tables)
        {
            var item = await library.Item(id, ct, false);
            var json = await library.Tables(id, ct);
            return Results.File(Encoding.UTF8.GetBytes(json), "application/json", Path.GetFileNameWithoutExtension(item.Name) + "-tablolar.json");
        }
        var content = await library.Content(id, ct);
        return Results.File(content.Bytes, "application/octet-stream", content.Item.Name);
    }

    /// <summary>
    /// A missing table index means the first table. The saved JSON must be an array whose entries
    /// hold name, sheet, row, column and output.result with columns and rows; a missing property
    /// makes GetProperty throw.
    /// </summary>
    internal async Task<object> PreviewSavedTables(int id, int? table, CancellationToken ct)
    {
        var actor = await Demand(Reports, "Oku", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var json = await Library(connection, actor, await AccessStamp(actor, ct)).Tables(id, ct);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var index = table.GetValueOrDefault();
        if (index < 0 || index >= root.GetArrayLength()) throw new ArgumentException("Tablo seçimi geçersiz.");
        var selected = root[index];
        var entries = root.EnumerateArray().Select(entry => new
        {
            name = entry.GetProperty("name").GetString(), sheet = entry.GetProperty("sheet").GetString(), row = entry.GetProperty("row").GetInt32(),
            column = entry.GetProperty("column").GetInt32(), count = entry.GetProperty("output").GetProperty("result").GetProperty("rows").GetArrayLength()
        }).ToArray();
        var result = selected.GetProperty("output").GetProperty("result");
        // Cell values go through ExcelJsonValue, so numbers stay as their JSON text.
        object?[][] rows = [.. result.GetProperty("rows").EnumerateArray().Select(row => row.EnumerateArray().Select(ExcelJsonValue).ToArray())];
        // The columns element is cloned because the JsonDocument is disposed when the method
        // returns.
        return new { tablolar = entries, sütunlar = result.GetProperty("columns").Clone(), satırlar = rows };
    }

    internal async Task<ExcelLibraryItem> SaveWorkbook(Guid id, ExcelLibrarySave input, WebReportDesignerHost host, CancellationToken ct)
    {
        // Session ownership is checked before taking the lock. Everything inside runs under the
        // layout save lock, so a proxied page request and a save for the same session never
        // overlap.
        var scoped = await WorkbookScope(id, host, ct);
        CheckScope(input.Scope);
        return await host.WithLayoutSaveLock(id, async () =>
        {
            var session = host.Session(id);
            // A new item is created when a copy is requested or when the session was never bound
            // to a saved layout; otherwise the bound item is updated.
            var create = input.AsCopy || session.LayoutId == 0;
            var actor = await Demand(Reports, create ? "Ekle" : "Duzenle", ct);
            var access = await AccessStamp(actor, ct);
            // Rejects the save when the user's rights changed after the workbook was opened, since
            // the stamp was fixed when the session was created.
            if (session.ReportScope != access) throw new ErpAccessDeniedException();
            var tokenPath = Path.Combine(session.Directory, "excel-sql-token.txt");
            // The draft token written into the session folder must equal input.Draft in "N" format
            // (32 hex digits without hyphens). A missing file, an empty Guid or a different token
            // answers 409 so the client repeats the save command.
            if (input.Draft == Guid.Empty || !File.Exists(tokenPath) ||
                await File.ReadAllTextAsync(tokenPath, ct) != input.Draft.ToString("N"))
                throw new CardRuleException("Excel kaydetme taslağı değişti. Kaydet komutunu tekrar kullanın.", 409);
            var draftPath = Path.Combine(session.Directory, "excel-sql-draft.xlsx");
            var bytes = await ReadBounded(draftPath, ct);
            ValidateWorkbook("draft.xlsx", bytes);
            var tablesPath = Path.Combine(session.Directory, "excel-sql-draft-tables.json");
            byte[]? tables = null;
            var count = 0;
            // Table output is optional. When present it must be a JSON array of at most 10
            // entries, and an empty array is stored as no tables with count 0.
            if (File.Exists(tablesPath))
            {
                tables = await ReadBounded(tablesPath, ct);
                using var document = JsonDocument.Parse(tables);
                if (document.RootElement.ValueKind != JsonValueKind.Array ||
                    (count = document.RootElement.GetArrayLength()) is > 10)
                    throw new CardRuleException("Excel tablo çıktısı geçersiz. Listeyi tekrar hesaplayın.", 409);
                if (count == 0) tables = null;
            }
            var name = input.Name;
            // When creating, a blank name is refused, and so is any extension other than .xlsx; a
            // name with no extension passes.
            if (create && (string.IsNullOrWhiteSpace(name) ||
                (Path.HasExtension(name) && !Path.GetExtension(name).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))))
                throw new ArgumentException("Çalışma kitabı için .xlsx uzantılı bir ad girin.");
            await using var connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var library = Library(connection, actor, access);
            // Updating in place is only allowed when the stored item is already an .xlsx file;
            // other formats must be saved as a new copy.
            if (!create && !(await library.Item(session.LayoutId, ct, false)).Name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new CardRuleException("Bu biçimdeki dosyayı yeni bir .xlsx kopyası olarak kaydedin.", 409);
            var item = await library.Save(create ? 0 : session.LayoutId, session.Version, name, input.FolderId, bytes, tables, count, ct);
            // Rebinds the session to the saved item id and version, so the next save of this
            // session updates that item instead of creating another.
            host.BindSavedLayout(id, item.Id, item.Version);
            return item;
        }, ct);
    }

    /// <summary>
    /// An empty value means no folder. Anything that is not a positive integer is rejected, e.g.
    /// "5" gives 5, while "0" or "abc" throws.
    /// </summary>
    private static int? ParseFolder(string value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        if (!int.TryParse(value, out var id) || id <= 0) throw new ArgumentException("Klasör seçimi geçersiz.");
        return id;
    }

    /// <summary>
    /// Session files must hold 1 to 25,000,000 bytes; an empty or larger file answers 409 before
    /// any bytes are read.
    /// </summary>
    private static async Task<byte[]> ReadBounded(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        if (stream.Length is < 1 or > 25_000_000L) throw new CardRuleException("Excel dosyası veya üretilen tablolar 25 MB sınırını aşıyor.", 409);
        var bytes = new byte[stream.Length];
        await stream.ReadExactlyAsync(bytes, ct);
        return bytes;
    }

    /// <summary>
    /// The name must pass the catalog's segment and workbook-extension checks. An .xls file must
    /// then start with the legacy signature. Every other extension is opened as a zip archive.
    /// </summary>
    internal static void ValidateWorkbook(string name, byte[] bytes)
    {
        if (!ExcelReportCatalog.ValidSegment(name) || !ExcelReportCatalog.Workbook(name))
            throw new ArgumentException("Geçerli bir Excel dosyası seçin (.xlsx, .xls, .xlsm, .xlsb).");
        if (Path.GetExtension(name).Equals(".xls", StringComparison.OrdinalIgnoreCase))
        {
            if (bytes.AsSpan().StartsWith(LegacyWorkbookSignature)) return;
        }
        else
        {
            try
            {
                using var archive = new ZipArchive(new MemoryStream(bytes, false));
                var workbook = Path.GetExtension(name).Equals(".xlsb", StringComparison.OrdinalIgnoreCase) ? "xl/workbook.bin" : "xl/workbook.xml";
                // The archive may have at most 10,000 entries, each and all together at most
                // 250,000,000 uncompressed bytes. It must contain [Content_Types].xml and
                // xl/workbook.xml, or xl/workbook.bin for .xlsb.
                if (archive.Entries.Count <= 10_000 &&
                    archive.Entries.All(entry => entry.Length is >= 0 and <= 250_000_000L) &&
                    archive.Entries.Sum(entry => entry.Length) <= 250_000_000L &&
                    archive.GetEntry("[Content_Types].xml") != null && archive.GetEntry(workbook) != null)
                    return;
            }
            catch (InvalidDataException)
            {
            }
        }
        throw new ArgumentException("Dosya geçerli bir Excel çalışma kitabı değil veya açılmış boyut sınırını aşıyor.");
    }

    /// <summary>
    /// Each company has its own legacy folder. A configured ExcelEngine:CompanyFolders:{id} path
    /// may be relative and is resolved against the content root; without one,
    /// App_Data/ExcelReportEngine/{id} under the content root is used.
    /// </summary>
    private ExcelReportCatalog Catalog()
    {
        var company = menu.AktifSirket.Id.ToString(CultureInfo.InvariantCulture);
        var configured = configuration["ExcelEngine:CompanyFolders:" + company];
        return new(string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(environment.ContentRootPath, "App_Data", "ExcelReportEngine", company)
            : Path.GetFullPath(configured, environment.ContentRootPath));
    }

    /// <summary>
    /// Returns the same demo payload shape as ListFunctions. Otherwise the permission flags are
    /// computed before the library is listed under the current access stamp.
    /// </summary>
    internal async Task<object> ListReports(CancellationToken ct)
    {
        if (Demo) return new { hazır = true, mesaj = "demo", kayıtlar = Array.Empty<ExcelLibraryItem>(), izinler = new { } };
        var actor = await Demand(Reports, "Oku", ct);
        var permissions = new
        {
            yeni = await Allowed(actor, Reports, "Ekle", ct),
            değiştir = await Allowed(actor, Reports, "Duzenle", ct),
            çıkar = await Allowed(actor, Reports, "Cikar", ct)
        };
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var items = await Library(connection, actor, await AccessStamp(actor, ct)).List(ct);
        return new { kapsam = Scope, kayıtlar = items, izinler = permissions };
    }

    internal async Task<object> LegacyReports(CancellationToken ct)
    {
        await Demand(Reports, "Oku", ct);
        return new { kapsam = Scope, öğeler = Catalog().List() };
    }

    /// <summary>
    /// At most one of a saved id or a legacy path may be given. With neither, a blank workbook
    /// named "Çalışma Tablosu.xlsx" is opened, and that requires "Ekle" rather than "Oku".
    /// </summary>
    internal async Task<object> OpenWorkbook(ExcelReportOpen input, WebReportDesignerHost host, CancellationToken ct)
    {
        if (input.Id != null && !string.IsNullOrEmpty(input.Path)) throw new ArgumentException("Tek bir Excel dosyası seçin.");
        var actor = await Demand(Reports, input.Id == null && string.IsNullOrEmpty(input.Path) ? "Ekle" : "Oku", ct);
        CheckScope(input.Scope);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var access = await AccessStamp(actor, ct);
        var library = Library(connection, actor, access);
        // The target folder is checked even when a saved item is opened; for saved items the
        // response reports the item's own parent instead.
        await library.ValidateFolder(input.FolderId, ct);
        ExcelLibraryContent? saved = null;
        if (input.Id is { } savedId) saved = await library.Content(savedId, ct);
        var bytes = saved?.Bytes ?? (string.IsNullOrEmpty(input.Path) ? [] : await Catalog().Open(input.Path, ct));
        var name = saved?.Item.Name ?? (string.IsNullOrEmpty(input.Path) ? "Çalışma Tablosu.xlsx" : Path.GetFileName(input.Path));
        var canAdd = await Allowed(actor, Reports, "Ekle", ct);
        var canEdit = await Allowed(actor, Reports, "Duzenle", ct);
        // In-place update is offered only for a saved .xlsx item and a user with "Duzenle".
        // allowSave is also true when the user may add, because a copy can then be saved.
        var canUpdate = saved != null && name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) && canEdit;
        var store = Store(connection, actor);
        var definitions = new List<object>();
        // Every stored function with its parameters is handed to the session, so the workbook can
        // offer them as formulas.
        foreach (var row in await store.List(ct))
        {
            var id = Convert.ToInt32(row["Id"]);
            var (_, queries, _) = await store.Read(id, null, ct);
            definitions.Add(new
            {
                id, name = row["Adi"], description = row["Aciklama"], list = row["ListelemeFonksiyonu"] is true,
                parameters = queries.Select(p => new { name = p["Name"], caption = p["Caption"], type = p["Type"], required = p["Zorunlu"] is true, help = p["YardimAciklamasi"], value = p["Deger"] })
            });
        }
        var protection = new Dictionary<string, object?>
        {
            ["name"] = name, ["calculate"] = input.Calculate && bytes.Length > 0,
            ["definitions"] = definitions,
            ["allowSave"] = (canAdd || canUpdate)
        };
        // The access stamp is stored on the session as reportScope; SaveWorkbook and ProxyWorkbook
        // compare against it.
        var session = await host.Create(actor.Id, menu.AktifSirket.Id, menu.SirketNo, "excel-engine", saved?.Item.Version ?? "",
            bytes, protection, ct, reportScope: access);
        // If binding or writing the saved tables fails, the session is closed before rethrowing,
        // so no half-prepared session stays open.
        try
        {
            if (saved != null) host.BindSavedLayout(session.Id, saved.Item.Id, saved.Item.Version);
            if (saved?.Tables != null)
                await File.WriteAllBytesAsync(Path.Combine(session.Directory, "excel-sql-tables.json"), saved.Tables, ct);
        }
        catch { host.Close(session.Id); throw; }
        logger.LogInformation("Web App | Excel çalışma tablosu açıldı | Kullanıcı {UserId} | Şirket {CompanyId}", actor.Id, menu.AktifSirket.Id);
        return new
        {
            kimlik = session.Id, adres = WorkbookRoute(session.Id) + "ExcelEngine.aspx", ad = name, kapsam = Scope, kayıt = saved?.Item,
            klasör = saved == null ? input.FolderId : saved.Item.ParentId, yeni = canAdd, değiştirebilir = canEdit
        };
    }

    /// <summary>
    /// Uses the default Guid format, e.g. "/api/excel-engine/runtime/3f2a…-…/" with hyphens and a
    /// trailing slash.
    /// </summary>
    internal static string WorkbookRoute(Guid id) => "/api/excel-engine/runtime/" + id + "/";

    /// <summary>
    /// A session is usable only by the user who opened it, in the same company id and company
    /// number, and only when it is an excel-engine session.
    /// </summary>
    internal async Task<WebReportDesignSession> WorkbookScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var actor = await Demand(Reports, "Oku", ct);
        var session = host.Session(id);
        if (session.Kind != "excel-engine" || session.UserId != actor.Id || session.CompanyId != menu.AktifSirket.Id || session.Company != menu.SirketNo)
            throw new ErpAccessDeniedException();
        return session;
    }

    internal async Task ProxyWorkbook(Guid id, string? resource, HttpContext context, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = await WorkbookScope(id, host, ct);
        await host.WithLayoutSaveLock(id, async () =>
        {
            // Resources other than the page and DXS.ashx are forwarded without rechecking access;
            // only those two entry points get the stamp check and a query bridge.
            if (resource is not (null or "" or "ExcelEngine.aspx" or "DXS.ashx"))
            {
                await host.Proxy(session, resource, context, ct, WorkbookRoute(id));
                return true;
            }
            // The menu was already loaded by WorkbookScope's Demand call, so the active user is
            // current here.
            var actor = menu.AktifKullanici;
            var access = await identities.CustomerScopeAsync(actor, menu.SirketNo, ct);
            var hidden = await CanReadHidden(actor, ct);
            if (session.ReportScope != WorkbookAccess(access, hidden)) throw new ErpAccessDeniedException();
            // The bridge captures the scope and hidden flag computed for this request. It lets
            // workbook formulas call RunWorkbook and is disposed once the proxied request
            // finishes.
            await using var bridge = new ExcelWorkbookQueryBridge(session.Directory,
                (input, token) => RunWorkbook(input, actor, access, hidden, token), ct);
            await host.Proxy(session, resource, context, ct, WorkbookRoute(id), bridge.Id);
            return true;
        }, ct);
    }

    /// <summary>
    /// Runs one stored function for a workbook formula. List calls return the whole result table.
    /// Scalar calls return a single typed value built from the first column.
    /// </summary>
    private async Task<object> RunWorkbook(ExcelWorkbookCall input, ErpIdentity actor, CustomerAccess access, bool hidden, CancellationToken ct)
    {
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var (fields, queries, sql) = await Store(connection, actor).Read(input.Id, null, ct);
        // The call's list flag must match the stored one, so a formula cannot use a scalar
        // function as a list or the reverse.
        if ((fields["ListelemeFonksiyonu"] is true) != input.List) throw new ArgumentException("Fonksiyon türü değişti.");
        var args = input.Args ?? [];
        // Extra arguments are rejected only for scalar calls. For list calls they are ignored.
        if (args.Length > queries.Count && !input.List) throw new ArgumentException("Fonksiyon parametre sayısı geçersiz.");
        // Scalar calls use argument i, or "" when it is missing. List calls use argument i when it
        // is non-empty, otherwise the stored default Deger. E.g. a list function with two
        // parameters and args ["", "X"] gets Deger and "X".
        var parameters = queries.Select((p, i) => new ExcelFunctionParameter(p["Name"] as string, p["Caption"] as string,
            p["Type"] as string, i < args.Length && (!input.List || !string.IsNullOrEmpty(args[i])) ? args[i] : input.List ? p["Deger"] as string : "",
            p["Zorunlu"] as bool?, p["SqlIcParametre"] as bool?, null)).ToArray();
        var query = await ExcelFunctionQuery.Run(connection, menu.SirketNo, access, settings.CommandTimeoutSeconds,
            fields["Sorgu"] as string, parameters, true, hidden, ct, maxRows: 50000);
        if (input.List) return new { columns = query.Columns, rows = query.Rows };
        var type = fields["VeriTipi"] as string;
        var first = query.Rows.FirstOrDefault()?.FirstOrDefault();
        // With more than one row the first column is summed as numbers whatever VeriTipi says,
        // e.g. rows 2 and 3,5 give 5.5.
        if (query.Rows.Count is > 1)
        {
            return new { format = "number", value = query.Rows.Sum(r => Number(r.FirstOrDefault())) };
        }
        // A DateTime value is returned as is, and other values are parsed by TryDate relative to
        // today. Int32 parses Turkish text and falls back to 0. Double and Decimal go through
        // Number. Any other type is returned as Turkish-formatted text.
        return type switch
        {
            "System.DateTime" => new { format = "date", value = first is DateTime value ? (DateTime?)value :
                ExcelFunctionRules.TryDate(Convert.ToString(first, Turkish) ?? "", DateTime.Today, out var parsed) ? parsed : null },
            "System.Double" or "System.Decimal" or "System.Int32" => new { format = "number", value = type == "System.Int32"
                ? (int.TryParse(Convert.ToString(first, Turkish), NumberStyles.Integer, Turkish, out var number) ? number : 0) : Number(first) },
            _ => new { format = "text", value = Convert.ToString(first, Turkish) }
        };
    }

    /// <summary>
    /// Sorting the codes, departments and hidden types makes equal rights produce the same stamp in
    /// any order. The result is 64 uppercase hex digits of SHA-256.
    /// </summary>
    private static string WorkbookAccess(CustomerAccess access, bool hidden)
    {
        var material = JsonSerializer.SerializeToUtf8Bytes(new
        {
            access.Unrestricted, hidden, codes = access.Codes.Order(), departments = access.Departments.Order(),
            hiddenTypes = access.HiddenTypes.Order()
        });
        return Convert.ToHexString(SHA256.HashData(material));
    }

    /// <summary>
    /// Formats and parses with Turkish rules, e.g. "1.234,5" gives 1234.5. Unparsable text, null,
    /// NaN and infinity all give 0.
    /// </summary>
    private static double Number(object? value) =>
    double.TryParse(Convert.ToString(value, Turkish), NumberStyles.Float | NumberStyles.AllowThousands, Turkish, out var number) && double.IsFinite(number) ? number : 0;
    /// <summary>
    /// Walks the tree depth first and lazily, placing each parent before its children.
    /// </summary>
    internal static IEnumerable<ExcelReportNode> Flatten(IEnumerable<ExcelReportNode> nodes) =>
        nodes.SelectMany(node => new[] { node }.Concat(Flatten(node.Children)));

    /// <summary>
    /// Numbers keep their exact JSON text, e.g. 1.50 stays "1.50". Objects and arrays are also
    /// returned as raw JSON text.
    /// </summary>
    internal static object? ExcelJsonValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.String => value.GetString(),
        _ => value.GetRawText()
    };
}
