/*
 * Serves the payment planning screens and reports. Each endpoint runs its service call through one
 * wrapper that maps known exceptions to HTTP results. Every service method first calls Access,
 * which loads the session and checks company use plus read and operation rights for a program
 * code. It then opens a fresh company connection and passes it, with the resulting context, to a
 * store that does the SQL work. Plan records use program 4-2-28, and reports use 4-3-34 or 4-3-33.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class PaymentPlanningService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Both "Oku" and the requested operation must be granted, so every write also needs read
    /// rights. For example, creating a record checks Oku and then Ekle. The customer list loaded
    /// here becomes the context scope, which List returns to the client.
    /// </summary>
    private async Task<PaymentPlanningContext> Access(string program, string operation, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Ödeme planlama için ERP bağlantısı gereklidir.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)
            || !await identities.CustomerPermission(user, "Oku", ct, program)
            || !await identities.CustomerPermission(user, operation, ct, program)) throw new ErpAccessDeniedException();
        var customers = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        // A missing section number becomes an empty string, so the context never holds null there.
        return new(menu.SirketNo, user.Id, user.DisplayName, customers, menu.AktifSirket.Id, menu.BolumNo ?? "");
    }

    /// <summary>
    /// Must run after Access: it reads AktifKullanici with the null-forgiving operator, and Access
    /// is what throws when no user is active. It reports the three write rights for 4-2-28 as flags
    /// for the client.
    /// </summary>
    private async Task<object> Permissions(CancellationToken ct) => new { add = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, "4-2-28"), update = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, "4-2-28"), delete = await identities.CustomerPermission(menu.AktifKullanici!, "Cikar", ct, "4-2-28") };

    internal async Task<object> List(CancellationToken ct)
    {
        var context = await Access("4-2-28", "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { rows = await new PaymentPlanningStore(connection, settings.CommandTimeoutSeconds, context).List(ct), permissions = await Permissions(ct), scope = context.Scope };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        // Id 0 stands for a new record, so it needs Ekle instead of Oku. A negative id is rejected
        // and reaches the client as 400 through the ArgumentException mapping.
        if (id < 0) throw new ArgumentException("Fiş kimliği geçersiz.");
        var context = await Access("4-2-28", id == 0 ? "Ekle" : "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The last argument tells the store whether the record is editable: always true for a new
        // record, otherwise true only with Duzenle rights.
        return await new PaymentPlanningStore(connection, settings.CommandTimeoutSeconds, context).Open(id, ct,
            id == 0 || await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, "4-2-28"));
    }

    internal async Task<object> Customer(int id, CancellationToken ct)
    {
        var context = await Access("4-2-28", "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new PaymentPlanningStore(connection, settings.CommandTimeoutSeconds, context).CustomerInfo(id, ct);
    }

    internal async Task<object> Lookup(string search, CancellationToken ct)
    {
        // The length check runs before Access, so an over-long search fails as 400 without loading
        // the session.
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var context = await Access("4-2-28", "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new PaymentPlanningStore(connection, settings.CommandTimeoutSeconds, context).Lookup(search, ct);
    }

    internal async Task<object> Rate(short currency, DateTime date, CancellationToken ct)
    {
        // Called only for its permission checks; the returned context is not needed here.
        await Access("4-2-28", "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rate = 1m;
        // Currency codes of 1 or below keep the rate of 1 without any lookup. For other codes only
        // the first item of the returned tuple is kept.
        if (currency > 1)
        {
            try { (rate, _, _) = await new ErpPricingService(connection, menu.SirketNo, settings.CommandTimeoutSeconds).Rate(currency, date, true, ct); }
            catch (ArgumentException ex) when (ex.Message.Contains("kuru bulunamadı", StringComparison.Ordinal)) { rate = 1; }
        }
        // The invariant culture guarantees a dot decimal separator whatever the server culture is.
        return new { rate = rate.ToString(CultureInfo.InvariantCulture) };
    }

    internal async Task<object> Execute(PaymentPlanCommand input, CancellationToken ct)
    {
        PaymentPlanningRules.Validate(input);
        // The required right follows the action: delete needs Cikar even with id 0, any other
        // action with id 0 needs Ekle, and the rest need Duzenle.
        var context = await Access("4-2-28", input.Action == "delete" ? "Cikar" : input.Id == 0 ? "Ekle" : "Duzenle", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { id = await new PaymentPlanningStore(connection, settings.CommandTimeoutSeconds, context).Execute(input, ct) };
    }

    internal async Task<object> Report(PaymentReportRequest input, CancellationToken ct)
    {
        PaymentPlanningRules.Validate(input);
        // Only the mode "report" uses program 4-3-34; every other validated mode uses 4-3-33.
        var context = await Access(input.Mode == "report" ? "4-3-34" : "4-3-33", "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await new PaymentReportStore(connection, settings.CommandTimeoutSeconds, context).Read(input, ct);
        // Today is read once, so the month and week totals compare against the same day.
        var today = DateTime.Today;
        // Totals are summed over all rows read, not over the rendered rows, and rows without a due
        // date count only in the overall amount. The month total needs both year and month to
        // match, so a row due in this month of last year is left out. The week total matches rows
        // by WeekOrder.
        return new
        {
            reportRows = PaymentPlanningRules.Render(rows, input).Select(PaymentReportStore.Serialize),
            totals = new
            {
                amount = rows.Sum(r => r.TryTutar).ToString(CultureInfo.InvariantCulture),
                monthAmount = rows.Where(r => r.Vade?.Year == today.Year && r.Vade?.Month == today.Month).Sum(r => r.TryTutar).ToString(CultureInfo.InvariantCulture),
                weekAmount = rows.Where(r => r.Vade is { } d && PaymentPlanningRules.WeekOrder(d) == PaymentPlanningRules.WeekOrder(today)).Sum(r => r.TryTutar).ToString(CultureInfo.InvariantCulture),
                records = rows.Count
            }
        };
    }
}

internal static class PaymentPlanningEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Every route goes through Result so all routes share one exception mapping. A missing
        // search query becomes an empty string before Lookup's length check.
        app.MapGet("/api/payment-planning", (PaymentPlanningService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/payment-planning/{id:int}", (int id, PaymentPlanningService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapGet("/api/payment-planning/customers/{id:int}", (int id, PaymentPlanningService s, CancellationToken ct) => Result(() => s.Customer(id, ct)));
        app.MapGet("/api/payment-planning/lookup", (string? search, PaymentPlanningService s, CancellationToken ct) => Result(() => s.Lookup(search ?? "", ct)));
        app.MapGet("/api/payment-planning/rate", (short currency, DateTime date, PaymentPlanningService s, CancellationToken ct) => Result(() => s.Rate(currency, date, ct)));
        app.MapPost("/api/payment-planning", (PaymentPlanCommand input, PaymentPlanningService s, CancellationToken ct) => Result(() => s.Execute(input, ct)));
        app.MapPost("/api/payment-planning/report", (PaymentReportRequest input, PaymentPlanningService s, CancellationToken ct) => Result(() => s.Report(input, ct)));
    }

    /// <summary>
    /// The catches are tried in order, so any ArgumentException subtype also gives 400. Exceptions
    /// not listed here propagate to the host's default handling.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { message = "Tutar veya tarih desteklenen aralığın dışında." }); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Ödeme planlama veya bağlı kaydı için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, detail: $"Ödeme planlama işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı."); }
    }
}
