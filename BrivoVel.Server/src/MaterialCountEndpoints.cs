/*
 * Exposes the material count operations as minimal API routes and turns service results and known
 * failures into HTTP responses. Map binds each route to a MaterialCountService call made through
 * With, which receives a string chosen per route, the delegate, the cancellation token and a flag.
 * The flag is true on routes that change data and false on reads. Every handler goes through
 * Result, which awaits the call and converts the listed exception types into status codes.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;
using BrivoVel.Contracts;
using RateLimiterOptions = Microsoft.AspNetCore.RateLimiting.RateLimiterOptions;

namespace BrivoVel.Server;

internal static class MaterialCountEndpoints
{
    /// <summary>
    /// Must run during startup, once the WebApplication is built and before it serves requests, so
    /// the routes are registered; the handlers get MaterialCountService from dependency injection
    /// per request.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/material-counts/definition", (MaterialCountService s, CancellationToken ct) => Result(() => s.Definition(ct)));
        app.MapGet("/api/material-counts", (MaterialCountService s, CancellationToken ct) => Result(() => s.With("Oku", x => x.List(ct), ct, false)));
        // Picks the first argument to With in a fixed order: "Oku" whenever inspect is true, even
        // for id 0. Otherwise id 0 gives "Ekle" and any other id gives "Duzenle". For example,
        // id=0 with inspect omitted gives "Ekle".
        app.MapGet("/api/material-counts/editor", (int id, bool? inspect, MaterialCountService s, CancellationToken ct) => Result(() => s.With(inspect == true ? "Oku" : id == 0 ? "Ekle" : "Duzenle", x => x.Open(id, ct), ct, false)));
        // Query variant: null text filters become empty strings, and `excludeServices != false`
        // treats an omitted flag as true. The active-only filter is always false and no category
        // code list is sent.
        app.MapGet("/api/material-counts/materials", (int warehouseId, DateTime date, string? search, bool? excludeServices, string? category, string? codeFrom, string? codeTo, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Oku", x => x.Materials(warehouseId, date, search ?? "", excludeServices != false, ct, category ?? "", codeFrom ?? "", codeTo ?? "", false, null), ct, false)));
        // Body variant: search and the code range are always empty, and only this route passes the
        // ActiveOnly flag and the CategoryCodes list from the request.
        app.MapPost("/api/material-counts/materials", (MaterialCountListRequest input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Oku", x => x.Materials(input.WarehouseId, input.Date, "", input.ExcludeServices, ct, "", "", "", input.ActiveOnly, input.CategoryCodes), ct, false)));
        app.MapGet("/api/material-counts/numbers", (string department, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Oku", x => x.Numbers(department, ct), ct, false)));
        app.MapGet("/api/material-counts/barcode", (int warehouseId, DateTime date, string value, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Oku", x => x.Barcode(warehouseId, date, value, ct), ct, false)));
        app.MapPost("/api/material-counts/numbers/advance", (MaterialCountNumberRequest input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Number", x => x.AdvanceNumber(input, ct), ct, true)));
        // The same id test as the editor route: id 0 is passed with "Ekle" and an existing id with
        // "Duzenle".
        app.MapPost("/api/material-counts/save", (MaterialCountEdit input, MaterialCountService s, CancellationToken ct) => Result(() => s.With(input.Id == 0 ? "Ekle" : "Duzenle", x => x.Save(input, ct), ct, true)));
        app.MapPost("/api/material-counts/calculate", (MaterialCountEdit input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Oku", x => x.Calculate(input, ct), ct, false)));
        app.MapPost("/api/material-counts/{id:int}/delete", (int id, MaterialCountCommand input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Cikar", x => x.Delete(id, input, ct), ct, true)));
        app.MapPost("/api/material-counts/{id:int}/status/{closed:bool}", (int id, bool closed, MaterialCountCommand input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Duzenle", x => x.Status(id, closed, input, ct), ct, true)));
        app.MapGet("/api/material-counts/{id:int}/mobile", (int id, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Oku", x => x.Mobile(id, ct), ct, false)));
        app.MapPost("/api/material-counts/{id:int}/mobile", (int id, MaterialCountMobile input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Duzenle", x => x.AddMobile(id, input, ct), ct, true)));
        // A single route serves both removal and update; the Delete flag in the body selects
        // "Cikar" or "Duzenle".
        app.MapPost("/api/material-counts/{id:int}/mobile/change", (int id, MaterialCountMobileChange input, MaterialCountService s, CancellationToken ct) => Result(() => s.With(input.Delete ? "Cikar" : "Duzenle", x => x.ChangeMobile(id, input, ct), ct, true)));
        app.MapPost("/api/material-counts/{id:int}/mobile/quantities", (int id, MaterialCountMobileBatch input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Duzenle", x => x.MobileQuantities(id, input, ct), ct, true)));
        app.MapPost("/api/material-counts/{id:int}/mobile/import", (int id, MaterialCountMobileImport input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Duzenle", x => x.ImportMobile(id, input, ct), ct, true)));
        app.MapPost("/api/material-counts/{id:int}/control", (int id, MaterialCountControl input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Duzenle", x => x.Control(id, input, ct), ct, true)));
        // The flag is false only for the operations "preview" and "cost". Any other operation
        // name, including an unknown one, is passed with true.
        app.MapPost("/api/material-counts/{id:int}/controlled/{operation}", (int id, string operation, MaterialCountControlledRequest input, MaterialCountService s, CancellationToken ct) => Result(() => s.With("Duzenle", x => x.Controlled(id, operation, input, ct), ct, operation is not ("preview" or "cost"))));
    }

    /// <summary>
    /// The lambda is invoked inside the try, so exceptions thrown synchronously before its first
    /// await are also caught. Exception types not listed here escape this method unhandled.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        // Success is always 200, even when the service returns null. ArgumentException and its
        // subclasses become 400 with the message wrapped in Payload. CardRuleException supplies
        // its own status code. A SqlException gives 503 and shows only its error number, not its
        // message.
        try { return Results.Ok(await action()); }
        catch (ArgumentException exception) { return Results.BadRequest(new Payload<string?>(exception.Message)); }
        catch (CardRuleException exception) { return Results.Problem(statusCode: exception.Status, detail: exception.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Sayım, şirket veya bölüm için işlem yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException exception) { return Results.Problem(statusCode: 503, detail: $"Sayım işlemi tamamlanamadı (SQL {exception.Number})."); }
    }
}
