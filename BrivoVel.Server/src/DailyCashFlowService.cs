/*
 * Serves the daily cash flow report over three HTTP endpoints: an opening call for the allowed
 * date range, a report over a filter, and a detail for one day. Each call first runs Access, which
 * loads the menu state, resolves the active user and their customer access, and checks a per-user
 * flag in the system database. Data comes from the injected store, which is filtered by that
 * customer access. Result wraps every endpoint and turns known exceptions into HTTP problem
 * responses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;
using System.Data.Common;
using System.Security.Claims;
using static Microsoft.Extensions.Logging.LoggerMessage;
using System.Linq.Expressions;
using System.Data;

namespace BrivoVel.Server
{
    internal sealed class DailyCashFlowService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, DailyCashFlowStore store, ILogger<DailyCashFlowService> logger)
    {
        internal async Task<PaymentPlanningContext> Access(CancellationToken ct)
        {
            // Demo mode or a missing company connection is rejected with 409 before any database
            // work.
            if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            {
                throw new CardRuleException("Günlük nakit akış raporu için gerçek şirket bağlantısı gereklidir.", StatusCodes.Status409Conflict);
            }

            // Must run before AktifKullanici, SirketNo and AktifSirket are read below.
            await menu.YukleAsync(ct);
            ErpIdentity user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
            CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, "4-3-26");

            using SqlConnection fixedOptionConnection = menu.SistemBaglantisiOlustur();
            await fixedOptionConnection.OpenAsync(ct);
            // The flag is read from the system connection, not the company one, and only by user
            // ID.
            List<Dictionary<string, object?>> fixedOptions = await SqlRowReader.Read(fixedOptionConnection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
            // A missing or duplicated user row is denied for everyone, while the flag blocks only
            // non-admins.
            if (fixedOptions.Count != 1 || (!user.Admin && fixedOptions[0]["hidden"] is true))
            {
                throw new ErpAccessDeniedException();
            }

            // A null department number becomes an empty string.
            return new PaymentPlanningContext(menu.SirketNo, user.Id, user.DisplayName, access, menu.AktifSirket.Id, menu.BolumNo ?? "");
        }

        internal async Task<object> Open(CancellationToken ct)
        {
            PaymentPlanningContext context = await Access(ct);
            using SqlConnection connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            // Today comes from the database server clock, not the web host.
            List<Dictionary<string, object?>> rows = await SqlRowReader.Read(connection, null, "SELECT CONVERT(date,GETDATE()) today", settings.CommandTimeoutSeconds, ct);
            DateTime today = (DateTime)rows[0]["today"]!;
            return new
            {
                context.Scope,
                MinimumDate = DateOnly.FromDateTime(today),
                MaximumDate = DateOnly.FromDateTime(today.AddDays(50))
            };
        }

        internal async Task<object> Report(DailyCashFlowFilter f, CancellationToken ct)
        {
            // Validation runs before Access, so a bad filter returns 400 without touching the
            // database.
            DailyCashFlowRules.Validate(f);
            PaymentPlanningContext context = await Access(ct);
            object data = await store.Report(f, context.Access, ct);
            return new { data, context.Scope };
        }

        internal async Task<object> Detail(DateOnly date, CancellationToken ct)
        {
            // A single day is checked as a filter whose start and end are both that date.
            DailyCashFlowRules.Validate(new DailyCashFlowFilter(date, date, true));
            PaymentPlanningContext context = await Access(ct);
            object data = await store.Detail(date, context.Access, ct);
            return new { data, context.Scope };
        }
        internal async Task<IResult> Result(Func<Task<object>> action)
        {
            // ArgumentException maps to 400, CardRuleException to its own status, denial to 403, a
            // missing company to 403 as 409, and SQL errors are logged with number, user and
            // company before returning 503. Any other exception propagates.
            try { return Results.Ok(await action()); } catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); } catch (CardRuleException e) { return Results.Problem(detail: e.Message, statusCode: e.Status); } catch (ErpAccessDeniedException) { return Results.Problem(detail: "Günlük nakit akış raporu veya tutarsal alan yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); } catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); } catch (SqlException e) { logger.LogWarning("Web App | Günlük Nakit Akış SQL {Number} | Kullanici {UserId} | Sirket {CompanyId}", e.Number, menu.AktifKullanici?.Id, menu.AktifSirket?.Id); return Results.Problem(detail: "Günlük nakit akış kaynakları okunamadı. Kısmi veya sıfırlanmış toplam gösterilmedi.", statusCode: StatusCodes.Status503ServiceUnavailable); }
        }
        internal static void Map(WebApplication app)
        {
            // Every route resolves the service from DI and runs through Result, so all three share
            // the same error mapping.
            app.MapGet("/api/daily-cash-flow", (DailyCashFlowService s, CancellationToken ct) => s.Result(() => s.Open(ct)));
            app.MapPost("/api/daily-cash-flow/report", (DailyCashFlowFilter f, DailyCashFlowService s, CancellationToken ct) => s.Result(() => s.Report(f, ct)));
            app.MapGet("/api/daily-cash-flow/detail", (DateOnly date, DailyCashFlowService s, CancellationToken ct) => s.Result(() => s.Detail(date, ct)));
        }
    }
}
