/*
 * Serves web endpoints that open purchasing and invoice-listing reports in a hosted pivot or sheet
 * designer session, and that manage the ERP's shared pivot layouts for those reports. Each
 * operation first calls Access. Access loads the active menu user, checks company access and the
 * user's price and hidden-document rights, and hashes those rights together with the report code
 * into a scope string. Open builds data for one of three report families, creates a session
 * stamped with that scope, and may seed the session with a stored layout XML. Later calls rebuild
 * the scope and compare it with the session or the request, so a change in rights makes older
 * sessions and scopes fail. Layout list, save, default and delete calls go through a legacy store
 * keyed by the module and type pair that LayoutKind derives from the code.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using Quantum.Shared;

namespace BrivoVel.Server;

internal sealed class PurchasingPivotWorkspace(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    DynamicSalesService dynamicReports,
    ServiceReportService reports,
    InvoiceListingService? invoiceReports = null)
{
    /// <summary>
    /// Maps each accepted report code to the module and type of the ERP pivot layout table, and
    /// throws for any other code. For example, "3-3-2" gives (4, 5). "3-3-5", "3-3-6" and "3-3-7"
    /// all give (4, 99), so those three codes read and write the same layouts.
    /// </summary>
    internal static (int Module, int Type) LayoutKind(string code) => code switch
    {
        "2-3-5" or "3-3-4" => (4, 8),
        "3-3-1" => (3, 2),
        "3-3-2" => (4, 5),
        "3-3-5" or "3-3-6" or "3-3-7" => (4, 99),
        _ => throw new ArgumentException("Rapor çalışma alanı modu geçersiz.")
    };

    private async Task<(AccountingVoucherContext Context, string Scope)> Access(string code,
        CancellationToken ct)
    {
        // Called only for its throw, so an unknown code is rejected before any identity or
        // database work.
        LayoutKind(code);
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct)
            ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct))
            throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, code);
        await using var cn = menu.SistemBaglantisiOlustur();
        await cn.OpenAsync(ct);
        // Single throws unless exactly one user row matches.
        var rights = (await SqlRowReader.Read(cn, null,
            "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        // Admins are never price-restricted; for other users only a stored true closes price
        // fields, so null or false leaves them open.
        var editPriceDenied = !user.Admin &&
            rights["DigerYetkiFiyatTutarsalAlanlarKapali"] is true;
        // With price fields closed, only "3-3-1" stays reachable and every other code is denied.
        if (editPriceDenied && code != "3-3-1") throw new ErpAccessDeniedException();
        var context = new AccountingVoucherContext(menu.SirketNo, menu.AktifSirket.Id,
            user.Id, user.DisplayName, access,
            user.Admin || rights["GizliBelgeKullanimi"] is true, false, false, false,
            null, false);
        // The scope is a SHA-256 hex digest of the code, the context scope, the hidden-document
        // flag, the price flag and the customer access lists. The lists are sorted first, so the
        // same rights in a different order give the same digest. Any change to these values gives
        // a different scope.
        var scope = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
            {
                code, context.Scope, context.CanHidden, EditPriceDenied = editPriceDenied,
                access.Unrestricted, Codes = access.Codes.Order(),
                Departments = access.Departments.Order(), Kinds = access.HiddenTypes.Order()
            })));
        return (context, scope);
    }

    /// <summary>
    /// All report payloads are serialized with the shared ErpDecimalJson.Api options.
    /// </summary>
    private static System.Text.Json.JsonElement Json(object data)
        => System.Text.Json.JsonSerializer.SerializeToElement(data, ErpDecimalJson.Api);

    internal async Task<object> Open(string code, PurchasingWorkspaceOpen input,
        WebReportDesignerHost host, CancellationToken ct)
    {
        // Checked before Access, so a misplaced invoice filter fails without touching identities.
        if (code is not ("2-3-5" or "3-3-4") && input.InvoiceListing is not null)
            throw new ArgumentException("Fatura dökümü filtresi bu raporda kullanılamaz.");
        // A LegacyLayoutId of 0 asks for the default layout, a positive value asks for that exact
        // layout, and a negative value is rejected.
        if (input.LegacyLayoutId < 0)
            throw new ArgumentException("ERP rapor düzeni geçersiz.");
        var access = await Access(code, ct);
        object? summaries = null;
        System.Text.Json.JsonElement dynamicData;
        string layoutTitle;
        IReadOnlyList<string> rowFields;
        IReadOnlyList<string> dataFields;
        System.Text.Json.JsonElement result;
        if (code is "2-3-5" or "3-3-4")
        {
            // A null InvoiceListing also fails here, because its Program comparison against the
            // code yields null, which is not equal to the code.
            if (input.InvoiceListing?.Program != code || input.Dynamic is not null ||
                input.Report is not null)
                throw new ArgumentException("Fatura dökümü çalışma alanı filtreleri geçersiz.");
            // The invoice service is optional in the constructor; it is only required when an
            // invoice code is opened.
            var data = await (invoiceReports ?? throw new InvalidOperationException(
                "Fatura rapor servisi bulunamadı.")).Table(input.InvoiceListing, ct);
            var table = InvoiceListingRules.LegacyTable(data);
            layoutTitle = "Faturalar Dökümü";
            result = Json(table.Rows);
            rowFields = Array.Empty<string>();
            dataFields = Array.Empty<string>();
            // Every column is marked non-numeric and titled with its own name; only Renk and
            // YaziTipi are flagged as unformatted.
            dynamicData = Json(table.Columns.Select(c => new
            {
                c.Name,
                Title = c.Name,
                Numeric = false,
                Formatted = c.Name is not ("Renk" or "YaziTipi")
            }));
        }
        else if (code == "3-3-1")
        {
            // The dynamic purchase report needs a Dynamic filter and rejects a Report filter.
            if (input.Dynamic is null || input.Report is not null)
                throw new ArgumentException("Dinamik alım filtreleri eksik.");
            var dynamicService = dynamicReports.For(true);
            var options = Json(await dynamicService.Options(ct));
            var data = Json(await dynamicService.Report(input.Dynamic, ct));
            var layoutFields = options.GetProperty("fields");
            // GetProperty throws if any option field lacks one of these properties. The Tarih
            // field is the only one given a date format.
            dynamicData = Json(layoutFields.EnumerateArray().Select(f => new
            {
                Field = f.GetProperty("field").GetString(),
                Title = f.GetProperty("title").GetString(),
                Numeric = f.GetProperty("numeric").GetBoolean(),
                Area = f.GetProperty("area").GetString(),
                Summary = f.GetProperty("summary").GetString(),
                Format = f.GetProperty("field").GetString() == "Tarih" ? "date" : null
            }));
            result = data.GetProperty("rows");
            layoutTitle = "Dinamik Alım Raporu";
            // Row and data field lists are picked by each field's area value, keeping the order of
            // the options list.
            rowFields = [.. dynamicData.EnumerateArray().Where(f => f.GetProperty("area").GetString() == "row")
                .Select(f => f.GetProperty("field").GetString()!)];
            dataFields = [.. dynamicData.EnumerateArray().Where(f => f.GetProperty("area").GetString() == "data")
                .Select(f => f.GetProperty("field").GetString()!)];
            // ToDictionary throws if two fields share a name.
            summaries = dynamicData.EnumerateArray().ToDictionary(f =>
                f.GetProperty("field").GetString()!, f => f.GetProperty("summary").GetString()!);
        }
        else
        {
            // The service-report filter's own Code must match the route code, so one report's
            // filter cannot be run under another code.
            if (input.Report is null || input.Report.Code != code || input.Dynamic is not null)
                throw new ArgumentException("Alım raporu filtreleri eksik.");
            var data = Json(await reports.Read(input.Report, ct));
            result = data.GetProperty("items");
            // For these codes, the title, row fields and total fields come from ServiceReportRules
            // rather than from the data.
            var mode = ServiceReportRules.Get(code);
            layoutTitle = mode.Title;
            rowFields = mode.Rows;
            dataFields = mode.Totals;
            var columns = data.GetProperty("columns");
            // Column type decides the display: decimal, int and long are numeric, and dateTime
            // gets a date format. The two plasiyer column names get longer display titles.
            dynamicData = Json(columns.EnumerateArray().Select(c => new
            {
                Field = c.GetProperty("name").GetString(),
                Title = c.GetProperty("name").GetString()!
                    .Replace("BelgePlasiyer", "Belge Satış Tems(Plasiyer)")
                    .Replace("CariPlasiyer", "Cari Satış Tems(Plasiyer)"),
                Numeric = c.GetProperty("type").GetString() is "decimal" or "int" or "long",
                Format = c.GetProperty("type").GetString() == "dateTime" ? "date" : null
            }));
        }
        // worksheetName is cut to 31 characters, the Excel sheet-name limit. "Dinamik Alım Raporu"
        // has 19 characters and stays whole. purchaseSummaries stays null for every code except
        // "3-3-1".
        var layoutDefinition = new Dictionary<string, object?>
        {
            ["legacyStyledTable"] = code is "2-3-5" or "3-3-4",
            ["mode"] = "invoice-tax",
            ["worksheetName"] = layoutTitle[..Math.Min(31, layoutTitle.Length)],
            ["title"] = layoutTitle,
            ["columns"] = dynamicData,
            ["items"] = result,
            ["rowFields"] = rowFields,
            ["dataFields"] = dataFields,
            ["purchaseSummaries"] = summaries
        };
        // The session is stamped with user, company, kind and scope, which Session later checks on
        // every runtime request.
        var session = await host.Create(access.Context.UserId, access.Context.CompanyId,
            access.Context.Company, "accounting-purchase-" + code, "", [],
            layoutDefinition, ct, reportScope: access.Scope);
        // Any failure after the session exists closes it before rethrowing, so no half-built
        // session remains.
        try
        {
            var kind = LayoutKind(code);
            await using var cn = menu.SirketBaglantisiOlustur();
            await cn.OpenAsync(ct);
            // With id 0 and no default layout, no query runs and the list stays empty. A positive
            // id selects that row within the module and type. Otherwise the lowest-ID default row
            // is used. @id is always bound, even when the query ignores it.
            var linked = input.LegacyLayoutId == 0 &&
                !await LegacyPivotSchema.HasDefault(cn, null, settings.CommandTimeoutSeconds, ct)
                ? new List<Dictionary<string, object?>>()
                : await SqlRowReader.Read(cn, null, input.LegacyLayoutId > 0
                ? "SELECT Desing FROM dbo.ReportsPivotLayout WHERE Modul=@module AND Tur=@type AND ID=@id"
                : "SELECT TOP(1) Desing FROM dbo.ReportsPivotLayout WHERE Modul=@module AND Tur=@type AND Ondeger=1 ORDER BY ID",
                settings.CommandTimeoutSeconds, ct,
                ("@module", kind.Module), ("@type", kind.Type), ("@id", input.LegacyLayoutId));
            // A requested layout that is missing, or belongs to another module or type, is denied
            // rather than silently dropped.
            if (input.LegacyLayoutId > 0 && linked.Count != 1)
                throw new ErpAccessDeniedException();
            if (linked.Count > 0)
            {
                // A design column that is null or not bytes is rejected.
                var xml = linked[0]["Desing"] as byte[] ??
                    throw new ArgumentException("ERP pivot düzeni boş.");
                // The XML is validated before it is written as pivot-draft.xml, the file that Save
                // later reads back.
                PivotXmlPolicy.Validate(xml);
                await File.WriteAllBytesAsync(Path.Combine(session.Directory,
                    "pivot-draft.xml"), xml, ct);
            }
            // The view URL asks for a sheet view for invoice codes and a pivot view otherwise.
            return new
            {
                session.Id,
                ViewUrl = $"/api/purchasing-pivot/{code}/runtime/{session.Id}/" +
                    $"Accounting.aspx?view={(code is "2-3-5" or "3-3-4" ? "sheet" : "pivot")}"
            };
        }
        catch
        {
            host.Close(session.Id);
            throw;
        }
    }

    /// <summary>
    /// Resolves the session by id, then rebuilds access. Kind, user, company, company number and
    /// scope must all match, so a session opened under other rights is refused.
    /// </summary>
    internal async Task<WebReportDesignSession> Session(string code, Guid id,
        WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        var access = await Access(code, ct);
        if (session.Kind != "accounting-purchase-" + code ||
            session.UserId != access.Context.UserId ||
            session.CompanyId != access.Context.CompanyId ||
            session.Company != access.Context.Company ||
            session.ReportScope != access.Scope)
            throw new ErpAccessDeniedException();
        return session;
    }

    /// <summary>
    /// Invoice codes are labelled "Fatura Dökümü" and others "Satınalma"; module and type come from
    /// LayoutKind.
    /// </summary>
    private AccountingReportLegacyStore Store(SqlConnection connection,
        AccountingVoucherContext context, string code)
    {
        var kind = LayoutKind(code);
        return new AccountingReportLegacyStore(connection, context,
            settings.CommandTimeoutSeconds, 3,
            code is "2-3-5" or "3-3-4" ? "Fatura Dökümü" : "Satınalma", kind.Module, kind.Type);
    }

    internal async Task<object> List(string code, CancellationToken ct)
    {
        var access = await Access(code, ct);
        await using var cn = menu.SirketBaglantisiOlustur();
        await cn.OpenAsync(ct);
        // The returned scope is what clients must send back on default, delete and save calls.
        return new
        {
            access.Scope,
            Items = await Store(cn, access.Context, code).List(ct),
            Note = $"ERP ortak pivot düzeni Modul={LayoutKind(code).Module}/Tur={LayoutKind(code).Type}; değişiklikler bu türdeki diğer ERP raporlarını da etkiler."
        };
    }

    internal async Task<object> Save(string code, AccountingLegacySave input,
        WebReportDesignerHost host, CancellationToken ct)
    {
        // Session checks that the session belongs to the caller; the separate Access call supplies
        // the scope compared against the request.
        var session = await Session(code, input.SessionId, host, ct);
        var access = await Access(code, ct);
        if (input.Scope != access.Scope) throw new ErpAccessDeniedException();
        // Runs under the host's per-session save lock. The draft is validated again because it is
        // read from the session directory, not taken from the bytes checked in Open. If no draft
        // file exists, ReadAllBytesAsync throws.
        return await host.WithLayoutSaveLock(session.Id, async () =>
        {
            var draft = Path.Combine(session.Directory, "pivot-draft.xml");
            var xml = await File.ReadAllBytesAsync(draft, ct);
            PivotXmlPolicy.Validate(xml);
            await using var cn = menu.SirketBaglantisiOlustur();
            await cn.OpenAsync(ct);
            // The request's scope field is replaced with the context scope before the store sees
            // it, so the store gets the customer scope rather than the hash.
            var id = await Store(cn, access.Context, code).Save(
                input with { Scope = access.Context.Scope }, xml, ct);
            return (object)new { Id = id };
        }, ct);
    }

    internal async Task<object> Mutate(string code, AccountingLegacyDefault input,
        bool delete, CancellationToken ct)
    {
        var access = await Access(code, ct);
        if (input.Scope != access.Scope) throw new ErpAccessDeniedException();
        await using var cn = menu.SirketBaglantisiOlustur();
        await cn.OpenAsync(ct);
        var store = Store(cn, access.Context, code);
        // The same scope check and replacement guard both delete and set-default.
        if (delete) await store.Delete(input with { Scope = access.Context.Scope }, ct);
        else await store.SetDefault(input with { Scope = access.Context.Scope }, ct);
        return new { Ok = true };
    }

    /// <summary>
    /// Every endpoint except the runtime proxy runs through AccountingAuditService.Result.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/purchasing-pivot/{code}/workspace",
            (string code, PurchasingWorkspaceOpen input, PurchasingPivotWorkspace s,
                WebReportDesignerHost host, CancellationToken ct) =>
                AccountingAuditService.Result(() => s.Open(code, input, host, ct)));
        app.MapGet("/api/purchasing-pivot/{code}/legacy",
            (string code, PurchasingPivotWorkspace s, CancellationToken ct) =>
                AccountingAuditService.Result(() => s.List(code, ct)));
        app.MapPost("/api/purchasing-pivot/{code}/legacy/default",
            (string code, AccountingLegacyDefault input, PurchasingPivotWorkspace s,
                CancellationToken ct) =>
                AccountingAuditService.Result(() => s.Mutate(code, input, false, ct)));
        app.MapPost("/api/purchasing-pivot/{code}/legacy/delete",
            (string code, AccountingLegacyDefault input, PurchasingPivotWorkspace s,
                CancellationToken ct) =>
                AccountingAuditService.Result(() => s.Mutate(code, input, true, ct)));
        app.MapPost("/api/purchasing-pivot/{code}/legacy/save",
            (string code, AccountingLegacySave input, PurchasingPivotWorkspace s,
                WebReportDesignerHost host, CancellationToken ct) =>
                AccountingAuditService.Result(() => s.Save(code, input, host, ct)));
        app.MapPost("/api/purchasing-pivot/{code}/runtime/{id:guid}/close",
            (string code, Guid id, PurchasingPivotWorkspace s, WebReportDesignerHost host,
                CancellationToken ct) => AccountingAuditService.Result(async () =>
            {
                // Ownership is checked before closing, so a caller cannot close another user's
                // session by its id.
                await s.Session(code, id, host, ct);
                host.Close(id);
                return (object)new { Closed = true };
            }));
        // Forwards GET and POST for any resource under a session to the designer host after the
        // ownership check. Access denial becomes 403 and CardRuleException becomes its own status;
        // other exceptions propagate.
        app.MapMethods("/api/purchasing-pivot/{code}/runtime/{id:guid}/{**resource}",
            ["GET", "POST"], async (string code, Guid id, string resource,
                PurchasingPivotWorkspace s, WebReportDesignerHost host,
                HttpContext context, CancellationToken ct) =>
            {
                try
                {
                    var session = await s.Session(code, id, host, ct);
                    // The route prefix is passed to Proxy together with the checked session.
                    await host.Proxy(session, resource, context, ct,
                        $"/api/purchasing-pivot/{code}/runtime/{id}/");
                    return Results.Empty;
                }
                catch (ErpAccessDeniedException)
                {
                    return Results.Problem(title: "Rapor çalışma alanına erişim yetkiniz yok.",
                        statusCode: StatusCodes.Status403Forbidden);
                }
                catch (CardRuleException exception)
                {
                    return Results.Problem(title: exception.Message,
                        statusCode: exception.Status);
                }
            });
    }
}

/// <summary>
/// Holds a criterion id and its values keyed by name as raw JSON elements.
/// </summary>
internal sealed record QualityCriterionLine(int Id,
    Dictionary<string, System.Text.Json.JsonElement> Values);
