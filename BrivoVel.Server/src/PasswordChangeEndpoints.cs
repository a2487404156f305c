/*
 * Lets a signed-in ERP user change their own password. The endpoint passes the request to the
 * service, which turns away demo or unconfigured setups, checks the three password fields, loads
 * the active session and works out a company database name. The store then verifies the old
 * password and writes the new key inside one serializable transaction on the system database. Each
 * known failure type becomes an HTTP problem with its own status, and the route shares the "login"
 * rate limit policy.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class PasswordChangeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/account/password", async (
            PasswordChangeInput input,
            PasswordChangeService service,
            CancellationToken ct) =>
        {
            // Exceptions that match none of the catches below propagate to the host's default
            // error handling.
            try
            {
                await service.Change(input, ct);
                return Results.Ok(new { message = "Şifreniz değiştirildi." });
            }
            catch (CardRuleException ex)
            {
                // The rule exception carries its own status, such as 409 for a demo setup or 403
                // for a wrong old password, and it reaches the client unchanged.
                return Results.Problem(statusCode: ex.Status, detail: ex.Message);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.Problem(statusCode: 403, detail: "Geçerli ERP kullanıcı ve şirket oturumu gerekir.");
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.Problem(statusCode: 409, detail: "Önce şirket seçin.");
            }
            catch (SqlException)
            {
                return Results.Problem(statusCode: 503, detail: "Şifre değiştirilemedi; işlem geri alındı. Lütfen tekrar deneyin.");
            }
            catch (Exception ex) when (ex is System.Reflection.TargetInvocationException or System.IO.FileNotFoundException or TypeLoadException or System.IO.FileLoadException)
            {
                return Results.Problem(statusCode: 503, detail: "ERP şifre doğrulama bileşeni yüklenemedi.");
            }
        }).RequireRateLimiting("login");
    }
}

internal sealed class PasswordChangeService(FormMenu menu, PasswordChangeStore store, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Settings and field rules are checked before YukleAsync, so a demo setup or bad input fails
    /// without loading the session or touching the database.
    /// </summary>
    internal async Task Change(PasswordChangeInput input, CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
        {
            throw new CardRuleException("Şifre değiştirmek için ERP kullanıcı girişi gerekir.", 409);
        }

        // Kritik: İstek henüz sorgulara girmeden Eski/Yeni/Tekrar şifre kurallarını doğrula.
        // Böylece kullanıcı erişim kurallarından bağımsız olarak her zaman aynı doğrulama hatalarını alır.
        PasswordChangeRules.Validate(input.OldPassword, input.NewPassword, input.Confirmation);
        await menu.YukleAsync(ct);
        // Neither connection is opened here; each is created only so its Database name can be
        // read, and both are disposed when the method ends.
        using var business = menu.SirketBaglantisiOlustur();
        using var system = menu.SistemBaglantisiOlustur();
        // When the company connection names no database, the system database name is used instead;
        // the store checks that the name is not blank and writes it into the audit entry.
        await store.Change(menu.AktifKullanici.Id, menu.SirketNo, string.IsNullOrEmpty(business.Database) ? system.Database : business.Database, input, ct);
    }
}

internal sealed class PasswordChangeInput
{
    public string OldPassword { get; init; }
    public string NewPassword { get; init; }
    public string Confirmation { get; init; }
}

internal sealed class PasswordChangeStore(ErpDatabaseSettings settings, LegacyPasswordVerifier crypto, UserManagementStore users)
{
    internal async Task Change(int userId, string company, string businessDatabase, PasswordChangeInput input, CancellationToken ct)
    {
        // The rules are checked again so the store enforces them even when it is called without
        // the service.
        PasswordChangeRules.Validate(input.OldPassword, input.NewPassword, input.Confirmation);
        // A zero or negative user id, or a blank company or database name, means there is no
        // usable session, and this is reported as access denied before any connection opens.
        if (userId <= 0 || string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(businessDatabase)) throw new ErpAccessDeniedException();
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        // If anything throws before CommitAsync, disposing the uncommitted transaction rolls back
        // the key update and the audit row together.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Kritik: Önce ve her durumda transaction içinde oturuma dönülmüş kullanıcının kimlik/key satırı
        // kilitlenir. Eski şifre okunması ile ParolaKey yazımı arasındaki race penceresi kapanır.
        var row = (await users.Read(connection, transaction, "SELECT ID,KullaniciAdi,AdiSoyadi,ParolaKey FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE ID=@user", ct, ("@user", userId)))
            .SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var name = Convert.ToString(row["KullaniciAdi"])!;
        // A NULL key is not a string, so a user with no stored key gets the same 403 as a user who
        // gives a wrong old password.
        if (row["ParolaKey"] is not string old || !crypto.Matches(name, input.OldPassword, old)) throw new CardRuleException("Eski şifre hatalı.", 403);
        var protect = crypto.Encode(name, input.NewPassword);
        // Exactly one row must change. Any other count throws 409, and the transaction is then
        // rolled back on disposal.
        if (await users.Execute(connection, transaction, "UPDATE dbo.Kullanicilar SET ParolaKey=@password WHERE ID=@user", ct, ("@password", protect), ("@user", userId)) != 1) throw new CardRuleException("Kullanıcı kaydı değişti. Tekrar deneyin.", 409);
        var identity = new ErpIdentity(userId, name, Convert.ToString(row["AdiSoyadi"]) ?? name, false, null, null, null);
        // The audit entry is written in the same transaction, so a failed audit write also undoes
        // the password change.
        await users.Audit(connection, transaction, identity, company, businessDatabase, userId, false, ct, "Kullanıcı kendi şifresini değiştirdi.");
        await transaction.CommitAsync(ct);
    }
}
