/*
 * Builds report data snapshots for several report kinds: finance prints, invoice accounting
 * vouchers, accounting transfers, the balance plan, books and bank statements, cash receipts and
 * company credit card total statements. Most services are optional constructor arguments; the
 * paths shown that use financeFive, invoicePrint, accounting or configuration throw
 * InvalidOperationException only when they run without it. Each read path first checks the
 * ReportPrintFilter, then checks the user's rights through db and identities. It then opens a
 * company connection from db and reads through a store, so db must already hold an active user and
 * company.
 */
using System.Data;
using System.Text.Json;
using System.Data.Common;
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Application.PreAccounting;
namespace BrivoVel.Server;

/// <summary>Reads complete ordered business data without rendering or delivery adapters.</summary>
internal sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Session source: supplies the active user and company, the company number, and the factories
    /// for system and company database connections.
    /// </summary>
    readonly FormMenu db;
    readonly ErpIdentityService identities;
    readonly ErpDatabaseSettings settings;
    readonly ReportDataCatalog catalog;
    readonly AccountingVoucherService? accounting;
    readonly InvoiceEditorService? invoicePrint;
    readonly IConfiguration? invoicePrintConfiguration;
    readonly CustomerStatementService? statements;
    readonly CustomerGuideReportService? guideReports;
    readonly OrderEditorService? orders;
    readonly IConfiguration? configuration;
    readonly RiskAnalysisService? riskAnalysis;
    readonly BankService? bankVouchers;
    readonly InvoiceEditorService? dispatches;
    readonly QuoteContractService? quotes;
    readonly PersonnelService? personnel;
    readonly FixedAssetService? fixedAssets;
    readonly FinanceFiveService? financeFive;
    readonly RestaurantService? restaurant;
    readonly ServiceMaintenanceService? maintenance;
    readonly ProductionRecipeService? production;
    readonly ProductionDocumentService? productions;
    // The other parts of this class name the fields as below.
    FormMenu _menu => db; FormMenu _session => db; ErpDatabaseSettings _database => settings; ErpDatabaseSettings _options => settings; ErpDatabaseSettings Config => settings;
    IConfiguration? _configuration => configuration; OrderEditorService? _orderEditor => orders;

    public ReportSnapshotReader(FormMenu menu, ErpIdentityService identities,
        ErpDatabaseSettings settings, ReportDataCatalog catalog,
        AccountingVoucherService? accounting = null, InvoiceEditorService? invoicePrint = null,
        IConfiguration? invoicePrintConfiguration = null, CustomerStatementService? statements = null,
        CustomerGuideReportService? guideReports = null, OrderEditorService? orders = null,
        IConfiguration? configuration = null, RiskAnalysisService? riskAnalysis = null,
        BankService? bankVouchers = null, InvoiceEditorService? dispatches = null,
        QuoteContractService? quotes = null, PersonnelService? personnel = null,
        FixedAssetService? fixedAssets = null, FinanceFiveService? financeFive = null,
        RestaurantService? restaurant = null, ServiceMaintenanceService? maintenance = null,
        ProductionRecipeService? production = null, ProductionDocumentService? productions = null)
    {
        db = menu; this.identities = identities; this.settings = settings; this.catalog = catalog;
        this.accounting = accounting; this.invoicePrint = invoicePrint;
        this.invoicePrintConfiguration = invoicePrintConfiguration; this.statements = statements;
        this.guideReports = guideReports; this.orders = orders;
        this.configuration = configuration; this.riskAnalysis = riskAnalysis; this.bankVouchers = bankVouchers;
        this.dispatches = dispatches;
        this.quotes = quotes;
        this.personnel = personnel;
        this.fixedAssets = fixedAssets;
        this.financeFive = financeFive;
        this.restaurant = restaurant;
        this.maintenance = maintenance;
        this.production = production;
        this.productions = productions;
    }
    /// <summary>
    /// Builds a new InvoiceListingService on each call; without injected configuration it passes an
    /// empty built configuration instead of throwing, unlike Statements and BalancePlanService.
    /// </summary>
    InvoiceListingService InvoiceReports() => new(db, identities, settings,
        configuration ?? new ConfigurationBuilder().Build());

    Task<ReportDataSnapshot> FinancePrint(ReportPrintFilter input, CancellationToken ct) =>
        (financeFive ?? throw new InvalidOperationException("Finans rapor servisi bulunamadı.")).Print(input, ct);
    /// <summary>
    /// The lambda only reaches invoicePrint when the static overload actually calls it, so a
    /// missing service throws only after the filter passes validation.
    /// </summary>
    Task<string?> InvoiceAccountingProgram(ReportPrintFilter input, CancellationToken ct) =>
        InvoiceAccountingProgram(input, (kind, ids, token) =>
            (invoicePrint ?? throw new InvalidOperationException("Fatura baskı servisi bulunamadı."))
                .AccountingPrintSelection(kind, ids, token), ct);

    /// <summary>
    /// Returns the accounting program code for an invoice-linked voucher print. Example: Module 11,
    /// Type 1, InvoiceKind "sales", InvoiceIds [5,7], DocumentId 42; if the selection read for
    /// those invoices lists voucher 42, the result is "2-2-1", and "3-2-1" for "purchases".
    /// </summary>
    internal static async Task<string?> InvoiceAccountingProgram(ReportPrintFilter input,
        Func<string, int[], CancellationToken, Task<InvoiceAccountingPrintSelection>> read,
        CancellationToken ct)
    {
        // Only the case with neither value set returns null without a read; a kind without ids, or
        // ids without a valid kind, fails the next check.
        if (input.InvoiceKind is null && input.InvoiceIds is null) return null;
        if (input.Module != 11 || input.Type != 1 || input.InvoiceKind is not ("sales" or "purchases")
            || input.InvoiceIds is null)
            throw new ArgumentException("Fatura muhasebe fişi baskı bağlamı geçersiz.");
        var selection = await read(input.InvoiceKind, input.InvoiceIds, ct);
        // The printed voucher must belong to the selected invoices, otherwise access is denied.
        if (!selection.VoucherIds.Contains(input.DocumentId))
            throw new ErpAccessDeniedException();
        return input.InvoiceKind == "sales" ? "2-2-1" : "3-2-1";
    }

    AccountingVoucherService Accounting() => accounting ?? throw new InvalidOperationException("Muhasebe rapor servisi bulunamadı.");
    /// <summary>
    /// Builds a new statement service on each call and requires configuration for the inner service
    /// passed as its third argument.
    /// </summary>
    AccountingStatementService Statements() => new(db, settings,
        new(db, identities, settings, configuration ?? throw new InvalidOperationException("Rapor yapılandırması bulunamadı.")));
    /// <summary>
    /// Validates the transfer filter, gets a read context for the transfer mode, reads the report
    /// in one transaction, optionally narrows it to the caller's chosen rows, and returns both the
    /// context and the snapshot.
    /// </summary>
    async Task<(AccountingVoucherContext Access, ReportDataSnapshot Data)> TransferPrint(
        ReportPrintFilter input, CancellationToken ct)
    {
        AccountingTransferPrint.Validate(input);
        var filter = input.AccountingTransfer!;
        var context = await Accounting().TransferAccess(filter.Mode, "Oku", ct);
        // Hidden value 2 needs CanHidden on the context; other values pass this check.
        if (filter.Hidden == 2 && !context.CanHidden) throw new ErpAccessDeniedException();
        using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the rows read stable until commit, so the version compared
        // below and the printed rows come from the same data.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        var table = await new AccountingTransferStore(
            connection, tx, context, settings.CommandTimeoutSeconds).Report(filter, ct);
        // When rows are chosen, the table's wire form is passed through
        // AccountingVoucherStore.Version and must equal the version the caller sent, otherwise a
        // 409 rule error asks for the report to be prepared again.
        if (input.AccountingTransferRows is not null)
        {
            var current = AccountingVoucherStore.Version(JsonSerializer.SerializeToElement(
                AccountingTransferStore.Wire(table)));
            if (current != input.AccountingTransferVersion)
                throw new CardRuleException(
                    "Rapor verileri değişti. Raporu yeniden hazırlayın.", 409);
            // Row numbers are 1-based: selecting [3,1] keeps Rows[0] and Rows[2] in table order.
            // Duplicate or out-of-range numbers add nothing. Clone copies only the schema, so
            // ImportRow fills an empty table.
            var selected = input.AccountingTransferRows.ToHashSet();
            var filtered = table.Clone();
            for (var i = 0; i < table.Rows.Count; i++)
                if (selected.Contains(i + 1)) filtered.ImportRow(table.Rows[i]);
            table = filtered;
        }
        // Committing only after the read and filtering succeed; an exception earlier disposes the
        // transaction without commit.
        await tx.CommitAsync(ct);
        return (context, AccountingTransferPrint.Create(table, filter.Mode));
    }
    BalancePlanService BalancePlanService() => new(
        db, identities, settings,
        configuration ?? throw new InvalidOperationException("Bilanço yapılandırması bulunamadı."),
        new SqlCompanyCatalog(settings));
    /// <summary>
    /// Accepts only an unfiltered request. Any document, customer, cash, material, department or
    /// project selector, or a visibility other than "all", throws, because the whole saved plan is
    /// read with Read(null).
    /// </summary>
    async Task<ReportDataSnapshot> BalancePlanReport(ReportPrintFilter f, CancellationToken ct)
    {
        if (f.DocumentId != 0 || f.CustomerId != 0 || (f.CashIds?.Length ?? 0) > 0
            || (f.MaterialIds?.Length ?? 0) > 0 || (f.Departments?.Length ?? 0) > 0
            || (f.ProjectIds?.Length ?? 0) > 0 || f.Visibility != "all")
            throw new ArgumentException("Bilanço çıktısı kayıtlı bilanço planının tamamından üretilir.");
        var ctx = await BalancePlanService().Access("Oku", ct);
        using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await new BalancePlanStore(connection, ctx, settings.CommandTimeoutSeconds).Read(null, ct);
        return BalancePlanPrint.Create(rows.Select(r => new BalancePlanPrintRow(
            T(r, "Kod"), T(r, "Adi"), T(r, "Grup"), T(r, "AltGrup"),
            r.GetValueOrDefault("Aktif") as bool?, T(r, "NameEnglish"),
            D(r, "MevcutDonem"), D(r, "OncekiDonem"),
            T(r, "MevcutDonemTarihleri"), T(r, "OncekiDonemTarihleri")
        )).ToArray());
        // T and D turn a missing key, null or DBNull into null and convert anything else. Aktif is
        // kept only when the stored value is already a bool, otherwise it becomes null.
        static string? T(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is null or DBNull ? null : Convert.ToString(r[key]);
        static decimal? D(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is null or DBNull ? null : Convert.ToDecimal(r[key]);
    }

    /// <summary>
    /// True for module 11 with type 3 or 4, and for module 7 with type 1. Example: (11,4) is true,
    /// while (7,2) and (11,1) are false.
    /// </summary>
    internal static bool BooksBankMode(int module, int type) =>
        (module == 11 && type is 3 or 4) || (module == 7 && type == 1);

    /// <summary>
    /// Books (module 11) need DocumentId 0, and bank (module 7) needs a positive DocumentId unless
    /// options is set. Customer, cash, material, project, department and invoice selectors must all
    /// be empty. Example: module 7, type 1, DocumentId 0 passes only with options true.
    /// </summary>
    internal static void ValidateBooksBank(ReportPrintFilter f, bool options = false)
    {
        if (!BooksBankMode(f.Module, f.Type) || (f.Module == 11 && f.DocumentId != 0)
            || (f.Module == 7 && !options && f.DocumentId <= 0) || f.CustomerId != 0
            || (f.CashIds?.Length ?? 0) > 0 || (f.MaterialIds?.Length ?? 0) > 0
            || (f.ProjectIds?.Length ?? 0) > 0 || (f.Departments?.Length ?? 0) > 0
            || f.InvoiceKind is not null || f.InvoiceIds is not null)
            throw new ArgumentException("Defter için tarih ve belge görünümü; banka ekstresi için ayrıca tek banka hesabı seçin.");
    }

    /// <summary>
    /// Order matters: the filter is validated, then the session is loaded so AktifKullanici is set.
    /// Company use and customer "Oku" permission for the mode's program are checked before customer
    /// access is read, and "hidden" visibility also needs the Hidden flag.
    /// </summary>
    async Task<CustomerAccess> BooksBankAccess(ReportPrintFilter f, CancellationToken ct, bool options = false)
    {
        ValidateBooksBank(f, options);
        await db.YukleAsync(ct);
        var user = db.AktifKullanici ?? throw new ErpAccessDeniedException();
        var mode = ReportDataCatalog.Mode(f.Module, f.Type);
        if (!await identities.CanUseCompanyAsync(user, db.SirketNo, ct)
            || !await identities.CustomerPermission(user, "Oku", ct, mode.Program)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, db.SirketNo, ct, mode.Program);
        var flags = await BooksBankFlags(ct);
        if (f.Visibility == "hidden" && !flags.Hidden) throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>
    /// Reads the user's and company's flags from the system database. Single throws if either row
    /// is missing or repeated, and null name, title or tax values become empty strings.
    /// </summary>
    async Task<(bool Hidden, bool Real, string CompanyName, string TradingTitle, string Tax)>
        BooksBankFlags(CancellationToken ct)
    {
        using var system = db.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var identity = (await SqlRowReader.Read(system, null,
            "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", db.AktifKullanici!.Id))).Single();
        var company = (await SqlRowReader.Read(system, null,
            "SELECT Adi,TicariUnvani,GizliBelgeYapisiFiiliGercekSeklindeOlsun,VNo FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", db.AktifSirket!.Id))).Single();
        // Admins always get Hidden; for others the column must hold true, since "as bool? == true"
        // treats DBNull or a non-bool value as false. Real follows the same rule on the company
        // column.
        return (db.AktifKullanici.Admin || identity["GizliBelgeKullanimi"] as bool? == true,
            company["GizliBelgeYapisiFiiliGercekSeklindeOlsun"] as bool? == true,
            Convert.ToString(company["Adi"]) ?? "", Convert.ToString(company["TicariUnvani"]) ?? "",
            Convert.ToString(company["VNo"]) ?? "");
    }

    async Task<object> BooksBankOptions(int module, int type, CancellationToken ct)
    {
        var day = DateOnly.FromDateTime(DateTime.Today);
        // A filter dated today with DocumentId 0 and options true, so the positive bank document
        // rule is skipped while listing choices.
        var access = await BooksBankAccess(new(module, type, 0, false, null, 1, day, day), ct, true);
        var flags = await BooksBankFlags(ct);
        using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Only the bank mode (module 7) lists accounts; books modes return an empty array.
        var accounts = module == 7
            ? await new BooksBankReportStore(connection, db.SirketNo, access,
                settings.CommandTimeoutSeconds, flags.Hidden, flags.Real).Accounts(ct)
            : [];
        return new { accounts, hiddenVisibility = flags.Hidden, realStatement = flags.Real };
    }

    async Task<ReportDataSnapshot> BooksBank(ReportPrintFilter input, CustomerAccess access,
        CancellationToken ct)
    {
        // The hidden check repeats here because this method takes an already built access and can
        // be reached without BooksBankAccess.
        var flags = await BooksBankFlags(ct);
        if (input.Visibility == "hidden" && !flags.Hidden) throw new ErpAccessDeniedException();
        using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new BooksBankReportStore(connection, db.SirketNo, access,
            settings.CommandTimeoutSeconds, flags.Hidden, flags.Real);
        var mode = ReportDataCatalog.Mode(input.Module, input.Type);
        // Bank rows use BooksBankReportStore.BankColumns, while books rows are shaped through the
        // catalog table for the mode's data set and member.
        var rows = input.Module == 7 ? await store.Bank(input, flags.CompanyName, flags.TradingTitle, ct)
            : await store.Books(input, ct);
        var main = input.Module == 7
            ? new ReportDataTable(mode.Member, BooksBankReportStore.BankColumns, rows)
            : catalog.Table(mode.DataSet, mode.Member, rows);
        // A second table, WebReportCompany, is always added. Unvan falls back to the company name
        // when the trading title is blank, and VergiNo carries the tax number after a fixed label.
        return new(mode.DataSet, mode.Member, mode.ReportClass, [main,
            new("WebReportCompany", [new("Unvan", "string"), new("VergiNo", "string")],
                [new() { ["Unvan"] = string.IsNullOrWhiteSpace(flags.TradingTitle) ? flags.CompanyName : flags.TradingTitle,
                    ["VergiNo"] = "Vergi No : " + flags.Tax }])]);
    }
    async Task<ReportDataSnapshot> CashReceipt(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        // A receipt needs a positive document, exactly one cash id, no customer, material, project
        // or department selectors, and visibility "all"; a null CashIds also fails because its
        // length is not 1.
        if (input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds?.Length != 1
            || input.MaterialIds?.Length > 0 || input.ProjectIds?.Length > 0
            || input.Departments?.Length > 0 || input.Visibility != "all")
            throw new ArgumentException("Makbuz için tek cari hareket ve ilgili kasa seçin.");
        var user = db.AktifKullanici!;
        // This block disposes the system connection before the company connection opens.
        using (var system = db.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            var identity = (await SqlRowReader.Read(system, null,
                "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
            // Only a boxed true blocks the user; false, null or DBNull let a non-admin continue,
            // and admins are never blocked here.
            if (!user.Admin && identity["DigerYetkiFiyatTutarsalAlanlarKapali"] is true)
                throw new ErpAccessDeniedException();
        }
        using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Only company, user and customer access values are carried into the context; every other
        // flag is passed as false.
        var context = new CashWriteContext(db.SirketNo, db.AktifSirket!.Id, user.Id, user.DisplayName,
            access.Unrestricted, false, false, access.Codes, access.Departments, false, false, false,
            access.HiddenTypes, false, false, false, false, false);
        var data = await new CashDocumentStore(
            connection, context, settings.CommandTimeoutSeconds, () => { })
            .ReceiptData(input.CashIds![0], input.DocumentId, input.Type, ct);
        // CustomerReceiptReader.AmountWords is applied to the receipt data with the possibly null
        // configuration before the data is wrapped.
        CustomerReceiptReader.AmountWords(data, configuration);
        return new("CariTahsilatMakbuzu", "Table1", "XtraReportBosSerbestRapor", [data]);
    }
    static void ValidateCompanyCardFilter(ReportPrintFilter input)
    {
        // Requires Type 1, a positive DocumentId for the card, and no customer, cash, material,
        // project or department selectors.
        if (input.Type != 1 || input.DocumentId <= 0 || input.CustomerId != 0
            || input.CashIds?.Length > 0 || input.MaterialIds?.Length > 0
            || input.ProjectIds?.Length > 0 || input.Departments?.Length > 0)
            throw new ArgumentException("Toplam ekstre için tek kredi kartı, vade aralığı ve belge görünümü seçin.");
    }
    async Task<ReportDataSnapshot> CompanyCardStatement(ReportPrintFilter input, CustomerAccess access,
        CancellationToken ct)
    {
        // The catalog's card sources are verified both before the read and after it.
        catalog.VerifyCompanyCardSources();
        using var system = db.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var user = db.AktifKullanici!;
        var identity = (await SqlRowReader.Read(system, null,
            "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        var company = (await SqlRowReader.Read(system, null,
            "SELECT Adi,TicariUnvani,GizliBelgeYapisiFiiliGercekSeklindeOlsun FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", db.AktifSirket!.Id))).Single();
        using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new CompanyCreditCardReadStore(
            connection, new(db.SirketNo, db.AktifSirket.Id, user.Id, user.DisplayName, access),
            settings.CommandTimeoutSeconds, user.Admin || identity["GizliBelgeKullanimi"] as bool? == true);
        // From and To become DateTime values at midnight of their dates, so To marks the start of
        // that day.
        var rows = await store.TotalStatement(input.DocumentId, input.From!.Value.ToDateTime(TimeOnly.MinValue),
            input.To!.Value.ToDateTime(TimeOnly.MinValue), input.Visibility,
            company["GizliBelgeYapisiFiiliGercekSeklindeOlsun"] as bool? == true,
            Convert.ToString(company["Adi"]) ?? "", Convert.ToString(company["TicariUnvani"]) ?? "", ct);
        catalog.VerifyCompanyCardSources();
        return new("KrediKartiToplamExtre", "KrediKartiToplamExtre", "XtraReportBosSerbestRapor",
            [catalog.Table("KrediKartiToplamExtre", "KrediKartiToplamExtre", rows)]);
    }
}
