/*
 * Serves the reflection and inflation adjustment screens and registers their HTTP routes. The
 * inflation flag selects program 13-2-8 and the inflation module license check; otherwise program
 * 13-1-6 is used. Open, preview, execute, batch and preference calls go through AdjustmentAccess.
 * The calls that carry a scope compare it with the context, and the work is handed to the voucher
 * store on a company connection. AdjustmentResult wraps each route and turns known exceptions into
 * problem responses.
 */
extern alias Platform;
using Platform::BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherService
{
    internal async Task<object> AdjustmentsOpen(bool inflation, CancellationToken ct)
    {
        // In demo mode the screen gets an empty list with no capabilities and no database access.
        if (Demo) return new { mode = "demo", demo = true, items = Array.Empty<object>(), capabilities = new { add = false, edit = false, delete = false } };
        var program = inflation ? "13-2-8" : "13-1-6";
        var ctx = await AdjustmentAccess(inflation, "Oku", ct);
        using var connection = erpForm.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        AdjustmentState state = await Store(connection, ctx).AdjustmentState(ct);
        // Preferences are read only for inflation. For reflection the preference fields fall back
        // to empty strings and inflationAvailable to false.
        PreferencesSnapshot? preferences = inflation ? await new WebPreferencesStore(erpForm, settings, configuration).Read(ct) : null;
        // Inflation lists the non-monetary accounts of type 2 from the adjustment state, and
        // reflection lists its definitions. The capability flags are checked against the same
        // program as the screen.
        return new
        {
            scope = ctx.Scope,
            demo = false,
            version = state.Version,
            items = inflation ? state.Accounts.Where(a => a.NonMonetary && a.Type == 2).Cast<object>() : state.Definitions.Cast<object>(),
            preferences = preferences?.Values.InflationYear ?? "",
            inflationMonth = preferences?.Values.InflationMonth ?? "",
            inflationAvailable = preferences?.Available ?? false,
            capabilities = new
            {
                add = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Ekle", ct, program),
                edit = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, program),
                delete = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Cikar", ct, program)
            }
        };
    }

    private async Task<AccountingVoucherContext> AdjustmentAccess(bool inflation, string operation, CancellationToken ct)
    {
        var ctx = await Access(operation, ct, inflation ? "13-2-8" : "13-1-6");
        // After Access succeeds, inflation also requires the Enflasyon Muhasebesi module license
        // and answers 403 when it is missing.
        if (inflation && !new ErpElectronicModuleLicense(configuration).HasModule("Enflasyon Muhasebesi"))
            throw new Platform::BrivoVel.Application.CardRuleException("Enflasyon Muhasebesi modülü aktif değil.", 403);
        return ctx;
    }

    internal async Task<object> AdjustmentRun(bool inflation, bool execute, AdjustmentRequest input, CancellationToken ct)
    {
        // Preview needs only read rights. Execute needs Cikar for delete or definitions-delete and
        // Ekle for any other action.
        var operation = execute ? input.Action switch { "delete" or "definitions-delete" => "Cikar", _ => "Ekle" } : "Oku";
        var ctx = await AdjustmentAccess(inflation, operation, ct);
        // Status 409 signals that the user or company changed since the screen opened.
        if (input.Scope != ctx.Scope) throw new Platform::BrivoVel.Application.CardRuleException("Kullanıcı/şirket değişti. Ekranı yeniden açın.", 409);
        // Executing any action except definitions-delete and repair also needs Cikar (for delete)
        // or Ekle on the voucher program.
        if (execute && input.Action is not ("definitions-delete" or "repair") && !await erpIdentity.CustomerPermission(
            erpForm.AktifKullanici, input.Action == "delete" ? "Cikar" : "Ekle", ct, Program))
            throw new ErpAccessDeniedException();
        using var connection = erpForm.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Whether the user may add on program 13-1-1 is passed to the store, together with the
        // department number or an empty string.
        bool allowVoucher = await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Ekle", ct, "13-1-1");
        return await Store(connection, ctx).Adjustment(input, inflation, execute, allowVoucher, erpForm.BolumNo ?? "", ct);
    }

    internal async Task<object> ReflectionSave(ReflectionBatch input, CancellationToken ct)
    {
        var ctx = await AdjustmentAccess(false, "Ekle", ct);
        if (input.Scope != ctx.Scope) throw new ErpAccessDeniedException();
        // A null item list is rejected. Any item with a positive Id additionally requires Duzenle
        // on 13-1-6.
        if (input.Items == null) throw new ArgumentException("Yansıtma kayıt listesi geçersiz.");
        if (input.Items.Any(r => r.Id > 0) && !await erpIdentity.CustomerPermission(erpForm.AktifKullanici, "Duzenle", ct, "13-1-6"))
            throw new ErpAccessDeniedException();
        using var connection = erpForm.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct); return await Store(connection, ctx).ReflectionSave(input, ct);
    }

    /// <summary>
    /// Registers the inflation preferences route, then open, preview and execute routes for each of
    /// reflection and inflation, and finally the reflection batch route.
    /// </summary>
    internal static void MapAdjustments(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapPost("/api/accounting-adjustments/inflation/preferences", (AdjustmentPeriodPreference input,
            AccountingVoucherService service, CancellationToken ct) => AdjustmentResult(() => service.AdjustmentPeriodSave(input, ct)));
        foreach (string module in new[] { "reflection", "inflation" })
        {
            // inflation and p are declared inside the loop body, so each lambda captures its own
            // module's values.
            bool inflation = module == "inflation"; string p = "/api/accounting-adjustments/" + module;
            app.MapGet(p, (AccountingVoucherService service, CancellationToken ct) => AdjustmentResult(() => service.AdjustmentsOpen(inflation, ct)));
            app.MapPost(p + "/preview", (AdjustmentRequest input, AccountingVoucherService service, CancellationToken ct) => AdjustmentResult(() => service.AdjustmentRun(inflation, false, input, ct)));
            app.MapPost(p + "/execute", (AdjustmentRequest input, AccountingVoucherService service, CancellationToken ct) => AdjustmentResult(() => service.AdjustmentRun(inflation, true, input, ct)));
        }
        app.MapPost("/api/accounting-adjustments/reflection/batch", (ReflectionBatch input, AccountingVoucherService service, CancellationToken ct) =>
            AdjustmentResult(() => service.ReflectionSave(input, ct)));
    }

    /// <summary>
    /// Saving the inflation year and month needs inflation access with read rights and a matching
    /// scope.
    /// </summary>
    private async Task<object> AdjustmentPeriodSave(AdjustmentPeriodPreference input, CancellationToken ct)
    {
        var ctx = await AdjustmentAccess(true, "Oku", ct);
        if (input.Scope != ctx.Scope) throw new ErpAccessDeniedException();
        await new WebPreferencesStore(erpForm, settings, configuration).SaveInflationPeriod(input.Year, input.Month, ct);
        return new { ok = true };
    }

    /// <summary>
    /// Runs the action and serializes its result with ErpDecimalJson.Api. Catch clauses are tried
    /// in order, so subclasses such as ArgumentNullException also map to 400. Access denial is 403;
    /// a missing company, InvalidOperationException and SQL errors are 409; overflow is 400; any
    /// other exception propagates.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> AdjustmentResult(Func<Task<object>> action)
    {
        try { return Microsoft.AspNetCore.Http.Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 403, detail: "Bu işlem için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Platform::BrivoVel.Application.CardRuleException error) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: error.Status, detail: error.Message); }
        catch (ArgumentException error) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 400, detail: error.Message); }
        catch (InvalidOperationException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Kayıtlar değişti. Önizlemeyi yenileyin."); }
        catch (OverflowException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 400, detail: "Sayısal değer izin verilen aralığı aşıyor."); }
        catch (SqlException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Muhasebe işlemi tamamlanamadı; değişiklikler geri alındı. Bağlı kayıtları ve veritabanı erişimini kontrol edin."); }
    }
}
