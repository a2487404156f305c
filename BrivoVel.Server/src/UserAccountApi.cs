/*
 * Serves the signed-in user's stored picture over HTTP. The endpoint calls UserAccountService,
 * which loads FormMenu to learn the active user and then has UserAccountStore read that user's
 * Resim column over a new SQL connection. The endpoint checks the leading bytes to pick an image
 * content type. It answers 204 when nothing recognizable is stored, and turns the three caught
 * exception types into 403, 409 or 503.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class UserAccountStore
{
    private readonly ErpDatabaseSettings _settings;

    public UserAccountStore(ErpDatabaseSettings settings) => _settings = settings;

    internal async Task<byte[]?> Photo(int userId, CancellationToken ct)
    {
        await using var connection = new SqlConnection(_settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand("SELECT Resim FROM dbo.Kullanicilar WHERE ID=@user", connection)
            { CommandTimeout = _settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@user", userId);
        // ExecuteScalarAsync yields null when no row matches and DBNull when the column is NULL.
        // The "as byte[]" cast turns both into null, so a missing user and a missing picture look
        // the same to callers.
        return await command.ExecuteScalarAsync(ct) as byte[];
    }
}

internal sealed class UserAccountService
{
    private readonly FormMenu _menu;
    private readonly UserAccountStore _store;
    public UserAccountService(FormMenu menu, UserAccountStore store) { _menu = menu; _store = store; }

    internal async Task<byte[]?> Photo(CancellationToken ct)
    {
        // The menu must be loaded first, because AktifKullanici is read from it on the next line.
        await _menu.YukleAsync(ct);
        return await _store.Photo(_menu.AktifKullanici.Id, ct);
    }
}

internal static class UserAccountEndpoints
{
    internal static string? ImageType(byte[] bytes) =>
        bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) ? "image/png"
        : bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }) ? "image/jpeg"
        : bytes.AsSpan().StartsWith("BM"u8) ? "image/bmp"
        : bytes.AsSpan().StartsWith("GIF87a"u8) || bytes.AsSpan().StartsWith("GIF89a"u8) ? "image/gif"
        : bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8) ? "image/webp"
        : null;

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/account/photo", async (UserAccountService service, HttpContext context, CancellationToken ct) =>
        {
            // no-store keeps the personal picture out of caches, and nosniff makes browsers honor
            // the content type that was detected here.
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            try
            {
                byte[]? bytes = await service.Photo(ct);
                string? type = bytes is null ? null : ImageType(bytes);
                // A null, empty or unrecognized byte array gives 204 rather than an error. The
                // null-forgiving operator holds because a non-null type implies non-null bytes.
                return type is null ? Results.NoContent() : Results.File(bytes!, type);
            }
            catch (ErpAccessDeniedException) { return Results.StatusCode(403); }
            catch (CompanySelectionRequiredException) { return Results.StatusCode(409); }
            catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Kullanıcı resmi okunamadı."); }
        });
    }
}
