/*
 * Maps the HTTP routes for online reconciliation and for operational production lists onto
 * injected services. Each online reconciliation handler wraps its service call in Result, which
 * awaits the work, returns it as 200 JSON or as the service's own IResult, and turns known
 * exceptions into problem responses with fixed status codes. The production routes instead run
 * through ProductionResults.Run and service.WithProgram under the program code "5-2-13", passing
 * "Oku" for the list and "Cikar" for delete.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using BrivoVel.Application;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BrivoVel.Server;

static class OnlineReconciliationEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The literal "other" segment outranks the {mode} parameter through routing precedence,
        // not through registration order.
        app.MapGet("/api/online-reconciliation/other/details", (OnlineReconciliationService s,CancellationToken ct) => Result(() => s.OtherDetails(ct)));
        // GET and POST share EmailBook: GET passes null as input and POST passes the body.
        app.MapGet("/api/online-reconciliation/{mode}/emails", (string mode,OnlineReconciliationService s,CancellationToken ct) => Result(() => s.EmailBook(mode,null,ct)));
        app.MapPost("/api/online-reconciliation/{mode}/emails", (string mode,OnlineEmailWrite input,OnlineReconciliationService s,CancellationToken ct) => Result(() => s.EmailBook(mode,input,ct)));
        app.MapPost("/api/online-reconciliation/settings/test", (OnlineReconciliationService s,CancellationToken ct) => Result(() => s.Test(ct)));
        app.MapGet("/api/online-reconciliation/{mode}/{id:int}/transcript", (string mode,int id,OnlineReconciliationService s,CancellationToken ct) => Result(() => s.Transcript(mode,id,ct)));
        // The send, call and command routes all reach the same Command method, so any difference
        // between them must come from the OnlineCommand body.
        app.MapPost("/api/online-reconciliation/{mode}/send", (string mode,OnlineCommand input,OnlineReconciliationService s,CancellationToken ct) => Result(() => s.Command(mode,input,ct)));
        app.MapPost("/api/online-reconciliation/{mode}/call", (string mode,OnlineCommand input,OnlineReconciliationService s,CancellationToken ct) => Result(() => s.Command(mode,input,ct)));
        app.MapGet("/api/online-reconciliation/{mode}", (string mode,OnlineReconciliationService s,CancellationToken ct) => Result(() => s.List(mode,ct)));
        app.MapGet("/api/online-reconciliation/{mode}/{id:int}", (string mode,int id,OnlineReconciliationService s,CancellationToken ct) => Result(() => s.Open(mode,id,ct)));
        // Since C# 5, foreach gives each iteration a fresh variable, so each of the three lambdas
        // keeps its own command value, e.g. "prepare".
        foreach(var command in new[]{ "save","prepare","create" })
            app.MapPost("/api/online-reconciliation/{mode}/" + command,(string mode,OnlineWrite input,OnlineReconciliationService s,CancellationToken ct)=> Result(()=>s.Write(mode,command,input,ct)));
        app.MapPost("/api/online-reconciliation/{mode}/command",(string mode,OnlineCommand input,OnlineReconciliationService s,CancellationToken ct)=>Result(()=>s.Command(mode,input,ct)));
        // File returns a (bytes, content type, file name) tuple; it is wrapped in Results.File,
        // and because that is an IResult, Result returns it unchanged instead of wrapping it in
        // Ok.
        app.MapGet("/api/online-reconciliation/{mode}/{id:int}/file/{kind}",(string mode,int id,string kind,OnlineReconciliationService s,CancellationToken ct)=> Result(async()=>{var(b,t,n)=await s.File(mode,id,kind,ct);return Results.File(b,t,n);}));
    }
    /// <summary>
    /// Exceptions not listed here, such as cancellation, are not caught and propagate to the host.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> work)
    {
        try
        {
            var value=await work();
            return value is IResult direct ? direct : Results.Ok(value);
        }
        catch(CardRuleException exception)
        {
            // CardRuleException carries its own status code, so the service decides it.
            return Results.Problem(statusCode: exception.Status, detail: exception.Message);
        }
        catch(ErpAccessDeniedException)
        {
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Web App · E-Mutabakat işlemi veya cari için yetkiniz bulunmuyor.");
        }
        catch(CompanySelectionRequiredException)
        {
            return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin.");
        }
        catch(SqlException exception)
        {
            // Only the SQL error number reaches the client, never the SqlException message.
            return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: $"Web App · E-Mutabakat işlemi tamamlanamadı (SQL {exception.Number}).");
        }
        catch(HttpRequestException)
        {
            // Network, XML and JSON failures are all reported as 502, treating them as upstream
            // service problems.
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Web App · E-Mutabakat servisine ulaşılamadı.");
        }
        catch(System.Xml.XmlException)
        {
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Web App · E-Mutabakat servis yanıtı okunamadı.");
        }
        catch(Newtonsoft.Json.JsonException)
        {
            return Results.Problem(statusCode: StatusCodes.Status502BadGateway, detail: "Web App · Arama servis yanıtı okunamadı.");
        }
        catch(ArgumentException)
        {
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: "Web App · E-Mutabakat isteği geçersiz.");
        }
    }
}

/// <summary>
/// One row of the email book that EmailBook returns or receives.
/// </summary>
sealed record OnlineEmailRow(int Id,string? Version,string Email,string EmailBform);
sealed record OnlineEmailWrite(string? Scope,OnlineEmailRow[]? Rows);

static class OperationalProductionEndpoints
{
    /// <summary>
    /// Both production routes run under this one program code, so the read and delete rights are
    /// checked against the same program.
    /// </summary>
    internal const string Program = "5-2-13";

    internal static void Map(WebApplication app)
    {
        // A missing period becomes "month" and a missing orderId becomes 0 before OperationalList
        // is called.
        app.MapGet("/api/production/operational-productions", (string? period, int? orderId, ProductionDocumentService service, CancellationToken ct)
            => ProductionResults.Run(() => service.WithProgram(Program, "Oku", async (c, context, timeout) =>
            {
                var scope = context.Scope;
                // The response reports whether the caller also holds the "Cikar" right under this
                // program, which the delete route requires.
                var canDelete = await service.Permission("Cikar", ct, Program);
                var store = new ProductionDocumentStore(c, context, timeout, false);
                var payload = await store.OperationalList(period ?? "month", orderId ?? 0, ct);
                return new { scope, canDelete, payload };
            }, ct)));

        // Deletion runs under the "Cikar" action, and OperationalDelete receives the posted
        // command unchanged.
        app.MapPost("/api/production/operational-productions/delete", (ProductionDocumentCommand input, ProductionDocumentService service, CancellationToken ct)
            => ProductionResults.Run(() => service.WithProgram(Program, "Cikar", (c, context, timeout)
                => new ProductionDocumentStore(c, context, timeout, false).OperationalDelete(input, ct), ct)));
    }
}
