/*
 * Builds customer report data for several modes. A mode string picks a module, type, permission
 * and name. Access checks confirm the user may see customers and amounts. The company database is
 * then read inside a serializable transaction. Rows are projected into a single ReportDataTable,
 * wrapped in a snapshot that names the dataset and report layout. Demo mode skips every database
 * call and returns placeholder data. Print recording works only for reconciliation and Ba/Bs: it
 * re-reads the report in its own transaction and stores the record only if the fresh snapshot's
 * version matches the printed one.
 */
namespace BrivoVel.Server;

/// <summary>
/// Demo is set to true only by the demo branch of the public Read.
/// </summary>
internal sealed record CustomerGuideReportResult(
    Dictionary<string, object?> Customer,
    BrivoVel.Application.ReportDataSnapshot Snapshot,
    bool Demo = false);

internal sealed class CustomerGuideReportService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    /// <summary>
    /// Any mode not listed, including null, throws ArgumentException, which the endpoint turns into
    /// 400. Options calls this only to validate the mode. Access uses it to get the permission
    /// code.
    /// </summary>
    internal static (int Module, int Type, string Permission, string Name) Mode(string? mode) => mode switch
    {
        "detailed" => (2, 8, "4-3-31", "Cari Hesap Extresi Belge Detaylı"),
        "reconciliation" => (2, 3, "4-3-6", "Cari Hesap Mutabakat Raporu"),
        "babs" => (2, 4, "4-3-7", "Cari Hesap Ba Bs Mutabakat Raporu"),
        "invoices" => (3, 102, "2-3-5", "Fatura (İcmal) Dökümü"),
        "movements" => (2, 9, "4-3-12", "Cari Hareket Dökümü"),
        "payments" => (2, 11, "4-3-24", "Detaylı Ödenecekler(Ödeme) Raporu"),
        "label" => (2, 12, "4-1-1", "Cari Kart Etiket Yazdır"),
        _ => throw new ArgumentException("Cari rapor modu geçersiz.")
    };

    /// <summary>
    /// This works partly as the reverse of Mode, but only for module 2 types 3, 4, 8 and 12. For
    /// example, (2, 3) gives "reconciliation". Invoices (3, 102), movements (2, 9) and payments (2,
    /// 11) give null, so Filter rejects them for printing.
    /// </summary>
    internal static string? PrintMode(int module, int type) => module == 2 ? type switch
    {
        3 => "reconciliation",
        4 => "babs",
        8 => "detailed",
        12 => "label",
        _ => null
    } : null;
    /// <summary>
    /// If the ForceDemo key is missing, GetValue&lt;bool&gt; returns false, so demo mode then
    /// depends only on whether the database settings are configured.
    /// </summary>
    private bool Demo => !settings.Configured ||
        configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The menu must be loaded first because the identity lookup reads its active user and company
    /// number.
    /// </summary>
    internal async Task<CustomerAccess> Access(string? mode, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Mode(mode).Permission);
        // More than 500 customer codes or more than 500 departments counts as denial, not as a
        // large allowed set.
        if (access.Codes.Count > 500 || access.Departments.Count > 500)
            throw new ErpAccessDeniedException();
        // Label mode skips the monetary check. Every other mode needs the user's monetary flags
        // from the system database.
        if (mode != "label")
        {
            using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
            var flags = await CustomerGuideReportStore.MonetaryFlags(c,
                settings.CommandTimeoutSeconds, menu.AktifKullanici.Id, ct);
            // Because && binds tighter than ||, any row count other than one denies even admins.
            // With exactly one row, only non-admins whose hidden flag is true are denied.
            if (flags.Count != 1 || !menu.AktifKullanici.Admin &&
                flags[0]["hidden"] is true)
                throw new ErpAccessDeniedException();
        }
        return access;
    }
    /// <summary>
    /// The file is read and parsed on each call, and the caller owns the returned document and must
    /// dispose it.
    /// </summary>
    private System.Text.Json.JsonDocument Sources() =>
        System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(
            environment.ContentRootPath, "Configuration", "customer-guide-reports.json")));

    internal async Task<object> Options(string? mode, int customerId, CancellationToken ct)
    {
        Mode(mode);
        // The customer id must be positive. Zero or a negative id fails with 400 before any demo
        // or database work.
        if (customerId <= 0)
            throw new ArgumentException("Rapor için bir cari seçin.");
        if (Demo)
        {
            // Demo output has no departments and reports schemaActual as false.
            var card = DemoCustomerCards.Read(customerId);
            return new
            {
                customer = new
                {
                    Id = customerId,
                    Kodu = card.GetValueOrDefault("Kodu"),
                    Adi = card.GetValueOrDefault("Adi")
                },
                departments = Array.Empty<object>(),
                schemaActual = false,
                demo = true
            };
        }
        var access = await Access(mode, ct);
        using var company = menu.SirketBaglantisiOlustur();
        await company.OpenAsync(ct);
        // Only the card read runs in this transaction. It is committed before the separate system
        // connection reads departments.
        using var tx = company.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var c = new CustomerGuideReportStore(company, menu.SirketNo,
            settings.CommandTimeoutSeconds, access, tx);
        var customer = await c.Card(customerId, ct);
        await tx.CommitAsync(ct);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var departments = await CustomerGuideReportStore.Departments(system,
            settings.CommandTimeoutSeconds, menu.SirketNo, ct);
        // A restricted user sees only departments whose code is in the access list. A null code
        // becomes "" and matches only if "" is listed.
        if (!access.Unrestricted)
            departments = departments.Where(r => access.Departments.Contains(Convert.ToString(r["code"]) ?? "")).ToList();
        var actual = await menu.FiiliGercekBelgeYapisiAsync(ct);
        return new
        {
            customer = new { Id = customerId, Kodu = customer["Kodu"], Adi = customer["Adi"],
                Email = customer.GetValueOrDefault("Email") },
            departments,
            schemaActual = actual,
            demo = false
        };
    }

    internal async Task<CustomerGuideReportResult> Read(
        BrivoVel.Application.CustomerGuideReportFilter f, CancellationToken ct)
    {
        // Validation runs before the demo check, so demo requests are rejected for the same filter
        // errors.
        BrivoVel.Application.CustomerGuideReportRules.Validate(f);
        if (Demo)
        {
            var card = DemoCustomerCards.Read(f.CustomerId);
            // The demo snapshot holds one table named "Rapor" with no columns and no rows.
            var schema = new BrivoVel.Application.ReportDataTable("Rapor",
                [], []);
            return new CustomerGuideReportResult(
                new Dictionary<string, object?>
                {
                    ["Kodu"] = card.GetValueOrDefault("Kodu"),
                    ["Adi"] = card.GetValueOrDefault("Adi")
                },
                new BrivoVel.Application.ReportDataSnapshot(
                    "CariRapor", "Rapor", "XtraReportBosSerbestRapor", [schema]), true);
        }
        var access = await Access(f.Mode, ct);
        // The sources JSON and the actual-structure flag are prepared before the transaction
        // starts, so the transaction covers only the report queries.
        using var sources = Sources();
        var actual = await menu.FiiliGercekBelgeYapisiAsync(ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var result = await Read(c, tx, access, f, actual, sources.RootElement, ct);
        await tx.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Shared by Read and RecordPrint so both build the snapshot the same way on a caller's
    /// connection and transaction. The caller commits or abandons that transaction.
    /// </summary>
    private async Task<CustomerGuideReportResult> Read(
        Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx,
        CustomerAccess access, BrivoVel.Application.CustomerGuideReportFilter f,
        bool actual, System.Text.Json.JsonElement sources, CancellationToken ct)
    {
        var store = new CustomerGuideReportStore(c, menu.SirketNo, settings.CommandTimeoutSeconds, access, tx);
        var card = await store.Card(f.CustomerId, ct);
        var dataset = "CariRapor"; var report = "XtraReportBosSerbestRapor";
        // Each mode yields one table. In detailed mode, movements are queried before details, both
        // in the same transaction.
        var schema = f.Mode switch
        {
            "label" => await store.Label(card, ct),
            "detailed" => BrivoVel.Application.CustomerGuideReportProjection.Detailed(
                f, card, (await store.Movements(f, actual, ct)).Rows,
                (await store.Details(f.CustomerId, ct)).Rows),
            "movements" => BrivoVel.Application.CustomerGuideReportProjection.MovementListing(
                f, (await store.Movements(f, actual, ct)).Rows,
                card.GetValueOrDefault("Aktif") is true),
            "invoices" => BrivoVel.Application.CustomerGuideReportProjection.InvoiceListing(
                await store.Invoices(f, actual, ct), card.GetValueOrDefault("Aktif") is true),
            "reconciliation" => Schema("CariHesapMutabakat",
                [BrivoVel.Application.CustomerGuideReportRules.Reconciliation(card,
                    (await store.Reconciliation(f, actual, ct)).Rows, f.To, menu.AktifKullanici.DisplayName)]),
            "babs" => await Babs(store, f, card, actual, ct),
            "payments" => await store.Payments(f, sources, ct),
            _ => throw new ArgumentException("Cari rapor modu geçersiz.")
        };
        // Reconciliation and Ba/Bs use the DataSetFinans dataset and their own layouts. Every
        // other mode keeps the CariRapor defaults set above.
        if (f.Mode == "reconciliation")
        {
            dataset = "DataSetFinans"; report = "XtraReportCariHesapMutabakat";
        }
        else if (f.Mode == "babs")
        {
            dataset = "DataSetFinans"; report = "XtraReportCariHesapBaBsMutabakat";
        }
        return new CustomerGuideReportResult(new Dictionary<string, object?>
        {
            ["Kodu"] = card["Kodu"],
            ["Adi"] = card["Adi"]
        }, new BrivoVel.Application.ReportDataSnapshot(dataset, schema.Name, report, [schema]));
    }
    /// <summary>
    /// Ba/Bs always covers one whole calendar month from the filter's Year and Month, whatever From
    /// and To were sent.
    /// </summary>
    private async Task<BrivoVel.Application.ReportDataTable> Babs(
        CustomerGuideReportStore store,
        BrivoVel.Application.CustomerGuideReportFilter f,
        Dictionary<string, object?> card, bool actual, CancellationToken ct)
    {
        var first = new DateOnly(f.Year, f.Month, 1);
        // The with-expression copies the filter and replaces only From and To. For month 2 of a
        // leap year, To is first.AddMonths(1).AddDays(-1), which is the 29th.
        var accounting = f with { From = first, To = first.AddMonths(1).AddDays(-1) };
        var invoices = await store.Invoices(accounting, actual, ct);
        var row = BrivoVel.Application.CustomerGuideReportRules.BaBs(card,
            invoices.Rows, f, menu.AktifKullanici.DisplayName);
        // A null row from BaBs becomes an empty table that still carries its columns.
        return Schema("CariHesapBaBsMutabakat", row is null ? [] : [row]);
    }
    /// <summary>
    /// Column definitions come from the DataSetFinans entry in report-data-schemas.json, which is
    /// reread on every call. Each Single throws if the dataset or the named table is missing or
    /// appears more than once.
    /// </summary>
    private BrivoVel.Application.ReportDataTable Schema(
        string name, IReadOnlyList<Dictionary<string, object?>> rows)
    {
        using var document = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(
            System.IO.Path.Combine(environment.ContentRootPath, "Configuration",
            "report-data-schemas.json")));
        var table = document.RootElement.EnumerateArray()
            .Single(s => s.GetProperty("name").GetString() == "DataSetFinans")
            .GetProperty("tables").EnumerateArray()
            .Single(t => t.GetProperty("name").GetString() == name);
        return new BrivoVel.Application.ReportDataTable(name,
            table.GetProperty("columns").EnumerateArray().Select(c =>
                new BrivoVel.Application.ReportDataColumn(
                    c.GetProperty("name").GetString()!,
                    c.GetProperty("type").GetString()!)).ToArray(), rows);
    }

    /// <summary>
    /// Converts a print request into a report filter and rejects any filter this report cannot
    /// honour.
    /// </summary>
    internal static BrivoVel.Application.CustomerGuideReportFilter Filter(
        BrivoVel.Application.ReportPrintFilter f)
    {
        if (f.DocumentId != 0 || f.CashIds is { Length: > 0 } ||
            f.ProjectIds is { Length: > 0 } || f.MaterialIds is { Length: > 0 } || f.PendingOnly)
            throw new ArgumentException("Cari raporu için desteklenmeyen ek filtre gönderildi.");
        var mode = PrintMode(f.Module, f.Type) ?? throw new ArgumentException("Cari baskı modu geçersiz.");
        // From and To are unwrapped with .Value, so a print request without either date throws
        // InvalidOperationException instead of the ArgumentException used above.
        var filter = new BrivoVel.Application.CustomerGuideReportFilter(
            mode, f.CustomerId, f.From!.Value, f.To!.Value, f.Visibility, f.Departments,
            f.Year, f.Month, f.Minimum, false);
        BrivoVel.Application.CustomerGuideReportRules.Validate(filter);
        return filter;
    }
    internal async Task RecordPrint(
        BrivoVel.Application.ReportPrintFilter input,
        BrivoVel.Application.ReportDataSnapshot printed,
        CancellationToken ct)
    {
        var f = Filter(input);
        // Modes other than reconciliation and Ba/Bs return quietly, but only after Filter has
        // validated the request.
        if (f.Mode is not "reconciliation" and not "babs") return;
        if (Demo)
            throw new BrivoVel.Application.CardRuleException(
                "Örnek ortamda mutabakat kaydı oluşturulmaz.", 409);
        var access = await Access(f.Mode, ct);
        using var sources = Sources();
        var actual = await menu.FiiliGercekBelgeYapisiAsync(ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // The report is rebuilt inside the same serializable transaction that will write the
        // record, so the version compared here is the one being recorded.
        var current = await Read(c, tx, access, f, actual, sources.RootElement, ct);
        // On a version mismatch the exception leaves the transaction uncommitted, and disposing it
        // rolls back, so no print record is kept.
        if (AccountingVoucherStore.Version(current.Snapshot) != AccountingVoucherStore.Version(printed))
            throw new BrivoVel.Application.CardRuleException(
                "Mutabakat hazırlanırken rapor verisi değişti. Yeniden raporlayın; baskı kaydı oluşturulmadı.", 409);
        // A second store shares the same connection and transaction, so the record is written
        // alongside the re-read data.
        var store = new CustomerGuideReportStore(c, menu.SirketNo,
            settings.CommandTimeoutSeconds, access, tx);
        // Single holds because the private Read always builds the snapshot from exactly one table.
        await store.RecordPrint(f, current.Snapshot.Tables.Single(),
            menu.AktifKullanici.Id, menu.AktifKullanici.UserName, ct);
        await tx.CommitAsync(ct);
    }
}
