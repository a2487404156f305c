/*
 * Serves the retail label screens over HTTP by turning a route mode ("queue" or "quick") into a
 * program code, checking the active user's company access and per-program permissions, and then
 * working on label queue rows through a RetailLabelStore on a freshly opened company connection.
 * Printing renders each selected material to a PDF through the report service and enqueues one
 * agent job per printer for a connected local machine. Changing calls compare a scope string sent
 * by the client with the current one, so a list loaded under another user, company or department
 * is rejected. ValidateJob and Complete rebuild the context from a job's program to recheck it
 * before sending and when recording completion.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class RetailLabelService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, RetailAgentQueue queue, ReportOutputService reports)
{
    /// <summary>
    /// Demo mode is on when the database isn't configured or Platform:ForceDemo is true; Open then
    /// returns an empty payload and Access refuses every operation with a 409.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Program and Mode are inverses for the two screens; an unknown route mode is an argument
    /// error, while an unknown program on a job is treated as access denied.
    /// </summary>
    private static string Program(string mode) => mode switch { "queue" => "10-1-2", "quick" => "10-2-10", _ => throw new ArgumentException("Etiket ekranı geçersiz.") };
    private static string Mode(string program) => program switch { "10-1-2" => "queue", "10-2-10" => "quick", _ => throw new ErpAccessDeniedException() };
    internal async Task<RetailLabelContext> Access(string mode, string operation, CancellationToken ct)
    {
        var program = Program(mode);
        if (Demo) throw new CardRuleException("Örnek ortamda etiket baskısı ve kayıt işlemleri kapalıdır.", 409);
        // The menu must be loaded before AktifKullanici, SirketNo and AktifSirket are read below.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // "Oku" permission is always required, and any other operation is checked on top of it;
        // for example Print passes "Ekle", so the user needs company access plus both "Oku" and
        // "Ekle" on the program.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program) || (operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, program))) throw new ErpAccessDeniedException();
        var scope = new RetailAgentScope(user.Id, menu.AktifSirket.Id, menu.SirketNo);
        return new(scope, user.DisplayName, user.DefaultDepartmentCode ?? string.Empty, await identities.CustomerScopeAsync(user, menu.SirketNo, ct), program);
    }
    /// <summary>
    /// Joins user id, company id, company number, department and program with colons, e.g.
    /// "5:2:1:D01:10-1-2"; a change in any part yields a different string, so a client holding an
    /// older list gets a 409.
    /// </summary>
    internal static string Scope(RetailLabelContext context) => $"{context.Scope.UserId}:{context.Scope.CompanyId}:{context.Scope.Company}:{context.Department}:{context.Program}";
    internal async Task<object> Open(string mode, DateTime? from, DateTime? to, CancellationToken ct)
    {
        // Validates the mode first so that an invalid mode throws even in demo mode.
        Program(mode);
        if (Demo) return new { scope = "demo", Items = Array.Empty<object>(), History = Array.Empty<object>(), Printers = Array.Empty<object>(), Error = true, Permissions = new { CanDelete = false, canPrint = false } };
        var context = await Access(mode, "Oku", ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new RetailLabelStore(connection, context, settings.CommandTimeoutSeconds);
        var scope = Scope(context);
        var rows = await store.Queue(ct);
        // In quick mode only rows whose Basildi is a bool false are listed, so null or non-bool
        // values are dropped; queue mode keeps every row.
        var items = rows.Where(x => mode != "quick" || x["Basildi"] is bool printed && !printed);
        // History is loaded only in quick mode and defaults to the span from the start of today
        // until now.
        var history = mode == "quick" ? await store.Changed(from ?? DateTime.Today, to ?? DateTime.Now, ct) : [];
        var printers = queue.Machines(context.Scope);
        // CanDelete reflects the "Cikar" permission and canPrint reflects "Ekle", both on this
        // program.
        return new { scope, Items = items, History = history, Printers = printers, Error = false, Permissions = new { CanDelete = await identities.CustomerPermission(menu.AktifKullanici!, "Cikar", ct, context.Program), canPrint = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, context.Program), canChange = true } };
    }
    internal async Task<object> Delete(string mode, RetailLabelDelete input, CancellationToken ct)
    {
        var context = await Access(mode, "Cikar", ct);
        // The scope check runs after the permission check, so a user without "Cikar" is denied
        // before a stale scope is reported.
        if (input.Scope != Scope(context)) throw new CardRuleException("Kullanıcı/şirket/bölüm oturumu değişti. Listeyi yenileyin.", 409);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new RetailLabelStore(connection, context, settings.CommandTimeoutSeconds).Delete(input, ct);
        return new { ok = true };
    }
    private static ReportPrintFilter Filter(RetailLabelContext context, int id, ReportPrintFilter? choice)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Builds a filter for a single material with today as both dates; without a choice it uses
        // layout 0, ERP designs and one copy, and it passes the program code so that options and
        // PDFs are resolved for this label screen.
        return new(1, 1, choice?.LayoutId ?? 0, choice?.Erp ?? true, choice?.Version, choice?.Copies ?? 1, today, today, null, id, 0, "all", null, null, null, false, 0, 0, 0, null, null, null, true, false, false, 0, false, 0, null, null, null, null, null, null, null, null, null, null, null, null, null, context.Program, null, null, null, null, null, null, null, null, null);
    }
    internal async Task<object> Designs(string mode, int materialId, CancellationToken ct)
    {
        var context = await Access(mode, "Oku", ct);
        return await reports.Options(Filter(context, materialId, null), ct);
    }
    internal async Task<object> RegisterPrinters(string mode, RetailLabelPrinters input, CancellationToken ct)
    {
        var context = await Access(mode, "Ekle", ct);
        if (input.Scope != Scope(context)) throw new CardRuleException("Kullanıcı/şirket/bölüm oturumu değişti.", 409);
        // Matches the machine by name, ignoring case, among those connected for this scope;
        // SingleOrDefault throws if more than one name matches.
        var machine = queue.Machines(context.Scope).SingleOrDefault(m => m.Name.Equals(input.Machine, StringComparison.OrdinalIgnoreCase)) ?? throw new CardRuleException("Yerel servis bağlı değil.", 409);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new RetailLabelStore(connection, context, settings.CommandTimeoutSeconds).RegisterPrinters(machine.Printers, ct);
        return new { ok = true };
    }
    internal async Task<object> Print(string mode, RetailLabelPrint input, CancellationToken ct)
    {
        var context = await Access(mode, "Ekle", ct);
        if (input.Scope != Scope(context)) throw new CardRuleException("Kullanıcı/şirket/bölüm oturumu değişti. Listeyi yenileyin.", 409);
        // Requires a non-empty request id, at least one item with a positive material id and a
        // non-negative queue id, and at least one non-null printer with no exact duplicates; an
        // empty printer name is allowed.
        if (input.RequestId == Guid.Empty || input.Items is not { Length: > 0 } || input.Items.Any(i => i is null || i.MaterialId <= 0 || i.QueueId < 0) || input.Printers is not { Length: > 0 } || input.Printers.Any(p => p is null) || input.Printers.Distinct().Count() != input.Printers.Length) throw new ArgumentException("Basılacak malzemeleri ve yazıcıları seçin.");
        var machine = queue.Machines(context.Scope).SingleOrDefault(m => m.Name.Equals(input.Machine, StringComparison.OrdinalIgnoreCase)) ?? throw new CardRuleException("Kasa bilgisayarındaki yerel servis bağlı değil. Servisi başlatıp listeyi yenileyin.", 409);
        // Empty printer names skip the check against the machine's printer list.
        if (input.Printers.Any(p => p.Length > 0 && !machine.Printers.Contains(p, StringComparer.OrdinalIgnoreCase))) throw new ArgumentException("Seçilen yazıcı kasa bilgisayarında bulunamadı.");
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new RetailLabelStore(connection, context, settings.CommandTimeoutSeconds);
        var rows = await store.Queue(ct);
        var pending = new List<RetailAgentJob>();
        foreach (var item in input.Items.Distinct())
        {
            Dictionary<string, object?>? row = null;
            // QueueId 0 is a material chosen without a queue row; a positive id must match a row
            // in the current queue with the same material, or access is denied, and its version
            // must still match, or a 409 asks for a refresh.
            if (item.QueueId > 0)
            {
                row = rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == item.QueueId && Convert.ToInt32(r["MalzemeId"]) == item.MaterialId) ?? throw new ErpAccessDeniedException();
                if (Convert.ToString(row["version"]) != item.Version) throw new CardRuleException("Etiket kuyruğu kaydı değişti. Listeyi yenileyin.", 409);
            }
            // Automatic printing is allowed only in queue mode, and only for a queue row whose
            // Basildi is false.
            if (input.Automatic && (mode != "queue" || row is null || row["Basildi"] is not false)) throw new ArgumentException("Otomatik baskı için basılmamış etiket kuyruğu kaydını seçin.");
            var filter = Filter(context, item.MaterialId, input.Layout);
            if (input.Automatic)
            {
                // Picks the design from the report options as JSON: ERP items are sorted by id,
                // the one named like the row's DizaynAdi wins, and otherwise the lowest id is
                // used; for example, with ERP ids 7 and 3 and no name match, id 3 is chosen.
                var options = System.Text.Json.JsonSerializer.SerializeToElement(await reports.Options(filter, ct));
                var erp = options.GetProperty("items").EnumerateArray().Where(x => x.GetProperty("erp").GetBoolean()).OrderBy(x => x.GetProperty("id").GetInt32()).ToArray();
                var name = Convert.ToString(row?.GetValueOrDefault("DizaynAdi")) ?? string.Empty;
                var design = erp.FirstOrDefault(x => x.GetProperty("name").GetString() == name);
                if (design.ValueKind == System.Text.Json.JsonValueKind.Undefined) design = erp.FirstOrDefault();
                if (design.ValueKind == System.Text.Json.JsonValueKind.Undefined) throw new CardRuleException("Etiket için ERP dizaynı bulunamadı.", 409);
                // Automatic jobs always use an ERP design and a single copy, whatever layout the
                // client sent.
                filter = filter with { LayoutId = design.GetProperty("id").GetInt32(), Erp = true, Version = design.GetProperty("version").GetString(), Copies = 1 };
            }
            // The PDF is rendered once per item and shared by every printer job for that item.
            var pdf = await reports.Pdf(new(filter, "preview"), ct);
            // Automatic jobs use the queue row's printer, normalized so that null or "Yazıcı Yok"
            // becomes an empty name, which then skips the machine check.
            var printers = input.Automatic ? [NormalizePrinter(Convert.ToString(row?.GetValueOrDefault("YaziciAdi")))] : input.Printers;
            if (printers.Any(p => p.Length > 0 && !machine.Printers.Contains(p, StringComparer.OrdinalIgnoreCase))) throw new CardRuleException("Kuyruğun yazıcısı kasa bilgisayarında bulunamadı.", 409);
            foreach (var printer in printers)
                pending.Add(new(Guid.NewGuid(), context.Scope, context.Program, "print", machine.Name, printer, "", [new("label.pdf", pdf, "raw")], item.MaterialId, item.QueueId, item.Version, input.Automatic ? $"queue:{item.QueueId}:{item.Version}" : $"{input.RequestId:N}:{item.QueueId}:{item.MaterialId}:{printer}", input.Automatic, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { input.Machine, Printer = printer, Selection = item, filter.LayoutId, filter.Erp, filter.Version, filter.Copies, input.Automatic })))));
        }
        var ids = new List<object>();
        // Rendering and printer checks for all items finish before the first job is enqueued, so a
        // failure there enqueues nothing; statuses are returned in the order the jobs were built.
        foreach (var item in pending) ids.Add(RetailAgentQueue.Status(await queue.Enqueue(item, ct)));
        return new { ids };
    }
    private static string NormalizePrinter(string? printer) => printer is null or "Yazıcı Yok" ? "" : printer;
    internal async Task ValidateJob(RetailAgentJob job, CancellationToken ct)
    {
        // Only "Oku" is rechecked here; the job must be a print job whose scope equals the current
        // scope.
        var mode = Mode(job.Program);
        var context = await Access(mode, "Oku", ct);
        if (job.Kind != "print" || job.Scope != context.Scope) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new RetailLabelStore(connection, context, settings.CommandTimeoutSeconds);
        // The material is authorized first, then a queue-based job also needs its row to still
        // exist with the same material and version.
        await store.AuthorizeMaterial(job.MaterialId, ct);
        if (job.QueueId > 0)
        {
            var rows = await store.Queue(ct);
            var row = rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == job.QueueId && Convert.ToInt32(r["MalzemeId"]) == job.MaterialId);
            if (row is null || Convert.ToString(row["version"]) != job.QueueVersion) throw new CardRuleException("Etiket kuyruğu değişti; iş yazıcıya gönderilmedi.", 409);
        }
    }
    internal async Task Complete(RetailAgentJob job, CancellationToken ct)
    {
        // Repeats ValidateJob's context, kind and scope checks before the store records the job as
        // complete.
        var context = await Access(Mode(job.Program), "Oku", ct);
        if (job.Kind != "print" || context.Scope != job.Scope) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new RetailLabelStore(connection, context, settings.CommandTimeoutSeconds).Complete(job, ct);
    }
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // Each route takes the mode from the path and wraps the service call in
        // RetailAgentService.Result.
        app.MapGet("/api/retail-labels/{mode}", async (string mode, DateTime? from, DateTime? to, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Open(mode, from, to, ct)));
        app.MapGet("/api/retail-labels/{mode}/designs", async (string mode, int materialId, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Designs(mode, materialId, ct)));
        app.MapPost("/api/retail-labels/{mode}/delete", async (string mode, RetailLabelDelete input, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Delete(mode, input, ct)));
        app.MapPost("/api/retail-labels/{mode}/print", async (string mode, RetailLabelPrint input, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.Print(mode, input, ct)));
        app.MapPost("/api/retail-labels/{mode}/printers", async (string mode, RetailLabelPrinters input, RetailLabelService service, CancellationToken ct) => await RetailAgentService.Result(() => service.RegisterPrinters(mode, input, ct)));
    }
}

/// <summary>
/// Department is empty when the user has no default department code, and Program is the code
/// resolved from the route mode.
/// </summary>
internal sealed record RetailLabelContext(RetailAgentScope Scope, string UserName, string Department, CustomerAccess Access, string Program);
