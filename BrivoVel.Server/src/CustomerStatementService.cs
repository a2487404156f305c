/*
 * Builds customer statement data for the API and for printed reports. Each path first chooses demo
 * mode (no configured ERP database, or Platform:ForceDemo set) or live mode. In live mode it loads
 * the menu session through Access and confirms the customer is readable through Customer before
 * opening a system or company connection. Department limits from CustomerAccess either filter the
 * unit list or are passed to the movement reader. Report runs DemandReport first, so printing gets
 * the same checks before any data is read.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;
using BrivoVel.Application;

internal sealed class CustomerStatementService(
    FormMenu menu,
    ErpIdentityService identities,
    SqlCustomerReader customers,
    ErpDatabaseSettings settings,
    IConfiguration configuration)
{
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// YukleAsync must finish before AktifKullanici and SirketNo are read, because both come from
    /// the loaded menu.
    /// </summary>
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        return await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "4-3-31");
    }

    /// <summary>
    /// Reads customers with a JSON grid filter of id eq the given id. If no row comes back, it
    /// throws ErpAccessDeniedException, so an unknown id and a hidden one give the same response.
    /// SingleOrDefault would throw on more than one row.
    /// </summary>
    private async Task<CustomerRow> Customer(int id, CancellationToken ct)
    {
        var page = await customers.ReadAsync(new(
            null,
            1,
            1,
            "all",
            "all",
            null,
            null,
            "code",
            false,
            null,
            null,
            null,
            System.Text.Json.JsonSerializer.Serialize(
                new[] { new GridFilter("id", "eq", id.ToString()) }),
            null,
            null),
            ct);
        return page.Items.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    internal async Task<object> Options(int? customerId, CancellationToken ct)
    {
        // The pattern is false for null, so a null id means no customer is selected, while 0 or a
        // negative id is rejected with 400.
        if (customerId is <= 0)
        {
            throw new ArgumentException("Cari seçimi geçersiz.");
        }

        if (Demo)
        {
            // A card is looked up only for a given id. A null card yields a null customer, and
            // demo mode returns no units.
            var card = customerId is null
                ? null
                : DemoCustomerCards.Read(customerId.Value);
            return new
            {
                units = Array.Empty<object>(),
                customer = card is null
                    ? null
                    : new
                    {
                        id = customerId!.Value,
                        code = card.GetValueOrDefault("Kodu"),
                        name = card.GetValueOrDefault("Adi"),
                        email = card.GetValueOrDefault("Email")
                    },
                sent = false,
                demo = true
            };
        }

        // Access runs before the system connection is created, so the menu is loaded before
        // SistemBaglantisiOlustur and SirketNo are used.
        var access = await Access(ct);
        var customer = customerId is null
            ? null
            : await Customer(customerId.Value, ct);
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var units = await SqlRowReader.Read(
            connection,
            null,
            """
            SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu
            """,
            settings.CommandTimeoutSeconds,
            ct,
            ("@company", menu.SirketNo));
        if (!access.Unrestricted)
        {
            // Restricted users see only units whose code is in their department list. A null code
            // becomes "" and matches only if "" is listed.
            units = units.Where(d => access.Departments.Contains(Convert.ToString(d["code"]) ?? "")).ToList();
        }
        var actual = await menu.FiiliGercekBelgeYapisiAsync(ct);
        return new { units, customer, sent = actual, demo = false };
    }

    internal async Task<object> Read(CustomerStatementFilter filter, CancellationToken ct)
    {
        // Validation runs before the demo check, so an invalid filter is rejected in both modes.
        CustomerStatementRules.Validate(filter);
        if (Demo)
        {
            DemoCustomerCards.Read(filter.CustomerId);
            // Demo totals come from Calculate over an empty movement list.
            return new
            {
                customer = new { filter.CustomerId, code = "", name = "Demo · Finansal hareket üretilmez" },
                filter,
                result = CustomerStatementRules.Calculate(
                    filter,
                    Array.Empty<CustomerStatementMovement>()),
                demo = true
            };
        }
        var access = await Access(ct);
        var customer = await Customer(filter.CustomerId, ct);
        var actual = await menu.FiiliGercekBelgeYapisiAsync(ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Passing null means no department restriction. Restricted users pass their own department
        // list.
        var movements = await SqlCustomerStatementReader.Read(
            connection,
            menu.SirketNo,
            filter,
            access.Unrestricted ? null : access.Departments,
            actual,
            settings.CommandTimeoutSeconds,
            ct);
        var result = CustomerStatementRules.Calculate(filter, movements);
        return new { customer, filter, result, demo = false };
    }

    /// <summary>
    /// Checks that a report may be printed without reading statement data. It rejects demo mode and
    /// requires the customer to be readable. If the filter names departments, each one must be in
    /// the user's list unless access is unrestricted. A null or empty department list skips that
    /// last check.
    /// </summary>
    internal async Task DemandReport(
        ReportPrintFilter input,
        CancellationToken ct)
    {
        var filter = CustomerStatementReportRules.Filter(input);
        if (Demo)
        {
            throw new CardRuleException(
                "Örnek ortamda ERP ekstresi yazdırılamaz.");
        }

        var access = await Access(ct);
        await Customer(filter.CustomerId, ct);
        if (filter.Departments is { Length: > 0 }
            && !access.Unrestricted
            && filter.Departments.Any(d => !access.Departments.Contains(d)))
        {
            throw new ErpAccessDeniedException();
        }
    }

    internal async Task<ReportDataSnapshot> Report(
        ReportPrintFilter input,
        ReportDataCatalog catalog,
        CancellationToken ct)
    {
        await DemandReport(input, ct);
        // The filter and access are built again here, and Access reloads the menu.
        var filter = CustomerStatementReportRules.Filter(input);
        var access = await Access(ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Unlike Read, this call passes allDates: true.
        var movements = await SqlCustomerStatementReader.Read(
            connection,
            menu.SirketNo,
            filter,
            access.Unrestricted ? null : access.Departments,
            await menu.FiiliGercekBelgeYapisiAsync(ct),
            settings.CommandTimeoutSeconds,
            ct,
            allDates: true);
        var result = CustomerStatementRules.Calculate(filter, movements);
        // Single throws if the customer row is missing in the current company or appears more than
        // once. The aliased columns become the header table's fields.
        var header = (await SqlRowReader.Read(
            connection,
            null,
            "SELECT c.Kodu,c.Adi,c.Adres,c.Il,c.Ilce,c.VergiNo Vno,c.VergiDaire Vdaire,\r\n COALESCE(d.MerkezBankasıKodu,N'TRY') CariDovizTuru,COALESCE(p.Adi,N'Tanımsız') SorumluSaticiTemsilciPlasiyer,\r\n COALESCE(c.GrupKodu,N'') CariGrupKodu,COALESCE(g.Adi,N'') CariGrupAdi\r\nFROM dbo.Cariler c LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=c.DovizTuru\r\n LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu\r\n LEFT JOIN dbo.CariGruplari g ON g.GrupKodu=c.GrupKodu AND g.SirketKodu=c.SirketKodu\r\nWHERE c.CariId=@customer AND c.SirketKodu=@company",
            settings.CommandTimeoutSeconds,
            ct,
            ("@customer", filter.CustomerId),
            ("@company", menu.SirketNo))).Single();
        header["BaslangicTarihi"] = filter.From.ToDateTime(TimeOnly.MinValue);
        // The end time is set to 23:59:59, so the printed range covers the whole last day.
        header["BitisTarihi"] = filter.To.ToDateTime(new(23, 59, 59));
        header["Devir"] = result.Opening;
        header["Bakiye"] = result.Closing;
        // Sums debit minus credit over every movement read, separately from result.Closing. For
        // example, debits of 100 and 30 with a credit of 50 give 80. DovizBakiye does the same on
        // the currency columns.
        header["BakiyeSonuc"] = movements.Sum(m => m.Debit - m.Credit);
        header["DovizBakiye"] = movements.Sum(m => m.CurrencyDebit - m.CurrencyCredit);
        bool actual;
        using (var systemConnection = menu.SistemBaglantisiOlustur())
        {
            await systemConnection.OpenAsync(ct);
            var rows = await SqlRowReader.Read(
                systemConnection,
                null,
                "SELECT AlisFaturaUyusmazlikAktif FROM dbo.Sirketler WHERE ID=@id",
                settings.CommandTimeoutSeconds,
                ct,
                ("@id", menu.AktifSirket!.Id));
            // Only a boolean true counts, so null or DBNull gives false. Single throws if the
            // active company has no row.
            actual = rows.Single()["AlisFaturaUyusmazlikAktif"] is true;
        }
        var invoices = await SqlCustomerStatementReportReader.Read(
            connection,
            menu.SirketNo,
            filter.CustomerId,
            result.Items.Where(r => !r.Opening).Select(r => r.Id).ToArray(),
            actual,
            settings.CommandTimeoutSeconds,
            ct);
        var detail = CustomerStatementReportRules.Details(result, invoices);
        var mode = ReportDataCatalog.Mode(2, 1);
        // The snapshot holds two tables: the single header row and the detail rows under the
        // mode's member.
        return new(
            mode.DataSet,
            mode.Member,
            mode.ReportClass,
            [
                catalog.Table(
                    mode.DataSet,
                    "DataTableCariHesapExtresiBaslik",
                    [header]),
                catalog.Table(mode.DataSet, mode.Member, detail)
            ]);
    }
}
