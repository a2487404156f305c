/*
 * Registers the bank module's HTTP routes on a minimal-API WebApplication. Each route is a thin
 * lambda that binds route, query or body values plus the injected BankService and the request
 * CancellationToken, then hands one service call to the shared Result wrapper. Result awaits that
 * call, returns its value as 200 OK, and turns a fixed set of exception types into error
 * responses. MapPostSave is called from Map, so the two account-closing routes are added together
 * with the rest whenever Map runs during startup.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class BankEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The closing routes are registered first, before every other bank route.
        MapPostSave(app);
        app.MapGet("/api/bank/mappings", (BankService service, CancellationToken ct) => Result(() => service.MappingList(ct)));
        app.MapGet("/api/bank/mappings/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.MappingOpen(id, ct)));
        app.MapPost("/api/bank/mappings", (BankMappingSave input, BankService service, CancellationToken ct) => Result(() => service.MappingSave(input, ct)));
        app.MapPost("/api/bank/mappings/delete", (BankMappingCommand input, BankService service, CancellationToken ct) => Result(() => service.MappingDelete(input, ct)));
        // When the parent query value is absent, 0 is passed to the service as the parent id.
        app.MapGet("/api/bank/tracking/{kind}", (string kind, int? parent, BankService service, CancellationToken ct) => Result(() => service.TrackingList(kind, parent ?? 0, ct)));
        // The copy flag is true only when the query says copy=true, so a missing value or
        // copy=false both open the record normally.
        app.MapGet("/api/bank/tracking/{kind}/editor/{id:int}", (string kind, int id, bool? copy, BankService service, CancellationToken ct) => Result(() => service.TrackingOpen(kind, id, copy == true, ct)));
        app.MapPost("/api/bank/tracking/{kind}", (string kind, BankTrackingSave input, BankService service, CancellationToken ct) => Result(() => service.TrackingSave(kind, input, ct)));
        app.MapGet("/api/bank/tracking/{kind}/{id:int}/delete-preview", (string kind, int id, BankService service, CancellationToken ct) => Result(() => service.TrackingDeletePreview(kind, id, ct)));
        app.MapPost("/api/bank/tracking/{kind}/delete", (string kind, BankTrackingCommand input, BankService service, CancellationToken ct) => Result(() => service.TrackingDelete(kind, input, ct)));
        app.MapGet("/api/bank/tracking/pos/{id:int}/movements", (int id, BankService service, CancellationToken ct) => Result(() => service.TrackingPosMovements(id, ct)));
        app.MapPost("/api/bank/tracking/loan-schedule", (LoanScheduleRequest input, BankService service, CancellationToken ct) => Result(() => service.CalculateLoanSchedule(input, ct)));
        // This POST reads no body, so the service gets only the cancellation token.
        app.MapPost("/api/bank/live/preview", (BankService service, CancellationToken ct) => Result(() => service.LivePreview(ct)));
        app.MapPost("/api/bank/live/refresh", (BankLiveRefresh input, BankService service, CancellationToken ct) => Result(() => service.RefreshLive(input, ct)));
        app.MapGet("/api/bank/live/movements/{accountId:int}", (int accountId, BankService service, CancellationToken ct) => Result(() => service.LiveMovements(accountId, ct)));
        app.MapPost("/api/bank/live/fetch", (BankLiveImport input, BankService service, CancellationToken ct) => Result(() => service.FetchLiveMovements(input, ct)));
        app.MapGet("/api/bank/live/match-preview/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveMatchPreview(id, ct)));
        app.MapGet("/api/bank/live/prepare/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.PrepareLivePosting(id, ct)));
        // Match and unmatch use the same command type and service method; the boolean is false
        // here and true on the unmatch route below.
        app.MapPost("/api/bank/live/match", (BankLiveMatchCommand input, BankService service, CancellationToken ct) => Result(() => service.LiveMatch(input, false, ct)));
        app.MapPost("/api/bank/live/unmatch", (BankLiveMatchCommand input, BankService service, CancellationToken ct) => Result(() => service.LiveMatch(input, true, ct)));
        app.MapPost("/api/bank/live/vouchers", (BankLiveVoucherPost input, BankService service, CancellationToken ct) => Result(() => service.PostLiveVoucher(input, ct)));
        app.MapPost("/api/bank/live/invoices", (BankLiveInvoicePost input, BankService service, CancellationToken ct) => Result(() => service.PostLiveInvoice(input, ct)));
        // An absent search becomes an empty string. The voucher lookup routes further down pass a
        // missing search through as null.
        app.MapGet("/api/bank/card-codes/{kind}", (string kind, string? search, BankService service, CancellationToken ct) => Result(() => service.CardCodes(kind, search ?? "", ct)));
        app.MapGet("/api/bank/cards/{kind}", (string kind, BankService service, CancellationToken ct) => Result(() => service.Cards(kind, ct)));
        // OpenCard takes the token before the copy flag, unlike TrackingOpen, so argument order
        // differs between the two editors.
        app.MapGet("/api/bank/cards/{kind}/{id:int}", (string kind, int id, bool? copy, BankService service, CancellationToken ct) => Result(() => service.OpenCard(kind, id, ct, copy == true)));
        app.MapPost("/api/bank/cards/{kind}", (string kind, BankSaveRequest input, BankService service, CancellationToken ct) => Result(() => service.SaveCard(kind, input, ct)));
        app.MapGet("/api/bank/vouchers", (BankService service, CancellationToken ct) => Result(() => service.Vouchers(ct)));
        app.MapPost("/api/bank/voucher-calculation", (BankVoucherCalculation input, BankService service, CancellationToken ct) => Result(() => service.CalculateVoucher(input, ct)));
        // type, currency and date are non-nullable query values, so a request missing any of them
        // is rejected by the framework before this lambda runs.
        app.MapGet("/api/bank/voucher-rate", (int type, int currency, DateTime date, BankService service, CancellationToken ct) => Result(() => service.VoucherRate(type, currency, date, ct)));
        // A missing type defaults to 1 (for example, /voucher-editor/5 opens id 5 with type 1).
        // inspect and copy are true only when the query passes true.
        app.MapGet("/api/bank/voucher-editor/{id:int}", (int id, int? type, bool? inspect, bool? copy, BankService service, CancellationToken ct) => Result(() => service.OpenVoucher(id, type ?? 1, ct, inspect == true, copy == true)));
        // Unlike the voucher editor, type is required here and has no default.
        app.MapGet("/api/bank/invoice-editor/{id:int}", (int id, int type, bool? inspect, BankService service, CancellationToken ct) => Result(() => service.OpenBankInvoice(id, type, inspect == true, ct)));
        app.MapGet("/api/bank/invoice-catalog", (int type, string department, BankService service, CancellationToken ct) => Result(() => service.BankInvoiceCatalog(type, department, ct)));
        app.MapGet("/api/bank/invoice-services", (int type, string? search, BankService service, CancellationToken ct) => Result(() => service.BankInvoiceServices(type, search, ct)));
        // type is read from the query string and the line array from the JSON body.
        app.MapPost("/api/bank/invoice-calculation", (int type, BankServiceInvoiceLine[] lines, BankService service, CancellationToken ct) => Result(() => service.CalculateBankInvoice(type, lines, ct)));
        app.MapPost("/api/bank/invoices", (BankServiceInvoiceInput input, BankService service, CancellationToken ct) => Result(() => service.SaveBankInvoice(input, ct)));
        app.MapGet("/api/bank/invoices/{id:int}/delete-preview", (int id, BankService service, CancellationToken ct) => Result(() => service.BankInvoiceDeletePreview(id, ct)));
        app.MapPost("/api/bank/invoices/delete", (BankVoucherCommand input, BankService service, CancellationToken ct) => Result(() => service.DeleteBankInvoice(input, ct)));
        app.MapGet("/api/bank/voucher-catalog", (BankService service, CancellationToken ct) => Result(() => service.VoucherCatalog(ct)));
        app.MapGet("/api/bank/voucher-accounting", (string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherAccounting(search, ct)));
        app.MapGet("/api/bank/voucher-pos", (string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherPos(search, ct)));
        app.MapGet("/api/bank/voucher-dbs", (int type, string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherDbs(type, search, ct)));
        app.MapGet("/api/bank/voucher-payment-accounts", (int type, string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherPaymentAccounts(type, search, ct)));
        app.MapGet("/api/bank/voucher-customers", (string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherCustomers(search, ct)));
        app.MapGet("/api/bank/voucher-numbers", (int type, string department, BankService service, CancellationToken ct) => Result(() => service.VoucherNumbers(type, department, ct)));
        app.MapPost("/api/bank/vouchers", (BankVoucherSave input, BankService service, CancellationToken ct) => Result(() => service.SaveVoucher(input, ct)));
        app.MapGet("/api/bank/vouchers/{id:int}/delete-preview", (int id, BankService service, CancellationToken ct) => Result(() => service.VoucherDeletePreview(id, ct)));
        app.MapPost("/api/bank/vouchers/delete", (BankVoucherCommand input, BankService service, CancellationToken ct) => Result(() => service.DeleteVoucher(input, ct)));
        // Without an accountId the service is called with 0.
        app.MapGet("/api/bank/movements", (int? accountId, BankService service, CancellationToken ct) => Result(() => service.Movements(accountId ?? 0, ct)));
        app.MapGet("/api/bank/vouchers/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.Voucher(id, ct)));
    }

    /// <summary>
    /// The service call is deferred as a delegate so exceptions thrown while awaiting it are caught
    /// here. Catch order matters only in that ArgumentNullException and ArgumentOutOfRangeException
    /// derive from ArgumentException and land in the first handler. Any exception type not listed
    /// propagates to the ASP.NET Core pipeline.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            var value = await action();
            // Whatever the service returns, including null, is wrapped in a 200 response and
            // serialized as JSON.
            return Results.Ok(value);
        }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, title: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, title: "Banka veya işlem için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, title: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: 503, title: $"Banka bilgileri işlenemedi (SQL {ex.Number})."); }
    }

    /// <summary>
    /// Holds the two routes for a voucher's special account closing, which share VoucherClosing.
    /// </summary>
    private static void MapPostSave(WebApplication app)
    {
        // The GET passes null instead of a command and takes the customer id from the route.
        app.MapGet("/api/bank/vouchers/{id:int}/closing/{customer:int}", (int id, int customer, BankService service, CancellationToken ct) => Result(() => service.VoucherClosing(id, customer, null, ct)));
        // The POST ignores any customer in the URL and uses input.CustomerId from the body along
        // with the full command. A body that fails to bind is rejected by the framework before
        // input is read.
        app.MapPost("/api/bank/vouchers/{id:int}/closing", (int id, SpecialAccountClosingCommand input, BankService service, CancellationToken ct) => Result(() => service.VoucherClosing(id, input.CustomerId, input, ct)));
    }
}
