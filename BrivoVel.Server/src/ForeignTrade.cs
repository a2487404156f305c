/*
 * Serves the foreign-trade HTTP API, covering permission checks, catalog lookups, the row filter
 * for export and import slips, and list, save, delete and standards operations. ForeignTradeAccess
 * decides each permission from demo mode, company access, the admin flag and a permission row.
 * ForeignTradeService adds per-kind rules on top of it and hands the work to ForeignTradeStore
 * over a company connection. ForeignTradeEndpoints maps the routes and turns the known exceptions
 * into HTTP status codes. Writes must send back the Scope string that List returned, so a change
 * of user or company between listing and writing is rejected with 409.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Resolves permissions for the active user and company of the injected FormMenu, keyed by a
/// program code and one of four operation names.
/// </summary>
internal sealed class ForeignTradeAccess(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration config)
{
    /// <summary>
    /// Demo mode applies when database settings are not configured, or when Platform:ForceDemo is
    /// true; a missing key reads as false.
    /// </summary>
    internal bool Demo => !settings.Configured ||
        config.GetValue("Platform:ForceDemo", false);

    /// <summary>
    /// For example, user 7 in company 3 gives "7:3:foreign-trade". Clients return this value on
    /// writes so it can be compared with the current session.
    /// </summary>
    internal string Scope =>
        menu.AktifKullanici.Id + ":" + menu.AktifSirket.Id + ":foreign-trade";

    internal async Task<bool> Allowed(
        string code,
        string operation,
        CancellationToken ct)
    {
        // The operation is checked against the four names before anything else because it is
        // concatenated into the SELECT as a column name; any other value gives ArgumentException,
        // which the endpoints turn into 400.
        var allowed = operation is "Oku" or "Ekle" or "Duzenle" or "Cikar";
        if (!allowed)
        {
            throw new ArgumentException("Yetki türü geçersiz.");
        }

        // In demo mode only "Oku" passes, and no database or menu state is touched.
        if (Demo)
        {
            return operation == "Oku";
        }

        // The menu is loaded before the active user is read. A missing user, or a company the user
        // cannot use, throws instead of returning false.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct))
        {
            throw new ErpAccessDeniedException();
        }

        // Admins skip the permission table entirely.
        if (user.Admin)
        {
            return true;
        }

        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Reads from the system connection. A user with GroupId greater than 0 is matched by
        // group, and one without a group (null becomes 0) is matched by user id. When several rows
        // match, the one with the lowest Id wins.
        var rows = await SqlRowReader.Read(
            c,
            null,
            "SELECT TOP(1) [" + operation + "] allowed " +
            "FROM dbo.KullaniciYetkileri WHERE Program=@program AND " +
            "((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) " +
            "ORDER BY Id",
            settings.CommandTimeoutSeconds,
            ct,
            ("@program", code),
            ("@group", user.GroupId.GetValueOrDefault()),
            ("@user", user.Id));
        // No row, or a column value that is not a bool (such as DBNull), counts as denied.
        return rows.Count == 1 &&
            rows[0]["allowed"] is bool b &&
            b;
    }

    internal async Task Demand(
        string code,
        string operation,
        CancellationToken ct)
    {
        var allowed = await Allowed(code, operation, ct);
        if (!allowed)
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Order matters: in demo mode Demand already throws for every operation except "Oku", so the
    /// Demo check below is what stops a demo write when operation is "Oku".
    /// </summary>
    internal async Task Write(
        string code,
        string scope,
        string operation,
        CancellationToken ct)
    {
        await Demand(code, "Oku", ct);
        await Demand(code, operation, ct);
        if (Demo)
        {
            throw new ErpAccessDeniedException();
        }

        // A scope from a different user or company is rejected with status 409 rather than 403.
        if (scope != Scope)
        {
            throw new CardRuleException(
                "Kullanıcı/şirket oturumu değişti. Yeniden açın.",
                409);
        }
    }
}

internal static class ForeignTradeCatalog
{
    /// <summary>
    /// Reads the operations file on every call and returns the single catalog entry whose kind
    /// matches. Single throws if there are zero or several matches. Clone is needed because the
    /// JsonDocument is disposed when the method returns.
    /// </summary>
    internal static async Task<JsonElement> Mode(
        IWebHostEnvironment environment,
        string kind,
        CancellationToken ct)
    {
        var file = Path.Combine(
            environment.ContentRootPath,
            "Configuration",
            "foreign-trade-operations.json");
        var source = await File.ReadAllTextAsync(file, ct);
        using var document = JsonDocument.Parse(source);
        var item = document.RootElement
            .GetProperty("catalog")
            .EnumerateArray()
            .Single(item => item.GetProperty("kind").GetString() == kind);
        return item.Clone();
    }
}

internal static class ForeignTradeDocumentEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Returning a document mode requires "Oku" on both the mode's own program and its source
        // program. Exceptions other than the three caught ones propagate.
        app.MapGet("/api/foreign-trade/document-modes/{kind}",
            async (
                string kind,
                HttpResponse response,
                ForeignTradeAccess access,
                CancellationToken ct) =>
            {
                // The response depends on the caller's permissions, so it is marked no-store.
                response.Headers.CacheControl = "no-store";
                try
                {
                    var mode = ForeignTradeDocumentModes.Get(kind);
                    await access.Demand(mode.Code, "Oku", ct);
                    await access.Demand(mode.SourceProgram, "Oku", ct);
                    return Results.Ok(mode);
                }
                catch (ArgumentException exception)
                {
                    return Results.BadRequest(new { error = exception.Message });
                }
                catch (ErpAccessDeniedException)
                {
                    return Results.Problem(
                        title: "Dış ticaret belge modu için yetkiniz bulunmuyor.",
                        statusCode: StatusCodes.Status403Forbidden);
                }
                catch (CompanySelectionRequiredException)
                {
                    return Results.Problem(
                        title: "Önce şirket seçin.",
                        statusCode: StatusCodes.Status409Conflict);
                }
            });
    }
}

internal static class ForeignTradeReferenceReader
{
    /// <summary>
    /// Only the two known targets map to a table name; anything else throws ArgumentException, so
    /// only these two names reach the SQL text.
    /// </summary>
    static string Table(string target) => target switch
    {
        "exports" => "DisTicaretIhracatFisleri",
        "imports" => "DisTicaretIthalatFisleri",
        _ => throw new ArgumentException("Dış ticaret fiş türü geçersiz."),
    };

    /// <summary>
    /// Builds a filter fragment for the alias. A row passes when its own report scope passes and
    /// either it has no customer (CariHesapId null or 0) or its linked customer passes the customer
    /// scope. The customer alias is derived from the alias, for example "h" becomes "hCustomer".
    /// </summary>
    internal static async Task<string> Where(
        SqlConnection c,
        SqlTransaction? t,
        int timeout,
        CustomerAccess access,
        string target,
        string alias,
        CancellationToken ct)
    {
        var scopes = new SqlFinancialReportScope(c, t, access, timeout);
        var scope = await scopes.Where(Table(target), alias, ct, false);
        var customerAlias = alias + "Customer";
        var customer = await scopes.Where("Cariler", customerAlias, ct, false);

        return
            "(" + scope + ") AND (ISNULL(" + alias + ".CariHesapId,0)=0 " +
            "OR EXISTS(SELECT 1 FROM dbo.Cariler " + customerAlias +
            " WHERE " + customerAlias + ".CariId=" + alias + ".CariHesapId AND (" + customer + ")))";
    }

    /// <summary>
    /// Returns at most 101 slips, newest Id first. An id of 0 means any id, and an empty search
    /// means no text filter; otherwise the search must occur as a substring of No or CariHesapAdi.
    /// The access lists are sent as JSON parameters for use by the Where fragment.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Read(
        SqlConnection c,
        SqlTransaction? t,
        int timeout,
        string company,
        CustomerAccess access,
        string target,
        string search,
        int id,
        CancellationToken ct) =>
        await SqlRowReader.Read(
            c,
            t,
            "SELECT TOP(101) h.Id id,h.No code,h.CariHesapAdi name " +
            "FROM dbo.[" + Table(target) + "] h WHERE (" +
            await Where(c, t, timeout, access, target, "h", ct) +
            ") AND (@id=0 OR h.Id=@id) AND (@search=N'' OR CHARINDEX(@search,ISNULL(h.No,N''))>0 OR " +
            "CHARINDEX(@search,ISNULL(h.CariHesapAdi,N''))>0) ORDER BY h.Id DESC",
            timeout,
            ct,
            ("@company", company),
            ("@id", id),
            ("@search", search),
            ("@codes", JsonSerializer.Serialize(access.Codes)),
            ("@departments", JsonSerializer.Serialize(access.Departments)),
            ("@types", JsonSerializer.Serialize(access.HiddenTypes)));
}

/// <summary>
/// Per-kind foreign-trade operations. Permissions are looked up with the catalog code for the kind,
/// and data access goes through ForeignTradeStore on a company connection.
/// </summary>
internal sealed class ForeignTradeService(
    FormMenu menu,
    ForeignTradeAccess access,
    ErpDatabaseSettings settings,
    IWebHostEnvironment environment)
{
    bool Demo => access.Demo;
    string Scope => access.Scope;
    Task<bool> Permission(string kind, string operation, CancellationToken ct) =>
        access.Allowed(ForeignTrade.Mode(kind).Code, operation, ct);

    async Task Demand(string kind, string operation, CancellationToken ct)
    {
        var allowed = await Permission(kind, operation, ct);
        if (!allowed)
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// Each call creates a store bound to the given connection, the active company number and the
    /// configured command timeout.
    /// </summary>
    ForeignTradeStore Store(SqlConnection c) =>
        new(c, menu.SirketNo, settings.CommandTimeoutSeconds);

    internal async Task<object> List(string kind, CancellationToken ct)
    {
        // Reading is required first. In demo mode rows stay empty and no connection is opened.
        await Demand(kind, "Oku", ct);
        var mode = ForeignTrade.Mode(kind);
        var rows = new List<Dictionary<string, object?>>();
        if (!Demo)
        {
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            rows = await Store(c).List(kind, ct: ct);
        }
        // Each Permission call runs Allowed again, so outside demo mode every flag reloads the
        // menu and may query the permission table.
        var mayAdd = await Permission(kind, "Ekle", ct);
        var mayEdit = await Permission(kind, "Duzenle", ct);
        // The snapshot is taken from the raw rows, before translationVersion is removed from the
        // returned copies.
        var snapshot = ForeignTradeStore.Snapshot(rows);
        var records = rows.Select(row =>
        {
            // Copying leaves the stored row, and so the snapshot input, unchanged while
            // translationVersion is hidden and version is added.
            var clean = new Dictionary<string, object?>(row);
            clean.Remove("translationVersion");
            clean["version"] = CardRecordValues.Version(row);
            return clean;
        }).ToArray();
        // Delete rights differ by kind: dispatch-types allows deletion with either Ekle or
        // Duzenle, so a user with only Duzenle gets canDelete true, while other kinds need Ekle.
        // Copy needs Cikar and is never offered for languages.
        return new
        {
            mode,
            rows = records,
            snapshot,
            scope = Demo ? "demo" : Scope,
            readOnly = Demo,
            permissions = new
            {
                canEdit = mayEdit,
                canAdd = mayAdd,
                canDelete = kind == "dispatch-types"
                    ? mayAdd || mayEdit
                    : mayAdd,
                canCopy = kind != "languages" &&
                    await Permission(kind, "Cikar", ct),
            },
            notes = Demo
                ? "Örnek ortam: " + mode.Title +
                    " kayıtları değiştirilmez."
                : "",
        };
    }

    /// <summary>
    /// Same sequence as ForeignTradeAccess.Write, but keyed by kind, and its message asks the user
    /// to reopen the list.
    /// </summary>
    async Task Authorize(
        string kind,
        string scope,
        string operation,
        CancellationToken ct)
    {
        await Demand(kind, "Oku", ct);
        await Demand(kind, operation, ct);
        if (Demo)
        {
            throw new ErpAccessDeniedException();
        }

        if (scope != Scope)
        {
            throw new CardRuleException(
                "Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.",
                409);
        }
    }

    internal async Task<object> Save(
        string kind,
        ForeignTradeWrite input,
        CancellationToken ct)
    {
        if (kind == "dispatch-types")
        {
            // Sevk şekli kataloğunda yeni satırlar Ekle, mevcut satırlar Duzenle
            // yetkisiyle ayrı ayrı denetlenir.
            if (input.Rows == null || input.Rows.Length == 0)
            {
                // A null or empty row set is rejected with 400 before any permission or scope
                // check.
                throw new ArgumentException("Kaydedilecek satır seçin.");
            }
            // Each distinct operation is authorized once. For example, rows with Ids 0, 5 and 9
            // authorize Ekle once and Duzenle once.
            foreach (var operation in input.Rows
                .Select(r => r.Id == 0 ? "Ekle" : "Duzenle").Distinct())
            {
                await Authorize(kind, input.Scope, operation, ct);
            }
        }
        else
        {
            // Other kinds always need Ekle with the scope and demo checks, and every kind except
            // languages also needs Duzenle.
            await Authorize(kind, input.Scope, "Ekle", ct);
            if (kind != "languages")
            {
                await Demand(kind, "Duzenle", ct);
            }
        }
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The active user is non-null here because Authorize would already have thrown in Allowed
        // for a missing user or in demo mode.
        await Store(c).Save(kind, input, menu.AktifKullanici!.Id,
            menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }

    internal async Task<object> Delete(
        string kind,
        ForeignTradeCommand input,
        CancellationToken ct)
    {
        // Deleting needs Cikar, together with the Oku, demo and scope checks in Authorize.
        await Authorize(kind, input.Scope, "Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c).Delete(kind, input, menu.AktifKullanici!.Id,
            menu.AktifKullanici.DisplayName, ct);
        return new { deleted = true };
    }

    internal async Task<object> Standards(
        string kind,
        ForeignTradeCommand input,
        CancellationToken ct)
    {
        // Creating standards counts as adding, so Ekle is demanded before any file is read.
        await Authorize(kind, input.Scope, "Ekle", ct);
        ForeignTradeStandard[] items;
        // Packages come from the "packages" array of the operations file. Every other kind must
        // match a top-level key of the standards file, or the request fails with 400.
        if (kind == "packages")
        {
            using var document = JsonDocument.Parse(await File.ReadAllTextAsync(
                Path.Combine(environment.ContentRootPath, "Configuration",
                    "foreign-trade-operations.json"), ct));
            items = JsonSerializer.Deserialize<ForeignTradeStandard[]>(
                document.RootElement.GetProperty("packages"),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        }
        else
        {
            var all = JsonSerializer.Deserialize<Dictionary<string, ForeignTradeStandard[]>>(
                await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath,
                    "Configuration", "foreign-trade-standards.json"), ct),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (!all!.TryGetValue(kind, out items!))
            {
                throw new ArgumentException("Bu modda standart oluşturulamaz.");
            }
        }
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c).Standards(kind, input, items!,
            menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct);
        // count reports how many standard items were read from configuration and passed to the
        // store.
        return new { ok = true, count = items!.Length };
    }
}

internal static class ForeignTradeEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Every route runs through Result, so each service call shares the same
        // exception-to-status mapping.
        app.MapGet("/api/foreign-trade/{kind}",
            (string kind, ForeignTradeService s, CancellationToken ct) =>
            Result(() => s.List(kind, ct)));
        app.MapPost("/api/foreign-trade/{kind}",
            (string kind, ForeignTradeWrite input, ForeignTradeService s, CancellationToken ct) =>
            Result(() => s.Save(kind, input, ct)));
        app.MapPost("/api/foreign-trade/{kind}/delete",
            (string kind, ForeignTradeCommand input, ForeignTradeService s, CancellationToken ct) =>
            Result(() => s.Delete(kind, input, ct)));
        app.MapPost("/api/foreign-trade/{kind}/standards",
            (string kind, ForeignTradeCommand input, ForeignTradeService s, CancellationToken ct) =>
            Result(() => s.Standards(kind, input, ct)));
    }

    /// <summary>
    /// Wraps a successful result in 200. ArgumentException maps to 400, CardRuleException to its
    /// own status, access denial to 403, missing company selection to 409, and SqlException to 503
    /// with its error number. Any other exception propagates.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(new { error = exception.Message });
        }
        catch (CardRuleException exception)
        {
            return Results.Problem(
                title: exception.Message,
                statusCode: exception.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(
                title: "Dış Ticaret işlemi için yetkiniz bulunmuyor.",
                statusCode: StatusCodes.Status403Forbidden);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(
                title: "Önce şirket seçin.",
                statusCode: StatusCodes.Status409Conflict);
        }
        catch (SqlException e)
        {
            return Results.Problem(
                title: "Dış Ticaret işlemi tamamlanamadı (SQL " +
                    e.Number + "). İşlem geri alındı.",
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
