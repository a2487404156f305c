/*
 * Serves the invoice listing report over HTTP. The endpoints call the service, which validates the
 * filter, resolves the caller's customer access, opens company and system SQL connections, and
 * hands queries to InvoiceListingStore and CustomerGuideReportStore. Access runs before any
 * company query. In demo mode Options returns an empty shape, while Read and Table refuse with
 * 409. Print reuses Table once PrintFilter confirms that the print request matches the report
 * filter, and Result turns the service's exceptions into problem responses.
 */
namespace BrivoVel.Server;

using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

sealed class InvoiceListingService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true; a missing setting reads as false.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The menu is loaded before its active user and company number are read. Customer access is
    /// computed first but returned only after the monetary check. A missing user, zero or several
    /// flag rows, or a hidden flag for a non-admin each throw ErpAccessDeniedException.
    /// </summary>
    internal async Task<CustomerAccess> Access(string program, CancellationToken ct)
    {
        InvoiceListingRules.Program(program);
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct)
            ?? throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);

        await using SqlConnection system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var monetary = await CustomerGuideReportStore.MonetaryFlags(
            system, settings.CommandTimeoutSeconds, user.Id, ct);
        if (monetary.Count != 1 || (!user.Admin && monetary[0]["hidden"] is true))
            throw new ErpAccessDeniedException();
        return access;
    }

    internal async Task<object> Options(string program, CancellationToken ct)
    {
        InvoiceListingRules.Program(program);
        // Demo mode returns before Access, so no identity or database lookup happens.
        if (Demo) return new { demo = true, choices = new Dictionary<string, object?>(),
            departments = Array.Empty<object?>(), grossDocumentStructure = false };
        var access = await Access(program, ct);
        await using var company = menu.SirketBaglantisiOlustur();
        await company.OpenAsync(ct);
        var choices = await new InvoiceListingStore(company, menu.SirketNo,
            settings.CommandTimeoutSeconds, access, false).Options(ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var departments = await CustomerGuideReportStore.Departments(system,
            settings.CommandTimeoutSeconds, menu.SirketNo, ct);
        // Restricted users keep only departments whose code, converted to a string with null read
        // as empty, is in their access list. For example, access {"A1"} keeps a row with code "A1"
        // and drops one with a null code.
        if (!access.Unrestricted)
            departments = departments.Where(d => access.Departments.Contains(
                Convert.ToString(d["code"]) ?? "")).ToList();
        return new { demo = false, choices, departments,
            grossDocumentStructure = await menu.FiiliGercekBelgeYapisiAsync(ct) };
    }

    internal async Task<object> Read(InvoiceListingFilter filter, CancellationToken ct)
    {
        InvoiceListingRules.Validate(filter);
        // Table repeats the validation and demo checks because Print reaches it without going
        // through Read.
        if (Demo) throw new CardRuleException("Örnek ortamda mali rapor üretilmez.", 409);
        var raw = await Table(filter, ct);
        var summary = InvoiceListingRules.Summary(raw);
        return new
        {
            columns = InvoiceScreen.Sales.Columns.GroupBy(c => c.SourceField)
                .ToDictionary(g => g.Key, g => g.First().Title),
            table = Json(raw),
            summaryTable = Json(summary),
            count = raw.Rows.Count,
            customerCount = raw.Rows.Select(r => r["CariId"]).Distinct().Count()
        };
    }

    internal async Task<ReportDataTable> Table(InvoiceListingFilter filter, CancellationToken ct)
    {
        InvoiceListingRules.Validate(filter);
        if (Demo) throw new CardRuleException("Örnek ortamda mali rapor üretilmez.", 409);
        var access = await Access(filter.Program, ct);
        await using var company = menu.SirketBaglantisiOlustur();
        await company.OpenAsync(ct);
        // Options passes false here, but this call passes the active user's Admin flag to the
        // store.
        return await new InvoiceListingStore(company, menu.SirketNo,
            settings.CommandTimeoutSeconds, access, menu.AktifKullanici.Admin).Read(filter, ct);
    }

    internal static InvoiceListingFilter PrintFilter(ReportPrintFilter input)
    {
        ReportPrintRules.Validate(input);
        var filter = input.InvoiceReport ?? throw new ArgumentException("Önce fatura raporu filtrelerini seçin.");
        InvoiceListingRules.Validate(filter);
        // The print scope must mirror the report filter: the same dates and visibility, a report
        // program, zero document and customer ids, and no cash, material or project ids. An empty
        // id array passes, but Departments must be null.
        if (input.Module != 3 || input.Type != 203 ||
            !InvoiceListingRules.IsReport(filter.Program) ||
            input.DocumentId != 0 || input.CustomerId != 0 ||
            input.From != filter.From || input.To != filter.To ||
            input.Visibility != filter.Visibility ||
            input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } ||
            input.ProjectIds is { Length: > 0 } || input.Departments is not null)
            throw new ArgumentException("Fatura raporu baskı kapsamı geçersiz.");
        return filter;
    }

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        var table = await Table(PrintFilter(input), ct);
        // The single table is wrapped in a snapshot with fixed dataset, table and report names.
        return new ReportDataSnapshot("NewDataSet", "Table1", "XtraReportBosSerbestRapor", [table]);
    }

    /// <summary>
    /// Decimals become invariant-culture strings, so 1234.5m is sent as "1234.5" whatever the
    /// server culture; other values pass through unchanged.
    /// </summary>
    static object Json(ReportDataTable table) => table with
    {
        Rows = table.Rows.Select(r => r.ToDictionary(p => p.Key, p => p.Value is decimal d
            ? (object)d.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : p.Value)).ToArray()
    };
}

static class InvoiceListingEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/invoice-listing/options", async (InvoiceListingService s,
            CancellationToken ct, string program = "3-3-4") => await Result(() => s.Options(program, ct)));
        app.MapPost("/api/invoice-listing/read",
            async (InvoiceListingFilter f, InvoiceListingService s, CancellationToken ct) =>
                await Result(() => s.Read(f, ct)));
    }

    /// <summary>
    /// Argument errors map to 400, rule errors to their own status, denied access to 403, a missing
    /// company to 409 and SQL failures to 503. Any other exception propagates.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.Problem(detail: ex.Message, statusCode: 400); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(
            detail: "Fatura dökümüne veya tutarsal alanlara erişim yetkiniz yok.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(
            detail: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException) { return Results.Problem(
            detail: "Fatura dökümü okunamadı. ERP bağlantısını ve rapor alanlarını kontrol edin.",
            statusCode: 503); }
    }
}
