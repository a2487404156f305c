/*
 * Counts failed sign-in attempts per account and locks that account out for escalating periods, as
 * a filter around the credential routes. The filter builds a hashed key from the submitted user
 * name and holds an exclusive lock file for that key across the whole request. Under that lock it
 * reads the JSON state, runs the endpoint, then records a failure or resets the state. Every
 * decision is appended as one JSON line to a daily audit log, which Logs later reads back for
 * display in local time.
 */
namespace BrivoVel.Server;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

/// <summary>
/// Web App logins use a shared durable 5/5/10/30 counter so admin workers cannot multiply attempts.
/// </summary>
internal sealed class WebLoginAttemptStore
{
    private IWebHostEnvironment environment;
    /// <summary>
    /// Holds the per-key .lock and .json files under ContentRootPath/App_Data/LoginSecurity.
    /// </summary>
    private readonly string directory;

    public WebLoginAttemptStore(IWebHostEnvironment environment)
    {
        this.environment = environment; this.directory = Path.Combine(this.environment.ContentRootPath, "App_Data", "LoginSecurity");
    }

    /// <summary>
    /// Opening the file with FileShare.None acts as a cross-process mutex. An IOException means
    /// another holder has it, so the method retries every 50 ms until cancelled. The lock lasts
    /// until the caller disposes the returned stream, and the .lock file is left on disk.
    /// </summary>
    internal async Task<FileStream> Acquire(string key, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, key + ".lock");
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { await Task.Delay(50, ct); }
        }
    }

    /// <summary>
    /// Trimming and upper-casing the subject makes " alice" and "ALICE" share one counter, and the
    /// domain prefix keeps "center" and "erp" counters apart. The 64-character hex hash is safe to
    /// use as a file name whatever the user typed.
    /// </summary>
    internal static string Key(string domain, string subject) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(domain + ":" + subject.Trim().ToUpperInvariant())));

    /// <summary>
    /// Call this only while holding Acquire's lock for the same key. A missing file means a clean
    /// State, and a file deserializing to null throws.
    /// </summary>
    internal State Read(string key)
    {
        string path = Path.Combine(directory, key + ".json");
        return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? throw new InvalidDataException("Web App login state invalid") : new State();
    }

    /// <summary>
    /// Writing to ".new" and then moving it over the target means a reader never sees half-written
    /// JSON.
    /// </summary>
    internal async Task Save(string key, State state)
    {
        string path = Path.Combine(directory, key + ".json"); string temp = path + ".new";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(state)); File.Move(temp, path, true);
    }

    /// <summary>
    /// The first four failures only increment the count and clear Until. The fifth resets the count
    /// to 0, raises Level (capped at 3) and locks for 5, 10 or 30 minutes. For example, (4, 1,
    /// null) becomes (0, 2, now+10min), and at Level 3 every further fifth failure locks for 30
    /// minutes again.
    /// </summary>
    internal static State Failure(State state, DateTimeOffset now)
    {
        int count = state.Failures + 1; if (count < 5) return state with { Failures = count, Until = null };
        int level = Math.Min(3, state.Level + 1); return new State(0, level, now.AddMinutes(level == 1 ? 5 : level == 2 ? 10 : 30));
    }

    /// <summary>
    /// The user name falls back from the attempted value to the WebLoginUserName item to the
    /// identity name. Failures is logged as 5 for "locked" because Failure has already reset the
    /// count to 0. IPv4 addresses appear in mapped IPv6 form.
    /// </summary>
    internal async Task Audit(HttpContext context, string? attempted, string action, State state)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        Entry entry = new(
            now,
            "Web App",
            action,
            context.Request.Path.Value ?? "",
            attempted ?? (context.Items["WebLoginUserName"] as string ?? context.User.Identity?.Name),
            context.Items["WebLoginUser"] is object user ? Convert.ToString(user) : context.User.FindFirst("erpUserId")?.Value,
            context.Items["WebLoginCompany"] is object company ? Convert.ToString(company) : context.Features.Get<ISessionFeature>()?.Session?.GetString("CompanyId"),
            context.Connection.RemoteIpAddress?.MapToIPv6().ToString(),
            action == "locked" ? 5 : state.Failures,
            state.Level,
            state.Until,
            context.TraceIdentifier);
        string logs = Path.Combine(environment.ContentRootPath, "App_Data", "Logs"); Directory.CreateDirectory(logs);
        // Appends from several requests are serialized through the shared "audit" lock key.
        await using FileStream lease = await Acquire("audit", CancellationToken.None);
        await File.AppendAllTextAsync(Path.Combine(logs, $"login-security-{DateTime.UtcNow:yyyy-MM-dd}.jsonl"), JsonSerializer.Serialize(entry) + Environment.NewLine, CancellationToken.None);
        // Leaves the recorded action on the request for code that runs later in the same request.
        context.Items["WebLoginAttemptEvent"] = action;
    }

    /// <summary>
    /// The from and to bounds are compared against timestamps converted to Turkey Standard Time,
    /// while the file names carry UTC dates.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Logs(DateTime from, DateTime to, int user, string company, CancellationToken ct)
    {
        string logs = Path.Combine(environment.ContentRootPath, "App_Data", "Logs"); var rows = new List<Dictionary<string, object?>>();
        if (!Directory.Exists(logs)) return rows;
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        foreach (string path in Directory.EnumerateFiles(logs, "login-security-*.jsonl").Order())
        {
            string name = Path.GetFileNameWithoutExtension(path);
            // name[15..] removes the "login-security-" prefix. The day before `from` is included
            // because early-morning local entries were written to the previous UTC file. Files
            // with unparseable names are skipped.
            if (!DateTime.TryParseExact(name[15..], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day) || day < from.Date.AddDays(-1) || day > to.Date) continue;
            string[] lines = await File.ReadAllLinesAsync(path, ct);
            foreach (string raw in lines)
            {
                Entry? entry;
                // Malformed lines are skipped instead of failing the whole query.
                try { entry = JsonSerializer.Deserialize<Entry>(raw); }
                catch (JsonException) { continue; }
                if (entry is null) continue;
                DateTime local = TimeZoneInfo.ConvertTime(entry.Timestamp, zone).DateTime;
                // A user above 0 must match UserId exactly. An entry with a CompanyId must match
                // the requested company, while entries without one always pass.
                if (local < from || local > to || user > 0 && entry.UserId != user.ToString(CultureInfo.InvariantCulture) || !string.IsNullOrEmpty(entry.CompanyId) && entry.CompanyId != company) continue;
                rows.Add(new Dictionary<string, object?>
                {
                    ["id"] = "security:" + entry.TraceId,
                    ["Tarih"] = local,
                    ["Header"] = "Web App · Giriş güvenliği · " + entry.Event,
                    ["Details"] = $"Giriş: {entry.AttemptedUser ?? "—"} · IP: {entry.ClientIp} · Yol: {entry.Path} · Hata: {entry.Failures}/5 · Kademe: {entry.Level}" + (entry.LockedUntil is DateTimeOffset until ? $" · Kilit sonu: {TimeZoneInfo.ConvertTime(until, zone):dd.MM.yyyy HH:mm:ss}" : ""),
                    ["KullaniciId"] = entry.UserId,
                    ["KullaniciAdiSoyadi"] = entry.AttemptedUser ?? "—",
                    ["FormAdi"] = "Web App · Giriş",
                    ["Event"] = entry.Event switch { "failed" => "Hatalı giriş", "locked" => "Kilit başladı", "blocked" => "Kilitli giriş", "throttled" => "İstek sınırı", _ => entry.Event },
                    ["ClientIp"] = entry.ClientIp,
                    ["Path"] = entry.Path,
                    ["Failures"] = entry.Failures,
                    ["Level"] = entry.Level,
                    ["LockedUntil"] = entry.LockedUntil is DateTimeOffset until2 ? TimeZoneInfo.ConvertTime(until2, zone).DateTime : null
                });
            }
        }
        return rows;
    }

    /// <summary>
    /// Failures counts within the current Level, Level ranges from 0 to 3, and Until is the UTC end
    /// of the current lock.
    /// </summary>
    internal sealed record State(int Failures = 0, int Level = 0, DateTimeOffset? Until = null);
    internal sealed record Entry(DateTimeOffset Timestamp, string Source, string Event, string Path, string? AttemptedUser, string? UserId, string? CompanyId, string? ClientIp, int Failures, int Level, DateTimeOffset? LockedUntil, string TraceId);
}

