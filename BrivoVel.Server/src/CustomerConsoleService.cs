/*
 * Serves a per-customer dashboard console over HTTP. Open validates the request and runs Demand,
 * which checks that the active user may see the chosen customer and its financial fields. It then
 * builds a layout from the stored per-user, per-company, per-mode design or from an embedded
 * template, and starts a designer-host session that carries a scope file and the company
 * connection. Save runs inside the host's layout save lock for the session. It repeats the same
 * access check through Scope, merges the draft with the template and stores it against the
 * session's version. Result turns every expected exception type into an HTTP response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

// Cari konsol görünümü: mevcut oturum, şirket ve ERP erişim süzgeci üzerinden açar.
internal sealed class CustomerConsoleService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration,
    Microsoft.Extensions.Logging.ILogger<CustomerConsoleService> logger)
{
    /// <summary>
    /// Title is called with the mode before the mode is put into the resource name. The resource
    /// stream is copied into a byte array so the stream can be disposed on return, and a missing
    /// resource becomes a 503.
    /// </summary>
    private static byte[] Template(string mode)
    {
        CustomerConsoleRules.Title(mode);
        using var stream = typeof(CustomerConsoleService).Assembly
            .GetManifestResourceStream($"Quantum.CustomerConsole.{mode}.xml")
            ?? throw new CardRuleException("Cari dashboard şablonu kurulmamış.", 503);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Builds a new layout store on the given connection for each call, keyed on the active user id
    /// and company id.
    /// </summary>
    private CustomerConsoleLayoutStore Store(SqlConnection connection) => new(connection,
        menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.AktifKullanici.DisplayName, settings.CommandTimeoutSeconds);

    // Şirket veritabanından çekmeden önce seçili cari bu oturuma görünür olmalıdır.
    private async Task<Dictionary<string, object?>> Demand(int id, CancellationToken ct)
    {
        // A zero or negative id reaches Result as an ArgumentException, so the caller gets a 400.
        if (id <= 0) throw new ArgumentException("Konsol için bir cari seçin.");
        // Unconfigured database settings or the Platform:ForceDemo flag stop the request with 409
        // before any database work.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Cari konsolu gerçek şirket bağlantısı gerektirir.", 409);
        // Loads the menu state before AktifKullanici and SirketNo are read below.
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "4-1-1");
        // An access result with more than 500 codes or departments is refused outright, so 501
        // codes ends in a 403.
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new ErpAccessDeniedException();
        if (!menu.AktifKullanici.Admin)
        {
            // The privilege row lives in the system database, so this opens a separate connection
            // from the company one used below.
            await using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var privilege = await SqlRowReader.Read(system, null,
                "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
                ("@id", menu.AktifKullanici.Id));
            // Non-admins pass only when their user row does not set the flag that hides price and
            // amount fields. A missing row or true is refused.
            if (privilege.Count != 1 || privilege[0].GetValueOrDefault("hidden") is true)
                throw new ErpAccessDeniedException();
        }
        // The customer read runs in its own transaction on the company database and is filtered by
        // the access result. The transaction is committed and the row is returned.
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        var customer = await new CustomerInspectionStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds)
            .Customer(id, access, tx, ct);
        await tx.CommitAsync(ct);
        return customer;
    }

    /// <summary>
    /// Demand must pass before any template, layout or session work, so access failures are
    /// reported ahead of runtime checks.
    /// </summary>
    internal async Task<object> Open(int id, CustomerConsoleRequest input, WebReportDesignerHost host, CancellationToken ct)
    {
        CustomerConsoleRules.Validate(input);
        var customer = await Demand(id, ct);
        // The Windows check comes after Demand, so a caller without access gets a 403 and not this
        // 503.
        if (!OperatingSystem.IsWindows()) throw new CardRuleException("Cari dashboard çalışma zamanı Windows/IIS Express gerektirir.", 503);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var saved = await Store(system).Read(input.Mode, ct);
        var template = Template(input.Mode);
        // A saved design is merged with the current template through Presentation, and with no
        // saved content the template is used as it is.
        var source = saved.Content is null ? template : CustomerConsoleRules.Presentation(saved.Content, template);
        // A null customer code becomes an empty string in the layout and in the title.
        var code = Convert.ToString(customer["code"]) ?? "";
        var layout = CustomerConsoleRules.Layout(source, input, id, menu.SirketNo, code);
        var name = CustomerConsoleRules.Title(input.Mode) + " · " + code + " · " + customer["name"];
        // The editable flag picks the design or view kind that Scope and Save check later. The
        // version is written in invariant culture because Save parses it back with long.Parse.
        var session = await host.Create(menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.SirketNo,
            input.Editable ? "dashboard-customer-design" : "dashboard-customer-view", saved.Version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            layout, null, ct, id, reportScope: "customer-console");
        // If the scope file or the dashboard connection cannot be set, the new host session is
        // closed and the exception is rethrown.
        try
        {
            // Save later reads the mode back from this file, so the mode stored in the session
            // cannot be changed by the save request.
            await File.WriteAllBytesAsync(Path.Combine(session.Directory, "dashboard-scope.json"), JsonSerializer.SerializeToUtf8Bytes(new
            {
                name, editable = input.Editable, fixedSource = true, mode = input.Mode,
                save = "/api/customer-consoles/runtime/" + session.Id + "/save",
                customer = code,
                from = input.From.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                to = input.To.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            }), ct);
            await using var connection = menu.SirketBaglantisiOlustur();
            await host.SetDashboardConnection(session, connection.ConnectionString, ct);
        }
        catch { host.Close(session.Id); throw; }
        logger.LogInformation("Web App | Cari konsol {Mode} | Kullanici {UserId} | Sirket {CompanyId} | Cari {CustomerId}",
                input.Mode, session.UserId, session.CompanyId, id);
        return new
        {
            id = session.Id,
            url = "/api/report-designer/" + session.Id + "/Dashboard.aspx",
            name,
            customer,
            editable = input.Editable,
            note = input.Editable ? "Tasarım bu kullanıcı ve şirkette aynı moddaki tüm cariler için uygulanır. Veri kaynağı, SQL ve zorunlu parametreler sabittir." : null
        };
    }

    // Çalışma zamanı oturum penceresi kaydetmeden önce aynı yetki hesabını tekrar çalıştırır.
    internal async Task<WebReportDesignSession> Scope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        // Looks up the runtime session for this id in the host.
        var session = host.Session(id);
        // Only customer-console sessions of the two dashboard kinds pass this check.
        if (session.Kind is not ("dashboard-customer-view" or "dashboard-customer-design") || session.ReportScope != "customer-console")
            throw new ErpAccessDeniedException();
        // Demand runs again on the session's LayoutId, which Open passed as the customer id, so a
        // user who lost access since opening is refused.
        await Demand(session.LayoutId, ct);
        // The session must belong to the current user, company id and company number.
        if (session.UserId != menu.AktifKullanici.Id || session.CompanyId != menu.AktifSirket.Id || session.Company != menu.SirketNo)
            throw new ErpAccessDeniedException();
        return session;
    }

    internal Task<object> Save(Guid id, WebReportDesignerHost host, CancellationToken ct) =>
        host.WithLayoutSaveLock(id, async () =>
        {
            var session = await Scope(id, host, ct);
            // View sessions pass Scope but cannot save.
            if (session.Kind != "dashboard-customer-design") throw new ErpAccessDeniedException();
            using var scope = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "dashboard-scope.json"), ct));
            var mode = scope.RootElement.GetProperty("mode").GetString()!;
            var draft = Path.Combine(session.Directory, "dashboard-draft.xml");
            if (!File.Exists(draft)) throw new CardRuleException("Kaydedilecek tasarım taslağı bulunamadı.", 409);
            // Drafts larger than 5,000,000 bytes are rejected with a 400.
            if (new FileInfo(draft).Length > 5_000_000) throw new ArgumentException("Dashboard boyutu sınırı aşıyor.");
            // The draft is merged with a freshly loaded template for the stored mode before it is
            // saved.
            var bytes = CustomerConsoleRules.Presentation(await File.ReadAllBytesAsync(draft, ct), Template(mode));
            await using var connection = menu.SistemBaglantisiOlustur();
            await connection.OpenAsync(ct);
            // The session's version is passed to the store with the new bytes. The version the
            // store returns is written back to the host, so the next save from this session sends
            // it.
            var saved = await Store(connection).Save(mode, long.Parse(session.Version, System.Globalization.CultureInfo.InvariantCulture), bytes, ct);
            host.UpdateVersion(id, saved.ToString(System.Globalization.CultureInfo.InvariantCulture));
            logger.LogInformation("Web App | Cari konsol dizayn kaydet | Kullanici {UserId} | Sirket {CompanyId} | Mod {Mode}",
                session.UserId, session.CompanyId, mode);
            return (object)new { layout = new { id = session.LayoutId, version = saved } };
        }, ct);

    /// <summary>
    /// Registers the save route by session guid and the open route by customer id, and both go
    /// through Result.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/customer-consoles/runtime/{id:guid}/save", async (Guid id, CustomerConsoleService service,
            WebReportDesignerHost host, CancellationToken ct) => await Result(() => service.Save(id, host, ct)));
        app.MapPost("/api/customer-consoles/{id:int}", async (int id, CustomerConsoleRequest input,
            CustomerConsoleService service, WebReportDesignerHost host, CancellationToken ct)
            => await Result(() => service.Open(id, input, host, ct)));
    }

    /// <summary>
    /// Maps each exception type to a response. SQL error 208, an invalid object name, is reported
    /// as uninstalled layout tables, and any other SqlException becomes a generic 503.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Cari hesap veya mali alan görüntüleme yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(detail: ex.Number == 208 ? "Cari konsol tasarım tabloları kurulmamış. SystemDb için 023-WebCustomerConsoleLayout.sql scriptini uygulayın." : "Cari konsol işlemi tamamlanamadı. Şirket bağlantısını kontrol edin.", statusCode: 503); }
    }
}
