/*
 * Serves the HTTP API under /api/sectoral/station/shifts for station shift records and their
 * collections, credits, sales, import and undo. Each handler first builds an AccessProfile through
 * Access, which checks the company and the permissions for program "41-001". It then opens a
 * company connection and hands the work to a StationShiftStore built for the current user, company
 * and Scope. Most writes carry a client-side Scope that must equal the current one, and they pass
 * the store a callback that rebuilds the access profile and related settings and throws a 409
 * CardRuleException if any of them differ from the values captured at the start. Every mapped
 * route goes through Result, which serializes the returned object as JSON and turns known
 * exceptions into problem responses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Primitives;
using BrivoVel.Application;
using System.Text.Json;
namespace BrivoVel.Server;
internal sealed class StationShiftService {
    /// <summary>
    /// Source of the session values used throughout (AktifKullanici, AktifSirket, SirketNo,
    /// BolumNo) and of the two connection factories. These values are read again whenever they are
    /// used, which is what lets the verify callbacks detect a change since the request began.
    /// </summary>
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    /// <summary>
    /// Read only by Demo, for the Platform:ForceDemo switch.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    /// <summary>
    /// Serializes the parts of the receipt contexts that a save or delete depends on into one
    /// string. Two stamps are equal only when the department, the retail customer code and every
    /// listed cash and bank flag match, so a single string comparison detects a change in any of
    /// them.
    /// </summary>
    private static string ReceiptStamp(StationReceiptContexts r) =>
        System.Text.Json.JsonSerializer.Serialize(new {
            r.Department,
            r.RetailCustomerCode,
            cashCanHidden = r.Cash.CanHidden,
            cashAdmin = r.Cash.Admin,
            cashChangeApproved = r.Cash.ChangeApproved,
            bankChangeApproved = r.Bank.ChangeApproved,
            bankCanHidden = r.Bank.CanHidden,
            bankTriState = r.Bank.TriState
        });
    /// <summary>
    /// Builds the cash, bank voucher and customer voucher contexts on a system connection and adds
    /// the current department and the company's retail customer code. For a non-admin actor the
    /// current department code must appear in Departments for that actor, or
    /// ErpAccessDeniedException is thrown. This means every caller also enforces the department
    /// rule.
    /// </summary>
    private async System.Threading.Tasks.Task<StationReceiptContexts> ReceiptContexts(
        StationShiftService.AccessProfile access, System.Threading.CancellationToken ct
    ) {
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The cash context supplies the CanHidden, HiddenDefault and TriState values that the
        // customer voucher context below is built from.
        var cash = await CashWriteContextReader.Read(c, menu.SirketNo, menu.AktifSirket.Id,
            access.Actor.Id, access.Actor.DisplayName, access.Actor.Admin, access.Customers,
            settings.CommandTimeoutSeconds, ct: ct);
        var bank = new BankContext(menu.SirketNo, menu.AktifSirket.Id, access.Actor.Id,
            access.Actor.DisplayName, access.Customers);
        var voucher = await BankVoucherContextReader.Read(c, bank, access.Actor.Admin, false,
            settings.CommandTimeoutSeconds, ct);
        var pos = new CustomerVoucherContext(bank, cash.CanHidden, cash.HiddenDefault,
            cash.TriState, false, false, false, false, false, "", "", false, 0, "", "", 0.1m,
            false, false, false);
        // CompanySettings throws ErpAccessDeniedException when the company row is not found, so
        // that case also ends here as a 403.
        var retail = (await CompanySettings(ct))["retailCustomerCode"];
        // A null BolumNo becomes "", and that value is compared against department codes below.
        var department = menu.BolumNo ?? "";
        if (!access.Actor.Admin) {
            var departments = await Departments(access, ct);
            if (!departments.Any(r =>
                Convert.ToString(r["code"]) == department)) throw new ErpAccessDeniedException();
        }
        return new(cash, pos, voucher, department, Convert.ToString(retail) ?? "");
    }
    /// <summary>
    /// Returns the store's collection data for shift id together with the cash CanHidden flag and
    /// the actor's "Cikar" permission on three separate program codes, reported as cash, bank and
    /// customer. The receipt contexts are built first, so a non-admin outside the current
    /// department is rejected before any company data is read.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Collections(
        int id, bool expense, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        var receipts = await ReceiptContexts(access, ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var response = await Store(c, access).Collections(id, expense, ct);
        var canHidden = receipts.Cash.CanHidden;
        var cash = await identities.CustomerPermission(access.Actor, "Cikar", ct, "4-2-2");
        var bank = await identities.CustomerPermission(access.Actor, "Cikar", ct, "4-2-1");
        var customer = await identities.CustomerPermission(access.Actor, "Cikar", ct, "4-2-3");
        return new { response, canHidden,
            permissions = new { posting = true, cash, bank, customer } };
    }
    /// <summary>
    /// Account lookup for a collection row. The Detail result is discarded, but any exception
    /// Detail raises for this id stops the request before the lookup runs. A null search is passed
    /// as "".
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CollectionAccounts(
        int id, bool expense, string mode, string search, string code, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, access);
        await store.Detail(id, ct);
        var rows = await store.CollectionAccounts(expense, mode, search ?? "", code, null, ct);
        return new { rows };
    }
    /// <summary>
    /// The stamp is taken from contexts built at the start of the request. The callback given to
    /// the store rebuilds access and the receipt contexts with the store's token and compares both
    /// stamps with those originals. Any difference in permissions, customer scope, department or
    /// cash and bank flags raises a 409.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> SaveCollection(
        StationCollectionSave input, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        var receipts = await ReceiptContexts(access, ct);
        var stamp = ReceiptStamp(receipts);
        // Checked after the contexts are built, so an actor without access gets a 403 before a
        // stale form gets its 409.
        if (input.Scope != Scope) throw new CardRuleException(
            "Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).SaveCollection(input, receipts, async token => {
            var fresh = await Access("edit", token);
            if (input.Scope != Scope || Stamp(fresh) != Stamp(access) ||
                ReceiptStamp(await ReceiptContexts(fresh, token)) != stamp) throw new CardRuleException(
                    "Yetki, şirket, işlem bölümü veya bağlantı ayarları değişti. Ekranı yeniden açın.", 409);
        }, ct);
    }
    /// <summary>
    /// Serves both the delete preview (input null, reached from the GET route) and the real delete
    /// (input present). Scope and the receipt stamp are captured once here, and the local verify
    /// compares later state against them.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CollectionDeletion(
        int id, int rowId, bool expense, StationCollectionDelete input, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        var receipts = await ReceiptContexts(access, ct);
        var stamp = ReceiptStamp(receipts);
        var scope = Scope;
        // verify rechecks the captured scope, the input's scope (skipped when input is null), the
        // access stamp and the receipt stamp. When the store passes a non-empty program code, it
        // also requires "Cikar" permission on that program. An empty program skips only that last
        // check.
        async System.Threading.Tasks.Task verify(string program, System.Threading.CancellationToken token) {
            var fresh = await Access("edit", token);
            if (scope != Scope || (input != null && input.Scope != Scope) ||
                Stamp(fresh) != Stamp(access) ||
                ReceiptStamp(await ReceiptContexts(fresh, token)) != stamp)
                throw new CardRuleException("Yetki, şirket veya işlem ayarları değişti. Ekranı yeniden açın.", 409);
            if (program.Length > 0 &&
                !await identities.CustomerPermission(fresh.Actor, "Cikar", token, program))
                throw new ErpAccessDeniedException();
        }
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, access);
        return input == null
            ? await store.CollectionDeletePreview(id, rowId, expense, receipts, verify, ct)
            : await store.DeleteCollection(input, receipts, verify, ct);
    }
    /// <summary>
    /// Registers the collection routes. An absent expense query value counts as false because of
    /// the == true comparison. The preview route passes a null input, which selects the preview
    /// branch of CollectionDeletion.
    /// </summary>
    private static void MapCollections(RouteGroupBuilder group) {
        group.MapGet("/{id:int}/collections", (int id, bool? expense, StationShiftService s, System.Threading.CancellationToken ct) =>
            Result(() => s.Collections(id, expense == true, ct)));
        group.MapGet("/{id:int}/collections/accounts", (int id, bool? expense, string mode, string search, string code, StationShiftService s, System.Threading.CancellationToken ct) =>
            Result(() => s.CollectionAccounts(id, expense == true, mode, search, code, ct)));
        group.MapGet("/{id:int}/collections/{rowId:int}/delete-preview", (int id, int rowId, bool? expense, StationShiftService s, System.Threading.CancellationToken ct) =>
            Result(() => s.CollectionDeletion(id, rowId, expense == true, null, ct)));
        group.MapPost("/collections/delete", (StationCollectionDelete input, StationShiftService s, System.Threading.CancellationToken ct) =>
            Result(() => s.CollectionDeletion(input.Id, input.RowId, input.Expense, input, ct)));
        group.MapPost("/collections/save", (StationCollectionSave input, StationShiftService s, System.Threading.CancellationToken ct) =>
            Result(() => s.SaveCollection(input, ct)));
    }
    /// <summary>
    /// Lists credits for shift id. A missing filter defaults to "Tümü".
    /// </summary>
    internal async System.Threading.Tasks.Task<object> Credits(
        int id, string filter, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).Credits(id, filter ?? "Tümü", ct);
    }
    /// <summary>
    /// Material picker for credits. Detail runs first on the same connection, so a shift id it
    /// rejects ends the request before MaterialSelectionReader runs. The reader uses ActiveStock
    /// mode with the caller's paging and sort values.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CreditMaterials(
        int id, string search, int skip, string sort, bool descending, string filters, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, access).Detail(id, ct);
        return await MaterialSelectionReader.Read(c, menu.SirketNo, access.Customers,
            settings.CommandTimeoutSeconds, MaterialSelectionMode.ActiveStock, search, skip, ct,
            sort, descending, filters);
    }
    /// <summary>
    /// A null code runs a free-text card search; a non-null code uses the store's exact code lookup
    /// instead. Either result is returned as rows.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CreditCustomers(
        int id, string search, string code, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, access).Detail(id, ct);
        var rows = code == null
            ? await CustomerLookupReader.ReadCards(c, menu.SirketNo, access.Customers,
                search ?? "", settings.CommandTimeoutSeconds, ct)
            : await Store(c, access).CreditCustomerCode(code, ct);
        return new { rows };
    }
    internal async System.Threading.Tasks.Task<object> CreditPrice(
        int id, int material, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).CreditPrice(id, material, ct);
    }
    /// <summary>
    /// Performs only a calculation: after the Detail check for input.Id it passes the change,
    /// quantity, price and total to StationEntryAmounts with the Shell profile. Nothing here writes
    /// to the database.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CalculateCredit(
        StationCreditCalculation input, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, access).Detail(input.Id, ct);
        return StationEntryAmounts.Calculate(input.Change, input.Quantity, input.Price, input.Total,
            BrivoVel.Application.StationEntryProfile.Shell);
    }
    /// <summary>
    /// The department is captured once. verify requires that BolumNo still equals it, that Scope
    /// and the access stamp are unchanged, and, for non-admins, that the department is still among
    /// their Departments. verify is awaited once before the connection opens and is then handed to
    /// the store.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> SaveCredit(
        StationCreditSave input, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        var department = menu.BolumNo ?? "";
        async System.Threading.Tasks.Task verify(System.Threading.CancellationToken token) {
            var fresh = await Access("edit", token);
            if (input.Scope != Scope || Stamp(fresh) != Stamp(access) || department != (menu.BolumNo ?? ""))
                throw new CardRuleException("Yetki, şirket veya işlem bölümü değişti. Ekranı yeniden açın.", 409);
            if (!fresh.Actor.Admin) {
                var departments = await Departments(fresh, token);
                // A missing department here gives ErpAccessDeniedException (403), while a changed
                // one gives the 409 above.
                if (!departments.Any(d => Convert.ToString(d["code"]) == department)) throw new ErpAccessDeniedException();
            }
        }
        await verify(ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).SaveCredit(input, department, verify, ct);
    }
    /// <summary>
    /// With a null input, returns the store's preview and does no verification beyond the initial
    /// Access. With an input, deletes and passes a callback that rechecks the captured Scope, the
    /// input's Scope and the access stamp.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> CreditDeletion(
        int id, int creditId, StationCreditDelete input, System.Threading.CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        var scope = Scope;
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, access);
        return input == null
            ? await store.CreditDeletePreview(id, creditId, ct)
            : await store.DeleteCredit(input, async token => {
                var fresh = await Access("edit", token);
                if (scope != Scope || (input != null && input.Scope != Scope)
                    || Stamp(fresh) != Stamp(access)) throw new CardRuleException(
                        "Yetki veya şirket kapsamı değişti. Ekranı yeniden açın.", 409);
            }, ct);
    }
    /// <summary>
    /// Registers the credit routes. An absent skip becomes 0 and an absent descending becomes
    /// false. The preview route passes a null input, which selects the preview branch of
    /// CreditDeletion.
    /// </summary>
    private static void MapCredit(RouteGroupBuilder group) {
        group.MapGet("/{id:int}/credits", (int id, string filter, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Credits(id, filter, ct)));
        group.MapGet("/{id:int}/credits/materials", (int id, string search, int? skip, string sort, bool? descending, string filters, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.CreditMaterials(id, search, skip ?? 0, sort, descending == true, filters, ct)));
        group.MapGet("/{id:int}/credits/customers", (int id, string search, string code, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.CreditCustomers(id, search, code, ct)));
        group.MapGet("/{id:int}/credits/price", (int id, int material, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.CreditPrice(id, material, ct)));
        group.MapPost("/credits/calculate", (StationCreditCalculation input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.CalculateCredit(input, ct)));
        group.MapPost("/credits/save", (StationCreditSave input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.SaveCredit(input, ct)));
        group.MapGet("/{id:int}/credits/{creditId:int}/delete-preview", (int id, int creditId, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.CreditDeletion(id, creditId, null, ct)));
        group.MapPost("/credits/delete", (StationCreditDelete input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.CreditDeletion(input.Id, input.CreditId, input, ct)));
    }
    public StationShiftService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration) { this.menu = menu; this.identities = identities; this.settings = settings; this.configuration = configuration; }
    /// <summary>
    /// True when database settings are not configured or Platform:ForceDemo is set. In that case
    /// Access rejects every call, and List instead returns an empty read-only payload.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue("Platform:ForceDemo", false);
    /// <summary>
    /// Example: user id 12, company id 3 and SirketNo "01" give "12:3:01:station-shifts". Any
    /// change of user or company makes the client's stored value differ and triggers the 409
    /// checks.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:station-shifts";
    /// <summary>
    /// Rejects in demo mode, when the actor is unknown, when the actor may not use the company, and
    /// when the actor lacks read permission on "41-001". The action "add", "edit" or "delete"
    /// additionally requires the matching permission. A null action, or any other string, needs
    /// only read permission.
    /// </summary>
    private async Task<AccessProfile> Access(string action, CancellationToken ct) {
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var actor = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(actor, "Oku", ct, "41-001")) throw new ErpAccessDeniedException();
        var add = await identities.CustomerPermission(actor, "Ekle", ct, "41-001");
        var edit = await identities.CustomerPermission(actor, "Duzenle", ct, "41-001");
        var delete = await identities.CustomerPermission(actor, "Cikar", ct, "41-001");
        if ((action == "add" && !add) || (action == "edit" && !edit) || (action == "delete" && !delete))
            throw new ErpAccessDeniedException();
        // All three flags are stored even when only one was required. List and Editor report them,
        // and Stamp includes them, so losing any one of them mid-operation fails verification.
        return new(actor, await identities.CustomerScopeAsync(actor, menu.SirketNo, ct), add, edit, delete);
    }
    /// <summary>
    /// Serializes the profile for equality checks in the verify callbacks. Codes, departments and
    /// hidden types are sorted first, so the same set returned in a different order still yields
    /// the same stamp. Any change to the actor or the three flags does not.
    /// </summary>
    private static string Stamp(AccessProfile profile) => System.Text.Json.JsonSerializer.Serialize(new {
        profile.Actor,
        unrestricted = profile.Customers.Unrestricted,
        codes = profile.Customers.Codes.Order(StringComparer.Ordinal),
        departments = profile.Customers.Departments.Order(StringComparer.Ordinal),
        hiddenTypes = profile.Customers.HiddenTypes.Order(),
        profile.Add, profile.Edit, profile.Delete
    });
    /// <summary>
    /// Creates a store bound to one open company connection. It carries the company number, the
    /// actor, the current Scope and the customer scope.
    /// </summary>
    private StationShiftStore Store(SqlConnection c, AccessProfile a) =>
        new(c, new(menu.SirketNo, a.Actor.Id, a.Actor.DisplayName, Scope, a.Customers),
            settings.CommandTimeoutSeconds);
    /// <summary>
    /// Reads the company row for the active company id and SirketNo on a system connection. The
    /// coloredRows subquery is per user. No row gives ErpAccessDeniedException, and more than one
    /// row makes SingleOrDefault throw.
    /// </summary>
    private async Task<Dictionary<string, object>> CompanySettings(CancellationToken ct) {
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null,
            "SELECT IstasyonPerakendeCariKodu retailCustomerCode,IstasyonTasitTanimaCariKodu fleetCustomerCode,(SELECT RenkliSatirUygulansin FROM dbo.Kullanicilar WHERE ID=@user) coloredRows FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifSirket.Id), ("@company", menu.SirketNo), ("@user", menu.AktifKullanici.Id));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// In demo mode, returns an empty read-only list with every permission false. Otherwise only
    /// read permission is required, and the response carries the real add, edit, delete and admin
    /// flags for the client to use.
    /// </summary>
    internal async Task<object> List(bool hideClosed, CancellationToken ct) {
        if (Demo) return new {
            rows = Array.Empty<object>(),
            dataSource = "demo",
            readOnly = true,
            colorEnabled = true,
            permissions = new { add = false, edit = false, delete = false, posting = false, admin = false }
        };
        var access = await Access(null, ct);
        // This local hides the settings field for the rest of List.
        var settings = await CompanySettings(ct);
        var departments = await Departments(access, ct);
        // Builds a map from department code to name for the list. Grouping first keeps
        // ToDictionary from throwing when two departments share a code; the first row's name wins,
        // and that row is the lowest ID because of the ORDER BY in Departments.
        var departmentNames = departments.GroupBy(d => Convert.ToString(d["code"]) ?? string.Empty)
            .ToDictionary(g => g.Key, g => Convert.ToString(g.First()["name"]) ?? string.Empty);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, access).List(hideClosed, Convert.ToString(settings["retailCustomerCode"]), departmentNames, ct);
        return new {
            rows,
            dataSource = Scope,
            readOnly = false,
            colorEnabled = settings["coloredRows"] is not false,
            permissions = new { add = access.Add, edit = access.Edit, delete = access.Delete, posting = true, admin = access.Actor.Admin }
        };
    }
    /// <summary>
    /// Returns the company's departments visible to the actor. SqlAccessScope adds the
    /// customer-scope condition to the command. For non-admins the query is further limited to rows
    /// in KullaniciBolumYetki with YetkiVar=1. The ORDER BY gives a stable order, which Save relies
    /// on when it compares serialized lists.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> Departments(AccessProfile access, CancellationToken ct) {
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var q = new SqlCommand("", c) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.CommandText = "SELECT b.ID id,b.BolumKodu code,b.Adi name FROM dbo.Bolumler b WHERE b.SirketKodu=@company AND " + SqlAccessScope.Department(q, access.Customers, "b") +
            (access.Actor.Admin ? string.Empty : " AND EXISTS(SELECT 1 FROM dbo.KullaniciBolumYetki ky WHERE ky.BolumId=b.ID AND ky.KullaniciId=@user AND ky.YetkiVar=1)") + " ORDER BY b.BolumKodu,b.ID";
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        // Added in both cases, although the admin form of the query does not reference @user.
        q.Parameters.AddWithValue("@user", access.Actor.Id);
        return await SqlRowReader.Read(q, ct);
    }
    /// <summary>
    /// An id of 0 opens a new shift and requires add permission. A positive id loads the row
    /// through Detail and needs only read permission. A negative id becomes a 400 through Result.
    /// The response includes the Scope that the client must send back with its writes.
    /// </summary>
    internal async Task<object> Editor(int id, CancellationToken ct) {
        if (id < 0) throw new ArgumentException("Vardiya seçimi geçersiz.");
        var access = await Access(id == 0 ? "add" : null, ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, access);
        var scope = Scope;
        var row = id == 0 ? null : await store.Detail(id, ct);
        var departments = await Departments(access, ct);
        var warehouses = await store.Warehouses(ct);
        var personnel = await store.Personnel(ct);
        // businessWindowUntil is today's midnight plus one day minus 901 ms, which gives
        // 23:59:59.099 today.
        return new { scope, row, departments, warehouses, personnel, permissions = new { save = id == 0 ? access.Add : access.Edit }, serverTime = DateTime.Today, businessWindowUntil = DateTime.Today.AddDays(1).AddMilliseconds(-901) };
    }
    /// <summary>
    /// An id of 0 saves as add, anything else as edit. The department codes loaded now are passed
    /// to the store. The callback reloads the departments and compares both lists as JSON, so an
    /// added, removed or renamed department, or a change in the access stamp or Scope, raises a
    /// 409.
    /// </summary>
    internal async Task<object> Save(StationShiftSave input, CancellationToken ct) {
        var action = input.Id == 0 ? "add" : "edit";
        var access = await Access(action, ct);
        if (input.Scope != Scope) throw new CardRuleException(
            "Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var departments = await Departments(access, ct);
        return await Store(c, access).Save(input,
            departments.Select(d => Convert.ToString(d["code"]) ?? string.Empty).ToArray(),
            async token => {
                var fresh = await Access(action, token);
                if (input.Scope != Scope || Stamp(fresh) != Stamp(access) ||
                    System.Text.Json.JsonSerializer.Serialize(await Departments(fresh, token)) !=
                    System.Text.Json.JsonSerializer.Serialize(departments)) throw new CardRuleException(
                        "Yetki kapsamı veya bölüm seçimleri değişti. Formu yeniden açın.", 409);
            }, ct);
    }
    /// <summary>
    /// The action comes from the route: "delete" or "toggle-approval". The callback checks only
    /// Scope and the access stamp.
    /// </summary>
    internal async Task<object> Command(string action, StationShiftCommand input, CancellationToken ct) {
        var access = await Access(action, ct);
        if (input.Scope != Scope) throw new CardRuleException(
            "Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).Command(action, input, async token => {
            var fresh = await Access(action, token);
            if (input.Scope != Scope || Stamp(fresh) != Stamp(access))
                throw new CardRuleException("Yetki kapsamı değişti. Ekranı yeniden açın.", 409);
        }, ct);
    }
    /// <summary>
    /// Creates the route group. Its endpoint filter sets Cache-Control: no-store on every response
    /// before the handler runs, so error responses carry the header as well. All routes in the
    /// group are then registered.
    /// </summary>
    internal static void Map(WebApplication app) {
        var group = app.MapGroup("/api/sectoral/station/shifts")
            .AddEndpointFilter(async (context, next) => {
                context.HttpContext.Response.Headers.CacheControl = "no-store";
                return await next(context);
            });
        MapCollections(group);
        MapCredit(group);
        group.MapGet("", (bool? hideClosed, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.List(hideClosed ?? true, ct)));
        group.MapGet("/{id:int}/editor", (int id, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Editor(id, ct)));
        group.MapGet("/{id:int}/summary", (int id, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Summary(id, ct)));
        group.MapGet("/{id:int}/sales", (int id, string filter, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Sales(id, filter, ct)));
        group.MapGet("/{id:int}/sales/customers", (int id, string search, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.SalesCustomers(id, search, ct)));
        group.MapPost("/sales/post", (StationSalesCommand input, StationShiftService s, System.Threading.CancellationToken ct)
            => Result(() => s.PostSales(input, ct)));
        group.MapPost("/save", (StationShiftSave input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Save(input, ct)));
        group.MapPost("/import", (StationShiftImport input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Import(input, ct)));
        group.MapGet("/{id:int}/undo-preview", (int id, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.UndoPreview(id, ct)));
        group.MapPost("/undo", (StationShiftUndo input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Undo(input, ct)));
        group.MapPost("/delete", (StationShiftCommand input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Command("delete", input, ct)));
        group.MapPost("/toggle-approval", (StationShiftCommand input, StationShiftService s, System.Threading.CancellationToken ct) => Result(() => s.Command("toggle-approval", input, ct)));
    }
    /// <summary>
    /// Converts the outcome of a handler into an IResult. CardRuleException keeps its own status.
    /// ArgumentException and its subclasses, as well as OverflowException, become 400. Access
    /// denial becomes 403, and a missing company selection becomes 409.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> work) {
        try { return Results.Json(await work(), ErpDecimalJson.Api); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); }
        catch (OverflowException) { return Results.Problem(title: "Sayısal değer hesaplama sınırını aşıyor. İşlem geri alındı.", statusCode: 400); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Vardiya veya bağlı kaydı için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) when (WebDatabaseErrors.MissingSchema(e)) {
            return Results.Json(new { code = "database_update_required", title = "Veritabanı güncelleme çalıştırınız.", message = "Veritabanı güncelleme çalıştırınız." }, statusCode: 503);
        }
        catch (SqlException e) { var dl = e.Number is 1205 or 1222; return Results.Problem(title: $"Web App · Vardiya işlemi tamamlanamadı (SQL {e.Number}). Kaydetme işlemi geri alındı; formu yeniden açın.", statusCode: dl ? 409 : 503); }
    }
    /// <summary>
    /// Returns the company's retail and fleet customer codes. Null or DBNull values become "".
    /// </summary>
    private async Task<StationAutomationSettings> AutomationSettings(CancellationToken ct) {
        var company = await CompanySettings(ct);
        return new(Convert.ToString(company["retailCustomerCode"]) ?? "",
                   Convert.ToString(company["fleetCustomerCode"]) ?? "");
    }
    /// <summary>
    /// Requires edit permission and a matching Scope. For non-admins, the current department must
    /// be among their departments before anything is opened. The company id, department and
    /// automation settings are captured and passed to the store.
    /// </summary>
    internal async Task<object> Import(
        StationShiftImport input, CancellationToken ct
    ) {
        var access = await Access("edit", ct);
        if (input.Scope != Scope) throw new CardRuleException(
            "Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        var companySettings = await AutomationSettings(ct);
        var department = menu.BolumNo ?? "";
        var companyId = menu.AktifSirket.Id;
        if (!access.Actor.Admin) {
            var departments = await Departments(access, ct);
            if (!departments.Any(d => Convert.ToString(d["code"]) == department))
                throw new ErpAccessDeniedException();
        }
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).Import(input,
            new(department, companyId, access.Actor.Admin, companySettings), async token => {
                // The callback checks Scope, company id, access stamp, department and automation
                // settings against the captured values. Unlike the upfront check, a non-admin who
                // no longer has the department gets a 409 here rather than a 403.
                var fresh = await Access("edit", token);
                if (input.Scope != Scope || companyId != menu.AktifSirket.Id ||
                    Stamp(fresh) != Stamp(access) || department != (menu.BolumNo ?? "") ||
                    companySettings != await AutomationSettings(token)) throw new CardRuleException(
                        "Yetki, şirket ayarları veya işlem bölümü değişti. Formu yeniden açın.", 409);
                if (!fresh.Actor.Admin) {
                    var departments = await Departments(fresh, token);
                    if (!departments.Any(d => Convert.ToString(d["code"]) == department))
                        throw new CardRuleException(
                            "Yetki, şirket ayarları veya işlem bölümü değişti. Formu yeniden açın.", 409);
                }
            }, ct);
    }
    /// <summary>
    /// Requires edit permission. The store receives the active company id and the actor's admin
    /// flag.
    /// </summary>
    internal async Task<object> UndoPreview(int id, CancellationToken ct) {
        var access = await Access("edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).UndoPreview(id, menu.AktifSirket.Id, access.Actor.Admin, ct);
    }
    /// <summary>
    /// Same parameters as UndoPreview, plus a Scope check and a callback that compares only Scope
    /// and the access stamp.
    /// </summary>
    internal async Task<object> Undo(StationShiftUndo input, CancellationToken ct) {
        var access = await Access("edit", ct);
        if (input.Scope != Scope) throw new CardRuleException(
            "Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).Undo(input, menu.AktifSirket.Id, access.Actor.Admin,
            async token => {
                var fresh = await Access("edit", token);
                if (input.Scope != Scope || Stamp(fresh) != Stamp(access))
                    throw new CardRuleException("Yetki kapsamı değişti. Formu yeniden açın.", 409);
            }, ct);
    }
    /// <summary>
    /// Read-only listing: only read permission is needed, and a missing filter defaults to "Tümü".
    /// </summary>
    internal async Task<object> Sales(
        int id, string filter, CancellationToken ct
    ) {
        var access = await Access(null, ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, access).Sales(id, filter ?? "Tümü", ct);
    }
    /// <summary>
    /// Customer search for sales. Detail must succeed for the shift first, and the search text is
    /// trimmed, with null becoming "".
    /// </summary>
    internal async Task<object> SalesCustomers(
        int id, string search, CancellationToken ct
    ) {
        var access = await Access(null, ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, access).Detail(id, ct);
        var rows = await CustomerLookupReader.ReadCards(c, menu.SirketNo, access.Customers,
            search?.Trim() ?? "", settings.CommandTimeoutSeconds, ct);
        return new { rows };
    }
    /// <summary>
    /// Approves or transfers sale rows. Input is rejected with a 400 unless the action is "approve"
    /// or "transfer", there is at least one row, every row id is positive and unique, and "approve"
    /// has exactly one row. For example, ids [5, 5] give one distinct id for two rows and are
    /// rejected.
    /// </summary>
    internal async Task<object> PostSales(StationSalesCommand input, CancellationToken ct) {
        var access = await Access("edit", ct);
        if (input.Scope != Scope) throw new CardRuleException(
            "Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        if (input.Action is not ("approve" or "transfer") || input.Rows == null ||
            input.Rows.Count == 0 ||
            input.Rows.Any(r => r.Id <= 0) ||
            input.Rows.Select(r => r.Id).Distinct().Count() != input.Rows.Count ||
            (input.Action == "approve" && input.Rows.Count != 1))
            throw new ArgumentException("Satış satırı seçimi geçersiz.");
        var department = menu.BolumNo ?? "";
        var departments = await Departments(access, ct);
        // The department list is loaded for admins too, but only non-admins are checked against
        // it.
        if (!access.Actor.Admin && !departments.Any(d => Convert.ToString(d["code"]) == department))
            throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, access);
        var results = new List<object>();
        // For a transfer, the target customer is looked up once before the loop, so a failure
        // there aborts the whole request.
        if (input.Action == "transfer") await store.SaleCustomer(input.CustomerId, null, ct);
        // Each row is handled on its own. For "transfer", a row's ArgumentException,
        // CardRuleException or non-schema SqlException becomes an id and message entry, and the
        // loop goes on to the next row. For "approve", the same exceptions reach Result. The
        // per-row callback uses Access(null), so it rechecks read permission, Scope, the access
        // stamp and the department.
        foreach (var row in input.Rows) try {
            results.Add(await store.ApproveSale(input, row, department, async token => {
                var fresh = await Access(null, token);
                if (input.Scope != Scope || Stamp(fresh) != Stamp(access) ||
                    department != (menu.BolumNo ?? "") ||
                    (!fresh.Actor.Admin &&
                        !(await Departments(fresh, token)).Any(d => Convert.ToString(d["code"]) == department)))
                    throw new CardRuleException("Yetki, şirket veya işlem bölümü değişti. Ekranı yeniden açın.", 409);
            }, ct));
        } catch (ArgumentException e) when (input.Action == "transfer") {
            results.Add(new { id = row.Id, message = e.Message });
        } catch (CardRuleException e) when (input.Action == "transfer") {
            results.Add(new { id = row.Id, message = e.Message });
        } catch (SqlException e) when (input.Action == "transfer" && !WebDatabaseErrors.MissingSchema(e)) {
            results.Add(new { id = row.Id, message = $"Web App · Satır kaydedilemedi (SQL {e.Number}); bu satırın mali kayıtları geri alındı." });
        }
        return new { rows = results };
    }
    /// <summary>
    /// Requires edit permission and passes the retail customer code to the store's summary.
    /// Reaching the return means Access("edit") passed, and the admin flag comes from the actor.
    /// </summary>
    internal async Task<object> Summary(int id, CancellationToken ct) {
        var access = await Access("edit", ct);
        var company = await CompanySettings(ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var summary = await Store(c, access).Summary(
            id, Convert.ToString(company["retailCustomerCode"]) ?? "", ct);
        return new { summary, permissions = new { add = true, edit = true, admin = access.Actor.Admin } };
    }
    /// <summary>
    /// Result of Access: the actor, their customer scope for the current company, and the add, edit
    /// and delete flags for program "41-001". Stamp serializes it so that later copies can be
    /// compared.
    /// </summary>
    internal sealed record AccessProfile(
        ErpIdentity Actor, CustomerAccess Customers, bool Add, bool Edit, bool Delete);
}
