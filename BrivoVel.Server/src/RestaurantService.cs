/*
 * Checks restaurant-screen permissions for the active user and runs each operation against the
 * company database. Each entry point first calls Access, which verifies company and program rights
 * and builds a RestaurantContext, then opens a company connection and passes the work to a
 * RestaurantStore. Save, Delete, Production and Print compare the client's Scope string with the
 * fresh context, so a screen opened under another user, company or department is rejected. Print
 * renders PDFs through ReportOutputService, re-reads the print data to confirm its version held,
 * and enqueues a RetailAgentJob. ValidateJob and Complete later recheck that job's program and
 * scope.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;

namespace BrivoVel.Server;

/// <summary>
/// Her mutasyonda ilgili komut yetkisi tekrar sınanır.
/// </summary>
internal sealed class RestaurantService(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    IConfiguration configuration,
    RetailAgentQueue queue)
{
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is set; a missing
    /// key reads as false, so only the settings then decide.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The program code is resolved from mode before the demo check. "Oku" is always required; any
    /// other operation is checked in addition, so one call can verify read and, for example,
    /// "Cikar" together.
    /// </summary>
    internal async Task<RestaurantContext> Access(string mode, string operation, CancellationToken ct)
    {
        var program = Application.RestaurantRules.Program(mode);
        if (Demo) throw new Application.CardRuleException("Örnek ortamda restoran kayıt/baskı işlemleri kapalıdır.");
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Because && binds tighter than ||, the third clause only asks for the extra permission
        // when operation differs from "Oku".
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, "Oku", ct, program) ||
            operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, program))
            throw new ErpAccessDeniedException();
        // Admins get hidden-document access without a query; other users read the flag from
        // dbo.Kullanicilar over the system connection.
        var hidden = user.Admin;
        if (!hidden)
        {
            using var admin = menu.SistemBaglantisiOlustur();
            await admin.OpenAsync(ct);
            var rows = await SqlRowReader.Read(
                admin, null,
                "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
            // The `is true` test makes a missing row, a null or a non-boolean value count as
            // false; more than one row for the id would make SingleOrDefault throw.
            hidden = rows.SingleOrDefault()?.GetValueOrDefault("GizliBelgeKullanimi") is true;
        }
        // The identity carries user id, company id and company number; RestaurantContext.Scope
        // adds the department to form the session string that clients echo back.
        var scope = new RetailAgentScope(user.Id, menu.AktifSirket.Id, menu.SirketNo);
        return new RestaurantContext(
            scope,
            user.DisplayName,
            user.DefaultDepartmentCode ?? string.Empty,
            await identities.CustomerScopeAsync(user, menu.SirketNo, ct),
            hidden);
    }

    /// <summary>
    /// In demo mode the screen shape is returned with empty rows and all rights off, without
    /// calling Access or opening a connection.
    /// </summary>
    internal async Task<object> Open(string mode, CancellationToken ct)
    {
        var form = Application.RestaurantRules.Form(mode);
        var title = Application.RestaurantRules.Title(mode);
        if (Demo) return new { Screen = new { Form = form, Title = title }, Scope = "demo", Rows = Array.Empty<object>(), Machines = Array.Empty<object>(), Demo = true, Can = new { Add = false, Edit = false, Delete = false, Print = false } };
        var context = await Access(mode, "Oku", ct);
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        // Production mode lists no rows here; its data comes from the Production preview and apply
        // calls.
        var rows = mode == "production"
            ? []
            : await new RestaurantStore(factory, context, settings.CommandTimeoutSeconds).Read(mode, null, ct);
        var machines = queue.Machines(context.Identity);
        // AktifKullanici was checked non-null by Access just above. Print is always reported as
        // allowed here, while Add, Edit and Delete each need their own permission.
        var add = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, Application.RestaurantRules.Program(mode));
        var edit = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, Application.RestaurantRules.Program(mode));
        var delete = await identities.CustomerPermission(menu.AktifKullanici!, "Cikar", ct, Application.RestaurantRules.Program(mode));
        return new { Screen = new { Form = form, Title = title }, Scope = context.Scope, Rows = rows, Machines = machines, Demo = false,
            Can = new { Add = add, Edit = edit, Delete = delete, Print = true } };
    }

    /// <summary>
    /// Rejects a null item list or any null entry before touching permissions.
    /// </summary>
    internal async Task<object> Save(string mode, RestaurantBatch input, CancellationToken ct)
    {
        RestaurantStore.Definition(mode);
        if (input.Items == null || input.Items.Any(i => i == null)) throw new ArgumentException("Tanım kayıtları eksik.");
        var context = await Access(mode, "Oku", ct);
        // Each item with a positive Id needs "Duzenle", otherwise "Ekle"; Distinct keeps one check
        // per action. For example, Ids 0, 5 and 7 give "Ekle" and "Duzenle", so two extra Access
        // calls.
        foreach (var action in input.Items.Select(i => i.Id > 0 ? "Duzenle" : "Ekle").Distinct()) await Access(mode, action, ct);
        // A plain string comparison, so a changed department alone also invalidates the batch.
        if (input.Scope != context.Scope) throw new Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.");
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        var ids = await new RestaurantStore(factory, context, settings.CommandTimeoutSeconds).Save(mode, input, ct);
        return new { Ids = ids };
    }

    internal async Task<object> Delete(string mode, RestaurantDelete input, CancellationToken ct)
    {
        // Asking for "Cikar" also checks "Oku" inside Access.
        var context = await Access(mode, "Cikar", ct);
        if (input.Scope != context.Scope) throw new Application.CardRuleException("Kullanıcı/şirket oturumu değişti.");
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        return await new RestaurantStore(factory, context, settings.CommandTimeoutSeconds).Delete(mode, input, ct);
    }

    internal async Task<object> Production(RestaurantProductionRequest input, bool apply, CancellationToken ct)
    {
        // Preview needs only "Oku"; apply needs "Ekle", and an apply that recalculates also needs
        // "Duzenle".
        var context = await Access("production", apply ? "Ekle" : "Oku", ct);
        if (apply && input.Recalculate) await Access("production", "Duzenle", ct);
        if (input.Scope != context.Scope) throw new Application.CardRuleException("Kullanıcı/şirket oturumu değişti.");
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        return await new RestaurantStore(factory, context, settings.CommandTimeoutSeconds).Production(input, apply, ct);
    }


    internal async Task<Application.ReportDataSnapshot> Snapshot(Application.ReportPrintFilter input, CancellationToken ct)
    {
        // Accepts only module 45, type 1 or 2, a positive document id, no customer or list
        // filters, and visibility "all". Null arrays pass, because `null > 0` is false.
        if (input.Module != 45 || input.Type is not (1 or 2) || input.DocumentId <= 0 ||
            input.CustomerId != 0 || input.CashIds?.Length > 0 || input.MaterialIds?.Length > 0 ||
            input.Departments?.Length > 0 || input.ProjectIds?.Length > 0 || input.Visibility != "all")
            throw new ArgumentException("Tek bir restoran baskı görevi seçin.");
        var context = await Access("jobs", "Oku", ct);
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        var (_, rows, _) = await new RestaurantStore(factory, context, settings.CommandTimeoutSeconds)
            .PrintData(input.DocumentId, input.Type, null, ct);
        // With a printer name set, only rows whose YaziciAdi matches it exactly (case-sensitive)
        // are kept; Print sets the name for type 2 so each PDF holds one printer's lines.
        var data = input.RestaurantPrinter is null ? rows : rows
            .Where(r => RestaurantStore.S(r, "YaziciAdi") == input.RestaurantPrinter).ToList();
        return new Application.ReportDataSnapshot("NewDataSet", "Table1", "XtraReportBosSerbestRapor",
        [
            new Application.ReportDataTable("Table1", RestaurantStore.PrintColumns, data)
        ]);
    }

    /// <summary>
    /// Requires a non-empty RequestId and a layout, and a connected agent machine for this identity
    /// that supports restaurant printing.
    /// </summary>
    internal async Task<object> Print(RestaurantPrintRequest input, ReportOutputService reports, CancellationToken ct)
    {
        var context = await Access("jobs", "Oku", ct);
        if (input.Scope != context.Scope || input.RequestId == Guid.Empty || input.Layout is null)
            throw new Application.CardRuleException("İşlem/oturum kimliği geçersiz.");
        // Machine names match ignoring case; two names that differ only by case would make
        // SingleOrDefault throw.
        var machine = queue.Machines(context.Identity).SingleOrDefault(m => m.Name.Equals(input.Machine, StringComparison.OrdinalIgnoreCase))
            ?? throw new Application.CardRuleException("Kasa bilgisayarındaki yerel servis bağlı değil.");
        if (!machine.RestaurantPrinting) throw new Application.CardRuleException("Restoran baskısı için kasa bilgisayarındaki yerel servisi güncelleyin.");
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        var store = new RestaurantStore(factory, context, settings.CommandTimeoutSeconds);
        // A job id not visible in this user's "jobs" list is treated as access denied rather than
        // as not found.
        var row = (await store.Read("jobs", null, ct))
            .SingleOrDefault(r => RestaurantStore.I(r, "Id") == input.Id) ?? throw new ErpAccessDeniedException();
        // The client must send the version it listed, so a job edited since then is refused.
        if (RestaurantStore.S(row, "version") != input.Version) throw new Application.CardRuleException("Baskı görevi değişmiş. Listeyi yenileyin.");
        if (row.GetValueOrDefault("Basarili") is true) throw new Application.CardRuleException("Bu görev daha önce tamamlanmış.");
        var type = RestaurantStore.I(row, "YazdirilacakBelgeTuru");
        var data = await store.PrintData(input.Id, type, null, ct);
        if (data.Rows.Count == 0) throw new Application.CardRuleException("Yazdırılacak açık adisyon/ürün kalemi bulunamadı.");
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Missing From/To dates default to today; Copies is forced to 1, and RestaurantPrinter is
        // cleared here and set per printer below.
        var filter = input.Layout with { Module = 45, Type = type, DocumentId = input.Id, Copies = 1, RestaurantPrinter = null,
            From = input.Layout.From ?? today, To = input.Layout.To ?? today };

        var files = new List<RetailAgentFile>();
        // Type 1 prints one file to the job's own printer; type 2 yields one file per distinct
        // YaziciAdi among the data rows.
        var printers = type == 1 ? [RestaurantStore.S(row, "YaziciAdi")] : data.Rows.Select(r => RestaurantStore.S(r, "YaziciAdi")).Distinct();
        foreach (var printer in printers)
        {
            // An empty printer name skips the check that the machine has that printer.
            if (printer.Length > 0 && !machine.Printers.Contains(printer, StringComparer.OrdinalIgnoreCase))
                throw new Application.CardRuleException("Görevin yazıcısı seçilen kasa bilgisayarında bulunamadı.");
            var bytes = await reports.Pdf(new ReportOutputRequest(filter with
            {
                RestaurantPrinter = type == 2 ? printer : null
            }, "preview"), ct);
            // Files are numbered by position, e.g. restaurant-0.pdf and restaurant-1.pdf for two
            // printers.
            files.Add(new RetailAgentFile("restaurant-" + files.Count + ".pdf", bytes, "raw", printer));
        }
        // The data is read again after rendering; a version change while the PDFs were built
        // aborts before anything is queued.
        var fresh = await store.PrintData(input.Id, type, null, ct);
        if (fresh.Version != data.Version) throw new Application.CardRuleException("Baskı hazırlanırken adisyon değişti. Yenileyin.");
        // The key string is "restaurant:" plus the RequestId as 32 hex digits without hyphens. A
        // combined version of id, version, machine, layout and data version is stored along with
        // the data version and the document type.
        var job = new RetailAgentJob(Guid.NewGuid(), context.Identity, "10-2-13", "print", machine.Name,
            string.Empty, string.Empty, files.ToArray(), 0, input.Id, input.Version,
            "restaurant:" + input.RequestId.ToString("N"), true,
            RestaurantStore.Version(new { Id = input.Id, input.Version, input.Machine, Filter = input.Layout, DataVersion = data.Version }),
            data.Version,
            type,
            false,
            "table:" + RestaurantStore.I(row, "YazdirilacakBelgeId") + ":type:" + type);
        var queued = await queue.Enqueue(job, ct);
        return new { queue = RetailAgentQueue.Status(queued) };
    }

    /// <summary>
    /// Rechecks read access, the "10-2-13" program, the scope and the "print" kind, then compares
    /// the current print data version with the job's stored source version.
    /// </summary>
    internal async Task ValidateJob(RetailAgentJob job, CancellationToken ct)
    {
        var context = await Access("jobs", "Oku", ct);
        if (job.Program != "10-2-13" || job.Scope != context.Identity || job.Kind != "print") throw new ErpAccessDeniedException();
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        var fresh = await new RestaurantStore(factory, context, settings.CommandTimeoutSeconds)
            .PrintData(job.QueueId, job.Variant, null, ct);
        if (fresh.Version != job.SourceVersion) throw new Application.CardRuleException("Adisyon/baskı görevi değişmiş; yazıcıya gönderilmedi.");
    }

    /// <summary>
    /// Same program and scope checks as ValidateJob, without the kind test, before the store
    /// records completion.
    /// </summary>
    internal async Task Complete(RetailAgentJob job, CancellationToken ct)
    {
        var context = await Access("jobs", "Oku", ct);
        if (job.Scope != context.Identity || job.Program != "10-2-13") throw new ErpAccessDeniedException();
        using var factory = menu.SirketBaglantisiOlustur();
        await factory.OpenAsync(ct);
        await new RestaurantStore(factory, context, settings.CommandTimeoutSeconds).CompletePrint(job, ct);
    }

    /// <summary>
    /// Every route resolves the service from DI and wraps the call in RetailAgentService.Result;
    /// preview and apply share one handler and differ only in the apply flag.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/restaurant/{mode}", async (string mode, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Open(mode, ct)));
        app.MapPost("/api/restaurant/{mode}/batch", async (string mode, RestaurantBatch input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Save(mode, input, ct)));
        app.MapPost("/api/restaurant/{mode}/delete", async (string mode, RestaurantDelete input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Delete(mode, input, ct)));
        app.MapPost("/api/restaurant/jobs/print", async (RestaurantPrintRequest input, RestaurantService s, ReportOutputService reports, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Print(input, reports, ct)));
        app.MapPost("/api/restaurant/production/preview", async (RestaurantProductionRequest input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Production(input, false, ct)));
        app.MapPost("/api/restaurant/production/apply", async (RestaurantProductionRequest input, RestaurantService s, CancellationToken ct) =>
            await RetailAgentService.Result(() => s.Production(input, true, ct)));
    }
}

/// <summary>
/// Scope example: user 7, company id 3, company "001", empty department gives "7:3:001:".
/// </summary>
internal sealed record RestaurantContext(RetailAgentScope Identity, string UserName, string Department, CustomerAccess Access, bool CanHidden = false)
{ internal string Company => Identity.Company; internal string Scope => $"{Identity.UserId}:{Identity.CompanyId}:{Identity.Company}:{Department}"; }
