using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class ErpFlowEndpoints {
    internal static void Map(WebApplication app) => app.MapGet("/api/erp-flow/open", async (HttpContext context, FormMenu menu, ErpDatabaseSettings settings, ILoggerFactory loggerFactory, CancellationToken ct) => {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers["Referrer-Policy"] = "no-referrer";
        try {
            await menu.YukleAsync(ct);
            using var connection = menu.SistemBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var rows = await SqlRowReader.Read(connection, null, "SELECT ErpFlowKonsolAdresi FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket!.Id), ("@company", menu.SirketNo));
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            return Results.Redirect(ErpFlowAddress.Resolve(Convert.ToString(row["ErpFlowKonsolAdresi"])), permanent: false, preserveMethod: false);
        } catch (ArgumentException ex) {
            return Error(ex.Message, StatusCodes.Status400BadRequest);
        } catch (CompanySelectionRequiredException) {
            return Error("Önce şirket seçin.", StatusCodes.Status409Conflict);
        } catch (ErpAccessDeniedException) {
            return Error("Kullanıcı veya şirket erişim yetkiniz bulunmuyor.", StatusCodes.Status403Forbidden);
        } catch (Microsoft.Data.SqlClient.SqlException sqlError) {
            loggerFactory.CreateLogger("ErpFlow").LogWarning("Web App | Erp Flow SQL {Number} | Kullanici {UserId} | Sirket {CompanyId}", sqlError.Number, menu.AktifKullanici?.Id, menu.AktifSirket?.Id);
            return Error("Erp Flow adresi okunamadı. Şirket bağlantısını ve Erp Flow Konsol Adresi alanını kontrol edin.", StatusCodes.Status503ServiceUnavailable);
        }
    });
    private static IResult Error(string message, int status) => Results.Content("<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\"><title>Erp Flow</title><main><h1>Erp Flow</h1><p>" + System.Net.WebUtility.HtmlEncode(message) + "</p><p>Bu sekmeyi kapatarak ERP ekranına dönebilirsiniz.</p></main></html>", "text/html; charset=utf-8", null, status);
}
