/*
 * Locates and validates the Postbox SQL connection settings stored on the active company row in
 * the system database, and builds a connection string from them. Read checks that the user may use
 * the selected company, that the Postbox columns exist, and that the row matches optional expected
 * values. Capture takes a snapshot of the same profile fields. When that snapshot is later passed
 * back to Read as expectedProfile, Read rejects the call if the settings changed in between.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ErpPostboxConnection
{
    internal const string Fields =
        "PostboxSqlServer,PostboxSqlDatabase,PostboxSqlIntegratedSecurity,PostboxSqlUser,PostboxSqlPassword";
    /// <summary>
    /// The profile compared by Capture and Read: the row identity (ID, SirketKodu) plus the five
    /// Postbox fields.
    /// </summary>
    private static readonly string[] ProfileFields =
        ["ID", "SirketKodu", .. Fields.Split(',')];

    /// <summary>
    /// Keys absent from the input become null entries, so the snapshot always has all seven keys.
    /// </summary>
    internal static Dictionary<string, object?> Capture(
        IReadOnlyDictionary<string, object?> company
    ) =>
        ProfileFields.ToDictionary(
            k => k,
            k => company.GetValueOrDefault(k),
            StringComparer.OrdinalIgnoreCase
        );

    /// <summary>
    /// Validates before building. Server and database must be non-blank after trimming. Without
    /// integrated security, the user must be non-blank and the password non-empty; the password is
    /// not trimmed, so "  " passes.
    /// </summary>
    internal static string Build(IReadOnlyDictionary<string, object?> company)
    {
        string Text(string key) =>
            Convert.ToString(company.GetValueOrDefault(key)) ?? "";
        var server = Text("PostboxSqlServer").Trim();
        var database = Text("PostboxSqlDatabase").Trim();
        // Only a boxed bool true enables integrated security; a string "true" or the number 1
        // counts as false and requires user and password.
        var integrated =
            company.GetValueOrDefault("PostboxSqlIntegratedSecurity") is bool b && b;
        if (
            server.Length == 0
            || database.Length == 0
            || (
                !integrated
                && (
                    string.IsNullOrWhiteSpace(Text("PostboxSqlUser"))
                    || Text("PostboxSqlPassword").Length == 0
                )
            )
        )
            throw new Application.CardRuleException(
                "Şirket Tanımları > E-Entegratör Bilgileri > Postbox Bağlantısı alanlarını tamamlayın.",
                409
            );
        try
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = database,
                IntegratedSecurity = integrated,
                ConnectTimeout = 15,
            };
            if (!integrated)
            {
                builder.UserID = Text("PostboxSqlUser").Trim();
                builder.Password = Text("PostboxSqlPassword");
            }
            return builder.ConnectionString;
        }
        catch (ArgumentException)
        {
            // SqlConnectionStringBuilder rejects some values with ArgumentException; that is
            // reported as a fixable company setting with code 409.
            throw new Application.CardRuleException(
                "Şirketin Postbox bağlantı alanlarını kontrol edin.",
                409
            );
        }
    }

    /// <summary>
    /// Order matters: the menu must be loaded before its active user, company and company number
    /// are read, and access is checked before the system connection opens.
    /// </summary>
    internal static async Task<string> Read(
        FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        CancellationToken ct,
        string? expectedCompany = null,
        int? expectedCompanyId = null,
        IReadOnlyDictionary<string, object?>? expectedProfile = null
    )
    {
        await menu.YukleAsync(ct);
        var identity =
            menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var company =
            menu.AktifSirket
            ?? throw new CompanySelectionRequiredException();
        var code = menu.SirketNo ?? throw new CompanySelectionRequiredException();
        if (!await identities.CanUseCompanyAsync(identity, code, ct))
            throw new ErpAccessDeniedException();
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var schema = await SqlRowReader.Read(
            c,
            null,
            "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Sirketler')",
            settings.CommandTimeoutSeconds,
            ct
        );
        // Column names are compared case-insensitively. A single missing Postbox column stops the
        // call before the SELECT that names them would fail.
        var present = schema
            .Select(r => Convert.ToString(r["name"]) ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (Fields.Split(',').Any(k => !present.Contains(k)))
            throw new Application.CardRuleException(
                "Postbox şirket alanları kurulmamış. SystemDb için 037-PostboxCompany.sql uygulanmalıdır.",
                409
            );
        // The row must match both the active company's ID and code. The optional @expected and
        // @expectedId narrow it further, so a mismatch yields no row.
        var rows = await SqlRowReader.Read(
            c,
            null,
            "SELECT ID,SirketKodu,PostboxSqlServer,PostboxSqlDatabase,PostboxSqlIntegratedSecurity,PostboxSqlUser,PostboxSqlPassword FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company AND (@expected IS NULL OR SirketKodu=@expected) AND (@expectedId IS NULL OR ID=@expectedId)",
            settings.CommandTimeoutSeconds,
            ct,
            ("@id", company.Id),
            ("@company", code),
            ("@expected", expectedCompany),
            ("@expectedId", expectedCompanyId)
        );
        // Zero rows, caused by a mismatch or a deleted company, is reported as access denied
        // rather than as a missing row.
        if (rows.Count != 1)
            throw new ErpAccessDeniedException();
        // Field values are compared with object.Equals, so the snapshot's value types must match
        // those read here; for example, a boxed int and a boxed long holding 5 count as different.
        if (
            expectedProfile is not null
            && ProfileFields.Any(
                k =>
                    !Equals(rows[0].GetValueOrDefault(k), expectedProfile.GetValueOrDefault(k))
            )
        )
            throw new Application.CardRuleException(
                "Şirketin Postbox bağlantısı işlem hazırlanırken değişti. Ekranı yenileyin.",
                409
            );
        return Build(rows[0]);
    }
}
