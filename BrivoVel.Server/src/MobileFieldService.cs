/*
 * Serves the mobile field screens: order approvals and discount previews, collections, bans,
 * routes, reports, queries and stock analysis. Each entry method first calls Demand, which checks
 * company and program permission and sets the department field, then opens a company connection
 * and hands the work to a new MobileFieldStore built by Store. Planning(kind) stores planningKind
 * on the instance. That value switches the access program to "15-2-3", sets the store's
 * ApprovalType and picks which user and company flag columns are read. Write methods compare the
 * client's Scope with the current one and reject a mismatch with 409.
 */
using System.Data;
using System.Data.Common;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// The department and planningKind fields are instance state written by Demand and Planning. Scope,
/// Store and AccessProgram therefore depend on which of those calls already ran on the same
/// instance.
/// </summary>
sealed class MobileFieldService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, ILogger<MobileFieldService> logger)
{
    /// <summary>
    /// Static, so it is shared by every instance. It holds one single-slot semaphore per Scope
    /// string, which lets RunOrderControl run at most once at a time for a given user, company and
    /// department.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> ControlGates = new(StringComparer.Ordinal);
    /// <summary>
    /// True when the ERP settings are not configured or Platform:ForceDemo is set.
    /// GetValue&lt;bool&gt; yields false when the key is absent, so only an explicit true forces
    /// demo mode.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    FormMenu menu = menu; ErpIdentityService identities = identities; ErpDatabaseSettings settings = settings; IConfiguration configuration = configuration; ILogger<MobileFieldService> logger = logger; string department = "";
    /// <summary>
    /// Null until Planning runs. A null value makes AccessProgram use MobileFieldSales.Program, and
    /// any value other than "purchases" selects the sales-side flag columns.
    /// </summary>
    string? planningKind;
    /// <summary>
    /// Computes a discount preview only and writes nothing. A non-admin with the price-hiding flag
    /// is refused before any company data is read.
    /// </summary>
    internal async Task<object> Discount(int id, MobileDiscountInput input, CancellationToken ct)
    {
        var access = await Demand("approvals", "Oku", ct);
        var user = await UserOptions(ct);
        if (!menu.AktifKullanici.Admin && user["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The approval row for the order is requested before its line is read, so the line lookup
        // happens only after the store has handled that order id.
        await Store(c, access).ApprovalRow(id, null, ct);
        // The query filters on both order id and line id, so a line id belonging to another order
        // returns no row and ends in access denied.
        var line = (await SqlRowReader.Read(c, null, "SELECT * FROM dbo.SiparisDetaylari WHERE SiparisId=@order AND ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@order", id), ("@id", input.Line))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A key that is absent or null counts as 0, so missing discount columns Isk1..Isk6 add
        // nothing to the computation.
        decimal N(string key) => Convert.ToDecimal(line.GetValueOrDefault(key) ?? 0m);
        var raw = BrivoVel.Application.MobileOrderControlRules.Discount(N("Miktar"), N("Net"), N("BrmFiyati"), input.Target, input.VatIncluded,
            N("KdvOran"), Enumerable.Range(1, 6).Select(i => N("Isk" + i)).ToArray(), input.Slot);
        return new { Value = raw, Preview = true };
    }
    /// <summary>
    /// Reads the current user's flag columns from the system database and throws access denied when
    /// the user row is missing. Callers test each flag with "is true", so null or non-boolean
    /// values count as false.
    /// </summary>
    async Task<Dictionary<string, object?>> UserOptions(CancellationToken ct)
    {
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT AlinanSiparisOnayYetkisi,VerilenSiparisOnayYetkisi,YetkiSatinalmaOnay,YetkiSatisOnay,DigerYetkiFiyatTutarsalAlanlarKapali,SiparisKontrolServisiAktif FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// In demo mode it returns an empty list with no rights before Demand runs, because Demand
    /// throws in demo mode.
    /// </summary>
    internal async Task<object> Approvals(bool pending, CancellationToken ct, bool recalculate = false)
    {
        if (Demo) return new { Pilot = true, Orders = Array.Empty<object>(), Scope = "demo", CanApprove = false, CanReject = false, Message = "Örnek ortamda sipariş onaylanmaz." };
        var access = await Demand("approvals", "Oku", ct); var user = await UserOptions(ct);
        await using var sys = menu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
        // Single() throws when the active company has no row in Sirketler.
        var company = (await SqlRowReader.Read(sys, null, "SELECT TumAlinanSiparislerdeOnayGerekli,TumVerilenSiparislerdeOnayGerekli FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Prices are hidden only for non-admins whose DigerYetkiFiyatTutarsalAlanlarKapali flag is
        // true. The same rule appears in Discount, Approval and StockAnalysisReport.
        var close = !menu.AktifKullanici.Admin && user["DigerYetkiFiyatTutarsalAlanlarKapali"] is true;
        // Scope is read after Demand has set the department, so the value returned matches the one
        // later write calls must send back.
        var scope = Scope;
        var result = await Store(c, access).Approvals(pending, company[planningKind == "purchases" ? "TumVerilenSiparislerdeOnayGerekli" : "TumAlinanSiparislerdeOnayGerekli"] is true, close, ct, recalculate);
        // CanApprove needs the approval flag. CanDecide needs either the approval flag or the
        // Yetki flag. CanOverride applies only outside purchases and needs
        // SiparisKontrolServisiAktif. All columns come from the purchases or sales pair chosen by
        // planningKind.
        return new { Pilot = false, Scope = scope, Orders = result, CanApprove = user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is true, CanDecide = user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is true || user[planningKind == "purchases" ? "YetkiSatinalmaOnay" : "YetkiSatisOnay"] is true, CanOverride = planningKind != "purchases" && user["SiparisKontrolServisiAktif"] is true, CanReject = user[planningKind == "purchases" ? "YetkiSatinalmaOnay" : "YetkiSatisOnay"] is true, PriceHidden = close, Message = "Sipariş kontrolü komutla çalıştırılır. İndirim ayarlama kaynak ekrandaki gibi önizlemedir; kalıcı değişiklik için Düzenle kullanın." };
    }
    internal async Task<object> Approval(int id, CancellationToken ct)
    {
        var access = await Demand("approvals", "Oku", ct); var user = await UserOptions(ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Scope, Data = await Store(c, access).Approval(id, !menu.AktifKullanici.Admin && user["DigerYetkiFiyatTutarsalAlanlarKapali"] is true, ct) };
    }
    /// <summary>
    /// Checks the approval flag and the session scope before connecting. When planningKind is set,
    /// it also passes a callback that receives the store's transaction tx.
    /// </summary>
    internal async Task<object> Approve(MobileApprovalInput input, CancellationToken ct)
    {
        var access = await Demand("approvals", "Oku", ct); var user = await UserOptions(ct);
        if (user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is not true) throw new ErpAccessDeniedException();
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The callback runs Reauthorize again, demands program "15-2-3" inside tx and re-reads the
        // flag with HOLDLOCK. That keeps the user's flag row locked for the rest of the
        // transaction, so a right revoked between the first check and the write makes the approval
        // fail.
        await Store(c, access).Approve(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, planningKind == null ? null : async tx =>
        {
            await Reauthorize("approvals", "Oku", access, input.Scope, ct);
            // The system connection is never opened. Only its Database name is used, to qualify
            // the Kullanicilar table on the company connection.
            await using var system = menu.SistemBaglantisiOlustur();
            await ErpProgramAuthorization.Demand(c, tx, system.Database, menu.AktifKullanici.Id, menu.SirketNo,
                "15-2-3", "Oku", settings.CommandTimeoutSeconds, ct);
            // The column name comes only from two fixed literals. The database name has ']'
            // doubled so it stays inside the bracketed identifier.
            var rows = await SqlRowReader.Read(c, tx, $"SELECT [{(planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi")}] flag FROM [{system.Database.Replace("]", "]]")}].dbo.Kullanicilar WITH(HOLDLOCK) WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
            if (rows.SingleOrDefault()?.GetValueOrDefault("flag") is not true) throw new ErpAccessDeniedException();
        });
        return new { Ok = true };
    }
    /// <summary>
    /// Rejection is delegated to OrderEditorService.PlanningRejection with kind "sales" and the
    /// access program for approvals.
    /// </summary>
    internal async Task<object> Reject(int id, OrderActionInput input, OrderEditorService orders, CancellationToken ct)
    {
        await Demand("approvals", "Oku", ct); var user = await UserOptions(ct);
        // A user without the approval flag still passes when YetkiSatisOnay is true.
        if (user[planningKind == "purchases" ? "VerilenSiparisOnayYetkisi" : "AlinanSiparisOnayYetkisi"] is not true)
            if (user["YetkiSatisOnay"] is not true) throw new ErpAccessDeniedException();
        return await orders.PlanningRejection("sales", id, input, ct, AccessProgram("approvals"));
    }
    /// <summary>
    /// Like Approvals, it returns an empty demo result before Demand can throw.
    /// </summary>
    internal async Task<object> Collections(MobileCollectionFilter filter, CancellationToken ct)
    {
        if (Demo) return new { Pilot = true, Scope = "demo", Collections = new { Summary = Array.Empty<object>(), Cheques = Array.Empty<object>() }, CanTransfer = false, Message = "Örnek ortamda tahsilat aktarımı yapılmaz." };
        var access = await Demand("collections", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var scope = Scope; var result = await Store(c, access).Collections(filter, ct);
        // CanTransfer is the Duzenle permission on program "4-2-9", checked separately from the
        // collections access demanded above.
        var edit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "4-2-9");
        return new { Pilot = false, Scope = scope, Collections = result, CanTransfer = edit, Message = "Mali aktarım ve tahsilat bordrosu tasarım/çıktı aktarımı sürüyor; bu komutlar henüz kullanılamaz." };
    }
    internal async Task<object> Collection(int id, CancellationToken ct)
    {
        var access = await Demand("collections", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Scope, Data = await Store(c, access).Collection(id, ct) };
    }
    /// <summary>
    /// Changing a collection's status requires Duzenle. The restore flag is passed to the store
    /// unchanged.
    /// </summary>
    internal async Task<object> CollectionStatus(MobileSave input, bool restore, CancellationToken ct)
    {
        var access = await Demand("collections", "Duzenle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c, access).CollectionStatus(input, restore, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { Ok = true };
    }
    /// <summary>
    /// Accepts only "sales" or "purchases" and returns the same instance for chaining, e.g.
    /// service.Planning("purchases").Approvals(true, ct). It has to run before approval methods for
    /// purchases columns and ApprovalType 1 to apply.
    /// </summary>
    internal MobileFieldService Planning(string kind)
    {
        if (kind is not ("sales" or "purchases")) throw new ArgumentException("Sipariş onay türü geçersiz.");
        planningKind = kind; return this;
    }
    /// <summary>
    /// Once planningKind is set, every kind maps to program "15-2-3", so bans, routes and the rest
    /// are then checked against that program too.
    /// </summary>
    string AccessProgram(string kind) => planningKind == null
        ? MobileFieldSales.Program(kind)
        : "15-2-3";
    /// <summary>
    /// With user 7, company 3 and department "D1" the result is "7:3:D1:mobile". Read before
    /// Demand, the department is still empty, giving "7:3::mobile".
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{department}:mobile";
    /// <summary>
    /// Demo mode always throws 409 here. Otherwise it loads the menu, finds the user and requires
    /// both company use and the given permission on the access program. It then takes the user's
    /// AktifBolum as the department.
    /// </summary>
    async Task<CustomerAccess> Demand(string kind, string permission, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda mobil ERP kaydı yapılmaz.", 409);
        await menu.YukleAsync(ct);
        var user = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(user, permission, ct, AccessProgram(kind))) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, AccessProgram(kind));
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var u = (await SqlRowReader.Read(system, null, "SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        department = Convert.ToString(u.GetValueOrDefault("AktifBolum")) ?? "";
        // For restricted access, a stored department outside the allowed list is replaced by the
        // first allowed one. With no allowed departments, access is denied. Unrestricted access
        // keeps the stored value, even if it is empty.
        if (!access.Unrestricted && !access.Departments.Contains(department)) department = access.Departments.FirstOrDefault() ?? throw new ErpAccessDeniedException();
        return access;
    }
    /// <summary>
    /// A new store is built for each call. ApprovalType is 1 only for "purchases" and 2 for "sales"
    /// or an unset planningKind.
    /// </summary>
    MobileFieldStore Store(SqlConnection c, CustomerAccess access) => new(c, menu.SirketNo, department, settings.CommandTimeoutSeconds, access) { ApprovalType = planningKind == "purchases" ? 1 : 2 };
    /// <summary>
    /// Runs Demand again and fails with 409 when the scope differs or the new access serializes
    /// differently from the old one. Because JSON keeps collection order, reordered departments
    /// also count as a change.
    /// </summary>
    async Task Reauthorize(string kind, string permission, CustomerAccess expected, string scope, CancellationToken ct)
    {
        var current = await Demand(kind, permission, ct);
        if (scope != Scope || System.Text.Json.JsonSerializer.Serialize(current) != System.Text.Json.JsonSerializer.Serialize(expected))
            throw new CardRuleException("İşlem sırasında kullanıcı/şirket yetkileri değişti. İşlem geri alındı.", 409);
    }
    internal async Task<object> List(string kind, string? salesperson, string? search, CancellationToken ct)
    {
        // AccessProgram runs before the demo shortcut and its result is discarded. Any unknown
        // kind is rejected by the switch below.
        AccessProgram(kind); if (Demo) return new { Pilot = true, Route = Array.Empty<object>(), Items = Array.Empty<object>(), Scope = "demo", DataVersion = "", Permissions = new { Add = false, Edit = false, Remove = false }, StockTypes = MobileFieldSales.StockTypes, CustomerTypes = MobileFieldSales.CustomerTypes, Days = MobileFieldSales.Days, Message = "Örnek ortam; ERP kaydı yapılmaz." };
        var access = await Demand(kind, "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c, access);
        var items = kind switch
        {
            "bans" => await store.Bans(ct),
            "routes" => await store.Routes(salesperson ?? "", null, ct),
            "reports" => await store.Reports(ct),
            "queries" => await store.Queries(ct),
            _ => throw new ArgumentException("Liste türü geçersiz.")
        };
        // Rows are keyed by ID, or Id when ID is absent. Rows lacking both get the key "", and
        // ToDictionary throws on duplicate keys.
        var version = CardRecordValues.Version(items.ToDictionary(r => Convert.ToString(r.GetValueOrDefault("ID", r.GetValueOrDefault("Id"))) ?? "", r => (object?)CardRecordValues.Version(r)));
        var user = menu.AktifKullanici;
        // Route customers are fetched only for "routes" with a non-blank salesperson.
        // RouteCandidateCount is read after this call, so it reflects the count the store
        // recorded.
        var route = kind == "routes" && !string.IsNullOrWhiteSpace(salesperson) ? await store.RouteCustomers(search, ct) : [];
        // Add, Edit and Remove map to the Ekle, Duzenle and Cikar permissions on the same access
        // program that Demand checked.
        return new { Pilot = false, Items = items, Route = route, RouteCandidateCount = store.RouteEligibleCount, Scope, DataVersion = version, Permissions = new { Add = await identities.CustomerPermission(user, "Ekle", ct, AccessProgram(kind)), Edit = await identities.CustomerPermission(user, "Duzenle", ct, AccessProgram(kind)), Remove = await identities.CustomerPermission(user, "Cikar", ct, AccessProgram(kind)) }, StockTypes = MobileFieldSales.StockTypes, CustomerTypes = MobileFieldSales.CustomerTypes, Days = MobileFieldSales.Days };
    }
    internal async Task<object> OpenBan(int id, CancellationToken ct)
    {
        var access = await Demand("bans", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var row = await Store(c, access).Ban(id, null, ct);
        return new { Id = id, Scope, DataVersion = CardRecordValues.Version(row), Values = CardRecordValues.Text(row) };
    }
    internal async Task<object> SaveBan(MobileSave input, bool delete, CancellationToken ct)
    {
        // Delete needs Cikar, an existing record (Id > 0) needs Duzenle and a new one needs Ekle.
        // For example, Id 0 without delete checks Ekle.
        var access = await Demand("bans", delete ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Ok = true, Id = await Store(c, access).SaveBan(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, delete) };
    }
    internal async Task<object> ChangeRoute(MobileRouteChange input, bool delete, CancellationToken ct)
    {
        // Removing a route entry needs Cikar, and any other change needs Ekle.
        var access = await Demand("routes", delete ? "Cikar" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden listeleyin.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await Store(c, access).ChangeRoute(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, delete);
    }
    internal async Task<object> Lookup(string kind, string target, int type, string? search, CancellationToken ct)
    {
        // In demo mode it returns no rows without calling Demand.
        AccessProgram(kind); if (Demo) return new { Rows = Array.Empty<object>() };
        var access = await Demand(kind, "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Rows = await Store(c, access).Lookup(target, type, search, ct) };
    }
    /// <summary>
    /// Runs only for received orders, so purchases are refused while an unset planningKind is
    /// allowed. It returns a zero summary when the user's control service flag is off.
    /// </summary>
    internal async Task<object> RunOrderControl(CancellationToken ct)
    {
        if (planningKind == "purchases") throw new ArgumentException("Sipariş kontrolü alınan siparişler için kullanılır.");
        var access = await Demand("approvals", "Oku", ct); var user = await UserOptions(ct);
        if (user["SiparisKontrolServisiAktif"] is not true) return new { Processed = 0, Warnings = 0, Errors = Array.Empty<object>(), Message = "Sipariş kontrol servisi bu kullanıcıda kapalı." };
        var expectedScope = Scope;
        var gate = ControlGates.GetOrAdd(expectedScope, _ => new SemaphoreSlim(1));
        // WaitAsync(0) does not wait. If a run for the same scope holds the gate, it returns at
        // once, and the finally block that releases the gate is entered only after a successful
        // acquire.
        if (!await gate.WaitAsync(0, ct)) return new { Processed = 0, Warnings = 0, Errors = Array.Empty<object>(), Message = "Bu kullanıcı/şirket için sipariş kontrolü zaten çalışıyor." };
        try
        {
            using var sys = menu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
            var options = (await SqlRowReader.Read(sys, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
            // The company row is passed to every ControlOrder call with SirketKodu overwritten by
            // the current company number.
            options["SirketKodu"] = menu.SirketNo;
            using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var store = Store(c, access); var ids = await store.ControlCandidates(ct); var warnings = 0; var processed = 0;
            var errors = new List<object>();
            foreach (var id in ids)
            {
                // Cancellation raises OperationCanceledException, which none of the catch clauses
                // handle. It ends the run while the finally block still releases the gate.
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Before each order is changed, the callback repeats Reauthorize and rechecks
                    // SiparisKontrolServisiAktif. A right revoked mid-run stops further orders.
                    warnings += await store.ControlOrder(id, options, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, async () =>
                    {
                        await Reauthorize("approvals", "Oku", access, expectedScope, ct);
                        var current = await UserOptions(ct);
                        if (current["SiparisKontrolServisiAktif"] is not true) throw new ErpAccessDeniedException();
                    });
                    processed++;
                }
                catch (ArgumentException ex) { errors.Add(new { Id = id, Message = ex.Message }); }
                catch (CardRuleException ex) { errors.Add(new { Id = id, ex.Message }); }
                catch (SqlException ex) { errors.Add(new { Id = id, Message = $"SQL {ex.Number}: bu siparişin kontrolü geri alındı." }); logger.LogWarning("Web App | Mobil sipariş kontrol hatası | Kullanici {UserId} | Sirket {CompanyId} | Siparis {OrderId} | SQL {SqlNumber}", menu.AktifKullanici.Id, menu.AktifSirket.Id, id, ex.Number); if (c.State != ConnectionState.Open) break; }
            }
            // With 8 candidates, 6 processed and 2 caught errors, the message reads "6/8" with
            // error count 2. Warnings is the sum of ControlOrder's return values.
            return new { Processed = processed, Warnings = warnings, Errors = errors, Message = $"Sipariş kontrolü: {processed}/{ids.Length} sipariş işlendi, onaysız uyarı: {warnings}, hatalı sipariş: {errors.Count}." };
        }
        finally { gate.Release(); }
    }
    internal async Task<object> Query(int id, CancellationToken ct)
    {
        var access = await Demand("queries", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Scope, Data = await Store(c, access).Query(id, ct) };
    }
    internal async Task<object> SaveQuery(MobileQuerySave input, CancellationToken ct)
    {
        var access = await Demand("queries", input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Ok = true, Id = await Store(c, access).SaveQuery(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct) };
    }
    internal async Task<object> Report(int id, CancellationToken ct)
    {
        var access = await Demand("reports", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Scope, Data = await Store(c, access).Report(id, ct) };
    }
    internal async Task<object> SaveReport(MobileReportSave input, bool delete, CancellationToken ct)
    {
        var access = await Demand("reports", delete ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { Ok = true, Id = await Store(c, access).SaveReport(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, delete) };
    }
    /// <summary>
    /// Offers a default cutoff window from ten days before today up to today. For example, if today
    /// is day 20 of a month, the start is day 10.
    /// </summary>
    internal async Task<object> StockAnalysisOptions(CancellationToken ct)
    {
        var access = await Demand("approvals", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { CutoffStartDate = DateTime.Today.AddDays(-10), CutoffEndDate = DateTime.Today, Warehouses = await Store(c, access).AnalysisWarehouses(ct) };
    }
    /// <summary>
    /// Applies the same non-admin price-hiding rule as Approvals before building the stock analysis
    /// rows.
    /// </summary>
    internal async Task<object> StockAnalysisReport(MobileStockAnalysis input, CancellationToken ct)
    {
        var access = await Demand("approvals", "Oku", ct);
        var options = await UserOptions(ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var close = !menu.AktifKullanici.Admin && options["DigerYetkiFiyatTutarsalAlanlarKapali"] is true;
        return new { Rows = await Store(c, access).StockAnalysis(input, close, ct) };
    }
}
