/*
 * Serves the material voucher editor: each public method checks access and then hands the work to
 * a MaterialVoucherStore or a related store on a company database connection. Access loads the
 * active user and company, checks company use and a permission for program "1-2-1", and builds a
 * settings dictionary from the company row, user flags and a rules JSON file. With chains Access,
 * an optional rules-file check and the optional working date into a new store, so most members are
 * one-line calls that differ only in the permission name. Printing and the report designer fall
 * back to a layout file or a built-in template. ServiceIssue saves a linked issue voucher inside a
 * transaction that the caller owns.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class MaterialVoucherEditorService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config,
    IWebHostEnvironment environment, IReportRenderer renderer, ReportDataCatalog reportData, AccountingVoucherService accounting,
    AccountingVoucherSourceRules accountingSource, ReportLayoutStore layouts, ErpWorkingDate? workingDate = null)
{
    /// <summary>
    /// Injected collaborators, kept unchanged for the life of the instance; _workingDate may be
    /// null, and then no working date reaches the store.
    /// </summary>
    private FormMenu _menu = menu;
    private ErpIdentityService _identities = identities;
    private ErpDatabaseSettings _settings = settings;
    private IConfiguration _config = config;
    private IWebHostEnvironment _environment = environment;
    private IReportRenderer _renderer = renderer;
    private ReportDataCatalog _reportData = reportData;
    private AccountingVoucherService _accounting = accounting;
    private AccountingVoucherSourceRules _accountingSource = accountingSource;
    private ReportLayoutStore _layouts = layouts;
    private ErpWorkingDate? _workingDate = workingDate;
    /// <summary>
    /// Demo mode applies when the database settings are not configured or when Platform:ForceDemo
    /// is true; Access refuses every call in demo mode, and Definition skips Access.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// A price request for an existing document (DocumentId &gt; 0) needs "Duzenle"; one for a new
    /// document needs "Ekle".
    /// </summary>
    internal Task<object> DocumentLinePrice(DocumentLinePriceInput input, CancellationToken ct) => With(input.DocumentId > 0 ? "Duzenle" : "Ekle", store => store.DocumentLinePrice(input, _settings, ct), ct);
    /// <summary>
    /// Program is the program code used in every permission check here, and DesignScope is the
    /// prefix of the designer scope string that DesignerScope parses.
    /// </summary>
    private const string Program = "1-2-1", DesignScope = "material-voucher:";
    internal Task<object> BulkCost(MaterialVoucherCostingRequest request, bool apply, CancellationToken ct)
    {
        // Both the voucher rules file and the costing rules file must verify before any costing
        // runs, even when apply is false.
        Verify();
        new MaterialRelatedSourceRules(Path.Combine(_environment.ContentRootPath, "Configuration")).Verify("material-voucher-costing.json", 8,
            "ERP toplu maliyet kaynakları değişmiş. Kaynak eşlemesi ve testleri güncellenmeden işlem yapılamaz.", false);
        return With("Duzenle", store => store.BulkCost(request, apply, ct), ct);
    }
    /// <summary>
    /// Returns the caller's context and a per-request settings dictionary; every store built in
    /// this class receives both.
    /// </summary>
    private async Task<(MaterialVoucherContext context, Dictionary<string, object?> settings)> Access(string permission, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda mali kayıt yapılmaz.", 409);
        // The menu must be loaded before AktifKullanici, SirketNo and AktifSirket are read;
        // without an active user, access is denied.
        await _menu.YukleAsync(ct); var user = _menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if ((!await _identities.CanUseCompanyAsync(user, _menu.SirketNo, ct)) || !await _identities.CustomerPermission(user, permission, ct, Program))
            throw new ErpAccessDeniedException();
        var access = await _identities.CustomersAsync(user, _menu.SirketNo, ct, Program);
        using var system = _menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // Single throws unless exactly one user row and one company row match, so a missing row
        // stops the request.
        var userRaw = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        var raw = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifSirket.Id))).Single();
        // The company row is extended with user-level values so the store can read company and
        // user settings from one dictionary.
        raw["SirketKodu"] = _menu.SirketNo; raw["GizliBelgeKullanimi"] = userRaw.GetValueOrDefault("GizliBelgeKullanimi");
        raw["GizliBelgeOndeger"] = userRaw.GetValueOrDefault("GizliBelgeOndeger"); raw["AktifAmbarKodu"] = userRaw.GetValueOrDefault("AktifAmbarKodu");
        // Prices are hidden only for non-admin users whose user row sets the flag.
        raw["HidePrices"] = !user.Admin && MaterialVoucherStore.B(userRaw, "DigerYetkiFiyatTutarsalAlanlarKapali");
        // Color rows are on unless the user value is a bool false: null, a missing key or true all
        // give true.
        raw["ColorRows"] = !(userRaw.GetValueOrDefault("RenkliSatirUygulansin") is bool color && !color);
        // A user with hidden prices may only read; any other permission is denied here, before the
        // store is built.
        if (MaterialVoucherStore.B(raw, "HidePrices") && permission != "Oku") throw new ErpAccessDeniedException();
        // The rules file is read from disk on every call; it supplies the number of decimal places
        // for grand totals.
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(_environment.ContentRootPath, "Configuration", "material-voucher-rules.json")));
        raw["Bicim_GenelToplamlarVirguldenSonrakiBasamak"] = doc.RootElement.GetProperty("sourceDefaults").GetProperty("totalScale").GetInt32();
        raw["BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen"] = false;
        return (new(_menu.SirketNo, _menu.AktifSirket.Id, user.Id, user.DisplayName, user.Admin, access), raw);
    }
    /// <summary>
    /// Checks the voucher rules file; With runs it only when its verify flag is set, and print,
    /// accounting and designer paths call it directly.
    /// </summary>
    private void Verify() => new MaterialRelatedSourceRules(Path.Combine(_environment.ContentRootPath, "Configuration")).Verify("material-voucher-rules.json", 20,
        "ERP malzeme fişi kaynakları değişmiş veya doğrulanamıyor. Kaynak eşlemesi ve testleri güncellenmeden kayıt/silme yapılamaz.", false);
    /// <summary>
    /// Order matters: access first, then the optional rules check, then the working date; the date
    /// reaches the store only when the working date is enabled.
    /// </summary>
    private async Task<object> With(string permission, Func<MaterialVoucherStore, Task<object>> action, CancellationToken ct, bool verify = false)
    {
        var access = await Access(permission, ct); if (verify) Verify();
        var date = _workingDate is null ? null : await _workingDate.Read(ct);
        using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await action(new(c, access.context, _settings.CommandTimeoutSeconds, access.settings, date?.Enabled == true ? date.Date : null));
    }
    /// <summary>
    /// Describes the editor screen. In demo mode all three permissions stay false and prices are
    /// not hidden, so every column is listed.
    /// </summary>
    internal async Task<object> Definition(CancellationToken ct)
    {
        bool hidden = false, add = false, edit = false, delete = false;
        if (!Demo)
        {
            var access = await Access("Oku", ct); hidden = MaterialVoucherStore.B(access.settings, "HidePrices");
            var user = _menu.AktifKullanici!;
            // When prices are hidden, add, edit and delete are all reported as false, which
            // matches the refusal in Access.
            add = !hidden && await _identities.CustomerPermission(user, "Ekle", ct, Program);
            edit = !hidden && await _identities.CustomerPermission(user, "Duzenle", ct, Program);
            delete = !hidden && await _identities.CustomerPermission(user, "Cikar", ct, Program);
        }
        return new
        {
            title = "Malzeme Fişleri", columns = MaterialVoucherReadStore.Columns(hidden),
            preview = MaterialVoucherCatalog.preview.Where(c => !hidden || !MaterialVoucherReadStore.Financial(c.field)),
            modes = MaterialVoucherRules.Modes, demo = Demo, permissions = new { add, edit, delete }, live = !Demo,
            subtitle = Demo ? "Örnek ortam · Mali kayıt yapılmaz." : "Malzeme fişleri"
        };
    }
    /// <summary>
    /// Permission chosen from the flags: inspect gives "Oku"; otherwise copy or id 0 gives "Ekle";
    /// otherwise "Duzenle". For example, id 5 with no flags set needs "Duzenle".
    /// </summary>
    internal Task<object> Open(int id, int type, bool inspect, bool copy, CancellationToken ct) =>
        With(inspect ? "Oku" : copy || id == 0 ? "Ekle" : "Duzenle", s => s.View(id, type, inspect, copy, ct), ct);
    internal Task<object> Numbers(int type, string? department, bool electronic, CancellationToken ct) =>
        With("Oku", s => s.Numbers(type, department, electronic, ct), ct);
    internal Task<object> Lookup(string kind, string search, int material, int warehouse, CancellationToken ct) =>
        With("Oku", s => s.LookupOptions(kind, search, material, warehouse, ct), ct);
    internal Task<object> Material(int id, CancellationToken ct) => With("Oku", s => s.MaterialInfo(id, ct), ct);
    internal Task<object> Selections(int id, string kind, CancellationToken ct) => With("Oku", s => s.Selections(id, kind, ct), ct);
    /// <summary>
    /// Saving a new voucher (Id 0) needs "Ekle", saving an existing one needs "Duzenle", and both
    /// check the rules file.
    /// </summary>
    internal Task<object> Save(MaterialVoucherEdit input, CancellationToken ct) => With(input.Id == 0 ? "Ekle" : "Duzenle", s => s.Save(input, ct), ct, true);
    internal Task<object> Calculate(MaterialVoucherEdit input, CancellationToken ct) => With("Oku", s => s.Calculate(input, ct), ct);
    internal Task<object> Price(int material, int sequence, DateTime date, int warehouse, string kind, CancellationToken ct) => With("Oku", s => s.Price(material, sequence, date, warehouse, kind, ct), ct);
    /// <summary>
    /// Same price lookup as Price, but the fields come from the request line, and the line and
    /// document id are passed on to the store.
    /// </summary>
    internal Task<object> LinePrice(MaterialVoucherPriceRequest input, CancellationToken ct) => With("Oku", s => s.Price(input.Line.MaterialId, input.Line.UnitSequence, input.Date, input.WarehouseId, input.Kind, ct, input.Line, input.DocumentId), ct);
    internal Task<object> ChangeUnit(MaterialVoucherUnitRequest input, CancellationToken ct) => With("Oku", s => s.ChangeUnit(input, ct), ct);
    internal Task<object> Delete(int id, MaterialVoucherCommand input, CancellationToken ct) => With("Cikar", s => s.Delete(id, input, ct), ct, true);
    internal Task<object> Barcode(string value, CancellationToken ct) => With("Oku", s => s.Barcode(value, ct), ct);
    internal Task<object> Packages(string? search, CancellationToken ct) => With("Oku", s => s.Packages(search, ct), ct);
    internal Task<object> ImportLines(int id, CancellationToken ct) => With("Oku", s => s.ImportLines(id, ct), ct);
    internal Task<object> ImportPrice(int material, int sequence, DateTime date, int warehouse, bool fifo, CancellationToken ct) =>
        With("Oku", s => s.ImportPrice(material, sequence, date, warehouse, fifo, ct), ct);
    /// <summary>
    /// The import price uses FIFO only when Kind is exactly "fifo".
    /// </summary>
    internal Task<object> ImportLinePrice(MaterialVoucherPriceRequest input, CancellationToken ct) =>
        With("Oku", s => s.ImportPrice(input.Line.MaterialId, input.Line.UnitSequence, input.Date, input.WarehouseId, input.Kind == "fifo", ct, input.Line, input.DocumentId), ct);
    internal Task<object> Stock(int material, DateTime date, int warehouse, int target, int document, int type, CancellationToken ct) =>
        With("Oku", s => s.Stock(material, date, warehouse, target, document, type, ct), ct);
    internal Task<object> StockDetail(MaterialVoucherStockRequest input, CancellationToken ct) => With("Oku", s => s.Stock(input, ct), ct);
    internal Task<object> Stocks(MaterialVoucherStocksRequest input, CancellationToken ct) => With("Oku", s => s.Stocks(input, ct), ct);
    internal Task<object> LocationMaterials(string? search, int warehouse, CancellationToken ct) =>
        With("Oku", s => s.LocationMaterials(search, warehouse, ct), ct);
    internal Task<object> History(int id, int page, string? search, CancellationToken ct) => With("Oku", s => s.History(id, page, search, ct), ct);
    internal Task<object> HistoryDetail(int id, int log, CancellationToken ct) => With("Oku", s => s.HistoryDetail(id, log, ct), ct);
    /// <summary>
    /// Every voucher command needs "Duzenle" and a rules check, whatever the action name is.
    /// </summary>
    internal Task<object> Command(int id, string action, MaterialVoucherCommand input, CancellationToken ct) => With("Duzenle", s => s.Command(id, action, input, ct), ct, true);
    /// <summary>
    /// Builds the report data, takes the stored layout for module 1, type 20 or else the initial
    /// layout, and renders it as PDF.
    /// </summary>
    internal async Task<object> Print(int id, CancellationToken ct)
    {
        var access = await Access("Oku", ct); Verify();
        using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var data = await new MaterialVoucherStore(connection, access.context, _settings.CommandTimeoutSeconds, access.settings).Report(id, _reportData, _config, ct);
        var stored = await _layouts.DocumentLayout(1, 20, "Malzeme Fişi", null, ct);
        var layout = stored is null ? await InitialLayout(ct) : (byte[])stored["layout"]!;
        var bytes = await _renderer.Render(ReportLayoutService.ValidateLayout(layout), data.Snapshot, "pdf", 1, ct);
        // The rules file is checked again after rendering, so a change during the render stops the
        // result from being returned.
        Verify(); return new MaterialVoucherPdf(bytes, data.Number, data.Version);
    }
    internal Task<object> RecordPrint(int id, MaterialVoucherCommand input, CancellationToken ct) => With("Oku", s => s.RecordPrint(id, input, ct), ct, true);
    /// <summary>
    /// Needs read access to the voucher and, through the accounting service, "Cikar" access on
    /// accounting; the accounting rules check is passed to the store as a delegate.
    /// </summary>
    internal async Task<object> Unpost(int id, MaterialVoucherCommand input, CancellationToken ct)
    {
        var source = await Access("Oku", ct); Verify();
        var accountingContext = await _accounting.CustomerSourceAccess("Cikar", ct);
        using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await new MaterialVoucherStore(connection, source.context, _settings.CommandTimeoutSeconds, source.settings).Unpost(id, input, accountingContext, _accountingSource.Verify, ct);
    }
    internal async Task<object> PostAccounting(int id, MaterialVoucherCommand input, CancellationToken ct, bool batch = false)
    {
        // Posting needs read access to the voucher and "Ekle" access on accounting; batch is
        // passed unchanged to the store.
        var source = await Access("Oku", ct); Verify();
        var accountingContext = await _accounting.CustomerSourceAccess("Ekle", ct);
        using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await new MaterialVoucherStore(connection, source.context, _settings.CommandTimeoutSeconds, source.settings).PostAccounting(id, input, accountingContext, ct, batch);
    }
    /// <summary>
    /// Uses the .repx file in a Dizayn folder next to the configured executable path when that file
    /// exists, and the built-in "XtraReportFatura" template otherwise; either result is validated.
    /// </summary>
    private async Task<byte[]> InitialLayout(CancellationToken ct)
    {
        var oldPath = _config["Erp:LegacyExecutablePath"] ?? @"D:\Belgeler\Visual Studio 2017\Projects\Allevik Erp\Allevik Erp\bin\Debug\Allevik Erp.exe";
        var path = Path.Combine(Path.GetDirectoryName(oldPath)!, "Dizayn", "MalzemeFisi.repx");
        return ReportLayoutService.ValidateLayout(File.Exists(path)
            ? await _renderer.NormalizeLayout(await File.ReadAllBytesAsync(path, ct), ct) : await _renderer.Template("XtraReportFatura", ct));
    }
    internal async Task<object> OpenDesigner(int id, WebReportDesignerHost host, CancellationToken ct)
    {
        var access = await Access("Oku", ct); Verify();
        using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var data = await new MaterialVoucherStore(connection, access.context, _settings.CommandTimeoutSeconds, access.settings).Report(id, _reportData, _config, ct);
        var layouts = _layouts;
        // The initial layout is always built here and passed as the fallback for a missing stored
        // layout.
        var layout = await layouts.DocumentLayout(1, 20, "Malzeme Fişi", await InitialLayout(ct), ct);
        // The scope has the form "material-voucher:<id>:<version>", which DesignerScope splits on
        // ':' and checks against the current voucher.
        var session = await host.Create(access.context.UserId, access.context.CompanyId, access.context.Company, "layout", Convert.ToHexString((byte[])layout!["revision"]!), (byte[])layout["layout"]!, null, ct,
            Convert.ToInt32(layout["id"]), data.Snapshot, null, DesignScope + id + ":" + data.Version);
        return new { id = session.Id, url = "/api/report-designer/" + session.Id + "/Default.aspx", expiresAt = session.ExpiresAt };
    }
    /// <summary>
    /// Reopens a designer session only for the same user, company and company code, a layout
    /// session with a positive layout id, and a scope of exactly three parts with a positive
    /// document id; hidden prices deny access.
    /// </summary>
    internal async Task<WebReportDesignSession> DesignerScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var access = await Access("Oku", ct); Verify();
        var session = host.Session(id); var parts = (session.ReportScope ?? "").Split(':');
        if (session.Kind != "layout" || session.LayoutId <= 0 || session.UserId != access.context.UserId || session.CompanyId != access.context.CompanyId ||
            session.Company != access.context.Company || parts.Length != 3 || parts[0] != "material-voucher" || !int.TryParse(parts[1], out var document) ||
            document <= 0 || MaterialVoucherStore.B(access.settings, "HidePrices")) throw new ErpAccessDeniedException();
        using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var current = await new MaterialVoucherStore(connection, access.context, _settings.CommandTimeoutSeconds, access.settings).Snapshot(document, null, ct);
        // A voucher whose version has changed since the designer opened gives 409, so a design
        // cannot be based on stale data.
        if (current.Version != parts[2]) throw new CardRuleException("Fiş veya bağlı kayıtları değişmiş. Tasarımcıyı güncel fişten yeniden açın.", 409);
        var layout = await _layouts.Read(session.LayoutId, ct);
        // The layout must belong to module 1, type 20, the same pair used when opening the
        // designer.
        if (Convert.ToInt32(layout["module"]) != 1 || Convert.ToInt32(layout["type"]) != 20) throw new ErpAccessDeniedException(); return session;
    }
    /// <summary>
    /// Checks the price history rules file; it is called before any access check in the three
    /// history methods.
    /// </summary>
    private void VerifyPriceHistory() => new MaterialRelatedSourceRules(Path.Combine(_environment.ContentRootPath, "Configuration"))
        .Verify("material-price-history.json", 4, "ERP fiyat geçmişi kaynakları değişmiş; kaynak eşlemesi ve testleri güncellenmelidir.");
    internal async Task<object> PriceHistory(string kind, MaterialMovementRequest request, CancellationToken ct)
    {
        VerifyPriceHistory(); var types = MaterialPriceHistory.Types(kind);
        // Allowed ranges: customer id at least 0, material id positive, page from 1, page size
        // from 1 to 100, and search up to 100 characters.
        if (request.CustomerId < 0 || request.MaterialId <= 0 || request.Page < 1 || request.PageSize is < 1 or > 100 || request.Search?.Length > 100)
            throw new ArgumentException("Fiyat geçmişi sorgusu geçersiz.");
        var access = await Access("Oku", ct);
        // Price history is denied outright when prices are hidden, even though the permission is
        // only "Oku".
        if (MaterialVoucherStore.B(access.settings, "HidePrices")) throw new ErpAccessDeniedException();
        using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var material = await new MaterialVoucherStore(connection, access.context, _settings.CommandTimeoutSeconds, access.settings).Material(request.MaterialId, null, ct);
        var catalog = new MaterialMovementCatalog(_environment);
        // Visibility is forced to "all" whatever the request asked for, and the voucher types come
        // from the kind.
        var result = await new SqlMaterialMovementReader(_settings, catalog).Read(connection, access.context.Company, access.context.Access, false, false,
            request with { Visibility = "all" }, material, ct, hiddenDocumentFilter: false, types);
        return new
        {
            result, isAdmin = access.context.Admin,
            colorRows = MaterialVoucherStore.B(access.settings, "ColorRows")
        };
    }
    internal Task<object> ChooseHistory(MaterialVoucherHistorySelection input, CancellationToken ct)
    {
        VerifyPriceHistory();
        return With("Oku", store => store.ChooseHistory(input, ct), ct);
    }
    /// <summary>
    /// With no input this returns a preview; with input it applies the consignment change through
    /// the administration store.
    /// </summary>
    internal async Task<object> HistoryConsignment(string kind, int id, MaterialConsignmentCommand? input, CancellationToken ct)
    {
        VerifyPriceHistory(); var types = MaterialPriceHistory.Types(kind);
        var access = await Access("Oku", ct);
        using var connection = _menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var context = access.context;
        var store = new MaterialMovementAdministrationStore(connection, new(context.Company, context.CompanyId, context.UserId,
            context.UserName, context.Admin, context.Access), _settings.CommandTimeoutSeconds);
        return input is null ? await store.Preview(id, types, ct) : await store.Apply(id, types, input, ct);
    }
    /// <summary>
    /// Runs on the caller's connection and transaction, so the caller owns commit and rollback; the
    /// voucher is saved as type 22.
    /// </summary>
    internal async Task<object> ServiceIssue(SqlConnection c, SqlTransaction tx, ServiceMaintenanceIssue input, InvoiceLineInput[] source, string description, CancellationToken ct)
    {
        var access = await Access("Ekle", ct);
        var context = access.context;
        var settings = access.settings;
        var date = input.Date ?? DateTime.Today;
        var department = input.Department;
        // A department and a positive exit warehouse are required before numbering is read.
        if (string.IsNullOrEmpty(department)) throw new ArgumentException("Bölüm seçin.");
        if (input.WarehouseId <= 0) throw new ArgumentException("Çıkış ambarı seçin.");
        var numbers = await ErpNumbering.Read(c, tx, new ErpNumberScope(context.Company, context.UserId, department, 1, 22), ct, true);
        // With no number given, the first "standard" template is used. With a number, only a
        // standard template whose preview equals it is kept; otherwise number stays null.
        var number = string.IsNullOrEmpty(input.Number) ? numbers.FirstOrDefault(n => n.Mode == "standard") :
            numbers.FirstOrDefault(n => n.Mode == "standard" && n.Preview == input.Number);
        // With no number given, the template preview becomes the number, and no standard template
        // means an error. A given number is used as typed; when no template matched it, the mode
        // below becomes "manual" with id 0.
        var number2 = string.IsNullOrEmpty(input.Number) ? number?.Preview ?? throw new ArgumentException("Malzeme çıkış fişi numarası girin veya standart şablon tanımlayın.") : input.Number;
        var lines = new List<MaterialVoucherLine>();
        foreach (var item in source)
        {
            // A material not found for this company is treated as access denied.
            var m = (await SqlRowReader.Read(c, tx, "SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND MalzemeId=@id", _settings.CommandTimeoutSeconds, ct,
                ("@company", context.Company), ("@id", item.MaterialId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Each line uses the unit with sequence 1; Single throws if the material has none or
            // more than one.
            var unit = InvoiceUnits.Read(m).Single(u => u.Sequence == 1);
            // Each line is priced from a "purchases" quote at the voucher date and the unit's
            // factor.
            var price = await new ErpPricingService(c, context.Company, _settings.CommandTimeoutSeconds, tx).Quote(m, null, settings, "purchases", date, unit.Factor, 8, ct);
            lines.Add(new(0, item.MaterialId, item.Quantity, 1, price.Price, unit.Sequence, 1, 0, "local", "", item.Extra?.ProjectId ?? 0, 0, 0, 0, item.Lot?.LotId ?? 0, "", null, "", null, "",
                item.SerialIds, null, 0, "", unit.Factor));
        }
        // The working date is passed only when it is enabled; the save callback does nothing.
        var result = await new MaterialVoucherStore(c, context, _settings.CommandTimeoutSeconds, access.settings, _workingDate is null ? null : (await _workingDate.Read(ct) is { Enabled: true } wd ? wd.Date : null)).SaveLinked(
            new(0, 22, "", context.Scope, number2, date, department, input.WarehouseId, 0, 0, false, "", "", description, "", 0, 0, 0, false, 0, false, 0, 0, false,
                number?.Mode ?? "manual", number?.Id ?? 0, [.. lines], input.StockWarningConfirmed), tx, _ => Task.CompletedTask, ct);
        // Access is checked again after the save, and the result is returned only if that check
        // passes.
        await Access("Ekle", ct);
        return result;
    }
}
