/*
 * Serves the invoice VAT report over HTTP: column options, report rows, a designer workspace
 * session, web pivot layouts and shared ERP pivot layouts. Each request first resolves the
 * caller's context through the audit service for the program of the requested mode. The hash from
 * Scope is sent to the client and must come back unchanged on layout changes, so a request built
 * under another company, user or permission set is refused. Rows are read on the company
 * connection inside a serializable transaction, while web layouts use the system connection.
 * Workspace fills a designer session directory with data, an optional converted ERP layout and,
 * for the official mode, an Excel template; LegacySave later converts the edited pivot draft back
 * to ERP field names.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace BrivoVel.Server;

/// <summary>Fatura KDV rapor API'si ve çalışma alanı. İzin altyapısı değişmeden ERP scope/metnine bağlıdır.</summary>
internal sealed class InvoiceTaxReportService(
    FormMenu menu,
    ErpDatabaseSettings settings,
    AccountingAuditService access,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    /// <summary>
    /// Sent with every LegacyLayouts listing so the client can warn that default, delete and save
    /// act on layouts shared by all users of the ERP database.
    /// </summary>
    private const string LegacyNotice = "ERP düzenleri Modul=4/Tur=99 raporları için ortaktır; öndeğer, silme ve kaydetme bu ERP veritabanındaki ortak düzenleri etkiler.";
    /// <summary>
    /// In demo mode only the columns are returned: Access is not called, so there is no scope and
    /// no company lookup.
    /// </summary>
    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        var program = BrivoVel.Application.InvoiceTaxReportRules.Program(mode);
        if (access.Demo) return new
        {
            scope = "demo",
            demo = true,
            company = "Örnek ortam",
            columns = BrivoVel.Application.InvoiceTaxReportRules.Columns(mode)
        };
        var (context, _) = await access.Access(program, ct);
        return new
        {
            scope = Scope(context),
            demo = false,
            company = context.Company,
            columns = BrivoVel.Application.InvoiceTaxReportRules.Columns(mode)
        };
    }
    /// <summary>
    /// Hashes the company, the ids, the unrestricted flag and the access lists with SHA-256 and
    /// returns 64 uppercase hex characters. The lists are sorted first (ordinally for codes and
    /// departments), so the same permissions in any order give the same hash, while any change in
    /// permissions gives a new one.
    /// </summary>
    internal static string Scope(BankContext c) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
        new { c.Company, c.CompanyId, c.UserId, c.Access.Unrestricted,
            Codes = c.Access.Codes.Order(StringComparer.Ordinal), Departments = c.Access.Departments.Order(StringComparer.Ordinal),
            HiddenTypes = c.Access.HiddenTypes.Order() })));
    /// <summary>
    /// The serializable transaction gives all of the store's queries one consistent view. If Read
    /// throws, the transaction is disposed without commit and rolls back.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> ReadData(
        BrivoVel.Application.InvoiceTaxFilter f, BankContext context, CancellationToken ct)
    {
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var snapshot = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var rows = await new InvoiceTaxReportStore(connection, snapshot, context, settings.CommandTimeoutSeconds).Read(f, ct);
        await snapshot.CommitAsync(ct);
        return rows;
    }

    /// <summary>
    /// Validates the filter before the access check, then returns the current scope with the rows
    /// converted by AccountingAuditService.Wire.
    /// </summary>
    internal async Task<object> Read(BrivoVel.Application.InvoiceTaxFilter f, CancellationToken ct)
    {
        BrivoVel.Application.InvoiceTaxReportRules.Validate(f);
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(f.Mode), ct);
        var scope = Scope(context);
        return new
        {
            scope,
            rows = AccountingAuditService.Wire(await ReadData(f, context, ct))
        };
    }

    internal async Task<object> Workspace(
        InvoiceTaxWorkspaceOpen input, WebReportDesignerHost host, CancellationToken ct)
    {
        var f = input.Filter;
        // Zero means no explicit ERP layout; only negative ids are rejected here.
        if (input.LegacyLayoutId < 0) throw new ArgumentException("ERP düzeni geçersiz.");
        BrivoVel.Application.InvoiceTaxReportRules.Validate(f);
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(f.Mode), ct);
        var rows = await ReadData(f, context, ct);
        // The title joins the mode's title with the From and To dates in dd.MM.yyyy form. Columns
        // are reduced to field, title and numeric for the designer.
        var data = new Dictionary<string, object?>
        {
            ["mode"] = "invoice-tax",
            ["official"] = f.Mode == "official",
            ["items"] = AccountingAuditService.Wire(rows),
            ["title"] = BrivoVel.Application.InvoiceTaxReportRules.Title(f.Mode) + " · " +
                f.From.ToString("dd.MM.yyyy") + " / " + f.To.ToString("dd.MM.yyyy"),
            ["columns"] = BrivoVel.Application.InvoiceTaxReportRules.Columns(f.Mode)
                .Select(c => new { field = c.Field, title = c.Title, numeric = c.Numeric })
        };
        // Session later parses the kind "accounting-tax-{mode}" to recover the mode and compares
        // the stored report scope with the caller's current one.
        var session = await host.Create(
            context.UserId, context.CompanyId, context.Company, $"accounting-tax-{f.Mode}", "",
            Array.Empty<byte>(), data, ct, reportScope: Scope(context));
        // Any failure while preparing the session closes it before the exception is rethrown, so
        // no half-built session is left open.
        try
        {
            // Non-official modes always load an ERP layout, where id 0 means the top default and
            // LoadLegacy returns quietly if none exists. The official mode loads one only when an
            // id above zero is given.
            if (input.LegacyLayoutId > 0 || f.Mode != "official")
            {
                await LoadLegacy(input.LegacyLayoutId, f.Mode, session, ct);
            }
            if (f.Mode == "official")
            {
                var template = Path.Combine(environment.ContentRootPath,
                    "Configuration", "Templates", "invoice-tax-official.xls");
                // A missing template becomes a 503 CardRuleException rather than an empty
                // workspace.
                if (!File.Exists(template))
                    throw new BrivoVel.Application.CardRuleException(
                        "Resmi KDV Excel şablonu sunucuda bulunamadı.", 503);
                File.Copy(template, Path.Combine(session.Directory, "invoice-tax-template.xls"));
            }
        }
        catch
        {
            host.Close(session.Id);
            throw;
        }
        // The pivot view is requested only when an explicit ERP layout id was opened.
        return new
        {
            sessionId = session.Id,
            designerUrl = $"/api/invoice-tax-reports/runtime/{session.Id}/Accounting.aspx" +
                (input.LegacyLayoutId > 0 ? "?view=pivot" : "")
        };
    }
    /// <summary>
    /// Accepts only sessions whose kind starts with "accounting-tax-" and takes the mode from the
    /// rest, e.g. "accounting-tax-official" gives "official". Access is checked again for that
    /// mode, and the session's user, company id, company name and scope must all match the current
    /// context, or access is denied.
    /// </summary>
    internal async Task<WebReportDesignSession> Session(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var s = host.Session(id);
        if (!s.Kind.StartsWith("accounting-tax-", StringComparison.Ordinal)) throw new ErpAccessDeniedException();
        var mode = s.Kind["accounting-tax-".Length..];
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(mode), ct);
        if (s.UserId != context.UserId || s.CompanyId != context.CompanyId || s.Company != context.Company ||
            s.ReportScope != Scope(context))
            throw new ErpAccessDeniedException();
        return s;
    }
    /// <summary>
    /// Every route except the runtime resource proxy goes through AccountingAuditService.Result;
    /// the proxy turns its two expected exception types into problem responses itself.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        MapLayouts(app);
        MapLegacy(app);
        app.MapGet("/api/invoice-tax-reports", async (string mode, InvoiceTaxReportService s, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.Options(mode, ct)));
        app.MapPost("/api/invoice-tax-reports", async (BrivoVel.Application.InvoiceTaxFilter f, InvoiceTaxReportService s, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.Read(f, ct)));
        app.MapPost("/api/invoice-tax-reports/workspace", async (
            InvoiceTaxWorkspaceOpen f, InvoiceTaxReportService s, WebReportDesignerHost host, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.Workspace(f, host, ct)));
        // Session is called first so only the owner of a matching session can close it.
        app.MapPost("/api/invoice-tax-reports/runtime/{id:guid}/close", async (Guid id, InvoiceTaxReportService s,
            WebReportDesignerHost host, CancellationToken ct) =>
            await AccountingAuditService.Result(async () => { await s.Session(id, host, ct); host.Close(id); return (object)new { closed = true }; }));
        // Catch-all for designer resources under the session path; the route prefix is passed to
        // the proxy. Exceptions other than the two caught types are not handled here.
        app.MapMethods("/api/invoice-tax-reports/runtime/{id:guid}/{**resource}",
            ["GET", "POST"], async (Guid id, string resource, HttpContext context,
                InvoiceTaxReportService s, WebReportDesignerHost host, CancellationToken ct) =>
            {
                try
                {
                    var session = await s.Session(id, host, ct);
                    await host.Proxy(session, resource, context, ct,
                        $"/api/invoice-tax-reports/runtime/{id}/");
                    return Results.Empty;
                }
                catch (BrivoVel.Application.CardRuleException exc) { return Results.Problem(
                    statusCode: exc.Status, detail: exc.Message); }
                catch (ErpAccessDeniedException) { return Results.Problem(
                    statusCode: 403, detail: "Rapor çalışma alanı için yetkiniz bulunmuyor."); }
            });
    }
    /// <summary>
    /// The key "invoice-tax-" plus the mode keeps web layouts apart per mode; the store also gets
    /// the caller's user and company ids and user name.
    /// </summary>
    private WebPivotLayoutStore LayoutStore(SqlConnection c, BankContext a, string mode) =>
        new(c, settings.CommandTimeoutSeconds, a.UserId, a.CompanyId, a.UserName, "invoice-tax-" + mode);
    /// <summary>
    /// Reads the saved web layouts for the mode from the system database along with the current
    /// scope.
    /// </summary>
    internal async Task<object> Layouts(string mode, CancellationToken ct)
    {
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(mode), ct);
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        try
        {
            var scope = Scope(context);
            var layouts = await LayoutStore(connection, context, mode).List(ct);
            return new { scope, available = true, layouts };
        }
        catch (SqlException exc) when (exc.Number == 208)
        {
            return new
            {
                scope = Scope(context),
                available = false,
                layouts = Array.Empty<object>(),
                error = "Düzen kaydı için SystemDb 015-WebPivotLayout.sql kurulumu gereklidir."
            };
        }
    }
    /// <summary>
    /// The scope must match, and the layout may use only the mode's column fields, compared
    /// ordinally. Id and revision may be zero but not negative, and the name must be non-blank and
    /// at most 200 characters. Returns the id and revision from the store.
    /// </summary>
    internal async Task<object> LayoutSave(string mode, PivotLayoutSave f, CancellationToken ct)
    {
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(mode), ct);
        if (f.Scope != Scope(context)) throw new ErpAccessDeniedException();
        PivotLayoutRules.Validate(f.Layout,
            BrivoVel.Application.InvoiceTaxReportRules.Columns(mode).Select(e => e.Field).ToHashSet(StringComparer.Ordinal));
        if (f.Id < 0 || f.Revision < 0 || String.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 200)
            throw new ArgumentException("Düzen adı veya sürümü geçersiz.");
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var saved = await LayoutStore(connection, context, mode).Save(f, ct);
        return new { id = saved.Item1, revision = saved.Item2 };
    }
    internal async Task<object> LayoutDelete(string mode, PivotLayoutDelete f, CancellationToken ct)
    {
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(mode), ct);
        if (f.Scope != Scope(context)) throw new ErpAccessDeniedException();
        // Unlike save, delete needs an existing id above zero and a revision of at least one.
        if (f.Id <= 0 || f.Revision < 1) throw new ArgumentException("Silinecek düzeni seçin.");
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await LayoutStore(connection, context, mode).Delete(f, ct);
        return new { deleted = true };
    }
    private static void MapLayouts(WebApplication app)
    {
        app.MapGet("/api/invoice-tax-reports/layouts", async (string mode, InvoiceTaxReportService s, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.Layouts(mode, ct)));
        app.MapPost("/api/invoice-tax-reports/layouts", async (string mode, PivotLayoutSave f, InvoiceTaxReportService s,
            CancellationToken ct) => await AccountingAuditService.Result(() => s.LayoutSave(mode, f, ct)));
        app.MapPost("/api/invoice-tax-reports/layouts/delete", async (string mode, PivotLayoutDelete f, InvoiceTaxReportService s,
            CancellationToken ct) => await AccountingAuditService.Result(() => s.LayoutDelete(mode, f, ct)));
    }

    /// <summary>
    /// Passes the caller's identity and access to the ERP layout store; the other constructor
    /// arguments are fixed.
    /// </summary>
    private static AccountingVoucherContext LegacyContext(BankContext a) => new(
        a.Company, a.CompanyId, a.UserId, a.UserName, a.Access,
        false, false, false, false,
        null, false);

    /// <summary>
    /// Renames pivot fields between web names and ERP names, checking both input and output with
    /// PivotXmlPolicy. Three fields have explicit ERP names, every other field maps to its column
    /// title, and toWeb inverts the map. With toWeb false, FieldName "Aciklama" becomes
    /// "SatirAciklamasi" and "[Aciklama]" in an expression becomes "[SatirAciklamasi]". Inverting
    /// throws if two columns share a title.
    /// </summary>
    internal static byte[] LegacyXml(byte[] bytes, string mode, bool toWeb)
    {
        Quantum.Shared.PivotXmlPolicy.Validate(bytes);
        var legacy = BrivoVel.Application.InvoiceTaxReportRules.Columns(mode)
            .ToDictionary(c => c.Field, c => c.Field switch {
                "Sira" => "SıraNo", "Aciklama" => "SatirAciklamasi",
                "ToplamTevkifatliKdv" => "ToplamTevkifatlıKdv", _ => c.Title }, StringComparer.Ordinal);
        if (toWeb) legacy = legacy.ToDictionary(p => p.Value, p => p.Key, StringComparer.Ordinal);
        using var input = new MemoryStream(bytes);
        var document = XDocument.Load(input);
        // FieldName elements are replaced only on an exact, whole-value match.
        foreach (var field in document.Descendants().Where(e => (string?)e.Attribute("name") == "FieldName"))
            if (legacy.TryGetValue(field.Value, out var mapped)) field.Value = mapped;
        foreach (var expression in document.Descendants().Where(e => (string?)e.Attribute("name")
            is "Expression" or "FilterString" or "CriteriaString"))
            foreach (var pair in legacy)
                expression.Value = expression.Value.Replace("[" + pair.Key + "]", "[" + pair.Value + "]", StringComparison.Ordinal);
        // XDocument.ToString writes no XML declaration, and the text is encoded as UTF-8.
        var output = Encoding.UTF8.GetBytes(document.ToString());
        Quantum.Shared.PivotXmlPolicy.Validate(output);
        return output;
    }
    private async Task LoadLegacy(int id, string mode, WebReportDesignSession session, CancellationToken ct)
    {
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // With an id above zero the exact row is fetched, still limited to Modul=4 and Tur=99.
        // With id 0 the row with the highest Ondeger is taken, and the lowest ID on a tie.
        var rows = await SqlRowReader.Read(connection, null,
            id > 0 ? "SELECT Desing FROM dbo.ReportsPivotLayout WHERE ID=@id AND Modul=4 AND Tur=99"
                : "SELECT TOP(1) Desing FROM dbo.ReportsPivotLayout WHERE Modul=4 AND Tur=99 ORDER BY Ondeger DESC,ID",
            settings.CommandTimeoutSeconds, ct,
            ("@id", (object)id));
        // Id 0 with no layout leaves the session without a pivot draft.
        if (rows.Count == 0 && id == 0) return;
        // An explicit id that is not found, or a Desing value that is not a byte array such as
        // NULL, is an error.
        if (rows.Count != 1 || rows[0]["Desing"] is not byte[] bytes)
            throw new ArgumentException("ERP rapor düzeni bulunamadı veya boş.");
        // Writes the layout with web field names to pivot-draft.xml, the file LegacySave reads
        // back.
        await File.WriteAllBytesAsync(Path.Combine(session.Directory, "pivot-draft.xml"),
            LegacyXml(bytes, mode, toWeb: true), ct);
    }
    internal async Task<object> LegacyLayouts(string mode, CancellationToken ct)
    {
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(mode), ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var scope = Scope(context);
        var layouts = await new AccountingReportLegacyStore(connection, LegacyContext(context),
            settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99).List(ct);
        return new { scope, notice = LegacyNotice, layouts };
    }
    /// <summary>
    /// The client's scope is checked against the web Scope hash, then replaced by the voucher
    /// context's own Scope before it reaches the store. The delete flag chooses between Delete and
    /// SetDefault.
    /// </summary>
    internal async Task<object> LegacyMutate(string mode, AccountingLegacyDefault f, bool delete, CancellationToken ct)
    {
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(mode), ct);
        if (f.Scope != Scope(context)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var visible = LegacyContext(context);
        var store = new AccountingReportLegacyStore(connection, visible, settings.CommandTimeoutSeconds,
            13, "Muhasebe analitik", 4, 99);
        if (delete) await store.Delete(f with { Scope = visible.Scope }, ct);
        else await store.SetDefault(f with { Scope = visible.Scope }, ct);
        return new { changed = true };
    }
    /// <summary>
    /// Session confirms the caller owns the workspace, and the request's scope is checked against
    /// the current context as well.
    /// </summary>
    internal async Task<object> LegacySave(
        AccountingLegacySave f, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = await Session(f.SessionId, host, ct);
        var mode = session.Kind["accounting-tax-".Length..];
        var (context, _) = await access.Access(BrivoVel.Application.InvoiceTaxReportRules.Program(mode), ct);
        if (f.Scope != Scope(context)) throw new ErpAccessDeniedException();
        // The per-session save lock keeps concurrent saves of one workspace apart.
        return await host.WithLayoutSaveLock<object>(f.SessionId, async () =>
        {
            var xml = Path.Combine(session.Directory, "pivot-draft.xml");
            if (!File.Exists(xml))
                throw new ArgumentException("Önce çalışma alanındaki pivot düzenini hazırlayın.");
            byte[] bytes;
            // Read and delete sharing let the draft be read even while another handle has it open
            // for writing.
            using (var stream = new FileStream(xml, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var buffer = new MemoryStream())
            {
                await stream.CopyToAsync(buffer, ct);
                // The draft is converted back to ERP field names before it is stored.
                bytes = LegacyXml(buffer.ToArray(), mode, toWeb: false);
            }
            using var connection = menu.SirketBaglantisiOlustur();
            await connection.OpenAsync(ct);
            var visible = LegacyContext(context);
            var id = await new AccountingReportLegacyStore(connection, visible,
                settings.CommandTimeoutSeconds, 13, "Muhasebe analitik", 4, 99)
                .Save(f with { Scope = visible.Scope }, bytes, ct);
            return new { id };
        }, ct);
    }
    /// <summary>
    /// Default and delete share one handler and differ only by the delete flag.
    /// </summary>
    private static void MapLegacy(WebApplication app)
    {
        app.MapGet("/api/invoice-tax-reports/legacy", async (string mode, InvoiceTaxReportService s, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.LegacyLayouts(mode, ct)));
        app.MapPost("/api/invoice-tax-reports/legacy/default", async (string mode,
            AccountingLegacyDefault f, InvoiceTaxReportService s, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.LegacyMutate(mode, f, false, ct)));
        app.MapPost("/api/invoice-tax-reports/legacy/delete", async (string mode,
            AccountingLegacyDefault f, InvoiceTaxReportService s, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.LegacyMutate(mode, f, true, ct)));
        app.MapPost("/api/invoice-tax-reports/legacy/save", async (AccountingLegacySave f,
            InvoiceTaxReportService s, WebReportDesignerHost host, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.LegacySave(f, host, ct)));
    }
}
