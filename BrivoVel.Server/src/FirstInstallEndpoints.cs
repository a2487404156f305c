/*
 * Serves the first-installation HTTP API under /api/installation: a status check, first-company
 * setup and a database update. The mutating endpoints go through FirstInstallService, which
 * authenticates the posted ERP credentials, requires an admin user, records that user in the
 * request's HttpContext items and then delegates to FirstInstallStore. A group filter
 * short-circuits every route in demo mode and turns known exceptions into problem responses. The
 * update endpoint streams progress when the client accepts NDJSON and otherwise returns a single
 * result.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Routing;

internal sealed record InstallCredentials(string UserName, string Password)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every property including the
    /// password, so logging or formatting the value shows fixed text.
    /// </summary>
    public override string ToString() => "ERP installation credentials (hidden)";
}

/// <summary>
/// Carries the company fields without the credentials; this is what reaches the store once the
/// admin check has passed.
/// </summary>
internal sealed record FirstCompanyDefinition(
    string Code,
    int Year,
    string Name,
    string Title,
    string? TaxNumber = null,
    string? TaxOffice = null);

internal sealed record FirstCompanyInput(
    string UserName,
    string Password,
    string Code,
    int Year,
    string Name,
    string Title,
    string? TaxNumber = null,
    string? TaxOffice = null)
{
    public override string ToString() => "First company setup (credentials hidden)";
}

internal sealed class FirstInstallService(
    ErpDatabaseSettings settings,
    IConfiguration configuration,
    FirstInstallStore store,
    IHttpContextAccessor? accessor = null)
{
    internal bool Required => store.Required;

    internal object Status() => store.Status();

    internal Task Refresh(CancellationToken ct) => store.Refresh(ct);

    /// <summary>
    /// Gives the store a factory rather than a value, so the encoding runs only if and when the
    /// store invokes it.
    /// </summary>
    internal Task Initialize(CancellationToken ct) =>
        store.Initialize(() => new LegacyPasswordVerifier(configuration).Encode("Quantum", "1"), ct);

    internal async Task<ErpIdentity> DemandAdmin(InstallCredentials input, CancellationToken ct)
    {
        // A blank user name or an empty password is rejected before any database call, with the
        // same exception as a failed login. A whitespace-only password is still passed on to
        // authentication.
        if (string.IsNullOrWhiteSpace(input.UserName) || string.IsNullOrEmpty(input.Password))
        {
            throw new ErpAccessDeniedException();
        }

        var verifier = new LegacyPasswordVerifier(configuration);
        var user = await new ErpIdentityService(settings, verifier).AuthenticateAsync(
            input.UserName, input.Password, ct);
        // Written as != true so a null user from failed authentication and a non-admin user are
        // both rejected.
        if (user?.Admin != true)
        {
            throw new ErpAccessDeniedException();
        }

        // The accessor is optional, so outside a request, or without one, no login items are
        // recorded.
        var ctx = accessor?.HttpContext;
        if (ctx is not null)
        {
            ctx.Items["WebLoginUser"] = user.Id;
            ctx.Items["WebLoginUserName"] = user.DisplayName;
        }

        return user;
    }

    internal async Task<object> Complete(FirstCompanyInput input, CompanyDefinitionCatalog fields, CancellationToken ct)
    {
        // Credentials are checked before the fields, so bad credentials give 403 even when the
        // company data is also invalid.
        var user = await DemandAdmin(new InstallCredentials(input.UserName, input.Password), ct);
        if (string.IsNullOrWhiteSpace(input.Code) || string.IsNullOrWhiteSpace(input.Name))
        {
            throw new BrivoVel.Application.CardRuleException(
                "Şirket kodu ve adı boş olamaz.", 400, null);
        }

        // Keeps the year inside the SQL Server datetime range, for example 1752 is rejected with a
        // 400.
        if (input.Year is < 1753 or > 9999)
        {
            throw new BrivoVel.Application.CardRuleException(
                "Yıl SQL tarih aralığında olmalıdır (1753–9999).", 400, null);
        }

        return await store.Complete(
            new FirstCompanyDefinition(
                input.Code, input.Year, input.Name, input.Title,
                input.TaxNumber, input.TaxOffice),
            user, fields, ct);
    }

    /// <summary>
    /// Takes an already-verified user and an optional progress callback; the credential overload
    /// below authenticates first and passes no callback.
    /// </summary>
    internal Task<object> Update(
        ErpIdentity user,
        SqlCompanyCatalog companies,
        CancellationToken ct,
        Func<DatabaseUpdateProgress, Task> progress) =>
        store.Update(user, companies, ct, progress);

    internal async Task<object> Update(InstallCredentials input, SqlCompanyCatalog companies, CancellationToken ct) =>
        await store.Update(await DemandAdmin(input, ct), companies, ct, null);
}

internal static class FirstInstallEndpoints
{
    internal static bool BootstrapRoute(string method, PathString path) =>
        FirstInstallRoutes.Bootstrap(method, path);

    internal static void Map(WebApplication app, bool demo)
    {
        var group = app.MapGroup("/api/installation")
            .AddEndpointFilter<WebLoginAttemptFilter>()
            .AddEndpointFilter(async (context, next) =>
            {
                // In demo mode no handler runs: status reports that installation is not required
                // and every other route gets 409.
                if (demo)
                {
                    return context.HttpContext.Request.Path == "/api/installation/status"
                        ? Results.Ok(new { required = false, demo = true })
                        : Results.Problem(
                            statusCode: StatusCodes.Status409Conflict,
                            title: null,
                            detail: "Kurulum gerçek ERP veritabanı bağlantısı gerektirir.");
                }

                // Maps access denial to 403, CardRuleException to its own status,
                // ArgumentException to 400, and both DatabaseUpdateException and SqlException to
                // 503. Any other exception propagates.
                try
                {
                    return await next(context);
                }
                catch (ErpAccessDeniedException)
                {
                    return Results.Problem(
                        statusCode: StatusCodes.Status403Forbidden,
                        title: null,
                        detail: "ERP yönetici kullanıcı adı veya parolası doğrulanamadı.");
                }
                catch (BrivoVel.Application.CardRuleException e)
                {
                    return Results.Problem(statusCode: e.Status, title: null, detail: e.Message);
                }
                catch (ArgumentException e)
                {
                    return Results.Problem(statusCode: StatusCodes.Status400BadRequest,
                        title: null, detail: e.Message);
                }
                catch (DatabaseUpdateException e)
                {
                    return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable,
                        title: null, detail: e.Message);
                }
                catch (Microsoft.Data.SqlClient.SqlException e)
                {
                    // Only the SQL error number is logged, and the client message is built from
                    // that number.
                    app.Logger.LogError("Web App: Kurulum işlemi geri alındı. SqlNumber={SqlNumber}", e.Number);
                    return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable,
                        title: null, detail: DatabaseUpdateErrors.Message(e.Number, "SystemDb"));
                }
            });

        group.MapGet("/status", async (FirstInstallService service, CancellationToken ct) =>
        {
            // Refreshes first so the returned status reflects the current database.
            await service.Refresh(ct);
            return Results.Ok(service.Status());
        });
        group.MapPost("/complete", async (FirstCompanyInput input, FirstInstallService service,
            CompanyDefinitionCatalog fields, CancellationToken ct) =>
        {
            return Results.Ok(await service.Complete(input, fields, ct));
        }).RequireRateLimiting("login");
        group.MapPost("/update", async (InstallCredentials input, FirstInstallService service,
            SqlCompanyCatalog companies, HttpContext context, CancellationToken ct) =>
        {
            // Case-insensitive substring match, so a header such as "application/json,
            // application/x-ndjson" selects streaming.
            var acceptsNdjson = context.Request.Headers.Accept.Any(
                value => value?.Contains("application/x-ndjson", StringComparison.OrdinalIgnoreCase) == true);
            if (!acceptsNdjson)
            {
                return Results.Ok(await service.Update(input, companies, ct));
            }

            // Authenticates before returning the stream, so bad credentials throw inside the
            // filter and become a 403 instead of failing after streaming starts.
            var user = await service.DemandAdmin(input, ct);
            return new DatabaseUpdateStream(service, companies, user);
        }).RequireRateLimiting("login");
    }
}
