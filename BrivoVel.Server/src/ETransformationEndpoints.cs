/*
 * Maps the e-transformation HTTP API onto ETransformationService, passing each route's bound input
 * and cancellation token straight to one service method. Every handler runs through Result, which
 * passes an IResult from the service through unchanged, wraps any other value in a 200 OK, and
 * turns known exception types into 400, 403, 409 or 503 responses. The archive upload route
 * authorizes first, then raises the request body limit to 65 MiB before reading the multipart
 * form. The HTML view routes add no-store and a sandboxing Content-Security-Policy so stored
 * documents render with no scripts and no outside resources.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ETransformationEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/e-transformation/ledger-archive", (ETransformationService service, CancellationToken ct) => Result(() => service.ReadLedgerArchive(ct)));
        app.MapPost("/api/e-transformation/ledger-archive/upload", async (HttpRequest request, ETransformationService service, CancellationToken ct) => await Result(async () =>
        {
            // Authorization runs before the body limit is raised and before the form is read, so a
            // refused caller never gets the larger limit and the upload is never buffered.
            await service.AuthorizeArchiveUpload(ct);
            var feature = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // 65 × 1024 × 1024 = 68,157,440 bytes; the feature is read-only once body reading has
            // begun, so the limit is only set while it can still be changed.
            if (feature is {IsReadOnly: false}) feature.MaxRequestBodySize = 65L * 1024 * 1024;
            if (!request.HasFormContentType) throw new ArgumentException("ZIP dosyasını çok parçalı form olarak gönderin.");
            var form = await request.ReadFormAsync(ct);
            if (form.Files.Count != 1) throw new ArgumentException("İstek başına tek ZIP gönderin; çoklu seçim sırayla yüklenir.");
            // The flag is true only when the form field equals "true" in any letter case; a
            // missing field reads as an empty string and gives false.
            return await service.UploadLedgerArchive(form.Files[0], ct, string.Equals(form["confirmForeignCompany"].ToString(), "true", StringComparison.OrdinalIgnoreCase));
        })).WithMetadata(new FormOptions{MultipartBodyLengthLimit = 65L * 1024 * 1024}, new RequestSizeLimitAttribute(65L * 1024 * 1024));
        // Only an explicit xml=true returns XML; a missing or false query value returns the ZIP.
        app.MapGet("/api/e-transformation/ledger-archive/{id:int}/download", async (int id, bool? xml, ETransformationService service, CancellationToken ct) => await Result(async () =>
        {
            var file = await service.ArchiveDownload(id, xml == true, ct);
            return Results.File(file.Bytes, xml == true ? "application/xml" : "application/zip", file.Name);
        }));
        app.MapGet("/api/e-transformation/ledger-archive/{id:int}/view", async (int id, HttpResponse response, ETransformationService service, CancellationToken ct) => await Result(async () =>
        {
            response.Headers.CacheControl = "no-store";
            // The sandbox and default-src 'none' block scripts and every outside fetch; only
            // inline styles and data: images are allowed, and framing is limited to the same
            // origin.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            return Results.Content(await service.ArchiveView(id, ct), "text/html; charset=utf-8");
        }));
        app.MapGet("/api/e-transformation/ledger-archive/{id:int}/pdf", async (int id, HttpResponse response, ETransformationService service, CancellationToken ct) => await Result(async () =>
        {
            response.Headers.CacheControl = "no-store";
            var file = await service.ArchivePdf(id, ct);
            return Results.File(file.Bytes, "application/pdf", file.Name);
        }));
        // Routing prefers literal segments, so the fixed ledger-archive GET routes win over this
        // {kind} parameter route.
        app.MapGet("/api/e-transformation/{kind}", (string kind, [AsParameters] ETransformationQuery input, ETransformationService service, CancellationToken ct) =>
            Result(() => service.Read(kind, input, ct)));
        app.MapPost("/api/e-transformation/ledger-new", (LedgerCreate input, ETransformationService service, CancellationToken ct) => Result(() => service.CreateLedger(input, ct)));
        app.MapPost("/api/e-transformation/ledgers/approve", (LedgerGenerate input, ETransformationService service, CancellationToken ct) => Result(() => service.ApproveLedger(input, ct)));
        app.MapPost("/api/e-transformation/ledgers/csv", (LedgerGenerate input, ETransformationService service, CancellationToken ct) => Result(async () =>
        {
            var file = await service.GenerateLedger(input, ct);
            return Results.File(file.Bytes, "text/csv; charset=utf-8", file.Name);
        }));
        app.MapGet("/api/e-transformation/ledgers/{id:int}/csv", (int id, ETransformationService service, CancellationToken ct) => Result(async () =>
        {
            var file = await service.LedgerFile(id, ct);
            return Results.File(file.Bytes, "text/csv; charset=utf-8", file.Name);
        }));
        app.MapPost("/api/e-transformation/responses/status", (ResponseStatusInput input, ETransformationService service, CancellationToken ct) => Result(() => service.ResponseStatus(input, ct)));
        app.MapGet("/api/e-transformation/responses/{id:int}/view", async (int id, HttpResponse response, ETransformationService service, CancellationToken ct) => await Result(async () =>
        {
            response.Headers.CacheControl = "no-store";
            // Unlike the archive view, img-src is left out here, so images of any kind are
            // blocked.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'self'; sandbox";
            return Results.Content(await service.ResponseView(id, ct), "text/html; charset=utf-8");
        }));
        // Passing null asks the service for a new captcha; the verify route below reuses the same
        // method with the user's answer.
        app.MapPost("/api/e-transformation/incoming-archive/captcha", (ETransformationService service, CancellationToken ct) => Result(() => service.ArchiveCaptcha(null, ct)));
        app.MapPost("/api/e-transformation/incoming-archive/verify", (ArchiveCaptchaInput input, ETransformationService service, CancellationToken ct) => Result(() => service.ArchiveCaptcha(input, ct)));
        app.MapPost("/api/e-transformation/taxpayers/check", (TaxpayerCheck input, ETransformationService service, CancellationToken ct) => Result(() => service.CheckTaxpayers(input, ct)));
        app.MapPost("/api/e-transformation/taxpayers/save", (TaxpayerSave input, ETransformationService service, CancellationToken ct) => Result(() => service.SaveTaxpayers(input, ct)));
    }

    /// <summary>
    /// Only the listed exception types become responses; any other exception propagates unhandled.
    /// ArgumentException subclasses such as ArgumentNullException also give 400, with the message
    /// in an error field.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try
        {
            var result = await action();
            return result as IResult ?? Results.Ok(result);
        }
        catch (ArgumentException error)
        {
            return Results.BadRequest(new{error = error.Message});
        }
        catch(CardRuleException error)
        {
            return Results.Problem(title:error.Message, statusCode:error.Status);
        }
        catch(ErpAccessDeniedException)
        {
            return Results.Problem(title:"Bu işlem veya şirket/kayıt için yetkiniz yok.", statusCode:403);
        }
        catch(CompanySelectionRequiredException)
        {
            return Results.Problem(title:"Önce şirket seçin.", statusCode:409);
        }
        catch(SqlException error)
        {
            // The SQL error number is put in the title so the failing statement's cause can be
            // told apart in the 503.
            return Results.Problem(title:$"E-Dönüşüm işlemi tamamlanamadı (SQL {error.Number}). Şirket şemasını ve 018/019/027 kurulum scriptlerini kontrol edin.", statusCode:503);
        }
        catch (System.IO.InvalidDataException)
        {
            return Results.Problem(title:"Yanıt arşiv dosyasının sıkıştırması geçersiz.", statusCode:409);
        }
        catch (System.Xml.XmlException)
        {
            return Results.Problem(title:"Arşivdeki yanıt XML dosyası geçersiz.", statusCode:409);
        }
    }
}
