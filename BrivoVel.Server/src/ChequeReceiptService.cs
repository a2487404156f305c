/*
 * Serves cheque and note receipt operations over HTTP. ChequeReceiptEndpoints binds each route to
 * a ChequeReceiptService method and runs it through Result, which sends JSON or a file download
 * and maps known exceptions to status codes. Each service method goes through With. With first
 * runs Access, which checks the environment, the calling program and the permission, then builds a
 * ChequeReceiptContext from the user and company rows. Only after that does With open a company
 * connection and hand a ChequeReceiptStore to the operation. Report also validates its filter
 * before the same path.
 */
using BrivoVel.Application;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography.Xml;
using System.Collections.Concurrent;
using System.Text.Json;
using ExcelDataReader;
using ImageMagick;

namespace BrivoVel.Server;

/// <summary>
/// Gates every store operation behind Access and owns the lifetime of the company connection each
/// operation uses.
/// </summary>
internal sealed class ChequeReceiptService
{
    private readonly FormMenu erp;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings database;
    private readonly IConfiguration configuration;
    private readonly IWebHostEnvironment environment;
    private readonly IHttpContextAccessor? httpContext;
    /// <summary>
    /// Calls whose origin program differs from this code are refused the Ekle and Cikar
    /// permissions.
    /// </summary>
    private const string Program = "4-2-4";

    /// <summary>
    /// When http is omitted, ChequeAccessOrigin.Program is given a null context.
    /// </summary>
    public ChequeReceiptService(
        FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        IConfiguration config,
        IWebHostEnvironment environment,
        IHttpContextAccessor? http = null)
    {
        erp = menu;
        this.identities = identities;
        database = settings;
        configuration = config;
        this.environment = environment;
        httpContext = http;
    }

    /// <summary>
    /// Checks run in a fixed order: environment, origin, ERP load, permission, then user and
    /// company rows. A failure stops the call before the next step and before any company
    /// connection is opened.
    /// </summary>
    internal async Task<ChequeReceiptContext> Access(string permission, CancellationToken ct)
    {
        // Refused with 409 before any database work, both when the database is not configured and
        // when demo mode is forced.
        if (!database.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda çek bordrosu mali kayıtları kapalıdır.", 409);
        var program = ChequeAccessOrigin.Program(httpContext?.HttpContext);
        // Only Ekle and Cikar are origin-restricted here. Oku and Duzenle from any origin still
        // face the CustomerPermission check below, evaluated for that origin.
        if (program != Program &&
            (permission == "Ekle" || permission == "Cikar"))
            throw new ErpAccessDeniedException();
        // Must run before AktifKullanici, SirketNo or AktifSirket are read.
        await erp.YukleAsync(ct);
        var user = erp.AktifKullanici;
        var access = await identities.CustomersAsync(user, erp.SirketNo, ct, program);
        var can = await identities.CustomerPermission(user, permission, ct, program);
        if (!can)
            throw new ErpAccessDeniedException();
        // This is the system connection, separate from the company connection With opens later. It
        // is disposed when Access returns.
        await using var system = erp.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var usersTable = await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id",
            database.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // Single throws unless exactly one row matches. Result does not catch that exception, so
        // it leaves the endpoint unhandled.
        var u = usersTable.Single();
        var companyTable = await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id",
            database.CommandTimeoutSeconds, ct, ("@id", erp.AktifSirket.Id));
        var company = companyTable.Single();
        // The rules file is read and parsed on every call. A missing file or property throws, and
        // Result does not map that either.
        using var rules = JsonDocument.Parse(File.ReadAllText(Path.Combine(
            environment.ContentRootPath, "Configuration", "cheque-receipt-rules.json")));
        var scale = rules.RootElement.GetProperty("sourceDefaults")
            .GetProperty("totalScale").GetInt32();
        // Accepts 0 through 8. For example, 2 passes and 9 yields 409.
        if (scale is < 0 or > 8) throw new CardRuleException("ERP çek toplam hassasiyeti geçersiz.", 409);
        var context = new BankContext(erp.SirketNo, erp.AktifSirket.Id, user.Id, user.DisplayName, access);
        // Flags use "is true", so DBNull, null or a non-bool value count as false. Admins get the
        // hidden-document flag whatever the user column holds. The monthly rate is kept only when
        // the column is a decimal, otherwise null. The last-but-one argument is a separate Oku
        // check on another program.
        return new ChequeReceiptContext(
            context,
            user.Admin || u.GetValueOrDefault("GizliBelgeKullanimi") is true,
            company.GetValueOrDefault("CekVeSenetlerCariHareketlereDetayliAktarilsin") is true,
            company.GetValueOrDefault("BelgelerdePlasiyerSecimiZorunlu") is true,
            company.GetValueOrDefault("AlisBelgelerindePlasiyerZorunlu") is true,
            Convert.ToString(company.GetValueOrDefault("Adi")) ?? "",
            Convert.ToString(u.GetValueOrDefault("AktifBolum")) ?? "",
            scale,
            u.GetValueOrDefault("GizliBelgeOndeger") is true,
            company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true,
            company.GetValueOrDefault("AylikValorFaizOrani") is decimal rate ? rate : null,
            ChequeAccessOrigin.NoteOnly(program),
            await identities.CustomerPermission(user, "Oku", ct, "4-1-10"),
            company.GetValueOrDefault("MuhasebelestirmeAnlikYapilsin") is true);
    }

