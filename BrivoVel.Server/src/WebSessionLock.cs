/*
 * Persists the web license installation and per-license server checks in the system SQL database,
 * and enforces an idle screen lock on signed-in API sessions. WebServerLicenseStore opens a fresh
 * connection per call: EnsureSchema applies embedded scripts, SelectLicense and Save upsert rows,
 * ActiveLicense reads the selected id, and Binding hashes the SQL server's identity.
 * WebSessionLock reads session claims, asks WebLicenseSessionStore for activity, and treats a
 * session as locked when the store says so or after 300 idle seconds. Map exposes activity, lock
 * and unlock endpoints, while Enforce runs as middleware and answers 423 for locked sessions
 * outside an allowlist.
 */
using System;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Each method opens and disposes its own connection, so calls share no connection or transaction
/// state.
/// </summary>
internal sealed class WebServerLicenseStore(ErpDatabaseSettings settings)
{
	private readonly ErpDatabaseSettings _settings = settings;

	/// <summary>
	/// Yields null when the table is absent, row Id=1 is absent, or its LicenseId is NULL; the
	/// inner SELECT sits in EXEC so it is only compiled and run after the table check passes.
	/// </summary>
	internal async Task<string?> ActiveLicense(CancellationToken ct)
	{
		await using SqlConnection connection = new SqlConnection(_settings.SystemConnectionString);
		await connection.OpenAsync(ct);
		await using SqlCommand command = connection.CreateCommand();
		command.CommandTimeout = _settings.CommandTimeoutSeconds;
		command.CommandText = "IF OBJECT_ID(N'dbo.WebLicenseInstallation',N'U') IS NOT NULL EXEC(N'SELECT LicenseId FROM dbo.WebLicenseInstallation WHERE Id=1') ELSE SELECT CAST(NULL AS nvarchar(100))";
		object? result = await command.ExecuteScalarAsync(ct);
		// ExecuteScalar gives null for no rows and DBNull.Value for a NULL column; the as-cast
		// turns both into null.
		return result as string;
	}

	/// <summary>
	/// Runs the embedded scripts in the listed order inside one transaction, so a failing script or
	/// cancellation leaves none of them committed.
	/// </summary>
	internal async Task EnsureSchema(CancellationToken ct)
	{
		await using SqlConnection connection = new SqlConnection(_settings.SystemConnectionString);
		await connection.OpenAsync(ct);
		await using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
		string[] array = new string[7]
		{
			"009", "010", "011", "012", "014", "016", "020"
		};
		foreach (string fileName in array)
		{
			// A missing resource throws before commit, so the earlier scripts in this run are
			// rolled back when the transaction is disposed.
			await using Stream stream = typeof(WebServerLicenseStore).Assembly.GetManifestResourceStream("Quantum.Licensing." + fileName + ".sql") ?? throw new InvalidOperationException("Lisans kurulum scripti bulunamadı.");
			using StreamReader reader = new StreamReader(stream);
			await using SqlCommand command = connection.CreateCommand();
			command.Transaction = transaction;
			command.CommandTimeout = _settings.CommandTimeoutSeconds;
			command.CommandText = await reader.ReadToEndAsync(ct);
			await command.ExecuteNonQueryAsync(ct);
		}
		await transaction.CommitAsync(ct);
	}

	/// <summary>
	/// Upserts the single installation row Id=1; UPDLOCK with SERIALIZABLE holds the key range
	/// until commit, so two concurrent calls cannot both find no row and both INSERT.
	/// </summary>
	internal async Task SelectLicense(string id, int userId, CancellationToken ct)
	{
		await using SqlConnection connection = new SqlConnection(_settings.SystemConnectionString);
		await connection.OpenAsync(ct);
		await using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
		await using SqlCommand command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandTimeout = _settings.CommandTimeoutSeconds;
		command.CommandText = "UPDATE dbo.WebLicenseInstallation WITH(UPDLOCK,SERIALIZABLE) SET LicenseId=@id,ActivatedByUserId=@user,ActivatedAt=SYSUTCDATETIME(),Source=N'Web App' WHERE Id=1;\r\nIF @@ROWCOUNT=0 INSERT dbo.WebLicenseInstallation(Id,LicenseId,ActivatedByUserId,ActivatedAt,Source) VALUES(1,@id,@user,SYSUTCDATETIME(),N'Web App');";
		command.Parameters.AddWithValue("@id", id);
		command.Parameters.AddWithValue("@user", userId);
		await command.ExecuteNonQueryAsync(ct);
		await transaction.CommitAsync(ct);
	}

