/*
 * Exposes work-order operations as HTTP endpoints and checks the active user's company access and
 * customer permission before passing work to a WorkOrderStore. Routes call With or Definition
 * through ProductionResults.Run. These demand read permission, then the specific operation's
 * permission, then open a company connection and build a store whose context comes from the system
 * database's user and company rows. In demo mode only reads are granted: Definition returns an
 * empty shell and store operations are refused. Print and Movements run extra checks and then
 * delegate through With.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WorkOrderService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>
    /// Program code sent with every permission and customer query except Movements, which uses its
    /// own code.
    /// </summary>
    const string Program = "5-2-1";
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins user id, company id and company number with colons, so user 4, company 2 and number
    /// "01" give "4:2:01".
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
    async Task<bool> Permission(string operation, CancellationToken ct)
    {
        // In demo mode Ekle, Duzenle and Cikar always report false.
        if (Demo) return operation == "Oku";
        // The menu is loaded first so the active user and company number are current. Because of
        // &&, the customer-permission query is skipped when company access fails.
        await menu.YukleAsync(ct); return await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct) && await identities.CustomerPermission(menu.AktifKullanici, operation, ct, Program);
    }
    async Task Demand(string operation, CancellationToken ct) { if (!await Permission(operation, ct)) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// The user and company rows are read on a separate system connection that is disposed on
    /// return, while the store keeps the caller's company connection.
    /// </summary>
    async Task<WorkOrderStore> Store(SqlConnection c, CancellationToken ct)
    {
        await using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // Single throws when the row is missing or duplicated, so a vanished user or company fails
        // the request.
        var user = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id))).Single();
        var policy = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        // The company row's SirketKodu is replaced by the menu's company number. The cost and
        // confidential-document flags are true for admins, or when the user column holds boolean
        // true; null or non-bool values count as false.
        policy["SirketKodu"] = menu.SirketNo; var context = new WorkOrderContext(menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.UserName, menu.AktifKullanici.DisplayName, Scope, await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program), menu.AktifKullanici.Admin || user.GetValueOrDefault("UretimMaliyetGorebilir") is true, menu.AktifKullanici.Admin || user.GetValueOrDefault("GizliBelgeKullanimi") is true, policy);
        return new WorkOrderStore(c, context, settings.CommandTimeoutSeconds);
    }
    async Task<object> With(string operation, Func<WorkOrderStore, Task<object>> action, CancellationToken ct)
    {
        // A non-read operation needs both Oku and its own right, so a user with Duzenle but no Oku
        // is denied.
        await Demand("Oku", ct); if (operation != "Oku") await Demand(operation, ct);
        // Permissions are checked before this line, so in demo mode writes fail with access denied
        // and only reads reach this 409.
        if (Demo) throw new CardRuleException("Örnek ortamda iş emri kaydı bulunmuyor; kayıt kapalıdır.", 409, null);
        // The store is only valid inside action; the connection is disposed when it returns.
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await action(await Store(c, ct));
    }
    internal async Task<object> Definition(CancellationToken ct)
    {
        // Each Permission call reloads the menu and queries again, so four checks run per request.
        await Demand("Oku", ct); var add = await Permission("Ekle", ct); var edit = await Permission("Duzenle", ct); var delete = await Permission("Cikar", ct);
        var permissions = new { Add = add, Edit = edit, Delete = delete }; var schema = new { Header = WorkOrderRules.Header, Lines = WorkOrderRules.Lines, Quality = WorkOrderRules.Quality };
        if (Demo) return new { Demo = true, Scope = "demo", CanPrices = false, Permissions = permissions, Schema = schema, Records = Array.Empty<object>(), Options = new { UnitTypes = Array.Empty<object>(), Statuses = Array.Empty<object>(), Types = Array.Empty<object>() } };
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct);
        return new { Demo = false, Scope, store.CanPrices, Permissions = permissions, Schema = schema, Records = await store.List(ct), Options = await store.Options(ct) };
    }
    internal Task<object> Open(int id, CancellationToken ct) => With("Oku", s => s.Open(id, ct), ct);
    /// <summary>
    /// Id above zero means an existing record and needs Duzenle; zero or negative means a new
    /// record and needs Ekle.
    /// </summary>
    internal Task<object> Save(WorkOrderWrite input, CancellationToken ct) => With(input.Id > 0 ? "Duzenle" : "Ekle", s => s.Save(input, ct), ct);
    internal Task<object> Calculate(WorkOrderWrite input, bool scale, bool refresh, CancellationToken ct) => With("Oku", s => s.Calculate(input, scale, refresh, ct), ct);
    internal Task<object> LoadRecipe(WorkOrderWrite input, CancellationToken ct) => With("Oku", s => s.LoadRecipe(input, ct), ct);
    /// <summary>
    /// Only the action "delete" needs Cikar; every other action string needs Duzenle.
    /// </summary>
    internal Task<object> Command(WorkOrderCommand input, CancellationToken ct) => With(input.Action == "delete" ? "Cikar" : "Duzenle", s => s.Command(input, ct), ct);
    internal Task<object> Prices(WorkOrderWrite input, string mode, int index, CancellationToken ct) => With(input.Id > 0 ? "Duzenle" : "Ekle", s => s.Prices(input, mode, index, ct), ct);
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/production/work-orders", (WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.Definition(ct)));
        app.MapGet("/api/production/work-orders/{id:int}", (int id, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.Open(id, ct)));
        // Routes without a service wrapper call With directly; a missing search or department
        // becomes an empty string.
        app.MapGet("/api/production/work-orders/lookup/{kind}", (string kind, string? search, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Lookup(kind, search ?? "", ct), ct)));
        app.MapGet("/api/production/work-orders/numbers", (string? department, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Numbers(department ?? "", ct), ct)));
        app.MapGet("/api/production/work-orders/recipes", (int product, bool common, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Recipes(product, common, ct), ct)));
        app.MapPost("/api/production/work-orders/recipe", (WorkOrderWrite input, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.LoadRecipe(input, ct)));
        // Missing scale or refresh query values are treated as false.
        app.MapPost("/api/production/work-orders/calculate", (WorkOrderWrite input, bool? scale, bool? refresh, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.Calculate(input, scale == true, refresh == true, ct)));
        app.MapPost("/api/production/work-orders/prices", (WorkOrderWrite input, string mode, int index, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.Prices(input, mode, index, ct)));
        app.MapPost("/api/production/work-orders/save", (WorkOrderWrite input, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.Save(input, ct)));
        app.MapPost("/api/production/work-orders/command", (WorkOrderCommand input, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.Command(input, ct)));
        MapRelated(app);
    }
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        // Accepts only module 9 with type 6 or 13, a positive document id, no customer, cash,
        // material, department or project filters, Visibility "all" and no ProductionKind. Type 13
        // also requires WorkOrderQuantity. Any mismatch throws ArgumentException.
        if (input.Module != 9 || input.Type is not (6 or 13) || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Visibility != "all" || input.ProductionKind is not null || input.Type == 13 && input.WorkOrderQuantity is null) throw new ArgumentException("İş emri baskı filtreleri geçersiz.");
        // The quantity is passed only for type 13, and the result is cast to a snapshot.
        return (ReportDataSnapshot)await With("Oku", async s => await s.Print(input.DocumentId, input.Type == 13 ? input.WorkOrderQuantity : null, ct), ct);
    }
    async Task<object> Movements(int id, CancellationToken ct)
    {
        // The customer list is taken under program "5-2-2", not Program. Oku is checked here and
        // again inside With.
        await Demand("Oku", ct); await menu.YukleAsync(ct); var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "5-2-2");
        return await With("Oku", s => s.ProductionMovements(id, access, ct), ct);
    }
    static void MapRelated(WebApplication app)
    {
        app.MapGet("/api/production/work-orders/{id:int}/movements", (int id, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.Movements(id, ct)));
        app.MapGet("/api/production/work-orders/barcode", (string value, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Barcode(value, ct), ct)));
        app.MapGet("/api/production/work-orders/history", (int material, bool sales, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.History(material, sales, ct), ct)));
        // The listing route passes file 0 and image false, while the {file} route below passes the
        // real id and image flag.
        app.MapGet("/api/production/work-orders/stage-files", (int recipe, int product, int selection, bool common, int stage, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Files(recipe, product, selection, common, stage, 0, false, ct), ct)));
        app.MapGet("/api/production/work-orders/stage-files/{file:int}", (int file, int recipe, int product, int selection, bool common, int stage, bool image, WorkOrderService s, CancellationToken ct) => ProductionResults.Run(() => s.With("Oku", x => x.Files(recipe, product, selection, common, stage, file, image, ct), ct)));
    }
}
