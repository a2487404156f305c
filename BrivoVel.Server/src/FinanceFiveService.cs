/*
 * Serves the finance HTTP endpoints under one route prefix: option lists for the entry and report
 * screens, single-company and bulk finance entry saving, a cross-company daily movement list,
 * currency rate lookup, finance status and collection performance reports, a calendar "other" list
 * and a print snapshot. Every public operation first calls Access, which checks the ERP user's
 * screen permission and authorized company and loads the user and company flags into a
 * FinanceAccess. Connect then opens a connection to that company's database, and work that must
 * stay consistent runs in a serializable transaction. Map wires the routes, and every handler runs
 * through Result, which turns known exceptions into 400, 403, 409 or 503 responses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>Beş finans ekranı: seçim, rapor, kur ve çoklu kayıt.</summary>
sealed class FinanceFiveService {
    /// <summary>
    /// Web defaults plus reading numbers from strings, so report filter bodies may send amounts or
    /// ids as JSON strings.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) {
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };
    FormMenu Menu;
    ErpIdentityService Identities;
    SqlCompanyCatalog Catalog;
    ErpDatabaseSettings Settings;
    Microsoft.Extensions.Configuration.IConfiguration Config;
    Microsoft.Extensions.Logging.ILogger<FinanceFiveService> Log;
    /// <summary>
    /// Prefix shared by every route in Map.
    /// </summary>
    const string Root = "/api/finance-five";
    public FinanceFiveService(FormMenu menu, ErpIdentityService identities, SqlCompanyCatalog catalog, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Logging.ILogger<FinanceFiveService> logger) {
        Menu = menu;
        Identities = identities;
        Catalog = catalog;
        Settings = settings;
        Config = configuration;
        Log = logger;
    }

    /// <summary>
    /// Builds the FinanceAccess for one screen code. Read permission ("Oku") is always required,
    /// and any other requested permission is checked on top of it. companyId 0 or below means the
    /// active company. The company must be among the user's authorized companies, and only screen
    /// "4-2-21" may target a company other than the active one.
    /// </summary>
    internal async Task<FinanceAccess> Access(string code, int companyId, System.Threading.CancellationToken ct, string permission = "Oku") {
        // Finance screens refuse to run when ERP settings are missing or the platform is forced
        // into demo mode, and the 409 status reaches the client through Result.
        if (!Settings.Configured || Config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Bu finans işlemi için ERP kullanıcı ve şirket bağlantısı gereklidir.", 409);
        await Menu.YukleAsync(ct);
        // Loading the menu first is what fills AktifKullanici, AktifSirket and BolumNo, which are
        // read below.
        var user = Menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Evaluates as "no read right, or (another right was asked for and is missing)", so a
        // read-only call makes one permission query.
        if (!await Identities.CustomerPermission(user, "Oku", ct, code) ||
            permission != "Oku" && !await Identities.CustomerPermission(user, permission, ct, code))
            throw new ErpAccessDeniedException();
        var companies = await Menu.YetkiliSirketlerAsync(ct);
        var company = companies.SingleOrDefault(c => c.Id == (companyId > 0 ? companyId : Menu.AktifSirket.Id))
            ?? throw new ErpAccessDeniedException();
        if (code != "4-2-21" && company.Id != Menu.AktifSirket.Id) throw new ErpAccessDeniedException();
        var scope = await Identities.CustomerScopeAsync(user, company.Code, ct);
        // User and company flags come from the system database, not the company database that
        // Connect opens later.
        using var system = Menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var users = await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,GizliBelgeOndeger,DigerYetkiFiyatTutarsalAlanlarKapali,OnaylanmisKayitlariDegistirebilsin,KasaTarihKilitYetkisiVar FROM dbo.Kullanicilar WHERE ID=@id", Settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // Single throws if the user id has no row or more than one, which Result does not catch.
        var userSettings = users.Single();
        // A non-admin user whose price and amount fields are closed cannot use any finance screen,
        // and a null or DBNull flag counts as false.
        if (!user.Admin && userSettings["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        var fin = await SqlRowReader.Read(system, null, """
        SELECT AlislardaProjeKoduZorunlu,BelgelerdePlasiyerSecimiZorunlu,AlisBelgelerindePlasiyerZorunlu,
            GizliBelgeYapisiFiiliGercekSeklindeOlsun,BankaFisiOzelTarihAktif,OtomatikBankaFisAciklamasiOlussun,BankaOzelHesapKapatmaAcilsin,
            MuhasebelestirmeAnlikYapilsin FROM dbo.Sirketler WHERE ID=@id
        """, Settings.CommandTimeoutSeconds, ct, ("@id", company.Id));
        var companyFlags = fin.Single();
        // A null BolumNo becomes an empty string in the context.
        return new(new(company.Code, user.Id, user.DisplayName, scope, company.Id, Menu.BolumNo ?? ""), company, companyFlags, userSettings, user.Admin);
    }

    /// <summary>
    /// Opens the company database and returns an open connection that the caller must dispose. The
    /// catalog's company code must match the authorized company code, or access is denied.
    /// </summary>
    async Task<SqlConnection> Connect(FinanceAccess a, System.Threading.CancellationToken ct) {
        var (connection, catalogCode) = await Catalog.ResolveAsync(a.Company.Id, ct);
        if (catalogCode != a.Company.Code) throw new ErpAccessDeniedException();
        var sql = new SqlConnection(connection);
        try { await sql.OpenAsync(ct); }
        catch { await sql.DisposeAsync(); throw; }
        return sql;
    }

    /// <summary>
    /// A null input lists entries. A non-null input is a change, which needs "Ekle" when Action is
    /// "add" and "Cikar" for any other action.
    /// </summary>
    internal async Task<object> Other(ErpCalendarOtherCommand? input, System.Threading.CancellationToken ct) {
        var access = await Access("4-2-14", 0, ct, input is null ? "Oku" : input.Action == "add" ? "Ekle" : "Cikar");
        using var dbOther = await Connect(access, ct);
        var other = new ErpCalendarStore(dbOther, Settings.CommandTimeoutSeconds, access.Context);
        if (input is not null) {
            // Rules are checked only after permission and connection succeed, and a rule failure
            // leaves the store untouched.
            ErpCalendarRules.Validate(input);
            return await other.Other(input, ct);
        }
        // The list response also tells the client which buttons to enable by asking for both
        // rights separately.
        return new {
            list = await other.OtherList(ct),
            canAdd = await Identities.CustomerPermission(Menu.AktifKullanici!, "Ekle", ct, "4-2-14"),
            canDelete = await Identities.CustomerPermission(Menu.AktifKullanici!, "Cikar", ct, "4-2-14")
        };
    }

    /// <summary>
    /// The "status" mode uses screen 4-3-11 and every other mode uses 4-3-41. Map only lets
    /// "status" and "performance" through.
    /// </summary>
    internal async Task<object> Report(string mode, JsonElement body, System.Threading.CancellationToken ct) {
        var access = await Access(mode == "status" ? "4-3-11" : "4-3-41", 0, ct);
        using var dbReport = await Connect(access, ct);
        var reports = new FinanceReportStore(dbReport, access.Context, Settings.CommandTimeoutSeconds, access.CanHidden);
        return mode == "status"
            ? await reports.Status(JsonSerializer.Deserialize<FinanceStatusFilter>(body, JsonOptions), ct)
            : await reports.Performance(JsonSerializer.Deserialize<CollectionPerformance.TahsilatKonsolFiltre>(body, JsonOptions) ?? throw new ArgumentException("Filtre gerekli."), ct);
    }

    /// <summary>
    /// Runs a handler and maps failures to HTTP results. Exceptions not listed here, including
    /// InvalidOperationException whose message lacks the two matched words, propagate out of the
    /// endpoint.
    /// </summary>
    async Task<IResult> Result(Func<Task<object>> run) {
        try { return Results.Ok(await run()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (InvalidOperationException ex) when (ex.Message.Contains("tarih") || ex.Message.Contains("24 ay")) {
            return Results.BadRequest(new { error = ex.Message });
        }
        catch (OverflowException) {
            // Checked arithmetic overflow in amounts is reported as bad input instead of a server
            // error.
            return Results.BadRequest(new { error = "Tutar veya hesaplama sayısal sınırı aşıyor." });
        }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Bu finans işlemi, şirket veya hesap için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) {
            // Logs only the SQL error number and the user and company ids, not the message, and
            // the client gets a fixed 503 text.
            Log.LogWarning("Web App | Finans beş ekran SQL {Number} | Kullanici {UserId} | Sirket {CompanyId}", ex.Number, Menu.AktifKullanici?.Id, Menu.AktifSirket?.Id);
            return Results.Problem(title: "Finans verisi okunamadı veya kayıt geri alındı. Kısmi sonuç kaydedilmedi.", statusCode: 503);
        }
    }

    /// <summary>
    /// Each lambda defers work into Result, so exceptions thrown while starting the handler are
    /// mapped too.
    /// </summary>
    internal static void Map(WebApplication app) {
        app.MapGet(Root + "/other", (FinanceFiveService s, System.Threading.CancellationToken ct) => s.Result(() => s.Other(null, ct)));
        app.MapPost(Root + "/other", (ErpCalendarOtherCommand r, FinanceFiveService s, System.Threading.CancellationToken ct) => s.Result(() => s.Other(r, ct)));
        app.MapGet(Root + "/history", (DateOnly date, bool bank, FinanceFiveService s, System.Threading.CancellationToken ct) => s.Result(() => s.History(date, bank, ct)));
        app.MapGet(Root + "/rate", (int companyId, int currency, DateTime date, FinanceFiveService s, System.Threading.CancellationToken ct) => s.Result(() => s.Rate(companyId, currency, date, ct)));
        // A missing companyId query value becomes 0, which Access reads as the active company.
        app.MapGet(Root + "/options", (string code, int? companyId, FinanceFiveService s, System.Threading.CancellationToken ct) => s.Result(() => s.Options(code, companyId ?? 0, ct)));
        app.MapPost(Root + "/report/{mode}", (string mode, JsonElement r, FinanceFiveService s, System.Threading.CancellationToken ct) => s.Result(() => {
            // This throw happens inside run(), so Result still turns it into a 400 response.
            if (mode is not ("status" or "performance")) throw new ArgumentException("Rapor modu aktarılmadı.");
            return s.Report(mode, r, ct);
        }));
        app.MapPost(Root + "/entries", (FinanceEntryRequest r, FinanceFiveService s, System.Threading.CancellationToken ct) => s.Result(() => s.Save(r, ct)));
    }

    /// <summary>
    /// Returns lookup lists and defaults for the entry and report screens. Bank and cash data are
    /// added only for the two entry screens, 4-2-20 and 4-2-21.
    /// </summary>
    internal async Task<object> Options(string code, int companyId, System.Threading.CancellationToken ct) {
        if (code is not ("4-2-20" or "4-2-21" or "4-3-11" or "4-3-41")) throw new ArgumentException("Finans ekranı aktarılmadı.");
        var a = await Access(code, companyId, ct);
        using var sql = await Connect(a, ct);
        // Every company read below shares one serializable transaction, so lists and computed bank
        // balances come from a consistent view.
        using var tx = sql.BeginTransaction(IsolationLevel.Serializable);
        var reads = new FinancialReportQuery(sql, tx, Settings.CommandTimeoutSeconds, a.Company.Code, a.Context.Access, ct, ("@canHidden", a.CanHidden));
        var currencies = await reads.Read("SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name FROM Dovizturleri ORDER BY DovizTuru");
        var salespeople = await reads.Read("SELECT PlasiyerId id,Kodu code,Adi name FROM Plasiyer WHERE ISNULL(Aktif,1)=1 ORDER BY Adi");
        var currentRateGroups = await reads.Read("SELECT GrupKodu id,Adi name FROM CariGruplari ORDER BY Adi");
        // Drops groups with blank ids and keeps the first row per trimmed id, ignoring case. For
        // example, "A1" and " a1 " collapse into the first one in name order.
        currentRateGroups = [.. currentRateGroups.Where(r => !string.IsNullOrWhiteSpace(Convert.ToString(r["id"]))).DistinctBy(r => Convert.ToString(r["id"])!.Trim(), StringComparer.CurrentCultureIgnoreCase)];
        // Today comes from the database server clock, not the web server's, so defaults match the
        // ERP's own date.
        var todayRows = await SqlRowReader.Read(sql, tx, "SELECT CONVERT(date,GETDATE()) Today", Settings.CommandTimeoutSeconds, ct);
        DateTime today = (DateTime)todayRows[0]["Today"];
        bool bank = code is "4-2-20" or "4-2-21";
        var data = new Dictionary<string, object?>();
        if (bank) {
            data["customers"] = await reads.Read("SELECT CariId id,Kodu code,Adi name,DovizTuru currency,PlasiyerId salespersonId FROM Cariler WHERE Aktif=1 ORDER BY Kodu");
            // Cash balances are summed in SQL as debit minus credit, and hidden vouchers are left
            // out unless the user may see them.
            data["cash"] = await reads.Read("SELECT ID id,KasaKodu code,Adi name,DovizTuru currency,COALESCE((SELECT SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) FROM KasaFisleri h WHERE h.KasaId=k.ID AND (@canHidden=1 OR ISNULL(h.GizliBelge,0)=0)),0) balance FROM KasaKartlari k WHERE Aktif=1 ORDER BY KasaKodu");
            data["banks"] = await reads.Read("SELECT ID id,HesapKodu code,HesapAdi name,DovizTuru currency FROM BankaHesaplari WHERE Aktif=1 ORDER BY HesapKodu");
            // All bank movements are read once and grouped in memory below, instead of one query
            // per account.
            var bankRows = await reads.Read("SELECT BankaId,Borc,Alacak,Komisyon,Turu,DovizKuru FROM BankaHareketleri WHERE (@canHidden=1 OR ISNULL(GizliBelge,0)=0)");
            foreach (var account in (List<Dictionary<string, object?>>)data["banks"]!) {
                decimal total = 0, currency = 0;
                // Equals compares the boxed values, so BankaId and the account id must come back
                // with the same CLR type to match.
                foreach (var h in bankRows.Where(r => Equals(r["BankaId"], account["id"]))) {
                    decimal Ax(string key) => Convert.ToDecimal(h[key] ?? 0);
                    // Debit and credit are passed both raw and clamped at zero. ApplyBalance
                    // accumulates into total and currency through ref, and only total becomes the
                    // account balance.
                    BankRules.ApplyBalance(Ax("Borc"), Ax("Alacak"), Ax("Komisyon"), Convert.ToInt32(h["Turu"] ?? 0), Math.Max(0, Ax("Borc")), Math.Max(0, Ax("Alacak")), Ax("DovizKuru"), ref total, ref currency);
                }
                account["balance"] = total;
            }
            data["projects"] = await reads.Read("SELECT Id id,Kodu code,Adi name FROM ProjeKodlari WHERE Durumu=0 ORDER BY Kodu");
        }
        // Commit here ends the consistent read. Departments and rates below are read outside that
        // transaction.
        await tx.CommitAsync(ct);
        using var systemSql = Menu.SistemBaglantisiOlustur();
        await systemSql.OpenAsync(ct);
        var departments = await SqlRowReader.Read(systemSql, null, "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", Settings.CommandTimeoutSeconds, ct, ("@company", a.Company.Code));
        // Users with restricted access only see the departments in their access list.
        if (!a.Context.Access.Unrestricted) departments.RemoveAll(r => !a.Context.Access.Departments.Contains(Convert.ToString(r["id"])!));
        var defaultRates = new Dictionary<string, string>();
        // Default rates for currency types 2 to 5 use today's date and are written with the
        // invariant culture so the client parses a dot decimal.
        foreach (int currency in new[]{ 2,3,4,5 })
            defaultRates[currency.ToString()] = (await ErpCurrencyRateReader.Read(sql, null, a.Company.Code, currency, today, true, 3, Settings.CommandTimeoutSeconds, ct)).Value.ToString(CultureInfo.InvariantCulture);
        string scope = a.Context.Scope;
        var company = a.Company;
        // Only the company-independent screen offers every authorized company, and the others
        // offer just the current one.
        var companies = code == "4-2-21" ? await Menu.YetkiliSirketlerAsync(ct) : new List<CompanyChoice>(new[]{ a.Company });
        var receiptDate = today;
        var receiptDefaults = FinanceReportStore.Exact(data);
        var options = CustomerCardFields.All.Single(f => f.Key == "KullanimTuru").Options;
        var canHidden = a.CanHidden;
        // A hidden default applies only when the user may create hidden documents and also has
        // GizliBelgeOndeger set.
        var hiddenValue = a.CanHidden && a.UserSettings["GizliBelgeOndeger"] is true;
        // Only the bank entry screens can allow adding, and only with the "Ekle" right.
        var canAdd = bank && await Identities.CustomerPermission(Menu.AktifKullanici!, "Ekle", ct, code);
        return new {
            scope, company, companies, date = receiptDate, defaults = receiptDefaults, currencies, salespeople, customerGroups = currentRateGroups, departments, rates = defaultRates,
            specialCodes = options, sectors = CustomerSectorOptions.All,
            modes = FinanceEntries.Modes, canHidden, canHiddenValue = hiddenValue, canAdd,
            projectRequired = a.Flag("AlislardaProjeKoduZorunlu"), salespersonRequired = a.Flag("BelgelerdePlasiyerSecimiZorunlu")
        };
    }

    /// <summary>
    /// Saves every line of a finance entry in one serializable transaction. Bulk requests use
    /// screen 4-2-20 and the active company, while others use 4-2-21 and may name an authorized
    /// company.
    /// </summary>
    internal async Task<object> Save(FinanceEntryRequest input, System.Threading.CancellationToken ct) {
        // Request shape is validated before any permission or database work.
        FinanceEntries.Validate(input);
        var access = await Access(input.Bulk ? "4-2-20" : "4-2-21", input.CompanyId, ct, "Ekle");
        var ctx = access.Context;
        // The client's scope must equal the server-side scope, hidden entries need the hidden
        // right, and restricted users may only post to their own departments.
        if (input.Scope != ctx.Scope || input.Hidden && !access.CanHidden || !ctx.Access.Unrestricted && !ctx.Access.Departments.Contains(input.Department))
            throw new ErpAccessDeniedException();
        if (access.Flag("AlislardaProjeKoduZorunlu") && input.ProjectId <= 0) throw new ArgumentException("Proje kodu seçilmesi gerekli.");
        // Salesperson is required only for bulk entries when the company flag is on.
        if (input.Bulk && access.Flag("BelgelerdePlasiyerSecimiZorunlu") && input.SalespersonId <= 0) throw new ArgumentException("Satış Tems(Plasiyer) seçimi zorunludur.");
        using var sql = await Connect(access, ct);
        using var tx = sql.BeginTransaction(IsolationLevel.Serializable);
        // Rechecks under HOLDLOCK that the department belongs to this company, so it cannot vanish
        // before commit.
        var department = await SqlRowReader.Read(sql, tx, "SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@dept AND SirketKodu=@company", Settings.CommandTimeoutSeconds, ct, ("@dept", input.Department), ("@company", ctx.Company));
        if (department.Count != 1) throw new ErpAccessDeniedException();
        // Both contexts are built once and reused for every line. The bulk salesperson rule is
        // passed twice, as the constructor requires.
        var cashContext = new CashWriteContext(
            ctx.Company, ctx.CompanyId, ctx.UserId, ctx.UserName,
            access.Admin,
            access.UserSettings["OnaylanmisKayitlariDegistirebilsin"] is true,
            access.UserSettings["KasaTarihKilitYetkisiVar"] is true,
            ctx.Access.Codes, ctx.Access.Departments,
            access.Flag("AlislardaProjeKoduZorunlu"), input.Bulk && access.Flag("BelgelerdePlasiyerSecimiZorunlu"),
            input.Bulk && access.Flag("BelgelerdePlasiyerSecimiZorunlu"), ctx.Access.HiddenTypes,
            access.Flag("MuhasebelestirmeAnlikYapilsin"));
        var bankContext = new BankVoucherContext(new(ctx.Company, ctx.CompanyId, ctx.UserId, ctx.UserName, ctx.Access),
            access.Admin, access.UserSettings["OnaylanmisKayitlariDegistirebilsin"] is true, access.CanHidden,
            false, access.Flag("GizliBelgeYapisiFiiliGercekSeklindeOlsun"), access.Flag("AlislardaProjeKoduZorunlu"),
            input.Bulk && access.Flag("BelgelerdePlasiyerSecimiZorunlu"), input.Bulk && access.Flag("BelgelerdePlasiyerSecimiZorunlu"),
            access.Flag("BankaFisiOzelTarihAktif"), access.Flag("OtomatikBankaFisAciklamasiOlussun"), false,
            access.Flag("MuhasebelestirmeAnlikYapilsin"), true);
        var results = new List<object>();
        // Lines are written in order. Any exception disposes the uncommitted transaction, so no
        // line of the request is kept.
        foreach (var line in input.Lines) {
            // "cheque" and "note" kinds in bulk requests go to the cheque receipt store and skip
            // the cash and bank path below.
            if (input.Bulk && line.Kind is "cheque" or "note") {
                var receipt = new ChequeReceiptStore(sql, new(bankContext.Bank, access.CanHidden, false, access.Flag("BelgelerdePlasiyerSecimiZorunlu"), access.Flag("AlisBelgelerindePlasiyerZorunlu"), access.Company.Name, input.Department, 2, false, false, null, null, true, false), Settings.CommandTimeoutSeconds, () => { });
                results.Add(await receipt.CreateFinanceEntry(input, line, tx, ct)); continue;
            }
            // Bulk lines pick their mode from the line kind: "cash-in" is 0, "cash-out" is 1 and
            // anything else is 5. Single entries use the request's mode for every line.
            var mode = input.Bulk ? FinanceEntries.Mode(line.Kind switch { "cash-in" => 0, "cash-out" => 1, _ => 5 }) : FinanceEntries.Mode(input.Mode);
            if (!input.Bulk) {
                var table = mode.Bank ? "BankaHesaplari" : "KasaKartlari";
                // For single entries, the account must exist in this company and is locked, and
                // the table name comes only from the two fixed names above.
                var account = (await SqlRowReader.Read(sql, tx, $"SELECT DovizTuru FROM dbo.[{table}] WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", Settings.CommandTimeoutSeconds, ct, ("@id", line.AccountId), ("@company", ctx.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
                // A null account currency counts as 1, and the line currency must equal it.
                if (Convert.ToInt32(account["DovizTuru"] ?? 1) != line.Currency) throw new ArgumentException("İşlem dövizi seçilen hesabın dövizi olmalıdır.");
            }
            var number = line.Number; ErpNumberOption? numberChoice = null;
            // A blank number takes the preview of the first standard template for this department
            // and voucher type. Bank vouchers pass series 7 and cash vouchers series 4, and a
            // missing template gives a 409 response.
            if (string.IsNullOrWhiteSpace(number)) {
                var templates = await ErpNumbering.Read(sql, tx, new(ctx.Company, ctx.UserId, input.Department, mode.Bank ? 7 : 4, mode.VoucherType), ct, true);
                numberChoice = templates.FirstOrDefault(n => n.Mode == "standard" && !string.IsNullOrWhiteSpace(n.Preview))
                    ?? throw new CardRuleException("İşlem türü için ERP numara şablonu tanımlayın veya fiş numarası girin.", 409);
                number = numberChoice.Preview;
            }
            // A line's own salesperson overrides the request-level one when it is above zero.
            int personnel = line.SalespersonId > 0 ? line.SalespersonId : input.SalespersonId;
            int id;
            if (!mode.Bank) {
                // Income modes post the amount as debit, and the others post it as credit. For
                // example, 100 as income gives Debit 100 and Credit 0.
                id = await new CashDocumentStore(sql, cashContext, Settings.CommandTimeoutSeconds, () => { }).CreateFinanceEntry(new CashDocumentSave { Scope = cashContext.Scope, CashId = line.AccountId, Type = mode.VoucherType, Date = line.Date, DueDate = line.Due, Department = input.Department, Number = number, NumberMode = numberChoice?.Mode ?? "manual", NumberTemplateId = numberChoice?.Id ?? 0, Amount = line.Amount, Debit = mode.Income ? line.Amount : 0, Credit = mode.Income ? 0 : line.Amount, Rate = line.Rate, CurrencyId = line.Currency,
                    CustomerId = mode.Customer ? line.CustomerId : 0, ProjectId = input.ProjectId, SalespersonId = personnel, Hidden = input.Hidden,
                    Description = mode.Name, ExtraDescription = line.Description, DocumentNumber = input.DocumentNumber, SpecialCode = input.SpecialCode }, tx, ct);
            } else {
                // The local amount is Amount times Rate, so 100 at rate 32.5 gives 3250. Debit and
                // credit follow the same income rule as cash.
                var entry = new BankVoucherLine(0, line.AccountId, mode.Customer ? line.CustomerId : 0, 0, line.Currency, line.Rate, line.Amount, line.Amount * line.Rate,
                    mode.Income ? line.Amount : 0, mode.Income ? 0 : line.Amount, 0, 0, 1, 0, input.ProjectId, personnel, line.Date, line.Description, "", "", 0, 0, 0, 0, 0, true, false, 0, 0, 0);
                // Bulk bank lines pass the line's due date as the last date argument, and single
                // entries pass the line date.
                id = await new BankVoucherStore(sql, bankContext, Settings.CommandTimeoutSeconds, () => { }).CreateFinanceEntry(new BankVoucherSave(0, mode.VoucherType, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("{}"))),
                    bankContext.Scope, input.Department, number, numberChoice?.Mode ?? "manual", numberChoice?.Id ?? 0, line.Date, 0, input.Hidden, personnel, mode.Name, "", input.DocumentNumber, new List<BankVoucherLine>{ entry }), input.SpecialCode, input.DocumentNumber, input.ProjectId, input.Bulk ? line.Due : line.Date, tx, ct);
            }
            results.Add(new { line.Kind, id, number });
        }
        // The business log row is written in the same transaction, so it commits or rolls back
        // together with the lines.
        await ErpBusinessLog.Write(sql, tx, Settings.CommandTimeoutSeconds, ctx.Company, ctx.UserId, ctx.UserName, 0, 0, 0, input.Bulk ? "Toplu Tahsilat Girişi" : "Şirket Bağımsız Gelir Gider Girişi", true, ct,
            false, null, ErpBusinessLog.Fields(("Satır", input.Lines.Count), ("Şirket", ctx.Company)), null);
        await tx.CommitAsync(ct);
        // Reports an automatic save only when instant posting is on and the entry is not hidden.
        // postingId joins user and company ids, such as "12:3".
        return new { lines = results, autoSaved = access.Flag("MuhasebelestirmeAnlikYapilsin") && !input.Hidden, postingId = $"{ctx.UserId}:{ctx.CompanyId}" };
    }

    /// <summary>
    /// Lists one day's cash or bank movements across every authorized company. The first Access
    /// call checks the right on the active company before the loop repeats it for each company.
    /// </summary>
    internal async Task<object> History(DateOnly date, bool bank, System.Threading.CancellationToken ct) {
        // Years outside SQL Server datetime's range are rejected before reaching the query.
        if (date.Year < 1753 || date.Year >= 9999) throw new ArgumentException("Liste tarihi geçersiz.");
        var access = await Access("4-2-21", 0, ct);
        var result = new List<Dictionary<string, object?>>();
        foreach (var company in await Menu.YetkiliSirketlerAsync(ct)) {
            // Access is rechecked per company, and each company gets its own connection and
            // transaction. A SQL error in any company fails the whole request.
            access = await Access("4-2-21", company.Id, ct);
            using var sql = await Connect(access, ct);
            using var tx = sql.BeginTransaction(IsolationLevel.Serializable);
            // The window is half-open, from midnight of the date up to but excluding midnight of
            // the next day.
            var reads = new FinancialReportQuery(sql, tx, Settings.CommandTimeoutSeconds, access.Company.Code, access.Context.Access, ct, ("@from", date.ToDateTime(TimeOnly.MinValue)), ("@until", date.AddDays(1).ToDateTime(TimeOnly.MinValue)));
            var text = bank
                ? "SELECT h.ID,h.Tarih,h.No,h.Turu,h.Aciklama,h.Borc,h.Alacak,h.DovizTutar,h.DovizKuru,h.GizliBelge,h.SirketKodu,k.HesapKodu HesapKodu,k.HesapAdi HesapAdi,c.Kodu CariKodu,c.Adi CariAdi,p.Kodu ProjeKodu,p.Adi ProjeAdi,d.MerkezBankasıKodu DovizCinsi FROM BankaHareketleri h LEFT JOIN BankaHesaplari k ON k.ID=h.BankaId LEFT JOIN Cariler c ON c.CariId=h.CariId LEFT JOIN ProjeKodlari p ON p.Id=h.ProjeId LEFT JOIN Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.Tarih>=@from AND h.Tarih<@until"
                : "SELECT h.ID,h.Tarih,h.No,h.Turu,h.Aciklama,h.EkAciklama,h.BelgeNo,h.Borc,h.Alacak,h.DovizToplami DovizTutar,h.DovizKuru,h.GizliBelge,h.SirketKodu,k.KasaKodu HesapKodu,k.Adi HesapAdi,c.Kodu CariKodu,c.Adi CariAdi,p.Kodu ProjeKodu,p.Adi ProjeAdi,d.MerkezBankasıKodu DovizCinsi FROM KasaFisleri h LEFT JOIN KasaKartlari k ON k.ID=h.KasaId LEFT JOIN Cariler c ON c.CariId=h.CariId LEFT JOIN ProjeKodlari p ON p.Id=h.ProjeId LEFT JOIN Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.Tarih>=@from AND h.Tarih<@until";
            // Hidden documents are filtered only for users without the hidden right, and the
            // filter is added before ORDER BY.
            var rows = await reads.Read(text + (access.CanHidden ? "" : " AND ISNULL(h.GizliBelge,0)=0") + " ORDER BY h.Tarih,h.ID");
            // Row ids are prefixed with the company id, for example "3:41", so rows from different
            // company databases do not collide.
            foreach (var r in rows) { r["SirketAdi"] = company.Name; r["TurAdi"] = bank ? BankRules.TypeName(Convert.ToInt32(r["Turu"] ?? 0)) : CashRules.TypeName(Convert.ToInt32(r["Turu"] ?? 0)); r["id"] = company.Id + ":" + r["ID"]; }
            result.AddRange(rows);
            await tx.CommitAsync(ct);
        }
        return new { rows = FinanceReportStore.Exact(result), date, bank };
    }

    internal async Task<object> Rate(int companyId, int currency, DateTime date, System.Threading.CancellationToken ct) {
        // Currency types start at 1, and the year bounds match History.
        if (currency < 1 || date.Year < 1753 || date.Year >= 9999) throw new ArgumentException("Kur tarihi veya döviz seçimi geçersiz.");
        var access = await Access("4-2-21", companyId, ct);
        using var sql = await Connect(access, ct);
        var rate = await ErpCurrencyRateReader.Read(sql, null, access.Company.Code, currency, date, false, 10, Settings.CommandTimeoutSeconds, ct);
        // Value is sent as an invariant-culture string so the client does not parse it by locale.
        return new { value = rate.Value.ToString(CultureInfo.InvariantCulture), date = rate.Date };
    }

    /// <summary>
    /// Builds the print data for the finance status report. Only the computed finance status filter
    /// is accepted, and document, customer, cash and department filters are refused.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, System.Threading.CancellationToken ct) {
        if (input.Module != 24 || input.Type != 7 || input.FinanceStatus is null || input.DocumentId != 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } || input.Departments is { Length: > 0 })
            throw new ArgumentException("Finans çıktısı için hesaplanan raporun kur seçeneklerini kullanın.");
        var access = await Access("4-3-11", 0, ct);
        using var sql = await Connect(access, ct);
        var data = await new FinanceReportStore(sql, access.Context, Settings.CommandTimeoutSeconds, access.CanHidden).ReadStatus(input.FinanceStatus, ct);
        // "Baslik" is a one-row header table holding company, user name and report date, and it is
        // the main table named in the snapshot.
        var tables = new List<ReportDataTable> {
            new("Baslik", new[]{
                new ReportDataColumn("SirketAdi", "string"), new ReportDataColumn("KullaniciAdi", "string"), new ReportDataColumn("Tarih", "dateTime")
            }, new[]{ new Dictionary<string, object?>{
                ["SirketAdi"] = access.Company.Name, ["KullaniciAdi"] = access.Context.UserName + " · Web App", ["Tarih"] = data.Today
            } })
        };
        foreach (var (name, values) in data.Tables) {
            // The column list depends on the table name: Kasalar, the two bank tables, or a
            // document-style layout for all others. "Kur" and "GuncelTryTutar" are always
            // appended.
            var fields = (name == "Kasalar"
                    ? new[] { "KasaKodu", "Adi", "Bakiye", "DovizCinsi", "DovizTuru" }
                    : name is "Bankalar" or "BankaBorclari"
                        ? new[] { "HesapKodu", "HesapAdi", "BakiyeTL", "Bakiye", "VadeliBakiye", "DovizCinsi", "DovizTuru", "TurAdi" }
                        : new[] { "No", "Vade", "BorcluAdi", "Tutar", "TRYTutar", "DovizTutari", "DovizCinsi", "DovizTuru" })
                .Concat(["Kur", "GuncelTryTutar"]).ToArray();
            var numeric = new HashSet<string>(["Bakiye", "BakiyeTL", "VadeliBakiye", "Tutar", "TRYTutar", "DovizTutari", "Kur", "GuncelTryTutar"]);
            // "Vade" is typed dateTime, "DovizTuru" int, the names in numeric decimal, and all
            // else string. Fields missing from a row become null.
            tables.Add(new(name, fields.Select(f => new ReportDataColumn(f, f == "Vade" ? "dateTime" : f == "DovizTuru" ? "int" : numeric.Contains(f) ? "decimal" : "string")).ToArray(),
                values.Select(r => fields.ToDictionary(f => f, f => r.GetValueOrDefault(f))).ToArray()));
        }
        // One row carries the USD, EUR, SAR and GBP rates taken from the filter.
        tables.Add(new("DovizKurlari", new[]{
            new ReportDataColumn("UsdKur","decimal"), new ReportDataColumn("EurKur","decimal"), new ReportDataColumn("SarKur","decimal"), new ReportDataColumn("GbpKur","decimal")
        }, new[]{ new Dictionary<string, object?>{ ["UsdKur"] = data.Filter.Usd, ["EurKur"] = data.Filter.Eur, ["SarKur"] = data.Filter.Sar, ["GbpKur"] = data.Filter.Gbp } }));
        // One row per total, with each group key turned into its display name through the
        // template's name table.
        tables.Add(new("Toplamlar", new[]{
            new ReportDataColumn("Grup","string"), new ReportDataColumn("Tutar","decimal"), new ReportDataColumn("SirketAdi","string"), new ReportDataColumn("Tarih","dateTime")
        }, data.Totals.Select(p => new Dictionary<string, object?>{
            ["Grup"] = FinanceStatusReportTemplate.Names[p.Key], ["Tutar"] = p.Value, ["SirketAdi"] = access.Company.Name, ["Tarih"] = data.Today
        }).ToArray()));
        // The snapshot names the report data, its main table and the layout to render.
        return new("FinansDurum", "Baslik", "XtraReportFinansDurumWeb", tables);
    }
}