    void Verify() { }

    /// <summary>
    /// The connection is disposed only after the delegate's task completes. A result must therefore
    /// not depend on the connection staying open afterwards.
    /// </summary>
    async Task<object> With(
        string permission,
        Func<ChequeReceiptStore, Task<object>> f,
        CancellationToken ct)
    {
        var context = await Access(permission, ct);
        await using var c = erp.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await f(new ChequeReceiptStore(c, context, database.CommandTimeoutSeconds, Verify));
    }

    /// <summary>
    /// Permission is chosen in order. With inspect set it is Oku. Otherwise id 5 needs Duzenle and
    /// id 0 needs Ekle, which then also requires the Program origin.
    /// </summary>
    internal Task<object> Open(int id, int type, int customer, bool inspect, CancellationToken ct, int operation = 0) =>
        With(inspect ? "Oku" : id > 0 ? "Duzenle" : "Ekle", s => s.Open(id, type, customer, ct, operation), ct);

    internal Task<object> Lookup(string search, CancellationToken ct) =>
        With("Oku", s => s.Lookup(search, ct), ct);

    internal Task<object> Cards(string search, int type, CancellationToken ct, int operation = 0) =>
        With("Oku", s => s.Cards(search, type, ct, operation), ct);

    internal Task<object> Card(int id, DateTime date, int type, CancellationToken ct) =>
        With("Oku", s => s.CardInfo(id, date, type, ct), ct);

    /// <summary>
    /// Requires Ekle, so number suggestions are only served to calls whose origin is Program.
    /// </summary>
    internal Task<object> Numbers(int type, string department, CancellationToken ct) =>
        With("Ekle", s => s.Numbers(type, department, ct), ct);

    internal Task<object> Calculate(ChequeReceiptInput input, CancellationToken ct) =>
        With("Oku", s => s.Calculate(input, ct), ct);

    internal Task<object> LineValues(ChequeReceiptLineEdit input, CancellationToken ct) =>
        With("Oku", s => s.LineValues(input.Line, input.Action, input.Date, ct), ct);

    /// <summary>
    /// A positive Id means editing (Duzenle), otherwise adding (Ekle). Types that
    /// ChequeOperationMode supports use SaveOperation; the rest use the plain Save.
    /// </summary>
    internal Task<object> Save(ChequeReceiptInput input, CancellationToken ct) =>
        With(input.Id > 0 ? "Duzenle" : "Ekle",
            s => ChequeOperationMode.Supported(input.Type)
                ? s.SaveOperation(input, ct)
                : s.Save(input, ct), ct);

    /// <summary>
    /// Cikar is origin-restricted, so deletion only works from the Program origin.
    /// </summary>
    internal Task<object> Delete(ChequeReceiptCommand input, CancellationToken ct) =>
        With("Cikar", s => s.Delete(input, ct), ct);

    internal Task<object> MarkPosted(ChequeReceiptCommand input, CancellationToken ct) =>
        With("Duzenle", s => s.MarkPosted(input, ct), ct);

    internal Task<object> PrintCardIds(int id, CancellationToken ct) =>
        With("Oku", s => s.PrintCardIds(id, ct), ct);

    internal Task<object> Attachment(int id, int fileId, CancellationToken ct) =>
        With("Oku", s => s.AttachmentFile(id, fileId, ct), ct);