	/// <summary>
	/// Joins machine name, server name, current database name and service broker GUID with '|',
	/// then returns the SHA-256 of its UTF-8 bytes as 64 uppercase hex characters; the value
	/// changes when any of those parts change.
	/// </summary>
	internal async Task<string> Binding(CancellationToken ct)
	{
		await using SqlConnection connection = new SqlConnection(_settings.SystemConnectionString);
		await connection.OpenAsync(ct);
		await using SqlCommand command = connection.CreateCommand();
		command.CommandTimeout = _settings.CommandTimeoutSeconds;
		command.CommandText = "SELECT CONCAT(CONVERT(nvarchar(128),SERVERPROPERTY('MachineName')), '|', CONVERT(nvarchar(128),SERVERPROPERTY('ServerName')), '|', DB_NAME(), '|', CONVERT(nvarchar(36),service_broker_guid)) FROM sys.databases WHERE database_id=DB_ID()";
		string? identity = (string?)await command.ExecuteScalarAsync(ct);
		// CONCAT turns NULL parts into empty text, so a null result here means sys.databases
		// returned no row for the current database.
		if (string.IsNullOrEmpty(identity))
		{
			throw new InvalidOperationException("SQL sunucu kimliği okunamadı.");
		}
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
	}

	/// <summary>
	/// Upserts one row per LicenseId with the same locking pattern as SelectLicense, stamping
	/// CheckedAt with the server's UTC time.
	/// </summary>
	internal async Task Save(string id, string key, string binding, bool allowed, string? payload, string? signature, CancellationToken ct)
	{
		await using SqlConnection connection = new SqlConnection(_settings.SystemConnectionString);
		await connection.OpenAsync(ct);
		await using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
		await using SqlCommand command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandTimeout = _settings.CommandTimeoutSeconds;
		command.CommandText = "UPDATE dbo.WebServerLicense WITH (UPDLOCK,SERIALIZABLE)\r\nSET ServerKey=@key,DatabaseBinding=@binding,Allowed=@allowed,Payload=@payload,Signature=@signature,CheckedAt=SYSUTCDATETIME(),Source=N'Web App'\r\nWHERE LicenseId=@id;\r\nIF @@ROWCOUNT=0 INSERT dbo.WebServerLicense(LicenseId,ServerKey,DatabaseBinding,Allowed,Payload,Signature,CheckedAt,Source)\r\nVALUES(@id,@key,@binding,@allowed,@payload,@signature,SYSUTCDATETIME(),N'Web App');";
		command.Parameters.AddWithValue("@id", id);
		command.Parameters.AddWithValue("@key", key);
		command.Parameters.AddWithValue("@binding", binding);
		command.Parameters.AddWithValue("@allowed", allowed);
		// A parameter whose value is C# null is not sent at all, so null payload and signature are
		// mapped to DBNull to store SQL NULL.
		command.Parameters.AddWithValue("@payload", (object?)payload ?? DBNull.Value);
		command.Parameters.AddWithValue("@signature", (object?)signature ?? DBNull.Value);
		await command.ExecuteNonQueryAsync(ct);
		await transaction.CommitAsync(ct);
	}
}

/// <summary>
/// Locked merges the stored lock flag with the idle timeout; SessionKey is the session GUID in
/// 32-digit "N" form without hyphens.
/// </summary>
internal sealed record WebSessionState(bool Locked, double IdleSeconds, string? SessionKey);

internal sealed record WebSessionPassword(string? Password);

