/*
 * Exposes the visual price list operations as HTTP endpoints in one route group, and each endpoint
 * hands its work to VisualPriceListService. Every handler runs inside Run, which turns known rule,
 * permission, company, size, form and SQL exceptions into problem responses with fixed statuses;
 * any other exception propagates. The two multipart endpoints go through Upload first, which
 * rejects requests that are not forms and raises the body size limit before the service reads the
 * form. File and preview responses go through Binary, so the document bytes are neither cached nor
 * content-sniffed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record VisualPriceListDelete(string? Scope, string? Version, int HistoryCount);

internal static class VisualPriceListEndpoints
{
	internal static void Map(WebApplication app)
	{
		var g = app.MapGroup("/api/visual-price-lists");
		g.MapGet("/", async (VisualPriceListService service, CancellationToken ct) =>
			await Run(async () => Results.Ok(await service.List(ct))));
		g.MapGet("/{id:int}", async (int id, string? scope, VisualPriceListService service, CancellationToken ct) =>
			await Run(async () => Results.Ok(await service.Details(id, scope, ct))));
		g.MapGet("/{id:int}/file", async (HttpContext context, int id, int? revision, string? scope, VisualPriceListService service, CancellationToken ct) =>
			await Run(async () => Binary(context, await service.File(id, revision, scope, ct))));
		g.MapPost("/{id:int}/preview", (HttpContext context, int id, VisualPriceListService service, CancellationToken ct) =>
			Upload(context, async () => Binary(context, await service.Preview(id, context.Request, ct))));
		g.MapPost("/{id:int}/save", (HttpContext context, int id, VisualPriceListService service, CancellationToken ct) =>
			Upload(context, async () => Results.Ok(await service.Save(id, context.Request, ct))));
		// Delete uses POST with a JSON body that carries the list scope, the version and the
		// history count the client saw.
		g.MapPost("/{id:int}/delete", async (int id, VisualPriceListDelete input, VisualPriceListService service, CancellationToken ct) =>
			await Run(async () => Results.Ok(await service.Delete(id, input, ct))));
	}
	private static IResult Binary(HttpContext context, (byte[] Bytes, string ContentType) file)
	{
		// Document contents depend on the user and company, so they are kept out of shared and
		// local caches.
		context.Response.Headers.CacheControl = "private, no-store";
		context.Response.Headers.XContentTypeOptions = "nosniff";
		return Results.Bytes(file.Bytes, file.ContentType);
	}
	private static Task<IResult> Upload(HttpContext context, Func<Task<IResult>> action)
	{
		if (!context.Request.HasFormContentType)
			return Task.FromResult(Results.Problem(title: null, type: null, statusCode: 400, detail: "Belge formu geçersiz.", instance: null, extensions: null));
		// The limit can change only while the feature is writable, before the body starts being
		// read; otherwise the server's existing limit stays. This has to happen before the service
		// calls ReadFormAsync.
		if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } feature)
			feature.MaxRequestBodySize = VisualPriceDocumentFormat.MaxRequestBytes;
		return Run(action);
	}
	private static async Task<IResult> Run(Func<Task<IResult>> action)
	{
		try { return await action(); }
		catch (CardRuleException error) { return Results.Problem(title: null, type: null, statusCode: error.Status, detail: error.Message, instance: null, extensions: null); }
		catch (ErpAccessDeniedException) { return Results.Problem(title: null, type: null, statusCode: 403, detail: "Görsel fiyat listesi işlemi için yetkiniz yok.", instance: null, extensions: null); }
		catch (CompanySelectionRequiredException) { return Results.Problem(title: null, type: null, statusCode: 409, detail: "Önce şirket seçin.", instance: null, extensions: null); }
		catch (BadHttpRequestException error) when (error.StatusCode == StatusCodes.Status413PayloadTooLarge) { return Results.Problem(title: null, type: null, statusCode: 413, detail: "Belge 20 MB sınırını aşıyor.", instance: null, extensions: null); }
		catch (InvalidDataException) { return Results.Problem(title: null, type: null, statusCode: 400, detail: "Belge formu okunamadı.", instance: null, extensions: null); }
		catch (SqlException) { return Results.Problem(title: null, type: null, statusCode: 503, detail: "Görsel fiyat listesi işlemi tamamlanamadı.", instance: null, extensions: null); }
	}
}