/// <summary>
/// Applied only to credential exchange routes; locking another account would otherwise allow deliberate denial.
/// </summary>
internal sealed class WebLoginAttemptFilter : IEndpointFilter
{
    private WebLoginAttemptStore store;
    public WebLoginAttemptFilter(WebLoginAttemptStore store) { this.store = store; }

    /// <summary>
    /// This is an exact, case-sensitive match against the full path, so a trailing slash or a
    /// different casing is not protected.
    /// </summary>
    internal static bool Protected(PathString path) => path.Value is "/api/auth/login" or "/api/auth/erp-login" or "/api/auth/verify-code" or "/api/auth/send-sms-code" or "/api/licensing/activate" or "/api/auth/unlock" or "/api/installation/update" or "/api/installation/complete" or "/api/licensing/center-login" or "/api/licensing/center-activate" or "/api/log-workspace/navigation/unlock";

    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext invocation, EndpointFilterDelegate next)
    {
        HttpContext context = invocation.HttpContext;
        if (!Protected(context.Request.Path)) return await next(invocation);
        // The first endpoint argument with a UserName property is read through reflection. The
        // value is cut to 100 characters so the key input and the audit field stay bounded.
        object? request = invocation.Arguments.FirstOrDefault(a => a?.GetType().GetProperty("UserName") is not null);
        string? attempted = request?.GetType().GetProperty("UserName")?.GetValue(request) as string;
        if (attempted?.Length > 100) attempted = attempted[..100];
        // Without a user name, the key falls back to the erpUserId claim, then the client IP, then
        // "local".
        string subject = attempted ?? context.User.FindFirst("erpUserId")?.Value ?? context.Connection.RemoteIpAddress?.MapToIPv6().ToString() ?? "local";
        string domain = context.Request.Path.Value is "/api/licensing/center-login" or "/api/licensing/center-activate" ? "center" : "erp";
        string key = WebLoginAttemptStore.Key(domain, subject);
        // The lock is held across the endpoint call itself, so concurrent attempts on one key run
        // one at a time and cannot both read the same count.
        await using FileStream lease = await store.Acquire(key, context.RequestAborted);
        WebLoginAttemptStore.State state = store.Read(key);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // While locked, the endpoint is not run at all, the state is left unchanged, and the
        // request is refused with 429.
        if (state.Until > now)
        {
            await store.Audit(context, attempted, "blocked", state); return Lock(state, context);
        }
        object? result = await next(invocation);
        // Results that do not expose a status code count as 200.
        int status = (result as IStatusCodeHttpResult)?.StatusCode ?? StatusCodes.Status200OK;
        bool passwordAccepted = context.Items["WebLoginPasswordAccepted"] is true;
        // An endpoint can set WebLoginPasswordAccepted to stop a 401 or 403 after a correct
        // password from counting. A 400 counts as a failure only on verify-code.
        bool credentialFailure = !passwordAccepted && (status is StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden || context.Request.Path == "/api/auth/verify-code" && status == StatusCodes.Status400BadRequest);
        if (credentialFailure)
        {
            state = WebLoginAttemptStore.Failure(state, DateTimeOffset.UtcNow); await store.Save(key, state);
            await store.Audit(context, attempted, state.Until is null ? "failed" : "locked", state); if (state.Until is not null) return Lock(state, context);
        }
        else if (passwordAccepted || status is >= StatusCodes.Status200OK and < StatusCodes.Status300MultipleChoices) await store.Save(key, new WebLoginAttemptStore.State());
        return result;
    }

    private static IResult Lock(WebLoginAttemptStore.State current, HttpContext context)
    {
        // The remaining time is rounded up with a minimum of 1, so 299.2 s left gives 300. The
        // same value goes into the Retry-After header and the 429 body.
        int seconds = Math.Max(1, (int)Math.Ceiling((current.Until!.Value - DateTimeOffset.UtcNow).TotalSeconds)); context.Response.Headers.RetryAfter = seconds.ToString(CultureInfo.InvariantCulture); return Results.Json(new { status = "Web App", error = "login_locked", message = $"Giriş geçici olarak kilitlendi. {seconds} saniye sonra yeniden deneyin.", retryAfterSeconds = seconds, until = current.Until }, statusCode: StatusCodes.Status429TooManyRequests);
    }
}
