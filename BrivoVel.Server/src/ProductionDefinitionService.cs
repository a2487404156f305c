/*
 * Serves the HTTP endpoints for generic production definitions, operation definitions and
 * quality-control records. Each handler demands read permission first and then the specific add,
 * edit or delete right. Only after those checks does it open a company database connection and
 * hand the work to a store built for that connection. In demo mode only reads pass the permission
 * check, and data calls either return empty lists or throw. Price-related fields are hidden from
 * responses and rejected on writes unless CanPrices allows them. Generic batch save and delete
 * compare the client's scope string with the current one, so a switched user or company is refused
 * with 409.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed class ProductionDefinitionService
{
    /// <summary>
    /// Fixed definition for the operations endpoints, built directly rather than through
    /// ProductionDefinitions.Mode. Its Program value is what the permission checks in Allowed send
    /// to CustomerPermission.
    /// </summary>
    private static readonly ProductionDefinition OperationMode = new(
        "operation-definitions", "5-1-8", "FormOperasyonTanimlari", "Operasyon Tanımları",
        "UretimOperasyonlari", "No", OperationDefinitions.Fields);
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration config;

    public ProductionDefinitionService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.config = config;
    }

    /// <summary>
    /// True when the ERP database is not configured, or when Platform:ForceDemo is set even though
    /// it is. For example, configured settings plus ForceDemo=true still give demo behaviour.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Identifies the session as user id, company id and company number. For example, user 7,
    /// company 3 and number "01" give "7:3:01". The non-null assertions assume the menu has loaded
    /// an active user and company.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}";

    /// <summary>
    /// In demo only "Oku" (read) is granted, and the menu is never loaded. Otherwise the menu is
    /// reloaded on every call, and a user who cannot use the company gets an exception rather than
    /// false. Only after that is the per-operation permission for the mode's program checked.
    /// </summary>
    private async Task<bool> Allowed(ProductionDefinition mode, string op, CancellationToken ct)
    {
        if (Demo) return op == "Oku";
        await menu.YukleAsync(ct);
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici!, menu.SirketNo!, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(menu.AktifKullanici!, op, ct, mode.Program);
    }

    /// <summary>
    /// Turns a false result from Allowed into ErpAccessDeniedException. Handlers can chain checks,
    /// and the first failing right stops the request.
    /// </summary>
    private async Task Demand(ProductionDefinition mode, string op, CancellationToken ct)
    {
        if (!await Allowed(mode, op, ct)) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Admins and demo sessions always see prices. Any other user's row is read from the system
    /// database, and Single throws if that id matches no row or more than one. Only a literal true
    /// in the column hides prices; false, null or DBNull all allow them.
    /// </summary>
    private async Task<bool> CanPrices(CancellationToken ct)
    {
        if (Demo || menu.AktifKullanici!.Admin) return true;
        await using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT * FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici!.Id));
        var row = rows.Single();
        return row.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true;
    }

    /// <summary>
    /// The three column keys treated as financial for generic definitions. The operations endpoints
    /// use OperationDefinitions.Financial instead.
    /// </summary>
    private static bool Financial(string key) => key is "DkBasiMaliyet" or "DkBasiMaliyetHazirlik" or "KiloIscilik";

    /// <summary>
    /// Builds a new store for the given open connection, carrying company number, user id, display
    /// name and scope so the store can attribute and scope its work.
    /// </summary>
    private ProductionDefinitionStore Store(SqlConnection c) => new(c, new(menu.SirketNo!, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, Scope), settings.CommandTimeoutSeconds);

    /// <summary>
    /// Resolves the mode, requires read, then reports the create, update and delete rights so the
    /// client can enable its buttons. In demo those rights come out false, because Allowed grants
    /// only "Oku".
    /// </summary>
    internal async Task<object> List(string kind, CancellationToken ct)
    {
        var mode = ProductionDefinitions.Mode(kind);
        await Demand(mode, "Oku", ct);
        var permissions = new
        {
            create = await Allowed(mode, "Ekle", ct),
            update = await Allowed(mode, "Duzenle", ct),
            delete = await Allowed(mode, "Cikar", ct)
        };
        if (Demo) return new
        {
            mode,
            scope = "demo",
            demo = true,
            permissions,
            items = Array.Empty<object>(),
            lookups = new
            {
                machines = Array.Empty<object>(),
                stations = Array.Empty<object>()
            }
        };
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var prices = await CanPrices(ct);
        var rows = await Store(connection).List(mode, ct);
        // Strips financial keys from each row before returning it. ToArray snapshots the matching
        // keys first, so Remove does not change the dictionary while its keys are being
        // enumerated.
        if (!prices)
            foreach (var row in rows)
                foreach (var key in row.Keys.Where(Financial).ToArray()) row.Remove(key);
        // The with expression yields a copy of the mode whose field list omits the financial
        // columns, so the client receives no column definitions for values it was not sent.
        var duzenli = prices
            ? mode
            : mode with { Fields = mode.Fields.Where(f => !Financial(f.Field)).ToArray() };
        // Lookups are loaded only for the machines and stations kinds and are null for every other
        // kind.
        return new
        {
            mode = duzenli,
            scope = Scope,
            demo = false,
            permissions,
            items = rows,
            lookups = kind is "machines" or "stations" ? await Store(connection).Lookups(ct) : null
        };
    }

    /// <summary>
    /// Checks run in this order: read right, item validation, price check, then add and edit
    /// rights. For example, items with Ids [0, 12] demand both "Ekle" and "Duzenle". The scope
    /// check comes last, after the permission checks.
    /// </summary>
    internal async Task<object> Save(string kind, SectoralDefinitionBatch input, CancellationToken ct)
    {
        var mode = ProductionDefinitions.Mode(kind);
        await Demand(mode, "Oku", ct);
        if (input.Items == null || input.Items.Any(i => i == null)) throw new ArgumentException("Tanım kayıt listesi geçersiz.");
        // Financial keys in the submitted values are rejected outright rather than silently
        // dropped. A user without price rights cannot alter those columns through a batch.
        if (!await CanPrices(ct) && input.Items.Any(i => i.Values != null && i.Values.Keys.Any(Financial))) throw new ErpAccessDeniedException();
        if (input.Items.Any(i => i.Id == 0)) await Demand(mode, "Ekle", ct);
        if (input.Items.Any(i => i.Id > 0)) await Demand(mode, "Duzenle", ct);
        // The demo case and a stale scope both end with 409, telling the client to reopen the
        // screen. Demo is tested first, so Scope is never evaluated when no session data is
        // loaded.
        if (Demo || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409, null);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { ids = await Store(connection).Save(mode, input, ct) };
    }

    /// <summary>
    /// Needs both read and delete rights, then applies the same demo and stale-scope 409 rule as
    /// Save before the store deletes.
    /// </summary>
    internal async Task<object> Delete(string kind, SectoralDefinitionDelete input, CancellationToken ct)
    {
        var mode = ProductionDefinitions.Mode(kind);
        await Demand(mode, "Oku", ct);
        await Demand(mode, "Cikar", ct);
        if (Demo || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409, null);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await Store(connection).Delete(mode, input, ct);
    }

    /// <summary>
    /// The machine image is guarded by the machines definition's read right, and demo sessions are
    /// denied because there is no database. The store returns the bytes and content type that are
    /// wrapped as a file result.
    /// </summary>
    internal async Task<object> Image(int id, CancellationToken ct)
    {
        await Demand(ProductionDefinitions.Mode("machines"), "Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var (bytes, type) = await Store(connection).Image(id, ct);
        return Results.File(bytes, type);
    }

    /// <summary>
    /// Registers the quality, operation and generic definition routes. Each handler receives this
    /// service from dependency injection and runs its work through ProductionResults.Run.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        MapOperations(app);
        MapQuality(app);
        app.MapGet("/api/production/definitions/{kind}", (string kind, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.List(kind, ct)));
        app.MapPost("/api/production/definitions/{kind}/batch", (string kind, SectoralDefinitionBatch input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.Save(kind, input, ct)));
        app.MapPost("/api/production/definitions/{kind}/delete", (string kind, SectoralDefinitionDelete input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.Delete(kind, input, ct)));
        app.MapGet("/api/production/machines/{id:int}/image", (int id, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.Image(id, ct)));
    }

    /// <summary>
    /// Like Store, but it also passes the menu's department number, using an empty string when that
    /// number is null.
    /// </summary>
    private OperationDefinitionStore OperationStore(SqlConnection connection)
        => new(connection, new(menu.SirketNo!, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, Scope), settings.CommandTimeoutSeconds, menu.BolumNo ?? "");

    /// <summary>
    /// Colored rows are on by default. They are off only when the user's row exists and the column
    /// is exactly false, so a missing row or DBNull gives true. SingleOrDefault still throws if the
    /// id matches more than one row.
    /// </summary>
    private async Task<bool> OperationColoredRows(CancellationToken ct)
    {
        if (Demo) return true;
        await using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT RenkliSatirUygulansin FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici!.Id));
        var value = rows.SingleOrDefault()?.GetValueOrDefault("RenkliSatirUygulansin");
        return value is not bool applied || applied;
    }

    /// <summary>
    /// In demo the item list stays empty and the scope is reported as "demo". Price rights are
    /// passed to the store listing and also used to filter the field definitions sent to the
    /// client.
    /// </summary>
    private async Task<object> Operations(CancellationToken ct)
    {
        await Demand(OperationMode, "Oku", ct);
        var prices = await CanPrices(ct);
        var permissions = new
        {
            create = await Allowed(OperationMode, "Ekle", ct),
            update = await Allowed(OperationMode, "Duzenle", ct),
            delete = await Allowed(OperationMode, "Cikar", ct)
        };
        List<Dictionary<string, object?>> items = [];
        if (!Demo)
        {
            await using var connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            items = await OperationStore(connection).List(prices, ct);
        }
        return new
        {
            scope = Demo ? "demo" : Scope,
            demo = Demo,
            permissions,
            pricesAllowed = prices,
            coloredRows = await OperationColoredRows(ct),
            items,
            fields = OperationDefinitions.Fields.Where(f => prices || !OperationDefinitions.Financial(f.Field)),
            types = OperationDefinitions.Types,
            distributions = OperationDefinitions.Distributions
        };
    }

    /// <summary>
    /// Id 0 opens a blank record, which additionally requires the add right. Price rights are
    /// passed on so the store can include or leave out financial values.
    /// </summary>
    private async Task<object> OperationOpen(int id, CancellationToken ct)
    {
        await Demand(OperationMode, "Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        if (id == 0) await Demand(OperationMode, "Ekle", ct);
        var prices = await CanPrices(ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await OperationStore(connection).Open(id, prices, ct);
    }

    /// <summary>
    /// Returns machines matching the search text. The route turns a missing query value into an
    /// empty string before this is called.
    /// </summary>
    private async Task<object> OperationMachines(string search, CancellationToken ct)
    {
        await Demand(OperationMode, "Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await OperationStore(connection).Machines(search, ct);
    }

    /// <summary>
    /// Id 0 means a new operation and needs "Ekle"; any other id needs "Duzenle". The store
    /// receives the price flag along with the input.
    /// </summary>
    private async Task<object> OperationSave(OperationWrite input, CancellationToken ct)
    {
        await Demand(OperationMode, "Oku", ct);
        await Demand(OperationMode, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        if (Demo) throw new ErpAccessDeniedException();
        var prices = await CanPrices(ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { id = await OperationStore(connection).Save(input, prices, ct) };
    }

    /// <summary>
    /// Changing an operation's machine assignment counts as an edit, so "Duzenle" is required on
    /// top of read.
    /// </summary>
    private async Task<object> OperationMachine(OperationMachineCommand input, CancellationToken ct)
    {
        await Demand(OperationMode, "Oku", ct);
        await Demand(OperationMode, "Duzenle", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { id = await OperationStore(connection).Machine(input, ct) };
    }

    /// <summary>
    /// Needs read and delete rights, then returns a fixed success object because the store's delete
    /// yields no value here.
    /// </summary>
    private async Task<object> OperationDelete(SectoralDefinitionDelete input, CancellationToken ct)
    {
        await Demand(OperationMode, "Oku", ct);
        await Demand(OperationMode, "Cikar", ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await OperationStore(connection).Delete(input, ct);
        return new { ok = true };
    }

    /// <summary>
    /// The GET "machines" route does not collide with "{id:int}", because the int constraint stops
    /// the text "machines" from matching the id segment.
    /// </summary>
    private static void MapOperations(WebApplication app)
    {
        app.MapGet("/api/production/operations", (ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.Operations(ct)));
        app.MapGet("/api/production/operations/{id:int}", (int id, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.OperationOpen(id, ct)));
        app.MapGet("/api/production/operations/machines", (string? search, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.OperationMachines(search ?? "", ct)));
        app.MapPost("/api/production/operations/save", (OperationWrite input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.OperationSave(input, ct)));
        app.MapPost("/api/production/operations/machines", (OperationMachineCommand input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.OperationMachine(input, ct)));
        app.MapPost("/api/production/operations/delete", (SectoralDefinitionDelete input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.OperationDelete(input, ct)));
    }

    /// <summary>
    /// Shared path for every quality endpoint. It checks read, plus the extra right when op is not
    /// "Oku", and refuses demo with 409. It holds the company and system connections open while the
    /// action runs, and passes in the customer access list for the mode's program. The 16-character
    /// document number flag is true only when the company row holds a literal true, and Single
    /// throws if that row is missing.
    /// </summary>
    private async Task<object> QualityWith(string kind, string op, Func<QualityControlStore, Task<object>> action, CancellationToken ct)
    {
        var mode = QualityControl.Mode(kind);
        await Demand(mode, "Oku", ct);
        if (op != "Oku") await Demand(mode, op, ct);
        if (Demo) throw new CardRuleException("Örnek ortamda kalite kontrol kaydı bulunmuyor; kayıt kapalıdır.", 409, null);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici!, menu.SirketNo!, ct, mode.Program);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var edit = await SqlRowReader.Read(system, null,
            "SELECT TumBelgelerdeNo16KarekterIleSinirla FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id));
        return await action(new(connection, new(menu.SirketNo!, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, Scope), access, settings.CommandTimeoutSeconds, edit.Single().GetValueOrDefault("TumBelgelerdeNo16KarekterIleSinirla") is true));
    }

    /// <summary>
    /// Only criteria can be created or edited, while criteria and orders can be deleted. The
    /// &amp;&amp; short-circuits, so Allowed is awaited only for matching kinds. In demo the items
    /// are left empty rather than calling QualityWith, which would throw 409.
    /// </summary>
    private async Task<object> QualityList(string kind, CancellationToken ct)
    {
        var mode = QualityControl.Mode(kind);
        await Demand(mode, "Oku", ct);
        return new
        {
            mode,
            permissions = new
            {
                create = kind is "criteria" && await Allowed(mode, "Ekle", ct),
                update = kind is "criteria" && await Allowed(mode, "Duzenle", ct),
                delete = kind is "criteria" or "orders" && await Allowed(mode, "Cikar", ct),
                linkedDelete = kind == "orders" && !Demo
            },
            scope = Demo ? "demo" : Scope,
            demo = Demo,
            items = Demo ? Array.Empty<object>() : await QualityWith(kind, "Oku", x => x.List(kind, ct), ct),
            header = QualityControl.Header,
            lines = QualityControl.Lines,
            types = QualityControl.Types
        };
    }

    private static void MapQuality(WebApplication app)
    {
        app.MapGet("/api/production/quality/{kind}", (string kind, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.QualityList(kind, ct)));
        // Opening a new criterion (id 0) or copying one (copy=true) needs the add right; every
        // other open needs only read.
        app.MapGet("/api/production/quality/{kind}/{id:int}", (string kind, int id, bool? copy, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.QualityWith(kind, kind == "criteria" && (id == 0 || copy == true) ? "Ekle" : "Oku", x => x.Open(kind, id, copy == true, ct), ct)));
        // Saving is accepted only for criteria. Any other kind throws ArgumentException when the
        // delegate runs inside ProductionResults.Run.
        app.MapPost("/api/production/quality/{kind}/save", (string kind, QualityCriterionWrite input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => kind == "criteria" ? s.QualityWith(kind, input.Id == 0 ? "Ekle" : "Duzenle", x => x.Save(input, ct), ct) : throw new ArgumentException("Kriter modu geçersiz.")));
        app.MapPost("/api/production/quality/{kind}/delete", (string kind, SectoralDefinitionDelete input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => s.QualityWith(kind, "Cikar", x => x.Delete(kind, input, ct), ct)));
        // Completing a record is accepted only for orders, needs the edit right, and the store
        // receives both the route id and the body.
        app.MapPost("/api/production/quality/{kind}/{id:int}/complete", (string kind, int id, ProductionSerialQualityWrite input, ProductionDefinitionService s, CancellationToken ct)
            => ProductionResults.Run(() => kind == "orders" ? s.QualityWith(kind, "Duzenle", x => x.Complete(id, input, ct), ct) : throw new ArgumentException("Emir modu geçersiz.")));
    }
}
