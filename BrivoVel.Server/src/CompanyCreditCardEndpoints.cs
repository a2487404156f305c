/*
 * Exposes the company credit card operations as minimal API HTTP routes. Each handler gets
 * CompanyCreditCardService and the request's cancellation token by injection and hands its work to
 * Result, which returns 200 with the value or maps known exceptions to status codes. Most routes
 * call the service through With, giving an area string and an action string picked per route
 * before the work delegate. Saves and commands wrap the returned int key in KeyOut<int>, so every
 * route returns an object. Map registers the list route and then calls MapCommands.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using BrivoVel.Application;
using BrivoVel.Contracts;

internal static class CompanyCreditCardEndpoints
{
    /// <summary>
    /// Normalises the detail mode to an area name: null and "movements" give "movements", and
    /// "approve" and "finalize" pass through unchanged. Any other value throws ArgumentException,
    /// which Result returns as a 400. For example, "approve" gives "approve" and "x" gives a 400.
    /// </summary>
    private static string DetailArea(string? mode)
        => mode is null or "movements" ? "movements" :
            mode is "approve" or "finalize" ? mode :
            throw new ArgumentException("Harcama modu geçersiz.");

    /// <summary>
    /// Registers every route except the list route. Each lambda runs only inside Result, so
    /// exceptions thrown while building the With arguments, such as by DetailArea, still become
    /// HTTP responses.
    /// </summary>
    private static void MapCommands(WebApplication app)
    {
        // The rate, calculate, closing-open and catalog routes call the service directly and skip
        // With and its area and action strings.
        app.MapGet("/api/company-credit-cards/vouchers/rate", (int currency, DateTime date, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.VoucherRate(currency, date, ct)));
        app.MapPost("/api/company-credit-cards/vouchers/calculate", (CompanyCardCalculation input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.Calculate(input, ct)));
        app.MapGet("/api/company-credit-cards/closing/{customer:int}", (int customer, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.OpenClosing(customer, ct)));
        // Closing special accounts uses the "vouchers" area with "Duzenle", not an area of its
        // own.
        app.MapPost("/api/company-credit-cards/closing", (SpecialAccountClosingCommand input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Duzenle", x => x.CloseSpecialAccounts(input, ct), ct)));
        // Missing search and department become empty strings, so Catalog never gets null for them.
        app.MapGet("/api/company-credit-cards/catalog/{area}", (string area, string? search, string? department, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.Catalog(area, search ?? "", department ?? "", ct)));
        // Id 0 or copy=true selects "Ekle", otherwise "Duzenle". For example, id 5 with no copy
        // gives "Duzenle", and id 5 with copy=true gives "Ekle".
        app.MapGet("/api/company-credit-cards/cards/{id:int}", (int id, bool? copy, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("cards", id == 0 || copy == true ? "Ekle" : "Duzenle", x => x.OpenCard(id, copy == true, ct), ct)));
        // The action follows the body's Id, with 0 meaning a new card. The saved key is wrapped in
        // KeyOut<int>.
        app.MapPost("/api/company-credit-cards/cards", (CompanyCardSave input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("cards", input.Id == 0 ? "Ekle" : "Duzenle", async x => new KeyOut<int>(await x.SaveCard(input, ct)), ct)));
        app.MapGet("/api/company-credit-cards/cards/{id:int}/delete-preview", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("cards", "Cikar", x => x.DeleteCardPreview(id, ct), ct)));
        app.MapPost("/api/company-credit-cards/cards/delete", (CompanyCardCommand input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("cards", "Cikar", async x => new KeyOut<int>(await x.DeleteCard(input, ct)), ct)));
        app.MapGet("/api/company-credit-cards/details/{id:int}", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("movements", "Oku", x => x.OpenDetail(id, ct), ct)));
        app.MapPost("/api/company-credit-cards/details", (CompanyCardDetailSave input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("movements", "Duzenle", async x => new KeyOut<int>(await x.SaveDetail(input, ct)), ct)));
        // DetailArea(mode) runs twice, once as the With area and once as the argument to
        // Selection, so both get the same normalised value.
        app.MapPost("/api/company-credit-cards/details/selection", (int[] input, string? mode, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With(DetailArea(mode), "Oku", x => x.Selection(input, ct, DetailArea(mode)), ct)));
        app.MapPost("/api/company-credit-cards/details/reschedule", (CompanyCardReschedule input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("movements", "Duzenle", async x => new KeyOut<int>(await x.Reschedule(input, ct)), ct)));
        // Action "finalize" forces the "finalize" area whatever Mode holds; otherwise the area
        // comes from DetailArea(Mode). Actions "approve", "unapprove" and "finalize" use "Oku",
        // and all others use "Duzenle". For example, Action "approve" with Mode null gives area
        // "movements" with "Oku".
        app.MapPost("/api/company-credit-cards/details/commands", (CompanyCardBatch input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With(input.Action == "finalize" ? "finalize" : DetailArea(input.Mode), input.Action is "approve" or "unapprove" or "finalize" ? "Oku" : "Duzenle", async x => new KeyOut<int>(await x.Batch(input, ct)), ct)));
        app.MapGet("/api/company-credit-cards/finalized/{id:int}", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("finalized", "Duzenle", x => x.OpenFinalized(id, ct), ct)));
        app.MapPost("/api/company-credit-cards/finalized", (CompanyCardFinalizedSave input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("finalized", "Duzenle", async x => new KeyOut<int>(await x.SaveFinalized(input, ct)), ct)));
        // The delete preview for finalized records returns OpenFinalized under the "Cikar" action
        // rather than a separate preview call.
        app.MapGet("/api/company-credit-cards/finalized/{id:int}/delete-preview", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("finalized", "Cikar", x => x.OpenFinalized(id, ct), ct)));
        app.MapPost("/api/company-credit-cards/finalized/delete", (CompanyCardCommand input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("finalized", "Cikar", async x => new KeyOut<int>(await x.DeleteFinalized(input, ct)), ct)));
        // A missing mode is passed to OpenVoucher as "normal".
        app.MapGet("/api/company-credit-cards/vouchers/{id:int}", (int id, bool? copy, string? mode, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", id == 0 || copy == true ? "Ekle" : "Duzenle", x => x.OpenVoucher(id, copy == true, mode ?? "normal", ct), ct)));
        app.MapPost("/api/company-credit-cards/vouchers", (CompanyCardVoucherSave input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", input.Id == 0 ? "Ekle" : "Duzenle", async x => new KeyOut<int>(await x.SaveVoucher(input, ct)), ct)));
        app.MapGet("/api/company-credit-cards/vouchers/{id:int}/delete-preview", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Cikar", x => x.DeleteVoucherPreview(id, ct), ct)));
        app.MapPost("/api/company-credit-cards/vouchers/delete", (CompanyCardCommand input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Cikar", async x => new KeyOut<int>(await x.DeleteVoucher(input, ct)), ct)));
        app.MapGet("/api/company-credit-cards/vouchers/{id:int}/accounting", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Duzenle", x => x.AccountingCodes(id, ct), ct)));
        app.MapGet("/api/company-credit-cards/vouchers/{id:int}/related", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Oku", x => x.Related(id, ct), ct)));
        app.MapGet("/api/company-credit-cards/vouchers/{id:int}/follow-up", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Oku", x => x.FollowUp(id, ct), ct)));
        app.MapPost("/api/company-credit-cards/vouchers/accounting-codes", (CompanyCardAccountingCodes input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Duzenle", async x => new KeyOut<int>(await x.SaveAccountingCodes(input, ct)), ct)));
        // This route and mark-accounting are the only ones that pass a trailing true to With.
        app.MapPost("/api/company-credit-cards/vouchers/post-accounting", (CompanyCardCommand input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Duzenle", async x => new KeyOut<int>(await x.PostAccounting(input, ct)), ct, true)));
        app.MapPost("/api/company-credit-cards/vouchers/mark-accounting", (CompanyCardCommand input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Duzenle", async x => new KeyOut<int>(await x.MarkAccounting(input, ct)), ct, true)));
        app.MapGet("/api/company-credit-cards/vouchers/{id:int}/entrust-preview", (int id, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Duzenle", x => x.EntrustPreview(id, ct), ct)));
        app.MapPost("/api/company-credit-cards/vouchers/entrust", (CompanyCardEntrust input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", "Duzenle", async x => new KeyOut<int>(await x.Entrust(input, ct)), ct)));
        // The action comes from the route segment and is handed to VoucherState. "approve" and
        // "unapprove" use "Oku", and any other segment uses "Duzenle".
        app.MapPost("/api/company-credit-cards/vouchers/state/{action}", (string action, CompanyCardCommand input, CompanyCreditCardService s, CancellationToken ct) => Result(() => s.With("vouchers", action is "approve" or "unapprove" ? "Oku" : "Duzenle", async x => new KeyOut<int>(await x.VoucherState(input, action, ct)), ct)));
    }

    /// <summary>
    /// Awaits the work and returns 200 with its result. Catches are tried in order:
    /// ArgumentException and its subclasses give a 400 with the exception message, and
    /// OverflowException gives a 400 with a fixed message. CardRuleException uses its own Status
    /// code. Access-denied gives 403 and missing company selection gives 409. SqlException gives
    /// 503 with the SQL error number in the detail. Any other exception is not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> work)
    {
        try { return Results.Ok(await work()); }
        catch (ArgumentException exception) { return Results.BadRequest(new MessageOut<string>(exception.Message)); }
        catch (OverflowException) { return Results.BadRequest(new MessageOut<string>("Tutar veya tarih ERP sınırlarını aşıyor.")); }
        catch (CardRuleException exception) { return Results.Problem(title: null, type: null, statusCode: exception.Status, detail: exception.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: null, type: null, statusCode: 403, detail: "Web App · Kredi kartı işlemi için kullanıcı/şirket/yetki kapsamı uygun değil."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: null, type: null, statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException exception) { return Results.Problem(title: null, type: null, statusCode: 503, detail: $"Web App · Kredi kartı işlemi kaydedilemedi (SQL {exception.Number}); değişiklikler geri alındı."); }
    }

    /// <summary>
    /// Entry point for this class. The list route goes first, then all command routes through
    /// MapCommands.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // The mode segment goes to Read unchecked. A missing cardId becomes 0 and a missing unpaid
        // becomes false, while unapproved and unfinalized stay nullable.
        app.MapGet("/api/company-credit-cards/{mode}", (string mode, int? cardId, DateTime? from, DateTime? to, bool? unpaid, bool? unapproved, bool? unfinalized, CompanyCreditCardService service, CancellationToken ct) =>
            Result(() => service.Read(mode, cardId ?? 0, ct, from, to, unpaid == true, unapproved, unfinalized)));
        MapCommands(app);
    }
}
