/*
 * Serves a log-viewing workspace: Options builds the screen setup for a mode, List returns log
 * rows, Detail returns one entry's extra data, and Unlock issues a token for the navigation mode.
 * Every data call first runs Demand for permission checks. It then checks that the caller's scope
 * string, made of the user id and company id and handed out by Options, still matches the current
 * session. Navigation listing also needs a protected token from Unlock. Rows come from either the
 * system or the company database, or from the login-attempt store for security events.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using BrivoVel.Application;

using global::Microsoft.AspNetCore.DataProtection;
using global::Microsoft.AspNetCore.Hosting;
using global::Microsoft.Extensions.Configuration;
using global::Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class LogWorkspaceService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, IConfiguration configuration, IWebHostEnvironment environment,
    IDataProtectionProvider protection, WebLoginAttemptStore? loginAttempts = null)
{
    /// <summary>
    /// Demo mode applies when the database settings are not configured or the platform forces it;
    /// data calls then skip the database entirely.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The scope is the active user id and company id joined with a colon. Tokens and client
    /// requests are bound to it, so switching user or company invalidates both.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket.Id}";
    /// <summary>
    /// The fixed purpose string isolates these tokens, so payloads protected under any other
    /// purpose fail to unprotect here.
    /// </summary>
    private IDataProtector Protector => protection.CreateProtector("Quantum.LogWorkspace.Navigation.v1");

    /// <summary>
    /// Denies access in demo mode or when no user is active. The security mode needs an ERP admin.
    /// Every mode needs company access and read permission on the mode's program. The errors and
    /// commerce modes also need read permission on program 99-009.
    /// </summary>
    private async Task Demand(string mode, CancellationToken ct)
    {
        string program = LogWorkspaceRules.Program(mode);
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (mode == "security" && !user.Admin) throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, "Oku", ct, program))
            throw new ErpAccessDeniedException();
        if ((mode == "errors" || mode == "commerce") && !await identities.CustomerPermission(user, "Oku", ct, "99-009"))
            throw new ErpAccessDeniedException();
    }

    private void CheckToken(string token)
    {
        try
        {
            var parts = Protector.Unprotect(token).Split('|');
            // The payload must be exactly "scope|ticks", match the current scope, and its UTC
            // expiry must not have passed. Otherwise access is denied.
            if (parts.Length != 2 || parts[0] != Scope || !long.TryParse(parts[1], out var ticks)
                || new DateTimeOffset(ticks, TimeSpan.Zero) < DateTimeOffset.UtcNow)
                throw new ErpAccessDeniedException();
        }
        catch (CryptographicException) { throw new ErpAccessDeniedException(); }
    }

    private LogWorkspaceStore Store(SqlConnection connection)
        => new(connection, menu.SirketNo, settings.CommandTimeoutSeconds);

    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        LogWorkspaceRules.Program(mode);
        string text = File.ReadAllText(Path.Combine(environment.ContentRootPath,
            "Configuration", "log-workspace.json"));
        using var document = JsonDocument.Parse(text);
        // Single requires exactly one entry in the configuration file's modes array whose mode
        // matches.
        var module = document.RootElement.GetProperty("modes").EnumerateArray()
            .Single(m => m.GetProperty("mode").GetString() == mode).Clone();
        DateTime now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
            TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")).Date;
        bool weekMode = mode is "users" or "errors" or "commerce" or "security";
        // Week modes start on the Monday of the current week. For a Wednesday, DayOfWeek is 3, so
        // -(3+6) % 7 = -2. For Sunday it is -6, and for Monday 0. Passages start seven days back,
        // and every other mode starts today.
        DateTime start = weekMode ? now.AddDays(-((int)now.DayOfWeek + 6) % 7)
            : mode == "passages" ? now.AddDays(-7) : now;
        // Week modes end one day after the current Turkey time, keeping the time of day. Other
        // modes end on today's date.
        DateTime end = weekMode
            ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
                TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time")).AddDays(1)
            : now;
        var users = new List<Dictionary<string, object?>>();
        var types = new List<Dictionary<string, object?>>();
        bool fullScreen = true;
        if (!Demo)
        {
            // Permission is checked only outside demo mode, and before any database work.
            await Demand(mode, ct);
            using var first = menu.SistemBaglantisiOlustur();
            await first.OpenAsync(ct);
            if (mode is "users" or "errors" or "security") users = await Store(first).Users(ct);
            if (mode == "passages") types = await Store(first).PassageTypes(ct);
            if (mode == "users")
            {
                var rows = await SqlRowReader.Read(first, null,
                    "SELECT RenkliSatirUygulansin FROM dbo.Kullanicilar WHERE ID=@id",
                    settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici!.Id));
                var value = rows.SingleOrDefault()?.GetValueOrDefault("RenkliSatirUygulansin");
                // Only an explicit false in the user's RenkliSatirUygulansin column turns this
                // off. A missing row, null, or non-bool value leaves it true.
                fullScreen = value is not bool enabled || enabled;
            }
        }
        return new
        {
            module,
            demo = Demo, photoPermission = fullScreen, scope = Demo ? "demo" : Scope,
            from = start.ToString(weekMode ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd"),
            to = end.ToString(weekMode ? "yyyy-MM-ddTHH:mm:ss" : "yyyy-MM-dd"),
            users, passageTypes = types,
            sources = LogWorkspaceRules.Sources.Select(s => s.Name),
            navigationToken = mode == "navigation",
            notice = mode == "security"
                ? "Hatalı girişler ve kilitler · Giriş öncesi şirketi olmayan olaylar yalnız ERP adminlerine gösterilir. Kullanıcı filtresi doğrulanmış kullanıcı kimliğini esas alır."
                : mode == "passages" ? "Geçiş logları ERP gibi SystemDb kapsamında şirketler arasında ortaktır."
                : mode == "navigation" ? "Gezinme kayıtları seçili şirket veritabanında ERP ile aynı kapsamda okunur."
                : ""
        };
    }

    internal async Task<object> Unlock(LogWorkspaceUnlock input, CancellationToken ct)
    {
        await Demand("navigation", ct);
        // The length cap of 256 is checked before hashing. The SHA-256 hash of the UTF-8 password
        // is then compared in constant time with the configured hex digest, or with the built-in
        // one when none is configured.
        if (input.Password is null || input.Password.Length > 256 ||
            !CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(input.Password)),
            Convert.FromHexString(configuration["Erp:LogWorkspacePasswordSha256"] ?? LogScreenPassword.Digest)))
            throw new CardRuleException("Parola hatalı.", 403);
        // The token carries the scope and an expiry two hours from now, which CheckToken verifies
        // on later navigation listings.
        return new { token = Protector.Protect($"{Scope}|{DateTimeOffset.UtcNow.AddHours(2).Ticks}") };
    }

    internal async Task<object> List(string mode, LogWorkspaceQuery input, CancellationToken ct)
    {
        (DateTime Start, DateTime End) period = LogWorkspaceRules.Period(mode, input.From, input.To);
        // Filters are validated before the demo shortcut, so bad input fails even in demo mode.
        if (input.UserId < 0 || input.Plate?.Length > 100 || input.Type?.Length > 200) throw new ArgumentException("Log filtresini kontrol edin.");
        if (Demo) return new { rows = Array.Empty<object>(), users = Array.Empty<object>(), unavailableSources = Array.Empty<string>(), demo = true };
        await Demand(mode, ct);
        CheckScope(input.Scope);
        // Navigation rows also need an unlocked token, which must be present for this mode.
        if (mode == "navigation") CheckToken(input.Token!);
        if (mode == "security")
        {
            // Security events come from the login-attempt store, not SQL, filtered by the company
            // id as an invariant-culture string. When no store was injected, a new one is built
            // from the hosting environment.
            var securityRows = await ((loginAttempts ?? new WebLoginAttemptStore(environment))).Logs(
                period.Start, period.End, input.UserId,
                menu.AktifSirket.Id.ToString(CultureInfo.InvariantCulture), ct);
            return new { rows = securityRows, users = Array.Empty<object>(), unavailableSources = Array.Empty<string>(), demo = false };
        }
        // Passage logs live in the system database and are shared across companies. All other
        // modes read the selected company's database.
        using var connection = mode == "passages" ? menu.SistemBaglantisiOlustur() : menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = Store(connection);
        var unavailable = new List<string>();
        var users = new List<Dictionary<string, object?>>();
        List<Dictionary<string, object?>> rows;
        if (mode == "records")
            (rows, unavailable) = await store.Records(period.Start, period.End, input.Source ?? "",
                input.Add, input.Edit, ct);
        else
            rows = mode switch
            {
                "navigation" => await store.Navigation(period.Start, period.End, ct),
                "passages" => await store.Passages(period.Start, period.End, input.Plate ?? "", input.Type ?? "", ct),
                _ => await store.Classic(mode, period.Start, period.End, input.UserId, ct)
            };
        if (mode == "navigation")
            foreach (var row in rows)
                row["SureMetin"] = LogWorkspaceRules.Duration(Convert.ToInt64(row["CalismaZamaniSaniye"] ?? 0));
        if (mode == "navigation")
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // User names for navigation rows come from the system database, so a second connection
            // is opened.
            users = await Store(system).Users(ct);
        }
        // For admins, the errors mode also includes login-attempt events for the same period and
        // user filter.
        if (mode == "errors" && menu.AktifKullanici!.Admin)
        {
            var securityRows = await (loginAttempts ?? new WebLoginAttemptStore(environment)).Logs(period.Start, period.End,
                input.UserId, menu.AktifSirket.Id.ToString(CultureInfo.InvariantCulture), ct);
            rows.AddRange(securityRows);
        }

        rows = rows.Select(row =>
        {
            // Each row is copied into an ordinal-keyed dictionary. The copy gets an "id" key taken
            // from "Id" when it has none, which is null if neither key exists.
            var copy = new Dictionary<string, object?>(row, StringComparer.Ordinal);
            if (!copy.ContainsKey("id")) copy["id"] = row.GetValueOrDefault("Id");
            return copy;
        }).ToList();
        return new
        {
            rows, users, unavailableSources = unavailable,
            demo = false, max = Math.Max(1, (period.End.Date - period.Start.Date).Days)
        };
    }

    internal async Task<object> Detail(string mode, LogWorkspaceDetail input, CancellationToken ct)
    {
        // Only the users and passages modes have details, and the id must be positive.
        if (mode is not ("users" or "passages") || input.Id <= 0) throw new ArgumentException("Geçersiz log detayı.");
        await Demand(mode, ct);
        CheckScope(input.Scope);
        using var connection = mode == "passages" ? menu.SistemBaglantisiOlustur() : menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = Store(connection);
        // For passages the detail is the reading rows. For users it is the entry's previous stored
        // version.
        if (mode == "passages") return new { rows = await store.Reading(input.Id, ct) };
        byte[]? bytes = await store.Previous(input.Id, ct);
        if (bytes is null || bytes.Length == 0) throw new CardRuleException("Belgenin Detayları Yok ! Önceki Sürüm Bulunamadı. Veya Yeni Kayıt.", 404);
        // Code page 1254 (Windows Turkish) is not available on .NET Core until the code-pages
        // provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        string text = Encoding.GetEncoding(1254).GetString(bytes);
        return new { text };
    }

    private void CheckScope(string scope)
    {
        // A mismatch means the user or company changed after Options returned the scope, so the
        // request gets a 409 conflict response.
        if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Log ekranını yeniden açın.", 409);
    }
}
