/*
 * Serves the bank screens of the ERP server: bank definition and account cards, bank vouchers,
 * bank service invoices, live bank integration, mapping definitions, tracking records, and rate
 * and amount calculations. Most public methods follow one path. They throw or return sample data
 * in demo mode, resolve the user and company through Access or a wrapper such as VoucherContext,
 * LiveAccess, MappingContext or TrackingContext, and check a program permission. They then open a
 * company or system SQL connection and pass the resolved context to a store or reader. The shared
 * form menu must be loaded by YukleAsync before its active user and company are read. Results are
 * anonymous objects whose decimals are written as invariant-culture strings.
 */
using BrivoVel.Application;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
namespace BrivoVel.Server;
/// <summary>
/// Holds no state of its own beyond the primary constructor parameters. Each call therefore reloads
/// the menu, re-checks permissions and opens its own connections, which it disposes before
/// returning.
/// </summary>
internal sealed class BankService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    IConfiguration config, BankSourceRules sourceRules) {
    /// <summary>
    /// Demo mode is on when the database settings are not configured, or when the configuration key
    /// Platform:ForceDemo reads true. A missing ForceDemo key reads as false, so a configured
    /// database alone turns demo mode off.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Builds the BankContext that the stores use to scope queries: company number, company id,
    /// user id, display name, and the customer access for the given program code. YukleAsync runs
    /// first so that AktifKullanici and SirketNo reflect the current session. A missing user or a
    /// company the user may not use both end in ErpAccessDeniedException before any access list is
    /// read.
    /// </summary>
    private async Task<BankContext> Access(string program, CancellationToken ct) {
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo, ct, program));
    }
    /// <summary>
    /// Asks the identity service whether the active user holds a named right (Oku, Ekle, Duzenle,
    /// Cikar) on a program code. Callers reach it after Access or a wrapper, so the menu is already
    /// loaded.
    /// </summary>
    private Task<bool> Permission(string field, string program, CancellationToken ct) =>
        identities.CustomerPermission(menu.AktifKullanici, field, ct, program);
    /// <summary>
    /// Maps a screen kind to its program code. For example, "accounts" gives "4-1-6", while any
    /// unknown kind throws ArgumentException before any data is touched.
    /// </summary>
    private static string Program(string kind) => kind switch {
        "definitions" => "4-1-5",
        "accounts" => "4-1-6",
        "vouchers" => "4-2-3",
        "movements" => "4-2-6",
        _ => throw new ArgumentException("Banka ekranı geçersiz.")
    };
    /// <summary>
    /// Program(kind) rejects unknown kinds, and the second check narrows the kind to the two card
    /// kinds. For example, "vouchers" passes Program but fails here with "Banka kart türü
    /// geçersiz."
    /// </summary>
    internal async Task<object> Cards(string kind, CancellationToken ct) {
        string program = Program(kind);
        if (kind is not ("definitions" or "accounts")) throw new ArgumentException("Banka kart türü geçersiz.");
        // Demo mode returns sample cards without touching the database or checking the user.
        if (Demo) return BankDemo.Cards(kind);
        var context = await Access(program, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        bool definition = kind == "definitions";
        var rows = await new BankReadStore(connection, context, settings.CommandTimeoutSeconds)
            .Cards(definition, ct);
        // The add and edit flags come from Ekle and Duzenle on the card's program. Remove is
        // always false, so the card list never offers deletion.
        return new { immutable = false, rows, access = new { add = await Permission("Ekle", program, ct),
            edit = await Permission("Duzenle", program, ct), remove = false }, accountTypes = BrivoVel.Application.BankRules.AccountTypes };
    }
    /// <summary>
    /// Fills the code picker for the account card. "accounting" reads from the company database and
    /// "authority" from the system database; both are limited to the caller's customer access.
    /// </summary>
    internal async Task<object> CardCodes(string kind, string? search, CancellationToken ct) {
        if (kind is not ("accounting" or "authority")) throw new ArgumentException("Kod rehberi geçersiz.");
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda banka kod rehberi kapalıdır.");
        var context = await Access("4-1-6", ct);
        // Either the add right or the edit right on 4-1-6 is enough, because the picker is used
        // both when creating and when editing an account card.
        if (!await Permission("Ekle", "4-1-6", ct) && !await Permission("Duzenle", "4-1-6", ct)) throw new ErpAccessDeniedException();
        using var connection = kind == "accounting" ? menu.SirketBaglantisiOlustur() : menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        return new { immutable = false, rows = await SqlCardCodeLookup.Read(connection, context.Company, context.Access,
            kind == "accounting", search, settings.CommandTimeoutSeconds, ct) };
    }
    /// <summary>
    /// Opens one card for editing or copying. The demo check runs before kind validation, so demo
    /// mode reports the closed feature even for an invalid kind.
    /// </summary>
    internal async Task<object> OpenCard(string kind, int id, CancellationToken ct, bool copy = false) {
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda banka kaydı kapalıdır.");
        string program = Program(kind);
        if (kind is not ("definitions" or "accounts")) throw new ArgumentException("Banka kart türü geçersiz.");
        var context = await Access(program, ct);
        // A new card (id 0) or a copy needs Ekle; editing an existing card needs Duzenle.
        if (!await Permission(id == 0 || copy ? "Ekle" : "Duzenle", program, ct)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var store = new BankCardStore(connection, context, settings.CommandTimeoutSeconds);
        var row = await store.Open(kind == "definitions", id, null, ct);
        var catalog = await new BankReadStore(connection, context, settings.CommandTimeoutSeconds).Catalog(ct);
        // When copying, the returned id is 0 and the version is computed from an empty dictionary,
        // so a later save is treated as a new record. The values still come from the loaded row.
        // Decimal values become invariant strings, so 1234.5m is sent as "1234.5" whatever the
        // server culture.
        return new { id = copy ? 0 : id, version = CashCardStore.Version(copy ? new Dictionary<string, object?>() : row),
            scope = $"{context.UserId}:{context.Company}:{context.CompanyId}",
            values = row.ToDictionary(p => p.Key, p => p.Value is decimal value ? value.ToString(System.Globalization.CultureInfo.InvariantCulture) : p.Value),
            catalog.Banks, catalog.Currencies, catalog.Departments, accountTypes = BrivoVel.Application.BankRules.AccountTypes };
    }
    /// <summary>
    /// Saves a card. The stored version and the scope from OpenCard travel back in BankCardSave,
    /// and VerifyCards is handed to the store as a callback.
    /// </summary>
    internal async Task<object> SaveCard(string kind, BankSaveRequest input, CancellationToken ct) {
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda banka kaydı kapalıdır.");
        string program = Program(kind);
        if (kind is not ("definitions" or "accounts")) throw new ArgumentException("Banka kart türü geçersiz.");
        var context = await Access(program, ct);
        // Id 0 requires Ekle, while any other id requires Duzenle on the card's program.
        if (!await Permission(input.Id == 0 ? "Ekle" : "Duzenle", program, ct)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return new { id = await new BankCardStore(connection, context, settings.CommandTimeoutSeconds).Save(kind == "definitions",
            new BankCardSave(input.Id, input.Version, input.Scope, input.Values), input.Department, ct, sourceRules.VerifyCards) };
    }
    /// <summary>
    /// Lists vouchers together with the voucher modes and the add, edit and remove rights on 4-2-3.
    /// In demo mode it returns sample vouchers.
    /// </summary>
    internal async Task<object> Vouchers(CancellationToken ct) {
        if (Demo) return BankDemo.Vouchers();
        var context = await Access("4-2-3", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var rows = await new BankReadStore(connection, context, settings.CommandTimeoutSeconds).Vouchers(ct);
        return new { immutable = false, rows, modes = BrivoVel.Application.BankVoucherRules.Modes, access = new { add = await Permission("Ekle", "4-2-3", ct),
        edit = await Permission("Duzenle", "4-2-3", ct), remove = await Permission("Cikar", "4-2-3", ct) } };
    }
    /// <summary>
    /// A negative account id is rejected, but 0 passes through to the store.
    /// </summary>
    internal async Task<object> Movements(int accountId, CancellationToken ct) {
        if (accountId < 0) throw new ArgumentException("Banka hesabı geçersiz.");
        if (Demo) return BankDemo.Movements(accountId);
        var context = await Access(Program("movements"), ct);
        // Three company display flags are read from the system database before the company
        // connection opens. The system connection is disposed at the end of the using block.
        bool hideCancelled; bool salesReturnsInPurchases; bool purchaseReturnsInSales;
        using (var system = menu.SistemBaglantisiOlustur()) {
            await system.OpenAsync(ct);
            var companyRows = await SqlRowReader.Read(system, null,
                "SELECT IptalHareketlerGorunmesin,SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM dbo.Sirketler " +
                "WHERE ID=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
                ("@id", context.CompanyId), ("@company", context.Company));
            // A company row that does not match both the id and the company code denies access
            // instead of falling back to defaults.
            var company = companyRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Each flag is true only when the column holds a boolean true; null or any non-boolean
            // value reads as false.
            hideCancelled = company.GetValueOrDefault("IptalHareketlerGorunmesin") is bool hide && hide;
            salesReturnsInPurchases = company.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is bool sales && sales;
            purchaseReturnsInSales = company.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun") is bool purchases && purchases;
        }
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // Only the cancelled-movement flag changes the query. The two return flags go back to the
        // client unchanged in display.
        var rows = await new BankReadStore(connection, context, settings.CommandTimeoutSeconds)
            .Movements(accountId, hideCancelled, ct);
        return new { immutable = false, rows, accountId, display = new { salesReturnsInPurchases, purchaseReturnsInSales },
            writableTypes = BrivoVel.Application.BankVoucherRules.Modes.Where(m => m.Writable).Select(m => m.Type),
            access = new { edit = await Permission("Duzenle", "4-2-3", ct) } };
    }
    /// <summary>
    /// Loads a single voucher. The header is read first so that the company, the department and the
    /// service-invoice types can be checked before the full voucher is read.
    /// </summary>
    internal async Task<object> Voucher(int id, CancellationToken ct) {
        if (Demo) return BankDemo.Voucher(id);
        var context = await Access("4-2-3", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The header query filters on both id and company code, so an id from another company
        // reads as missing and is denied.
        var header = (await SqlRowReader.Read(connection, null,
            "SELECT Turu,BolumKodu FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ??
            throw new ErpAccessDeniedException();
        // Users without unrestricted access must hold the voucher's department. A null department
        // becomes "" before the lookup.
        if (!context.Access.Unrestricted &&
            !context.Access.Departments.Contains(Convert.ToString(header["BolumKodu"]) ?? ""))
            throw new ErpAccessDeniedException();
        // Types 54 and 59 return only a marker with the invoice type, so the client can open the
        // invoice screen rather than the voucher form.
        if (Convert.ToInt32(header["Turu"]) is 54 or 59) return new { serviceInvoice = true, invoiceType = Convert.ToInt32(header["Turu"]) };
        return await new BankReadStore(connection, context, settings.CommandTimeoutSeconds).Voucher(id, ct);
    }
    /// <summary>
    /// Builds the print data for exactly one voucher. The filter must name module 7, type 3 and a
    /// positive document id, with no customer, cash, material, project or department filters,
    /// visibility "all", and no pending-only flag. Anything else throws, so a partial financial
    /// printout is never produced.
    /// </summary>
    internal async Task<ReportDataSnapshot> VoucherPrint(ReportPrintFilter input, CancellationToken ct) {
        if (input.Module != 7 || input.Type != 3 || input.DocumentId <= 0 || input.CustomerId != 0 ||
            input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } ||
            input.Departments is { Length: > 0 } || input.Visibility != "all" || input.PendingOnly) throw new ArgumentException("Banka fişi baskısında tek fiş seçin; kısmi mali çıktı üretilemez.");
        // Printing needs only the read right on 4-2-3.
        var context = await VoucherContext("Oku", ct);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var table = await new BankVoucherStore(connection, context, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers).PrintRows(input.DocumentId, ct);
        // The snapshot holds three tables: the company row, the voucher rows and the printing
        // user. Company and user come from the system database; the voucher rows come from the
        // company database.
        var company = await SqlReportTable.Read(system, null, "Sirket",
            "SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Ulke,PostaKodu,Tel,Tel2,Fax,Vdairesi,VNo,TckNo,MersisNo,TicaretSicilNo,YetkiliAdi,YetkiliSoyadi,Email,InternetAdresi,FirmaLogo FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", context.Bank.CompanyId));
        var user = await SqlReportTable.Read(system, null, "Kullanici",
            "SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", context.Bank.UserId));
        return new("NewDataSet", "BankaFisi", "XtraReportBosSerbestRapor", [company, table, user]);
    }
    /// <summary>
    /// Records that a print took place, passing the voucher table from the snapshot the caller
    /// received. Single throws unless exactly one table named BankaFisi is present.
    /// </summary>
    internal async Task RecordVoucherPrint(ReportPrintFilter input, ReportDataSnapshot expected, CancellationToken ct) {
        var context = await VoucherContext("Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await new BankVoucherStore(connection, context, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers)
            .RecordPrint(input.DocumentId, expected.Tables.Single(t => t.Name == "BankaFisi"), ct);
    }
    /// <summary>
    /// Builds the invoice policy for a service invoice type. Type 54 uses program 3-2-1 and any
    /// other type uses 2-2-1. DocumentType runs before any database work, and its result is not
    /// used here.
    /// </summary>
    private async Task<BankInvoicePolicy> InvoicePolicy(int type, CancellationToken ct) {
        BankServiceInvoiceRules.DocumentType(type);
        string program = type == 54 ? "3-2-1" : "2-2-1";
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var users = await SqlRowReader.Read(system, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali,FaturaIptalYetkisiVar FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici!.Id));
        // A non-admin whose user row sets DigerYetkiFiyatTutarsalAlanlarKapali is denied outright,
        // because invoice screens show amounts.
        if (!menu.AktifKullanici.Admin && users.Any(r => r.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)) throw new ErpAccessDeniedException();
        var companies = await SqlRowReader.Read(system, null,
            "SELECT AlislardaMasrafMerkeziZorunlu FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        // Single throws unless exactly one company row matches the active company id.
        var company = companies.Single();
        bool read = await Permission("Oku", program, ct);
        // The add, edit and remove flags each require the read right first. Without Oku, all three
        // are false even if the individual rights exist.
        bool add = read && await Permission("Ekle", program, ct);
        bool update = read && await Permission("Duzenle", program, ct);
        bool remove = read && await Permission("Cikar", program, ct);
        // The cost flag can be true only for type 54 with the company's
        // AlislardaMasrafMerkeziZorunlu set.
        bool cost = type == 54 && company.GetValueOrDefault("AlislardaMasrafMerkeziZorunlu") is true;
        bool people = read && await Permission("Duzenle", program, ct);
        // The last policy flag needs the read and edit rights, and also either admin status or
        // FaturaIptalYetkisiVar on the user row.
        return new(add, update, remove, cost, people && (menu.AktifKullanici.Admin ||
            users.Any(r => r.GetValueOrDefault("FaturaIptalYetkisiVar") is true)));
    }
    /// <summary>
    /// Resolves the invoice type that governs a request. For an existing id, the stored Turu
    /// replaces the type supplied by the caller, after the voucher's company and department are
    /// checked. For a new document (id 0), the supplied type is kept. The result then goes through
    /// DocumentType.
    /// </summary>
    private async Task<int> InvoiceType(int id, int type, BankVoucherContext ctx, CancellationToken ct) {
        if (id > 0) {
            using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
            var header = (await SqlRowReader.Read(connection, null,
                "SELECT Turu,BolumKodu FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",
                settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", ctx.Bank.Company))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            if (!ctx.Department(header["BolumKodu"])) throw new ErpAccessDeniedException();
            type = Convert.ToInt32(header["Turu"]);
        }
        BankServiceInvoiceRules.DocumentType(type);
        return type;
    }
    /// <summary>
    /// Decides whether a voucher needs an invoice policy. For an existing id the stored type is
    /// used, and a missing or duplicate row counts as type 0. Only type 10 yields a policy, built
    /// as for type 54; every other type yields null.
    /// </summary>
    private async Task<BankInvoicePolicy?> PaymentInvoicePolicy(int id, int type, CancellationToken ct) {
        if (id > 0) {
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var rows = await SqlRowReader.Read(c, null,
                "SELECT Turu FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",
                settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo));
            type = rows.Count == 1 ? Convert.ToInt32(rows[0]["Turu"]) : 0;
        }
        return type == 10 ? await InvoicePolicy(54, ct) : null;
    }
    /// <summary>
    /// Opening in inspect mode needs Oku, a new invoice Ekle and an existing one Duzenle on 4-2-3.
    /// The read right on the invoice program is then also required.
    /// </summary>
    internal async Task<object> OpenBankInvoice(int id, int type, bool inspect, CancellationToken ct) {
        var ctx = await VoucherContext(inspect ? "Oku" : id == 0 ? "Ekle" : "Duzenle", ct);
        type = await InvoiceType(id, type, ctx, ct);
        var policy = await InvoicePolicy(type, ct);
        string program = type == 54 ? "3-2-1" : "2-2-1";
        if (!await Permission("Oku", program, ct)) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new BankInvoiceStore(c, ctx, policy, settings.CommandTimeoutSeconds, sourceRules.VerifyInvoices).Open(id, type, ct, inspect);
    }
    /// <summary>
    /// Saving re-derives the type from the stored voucher. Editing voucher 12 stored as type 59
    /// with input.Type 54 therefore throws "Fatura türü değiştirilemez."
    /// </summary>
    internal async Task<object> SaveBankInvoice(BankServiceInvoiceInput input, CancellationToken ct) {
        var ctx = await VoucherContext(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        int type = await InvoiceType(input.Id, input.Type, ctx, ct);
        if (type != input.Type) throw new ArgumentException("Fatura türü değiştirilemez.");
        var policy = await InvoicePolicy(type, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var result = await new BankInvoiceStore(c, ctx, policy, settings.CommandTimeoutSeconds, sourceRules.VerifyInvoices)
            .Save(input, ct);
        return new { id = result.VoucherId, invoiceId = result.InvoiceId };
    }
    /// <summary>
    /// Passing type 0 makes InvoiceType take the stored type. A new id 0 would keep type 0 and go
    /// straight to DocumentType.
    /// </summary>
    internal async Task<object> BankInvoiceDeletePreview(int id, CancellationToken ct) {
        var ctx = await VoucherContext("Cikar", ct); int type = await InvoiceType(id, 0, ctx, ct);
        var policy = await InvoicePolicy(type, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new BankInvoiceStore(c, ctx, policy, settings.CommandTimeoutSeconds, sourceRules.VerifyInvoices).DeletePreview(id, ct);
    }
    /// <summary>
    /// Deletion repeats the preview's checks: Cikar on 4-2-3, the stored type and department, and
    /// the invoice policy, before the store deletes.
    /// </summary>
    internal async Task<object> DeleteBankInvoice(BankVoucherCommand input, CancellationToken ct) {
        var ctx = await VoucherContext("Cikar", ct); int type = await InvoiceType(input.Id, 0, ctx, ct);
        var policy = await InvoicePolicy(type, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await new BankInvoiceStore(c, ctx, policy, settings.CommandTimeoutSeconds, sourceRules.VerifyInvoices).Delete(input, ct);
        return new { deleted = true }; }
    /// <summary>
    /// Gathers everything the invoice form needs in one response. This covers banks, warehouses,
    /// projects, cost centers, salespeople, departments, currencies, document numbers and the
    /// requirement flags from the voucher context and the policy.
    /// </summary>
    internal async Task<object> BankInvoiceCatalog(int type, string? department, CancellationToken ct) {
        var ctx = await VoucherContext("Oku", ct); var policy = await InvoicePolicy(type, ct);
        if (!await Permission("Oku", type == 54 ? "3-2-1" : "2-2-1", ct)) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The local helper binds the company code and timeout, so each catalog query needs only
        // its SQL.
        Task<List<Dictionary<string, object>>> Read(SqlConnection connection, string sql) =>
            SqlRowReader.Read(connection, null, sql, settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company));
        var cat = await new BankReadStore(c, ctx.Bank, settings.CommandTimeoutSeconds).Catalog(ct);
        var banks = await Read(c, "SELECT ID id,HesapKodu code,HesapAdi name,DovizTuru currencyId,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY HesapKodu");
        var warehouses = await Read(c, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID");
        var projects = await Read(c, "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu");
        var centers = await Read(c, "SELECT Id id,Kodu code,Adi name FROM dbo.MasrafMerkezleri WHERE SirketKodu=@company ORDER BY Kodu");
        var people = await Read(c, "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu");
        // Without an explicit department, the first catalog department code is used, and "" if
        // there is none. The chosen department must still pass the context's department check.
        var departments = cat.Departments; string dept = department ?? Convert.ToString(departments.FirstOrDefault()?.GetValueOrDefault("code")) ?? "";
        if (!ctx.Department(dept)) throw new ErpAccessDeniedException();
        // Numbering is read for module 3 and the document type returned by DocumentType, in the
        // chosen department.
        var numbers = await ErpNumbering.Read(c, null, new(ctx.Bank.Company, ctx.Bank.UserId, dept, 3, BankServiceInvoiceRules.DocumentType(type)), ct, false);
        // Banks are filtered in memory by their authority code, and YetkiKodu is dropped from the
        // output. The salesperson flag also turns on for type 54 when the context requires
        // salespeople on purchases.
        return new { immutable = false, banks = banks.Where(r => ctx.Code(r["YetkiKodu"])).Select(r => new { id = r["id"], code = r["code"], name = r["name"], currencyId = r["currencyId"] }), departments,
        currencies = cat.Currencies, warehouses, projects, centers, people, numbers, number = dept, date = DateTime.Today.ToString("yyyy-MM-dd"),
        canHidden = ctx.CanHidden, hidden = ctx.HiddenDefault, triState = ctx.TriState, projectRequired = ctx.ProjectRequired,
            costCenterRequired = policy.CostCenterRequired, salespersonRequired = ctx.SalespersonRequired || (type == 54 && ctx.PurchaseSalespersonRequired), accountingPrompt = ctx.AccountingPrompt }; }
    /// <summary>
    /// Lists service items for an invoice. The policy is built only for its access checks and its
    /// result is discarded. Searches longer than 100 characters are rejected before any query runs.
    /// </summary>
    internal async Task<object> BankInvoiceServices(int type, string? search, CancellationToken ct) {
        BankServiceInvoiceRules.DocumentType(type); var ctx = await VoucherContext("Oku", ct); await InvoicePolicy(type, ct);
        if (!await Permission("Oku", type == 54 ? "3-2-1" : "2-2-1", ct)) throw new ErpAccessDeniedException();
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT MalzemeId serviceId,Kodu code,Adi name,Brm1 unit,Kdv,AlisKdv,YetkiKodu,BolumKodu FROM dbo.Malzemeler WHERE SirketKodu=@company AND Turu=4 AND ISNULL(Aktif,1)=1 AND (@search=N'' OR CHARINDEX(@search,ISNULL(Kodu,N'')+N' '+ISNULL(Adi,N''))>0) ORDER BY Kodu,MalzemeId", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company), ("@search", search ?? ""));
        // The SQL returns every match; authority and department filtering happens in memory, and
        // only then is the list capped at 101 rows. An empty BolumKodu is visible to every
        // department. The VAT rate comes from AlisKdv for type 54 and from Kdv otherwise.
        return new { services = rows.Where(r => ctx.Code(r["YetkiKodu"]) && (string.IsNullOrEmpty(Convert.ToString(r["BolumKodu"])) || ctx.Department(r["BolumKodu"]))).Take(101).Select(r => new { serviceId = r["serviceId"], code = r["code"], name = r["name"], unit = r["unit"], rate = Convert.ToDecimal(r[type == 54 ? "AlisKdv" : "Kdv"] ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) }) }; }
    /// <summary>
    /// Demo mode skips the context and policy reads, so the calculation runs without a database.
    /// Otherwise the same checks as the other invoice reads must pass first.
    /// </summary>
    internal async Task<object> CalculateBankInvoice(int type, BrivoVel.Application.BankServiceInvoiceLine[] lines, CancellationToken ct) {
        if (!Demo) { await VoucherContext("Oku", ct); await InvoicePolicy(type, ct); }
        var result = BankServiceInvoiceRules.Calculate(type, lines); return new { net = Dec(result.Net), vat = Dec(result.Vat), total = Dec(result.Total) }; }

    /// <summary>
    /// Reads the company's integration credentials from the system database and combines them with
    /// configuration. Provider and license key first try the company-specific key, for example
    /// BankIntegration:Companies:3:Provider. They then fall back to the global key, and the
    /// provider finally defaults to "erp-service".
    /// </summary>
    private async Task<BankLiveCredentials> LiveCredentials(BankContext context, CancellationToken ct) {
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var row = (await SqlRowReader.Read(system, null,
            "SELECT BankaEntegrasyonVsAppKey,BankaEntegrasyonVsSecret,BankaEntegrasyonEmail,BankaEntegrasyonSifre,BankaEntegrasyonApiKey,TicariUnvani,VNo,TckNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", context.CompanyId), ("@company", context.Company))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        // Missing or null columns become "", so every credential property is a non-null string.
        string Value(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        return new BankLiveCredentials {
            Provider = config[$"BankIntegration:Companies:{context.CompanyId}:Provider"] ?? config["BankIntegration:Provider"] ?? "erp-service",
            Key = Value("BankaEntegrasyonVsAppKey"), Secret = Value("BankaEntegrasyonVsSecret"),
            Email = Value("BankaEntegrasyonEmail"), Password = Value("BankaEntegrasyonSifre"),
            ApiKey = Value("BankaEntegrasyonApiKey"), CompanyName = Value("TicariUnvani"),
            TaxNo = string.IsNullOrWhiteSpace(Value("VNo")) ? Value("TckNo") : Value("VNo"),
            LicenseKey = config[$"BankIntegration:Companies:{context.CompanyId}:ErpLicenseKey"] ?? config["BankIntegration:ErpLicenseKey"] ?? "" };
    }
    /// <summary>
    /// Gate for every live integration call: not demo, access to 4-1-6, the edit right on 4-1-6,
    /// and then VerifyLive from the source rules.
    /// </summary>
    private async Task<BankContext> LiveAccess(CancellationToken ct) {
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda canlı banka bağlantısı kapalıdır.");
        var context = await Access("4-1-6", ct);
        if (!await Permission("Duzenle", "4-1-6", ct)) throw new ErpAccessDeniedException();
        sourceRules.VerifyLive();
        return context;
    }
    /// <summary>
    /// Compares local accounts with the balances reported by the bank service. The scope string
    /// ties the preview to user, company and company id, for example "5:01:3", and RefreshLive
    /// later compares it with the scope it receives.
    /// </summary>
    internal async Task<object> LivePreview(CancellationToken ct) {
        var context = await LiveAccess(ct); var credentials = await LiveCredentials(context, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var local = await new BankLiveStore(c, context, settings.CommandTimeoutSeconds).Accounts(null, ct);
        // Without any accessible active local account, the method throws before the remote service
        // is contacted.
        if (local.Count == 0) throw new BrivoVel.Application.CardRuleException("Erişebildiğiniz aktif banka hesabı bulunamadı.");
        // The authority URL comes from BankIntegration:AuthorityUrl, falling back to
        // Licensing:AuthorityUrl.
        var remote = await new BankLiveClient(BankLiveClient.Production).Accounts(credentials, config["BankIntegration:AuthorityUrl"] ?? config["Licensing:AuthorityUrl"], ct);
        var matches = BankLiveStore.Match(local, remote, credentials.Provider);
        return new { scope = $"{context.UserId}:{context.Company}:{context.CompanyId}", provider = credentials.Provider,
            queriedAt = DateTime.Now, rows = matches.Select(m => new { m.Account.Id, m.Account.Code, m.Account.Name, m.Account.Version,
                m.Account.Currency, stored = m.Account.Stored, storedDate = m.Account.StoredDate, balance = m.Balance, bankDate = m.BankDate, state = m.State }) };
    }
    /// <summary>
    /// Stores refreshed live balances. The request must carry the scope and the account versions
    /// from the preview, so changes made in between are detected.
    /// </summary>
    internal async Task<object> RefreshLive(BankLiveRefresh input, CancellationToken ct) {
        var context = await LiveAccess(ct);
        // A scope built for another user or company, or from before a company switch, no longer
        // matches and stops the refresh.
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}")
            throw new BrivoVel.Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.");
        var credentials = await LiveCredentials(context, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new BankLiveStore(c, context, settings.CommandTimeoutSeconds); var local = await store.Accounts(null, ct);
        // Versions must hold between 1 and 2000 entries, and each id and version pair must match a
        // current local account. If {7:3} is sent but account 7 is now at version 4, the refresh
        // throws and the list must be reopened.
        if (input.Versions is not { Count: > 0 and <= 2000 } || input.Versions.Any(p => !local.Any(r => r.Id == p.Key && r.Version == p.Value)))
            throw new BrivoVel.Application.CardRuleException("Hesap listesi değişti. Canlı sorguyu yeniden açın.");
        var remote = await new BankLiveClient(BankLiveClient.Production).Accounts(credentials, config["BankIntegration:AuthorityUrl"] ?? config["Licensing:AuthorityUrl"], ct);
        // The query time is fixed once and used both for the stored data and the response.
        // VerifyLive runs again after the remote call, and is also handed to the store for its own
        // use.
        var queried = DateTime.Now; sourceRules.VerifyLive();
        int count = await store.Refresh(input, local, remote, credentials.Provider, queried, ct, sourceRules.VerifyLive);
        return new { updated = count, queriedAt = queried };
    }
    /// <summary>
    /// Calls Access for the movements program after LiveAccess; it only acts as a check and its
    /// result is discarded. The account must be among the accounts the store returns, otherwise
    /// access is denied.
    /// </summary>
    internal async Task<object> LiveMovements(int accountId, CancellationToken ct) {
        var context = await LiveAccess(ct); await Access(Program("movements"), ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new BankLiveStore(c, context, settings.CommandTimeoutSeconds);
        var account = (await store.Accounts(null, ct)).SingleOrDefault(a => a.Id == accountId) ?? throw new ErpAccessDeniedException();
        return new { accountId, code = account.Code, name = account.Name, version = account.Version, currencyId = account.CurrencyId, scope = $"{context.UserId}:{context.Company}:{context.CompanyId}",
            canImport = await Permission("Ekle", "4-2-6", ct), canMatch = await Permission("Duzenle", "4-2-6", ct), canPost = await Permission("Ekle", "4-2-3", ct) && await Permission("Duzenle", "4-2-6", ct),
            rows = await store.StoredMovements(accountId, ct) };
    }
    /// <summary>
    /// Fetches movements for one account from the bank service and stages them locally. The scope
    /// and the account version are checked before the credentials are read or the service is
    /// called.
    /// </summary>
    internal async Task<object> FetchLiveMovements(BankLiveImport input, CancellationToken ct) {
        var context = await LiveAccess(ct); await Access(Program("movements"), ct);
        if (!await Permission("Ekle", "4-2-6", ct)) throw new ErpAccessDeniedException();
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}") throw new BrivoVel.Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new BankLiveStore(c, context, settings.CommandTimeoutSeconds);
        var account = (await store.Accounts(null, ct)).SingleOrDefault(a => a.Id == input.AccountId) ?? throw new ErpAccessDeniedException();
        // A version mismatch means the account changed since the list was shown, and the import
        // stops before any remote call.
        if (account.Version != input.Version) throw new BrivoVel.Application.CardRuleException("Banka hesabı değişti. Listeyi yenileyin.");
        var credentials = await LiveCredentials(context, ct);
        var rows = await new BankLiveClient(BankLiveClient.Production).Movements(credentials, config["BankIntegration:AuthorityUrl"] ?? config["Licensing:AuthorityUrl"],
            account.BankId, account.IntegrationId, ct);
        var result = await store.Stage(input, rows, ct, sourceRules.VerifyLive);
        // The store returns a pair: the import batch value and the imported value, passed to the
        // client as they are.
        return new { importBatch = result.Item1, imported = result.Item2 };
    }
    /// <summary>
    /// Shared gate for matching and posting: the live gate, access to the movements program, and
    /// Duzenle on 4-2-6.
    /// </summary>
    private async Task<BankContext> LiveMatchAccess(CancellationToken ct) {
        var context = await LiveAccess(ct); await Access(Program("movements"), ct);
        if (!await Permission("Duzenle", "4-2-6", ct)) throw new ErpAccessDeniedException();
        return context;
    }
    internal async Task<object> LiveMatchPreview(int id, CancellationToken ct) {
        var context = await LiveMatchAccess(ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new BankLiveStore(c, context, settings.CommandTimeoutSeconds).MatchPreview(id, ct);
    }
    /// <summary>
    /// Prepares a voucher from a live movement. It needs the matching gate and Ekle on 4-2-3. The
    /// company's VNo and TckNo go to the store as a two-item array, with null turned into "".
    /// </summary>
    internal async Task<object> PrepareLivePosting(int id, CancellationToken ct) {
        var bank = await LiveMatchAccess(ct); var ctx = await VoucherContext("Ekle", ct);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var company = (await SqlRowReader.Read(system, null, "SELECT VNo,TckNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", bank.CompanyId), ("@company", bank.Company))).Single();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new BankLiveStore(c, bank, settings.CommandTimeoutSeconds).Prepare(id, ctx.Bank.Access,
            [Convert.ToString(company["VNo"]) ?? "", Convert.ToString(company["TckNo"]) ?? ""], ct);
    }
    /// <summary>
    /// The same call both matches and undoes a match, chosen by undo. The response reports matched
    /// as the opposite of undo.
    /// </summary>
    internal async Task<object> LiveMatch(BankLiveMatchCommand input, bool undo, CancellationToken ct) {
        var context = await LiveMatchAccess(ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await new BankLiveStore(c, context, settings.CommandTimeoutSeconds).Match(input, undo, ct, sourceRules.VerifyLive);
        return new { matched = !undo };
    }
    /// <summary>
    /// Only a new, visible, single-line voucher of type 1, 2, 3 or 4 with status 0 may be created
    /// from a live movement, and the source movement id must be positive.
    /// </summary>
    internal async Task<object> PostLiveVoucher(BankLiveVoucherPost input, CancellationToken ct) {
        if (input.Source is null || input.Voucher is null || input.Source.MovementId <= 0 || input.Voucher.Id != 0 ||
            input.Voucher.Type is not (1 or 2 or 3 or 4) || input.Voucher.Lines?.Count != 1 ||
            input.Voucher.Status != 0 || input.Voucher.Hidden == true)
            throw new ArgumentException("Canlı kayıttan tek satırlı, geçerli ve gizli olmayan yeni havale/EFT fişi oluşturulabilir.");
        var bank = await LiveMatchAccess(ct); var ctx = await VoucherContext("Ekle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new BankLiveStore(c, bank, settings.CommandTimeoutSeconds);
        // Verification runs both the voucher and the live source rules. The callback runs inside
        // the save with its transaction, after the voucher has its id.
        int id = await new BankVoucherStore(c, ctx, settings.CommandTimeoutSeconds, () => { sourceRules.VerifyVouchers(); sourceRules.VerifyLive(); })
            .Save(input.Voucher, ct, async (tx, id, token) => {
                // The same @id fills both BankaFisId and HareketBelgeId, so the query looks for
                // the movement this voucher itself wrote under module 7.
                var rows = await SqlRowReader.Read(c, tx, "SELECT ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@id AND HareketModul=7 AND HareketBelgeId=@id",
                    settings.CommandTimeoutSeconds, token, ("@company", bank.Company), ("@id", id));
                // Exactly one such movement must exist before it is linked to the live source;
                // zero or several throws inside the save.
                if (rows.Count != 1) throw new BrivoVel.Application.CardRuleException(
                    "Oluşturulan fişin tek banka hareketi doğrulanamadı.");
                await store.LinkCreated(tx, input.Source, Convert.ToInt32(rows[0]["ID"]), token);
            });
        return new { id };
    }
    /// <summary>
    /// Only a new, visible service invoice of type 54 or 59 may be created from a live movement.
    /// The policy is built from the invoice's own type.
    /// </summary>
    internal async Task<object> PostLiveInvoice(BankLiveInvoicePost input, CancellationToken ct) {
        if (input.Source is null || input.Invoice is null || input.Source.MovementId <= 0 || input.Invoice.Id != 0 ||
            input.Invoice.Type is not (54 or 59) || input.Invoice.Hidden == true)
            throw new ArgumentException("Canlı kayıttan gizli olmayan yeni banka hizmet faturası oluşturulabilir.");
        var bank = await LiveMatchAccess(ct); var ctx = await VoucherContext("Ekle", ct);
        var policy = await InvoicePolicy(input.Invoice.Type, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new BankLiveStore(c, bank, settings.CommandTimeoutSeconds);
        var result = await new BankInvoiceStore(c, ctx, policy, settings.CommandTimeoutSeconds,
            () => { sourceRules.VerifyInvoices(); sourceRules.VerifyLive(); }).Save(input.Invoice, ct,
            async (tx, item, token) => await store.LinkCreated(tx, input.Source, item.MovementId, token));
        return new { id = result.VoucherId, invoiceId = result.InvoiceId }; }

    /// <summary>
    /// Gate for mapping definitions under program 4-1-16. For "Oku", passing Access is enough and
    /// no separate right is checked.
    /// </summary>
    private async Task<BankContext> MappingContext(string permission, CancellationToken ct) {
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda eşleştirme tanımı kayıtları kullanılamaz.");
        var context = await Access("4-1-16", ct);
        if (permission != "Oku" && !await Permission(permission, "4-1-16", ct)) throw new ErpAccessDeniedException();
        return context; }
    internal async Task<object> MappingList(CancellationToken ct) {
        // Demo mode returns an empty, read-only list instead of throwing, because MappingContext
        // would throw in demo mode.
        if (Demo) return new { immutable = true, rows = Array.Empty<object>(), access = new { add = false, edit = false, remove = false } };
        var ctx = await MappingContext("Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var rows = await new BankMappingStore(connection, ctx, settings.CommandTimeoutSeconds).List(ct);
        return new { immutable = false, rows, access = new { add = await Permission("Ekle", "4-1-16", ct),
            edit = await Permission("Duzenle", "4-1-16", ct), remove = await Permission("Cikar", "4-1-16", ct) } };
    }
    internal async Task<object> MappingOpen(int id, CancellationToken ct) {
        // A new mapping (id 0) needs Ekle; an existing one is opened with the read level.
        var ctx = await MappingContext(id == 0 ? "Ekle" : "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await new BankMappingStore(connection, ctx, settings.CommandTimeoutSeconds).Open(id, ct);
    }
    internal async Task<object> MappingSave(BankMappingSave input, CancellationToken ct) {
        var ctx = await MappingContext(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return new { id = await new BankMappingStore(connection, ctx, settings.CommandTimeoutSeconds).Save(input, ct) };
    }
    internal async Task<object> MappingDelete(BankMappingCommand input, CancellationToken ct) {
        var ctx = await MappingContext("Cikar", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await new BankMappingStore(connection, ctx, settings.CommandTimeoutSeconds).Delete(input, ct);
        return new { deleted = true };
    }
    /// <summary>
    /// A null input opens the closing document for a customer, while a non-null input executes the
    /// closing. Executing also needs Ekle or Duzenle on 4-2-3.
    /// </summary>
    internal async Task<object> VoucherClosing(int voucher, int customer, SpecialAccountClosingCommand? input, CancellationToken ct) {
        var context = await VoucherContext("Oku", ct);
        if (input is not null && !await Permission("Ekle", "4-2-3", ct) && !await Permission("Duzenle", "4-2-3", ct)) throw new ErpAccessDeniedException();
        // Both the voucher id and the customer id must be positive; the context and rights are
        // checked first.
        if (voucher <= 0 || customer <= 0) throw new ArgumentException("Fiş ve cari hesabı seçin.");
        using (var system = menu.SistemBaglantisiOlustur()) {
            await system.OpenAsync(ct);
            var rows = await SqlRowReader.Read(system, null,
                "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", context.Bank.UserId));
            var user = rows.Single();
            // Non-admins whose user row sets DigerYetkiFiyatTutarsalAlanlarKapali are denied.
            // Single throws if the user row is missing or duplicated.
            if (!context.Admin && user.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)
                throw new ErpAccessDeniedException();
        }
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var vouchers = new BankVoucherStore(connection, context, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers,
            null, null);
        // The closing store receives a callback that asks the voucher store to demand this voucher
        // and customer pair inside the closing transaction.
        var store = new SpecialAccountClosingStore(connection, context.Bank, context.CanHidden,
            settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers, (c, tx, token) => vouchers.DemandClosingCustomer(voucher, customer, tx, token));
        return input is null
            ? new { document = await store.Open(customer, ct), send = true }
            : new { closed = await store.Execute(input, ct) };
    }
    /// <summary>
    /// Returns the bank context and three flags for tracking screens. Item2 reflects
    /// OnaylanmisKayitlariDegistirebilsin, Item3 the company's DbsTanimlanincaCaridenDussun, and
    /// Item4 GizliBelgeKullanimi. Admins get true for Item2 and Item4 whatever their user row says,
    /// while Item3 always comes from the company. The program code comes from the tracking mode for
    /// the kind.
    /// </summary>
    private async Task<(BankContext, bool, bool, bool)> TrackingContext(string kind, string permission, CancellationToken ct) {
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda banka takip verileri ve kayıt işlemleri kullanılamaz.");
        var mode = BrivoVel.Application.BankTracking.Mode(kind); var context = await Access(mode.Program, ct);
        if (permission != "Oku" && !await Permission(permission, mode.Program, ct)) throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var user = (await SqlRowReader.Read(system, null, "SELECT OnaylanmisKayitlariDegistirebilsin,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", context.UserId))).Single();
        var company = (await SqlRowReader.Read(system, null, "SELECT DbsTanimlanincaCaridenDussun FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", context.CompanyId))).Single();
        return (context, !menu.AktifKullanici!.Admin ? user["OnaylanmisKayitlariDegistirebilsin"] is true : true, company["DbsTanimlanincaCaridenDussun"] is true, !menu.AktifKullanici.Admin ? user["GizliBelgeKullanimi"] is true : true); }
    internal async Task<object> TrackingList(string kind, int parent, CancellationToken ct) {
        var mode = BrivoVel.Application.BankTracking.Mode(kind); var ctx = await TrackingContext(kind, "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new BankTrackingStore(c, ctx.Item1, settings.CommandTimeoutSeconds);
        var items = await store.List(kind, parent, ct);
        // A header number is read only for "dbs-records" lists with a positive parent.
        string? header = kind == "dbs-records" && parent > 0 ? await store.DbsDefinitionNumber(parent, ct) : null;
        return new { immutable = false, items = items.Select(BankTrackingStore.Exact), headerNumber = header, mode,
            access = new {
            add = await Permission("Ekle", mode.Program, ct), edit = kind != "dbs-records" && await Permission("Duzenle", mode.Program, ct),
            remove = await Permission("Cikar", mode.Program, ct),
            openVoucher = await Permission("Ekle", "4-2-3", ct) && await Permission("Duzenle", kind == "pos" ? "4-2-6" : mode.Program, ct) } }; }
    internal async Task<object> TrackingOpen(string kind, int id, bool copy, CancellationToken ct) {
        // A new record or a copy needs Ekle; opening an existing record needs only the read level.
        var ctx = await TrackingContext(kind, id == 0 || copy ? "Ekle" : "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new BankTrackingStore(c, ctx.Item1, settings.CommandTimeoutSeconds, false, false, ctx.Item4);
        var row = await store.Open(kind, id, ct, copy); var catalog = await store.Catalog(kind, ct);
        return new { row, catalog, mode = BrivoVel.Application.BankTracking.Mode(kind).Fields, access = new {
            addLoanVoucher = kind == "loans" && await Permission("Duzenle", "4-1-13", ct) && await Permission("Ekle", "4-2-3", ct),
            editLoanVoucher = kind == "loans" && await Permission("Duzenle", "4-2-3", ct) } }; }
    internal async Task<object> TrackingSave(string kind, BankTrackingSave input, CancellationToken ct) {
        var ctx = await TrackingContext(kind, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Saving hands all three flags to the store, whereas Delete passes only Item2 and Open
        // passes Item4.
        return new { id = await new BankTrackingStore(c, ctx.Item1, settings.CommandTimeoutSeconds, ctx.Item2, ctx.Item3, ctx.Item4).Save(kind, input, ct) };
    }
    internal async Task<object> TrackingDeletePreview(string kind, int id, CancellationToken ct) {
        var ctx = await TrackingContext(kind, "Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new BankTrackingStore(c, ctx.Item1, settings.CommandTimeoutSeconds).DeletePreview(kind, id, ct);
    }
    internal async Task<object> TrackingDelete(string kind, BankTrackingCommand input, CancellationToken ct) {
        var ctx = await TrackingContext(kind, "Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await new BankTrackingStore(c, ctx.Item1, settings.CommandTimeoutSeconds, ctx.Item2).Delete(kind, input, ct);
        return new { deleted = true };
    }
    /// <summary>
    /// POS movements need the tracking read level for "pos" and also access to 4-2-6.
    /// </summary>
    internal async Task<object> TrackingPosMovements(int id, CancellationToken ct) {
        var ctx = await TrackingContext("pos", "Oku", ct); await Access("4-2-6", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await new BankTrackingStore(c, ctx.Item1, settings.CommandTimeoutSeconds).PosMovements(id, ct);
        return new { rows = rows.Select(BankTrackingStore.Exact), access = new { openVoucher = await Permission("Ekle", "4-2-3", ct) && await Permission("Duzenle", "4-2-6", ct) } };
    }
    /// <summary>
    /// Only the loans read gate is checked; the schedule is computed in memory and nothing is
    /// stored.
    /// </summary>
    internal async Task<object> CalculateLoanSchedule(LoanScheduleRequest input, CancellationToken ct) {
        await TrackingContext("loans", "Oku", ct);
        return new { rows = BrivoVel.Application.LoanScheduleRules.Calculate(input.Date, input.Amount, input.Interest, input.Tax, input.Kkdf, input.Count).Select(p => new {
            p.Id, p.TaksitNo, p.Vade, TaksitTutari = p.TaksitTutari.ToString(System.Globalization.CultureInfo.InvariantCulture),
            AnaParaTutar = p.AnaParaTutar.ToString(System.Globalization.CultureInfo.InvariantCulture), FaizTutari = p.FaizTutari.ToString(System.Globalization.CultureInfo.InvariantCulture),
            VergiTutari = p.VergiTutari.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Aciklama }) };
    }
    /// <summary>
    /// Looks up the exchange rate for a voucher. Types 51 and 52 use the DBS rate; other types take
    /// a buying or selling rate as BuyingRate decides.
    /// </summary>
    internal async Task<object> VoucherRate(int type, int currency, DateTime date, CancellationToken ct) {
        bool dbs = type is 51 or 52, buying = !dbs && BrivoVel.Application.BankVoucherRules.BuyingRate(type);
        // The date must fall between 1753-01-01, the lower bound of SQL Server datetime, and the
        // end of year 9998, and the currency must be at least 1.
        if (currency < 1 || date < new DateTime(1753, 1, 1) || date.Year >= 9999) throw new ArgumentException("Döviz türü veya kur tarihi geçersiz.");
        ErpCurrencyRate rate;
        // In demo mode currency 1 gets rate 1 and every other currency gets 0. A request for
        // currency 2 therefore returns a null rate and the not-found message.
        if (Demo) rate = new(currency == 1 ? 1 : 0, null);
        else {
            var context = await Access("4-2-3", ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            rate = dbs ? await BankVoucherStore.DbsRate(c, null, context.Company, currency, date.Date, settings.CommandTimeoutSeconds, ct)
                : await ErpCurrencyRateReader.Read(c, null, context.Company, currency, date.Date, buying, 1, settings.CommandTimeoutSeconds, ct);
        }
        // A rate of 0 or less is returned as null with an error message chosen by whether the DBS
        // path was used. direction reports "Alış" only when the buying rate was requested.
        return new { rate = rate.Value > 0 ? rate.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : (string?)null,
            date = rate.Date,
            direction = buying ? "Alış" : "Satış",
            error = rate.Value > 0 ? null : dbs
                ? "DBS için satış kuru bulunamadı. Fiş tarihi ve önceki beş günün ERP döviz kurlarını kontrol edin."
                : "Seçilen tarih ve döviz için kur bulunamadı. Kuru girin veya başka bir döviz seçin." }; }
    /// <summary>
    /// Type 11 converts debit and credit through TransactionAmounts. Every other type converts
    /// between local and foreign amounts, the direction being chosen by FromForeign.
    /// </summary>
    internal async Task<object> CalculateVoucher(BankVoucherCalculation input, CancellationToken ct) {
        if (!Demo) await Access("4-2-3", ct);
        var result = input.Type == 11
            ? TransactionResult(input)
            : BrivoVel.Application.BankVoucherRules.ConvertAmounts(input.Amount, input.ForeignAmount, input.Rate, input.CounterRate, input.FromForeign);
        return new { amount = Dec(result.Item1), foreign = Dec(result.Item2), banking = Dec(result.Item3) };
    }
    /// <summary>
    /// Gate for voucher work. It requires not demo, access to 4-2-3 and the named right on it. The
    /// context reader also receives admin status and whether the user has both read and edit on
    /// 4-2-6.
    /// </summary>
    private async Task<BankVoucherContext> VoucherContext(string permission, CancellationToken ct) {
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda mali kayıt kapalıdır.");
        var bank = await Access("4-2-3", ct);
        if (!await Permission(permission, "4-2-3", ct)) throw new ErpAccessDeniedException();
        using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await BankVoucherContextReader.Read(connection, bank, menu.AktifKullanici!.Admin,
            await Permission("Oku", "4-2-6", ct) && await Permission("Duzenle", "4-2-6", ct),
            settings.CommandTimeoutSeconds, ct);
    }
    internal async Task<object> OpenVoucher(int id, int type, CancellationToken ct, bool inspect = false, bool copy = false) {
        // Inspect and copy together, or either of them without a positive id, is an invalid mode
        // and is rejected before any access check.
        if (inspect && copy || id <= 0 && (inspect || copy)) throw new ArgumentException("Fiş açılış modu geçersiz.");
        var ctx = await VoucherContext(inspect ? "Oku" : copy || id == 0 ? "Ekle" : "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Inspect and copy read through OpenDocument without an invoice policy. Only plain open
        // and new go through PaymentInvoicePolicy.
        if (inspect || copy) return await new BankVoucherStore(c, ctx, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers).OpenDocument(id, copy, ct);
        var policy = await PaymentInvoicePolicy(id, type, ct);
        return await new BankVoucherStore(c, ctx, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers,
            policy, sourceRules.VerifyInvoices).Open(id, type, ct);
    }
    /// <summary>
    /// Saves a voucher and reads its receipt in one serializable transaction. If anything throws
    /// before CommitAsync, the uncommitted transaction is rolled back when it is disposed.
    /// </summary>
    internal async Task<object> SaveVoucher(BankVoucherSave input, CancellationToken ct) {
        var ctx = await VoucherContext(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The policy is chosen from the stored type for an existing voucher, or from input.Type
        // for a new one.
        var policy = await PaymentInvoicePolicy(input.Id, input.Type, ct);
        int id = await new BankVoucherStore(c, ctx, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers, policy,
            sourceRules.VerifyInvoices).Save(input, ct, null, tx, false);
        // The receipt is read inside the same transaction, so it shows the saved voucher before
        // the commit.
        var receipt = await FinancialPostSaveReader.Bank(c, tx, ctx, id, settings.CommandTimeoutSeconds, ct);
        await tx.CommitAsync(ct);
        return new { id, receipt };
    }
    internal async Task<object> VoucherDeletePreview(int id, CancellationToken ct) {
        var ctx = await VoucherContext("Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Passing type 0 means only a stored type 10 voucher receives an invoice policy.
        var policy = await PaymentInvoicePolicy(id, 0, ct);
        return await new BankVoucherStore(c, ctx, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers, policy,
            sourceRules.VerifyInvoices).DeletePreview(id, ct);
    }
    internal async Task<object> DeleteVoucher(BankVoucherCommand input, CancellationToken ct) {
        var ctx = await VoucherContext("Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var policy = await PaymentInvoicePolicy(input.Id, 0, ct);
        await new BankVoucherStore(c, ctx, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers, policy,
            sourceRules.VerifyInvoices).Delete(input, ct);
        return new { deleted = true };
    }
    internal async Task<object> VoucherCatalog(CancellationToken ct) {
        var ctx = await VoucherContext("Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await BankVoucherCatalogReader.Read(c, ctx, settings.CommandTimeoutSeconds, ct);
    }
    /// <summary>
    /// Searches leaf accounts of the chart of accounts by code or name, capped at 101 rows in the
    /// SQL itself. The leaf condition is built by SqlCardCodeLookup.
    /// </summary>
    internal async Task<object> VoucherAccounting(string? search, CancellationToken ct) {
        var ctx = await VoucherContext("Oku", ct);
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null,
            "SELECT TOP(101) r.Id accountId,r.Kod code,r.Adi name FROM dbo.MuhasebeHesapPlani r WHERE r.SirketKodu=@company AND " + SqlCardCodeLookup.AccountingLeaf("r") +
            " AND (@search=N'' OR CHARINDEX(@search,r.Kod)>0 OR CHARINDEX(@search,r.Adi)>0) ORDER BY r.Kod,r.Id",
            settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company), ("@search", search ?? ""));
        return new { rows };
    }
    internal async Task<object> VoucherDbs(int type, string? search, CancellationToken ct) {
        // DBS record types are 51 and 52; the query receives type minus 50, so 51 searches stored
        // Turu 1.
        if (type is not (51 or 52)) throw new ArgumentException("DBS türü geçersiz."); var ctx = await VoucherContext("Oku", ct);
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT d.Id recordId,d.No code,d.BelgeNo,d.BolumKodu,d.DovizTutar,d.DovizTuru,d.DovizKuru,\r\n    b.ID bankId,b.YetkiKodu bankCode,c.CariId customerId,c.Adi name,c.YetkiKodu customerCode,c.Turu customerType\r\nFROM dbo.BankaDbsKayitlari d JOIN dbo.BankaDbsTanimlari t ON t.Id=d.TanimId AND t.SirketKodu=d.SirketKodu\r\nJOIN dbo.BankaHesaplari b ON b.ID=t.BankaHesapId AND b.SirketKodu=d.SirketKodu\r\nJOIN dbo.Cariler c ON c.CariId=d.CariId AND c.SirketKodu=d.SirketKodu\r\nWHERE d.SirketKodu=@company AND d.Turu=@type AND ISNULL(d.Kapandi,0)=0 AND ISNULL(b.Aktif,1)=1 AND ISNULL(c.Aktif,1)=1\r\nAND (@search=N'' OR CHARINDEX(@search,ISNULL(d.No,N'')+N' '+ISNULL(d.BelgeNo,N'')+N' '+ISNULL(c.Adi,N''))>0) ORDER BY d.No,d.Id", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company), ("@type", type - 50), ("@search", search ?? ""));
        // Rows are filtered in memory by department, bank authority code and customer authority
        // code. Customer types listed as hidden are removed unless access is unrestricted. Only
        // then is the list capped at 101. A row named "D-7" with id 42 is shown as "D-7 #42".
        return new { rows = rows.Where(r => ctx.Department(r["BolumKodu"]) && ctx.Code(r["bankCode"]) && ctx.Code(r["customerCode"]) &&
            (!ctx.Bank.Access.HiddenTypes.Contains(Convert.ToInt16(r["customerType"] ?? 0)) || ctx.Bank.Access.Unrestricted)).Take(101).Select(r => new
            { id = r["recordId"], name = Convert.ToString(r["code"]) + " #" + r["recordId"], header = r["name"],
                bankId = r["bankId"], customerId = r["customerId"], currencyId = r["DovizTuru"],
                amount = Convert.ToDecimal(r["DovizTutar"] ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) }) };
    }
    internal async Task<object> VoucherPos(string? search, CancellationToken ct) {
        // POS rows need the POS permission in the voucher context in addition to the read level on
        // 4-2-3.
        var ctx = await VoucherContext("Oku", ct); if (!ctx.PosPermission) throw new ErpAccessDeniedException();
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT h.ID movementId,h.No code,p.Adi name,h.BankaId bankId,h.Tutar,h.BolumKodu,p.YetkiKodu posCode,p.BolumKodu posDepartment,b.YetkiKodu bankCode\r\nFROM dbo.BankaHareketleri h JOIN dbo.VisaPoslar p ON p.PosId=h.VisaPosId AND p.SirketKodu=h.SirketKodu\r\nJOIN dbo.BankaHesaplari b ON b.ID=h.BankaId AND b.SirketKodu=h.SirketKodu\r\nWHERE h.SirketKodu=@company AND h.Turu=22 AND ISNULL(h.VisaPosCozuldu,0)=0 AND ISNULL(h.VisaPosVirmanFisId,0)=0 AND ISNULL(p.Aktif,1)=1\r\nAND (@search=N'' OR CHARINDEX(@search,ISNULL(h.No,N'')+N' '+ISNULL(p.Adi,N''))>0) ORDER BY h.Tarih,h.ID", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company), ("@search", search ?? ""));
        // Both the movement department and the POS department must pass, and so must the POS and
        // bank authority codes, before the 101-row cap.
        return new { rows = rows.Where(r => ctx.Department(r["BolumKodu"]) && ctx.Department(r["posDepartment"]) && ctx.Code(r["posCode"]) && ctx.Code(r["bankCode"])).Take(101).Select(r => new
            { id = r["movementId"], name = Convert.ToString(r["code"]) + " #" + r["movementId"], header = r["name"],
                bankId = r["bankId"], amount = Convert.ToDecimal(r["Tutar"] ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture) }) };
    }
    internal async Task<object> VoucherPaymentAccounts(int type, string? search, CancellationToken ct) {
        if (type is not (10 or 13)) throw new ArgumentException("Ödeme türü geçersiz."); var ctx = await VoucherContext("Oku", ct);
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Type 10 searches open loans, filtered by department. Type 13 searches credit cards,
        // filtered by authority code and without a currency column.
        string sql = type == 10
            ? "SELECT Id accountId,No code,Aciklama name,BolumKodu,BankaHesapId bankId,DovizTuru currencyId FROM dbo.Kredi WHERE SirketKodu=@company AND ISNULL(Kapandi,0)=0 AND (@search=N'' OR CHARINDEX(@search,ISNULL(No,N'')+N' '+ISNULL(Aciklama,N''))>0) ORDER BY No,Id"
            : "SELECT Id accountId,KartSon4No code,KartAdi name,YetkiKodu,BankaHesapId bankId FROM dbo.KrediKartlari WHERE SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,ISNULL(KartSon4No,N'')+N' '+ISNULL(KartAdi,N''))>0) ORDER BY KartSon4No,Id";
        var rows = await SqlRowReader.Read(c, null, sql, settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company), ("@search", search ?? ""));
        var banks = await SqlRowReader.Read(c, null, "SELECT ID,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@company", ctx.Bank.Company));
        // Each row also needs its bank account to exist in the company with an authority code the
        // user holds; otherwise the row is dropped.
        return new { rows = rows.Where(r => (type == 10 ? ctx.Department(r["BolumKodu"]) : ctx.Code(r["YetkiKodu"])) && banks.Any(b => object.Equals(b["ID"], r["bankId"]) && ctx.Code(b["YetkiKodu"]))).Take(101).Select(r => new
            { id = r["accountId"], name = Convert.ToString(r["code"]) + " #" + r["accountId"], header = r["name"],
                bankId = r["bankId"], currencyId = r.GetValueOrDefault("currencyId") }) };
    }
    internal async Task<object> VoucherCustomers(string? search, CancellationToken ct) {
        var ctx = await VoucherContext("Oku", ct);
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await CustomerLookupReader.Read(c, ctx.Bank.Company, ctx.Bank.Access, search ?? "",
            settings.CommandTimeoutSeconds, ct, false, true, false);
        return new { rows };
    }
    /// <summary>
    /// Reads the next document numbers for a voucher type in one department, using numbering module
    /// 7. Demand checks the type after the add right is confirmed.
    /// </summary>
    internal async Task<object> VoucherNumbers(int type, string department, CancellationToken ct) {
        var ctx = await VoucherContext("Ekle", ct); BrivoVel.Application.BankVoucherRules.Demand(type);
        if (!ctx.Department(department)) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { rows = await ErpNumbering.Read(c, null, new(ctx.Bank.Company, ctx.Bank.UserId, department, 7, type), ct, false) };
    }

    /// <summary>
    /// Builds a voucher context for a caller that already holds customer access. The loaded menu's
    /// company and user must equal the given ones, and demo mode is refused. The POS permission
    /// flag is passed as false.
    /// </summary>
    internal async Task<BankVoucherContext> ContractContext(CustomerAccess access, string company, int user, CancellationToken ct) {
        await menu.YukleAsync(ct);
        if (Demo || menu.SirketNo != company || menu.AktifKullanici?.Id != user) throw new ErpAccessDeniedException();
        var bank = new BankContext(company, menu.AktifSirket.Id, user, menu.AktifKullanici.DisplayName, access);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        return await BankVoucherContextReader.Read(system, bank, menu.AktifKullanici.Admin, false,
            settings.CommandTimeoutSeconds, ct);
    }
    /// <summary>
    /// Deletes a voucher inside the caller's connection and transaction, so it commits or rolls
    /// back with the caller's work. The voucher context's company and user must match the given
    /// ones.
    /// </summary>
    internal async Task DeleteContractPayment(Microsoft.Data.SqlClient.SqlConnection connection, Microsoft.Data.SqlClient.SqlTransaction tx,
        int id, string company, int user, CancellationToken ct) {
        var ctx = await VoucherContext("Cikar", ct);
        if (ctx.Bank.Company != company || ctx.Bank.UserId != user) throw new ErpAccessDeniedException();
        await new BankVoucherStore(connection, ctx, settings.CommandTimeoutSeconds, sourceRules.VerifyVouchers, null, null)
            .DeleteInTransaction(id, tx, ct);
    }
    /// <summary>
    /// Keeps the third and fourth values from TransactionAmounts as amount and foreign amount, and
    /// sets the banking amount to 0.
    /// </summary>
    private static (decimal, decimal, decimal) TransactionResult(BankVoucherCalculation input) {
        var amounts = BrivoVel.Application.BankVoucherRules.TransactionAmounts(input.Debit, input.Credit, input.Rate);
        return (amounts.Item3, amounts.Item4, 0m);
    }
    /// <summary>
    /// Invariant formatting keeps the decimal point, so 12.5m becomes "12.5" whatever the server
    /// culture.
    /// </summary>
    private static string Dec(decimal n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
