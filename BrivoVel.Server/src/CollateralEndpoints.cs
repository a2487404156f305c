/*
 * Exposes the collateral screens as minimal API routes under /api/collateral/{mode}, each passing
 * its work through Result, which turns known exceptions into HTTP error responses. Most routes
 * call CollateralService.With with a permission chosen from the request, so access checks and the
 * company connection are set up before the CollateralStore method runs. Read, Command and Posting
 * go to dedicated service methods, and the calculate route does its arithmetic in CollateralRules
 * without touching the store.
 */
using System;
using System.Globalization;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Text.Json.Serialization;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Numbers may arrive as JSON strings; when Amount is supplied it is used as the local amount as
/// given, and Foreign, Rate and Currency are then ignored.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CollateralCalculation(
    decimal Foreign,
    decimal Rate,
    int Currency,
    decimal Percent,
    int Count,
    decimal? Amount = null);

internal static class CollateralEndpoints {
    internal static void Map(WebApplication app) {
        app.MapGet("/api/collateral/{mode}", (string mode, CollateralService s, CancellationToken ct)
            => Result(() => s.Read(mode, ct)));
        // Id 0 or copy=true needs "Ekle" permission and plain viewing needs "Oku"; any mode other
        // than "guarantees" is opened as "credits".
        app.MapGet("/api/collateral/{mode}/open/{id:int}", (string mode, int id, bool? copy, CollateralService s, CancellationToken ct)
            => Result(() => s.With(mode, id == 0 || copy == true ? "Ekle" : "Oku",
                x => x.Open(mode == "guarantees" ? mode : "credits", id, copy == true, ct), ct)));
        // Missing query values default to an empty search, page 0, parent 0 and a page size of
        // 100.
        app.MapGet("/api/collateral/{mode}/lookup/{kind}", (string mode, string kind, string? search, int? page, int? parent, int? size, string? sort, bool? descending, string? filters, CollateralService s, CancellationToken ct)
            => Result(() => s.With(mode, "Oku", x => x.Lookup(mode, kind, search ?? "", page ?? 0, parent ?? 0, ct,
                    size ?? 100, sort, descending == true, filters), ct)));
        app.MapGet("/api/collateral/{mode}/numbers", (string mode, int shape, CollateralService s, CancellationToken ct)
            => Result(() => s.With(mode, "Ekle", x => x.Numbers(shape, ct), ct)));
        // The rate goes back as an invariant-culture string, so the decimal separator is always a
        // dot.
        app.MapGet("/api/collateral/{mode}/rate", (string mode, int currency, DateTime date, CollateralService s, CancellationToken ct)
            => Result(() => s.With(mode, "Oku", async x => new { rate = (await x.Rate(currency, date, ct, 1)).ToString(CultureInfo.InvariantCulture) }, ct)));
        app.MapGet("/api/collateral/credits/{id:int}/posting/{stage:int}", (int id, int stage, CollateralService s, CancellationToken ct) => Result(() =>
        {
            // Only credit stages 1 to 3 are accepted here; stage 4 is reached through the plans
            // routes, which hard-code it.
            if (stage is < 1 or > 3) throw new ArgumentException("Akreditif aşaması geçersiz.");
            return s.Posting(stage, id, null, ct);
        }));
        app.MapPost("/api/collateral/credits/{id:int}/posting/{stage:int}", (int id, int stage, CollateralPostingSave input, CollateralService s, CancellationToken ct) => Result(() =>
        {
            if (stage is < 1 or > 3) throw new ArgumentException("Akreditif aşaması geçersiz.");
            return s.Posting(stage, id, input, ct);
        }));
        app.MapGet("/api/collateral/plans/{id:int}/posting", (int id, CollateralService s, CancellationToken ct) => Result(() => s.Posting(4, id, null, ct)));
        app.MapPost("/api/collateral/plans/{id:int}/posting", (int id, CollateralPostingSave input, CollateralService s, CancellationToken ct) => Result(() => s.Posting(4, id, input, ct)));
        // Only guarantees, credits and plans can be saved; any other mode throws, giving 400. Id 0
        // is an insert needing "Ekle", otherwise "Duzenle".
        app.MapPost("/api/collateral/{mode}/save", (string mode, CollateralSave input, CollateralService s, CancellationToken ct)
            => Result(() => mode is "guarantees" or "credits" or "plans"
                ? s.With(mode, input.Id == 0 ? "Ekle" : "Duzenle", async x => new
                {
                    id = mode == "plans" ? await x.UpdatePlans(input, ct) : await x.Save(mode, input, ct)
                }, ct)
                : throw new ArgumentException("Kart kayıt ekranı geçersiz.")));
        app.MapPost("/api/collateral/{mode}/command/{action}", (string mode, string action, CollateralCommand input, CollateralService s, CancellationToken ct)
            => Result(() => s.Command(mode, action, input, ct)));
        app.MapPost("/api/collateral/{mode}/calculate", (string mode, CollateralCalculation input, CollateralService s, CancellationToken ct)
            => Result(() => s.With(mode, "Oku", x => {
                // A zero rate is passed as 1 so the conversion still has a rate to work with; a
                // supplied Amount skips the conversion entirely.
                decimal amount = input.Amount ?? CollateralRules.LocalAmount(
                    input.Foreign, input.Rate == 0 ? 1 : input.Rate, input.Currency);
                (decimal b, decimal e) = CollateralRules.Commission(amount, input.Percent, input.Count);
                return Task.FromResult<object>(new { amount = N(amount), b = N(b), e = N(e) }); }, ct)));
    }

    /// <summary>
    /// Because work is invoked inside the try, synchronous throws from a route lambda, such as the
    /// stage checks, are caught as well. Argument, format and overflow errors become 400,
    /// CardRuleException uses its own status, access denial 403, a missing company 409 and SQL
    /// errors 503 with the SQL error number; any other exception is not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> work) {
        try { return Results.Ok(await work()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (FormatException) { return Results.BadRequest(new { error = "Alan biçimi geçersiz." }); }
        catch (OverflowException) { return Results.BadRequest(new { error = "Tutar veya tarih ERP sınırlarını aşıyor." }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Web App · Kullanıcı/şirket/hesap kapsamı veya işlem yetkisi uygun değil.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException e) { return Results.Problem(title: $"Web App · Teminat işlemi gerçekleştirilemedi (SQL {e.Number}); kayıt değişiklikleri geri alındı.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
    /// <summary>
    /// Invariant culture keeps a dot separator whatever the server culture, so 1234.5m becomes
    /// "1234.5".
    /// </summary>
    internal static string N(decimal n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
