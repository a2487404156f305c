/*
 * Guards a password-locked user tracking screen behind ERP setup, a read permission and a ticket
 * tied to the session. Unlock checks a password against a SHA-256 hash and returns a
 * data-protected ticket that binds the current user, company and firm number to a random salt kept
 * in the session. List accepts only a ticket that unprotects to that same scope and salt. It then
 * reads tracking rows from the company database and can merge in web login rows. Unlock must
 * therefore succeed in the same session before List can.
 */
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record UserTrackingRequest(string Ticket, UserTrackingFilter Filter);

internal sealed class UserTrackingService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, IConfiguration configuration, IHttpContextAccessor accessor, IDataProtectionProvider protection)
{
    private const string SaltKey = "UserTrackingSession";
    private HttpContext Context => accessor.HttpContext ?? throw new ErpAccessDeniedException();
    /// <summary>
    /// A ticket issued to one user, company or firm number fails in List when any of these three
    /// values has changed.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";

    private async Task Access(CancellationToken ct)
    {
        // Rejects demo mode and a missing ERP configuration with 409 before any menu or permission
        // work.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Kullanıcı İzleme ERP bağlantısı ve kullanıcı girişi gerektirir.", 409);
        // The menu must load first because the permission check reads its active user.
        await menu.YukleAsync(ct);
        var allowed = await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "99-020");
        if (!allowed) throw new ErpAccessDeniedException();
    }

    internal async Task<object> Unlock(UserTrackingUnlock input, CancellationToken ct)
    {
        await Access(ct);
        // A null password or one over 256 characters is refused before hashing. The hash from
        // configuration overrides the built-in one, and the fixed-time comparison returns false on
        // a length mismatch.
        if (input.Password is null || input.Password.Length > 256 ||
            !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(input.Password)),
                Convert.FromHexString(configuration["Erp:UserTrackingPasswordSha256"] ?? UserTrackingPassword.Sha256)))
            throw new CardRuleException("Parola hatalı.", 403);
        var salt = Context.Session.GetString(SaltKey);
        // An existing salt is reused, so repeated unlocks in one session stay valid together. A
        // new session has no salt, which voids older tickets.
        if (salt is null)
        {
            salt = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            Context.Session.SetString(SaltKey, salt);
        }
        // The protector purpose string must match the one in List, or unprotecting fails.
        return new { ticket = protection.CreateProtector("Quantum.UserTracking.v1").Protect(Scope + ":" + salt), firmNo = menu.SirketNo };
    }

    internal async Task<object> List(UserTrackingRequest input, CancellationToken ct)
    {
        await Access(ct);
        var salt = Context.Session.GetString(SaltKey);
        if (salt is null || string.IsNullOrWhiteSpace(input.Ticket) || input.Ticket.Length > 4096)
            throw new ErpAccessDeniedException();
        try
        {
            if (protection.CreateProtector("Quantum.UserTracking.v1").Unprotect(input.Ticket) != Scope + ":" + salt)
                throw new ErpAccessDeniedException();
        }
        catch (System.Security.Cryptography.CryptographicException) { throw new ErpAccessDeniedException(); }
        if (input.Filter is null) throw new CardRuleException("İzleme filtreleri gereklidir.", 400);
        var filter = input.Filter.Normalize();
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var result = await new UserTrackingStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds)
            .List(filter, ct);
        var items = result.Item1; var warnings = result.Item2;
        // Web login rows are merged only when that source is selected and the viewed flag is set.
        if (filter.Includes("Web Giriş") && filter.Viewed)
        {
            var web = await new WebLoginSecurityStore(settings).Tracking(menu.AktifSirket.Id, filter, ct);
            // Reaching 10,000 web rows adds a warning, since the list is likely cut off at that
            // count.
            if (web.Count >= 10000) warnings.Add("Web giriş kayıtları en fazla 10.000 satırla listelenir; tarih aralığını daraltabilirsiniz.");
            // Appending breaks the date order, so the combined list is re-sorted newest first.
            items.AddRange(web); items = items.OrderByDescending(x => x.Date).ToList();
        }
        return new { items, users = UserTrackingRules.Users(items), warnings, filter, firmNo = menu.SirketNo };
    }

    internal static void Map(WebApplication app)
    {
        // Only unlock uses the "login" rate limit, which slows password guessing.
        app.MapPost("/api/user-tracking/unlock", (UserTrackingUnlock input, UserTrackingService s, HttpContext context, CancellationToken ct) => Result(context, () => s.Unlock(input, ct))).RequireRateLimiting("login");
        app.MapPost("/api/user-tracking/list", (UserTrackingRequest input, UserTrackingService s, HttpContext context, CancellationToken ct) => Result(context, () => s.List(input, ct)));
    }

    private static async Task<IResult> Result(HttpContext context, Func<Task<object>> action)
    {
        // Set before the action runs, so error responses are not cached either.
        context.Response.Headers.CacheControl = "no-store";
        try { return Results.Ok(await action()); }
        catch (CardRuleException error) { return Results.Problem(title: error.Message, statusCode: error.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Kullanıcı İzleme erişimi doğrulanamadı. Yetkinizi kontrol edip ekranı yeniden açın.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException) { return Results.Problem(title: "Web App · Kullanıcı izleme verileri okunamadı. Bağlantıyı kontrol edip yeniden listeleyin.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