internal static class WebSessionLock
{
	/// <summary>
	/// Returns null when the session or user claim is missing or unparsable, the license claim is
	/// empty, or the store finds no activity; callers turn null into 401.
	/// </summary>
	internal static async Task<WebSessionState?> State(HttpContext context, WebLicenseSessionStore store, bool touch, bool unlock, CancellationToken ct)
	{
		if (!Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out Guid session) || !int.TryParse(context.User.FindFirstValue("erpUserId"), out int userId))
		{
			return null;
		}
		string? licenseId = context.User.FindFirstValue("webLicenseId");
		if (string.IsNullOrEmpty(licenseId))
		{
			return null;
		}
		WebSessionActivity? activity = await store.ActivityState(licenseId, session, userId, touch, unlock, ct);
		if (activity == null)
		{
			return null;
		}
		// Clamped at zero so a LastSeenAt ahead of this server's clock never gives negative idle
		// time. Example: last seen 310 s ago gives 310 ≥ 300, so Locked is true even if the stored
		// flag is false.
		double idleSeconds = Math.Max(0.0, (DateTime.UtcNow - activity.LastSeenAt).TotalSeconds);
		return new WebSessionState(activity.Locked || idleSeconds >= 300.0, idleSeconds, session.ToString("N"));
	}

	/// <summary>
	/// Reissues the cookie for the current principal with a fresh 240-minute expiry and refresh
	/// disabled, so the lifetime grows only through these explicit calls.
	/// </summary>
	internal static async Task Renew(HttpContext context)
	{
		AuthenticateResult result = await context.AuthenticateAsync("Cookies");
		AuthenticationProperties properties = result.Properties ?? new AuthenticationProperties();
		properties.IssuedUtc = DateTimeOffset.UtcNow;
		properties.ExpiresUtc = properties.IssuedUtc.Value.AddMinutes(240.0);
		properties.AllowRefresh = false;
		await context.SignInAsync("Cookies", context.User, properties);
	}

	internal static void Map(WebApplication app)
	{
		// Any SqlException from these endpoints becomes a 503 problem response instead of an
		// unhandled error.
		RouteGroupBuilder routeGroupBuilder = app.MapGroup("/api/auth").AddEndpointFilter(async (EndpointFilterInvocationContext context, EndpointFilterDelegate next) =>
		{
			try
			{
				return await next(context);
			}
			catch (SqlException)
			{
				return Results.Problem(statusCode: 503, title: "Oturum doğrulanamıyor. Lütfen tekrar deneyin.");
			}
		});
		// Read-only probe: touch and unlock are false and the cookie is not renewed.
		routeGroupBuilder.MapGet("/activity", async (HttpContext context, WebLicenseSessionStore store, CancellationToken ct) =>
		{
			WebSessionState? webSessionState = await State(context, store, touch: false, unlock: false, ct);
			return webSessionState == null ? Results.Unauthorized() : Results.Ok(webSessionState);
		});
		routeGroupBuilder.MapPost("/activity", async (HttpContext context, WebLicenseSessionStore store, CancellationToken ct) =>
		{
			WebSessionState? state = await State(context, store, touch: true, unlock: false, ct);
			if (state == null)
			{
				return Results.Unauthorized();
			}
			// A locked session gets 423 with its state and no cookie renewal.
			if (state.Locked)
			{
				return Results.Json(state, statusCode: 423);
			}
			await Renew(context);
			return Results.Ok(state);
		});
		routeGroupBuilder.MapPost("/lock", async (HttpContext context, WebLicenseSessionStore store, CancellationToken ct) =>
		{
			if (!Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out Guid session) || !int.TryParse(context.User.FindFirstValue("erpUserId"), out int userId))
			{
				return Results.Unauthorized();
			}
			string? licenseId = context.User.FindFirstValue("webLicenseId");
			if (string.IsNullOrEmpty(licenseId))
			{
				return Results.Unauthorized();
			}
			// The store's false result is answered as 401; on success the state is read again
			// without touching.
			if (!await store.Lock(licenseId, session, userId, ct))
			{
				return Results.Unauthorized();
			}
			WebSessionState? webSessionState = await State(context, store, touch: false, unlock: false, ct);
			return Results.Ok(webSessionState);
		});
		// Unlocking needs the user's password; the user is looked up by the id claim and
		// authenticated with that user's name, with a per-attempt filter and the "login"
		// rate-limit policy applied.
		routeGroupBuilder.MapPost("/unlock", async (WebSessionPassword input, HttpContext context, ErpIdentityService identities, WebLicenseSessionStore store, CancellationToken ct) =>
		{
			if (!int.TryParse(context.User.FindFirstValue("erpUserId"), out int userId))
			{
				return Results.Unauthorized();
			}
			// Empty or over-256-character passwords are rejected before any identity lookup.
			if (string.IsNullOrEmpty(input.Password) || input.Password.Length > 256)
			{
				return Results.BadRequest(new MessageAnswer<string>("Kullanıcı şifrenizi girin."));
			}
			ErpIdentity? identity = await identities.FindAsync(userId, ct);
			ErpIdentity? authenticated = identity == null ? null : await identities.AuthenticateAsync(identity.UserName, input.Password, ct);
			// An unknown user or failed authentication makes authenticated?.Id null, which never
			// equals userId, so both give 403.
			if (authenticated?.Id != userId)
			{
				return Results.Json(new MessageAnswer<string>("Şifre hatalı. Kilit açılamadı."), statusCode: 403);
			}
			// Only after the password check does the store get touch and unlock set, then the
			// cookie is renewed.
			WebSessionState? state = await State(context, store, touch: true, unlock: true, ct);
			if (state == null)
			{
				return Results.Unauthorized();
			}
			await Renew(context);
			return Results.Ok(state);
		}).AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");
	}

	/// <summary>
	/// PathString equality ignores case; lock, unlock, activity, logout and session are allowed for
	/// any method, while login routes need POST and licensing status needs GET.
	/// </summary>
	internal static bool AllowedWhileLocked(string method, PathString path)
	{
		return path == "/api/auth/activity"
			|| FirstInstallRoutes.Bootstrap(method, path)
			|| path == "/api/auth/lock"
			|| path == "/api/auth/unlock"
			|| path == "/api/auth/logout"
			|| path == "/api/auth/session"
			|| (HttpMethods.IsPost(method) && (path == "/api/auth/login" || path == "/api/auth/erp-login"))
			|| (HttpMethods.IsGet(method) && path == "/api/licensing/status")
			|| ((HttpMethods.IsGet(method) || HttpMethods.IsPost(method)) && path == "/api/auth/network");
	}

	/// <summary>
	/// Only requests carrying an erpUserId claim to an /api path off the allowlist are checked;
	/// everything else goes straight to next.
	/// </summary>
	internal static async Task Enforce(HttpContext context, RequestDelegate next)
	{
		if (context.User.HasClaim((Claim c) => c.Type == "erpUserId"))
		{
			if (context.Request.Path.StartsWithSegments("/api") && !AllowedWhileLocked(context.Request.Method, context.Request.Path))
			{
				WebSessionState? webSessionState;
				try
				{
					webSessionState = await State(context, context.RequestServices.GetRequiredService<WebLicenseSessionStore>(), touch: false, unlock: false, context.RequestAborted);
				}
				catch (SqlException)
				{
					// Mirrors the group filter's 503, since this middleware runs outside endpoint
					// filters.
					context.Response.StatusCode = 503;
					await context.Response.WriteAsJsonAsync(new MessageAnswer<string>("Oturum doğrulanamıyor. Lütfen tekrar deneyin."), default(CancellationToken));
					return;
				}
				if (webSessionState == null)
				{
					// An unresolvable session stops the request with 401 and an empty body.
					context.Response.StatusCode = 401;
					return;
				}
				if (webSessionState.Locked)
				{
					// 423 with the "session_locked" code lets the client tell a locked screen from
					// other failures.
					context.Response.StatusCode = 423;
					await context.Response.WriteAsJsonAsync(new StatusMessageAnswer<string, string>("session_locked", "Ekran kilitli. Devam etmek için kullanıcı şifrenizi girin."), default(CancellationToken));
					return;
				}
			}
		}
		await next(context);
	}
}
