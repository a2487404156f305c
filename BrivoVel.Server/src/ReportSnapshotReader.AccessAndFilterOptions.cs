/*
 * Serves report print requests by routing each one, by its module and type numbers, to a
 * specialised print, validation or permission path, and returns the customer access that scopes
 * the report's rows. Demand first validates the filter and loads the session via db.YukleAsync,
 * then tries a fixed series of module-specific branches. Most branches resolve access through
 * identities.CustomersAsync with a program code. CodeScope turns a CustomerAccess into a
 * parameterised SQL condition. FilterOptions builds the choices for a report's filter screen,
 * running Demand first as a permission check and then listing cash cards within that scope, plus
 * project codes.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Throws InvalidOperationException when no fixed-asset service was supplied. Demand awaits
    /// this only to completion and ignores the returned snapshot, as it does for the other print
    /// helpers below.
    /// </summary>
    private Task<ReportDataSnapshot> FixedAssetPrint(ReportPrintFilter input, CancellationToken ct)
        => (fixedAssets ?? throw new InvalidOperationException(
            "Demirbaş servisi bulunamadı.")).CustodyPrint(input, catalog, ct);
    private Task<ReportDataSnapshot> PersonnelPrint(ReportPrintFilter input, CancellationToken ct)
        => (personnel ?? throw new InvalidOperationException(
            "Personel servisi bulunamadı.")).Print(input, ct);
    /// <summary>
    /// Type 2 selects the "sales" quote kind and every other type selects "purchases", so type 1
    /// prints as purchases.
    /// </summary>
    private Task<ReportDataSnapshot> QuotePrint(ReportPrintFilter input, CancellationToken ct)
        => (quotes ?? throw new InvalidOperationException(
            "Teklif servisi bulunamadı.")).Print(input.Type == 2 ? "sales" : "purchases",
            input.DocumentId, catalog, ct);
    /// <summary>
    /// Builds a new CooperativeService on each call; with no injected configuration it is given an
    /// empty one from a fresh ConfigurationBuilder.
    /// </summary>
    private Task<ReportDataSnapshot> CooperativePrint(ReportPrintFilter input, CancellationToken ct)
        => new CooperativeService(db, identities, settings,
            configuration ?? new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()
        ).Print(input, ct);
    /// <summary>
    /// Branch order matters: each early branch returns, so a request reaches the shared checks
    /// further down only if no earlier module/type test matched it.
    /// </summary>
    internal async Task<CustomerAccess> Demand(ReportPrintFilter input, CancellationToken ct)
    {
        // Module 29 types 101 and 102 are handed to the maintenance service before
        // ReportPrintRules.Validate and before the session load, so neither step runs for them.
        if (input.Module == 29
            && input.Type is 101 or 102)
            return await maintenance!.PrintAccess(input, ct);
        // Mode is taken here so its Program can serve as the fallback program code in several
        // branches further down.
        ReportPrintRules.Validate(input);
        var mode = ReportDataCatalog.Mode(input.Module, input.Type);
        // Branches below read db.AktifKullanici and db.SirketNo, so this load must stay ahead
        // of them.
        await db.YukleAsync(ct);
        // The weighbridge print and the other branches that return new(true, [], [], []) hand back
        // a fixed access value rather than one from identities.
        if (input.Module == 19 && input.Type == 7)
        {
            await WeighbridgePrint(input, ct);
            return new(true, [], [], []);
        }
        if (OperationalWorkOrderMode(input))
        {
            await OperationalWorkOrderPrint(input, ct);
            return await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct, "5-2-15");
        }
        // Only the access part of the first tuple item from the transfer print is returned.
        if (AccountingTransferPrint.IsMode(input.Module, input.Type))
            return (await TransferPrint(input, ct)).Item1.Access;
        // The restaurant snapshot is taken first, then access is read for "jobs" with the "Oku"
        // right.
        if (input.Module == 45)
        {
            await restaurant!.Snapshot(input, ct);
            return (await restaurant.Access("jobs", "Oku", ct)).Access;
        }
        if (input.Module == 3 && input.Type == 203)
            return await InvoiceReports().Access(InvoiceListingService.PrintFilter(input).Program, ct);
        if (input.Module == 26)
        {
            await SalesContractPrint(input, ct);
            return await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct, "14-5-4");
        }
        if (input.Module == 30) return await SlaughterReports().Access(input.Type, ct);
        // Module 1 without MaterialStock skips this and falls through to the general path, where
        // MaterialIds(input) runs.
        if (input.Module == 1 && input.MaterialStock != null)
            return await ClassicMaterialsAccess(input, ct);
        if (input.Module == 24 && input.Type == 7)
        {
            await FinancePrint(input, ct);
            return new(true, [], [], []);
        }
        // Access is resolved before the warehouse print so the same value can be passed into it
        // and then returned.
        if (WarehousePrintMode(input))
        {
            var warehouseAccess = await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct,
                mode.Program);
            await WarehousePrint(input, warehouseAccess, ct);
            return warehouseAccess;
        }
        if (input.Module == 10)
        {
            await FixedAssetPrint(input, ct);
            return new(true, [], [], []);
        }
        if (input.Module == 9 && input.Type is 6 or 13)
        {
            await WorkOrderPrint(input, ct);
            return await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct, "5-2-1");
        }
        if (input.Module == 9 && input.Type == 7)
        {
            await productions!.Print(input, ct);
            return await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct, "5-2-2");
        }
        // Catch-all for module 9, reached only because types 6, 13 and 7 were handled just above;
        // the program code depends on the recipe print kind.
        if (input.Module == 9)
        {
            await production!.Print(input, catalog, ct);
            return await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct,
                ProductionRecipeService.Program(ProductionRecipeService.PrintKind(input)));
        }
        if (input.Module == 39)
        {
            await CooperativePrint(input, ct);
            return new(true, [], [], []);
        }
        if (input.Module == 18)
        {
            await PersonnelPrint(input, ct);
            return new(true, [], [], []);
        }
        if (input.Module == 11 && input.Type == 7)
            return await Statements().Demand(input, ct);
        if (input.Module == 11 && input.Type == 10)
        {
            await BalancePlanReport(input, ct);
            return (await BalancePlanService().Access("Oku", ct)).Access;
        }
        // When balance.Hidden is 2, the flag returned for program "4-3-32" must be true or access
        // is denied; otherwise the values are returned whatever the flag.
        if (input.Module == 11 && input.Type == 12)
        {
            var balance = BalancePrintInput(input);
            var (values, balanceAccess) = await BalanceService().Access(ct, "4-3-32");
            if (balance.Hidden == 2 && !balanceAccess) throw new ErpAccessDeniedException(); // hidden flag
            return values;
        }
        if (BooksBankMode(input.Module, input.Type))
            return await BooksBankAccess(input, ct);
        if (input.Module == 46)
        {
            await RiskAnalysis().Report(input, ct);
            return await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct,
                RiskAnalysisService.PrintProgram(input));
        }
        if (CustomerGuideReportService.PrintMode(input.Module, input.Type) is not null)
        {
            await GuideReports().Read(CustomerGuideReportService.Filter(input), ct);
            return await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct,
                mode.Program);
        }
        if (input.Module == 2 && input.Type is 5 or 6 or 11)
        {
            var openAccounts =
                CustomerOpenAccountsRules.FromPrint(input);
            return await OpenAccounts().Access(openAccounts.Mode, ct);
        }
        // Module 4 types other than 2, 3 and 4 take a cash selection, so any nonzero DocumentId is
        // rejected here.
        if (input.Module == 4
            && input.Type is not 2 and not 3 and not 4
            && input.DocumentId != 0)
            throw new ArgumentException(
                "Kasa ekstresi/bakiye raporunda kasa seçimi kullanılır; fiş filtresi geçersiz.");
        // Program code precedence: retail label, then accounting program, then invoice, dispatch
        // or mode program. Example: module 3 type 1, no retail label, null accounting program:
        // ProfessionalPrintProgram(DocumentId) is used; if it returns null, the ternary that
        // follows yields mode.Program.
        var accountingProgram = await InvoiceAccountingProgram(input, ct);
        var access = await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct,
            input.RetailLabelProgram
            ?? accountingProgram
            ?? (input.Module == 3 && input.Type is 1 or 2
                ? await invoicePrint.ProfessionalPrintProgram(input.DocumentId, ct) : null)
            ?? (input.Module == 3 && input.Type is 3 or 4
                ? await DispatchPrintProgram(input, ct) : mode.Program));
        // A dispatch print needs exactly one positive DocumentId and no cash or material lists.
        if (input.Module == 3 && input.Type is 3 or 4)
        {
            if (input.DocumentId <= 0 || input.CashIds is { Length: > 0 }
                || input.MaterialIds is { Length: > 0 })
                throw new ArgumentException("Yazdırılacak tek bir irsaliye seçin.");
            await DispatchPrintAccess(input, ct);
        }
        if (input.Module == 4 && input.Type is 3 or 4)
            await CashReceipt(input, access, ct);
        // Module 4 also resolves access for "4-1-4", discarding the result. Unless the mode itself
        // is "4-2-2", the user also needs "Oku" permission on "4-2-2".
        if (input.Module == 4)
            await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct, "4-1-4");
        if (input.Module == 4 && mode.Program != "4-2-2" && !await identities.CustomerPermission(
                db.AktifKullanici, "Oku", ct, "4-2-2")) throw new ErpAccessDeniedException();
        // Every requested department must be in access.Departments unless access is unrestricted.
        // Example: requesting [3, 5] with access [3] is denied.
        if (input.Departments is { Length: > 0 } && !access.Unrestricted
            && input.Departments.Any(d => !access.Departments.Contains(d)))
            throw new ErpAccessDeniedException();
        if (input.Module == 2 && input.Type == 1)
            await (statements
                ?? throw new InvalidOperationException("Cari ekstre servisi bulunamadı.")
            ).DemandReport(input, ct);
        if (input.Module == 1) MaterialIds(input);
        if (input.Module == 8) ValidateCompanyCardFilter(input);
        // Quotes, orders, accounting slips and invoices each demand a single positive DocumentId
        // with no extra filters. Only quotes also reject PendingOnly, and invoices and accounting
        // slips additionally reject a nonzero CustomerId.
        if (input.Module == 14)
        {
            if (input.DocumentId <= 0 || input.CustomerId != 0
                || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 }
                || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 }
                || input.Visibility != "all" || input.PendingOnly)
                throw new ArgumentException("Teklif baskısında tek belge seçin; ek filtre kullanılamaz.");
            await QuotePrint(input, ct);
        }
        if (input.Module == 5)
        {
            if (input.DocumentId <= 0 || input.CustomerId != 0
                || input.CashIds is { Length: > 0 }
                || input.MaterialIds is { Length: > 0 }
                || input.ProjectIds is { Length: > 0 }
                || input.Departments is { Length: > 0 } || input.Visibility != "all")
                throw new ArgumentException("Sipariş baskısında tek belge seçin; ek filtre kullanılamaz.");
            await OrderPrintScope(input, ct);
        }
        if (input.Module == 11)
        {
            if (input.DocumentId <= 0 || input.CashIds is { Length: > 0 }
                || input.MaterialIds is { Length: > 0 } || input.CustomerId != 0
                || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 }
                || input.Visibility != "all")
                throw new ArgumentException("Muhasebe fişi baskısında tek fiş seçin; ek filtre ile kısmi mali fiş üretilemez.");
            // With no accounting program, the slip is opened via Open(id, true, false). Otherwise
            // its rows are printed under that program.
            if (accountingProgram == null) await Accounting().Open(input.DocumentId, true, false, ct);
            else await Accounting().PrintRows(input.DocumentId, ct, accountingProgram);
        }
        if (input.Module == 3 && input.Type is 1 or 2)
        {
            if (input.DocumentId <= 0 || input.CashIds is { Length: > 0 }
                || input.MaterialIds is { Length: > 0 } || input.CustomerId != 0
                || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 }
                || input.Visibility != "all")
                throw new ArgumentException("Fatura baskısında tek belge seçin; kısmi mali çıktı üretilemez.");
            await InvoicePrintAccess(input, ct);
        }
        // Lot and export prints receive the access resolved above. Bank voucher type 3 runs its
        // own voucher print.
        if (input.Module == 19) await LotPrint(input, access, ct);
        if (input.Module == 22) await ExportPrint(input, access, ct);
        if (input.Module == 7
            && input.Type == 3)
            await BankVouchers().VoucherPrint(input, ct);
        return access;
    }
    /// <summary>
    /// Throws when the bank voucher service is absent. RecordBankVoucherPrint relies on it in the
    /// same way.
    /// </summary>
    private BankService BankVouchers() => bankVouchers ?? throw new InvalidOperationException("Banka fişi servisi bulunamadı.");
    internal Task RecordBankVoucherPrint(ReportPrintFilter input, ReportDataSnapshot snapshot,
        CancellationToken ct) => BankVouchers().RecordVoucherPrint(input, snapshot, ct);
    private RiskAnalysisService RiskAnalysis() => riskAnalysis ?? throw new InvalidOperationException(
        "Risk analiz servisi bulunamadı.");
    internal static string CodeScope(Microsoft.Data.SqlClient.SqlCommand command,
        string field, CustomerAccess access, string prefix)
    {
        if (access.Unrestricted) return "1=1";
        if (access.Codes.Count > 500) throw new ErpAccessDeniedException();
        // Codes go in as command parameters named prefix plus index. The field name is placed into
        // the text as given.
        var names = access.Codes.Select((value, i) =>
        { var p = "@" + prefix + i; command.Parameters.AddWithValue(p, value); return p; }).ToArray();
        return $"({field} IS NULL OR {field}=N''" + (names.Length != 0
            ? $" OR {field} IN({string.Join(',', names)})" : "") + ")";
    }
    internal async Task<object> FilterOptions(int module, int type, CancellationToken ct)
    {
        if (BooksBankMode(module, type))
            return await BooksBankOptions(module, type, ct);
        // Module 8 discards the results of the Mode lookup and the "4-1-12" access call. Single()
        // needs exactly one user row. Hidden documents are allowed for admins or when
        // GizliBelgeKullanimi is boolean true.
        if (module == 8)
        {
            ReportDataCatalog.Mode(module, type);
            await db.YukleAsync(ct);
            await identities.CustomersAsync(db.AktifKullanici, db.SirketNo, ct, "4-1-12");
            using var system = db.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var user = await SqlRowReader.Read(system, null,
                "SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", db.AktifKullanici.Id));
            var manualCustomerCodes = await db.FiiliGercekBelgeYapisiAsync(ct);
            return new { manualCustomerCodes, hiddenDocuments = db.AktifKullanici.Admin
                || user.Single()["GizliBelgeKullanimi"] is true };
        }
        // A synthetic filter for this module and type, with today in both date positions and "all"
        // visibility, is run through Demand so options are offered only under the same permission
        // checks and access scope as printing.
        var controls = new ReportPrintFilter(module, type, 0, false, null, 1,
            DateOnly.FromDateTime(DateTime.Today), DateOnly.FromDateTime(DateTime.Today), null, 0, 0,
            "all", null, null, null, false, 0, 0, 0m, null, null, null, true, false, false, 0, false, 0);
        var access = await Demand(controls, ct);
        using var connection = db.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        if (module == 2)
            return new { manualCustomerCodes = await db.FiiliGercekBelgeYapisiAsync(ct) };
        // Modules 1, 3 and 11 get empty cash and project lists, with manualCustomerCodes false.
        if (module is 1 or 3
            or 11) return new { cash = Array.Empty<object>(), rows = Array.Empty<object>(), manualCustomerCodes = false };
        using var command = new Microsoft.Data.SqlClient.SqlCommand
        { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", db.SirketNo);
        // TOP(1001) fetches one row more than the limit, so the check after reading can tell that
        // more than 1,000 cash cards are in scope.
        command.CommandText =
            "SELECT TOP(1001) k.ID id,k.KasaKodu code,k.Adi name FROM dbo.KasaKartlari k WHERE k.SirketKodu=@company AND " +
            CodeScope(command, "k.YetkiKodu", access, "cash") +
            " ORDER BY k.KasaKodu,k.ID";
        var cash = new List<object>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                cash.Add(new { id = reader.GetInt32(0), code = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    name = reader.IsDBNull(2) ? "" : reader.GetString(2) });
        if (cash.Count > 1000) throw new CardRuleException(
            "Rapor filtresi 1.000 kasa sınırını aşıyor; önce kasa rehberinden bir kasa seçin.");
        // Project codes are filtered only by company, not by the access scope.
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company ORDER BY Kodu,Id",
            settings.CommandTimeoutSeconds, ct, ("@company", db.SirketNo));
        return new { cash, rows, manualCustomerCodes = await db.FiiliGercekBelgeYapisiAsync(ct) };
    }
}
