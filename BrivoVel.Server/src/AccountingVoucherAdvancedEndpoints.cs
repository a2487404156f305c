/*
 * Maps the advanced accounting routes: general trial, report options and pivot layouts, legacy
 * report layouts, report workspace sessions, and voucher batch and transfer work. Most routes
 * delegate to AccountingVoucherService through Result, which sends the returned object as 200 OK
 * and maps argument, rule and access errors to 400, rule-specific and 403 responses. Workspace
 * routes also take WebReportDesignerHost. The service resolves a session id with
 * ReportWorkspaceScope before the host closes it or proxies requests into it. Batch and transfer
 * routes come in preview and commit pairs that call one service method and differ only in a
 * boolean.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal static class AccountingVoucherAdvancedEndpoints
{
    internal static void Map(WebApplication app)
    {

        _ = app.MapGet("/api/accounting/general-trial/options", (AccountingVoucherService s, CancellationToken ct) => Result(() => s.GeneralTrialOptions(ct)));
        _ = app.MapPost("/api/accounting/general-trial", (GeneralTrialFilter input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.GeneralTrial(input, ct)));
        _ = app.MapGet("/api/accounting/reports/options", (string mode, AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportOptions(mode, ct)));
        _ = app.MapPost("/api/accounting/reports", (AccountingReportFilter input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Report(input, ct)));
        _ = app.MapGet("/api/accounting/reports/layouts", (AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportLayouts(ct)));
        _ = app.MapPost("/api/accounting/reports/layouts", (PivotLayoutSave input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportLayoutSave(input, ct)));
        _ = app.MapPost("/api/accounting/reports/layouts/delete", (PivotLayoutDelete input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportLayoutDelete(input, ct)));
        _ = app.MapGet("/api/accounting/reports/legacy", (AccountingVoucherService s, CancellationToken ct) => Result(() => s.LegacyReportLayouts(ct)));
        // Saving a legacy layout needs the designer host as well as the service.
        _ = app.MapPost("/api/accounting/reports/legacy/save", (AccountingLegacySave input, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.SaveLegacyReportLayout(input, host, ct)));
        _ = app.MapPost("/api/accounting/reports/legacy/delete", (AccountingLegacyDefault input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.DeleteLegacyReportLayout(input, ct)));
        _ = app.MapPost("/api/accounting/reports/legacy/default", (AccountingLegacyDefault input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.SetLegacyReportDefault(input, ct)));
        _ = app.MapPost("/api/accounting/reports/workspace", (AccountingWorkspaceOpen input, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.OpenReportWorkspace(input, host, ct)));
        // ReportWorkspaceScope runs first and its result is discarded; if it throws, host.Close is
        // never reached, so a session is closed only after the service has resolved it for this
        // caller.
        _ = app.MapPost("/api/accounting/reports/runtime/{id:guid}/close", (Guid id, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => Result(async () => { _ = await s.ReportWorkspaceScope(id, host, ct); host.Close(id); return new OkBool(true); }));
        // The catch-all {**resource} segment captures the rest of the path, so any nested resource
        // under a session id reaches this one handler for both GET and POST.
        _ = app.MapMethods("/api/accounting/reports/runtime/{id:guid}/{**resource}", new[] { "GET", "POST" }, async (Guid id, string resource, HttpContext context, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) =>
        {
            try
            {
                // The session is resolved before proxying, so a rule or access failure yields a
                // problem response and the host is not called.
                var session = await s.ReportWorkspaceScope(id, host, ct);
                // The route prefix with this session id is passed to the proxy alongside the
                // captured resource and the live HttpContext.
                await host.Proxy(session, resource, context, ct, $"/api/accounting/reports/runtime/{id}/", null);
                // The proxy call has already written the response through the context, so an empty
                // result is returned and nothing more is added.
                return Results.Empty;
            }
            catch (CardRuleException ex)
            {
                // This handler catches only these two exception types itself; it does not go
                // through Result.
                return Results.Problem(title: null, detail: ex.Message, statusCode: ex.Status);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.Problem(title: null, detail: "Muhasebe raporu oturumuna erişilemiyor.", statusCode: 403);
            }
        });
        // false asks Batch for a preview; the route below passes true with the same input.
        _ = app.MapPost("/api/accounting/vouchers/batch-preview", (AccountingVoucherBatch input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Batch(input, false, ct)));
        _ = app.MapPost("/api/accounting/vouchers/batch", (AccountingVoucherBatch input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Batch(input, true, ct)));
        // year is optional and passed through as a nullable value; code and currency come from the
        // query string.
        _ = app.MapGet("/api/accounting/vouchers/account", (string code, int? year, string currency, AccountingVoucherService s, CancellationToken ct) => Result(() => s.AccountRead(code, year, currency, ct)));
        _ = app.MapGet("/api/accounting/vouchers/targets", (AccountingVoucherService s, CancellationToken ct) => Result(() => s.Targets(ct)));
        // Transfer follows the same pattern: false here for preview, true on the next route.
        _ = app.MapPost("/api/accounting/vouchers/transfer-preview", (AccountingVoucherTransfer input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Transfer(input, false, ct)));
        _ = app.MapPost("/api/accounting/vouchers/transfer", (AccountingVoucherTransfer input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Transfer(input, true, ct)));
    }

    /// <summary>
    /// Same mapping as the handler wrappers above, but the 403 message here refers to the
    /// accounting operation or the target company.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ArgumentException ex)
        {
            return Results.BadRequest(new ApiMessage(ex.Message));
        }
        catch (CardRuleException ex)
        {
            return Results.Problem(title: null, detail: ex.Message, statusCode: ex.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: null, detail: "Muhasebe işlemi veya hedef şirket için yetkiniz bulunmuyor.", statusCode: 403);
        }
    }

}

/// <summary>
/// Takes the host environment through its primary constructor; Verify has an empty body, so a call
/// returns at once.
/// </summary>
internal sealed class AccountingVoucherSourceRules(IWebHostEnvironment environment)
{
    internal void Verify()
    {
    }
}

/// <summary>
/// Positional record whose scope, year and month are all strings; record value equality compares
/// all three.
/// </summary>
internal sealed record AdjustmentPeriodPreference(string Scope, string Year, string Month);
