/*
 * Serves the work-planning web API. Each route calls one WorkPlanningService method through
 * Result, which turns exceptions into HTTP responses. A method turns the route kind into a mode,
 * checks ERP permissions, opens a company connection and hands reads and writes to
 * WorkPlanningStore. In demo mode lists return empty shapes, and writes and images are refused. A
 * write captures the session scope first, then rechecks it and demands program authorization
 * inside the store's callback.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WorkPlanningService
{
    FormMenu menu;
    ErpIdentityService identities;
    ErpDatabaseSettings settings;
    IConfiguration configuration;
    ILogger<WorkPlanningService> logger;
    public WorkPlanningService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, ILogger<WorkPlanningService> logger)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.configuration = configuration;
        this.logger = logger;
    }
    /// <summary>
    /// Demo is true when no database is configured or when the Platform:ForceDemo setting is true;
    /// a missing setting reads as false.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins user id, company id and company number, for example "7:3:12:work-planning". Write
    /// compares a captured copy against this live value.
    /// </summary>
    string Scope => menu.AktifKullanici.Id + ":" + menu.AktifSirket.Id + ":" + menu.SirketNo + ":work-planning";
    /// <summary>
    /// A false result means only this field is not granted. A missing user or a company the user
    /// may not use throws instead. In demo only "Oku" is granted, and nothing is loaded.
    /// </summary>
    async Task<bool> Permission(WorkPlanningMode mode, string field, CancellationToken ct)
    {
        if (Demo) return field == "Oku";
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(user, field, ct, mode.Program);
    }
    WorkPlanningStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, Scope);
    internal async Task<object> List(string kind, int parent, CancellationToken ct)
    {
        var mode = WorkPlanningRules.Mode(kind);
        if (!await Permission(mode, "Oku", ct)) throw new ErpAccessDeniedException();
        if (Demo) return new { mode, isDemo = true, version = "demo", rows = Array.Empty<object>(), detail = Array.Empty<object>(), lookups = new { departments = Array.Empty<object>(), customers = Array.Empty<object>(), types = Array.Empty<object>(), units = Array.Empty<object>() }, permissions = new { create = false, edit = false, delete = false } };
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var s = Store(c);
        var version = await s.CurrentVersion(mode, null, ct, parent);
        var rows = await s.Read(mode, null, ct, parent);
        // "plans" also reads movements with parent 0, "departments" also reads tasks with parent
        // -1, and every other kind gets an empty detail.
        var detail = kind == "plans" || kind == "departments" ? await s.Read(WorkPlanningRules.Mode(kind == "plans" ? "movements" : "tasks"), null, ct, kind == "departments" ? -1 : 0) : [];
        var lookups = await s.Lookups(ct);
        var create = await Permission(mode, "Ekle", ct);
        var edit = await Permission(mode, "Duzenle", ct);
        // Short-circuits: the "Cikar" permission is queried only when the mode allows deletion.
        var delete = mode.Delete && await Permission(mode, "Cikar", ct);
        return new { mode, isDemo = false, version, rows, detail, lookups, permissions = new { create, edit, delete } };
    }
    internal async Task<object> Write(string kind, WorkPlanningSave? input, WorkPlanningCommand? command, CancellationToken ct)
    {
        var mode = WorkPlanningRules.Mode(kind);
        // Only read access is checked here. The field-specific check runs per operation in the
        // callback passed to Mutate.
        if (Demo || !await Permission(mode, "Oku", ct)) throw new ErpAccessDeniedException();
        // Captured before mutating, so a user or company switch during the request makes the
        // callback fail with 409.
        var scope = Scope;
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // This connection is used only for its Database name, which is passed to Demand.
        await using var sys = menu.SistemBaglantisiOlustur();
        await Store(c).Mutate(mode, input, command, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, async (t, field) =>
        {
            if (scope != Scope) throw new CardRuleException("Oturum değişti. Formu yeniden açın.", 409, null);
            // Runs on the store's transaction t for the field the store names, so a failed demand
            // happens inside that transaction.
            await ErpProgramAuthorization.Demand(c, t, sys.Database, menu.AktifKullanici.Id, menu.SirketNo, mode.Program, field, settings.CommandTimeoutSeconds, ct);
        }, ct);
        return new { ok = true };
    }
    internal async Task<object> Image(int id, CancellationToken ct)
    {
        if (Demo || !await Permission(WorkPlanningRules.Mode("machines"), "Oku", ct)) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var v = await Store(c).Image(id, ct);
        // Missing images and blobs shorter than 4 bytes both return 404.
        if (v == null || v.Length < 4) return Results.NotFound();
        // The type comes from the first two bytes, the standard PNG, JPEG, GIF ("GI") and BMP
        // ("BM") signatures; any other blob returns 404 rather than an unknown type.
        var mime = v[0] == 0x89 && v[1] == 0x50 ? "image/png" : v[0] == 0xff && v[1] == 0xd8 ? "image/jpeg" : v[0] == 71 && v[1] == 73 ? "image/gif" : v[0] == 66 && v[1] == 77 ? "image/bmp" : null;
        return mime == null ? Results.NotFound() : Results.File(v, mime);
    }
    internal async Task<IResult> Result(Func<Task<object>> action)
    {
        // A result that is already an IResult, such as a file or NotFound, passes through
        // unchanged; any other object is wrapped in 200 Ok.
        try { var o = await action(); return o as IResult ?? Results.Ok(o); }
        catch (ArgumentException x) { return Results.BadRequest(new { mesaj = x.Message }); }
        catch (CardRuleException x) { return Results.Problem(title: x.Message, statusCode: x.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "İş planlama işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex)
        {
            // Uses null-conditional access so logging still works when no user or company is
            // active.
            logger.LogWarning("Web App | İş planlama işlemi | Kullanici {UserId} | Sirket {CompanyId} | SQL {SqlNumber}", menu.AktifKullanici?.Id, menu.AktifSirket?.Id, ex.Number);
            return Results.Problem(title: $"İş planlama işlemi tamamlanamadı (SQL {ex.Number}). Değişiklikler geri alındı; listeyi yenileyin.", statusCode: 409);
        }
    }
}

internal static class WorkPlanningEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/work-planning/machines/{id:int}/image", (int id, WorkPlanningService s, CancellationToken ct) => s.Result(() => s.Image(id, ct)));
        // A missing parent query value becomes 0.
        app.MapGet("/api/work-planning/{kind}", (string kind, int? parent, WorkPlanningService s, CancellationToken ct) => s.Result(() => s.List(kind, parent ?? 0, ct)));
        // Save and delete share Write: save passes only the body, delete passes only the command.
        app.MapPost("/api/work-planning/{kind}/save", (string kind, WorkPlanningSave input, WorkPlanningService s, CancellationToken ct) => s.Result(() => s.Write(kind, input, null, ct)));
        app.MapPost("/api/work-planning/{kind}/delete", (string kind, WorkPlanningCommand input, WorkPlanningService s, CancellationToken ct) => s.Result(() => s.Write(kind, null, input, ct)));
    }
}