    /// <summary>
    /// Only a single whole document can be printed. The filter must have module 6, type 3 or 13, a
    /// positive document id, no customer, no cash, material, project or department ids, and
    /// visibility "all". Anything else throws ArgumentException before Access runs.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(
        ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        if (input.Module != 6 || input.Type is not (3 or 13) ||
            input.DocumentId <= 0 || input.CustomerId != 0 ||
            (input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } ||
             input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } ||
             input.Visibility != "all"))
            throw new ArgumentException("Çek/senet bordrosu için tek belge seçin; kısmi mali çıktı hazırlanamaz.");
        // Its Turkish method is passed to the store as the amount-to-words converter.
        var words = new ErpAmountWords(configuration);
        // The cast throws if the store's Report returns anything other than a ReportDataSnapshot.
        // Type 13 is passed as true.
        return (ReportDataSnapshot)await With("Oku", async s =>
            await s.Report(input.DocumentId, input.Type == 13, catalog, words.Turkish, ct), ct);
    }
}

internal static class ChequeReceiptEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Omitted query values default to type 1, customer 0, inspect false and operation 0.
        app.MapGet("/api/cheque-receipts/{id:int}", (
            int id, int? type, int? customerId, bool? inspect, int? operation,
            ChequeReceiptService s, CancellationToken ct) => Result(() =>
                s.Open(id, type ?? 1, customerId ?? 0, inspect ?? false, ct, operation ?? 0)));
        app.MapGet("/api/cheque-receipts/customers",
            (string? search, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Lookup(search ?? "", ct)));
        // Card searches default to type 2 when type is omitted, unlike the receipt route's default
        // of 1.
        app.MapGet("/api/cheque-receipts/cards",
            (string? search, int? type, int? operation, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Cards(search ?? "", type ?? 2, ct, operation ?? 0)));
        // date is non-nullable, so a request without it fails binding before the handler runs.
        app.MapGet("/api/cheque-receipts/card/{id:int}",
            (int id, DateTime date, int? type, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Card(id, date, type ?? 2, ct)));
        // type is required; a missing department is passed on as null.
        app.MapGet("/api/cheque-receipts/numbers",
            (int type, string? department, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Numbers(type, department, ct)));
        app.MapPost("/api/cheque-receipts/calculate",
            (ChequeReceiptInput input, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Calculate(input, ct)));
        app.MapPost("/api/cheque-receipts/line-values",
            (ChequeReceiptLineEdit input, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.LineValues(input, ct)));
        app.MapPost("/api/cheque-receipts/save",
            (ChequeReceiptInput input, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Save(input, ct)));
        app.MapPost("/api/cheque-receipts/delete",
            (ChequeReceiptCommand input, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Delete(input, ct)));
        app.MapPost("/api/cheque-receipts/mark-posted",
            (ChequeReceiptCommand input, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.MarkPosted(input, ct)));
        app.MapGet("/api/cheque-receipts/{id:int}/print-cards",
            (int id, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.PrintCardIds(id, ct)));
        app.MapGet("/api/cheque-receipts/{id:int}/files/{fileId:int}",
            (int id, int fileId, ChequeReceiptService s, CancellationToken ct) =>
                Result(() => s.Attachment(id, fileId, ct)));
    }

    /// <summary>
    /// Catch order matters. ArgumentException also covers its subclasses and becomes 400. An
    /// overflow gets a fixed 400 message. Rule and access errors carry their own status. SQL
    /// failures become 503 with the error number. Any other exception propagates.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> f)
    {
        try
        {
            var result = await f();
            // An attachment record is sent as an octet-stream download under its stored name;
            // every other result is serialized as JSON.
            return result is ChequeAttachmentFile file
                ? Results.File(file.Bytes, "application/octet-stream", file.Name)
                : Results.Ok(result);
        }
        catch (ArgumentException exception) { return Results.BadRequest(new { message = exception.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { message = "Çek tutarı hesaplama sınırını aşıyor." }); }
        catch (CardRuleException exception) { return Results.Problem(title: exception.Message, statusCode: exception.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Çek/senet bordrosu için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException exception)
        {
            return Results.Problem(title: $"Çek bordrosu tamamlanamadı (SQL {exception.Number}). Kayıt işlemi geri alındı.", statusCode: 503);
        }
    }
}

/// <summary>
/// Raw attachment content that Result recognizes and returns as a file instead of JSON.
/// </summary>
internal sealed record ChequeAttachmentFile(string Name, byte[] Bytes);
