/*
 * Exposes the sales-contract HTTP API under /api/sales-contracts, and every handler follows the
 * same pattern. It builds a SalesContractContext from the body or query plus the lease header,
 * then calls Demand for permission and lease checks. It reads company options from the system
 * database, opens a company connection and creates a SalesContractStore over it. Most handlers
 * then call DemandRecord so the meeting and the saved contract load before the real read or write.
 * Bank, cash, invoicing and post-save handlers pass the live connection, and sometimes transaction
 * callbacks, to other services, and Result turns known exceptions into problem responses.
 */
using System.Globalization;
using System.Text.Json;
using BrivoVel.Contracts;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;

namespace BrivoVel.Server;

/// <summary>
/// Holds only readonly fields. Each handler opens and disposes its own SQL connections, so no
/// connection or transaction outlives a single call.
/// </summary>
internal sealed class SalesContractService(FormMenu menu, CrmAccess access, ErpDatabaseSettings settings, IWebHostEnvironment environment,
    Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection)
{
    private readonly FormMenu menu = menu; private readonly CrmAccess access = access;
    private readonly ErpDatabaseSettings settings = settings; private readonly IWebHostEnvironment environment = environment;
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection = protection;
    /// <summary>
    /// Only the bank-plan and bank-advance commands are accepted. The bank context is resolved
    /// before the company connection opens. The voucher catalog is read on that same connection,
    /// limited to the departments this scope may see, so the client gets the preparation and the
    /// catalog in one response.
    /// </summary>
    internal async Task<object> PrepareBank(BrivoVel.Application.SalesContractCommand input, BankService bank, CancellationToken ct)
    {
        if (input.Command is not ("bank-plan" or "bank-advance")) throw new ArgumentException("Sözleşme banka açılış modu geçersiz.");
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        // Passing true puts Demand in writing mode, so access.Write is checked against the scope
        // sent by the client instead of the plain read check.
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        var bankContext = await bank.ContractContext(scope, menu.SirketNo, menu.AktifKullanici.Id, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // store.PrepareBank receives true for bank-advance and false for bank-plan.
        var store = Store(connection, scope, options); var preparation = await store.PrepareBank(input, input.Command == "bank-advance", bankContext, ct);
        var voucherCatalog = await BankVoucherCatalogReader.Read(connection, bankContext, settings.CommandTimeoutSeconds, ct, true, await Departments(scope, ct));
        return new { preparation, voucherCatalog };
    }
    /// <summary>
    /// Uses the same gate as PrepareBank but checks no command, and returns the store's CollectBank
    /// result unchanged.
    /// </summary>
    internal async Task<object> CollectBank(SalesContractBankPayment input, BankService bank, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        var bankContext = await bank.ContractContext(scope, menu.SirketNo, menu.AktifKullanici.Id, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await Store(connection, scope, options).CollectBank(input, bankContext, ct);
    }
    /// <summary>
    /// Serves two read-only lookups for the bank voucher form of a contract that is already saved:
    /// customers searched within the scoped customer set, and document numbers for one department.
    /// DemandRecord must succeed before either lookup runs.
    /// </summary>
    internal async Task<object> BankChoices(SalesContractContext context, string kind, string? search, string? department, CancellationToken ct)
    {
        if (context.Id <= 0) throw new ArgumentException("Önce sözleşme kaydı oluşturulmalıdır.");
        var scope = await Demand(context, ct); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        if (kind == "customers") return new { data = await CustomerLookupReader.Read(connection, menu.SirketNo, scope, search ?? string.Empty, settings.CommandTimeoutSeconds, ct, false, true) };
        if (kind != "numbers") throw new ArgumentException("Sözleşme banka seçim kaynağı geçersiz.");
        // A null department becomes an empty string, which fails unless the scope is unrestricted
        // or lists an empty code. A refused department becomes a 403 through Result.
        if (!scope.Unrestricted && !scope.Departments.Contains(department ?? string.Empty)) throw new ErpAccessDeniedException();
        // The numbering scope combines company, current user and department with fixed trailing
        // arguments, and no transaction is passed.
        var data = await ErpNumbering.Read(connection, null, new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, department ?? string.Empty, 7, 2), ct);
        return new { data };
    }
    internal async Task<object> BankRate(SalesContractContext context, int currency, DateTime date, CancellationToken ct)
    {
        // Rejects an unsaved contract (id 0 or less), a currency below 1, and dates before 1
        // January 1753 or in year 9999. For example, currency 0 or a date of 1700-05-01 returns
        // 400 through Result.
        if (context.Id <= 0 || currency < 1 || date < new DateTime(1753, 1, 1) || date.Year >= 9999) throw new ArgumentException("Sözleşme, döviz türü veya kur tarihi geçersiz.");
        var scope = await Demand(context, ct); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        // Only the date part is passed, so a time of day in the query does not change which rate
        // is found.
        var rate = await ErpCurrencyRateReader.Read(connection, null, menu.SirketNo, currency, date.Date, true, 1, settings.CommandTimeoutSeconds, ct);
        // A found rate is sent as invariant text, so 1.2345m becomes "1.2345". A zero or negative
        // value sends null together with a message instead.
        return new { rate = rate.Value > 0 ? InvariantText(rate.Value) : null, rateDate = rate.Date, rateService = "Alış", message = rate.Value > 0 ? null : "Seçilen tarih ve döviz için kur bulunamadı. Kuru girin veya başka bir döviz seçin." };
    }
    /// <summary>
    /// Converts entered amounts in memory. A missing Calculation or a type other than 2 is rejected
    /// before Demand runs, so such input never reaches the database.
    /// </summary>
    internal async Task<object> BankCalculate(SalesContractBankCalculation input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        if (input.Id <= 0 || input.Calculation is null || input.Calculation.Type != 2) throw new ArgumentException("Sözleşme banka hesap modu geçersiz.");
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        var calc = input.Calculation;
        var (quote, counter, counterQuote) = BrivoVel.Application.BankVoucherRules.ConvertAmounts(calc.Amount, calc.ForeignAmount, calc.Rate, calc.CounterRate, calc.FromForeign);
        // The three values from ConvertAmounts are returned in tuple order as invariant strings.
        return new { forDolar = InvariantText(quote), forKarsi = InvariantText(counter), forKarsiKarsi = InvariantText(counterQuote) };
    }
    /// <summary>
    /// Registers the bank payment routes and the bank voucher helper routes. The GET routes read
    /// id, origin and parent from the query and the lease from the header through
    /// BankRequestContext.
    /// </summary>
    private static void MapBank(RouteGroupBuilder group)
    {
        group.MapPost("/payment/bank/prepare", static async (BrivoVel.Application.SalesContractCommand input, SalesContractService service, [FromServices] BankService bank, CancellationToken ct) => await Result(() => service.PrepareBank(input, bank, ct)));
        group.MapPost("/payment/bank", static async (SalesContractBankPayment input, SalesContractService service, [FromServices] BankService bank, CancellationToken ct) => await Result(() => service.CollectBank(input, bank, ct)));
        group.MapGet("/bank/voucher-customers", static async (int id, string origin, int? parent, string? search, HttpRequest request, SalesContractService service, CancellationToken ct) => await Result(() => service.BankChoices(BankRequestContext(request, id, origin, parent), "customers", search, null, ct)));
        // The type check is a throw expression inside the lambda given to Result. A type other
        // than 2 is therefore thrown inside Result's try block and becomes a 400 problem.
        group.MapGet("/bank/voucher-numbers", static async (int id, int type, string origin, int? parent, string? department, HttpRequest request, SalesContractService service, CancellationToken ct) => await Result(() => type != 2 ? throw new ArgumentException("Banka türü geçersiz.") : service.BankChoices(BankRequestContext(request, id, origin, parent), "numbers", null, department, ct)));
        group.MapGet("/bank/voucher-rate", static async (int id, int type, int currency, DateTime date, string origin, int? parent, HttpRequest request, SalesContractService service, CancellationToken ct) => await Result(() => type != 2 ? throw new ArgumentException("Banka türü geçersiz.") : service.BankRate(BankRequestContext(request, id, origin, parent), currency, date, ct)));
        group.MapPost("/bank/voucher-calculation", static async (SalesContractBankCalculation input, SalesContractService service, CancellationToken ct) => await Result(() => service.BankCalculate(input, ct)));
    }
    /// <summary>
    /// Loads the allowed departments once and uses them twice. The first one in code order becomes
    /// the default department for the preparation, and the whole list filters the cash document
    /// catalog. The working date is passed without its time part.
    /// </summary>
    internal async Task<object> PrepareCashAdvance(SalesContractCashAdvancePrepare input, CashService cash, ErpWorkingDate workingDate, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        var cashContext = await cash.ContractContext(scope, menu.SirketNo, menu.AktifKullanici.Id, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var departments = await Departments(scope, ct);
        var date = await workingDate.Read(ct);
        var store = Store(connection, scope, options);
        // With allowed department codes 100 and 200, "100" is used. With no allowed department, an
        // empty string is passed.
        var preparation = await store.PrepareCashAdvance(input, cashContext, ct, date.Date, Convert.ToString(departments.FirstOrDefault()?.GetValueOrDefault("code")) ?? string.Empty);
        var voucherCatalog = await CashDocumentCatalogReader.Read(connection, cashContext, settings.CommandTimeoutSeconds, ct, true, departments);
        return new { preparation, voucherCatalog };
    }
    /// <summary>
    /// Mirrors CollectBank for cash. The cash context is resolved before the connection opens, and
    /// the store's result is returned unchanged.
    /// </summary>
    internal async Task<object> CollectCashAdvance(SalesContractCashAdvance input, CashService cash, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        var cashContext = await cash.ContractContext(scope, menu.SirketNo, menu.AktifKullanici.Id, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await Store(connection, scope, options).CollectCashAdvance(input, cashContext, ct);
    }
    /// <summary>
    /// Accepts only an unsaved voucher (Id 0) of Type 1; a null voucher also fails the pattern.
    /// Once the meeting and contract are confirmed, the limit check runs on that single voucher.
    /// The fixed cancelled result is returned only when the check does not throw. A
    /// CashLimitConfirmationException from the check becomes a 409 with warnings through Result.
    /// </summary>
    internal async Task<object> CancelCashAdvanceLimit(SalesContractCashAdvance input, CashService cash, CancellationToken ct)
    {
        if (input.Voucher is not { Id: 0, Type: 1 }) throw new ArgumentException("Yeni kasa tahsilatı bekleniyor.");
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        var cashContext = await cash.ContractContext(scope, menu.SirketNo, menu.AktifKullanici.Id, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        // A CashDocumentStore is built just for this check over the already open company
        // connection, with a no-op delegate.
        await new CashDocumentStore(connection, cashContext, settings.CommandTimeoutSeconds, static () => { }).CheckLimits([input.Voucher], true, ct);
        return new { cancelled = true };
    }
    /// <summary>
    /// Unlike BankChoices, the department is checked against the scope before the company
    /// connection opens, and the numbering read gets an extra true argument.
    /// </summary>
    internal async Task<object> CashAdvanceNumbers(SalesContractContext context, string department, CancellationToken ct)
    {
        if (context.Id <= 0) throw new ArgumentException("Önce sözleşme kaydı oluşturulmalıdır.");
        var scope = await Demand(context, ct); var options = await CompanyOptions(ct);
        if (!scope.Unrestricted && !scope.Departments.Contains(department)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        var data = await ErpNumbering.Read(connection, null, new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, department, 4, 1), ct, true);
        return new { data };
    }
    /// <summary>
    /// Confirms the contract and meeting, then runs the cash receipt calculation in memory. Only
    /// the fourth tuple element is returned, as invariant text.
    /// </summary>
    internal async Task<object> CashAdvanceCalculate(SalesContractCashCalculation input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        if (input.Id <= 0) throw new ArgumentException("Önce sözleşme kaydı oluşturulmalıdır.");
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        var amounts = BrivoVel.Application.CashReceiptRules.Calculate(input.Amount, input.Rate, input.Currency);
        return new { forKarsi = amounts.Item4.ToString(CultureInfo.InvariantCulture) };
    }
    /// <summary>
    /// Registers the cash-advance payment routes and the cash helper routes. receipt-numbers is the
    /// only GET route, and it builds its context through CashRequestContext.
    /// </summary>
    private static void MapCashAdvance(RouteGroupBuilder group)
    {
        group.MapPost("/payment/cash-advance/prepare", static async (SalesContractCashAdvancePrepare input, SalesContractService service, [FromServices] CashService cash, [FromServices] ErpWorkingDate workingDate, CancellationToken ct) => await Result(() => service.PrepareCashAdvance(input, cash, workingDate, ct)));
        group.MapPost("/payment/cash-advance/limit-cancel", static async (SalesContractCashAdvance input, SalesContractService service, [FromServices] CashService cash, CancellationToken ct) => await Result(() => service.CancelCashAdvanceLimit(input, cash, ct)));
        group.MapPost("/payment/cash-advance", static async (SalesContractCashAdvance input, SalesContractService service, [FromServices] CashService cash, CancellationToken ct) => await Result(() => service.CollectCashAdvance(input, cash, ct)));
        group.MapPost("/cash/receipt-calculation", static async (SalesContractCashCalculation input, SalesContractService service, CancellationToken ct) => await Result(() => service.CashAdvanceCalculate(input, ct)));
        group.MapPost("/cash/document-date", static async (SalesContractCashDate input, SalesContractService service, CancellationToken ct) => await Result(() => service.CashDocumentDate(input, ct)));
        group.MapGet("/cash/receipt-numbers", static async (int id, string origin, int? parent, string department, HttpRequest request, SalesContractService service, CancellationToken ct) => await Result(() => service.CashAdvanceNumbers(CashRequestContext(request, id, origin, parent), department, ct)));
    }
    /// <summary>
    /// The id must be positive, the year at least 1753, and the department non-null with at most
    /// 100 characters. The department must be in scope and the contract must load before feedback
    /// for that department and date is read.
    /// </summary>
    internal async Task<object> CashDocumentDate(SalesContractCashDate input, CancellationToken ct)
    {
        if (input.Id <= 0 || input.Date.Year < 1753 || input.Department is not { Length: <= 100 }) throw new ArgumentException("Sözleşme kasa tarihi geçersiz.");
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        if (!scope.Unrestricted && !scope.Departments.Contains(input.Department)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        // A second connection to the system database is opened for the feedback read. The company
        // connection stays open until the method ends.
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // The server's local clock is passed as the current time.
        var now = DateTime.Now;
        return await ErpDepartmentDateFeedback.Read(system,
            menu.SirketNo, menu.AktifSirket.Id, menu.AktifKullanici.Id, input.Department, input.Date, true, now, settings.CommandTimeoutSeconds, ct);
    }
    /// <summary>
    /// Each access creates a new SalesContractEditTicket over the shared data protection provider.
    /// </summary>
    private SalesContractEditTicket Tickets => new(protection);
    /// <summary>
    /// Every handler passes through this gate. The card code depends on origin: meeting selects one
    /// code and every other origin selects the other. In writing mode access.Write gets the client
    /// scope, or an empty string when it is null; otherwise access.Demand is called. In both modes
    /// the same operation string is used. A demo environment is refused with 409. The scoped
    /// customer set returned here is the one every SalesContractStore is built with.
    /// </summary>
    private async Task<CustomerAccess> Demand(SalesContractContext context, CancellationToken ct, string? scope = null, bool writing = false)
    {
        // The return value is discarded. The call runs first, so any exception it raises stops the
        // request before any permission lookup.
        BrivoVel.Application.SalesContractEditing.Context(context.Origin, context.Parent, context.Id);
        var card = context.Origin == "meeting" ? "26-1-2" : "14-5-4";
        if (writing) await access.Write(card, "Oku", scope ?? string.Empty, ct);
        else await access.Demand(card, "Oku", ct);
        if (access.Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda gerçek satış sözleşmesi açılamaz.", StatusCodes.Status409Conflict);
        // A meeting contract that is not yet saved (id 0) skips the lease check. Save creates the
        // first lease only after the id exists.
        if (context.Origin == "meeting" && context.Id > 0) Tickets.Demand(context.Lease, access.Scope, context.Parent, context.Id);
        return await access.ScopedCustomers(ct);
    }
    /// <summary>
    /// Reads the active company's row from the system database, matching both company id and
    /// company code. If no row matches, ErpAccessDeniedException is thrown, which becomes a 403
    /// through Result. If more than one row matches, SingleOrDefault throws
    /// InvalidOperationException.
    /// </summary>
    private async Task<Dictionary<string, object?>> CompanyOptions(CancellationToken ct)
    {
        using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT TumBelgelerdeNo16KarekterIleSinirla,SirketSektor FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id), ("@company", menu.SirketNo));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// The last store argument is true only when the column holds a boxed true, so null or false
    /// give false. A null department number from the menu becomes an empty string.
    /// </summary>
    private SalesContractStore Store(SqlConnection connection, CustomerAccess scope, Dictionary<string, object?> options) =>
        new(connection, menu.SirketNo, settings.CommandTimeoutSeconds, scope,
            menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, menu.BolumNo ?? string.Empty,
            options.GetValueOrDefault("TumBelgelerdeNo16KarekterIleSinirla") is true);
    /// <summary>
    /// Reads and parses the file from disk on every call. Clone is needed because the JsonDocument
    /// is disposed when the method returns, which would make the returned root element invalid.
    /// </summary>
    private async Task<JsonElement> Catalog(CancellationToken ct)
    {
        var path = Path.Combine(environment.ContentRootPath, "Configuration", "sales-contracts.json");
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path, ct));
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Returns the company's departments ordered by code, keeping only those the scope lists unless
    /// it is unrestricted. A null code is compared as an empty string. Each row carries the keys
    /// code and name, and PrepareCashAdvance reads code.
    /// </summary>
    private async Task<Dictionary<string, object?>[]> Departments(CustomerAccess scope, CancellationToken ct)
    {
        using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds, ct,
            ("@company", menu.SirketNo));
        return rows.Where(row => scope.Unrestricted || scope.Departments.Contains(Convert.ToString(row["code"]) ?? string.Empty)).ToArray();
    }

    /// <summary>
    /// Calls DemandMeeting for the parent when origin is meeting, and Open for the contract when id
    /// is positive, both without a transaction. An exception from either stops the handler before
    /// its main work. A new list-origin contract with id 0 runs neither call.
    /// </summary>
    private async Task DemandRecord(SalesContractStore store, SalesContractContext context, CancellationToken ct)
    {
        if (context.Origin == "meeting") await store.DemandMeeting(context.Parent, null, ct);
        if (context.Id > 0) await store.Open(context.Id, null, ct);
    }
    /// <summary>
    /// Uses a fixed list context with no lease, so Demand runs in read mode for the non-meeting
    /// card. Each row passes through GridRow with "Id", and the catalog JSON and access.Scope are
    /// returned with the rows.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        var scope = await Demand(new SalesContractContext("list", 0, 0, null), ct);
        var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var rows = await Store(connection, scope, options).List(ct);
        return new { rows = rows.Select(row => BrivoVel.Application.CardRecordValues.GridRow(row, "Id")), catalog = await Catalog(ct), managementScope = access.Scope };
    }
    /// <summary>
    /// Does not call DemandRecord; store.Card receives id, origin and parent directly. Store
    /// options, the catalog, the allowed departments and the management scope are fetched one after
    /// another and returned with the card.
    /// </summary>
    internal async Task<object> Card(SalesContractContext context, CancellationToken ct)
    {
        var scope = await Demand(context, ct);
        var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options);
        var card = await store.Card(context.Id, context.Origin, context.Parent, ct);
        var catalog = await Catalog(ct);
        return new { card, choices = await store.Options(ct), catalog, departments = await Departments(scope, ct), managementScope = access.Scope };
    }
    /// <summary>
    /// Passes kind, search text and customer id straight to store.Choices after the records are
    /// confirmed. The route turns a missing customer into 0 and a missing search into an empty
    /// string.
    /// </summary>
    internal async Task<object> Choices(SalesContractContext context, string kind, string? search, int customer, CancellationToken ct)
    {
        var scope = await Demand(context, ct); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options);
        await DemandRecord(store, context, ct);
        return await store.Choices(kind, search, customer, ct);
    }
    /// <summary>
    /// The customer kind returns customer details. The quote kind loads the quote for the given
    /// customer and also passes the contract id. Any other kind gives 400.
    /// </summary>
    internal async Task<object> Selection(SalesContractContext context, string kind, int selected, int customer, CancellationToken ct)
    {
        var scope = await Demand(context, ct); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options);
        await DemandRecord(store, context, ct);
        return kind switch
        {
            "customer" => await store.CustomerInfo(selected, ct),
            "quote" => await store.Quote(selected, customer, ct, context.Id),
            _ => throw new ArgumentException("Sözleşme seçim türü geçersiz.")
        };
    }
    /// <summary>
    /// Runs in writing mode without DemandRecord, so a new contract can be created here. For
    /// meeting origin the response includes a lease for the saved id. Later calls on that contract
    /// must send it in the X-Quantum-Contract-Lease header, because Demand checks it once the id is
    /// positive.
    /// </summary>
    internal async Task<object> Save(BrivoVel.Application.SalesContractSave input, CancellationToken ct)
    {
        var scope = await Demand(new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease), ct, input.Scope, true);
        var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var id = await Store(connection, scope, options).Save(input, ct);
        return new { id, lease = input.Origin == "meeting" ? Tickets.Create(access.Scope, input.Parent, id) : (string?)null };
    }
    /// <summary>
    /// Dispatches a named command after the usual gates. The checks run in order, so a command
    /// matching none of them is a 400.
    /// </summary>
    internal async Task<object> Command(BrivoVel.Application.SalesContractCommand input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        if (string.IsNullOrEmpty(input.Command)) throw new ArgumentException("Sözleşme komutu geçersiz.");
        // The or-pattern applies only to Command. Status changes and delete-contract are accepted
        // only from the list origin; any other origin gets 403 before Demand runs.
        if (input.Origin != "list" && input.Command is "approve" or "unapprove" or "waiting" or "delete-contract") throw new ErpAccessDeniedException();
        var scope = await Demand(context, ct, input.Scope, true);
        var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options);
        await DemandRecord(store, context, ct);
        if (input.Command is "approve" or "unapprove" or "waiting") await store.SetStatus(input, ct);
        else if (input.Command is "unreserve" or "uninvoiced") await store.LineFlag(input, ct);
        else if (input.Command.StartsWith("delete-", StringComparison.Ordinal)) await store.Delete(input, input.Command[7..], ct);
        else if (input.Command == "number") return new { number = await store.AdvanceNumber(ct) };
        else throw new ArgumentException("Sözleşme komutu henüz aktarılmadı.");
        return new { ok = true };
    }
    /// <summary>
    /// Runs the write gate and the record checks, then hands the whole input to store.Generate and
    /// returns ok when it does not throw.
    /// </summary>
    internal async Task<object> Generate(BrivoVel.Application.SalesContractGenerate input, CancellationToken ct)
    {
        var scope = await Demand(new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease), ct, input.Scope, true);
        var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options);
        await DemandRecord(store, new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease), ct);
        await store.Generate(input, ct);
        return new { ok = true };
    }
    /// <summary>
    /// The company's SirketSektor option is converted with Convert.ToInt32 and passed to the store;
    /// a null value becomes 0.
    /// </summary>
    internal async Task<object> AddLine(BrivoVel.Application.SalesContractLineAdd input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options); await DemandRecord(store, context, ct);
        return await store.AddLine(input, Convert.ToInt32(options.GetValueOrDefault("SirketSektor")), ct);
    }
    /// <summary>
    /// Follows the same flow as AddLine, calling store.EditLine with the same converted sector
    /// value.
    /// </summary>
    internal async Task<object> EditLine(BrivoVel.Application.SalesContractLineEdit input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options); await DemandRecord(store, context, ct);
        return await store.EditLine(input, Convert.ToInt32(options.GetValueOrDefault("SirketSektor")), ct);
    }
    /// <summary>
    /// The draft itself is computed in memory by SalesContractRules.Draft.
    /// </summary>
    internal async Task<object> Calculate(BrivoVel.Application.SalesContractDraftCalculation input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options); await DemandRecord(store, context, ct);
        // The linked quote is fetched only when both Quote and Customer are positive. For example,
        // Quote 15 with Customer 0 passes null to Draft.
        var quote = input.Quote > 0 && input.Customer > 0 ? await store.Quote(input.Quote, input.Customer, ct, input.Id) : null;
        return BrivoVel.Application.SalesContractRules.Draft(input, quote);
    }
    /// <summary>
    /// Writes the plans through the store after the record checks and returns a fixed ok result.
    /// </summary>
    internal async Task<object> Plan(BrivoVel.Application.SalesContractPlansSave input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options); await DemandRecord(store, context, ct);
        await store.SavePlan(input, ct);
        return new { ok = true };
    }
    /// <summary>
    /// Unlike BankRate, this does not check the contract id or the date range and returns the rate
    /// as a raw decimal. The reader receives different fixed trailing arguments.
    /// </summary>
    internal async Task<object> Rate(SalesContractContext context, int currency, DateTime date, CancellationToken ct)
    {
        if (currency <= 0) throw new ArgumentException("Döviz türü seçin.");
        var scope = await Demand(context, ct); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await DemandRecord(Store(connection, scope, options), context, ct);
        var rate = await ErpCurrencyRateReader.Read(connection, null, menu.SirketNo, currency, date.Date, false, 5, settings.CommandTimeoutSeconds, ct);
        return new { rate = rate.Value, rateDate = rate.Date };
    }
    /// <summary>
    /// Company and user are copied into locals before the delegates are built, so the callbacks use
    /// the values read at the start of the request.
    /// </summary>
    internal async Task<object> CancelPayment(BrivoVel.Application.SalesContractCommand input, CashService cash, BankService bank, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        var company = menu.SirketNo; var user = menu.AktifKullanici.Id;
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options);
        await DemandRecord(store, context, ct);
        // The store receives two callbacks. Each deletes a cash or bank payment through its
        // service on this same connection and on the transaction the store passes in, so both
        // deletions can run inside that store transaction.
        return await store.CancelPayment(input, (tx, cashId, id, token) => cash.DeleteContractPayment(connection, tx, cashId, id, company, user, token),
            (tx, id, token) => bank.DeleteContractPayment(connection, tx, id, company, user, token), ct);
    }
    /// <summary>
    /// Handles a cash payment without a separate cash context; the store does the work after the
    /// record checks.
    /// </summary>
    internal async Task<object> CollectCash(BrivoVel.Application.SalesContractCashPayment input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = Store(connection, scope, options);
        await DemandRecord(store, context, ct);
        return await store.CollectCash(input, ct);
    }
    /// <summary>
    /// Registers every sales-contract route on one group. The filter sets Cache-Control to no-store
    /// before the handler runs, so responses carrying contract data or leases are not stored by
    /// caches. GET routes bind id, origin and parent from the query and read the lease header
    /// through RequestContext.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/sales-contracts")
            .AddEndpointFilter(static async (context, next) => { context.HttpContext.Response.Headers.CacheControl = "no-store"; return await next(context); });
        MapBank(group);
        MapCashAdvance(group);
        MapPostSave(group);
        MapInvoicing(group);
        group.MapPost("/payment/cancel", static async (BrivoVel.Application.SalesContractCommand input, SalesContractService service,
            [FromServices] CashService cash, [FromServices] BankService bank, CancellationToken ct) => await Result(() => service.CancelPayment(input, cash, bank, ct)));
        group.MapPost("/payment/cash", static async (BrivoVel.Application.SalesContractCashPayment input, SalesContractService service, CancellationToken ct) => await Result(() => service.CollectCash(input, ct)));

        group.MapGet("", static async (SalesContractService service, CancellationToken ct) => await Result(() => service.List(ct)));
        group.MapGet("/card", static async (int? id, string origin, int? parent, HttpRequest request, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Card(RequestContext(request, id, origin, parent), ct)));
        group.MapGet("/choices/{kind}", static async (string kind, string? search, int? customer, int? id, string origin, int? parent, HttpRequest request, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Choices(RequestContext(request, id, origin, parent), kind, search ?? string.Empty, customer ?? 0, ct)));
        group.MapGet("/selection/{kind}/{selected:int}", static async (string kind, int selected, int? customer, int? id, string origin, int? parent, HttpRequest request,
            SalesContractService service, CancellationToken ct) => await Result(() => service.Selection(RequestContext(request, id, origin, parent), kind, selected, customer ?? 0, ct)));
        group.MapPost("/card", static async (BrivoVel.Application.SalesContractSave input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Save(input, ct)));
        group.MapPost("/command", static async (BrivoVel.Application.SalesContractCommand input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Command(input, ct)));
        group.MapPost("/generate", static async (BrivoVel.Application.SalesContractGenerate input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Generate(input, ct)));
        group.MapPost("/line", static async (BrivoVel.Application.SalesContractLineAdd input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.AddLine(input, ct)));
        group.MapPost("/line/edit", static async (BrivoVel.Application.SalesContractLineEdit input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.EditLine(input, ct)));
        group.MapPost("/calculate", static async (BrivoVel.Application.SalesContractDraftCalculation input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Calculate(input, ct)));
        group.MapPost("/plan", static async (BrivoVel.Application.SalesContractPlansSave input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Plan(input, ct)));
        group.MapGet("/rate", static async (int currency, DateTime date, int? id, string origin, int? parent, HttpRequest request, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.Rate(RequestContext(request, id, origin, parent), currency, date, ct)));
    }
    /// <summary>
    /// Runs the handler and serializes its result with the ERP decimal JSON options. A cash limit
    /// confirmation gives 409 with its warnings, and CardRuleException uses its own status.
    /// ArgumentException (including subclasses) and OverflowException give 400, access denial 403,
    /// a missing company selection 409, and SqlException 503 with the SQL error number. Any other
    /// exception propagates out of the endpoint.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> work)
    {
        try { return Results.Json(await work(), ErpDecimalJson.Api); }
        catch (CashLimitConfirmationException exception) { return Results.Json(new { message = exception.Message, warnings = exception.Warnings }, ErpDecimalJson.Api, statusCode: StatusCodes.Status409Conflict); }
        catch (BrivoVel.Application.CardRuleException exception) { return Results.Problem(title: exception.Message, statusCode: exception.Status); }
        catch (ArgumentException exception) { return Results.Problem(title: exception.Message, statusCode: StatusCodes.Status400BadRequest); }
        catch (OverflowException) { return Results.Problem(title: "Sözleşme tutarı ERP sayısal aralığını aşıyor.", statusCode: StatusCodes.Status400BadRequest); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Satış sözleşmesi veya bağlı kayda erişim yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException exception) { return Results.Problem(title: $"Web App · Sözleşme işlemi tamamlanamadı (SQL {exception.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }

    /// <summary>
    /// Accepts only the invoice command. The store prepares the invoice source from the contract,
    /// and the invoice editor builds a draft from that source and the original input. No
    /// DemandRecord call is made here.
    /// </summary>
    internal async Task<object> InvoiceDraft(BrivoVel.Application.SalesContractCommand input, InvoiceEditorService invoices, CancellationToken ct)
    {
        if (input.Command != "invoice") throw new ArgumentException("Sözleşme faturalama komutu geçersiz.");
        var scope = await Demand(new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease), ct, input.Scope, true);
        var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var source = await Store(connection, scope, options).PrepareInvoice(input, ct);
        return await invoices.SalesContractDraft(source, input, ct);
    }
    /// <summary>
    /// The store's Invoice call supplies a transaction, header, line and token to the callback. The
    /// callback saves the invoice through the editor on this connection and transaction and returns
    /// the new id to the store. The receipt is captured by the closure. If the callback never runs,
    /// an InvalidOperationException is thrown, which Result does not map.
    /// </summary>
    internal async Task<object> InvoiceSave(SalesContractInvoiceSave input, InvoiceEditorService invoices, CancellationToken ct)
    {
        if (input.Document is null) throw new ArgumentException("Fatura taslağı eksik.");
        var source = input.Source ?? throw new ArgumentException("Sözleşme kaynağı eksik.");
        if (source.Command != "invoice") throw new ArgumentException("Sözleşme faturalama komutu geçersiz.");
        var context = new SalesContractContext(source.Origin, source.Parent, source.Id, source.Lease);
        var scope = await Demand(context, ct, source.Scope, true); var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        InvoiceSaveReceipt? receipt = null;
        await Store(connection, scope, options).Invoice(source, async (tx, header, line, token) =>
        {
            receipt = await invoices.SaveSalesContract(input.Document, source, header, connection, tx, token);
            // Demand is repeated after the save with the callback's token. A failed check is
            // raised out of the callback after the invoice write has been issued.
            await Demand(context, token, source.Scope, true);
            return receipt.id;
        }, ct);
        return receipt ?? throw new InvalidOperationException("Fatura kayıt sonucu alınamadı.");
    }
    /// <summary>
    /// prepare builds the first draft, draft rebuilds it with panel options, and the plain invoice
    /// route saves it.
    /// </summary>
    private static void MapInvoicing(RouteGroupBuilder group)
    {
        group.MapPost("/invoice/prepare", static async (BrivoVel.Application.SalesContractCommand input, SalesContractService service, [FromServices] InvoiceEditorService invoices, CancellationToken ct) =>
            await Result(() => service.InvoiceDraft(input, invoices, ct)));
        group.MapPost("/invoice/draft", static async (SalesContractInvoiceDraft input, SalesContractService service, [FromServices] InvoiceEditorService invoices, CancellationToken ct) =>
            await Result(() => service.InvoiceDraftOptions(input, invoices, ct)));
        group.MapPost("/invoice", static async (SalesContractInvoiceSave input, SalesContractService service, [FromServices] InvoiceEditorService invoices, CancellationToken ct) =>
            await Result(() => service.InvoiceSave(input, invoices, ct)));
    }

    /// <summary>
    /// Requires both source and options plus the invoice command. The source is prepared again
    /// through the store instead of being reused from the client, and the options go to the draft
    /// as its last argument.
    /// </summary>
    internal async Task<object> InvoiceDraftOptions(SalesContractInvoiceDraft input, InvoiceEditorService invoices, CancellationToken ct)
    {
        if (input.Source is null || input.Options is null || input.Source.Command != "invoice") throw new ArgumentException("Faturalama paneli alanları eksik.");
        var source = input.Source;
        var scope = await Demand(new SalesContractContext(source.Origin, source.Parent, source.Id, source.Lease), ct, source.Scope, true);
        var options = await CompanyOptions(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var preparedSource = await Store(connection, scope, options).PrepareInvoice(source, ct);
        return await invoices.SalesContractDraft(preparedSource, source, ct, input.Options);
    }

    /// <summary>
    /// Opens or executes an account closing for a cash or bank voucher saved from the contract.
    /// Non-admin users whose DigerYetkiFiyatTutarsalAlanlarKapali flag is true are refused with
    /// 403.
    /// </summary>
    internal async Task<object> PostSaveClosing(SalesContractPostSave input, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        // && binds tighter than ||. Customer 5 with a closing for customer 7 is rejected, and
        // Customer 5 with no closing is accepted.
        if (input.Customer <= 0 || input.Closing is not null && input.Closing.CustomerId != input.Customer) throw new ArgumentException("Fişin kapatılacak cari hesabını seçin.");
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var actor = menu.AktifKullanici;
        // Single throws if the user row is missing. For non-admins, GizliBelgeKullanimi decides
        // canHidden.
        var auth = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", actor.Id))).Single();
        if (!actor.Admin && auth.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        var bank = new BankContext(menu.SirketNo, menu.AktifSirket.Id, actor.Id, actor.DisplayName, scope);
        var canHidden = actor.Admin || auth.GetValueOrDefault("GizliBelgeKullanimi") is true;
        // Only one write context is read, chosen by Kind. Any other kind leaves both null, and the
        // checks below then skip both closing-customer calls.
        var cashContext = input.Kind == "cash"
            ? await CashWriteContextReader.Read(system, bank.Company, bank.CompanyId, bank.UserId, bank.UserName, actor.Admin, scope, settings.CommandTimeoutSeconds, ct, false)
            : null;
        var bankContext = input.Kind == "bank"
            ? await BankVoucherContextReader.Read(system, bank, actor.Admin, false, settings.CommandTimeoutSeconds, ct)
            : null;
        // The delegate receives a connection and transaction from the closing store. It repeats
        // the meeting lease check and confirms the voucher belongs to this contract, getting back
        // its customers. It then requires the requested customer among them and lets the matching
        // cash or bank store check the closing customer.
        var store = new SpecialAccountClosingStore(connection, bank, canHidden, settings.CommandTimeoutSeconds, static () => { }, async (c, tx, token) =>
        {
            if (context.Origin == "meeting") Tickets.Demand(context.Lease, access.Scope, context.Parent, context.Id);
            var customers = await Store(c, scope, options).DemandPostSaveVoucher(context, input.Kind, input.Voucher, tx, token);
            if (!customers.Contains(input.Customer)) throw new ErpAccessDeniedException();
            if (cashContext is not null) await new CashDocumentStore(c, cashContext, settings.CommandTimeoutSeconds, static () => { }).DemandClosingCustomer(input.Voucher, input.Customer, tx, token);
            if (bankContext is not null) await new BankVoucherStore(c, bankContext, settings.CommandTimeoutSeconds, static () => { }).DemandClosingCustomer(input.Voucher, input.Customer, tx, token);
        });
        // With no closing, the editor is opened for the customer and marked recalculated.
        // Otherwise the closing is executed and its transaction is returned.
        return input.Closing is null ? (object)new { editor = await store.Open(input.Customer, ct), recalculated = true } : new { transaction = await store.Execute(input.Closing, ct) };
    }

    /// <summary>
    /// Posts a cash or bank voucher from the contract to accounting. Kind and voucher are checked
    /// after Demand, and the user also needs both Oku and Ekle on card 13-2-1. The posting origin
    /// carries the contract's card code and a callback that repeats the lease check and confirms
    /// the voucher belongs to this contract, using the connection and transaction it is given.
    /// </summary>
    internal async Task<object> PostSaveAccounting(SalesContractPostSave input, DocumentAccountingCodeService accounting, CancellationToken ct)
    {
        var context = new SalesContractContext(input.Origin, input.Parent, input.Id, input.Lease);
        var scope = await Demand(context, ct, input.Scope, true); var options = await CompanyOptions(ct);
        if (input.Kind is not ("cash" or "bank") || input.Voucher <= 0) throw new ArgumentException("Muhasebeleştirilecek sözleşme fişini seçin.");
        if (!await access.Allowed("13-2-1", "Oku", ct) || !await access.Allowed("13-2-1", "Ekle", ct))
            throw new BrivoVel.Application.CardRuleException("Muhasebeleştirme için Muhasebe Fişleri Oku ve Ekle yetkisi gerekir.", StatusCodes.Status403Forbidden);
        var origin = new DocumentPostingOrigin(context.Origin == "meeting" ? "26-1-2" : "14-5-4", async (connection, tx, voucher, token) =>
        {
            if (context.Origin == "meeting") Tickets.Demand(context.Lease, access.Scope, context.Parent, context.Id);
            await Store(connection, scope, options).DemandPostSaveVoucher(context, input.Kind, voucher, tx, token);
        });
        // Cash posts through PostCash with a CashPostingSave built from the posting scope and
        // version, or with null. Bank posts through PostDocument with the Bank kind and the
        // posting as sent.
        return input.Kind == "cash"
            ? await accounting.PostCash(input.Voucher, input.Posting is null ? null : new CashPostingSave(input.Posting.Scope, input.Posting.Version), ct, origin)
            : await accounting.PostDocument("Bank", input.Voucher, input.Posting, ct, origin);
    }
    /// <summary>
    /// Both post-save routes share the SalesContractPostSave body; the accounting route also takes
    /// the accounting service from DI.
    /// </summary>
    private static void MapPostSave(RouteGroupBuilder group)
    {
        group.MapPost("/post-save/closing", static async (SalesContractPostSave input, SalesContractService service, CancellationToken ct) =>
            await Result(() => service.PostSaveClosing(input, ct)));
        group.MapPost("/post-save/accounting", static async (SalesContractPostSave input, SalesContractService service,
            [FromServices] DocumentAccountingCodeService accounting, CancellationToken ct) => await Result(() => service.PostSaveAccounting(input, accounting, ct)));
    }

    /// <summary>
    /// Formats with the invariant culture so the decimal separator is a dot. For example, 1234.5m
    /// becomes "1234.5" instead of the comma form a Turkish culture produces.
    /// </summary>
    internal static string InvariantText(decimal number) => number.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A null origin falls back to list and a null parent to 0. The lease is the first
    /// X-Quantum-Contract-Lease header value, or null.
    /// </summary>
    internal static SalesContractContext BankRequestContext(HttpRequest request, int id, string origin, int? parent) =>
        new(origin ?? "list", parent ?? 0, id, request.Headers["X-Quantum-Contract-Lease"].FirstOrDefault());
    /// <summary>
    /// Uses the same mapping as BankRequestContext, for the cash receipt-number route.
    /// </summary>
    internal static SalesContractContext CashRequestContext(HttpRequest request, int id, string origin, int? parent) =>
        new(origin ?? "list", parent ?? 0, id, request.Headers["X-Quantum-Contract-Lease"].FirstOrDefault());
    /// <summary>
    /// Used where id is optional. A missing id becomes 0, so Demand skips the lease check and
    /// DemandRecord skips store.Open.
    /// </summary>
    internal static SalesContractContext RequestContext(HttpRequest request, int? id, string origin, int? parent) =>
        new(origin ?? "list", parent ?? 0, id ?? 0, request.Headers["X-Quantum-Contract-Lease"].FirstOrDefault());
}
