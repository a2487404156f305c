/*
 * Registers the document accounting-code HTTP routes on the web app. Each handler takes route
 * values, optional query strings or a JSON body, calls one DocumentAccountingCodeService method,
 * and hands that call to Result. Result turns the returned value into a 200 response and known
 * exceptions into error responses. Posting routes are mapped per document kind, with Cash on its
 * own route and body type, while the other routes take the kind as a route value. Map must run
 * during startup, before the app starts serving, and the service is injected into each handler.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DocumentAccountingCodeEndpoints
{
        internal static void Map(WebApplication app)
        {
            // Invoice, Bank, Customer and CompanyCard share one GET/POST handler pair that takes
            // FinancePostingSave; Cash is mapped separately below with CashPostingSave.
            foreach (var postingKind in new[] { "Invoice", "Bank", "Customer", "CompanyCard" })
            {
                // Each iteration's handlers capture this string, so for example the Bank routes
                // call PostDocument with "Bank".
                var source = postingKind;

                // The GET form passes null as the input, and the POST form below passes the bound
                // body to the same PostDocument call.
                app.MapGet("/api/document-accounting-codes/" + source + "/{id:int}/posting",
                    async (int id, DocumentAccountingCodeService service, CancellationToken cancellationToken) =>
                        await Result(() => service.PostDocument(source, id, null, cancellationToken)));

                app.MapPost("/api/document-accounting-codes/" + source + "/{id:int}/posting",
                    async (int id, FinancePostingSave input, DocumentAccountingCodeService service, CancellationToken cancellationToken) =>
                        await Result(() => service.PostDocument(source, id, input, cancellationToken)));
            }
            // Cash is a literal segment, so these routes use PostCash instead of PostDocument; the
            // {kind} routes below end in a different segment and do not collide with them.
            app.MapGet("/api/document-accounting-codes/Cash/{id:int}/posting",
                async (int id, DocumentAccountingCodeService service, CancellationToken cancellationToken) =>
                    await Result(() => service.PostCash(id, null, cancellationToken)));

            app.MapPost("/api/document-accounting-codes/Cash/{id:int}/posting",
                async (int id, CashPostingSave input, DocumentAccountingCodeService service, CancellationToken cancellationToken) =>
                    await Result(() => service.PostCash(id, input, cancellationToken)));

            app.MapGet("/api/document-accounting-codes/{kind}/{id:int}", async (
                string kind,
                int id,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.Open(kind, id, cancellationToken)));

            // A missing search query becomes an empty string, so the service never receives null
            // here.
            app.MapGet("/api/document-accounting-documents/{kind}", async (
                string kind,
                string? search,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.Documents(kind, search ?? "", cancellationToken)));

            // exact defaults to false when it is absent. Accounts takes the cancellation token
            // before exact.
            app.MapGet("/api/document-accounting-codes/{kind}/{id:int}/accounts", async (
                string kind,
                int id,
                string? search,
                bool? exact,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.Accounts(kind, id, search ?? "", cancellationToken, exact ?? false)));

            app.MapPost("/api/document-accounting-codes/{kind}/{id:int}", async (
                string kind,
                int id,
                DocumentAccountingSave input,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.Save(kind, id, input, cancellationToken)));

            // The {cheque:bool} constraint matches only segments that parse as a bool, so any
            // other value finds no route.
            app.MapGet("/api/document-accounting-links/{cheque:bool}", async (
                bool cheque,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.Links(cheque, cancellationToken)));

            app.MapPost("/api/document-accounting-links/{cheque:bool}", async (
                bool cheque,
                DocumentAccountingLinkSave input,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.SaveLinks(cheque, input, cancellationToken)));

            app.MapGet("/api/document-accounting-links/{cheque:bool}/accounts", async (
                bool cheque,
                string? search,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.LinkAccounts(cheque, search ?? "", cancellationToken)));

            app.MapPost("/api/document-accounting-bulk/preview", async (
                DocumentAccountingBulkFilter input,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.BulkPreview(input, cancellationToken)));

            app.MapPost("/api/document-accounting-bulk/save", async (
                DocumentAccountingBulkSave input,
                DocumentAccountingCodeService service,
                CancellationToken cancellationToken) =>
            await Result(() => service.BulkSave(input, cancellationToken)));
        }

        /// <summary>
        /// Awaits the service call and maps its outcome to a response. Exceptions not listed here
        /// propagate to the host. The filtered SqlException clause must stay above the general one,
        /// or lock errors would be reported as 503.
        /// </summary>
        private static async Task<IResult> Result(Func<Task<dynamic>> run)
    {
        try
        {
            var result = await run();
            return Results.Ok(result);
        }
        catch (ArgumentException exception)
        {
            // The service's message is returned as { message } with status 400.
            return Results.BadRequest(new { message = exception.Message });
        }
        catch (DocumentAccountingPostedException exception)
        {
            return Results.Problem(exception.Message, statusCode: StatusCodes.Status409Conflict);
        }
        catch (CardRuleException exception)
        {
            // CardRuleException supplies its own status code, so the response status depends on
            // the rule that failed.
            return Results.Problem(exception.Message, statusCode: exception.Status);
        }
        catch (ErpAccessDeniedException)
        {
            // The exception's message is not exposed; a fixed text is sent with 403.
            return Results.Problem("Belgenin muhasebe kodları için işlem yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem("Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
        }
        catch (Microsoft.Data.SqlClient.SqlException exception) when (exception.Number is 1205 or 1222)
        {
            // In SQL Server, 1205 means the session was chosen as a deadlock victim and 1222 means
            // a lock request timed out. Both become 409 so the client can refresh and try again.
            return Results.Problem("Belge başka bir işlem tarafından kullanılıyor. Ekranı yenileyip yeniden deneyin.", statusCode: StatusCodes.Status409Conflict);
        }
        catch (Microsoft.Data.SqlClient.SqlException exception)
        {
            // Any other SQL error becomes 503, with only its error number appended to a fixed text
            // and not the server's message.
            return Results.Problem("Belge muhasebe kodları işlemi tamamlanamadı (SQL " + exception.Number + ").", statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
