/*
 * Records how long a signed-in user keeps an ERP screen open, as rows in the selected company's
 * dbo.LogGezinme table. A GET reports whether recording is on and returns a scope string of the
 * user and company ids. The client then POSTs with an empty token to insert a row, and gets back a
 * data-protected ticket holding that row's id. Later POSTs carry the ticket to raise the stored
 * seconds. Result turns every outcome into an HTTP response.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// Serialized to JSON and protected before it reaches the client, so the row id and start time come
/// back unaltered or not at all.
/// </summary>
internal sealed record NavigationAuditTicket(string Scope, long Id, DateTimeOffset Started);

internal static class NavigationAudit
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/navigation-audit", (FormMenu menu, ErpDatabaseSettings settings, IConfiguration config,
            CancellationToken ct) => Result(async () =>
        {
            // With no ERP database configured, or demo mode forced, recording is reported off and
            // the menu is never loaded.
            if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) return new { recording = false, token = "" };
            await menu.YukleAsync(ct); return new { recording = true, token = Scope(menu) };
        }));
        app.MapPost("/api/navigation-audit", (NavigationAuditInput input, FormMenu menu, ErpDatabaseSettings settings,
            IConfiguration config, IDataProtectionProvider protection, CancellationToken ct) => Result(async () =>
        {
            if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
            // The posted scope must match the current user and company, so a client that switched
            // user or company cannot keep writing under the old scope.
            await menu.YukleAsync(ct); if (input.Scope != Scope(menu)) throw new ErpAccessDeniedException(); Validate(input);
            // Tokens only unprotect under this exact purpose string; changing it makes every
            // outstanding ticket fail with 403.
            var protector = protection.CreateProtector("Quantum.NavigationAudit.v1");
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var user = menu.AktifKullanici;
            // An empty token starts a new row; Validate has already rejected a null token.
            if (string.IsNullOrEmpty(input.Token))
            {
                var id = await Start(c, settings.CommandTimeoutSeconds, user.Id, user.DisplayName, input, ct, menu.SirketNo);
                return new { token = protector.Protect(JsonSerializer.Serialize(new NavigationAuditTicket(input.Scope, id, DateTimeOffset.UtcNow))) };
            }
            NavigationAuditTicket ticket;
            try
            {
                // A null result, a token from another key or purpose, or malformed JSON all end as
                // 403 rather than 400.
                ticket = JsonSerializer.Deserialize<NavigationAuditTicket>(
                    protector.Unprotect(input.Token)) ?? throw new ErpAccessDeniedException();
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or JsonException)
            {
                throw new ErpAccessDeniedException();
            }
            // Rejects a ticket whose scope differs, whose id is not positive, whose start lies in
            // the future or which is more than two days old.
            if (ticket.Scope != Scope(menu) || ticket.Id <= 0 || ticket.Started > DateTimeOffset.UtcNow
                || ticket.Started.AddDays(2) < DateTimeOffset.UtcNow) throw new ErpAccessDeniedException();
            // Caps the reported seconds at the elapsed time plus two seconds of slack: for a
            // ticket 30.7 s old the cap is 30 + 2 = 32, so a request sending 500 stores 32.
            var seconds = Math.Min(input.Seconds, Math.Max(0, (int)(DateTimeOffset.UtcNow - ticket.Started).TotalSeconds + 2));
            await Update(c, settings.CommandTimeoutSeconds, ticket.Id, user.Id, input.Key, seconds, ct);
            return new { token = input.Token };
        }));
    }

    /// <summary>
    /// For example "7:3" for user 7 in company 7's company 3.
    /// </summary>
    private static string Scope(FormMenu menu) => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}";
    internal static void Validate(NavigationAuditInput input)
    {
        // 172800 seconds is two days, matching the ticket lifetime checked in the POST handler.
        if (string.IsNullOrWhiteSpace(input.Key) || input.Key.Length > 50
            || string.IsNullOrWhiteSpace(input.Title) || input.Title.Length > 250
            || input.Key.Any(char.IsControl) || input.Title.Any(char.IsControl)
            || input.Seconds is < 0 or > 172800 || input.Token is null || input.Token.Length > 4096) throw new ArgumentException("Gezinme kaydı geçersiz. Sayfayı yenileyin.");
    }

    /// <summary>
    /// Inserts one row with zero seconds and returns its id; company only feeds the details text.
    /// </summary>
    internal static async Task<long> Start(SqlConnection c, int timeout, int user, string name,
        NavigationAuditInput input, CancellationToken ct, string? company = null)
    {
        // When Id is not an identity column, the serializable transaction keeps the
        // TABLOCKX/HOLDLOCK read of MAX(Id) locked until commit. Two concurrent starts therefore
        // cannot compute the same next id.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await using var q = new SqlCommand("""
IF COLUMNPROPERTY(OBJECT_ID(N'dbo.LogGezinme'),N'Id','IsIdentity')=1
    INSERT dbo.LogGezinme(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,KayitId,CalismaZamaniSaniye,MenuFormAdi,MenuFormText)
    OUTPUT inserted.Id VALUES(@date,@header,@details,@user,@name,NULL,0,@key,@title);
ELSE
BEGIN
    DECLARE @id bigint; SELECT @id=ISNULL(MAX(Id),0)+1 FROM dbo.LogGezinme WITH(TABLOCKX,HOLDLOCK);
    INSERT dbo.LogGezinme(Id,Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,KayitId,CalismaZamaniSaniye,MenuFormAdi,MenuFormText)
    OUTPUT inserted.Id VALUES(@id,@date,@header,@details,@user,@name,NULL,0,@key,@title);
END
""", c, t) { CommandTimeout = timeout };
        // The display name is cut to at most 88 characters before WebAppAudit.UserLabel is
        // applied.
        foreach (var (n, v) in new[] {
            ("@date", (object)DateTime.Now),("@header", "Web App · Ekran görüntülendi"),
            ("@details", "Web App · Ekran açıldı veya sekmesine geçildi. · Şirket: " + company),
            ("@user", user),("@name", WebAppAudit.UserLabel(name[..Math.Min(name.Length,88)])),
            ("@key", input.Key),("@title", input.Title)}) q.Parameters.AddWithValue(n, v);
        // Convert.ToInt64 accepts the returned Id whether the column is int or bigint.
        var id = Convert.ToInt64(await q.ExecuteScalarAsync(ct));
        await t.CommitAsync(ct);
        return id;
    }

    internal static async Task Update(SqlConnection c, int timeout, long id, int user, string key,
        int seconds, CancellationToken ct)
    {
        // Touches only a row this user created for the same key under this header. It only ever
        // raises the value, and ISNULL treats a null as 0, so a repeated or lower count leaves the
        // row unchanged.
        await using var q = new SqlCommand("""
UPDATE dbo.LogGezinme SET CalismaZamaniSaniye=@seconds
WHERE Id=@id AND KullaniciId=@user AND MenuFormAdi=@key AND Header=N'Web App · Ekran görüntülendi'
AND ISNULL(CalismaZamaniSaniye,0)<@seconds
""", c) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@seconds", seconds); q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@user", user); q.Parameters.AddWithValue("@key", key);
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Errors map to 403 for a session or ticket mismatch, 409 when no company is selected, 400 for
    /// invalid input and 503 for SQL failures. SQL error 207 (invalid column) and 208 (invalid
    /// object) get a message pointing at the table schema.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.Problem("Gezinme kaydı için kullanıcı/şirket oturumu doğrulanamadı.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (SqlException ex) { WebAppAudit.RecordFailure(ex); return Results.Problem(ex.Number is 207 or 208 ? "Web App · Gezinme kaydı yazılamadı. Seçili şirketin ERP LogGezinme tablo ve alanlarını kontrol edin." : "Web App · Gezinme kaydı yazılamadı. Veritabanı bağlantısını kontrol edip yeniden deneyin.", statusCode: 503); }
    }
}
