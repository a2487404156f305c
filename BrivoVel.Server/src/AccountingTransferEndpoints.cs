/*
 * Registers the minimal-API routes for accounting transfer reports and their report-designer
 * workspaces. Most routes hand the request to AccountingVoucherService and wrap the call in
 * AccountingAuditService.Result. Several service methods serve two routes that differ only in a
 * boolean argument. Runtime routes first get a session from the service and only then pass it to
 * WebReportDesignerHost. Two request records and a catalog of fixed document and payment type
 * labels sit alongside.
 */
using Microsoft.AspNetCore.Http.Headers;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class AccountingTransferEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/accounting-transfer/options", async (string mode, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferOptions(mode, ct)));
        app.MapPost("/api/accounting-transfer/report", async (AccountingTransferFilter f, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferReport(f, ct)));
        // Preview and save call the same TransferRounding method and differ only in the flag,
        // false here and true on the save route.
        app.MapPost("/api/accounting-transfer/rounding/preview", async (AccountingRoundingRequest f, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferRounding(f, false, ct)));
        app.MapPost("/api/accounting-transfer/rounding/save", async (AccountingRoundingRequest f, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferRounding(f, true, ct)));
        app.MapGet("/api/accounting-transfer/detail", async (string mode, int id, int hidden, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferDetail(mode, id, hidden, ct)));
    }
}
/// <summary>
/// The defaults let a request body carry only Filter, with LegacyLayoutId 0 and RowIds and Version
/// left null.
/// </summary>
internal sealed record AccountingTransferWorkspace(AccountingTransferFilter Filter, int LegacyLayoutId = 0, int[]? RowIds = null, string? Version = null);
internal static class AccountingTransferWorkspaceEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/accounting-transfer/{mode}/workspace", async (string mode, AccountingTransferWorkspace f, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferWorkspace(mode, f, host, ct)));
        app.MapGet("/api/accounting-transfer/{mode}/legacy", async (string mode, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferLegacy(mode, ct)));
        // Delete and set-default share TransferLegacyMutate, with true for delete and false for
        // default.
        app.MapPost("/api/accounting-transfer/{mode}/legacy/delete", async (string mode, AccountingLegacyDefault f, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferLegacyMutate(mode, f, true, ct)));
        app.MapPost("/api/accounting-transfer/{mode}/legacy/default", async (string mode, AccountingLegacyDefault f, AccountingVoucherService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferLegacyMutate(mode, f, false, ct)));
        app.MapPost("/api/accounting-transfer/{mode}/legacy/save", async (string mode, AccountingLegacySave f, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.TransferLegacySave(mode, f, host, ct)));
        // TransferSession is awaited before host.Close, so if it throws, Close is never reached
        // and the session stays open; on success the route returns { ok = true }.
        app.MapPost("/api/accounting-transfer/{mode}/runtime/{id:guid}/close", async (string mode, Guid id, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(async () => { await s.TransferSession(mode, id, host, ct); host.Close(id); return new { ok = true }; }));
        // The catch-all {**resource} segment accepts any deeper path, under both GET and POST, so
        // every runtime request for one session id goes through this single handler.
        app.MapMethods("/api/accounting-transfer/{mode}/runtime/{id:guid}/{**resource}", new[] { "GET", "POST" }, async (string mode, Guid id, string resource, HttpContext context, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) =>
        {
            // This route handles its own errors instead of going through
            // AccountingAuditService.Result. The prefix passed to Proxy is this route's base path
            // for the same mode and id, ending in a slash. The handler returns Results.Empty, so
            // it adds no body of its own after the proxy call. CardRuleException keeps its own
            // status code, access denial becomes 403, and any other exception propagates.
            try { var session = await s.TransferSession(mode, id, host, ct); await host.Proxy(session, resource, context, ct, "/api/accounting-transfer/" + mode + "/runtime/" + id + "/"); return Results.Empty; }
            catch (CardRuleException exception) { return Results.Problem(title: exception.Message, statusCode: exception.Status); }
            catch (ErpAccessDeniedException) { return Results.Problem(title: "Rapor çalışma alanına erişilemiyor.", statusCode: 403); }
        });
    }
}
/// <summary>
/// Only Operation and Ids are required; Version and Scope default to null and Confirmed to false.
/// </summary>
internal sealed record AccountingVoucherBatch(string Operation, int[] Ids, string? Version = null, string? Scope = null, bool Confirmed = false);
internal static class AccountingVoucherCatalog
{
    /// <summary>
    /// Fixed label lists shared as static readonly arrays; the array references can't be
    /// reassigned, but their elements are not protected from change.
    /// </summary>
    internal static readonly string[] DocumentTypes = ["Çek", "Fatura", "Müşteri Sipariş Belgesi", "Satıcı Sipariş Belgesi", "Senet", "Navlun", "Makbuz ", "Diğer"];
    internal static readonly string[] PaymentTypes = ["", "Nakit", "Cari Vadeli", "Kredi Kartı", "Banka", "Çek", "Senet", "Teminat Mekbudu", "Dbs"];
}
