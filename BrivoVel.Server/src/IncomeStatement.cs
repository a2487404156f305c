/*
 * Builds the pre-accounting income statement. Each request first passes an access check against
 * the ERP system database. The store then reads a snapshot, which IncomeStatementCalculation turns
 * into either rates or report rows. Rows are flattened by reflection into camel-cased
 * dictionaries, and the endpoints map known exceptions to HTTP status codes.
 */
using System.Globalization;
using System.Reflection;
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.IncomeStatement;

namespace BrivoVel.Server;

internal sealed class IncomeStatementService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IncomeStatementStore store)
{
    /// <summary>
    /// Order matters: the menu must be loaded before its active user and company are read for the
    /// customer scope and the user lookup.
    /// </summary>
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Gelir tablosu için ERP bağlantısı gereklidir.", 409, null);
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "34-2-002");
        using var admin = menu.SistemBaglantisiOlustur();
        await admin.OpenAsync(ct);
        var rows = await SqlRowReader.Read(admin, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user", settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
        // Precedence groups this as "row count is not one" or "non-admin with the flag set". An
        // admin with the flag true passes, a non-admin with it true is denied, and a missing user
        // row denies everyone.
        if (rows.Count != 1 || !menu.AktifKullanici.Admin && rows[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        // Scopes with more than 500 codes or departments are refused with 409 instead of being
        // queried.
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new CardRuleException("Gelir tablosu yetki kapsamı sınırı aşıldı.", 409, null);
        return access;
    }
    internal async Task<object?> Options(CancellationToken ct)
    {
        var access = await Access(ct);
        return await store.Options(access, ct);
    }
    internal async Task<object?> Report(IncomeStatementFilter input, bool ratesOnly, CancellationToken ct)
    {
        // Validation runs before Access, so a bad filter is rejected without touching the
        // database.
        input.Validate();
        var access = await Access(ct);
        var snapshot = await store.Read(input, access, ct);
        var calculation = new IncomeStatementCalculation(snapshot, input, ct);
        if (ratesOnly) return new { oranlar = calculation.CalculateRates() };
        // The token is checked again after construction, so a request cancelled in the meantime
        // stops before the full row calculation.
        ct.ThrowIfCancellationRequested();
        var rows = calculation.Calculate();
        // Ids are one-based positions in the calculated order.
        return new { rows = rows.Select((r, index) => Serialize(r, index + 1)), rowCount = rows.Count, year = input.Year };
    }
    private static Dictionary<string, object?> Serialize(IncomeStatementCalculation.RaporVerisiGelirTablosu row, int id)
    {
        var result = new Dictionary<string, object?> { ["id"] = id };
        foreach (var property in row.GetType().GetProperties())
        {
            var value = property.GetValue(row);
            // Keys lower-case only the first letter, so BoslukSatiri becomes boslukSatiri.
            // Decimals are sent as invariant-culture strings, so 1234.5m becomes "1234.5", and
            // they become null on rows whose BoslukSatiri is true. Other values pass through
            // unchanged.
            result[char.ToLowerInvariant(property.Name[0]) + property.Name[1..]] = value is decimal money ? row.BoslukSatiri ? null : money.ToString(CultureInfo.InvariantCulture) : value;
        }
        return result;
    }
}
internal static class IncomeStatementEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/pre-accounting-income/options", (IncomeStatementService s, CancellationToken ct) => Result(() => s.Options(ct)));
        app.MapPost("/api/pre-accounting-income", (IncomeStatementFilter input, IncomeStatementService s, CancellationToken ct) => Result(() => s.Report(input, false, ct)));
        app.MapPost("/api/pre-accounting-income/rates", (IncomeStatementFilter input, IncomeStatementService s, CancellationToken ct) => Result(() => s.Report(input, true, ct)));
    }
    /// <summary>
    /// Uses the same mapping as the import-voucher wrapper but with report-specific messages. The
    /// SQL message states that no partial report was produced.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException ex) { return Results.BadRequest(new { hata = ex.Message }); } catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); } catch (ErpAccessDeniedException) { return Results.Problem(title: "Gelir tablosu, şirket veya tutarsal alanlar için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); } catch (SqlException ex) { return Results.Problem(title: "Gelir tablosu okunamadı (SQL " + ex.Number.ToString() + "). Kısmi rapor üretilmedi.", statusCode: StatusCodes.Status503ServiceUnavailable); } }
}
