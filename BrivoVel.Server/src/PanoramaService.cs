/*
 * Serves the Panorama integration endpoints. It lists outbound ERP documents, reads incoming
 * remote records and maps them to ERP cards, imports the selected incoming records, and checks or
 * releases outbound sends whose outcome is uncertain. Entry points resolve a BankContext through
 * Access, and its Scope string goes out with each list and must come back unchanged on execute and
 * outcome calls. Each listed row carries a Version token: data-protected JSON of the query and the
 * parameter and row hashes. Execute and outcome calls rebuild the row and compare it with Matches,
 * so they refuse selections that went stale. Price visibility is resolved per user and nulls
 * financial fields, and an outcome check hands out a ten-minute protected ticket that
 * ReleaseOutcome consumes under a lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The menu supplies the active user, company, section and both connection factories. The
/// identities service decides company access and the allowed customer set. The protection provider
/// signs row versions and outcome tickets.
/// </summary>
internal sealed class PanoramaService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IDataProtectionProvider protection)
{
    /// <summary>
    /// Passed to CustomersAsync in Access when the allowed customer set is built for this context.
    /// </summary>
    private const string Program = "98-014-03";

    /// <summary>
    /// Uses case-insensitive substring matching, so any field whose name contains one of these
    /// fragments counts as financial. For example, "BirimFiyat" matches "fiyat" and is nulled in
    /// ControlList when prices are hidden.
    /// </summary>
    private static bool RemoteFinancial(string name) => new[] { "fiyat", "tutar", "tutarı", "tutar", "bakiye", "limit", "iskonto", "iskyuzde", "isktutar", "kdv", "iskoran", "isctutar", "net", "brut", "komisyon", "otv" }.Any(s => name.Contains(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The field type is tested in order: a type containing DateTime, then one containing bool,
    /// then exactly "string", and anything else is read as a number. A null raw value stays null
    /// whatever the type. For a bool field, only the texts "true" and "1" give true.
    /// </summary>
    private static object? RemoteValue(PanoramaRow row, PanoramaRemoteField field)
    {
        var value = row.GetValueOrDefault(field.Name);
        if (value == null) return null;
        if (field.Type.Contains("DateTime")) return row.Date(field.Name);
        if (field.Type.Contains("bool")) { var t = row.Text(field.Name); return t == "true" || t == "1"; }
        if (field.Type == "string") return row.Text(field.Name);
        return row.Number(field.Name);
    }

    /// <summary>
    /// Builds the view for incoming modes that have no ERP save flow. Mode 15 compares customer
    /// balances between the ERP and Panorama. Every other mode copies the remote fields that
    /// PanoramaRemoteFields declares for the parameter's packet and service version.
    /// </summary>
    internal async Task<object> ControlList(PanoramaQuery query, PanoramaRow p, List<PanoramaRow> remote, PanoramaIncomingStore store, BankContext context, bool prices, CancellationToken ct)
    {
        var rows = new List<object>();
        if (query.Mode == 15)
        {
            var ordinal = 0;
            foreach (var raw in remote)
            {
                var customer = await store.Customer(raw.Text("TXTERPKOD"), null, ct);
                // A remote customer with no ERP match is kept with a zero balance and
                // "Bulunamadı!" names. A matched customer that the user may not see is dropped.
                if (customer != null && !store.CustomerAllowed(customer)) continue;
                var balance = 0m;
                if (customer != null)
                {
                    // The ERP balance is the sum of debit minus credit over the company's
                    // movements for that customer. COALESCE makes it 0 when there are no
                    // movements.
                    var db = await store.Rows("SELECT COALESCE(SUM(Borc-Alacak),0) Balance FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id", null, ct, ("@company", context.Company), ("@id", (int)customer.Number("CariId")));
                    balance = Convert.ToDecimal(db[0]["Balance"]);
                }
                var (difference, status) = PanoramaIncomingRules.Balance(balance, raw.Number("DBLTOPLAMBAKIYE"));
                // The ordinal counts only the rows that were kept, so ids stay consecutive after
                // skips. With prices hidden, every amount becomes null and the status is left
                // empty.
                rows.Add(new { id = ++ordinal, customerCode = customer?.Text("Kodu") ?? "Bulunamadı!", customerName = customer?.Text("Adi") ?? "Bulunamadı!", remoteCustomerCode = raw.Text("LNGMUSTERIKOD"), erpCode = raw.Text("TXTERPKOD"), remoteName = raw.Text("TXTUNVAN"), distributorCode = raw.Text("LNGDISTKOD"), distributorName = raw.Text("TXTAD"), erpBalance = prices ? (decimal?)balance : null, remoteBalance = prices ? (decimal?)raw.Number("DBLTOPLAMBAKIYE") : null, remoteRiskBalance = prices ? (decimal?)raw.Number("DBLTOPLAMRISKLIBAKIYE") : null, difference = prices ? (decimal?)difference : null, controlStatus = prices ? status : "" });
            }
            return new { scope = Scope(context), rows, invoice = false, columns = new[] { new { name = "distributorName", title = "Dağıtıcı Adı", type = "string" }, new { name = "distributorCode", title = "Dağıtıcı Kodu", type = "string" }, new { name = "remoteCustomerCode", title = "Panorama Müşteri Kodu", type = "string" }, new { name = "erpCode", title = "Panorama ERP Kodu", type = "string" }, new { name = "remoteName", title = "Panorama ERP Adı", type = "string" }, new { name = "customerCode", title = "Cari Kodu", type = "string" }, new { name = "customerName", title = "Cari Adı", type = "string" }, new { name = "erpBalance", title = "ERP Bakiye", type = "number" }, new { name = "remoteBalance", title = "Panorama Bakiye", type = "number" }, new { name = "remoteRiskBalance", title = "Panorama Risk Bakiye", type = "number" }, new { name = "difference", title = "Fark", type = "number" }, new { name = "controlStatus", title = "Kontrol Durumu", type = "string" } } };
        }
        // The packet object name and the service version make the lookup key "packet:version", so
        // a parameter with another service version gets a different column set.
        var packet = PanoramaIncomingRules.Packet(query, (int)p.Number("DistKodu")).Object;
        var version = (int)p.Number("ServisVersiyonu");
        var fields = PanoramaRemoteFields.All[$"{packet}:{version}"];
        var index = 0;
        foreach (var raw in remote)
        {
            // Mode 14 uses ERPKod and falls back to TextKod when that is empty. Other modes own
            // the row by MusteriKod.
            var owningCustomer = query.Mode == 14 ? raw.Text("ERPKod") : raw.Text("MusteriKod");
            if (query.Mode == 14 && owningCustomer == "") owningCustomer = raw.Text("TextKod");
            var customer = await store.Customer(owningCustomer, null, ct);
            // Unmatched owners are kept, and only matched customers that fail store.Allowed are
            // skipped.
            if (customer != null && !store.Allowed(customer)) continue;
            var item = new Dictionary<string, object?> { ["id"] = ++index };
            // Each declared field is copied through RemoteValue, except financial names, which
            // stay null when prices are hidden.
            foreach (var f in fields) item[f.Name] = !prices && RemoteFinancial(f.Name) ? null : RemoteValue(raw, f);
            rows.Add(item);
        }
        // Column types are derived from the declared type: "string" gives string, DateTime gives
        // date, and decimal, double or float give number. Anything else falls back to string, so
        // "int" shows as string. Sales-representative fields get a fixed title.
        return new { scope = Scope(context), rows, invoice = false, columns = fields.Select(f => new { name = f.Name, title = f.Name.Contains("SatisTemsilcisi", StringComparison.OrdinalIgnoreCase) || f.Name.Contains("Stkod", StringComparison.OrdinalIgnoreCase) ? "Satış Tems(Plasiyer) Kodu" : f.Name, type = f.Type == "string" ? "string" : f.Type.Contains("DateTime") ? "date" : f.Type.Contains("decimal") || f.Type.Contains("double") || f.Type.Contains("float") ? "number" : "string" }) };
    }

    /// <summary>
    /// Refuses to run without an ERP connection or when demo mode is forced. The menu must be
    /// loaded before the active user, company number and company id are read. Missing users and
    /// companies the user may not use both end in ErpAccessDeniedException.
    /// </summary>
    private async Task<BankContext> Access(CancellationToken ct)
    {
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Panorama için ERP bağlantısı ve şirket seçimi gerekir.");
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, await identities.CustomersAsync(user, menu.SirketNo, ct, Program));
    }

    /// <summary>
    /// Joins the user id, company number and company id. Execute and outcome calls compare the
    /// echoed value with this one to detect a user or company switch since the list was loaded.
    /// </summary>
    private string Scope(BankContext c) => $"{c.UserId}:{c.Company}:{c.CompanyId}";

    /// <summary>
    /// Admins always see prices. Other users see them only when exactly one user row exists and its
    /// Hidden value is not boolean true, so a null flag counts as visible and a missing user counts
    /// as hidden.
    /// </summary>
    private async Task<bool> PricesVisible(CancellationToken ct)
    {
        if (menu.AktifKullanici.Admin) return true;
        await using var db = menu.SistemBaglantisiOlustur();
        await db.OpenAsync(ct);
        var rows = await SqlRowReader.Read(db, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali Hidden FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        return rows.Count == 1 && rows[0].GetValueOrDefault("Hidden") is not true;
    }

    internal async Task<object> Context(CancellationToken ct)
    {
        var context = await Access(ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new PanoramaStore(db, context, settings.CommandTimeoutSeconds);
        var parameters = await store.Parameters(ct);
        var scope = Scope(context);
        // Sends the UI the configured parameters, the mode catalog and the user's flags. canEdit
        // is always true here.
        return new { scope, parameters = parameters.Select(p => new { id = (int)p.Number("Id"), name = p.Text("Adi"), url = p.Text("ServisAdresi"), version = p.Number("ServisVersiyonu"), category = p.Text("KategoriKodu"), project = p.Text("ProjeKodu"), depot = p.Text("DepoKodu"), bank = p.Text("BankaKodu") }), modes = PanoramaModeCatalog.All, admin = menu.AktifKullanici.Admin, canEdit = true, pricesVisible = await PricesVisible(ct) };
    }

    internal async Task<object> Categories(CancellationToken ct)
    {
        var context = await Access(ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The category code is returned as both id and code for the client grid.
        var categories = await SqlRowReader.Read(db, null, "SELECT Kategorikodu id,Kategorikodu code,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Kategorikodu", settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        return new { data = categories, count = categories.Count };
    }

    internal async Task<object> Parameter(int id, CancellationToken ct)
    {
        var context = await Access(ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Passes the current scope so the opened parameter can be tied to this user and company.
        return await PanoramaParameters.Open(db, settings.CommandTimeoutSeconds, id, Scope(context), ct);
    }

    internal async Task<object> SaveParameter(PanoramaParameterSave input, CancellationToken ct)
    {
        var context = await Access(ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await PanoramaParameters.Save(db, settings.CommandTimeoutSeconds, input, context, ct);
    }

    internal async Task<object> DeleteParameter(PanoramaParameterDelete input, CancellationToken ct)
    {
        var context = await Access(ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Passes the admin flag so the delete command can apply its own admin rules.
        return await PanoramaParameterCommands.Delete(db, settings.CommandTimeoutSeconds, input, context, menu.AktifKullanici.Admin, ct);
    }

    /// <summary>
    /// Validation runs before any database work. Only outbound modes are read from local ERP rows
    /// here, and every other mode is handed to IncomingList.
    /// </summary>
    internal async Task<object> List(PanoramaQuery query, CancellationToken ct)
    {
        Validate(query);
        if (!Outbound(query.Mode)) return await IncomingList(query, ct);
        var context = await Access(ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new PanoramaStore(db, context, settings.CommandTimeoutSeconds);
        var parameter = await store.Parameter(query.ParameterId, ct);
        var rows = await store.Read(query, parameter, null, ct);
        var prices = await PricesVisible(ct);
        // Modes 12 and 13 take the customer id from CariHesapId, the rest from CariId. sent is
        // true only when DisProgramaAktarim equals 1. Each row gets the Version token that
        // CheckOutcome later verifies.
        return new { scope = Scope(context), rows = rows.Select(r => new { id = (int)r.Number("Id"), date = r.Date("Tarih"), number = r.Text("No"), code = r.Text("CariKodu"), name = r.Text("CariAdi"), representative = r.Text("PlasiyerKodu"), customerId = (int)r.Number(query.Mode is 12 or 13 ? "CariHesapId" : "CariId"), customerRepresentative = r.Text("CariPlasiyerKodu"), description = r.Text("Aciklama"), exportedAt = r.GetValueOrDefault("DisProgramaAktarimZamani"), exportedBy = r.Text("DisProgramaAktarimYapan"), distributor = r.Text("BayiKodu"), type = (int)r.Number("Turu"), net = prices ? (decimal?)r.Number("Net") : null, vat = prices ? (decimal?)r.Number("Kdv") : null, total = prices ? (decimal?)r.Number("GenelTutar") : null, amount = prices ? (decimal?)r.Number("Tutar") : null, debit = prices ? (decimal?)r.Number("Borc") : null, credit = prices ? (decimal?)r.Number("Alacak") : null, sent = r.Number("DisProgramaAktarim") == 1m, version = Version(query, parameter, r), typeText = r.Text("TuruSozel") }) };
    }

    /// <summary>
    /// The protector purpose isolates these tokens from outcome tickets. The payload holds the full
    /// query and hashes of the parameter and row, so a change to any of them changes the JSON.
    /// </summary>
    private string Version(PanoramaQuery q, PanoramaRow p, PanoramaRow row) => protection.CreateProtector("Quantum.Panorama.Outbound.v1").Protect(JsonSerializer.Serialize(new { query = q, parameter = CashCardStore.Version(p), row = CashCardStore.Version(row) }));
    /// <summary>
    /// Rebuilds the same JSON and compares it with the unprotected token. A tampered token or one
    /// from another purpose makes Unprotect throw CryptographicException, which yields false.
    /// </summary>
    private bool Matches(string token, PanoramaQuery q, PanoramaRow p, PanoramaRow row)
    { try { return protection.CreateProtector("Quantum.Panorama.Outbound.v1").Unprotect(token) == JsonSerializer.Serialize(new { query = q, parameter = CashCardStore.Version(p), row = CashCardStore.Version(row) }); } catch (CryptographicException) { return false; } }

    /// <summary>
    /// Accepts modes 0 to 17 and requires the start date not to be after the end date. Years must
    /// run from 1753 to 9998, and ReturnType must be 0 or 1. CollectionType must fit a byte and
    /// OperationType a short.
    /// </summary>
    private static void Validate(PanoramaQuery q) { if (q.Mode is < 0 or > 17) throw new ArgumentException("Panorama listeleme modu geçersiz.");if (q.Start.Date > q.End.Date || q.Start.Year < 1753 || q.End.Year >= 9999) throw new ArgumentException("Tarih aralığı geçersiz.");if (q.ReturnType is not (0 or 1) || q.CollectionType is < 0 or > 255 || q.OperationType is < short.MinValue or > short.MaxValue) throw new ArgumentException("Aktarım tipi geçersiz."); }

    /// <summary>
    /// Modes 11, 12, 13 and 17 send ERP documents out, and all other modes read from Panorama.
    /// </summary>
    private static bool Outbound(int mode) => mode is 11 or 12 or 13 or 17;

    /// <summary>
    /// Reads the remote records for the chosen parameter, then branches on mode. Invoice modes
    /// group lines by Belgekod, mode 10 builds warehouse slips, and modes 4 and 16 build
    /// collections. Remaining modes go to ControlList. Records whose mapped cards the user may not
    /// access are silently left out of the list.
    /// </summary>
    internal async Task<object> IncomingList(PanoramaQuery query, CancellationToken ct)
    {
        var context = await Access(ct);
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // A null section number is passed as an empty string.
        var store = new PanoramaIncomingStore(db, context, menu.BolumNo ?? "", settings.CommandTimeoutSeconds);
        var p = await new PanoramaStore(db, context, settings.CommandTimeoutSeconds).Parameter(query.ParameterId, ct);
        var remote = await PanoramaRemoteReader.Read(p, query, ct);
        var prices = await PricesVisible(ct);
        var companyVersion = await CompanyVersion(ct);
        var rows = new List<object>();
        // Mode 8 returns only after the remote read above succeeded, so this message confirms the
        // service answered.
        if (query.Mode == 8) return new { scope = Scope(context), rows, invoice = false, message = "Generic Test: Panorama servis yanıtı başarılı." };
        if (PanoramaIncomingRules.InvoiceMode(query.Mode))
        {
            // Lines without a Belgekod are ignored in invoice modes, unlike mode 10, which rejects
            // them.
            foreach (var group in remote.Where(r => r.GetValueOrDefault("Belgekod") != null).GroupBy(r => r.Number("Belgekod")))
            {
                PanoramaRow invoice;
                try
                {
                    invoice = await store.Invoice(p, group.ToList(), ct);
                    // The company's e-invoice settings are stored on the invoice before its
                    // Version is signed in IncomingView. IncomingExecute sets the same key before
                    // Matches, so a settings change also invalidates the selection.
                    invoice["CompanyVersion"] = companyVersion;
                }
                catch (ErpAccessDeniedException) { continue; }
                rows.Add(IncomingView(query, p, invoice, prices));
            }
        }
        else if (query.Mode == 10)
        {
            // One line missing Belgekod fails the whole list with status 422 instead of building
            // partial slips.
            if (remote.Any(r => r.GetValueOrDefault("Belgekod") == null)) throw new CardRuleException("Panorama depo fişinde belge kodu boş; servis verilerini kontrol edin.", 422);
            foreach (var group in remote.GroupBy(r => r.Number("Belgekod")))
            {
                try
                {
                    var invoice = await store.Warehouse(p, group.ToList(), null, ct);
                    rows.Add(IncomingView(query, p, invoice, prices));
                }
                catch (ErpAccessDeniedException) { continue; }
            }
        }
        else if (query.Mode is 4 or 16)
        {
            // Collections are matched by Kod during execute, so every remote row needs one.
            if (remote.Any(r => r.GetValueOrDefault("Kod") == null)) throw new CardRuleException("Panorama tahsilat kodu boş; servis verilerini kontrol edin.", 422);
            foreach (var raw in remote)
            {
                try
                {
                    var collection = await store.Collection(p, raw, null, ct);
                    rows.Add(CollectionView(query, p, collection, prices));
                }
                catch (ErpAccessDeniedException) { continue; }
            }
        }
        else return await ControlList(query, p, remote, store, context, prices, ct);
        // The invoice flag covers invoice modes and modes 4 and 10, but not mode 16.
        return new { scope = Scope(context), rows, invoice = PanoramaIncomingRules.InvoiceMode(query.Mode) || query.Mode is 4 or 10, version = "incoming" };
    }

    private async Task<string> CompanyVersion(CancellationToken ct)
    {
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Single throws unless exactly one company row exists for the active company id.
        return CompanyVersion((await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single());
    }

    /// <summary>
    /// Only these four e-invoice columns feed the hash, and a missing column hashes as null.
    /// </summary>
    private static string CompanyVersion(Dictionary<string, object?> row) => CashCardStore.Version(new[] { "EfaturaKullanicisi", "EarsivKullanicisi", "EfaturaKismiIstisnaOtoYapilsin", "EfaturaTamIstisnaOtoYapilsin" }.ToDictionary(key => key, key => row.GetValueOrDefault(key)));

    /// <summary>
    /// Imports the selected incoming records. Each selected id is rebuilt from a fresh remote read,
    /// checked against its list token, and saved with a predicate that re-checks any row against
    /// that token. Listed failure types become ok=false entries, so one bad record does not stop
    /// the others.
    /// </summary>
    internal async Task<object> IncomingExecute(PanoramaExecute input, CancellationToken ct)
    {
        var mode = input.Filter.Mode;
        // Only invoice modes, mode 4 and mode 10 have a save flow.
        if (!PanoramaIncomingRules.InvoiceMode(mode) && mode is not 4 and not 10) throw new CardRuleException("Bu modun ERP kayıt akışı henüz doğrulanmadı.");
        var context = await Access(ct);
        if (input.Scope != Scope(context)) throw new CardRuleException("Kullanıcı veya şirket değişti. Listeyi yenileyin.");
        if (input.Versions == null || input.Versions.Count == 0) throw new ArgumentException("Aktarılacak kayıtları seçin.");
        await using var db = menu.SirketBaglantisiOlustur(); await db.OpenAsync(ct);
        await using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // The company row is read once and reused for every selected id.
        var companyRow = (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", context.CompanyId))).Single();
        var store = new PanoramaIncomingStore(db, context, menu.BolumNo ?? "", settings.CommandTimeoutSeconds);
        var p = await new PanoramaStore(db, context, settings.CommandTimeoutSeconds).Parameter(input.Filter.ParameterId, ct);
        var remote = await PanoramaRemoteReader.Read(p, input.Filter, ct);
        var results = new List<object>();
        foreach (var kv in input.Versions)
        {
            // Each entry pairs a record id with the version token the list issued for it.
            var (id, version) = kv;
            try
            {
                if (input.Filter.Mode == 4)
                {
                    // A collection that has left the remote list fails only this entry.
                    var raw = remote.SingleOrDefault(r => r.Number("Kod") == id) ?? throw new CardRuleException("Tahsilat artık listede bulunmuyor.");
                    var fresh = await store.Collection(p, raw, null, ct);
                    if (!Matches(version, input.Filter, p, fresh)) throw new CardRuleException("Tahsilat değişti. Listeyi yenileyin.");
                    // The predicate lets SaveCollection compare any row it re-reads with the same
                    // token.
                    results.Add(await store.SaveCollection(input.Filter, p, fresh, row => Matches(version, input.Filter, p, row), ct));
                    continue;
                }
                if (input.Filter.Mode == 10)
                {
                    var rowsForWarehouse = remote.Where(r => r.Number("Belgekod") == id).ToList();
                    if (rowsForWarehouse.Count == 0) throw new CardRuleException("Depo fişi artık listede bulunmuyor.");
                    var fresh = await store.Warehouse(p, rowsForWarehouse, null, ct);
                    if (!Matches(version, input.Filter, p, fresh)) throw new CardRuleException("Depo fişi değişti. Listeyi yenileyin.");
                    results.Add(await store.SaveWarehouse(input.Filter, p, fresh, row => Matches(version, input.Filter, p, row), ct));
                    continue;
                }
                var rows = remote.Where(r => r.Number("Belgekod") == id).ToList();
                if (rows.Count == 0) throw new CardRuleException("Panorama belgesi artık listede bulunmuyor. Listeyi yenileyin.");
                var invoice = await store.Invoice(p, rows, ct);
                // This must be set before Matches so the payload equals the one signed at listing
                // time.
                invoice["CompanyVersion"] = CompanyVersion(companyRow);
                if (!Matches(version, input.Filter, p, invoice)) throw new CardRuleException("Panorama belgesi veya ERP eşlemesi değişti. Listeyi yenileyin.");
                var customer = await store.Customer(invoice.Text("MusteriKod"), null, ct);
                // Remote customer records are fetched only when the ERP customer is missing and
                // CreateCustomers is on. When no options are sent, all options default to true.
                var remoteCustomers = customer == null && (input.Filter.Options ?? new PanoramaImportOptions(true, true, true, true, true)).CreateCustomers ? await PanoramaRemoteReader.Customers(p, invoice.Text("MusteriKod"), ct) : new List<PanoramaRow>();
                results.Add(await store.SaveInvoice(input.Filter, p, invoice, remoteCustomers, new PanoramaRow(companyRow), row => Matches(version, input.Filter, p, row), ct));
            }
            catch (CardRuleException e) { results.Add(new { id, ok = false, message = e.Message }); }
            catch (ErpAccessDeniedException) { results.Add(new { id, ok = false, message = "Kayıt veya eşlenen kart için yetkiniz bulunmuyor." }); }
            catch (ArgumentException e) { results.Add(new { id, ok = false, message = e.Message }); }
            catch (FormatException) { results.Add(new { id, ok = false, message = "Panorama sayısal veya tarih alanı okunamadı; kayıt geri alındı." }); }
            catch (OverflowException) { results.Add(new { id, ok = false, message = "Sayısal değer ERP aralığını aşıyor; kayıt geri alındı." }); }
            catch (SqlException) { results.Add(new { id, ok = false, message = "ERP kaydı oluşturulamadı; bu belgenin tüm değişiklikleri geri alındı." }); }
        }
        return new { data = results };
    }

    /// <summary>
    /// Turns a built invoice or warehouse slip into a list row with lines, totals, mapped ids and a
    /// Version token.
    /// </summary>
    private object IncomingView(PanoramaQuery query, PanoramaRow p, PanoramaRow invoice, bool prices)
    {
        var erp = invoice.GetValueOrDefault("ErpRecord") as PanoramaRow;
        var raw = (List<PanoramaRow>)invoice["Lines"];
        var lines = raw.Select(r => query.Mode == 10 ? PanoramaIncomingRules.WarehouseLine(r) : PanoramaIncomingRules.Line(r)).ToList();
        // Net and VAT totals are summed from the per-line amounts rather than taken from the
        // remote header.
        var rowsForTotals = lines.Select(PanoramaIncomingRules.Amounts).ToList();
        var mappings = invoice.GetValueOrDefault("Mappings") as List<PanoramaMapping> ?? new List<PanoramaMapping>();
        // Returns the mapped id only when exactly one row is mapped for the table and code. An
        // unmapped code, or an ambiguous one with two matching rows, gives 0.
        int Key(string table, string code, string key)
        {
            var rows = mappings.FirstOrDefault(m => m.Table == table && m.Value == code)?.Rows;
            return rows?.Count == 1 ? Convert.ToInt32(rows[0].GetValueOrDefault(key) ?? 0) : 0;
        }
        // amount is the remote Nettutar minus the ERP GenelToplam, so 1180 against a stored 1000
        // gives 180, and 1180 with no ERP record gives 1180. raw[index] lines up with lines
        // because lines is projected from raw in order. In mode 10, reservesStock needs Tur 0,
        // Harekettip 5 and Stoktip 1, and the due date equals the transaction date. The payment
        // key uses PaymentCode, or PaymentDays as invariant text when that is null.
        return new { id = (int)invoice.Number("Id"), date = invoice.Date("Islemtarihi"), dueDate = query.Mode == 10 ? invoice.Date("Islemtarihi") : invoice.Date("VadeTarihi"), code = invoice.Text("Matbuno"), reference = invoice.Text("Reference"), description = invoice.Text("Aciklama"), cms = erp == null ? "Kayıt edilecek." : "ERP " + erp.Text("No") + " numarası ile kayıtlı.", type = invoice.Text("Harekettip"), warehouse = query.Mode == 10 ? PanoramaIncomingRules.WarehouseLines(raw).LastOrDefault()?.Line.Depot ?? "" : invoice.Text("DepoKod"), warehouseId = mappings.LastOrDefault(m => m.Field == "target")?.Rows.FirstOrDefault()?.GetValueOrDefault("AmbarKodu"), customer = invoice.Text("MusteriKod"), customerName = invoice.Text("MusteriAdi"), product = invoice.Text("Stkod"), net = prices ? (decimal?)rowsForTotals.Sum(r => r.Number("Net")) : null, vat = prices ? (decimal?)rowsForTotals.Sum(r => r.Number("Kdv")) : null, total = prices ? (decimal?)invoice.Number("Nettutar") : null, compare = prices ? (decimal?)(erp?.Number("GenelToplam") ?? 0) : null, amount = prices ? (decimal?)(invoice.Number("Nettutar") - (erp?.Number("GenelToplam") ?? 0)) : null, needsAction = erp != null, source = invoice.Text("Tur"), version = Version(query, p, invoice), lines = lines.Select((line, index) => new { id = index + 1, code = line.MaterialCode, name = line.MaterialName, unit = line.Unit, quantity = line.Quantity, price = prices ? (decimal?)line.Price : null, vat = prices ? (decimal?)line.Vat : null, depot = line.Depot, discounts = prices ? line.Discounts : null, unitSequence = line.UnitSequence, factor = line.Factor, reservesStock = query.Mode == 10 && raw[index].Number("Tur") == 0 && raw[index].Number("Harekettip") == 5 && raw[index].Number("Stoktip") == 1, exchange = 1, exchangeRate = prices ? (decimal?)1 : null, materialId = Key("Malzemeler", line.MaterialCode, "MalzemeId"), paymentMethod = "", bankAccount = 0, branch = 0, paymentDay = query.Mode == 10 ? 0 : Key("OdemeTipleri", line.PaymentCode ?? line.PaymentDays.ToString(CultureInfo.InvariantCulture), "ID"), project = query.Mode == 10 ? 0 : Key("ProjeKodlari", p.Text("ProjeKodu"), "Id") }) };
    }

    /// <summary>
    /// Collections have no lines. needsAction marks collections that already have an ERP record.
    /// </summary>
    private object CollectionView(PanoramaQuery query, PanoramaRow p, PanoramaRow row, bool prices) => new { id = (int)row.Number("Id"), date = row.GetValueOrDefault("Islemtarihi"), code = row.Text("Makbuzno"), reference = row.Text("Reference"), customer = row.Text("Musterikod"), customerName = row.Text("MusteriAdi"), product = row.Text("Tahsilatstkod"), amount = prices ? (decimal?)row.Number("Tutar") : null, description = row.Text("Aciklama"), type = row.Text("Tip"), document = row.Text("Belgeno"), due = row.GetValueOrDefault("Vadetarihi"), bank = row.Text("Banka"), branch = row.Text("Bankasube"), debtor = row.Text("Esasborclu"), place = row.Text("Kesideyeri"), cheque = row.Text("Cekno"), distributor = row.Text("DagiticiKod"), needsAction = row.GetValueOrDefault("ErpRecord") != null, version = Version(query, p, row), lines = Array.Empty<object>() };

    /// <summary>
    /// Checks an outbound send that may have half finished. The document stays locked while its row
    /// is re-read and its token verified. An uncertain case is one whose attempt header still reads
    /// the START marker. Panorama is then searched on the document date for the expected reference,
    /// and a ten-minute ticket for ReleaseOutcome is returned.
    /// </summary>
    internal async Task<object> CheckOutcome(PanoramaOutcomeCheck input, CancellationToken ct)
    {
        var mode = input.Filter.Mode;
        Validate(input.Filter);
        if (!Outbound(mode)) throw new ArgumentException("Sonuç kontrolü ERP’den gönderilen belgeler içindir.");
        var context = await Access(ct);
        if (input.Scope != Scope(context)) throw new CardRuleException("Kullanıcı/şirket değişti. Listeyi yenileyin.");
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new PanoramaStore(db, context, settings.CommandTimeoutSeconds);
        // The lock is taken before the try, and Unlock uses CancellationToken.None, so the release
        // still runs when the request is cancelled.
        await store.Lock(mode, input.Id, ct);
        try
        {
            var p = await store.Parameter(input.Filter.ParameterId, ct);
            // A row that cannot be read for this user is reported as access denied.
            var row = (await store.Read(input.Filter, p, null, ct, input.Id)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!Matches(input.Version, input.Filter, p, row)) throw new CardRuleException("Belge veya firma tanımı değişti. Listeyi yenileyin.");
            var marker = $"Panorama {input.Filter.ParameterId}/{mode}/{input.Id}";
            var attempt = await store.Attempt(marker, ct);
            if (attempt == null || Convert.ToString(attempt["Header"]) != "Web App · " + marker + " START") return new { possible = false, message = "Bu belge için sonucu belirsiz bir gönderim bulunmuyor." };
            // Outbound modes map to the matching incoming read: 12 to 0, 13 to 2, and others to
            // 16. The window is the document's own date.
            var filter = input.Filter with { Mode = mode == 12 ? 0 : mode == 13 ? 2 : 16, Start = Convert.ToDateTime(row["Tarih"]).Date, End = Convert.ToDateTime(row["Tarih"]).Date };
            // For parameter "X", mode 17 and id 42, the reference is "X_CH_42", and for mode 12 it
            // is "X42".
            var reference = p.Text("Adi") + (mode == 17 ? "_CH_" : "") + input.Id;
            var rows = (await PanoramaRemoteReader.Read(p, filter, ct)).Where(r => r.Text("Referans") == reference).ToList();
            var prices = await PricesVisible(ct);
            // The ticket binds the filter, scope, document id, row and parameter hashes and
            // attempt id, and it expires ten minutes from now.
            var ticket = protection.CreateProtector("Quantum.Panorama.Outcome.v1").Protect(JsonSerializer.Serialize(new PanoramaOutcomeTicket(input.Filter, Scope(context), input.Id, CashCardStore.Version(row), CashCardStore.Version(p), Convert.ToInt32(attempt["Id"]), DateTimeOffset.UtcNow.AddMinutes(10))));
            // The record code falls back to Makbuzno when Matbuno is empty. The amount is Nettutar
            // for modes 12 and 13 and Tutar otherwise.
            return new { possible = true, ticket, reference, attempts = rows.Count, message = rows.Count > 0 ? "Bu referans Panorama’da bulundu. Kaydı kontrol edin; yeniden gönderim mevcut kaydı etkileyebilir." : "Bu tarih ve referans için Panorama’da kayıt bulunamadı. Uzak sistemdeki kaydı kontrol edin.", records = rows.Select((r, i) => new { id = i + 1, code = r.Text("Matbuno") == "" ? r.Text("Makbuzno") : r.Text("Matbuno"), customer = r.Text("Musterikod"), date = r.GetValueOrDefault("Islemtarihi"), amount = prices ? (decimal?)(mode is 12 or 13 ? r.Number("Nettutar") : r.Number("Tutar")) : null }) };
        }
        finally { await store.Unlock(mode, input.Id, CancellationToken.None); }
    }

    /// <summary>
    /// Reopens a send for retry after the user confirms having checked Panorama. Nothing is sent
    /// here, and only a RETRY audit entry is written.
    /// </summary>
    internal async Task<object> ReleaseOutcome(PanoramaOutcomeRelease input, CancellationToken ct)
    {
        if (!input.Confirmed) throw new ArgumentException("Panorama kaydını kontrol ettiğinizi onaylayın.");
        PanoramaOutcomeTicket t;
        // A ticket that deserializes to null is treated like an undecryptable one.
        try { t = JsonSerializer.Deserialize<PanoramaOutcomeTicket>(protection.CreateProtector("Quantum.Panorama.Outcome.v1").Unprotect(input.Ticket)) ?? throw new CryptographicException(); }
        catch (CryptographicException) { throw new CardRuleException("Sonuç kontrolü geçersiz veya süresi dolmuş. Yeniden kontrol edin."); }
        var context = await Access(ct);
        // An expired ticket or one from another user or company is rejected before any database
        // work.
        if (t.Scope != Scope(context) || t.Until < DateTimeOffset.UtcNow) throw new CardRuleException("Oturum veya sonuç kontrolü süresi değişti. Yeniden kontrol edin.");
        if (!Outbound(t.Filter.Mode)) throw new ArgumentException("Gönderim modu geçersiz.");
        await using var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new PanoramaStore(db, context, settings.CommandTimeoutSeconds);
        await store.Lock(t.Filter.Mode, t.Id, ct);
        try
        {
            // Reads and the audit write share one serializable transaction. If any check throws
            // before CommitAsync, disposal rolls back.
            await using var tx = db.BeginTransaction(IsolationLevel.Serializable);
            var p = await store.Parameter(t.Filter.ParameterId, ct, tx);
            var row = (await store.Read(t.Filter, p, tx, ct, t.Id)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Compares the current hashes with the ticket, so a document or parameter edited since
            // the check is refused.
            if (CashCardStore.Version(p) != t.ParameterHash || CashCardStore.Version(row) != t.LocalHash) throw new CardRuleException("Belge veya firma tanımı değişti. Yeniden kontrol edin.");
            var marker = $"Panorama {t.Filter.ParameterId}/{t.Filter.Mode}/{t.Id}";
            var attempt = await store.Attempt(marker, ct, tx);
            // The attempt must still be the same one and still carry the START header.
            if (attempt == null || Convert.ToInt32(attempt["Id"]) != t.AttemptId || Convert.ToString(attempt["Header"]) != "Web App · " + marker + " START") throw new CardRuleException("Gönderim durumu değişti. Listeyi yenileyin.");
            await store.Audit(t.Id, marker + " RETRY", ct, tx);
            await tx.CommitAsync(ct);
            return new { ok = true, message = "Gönderim, kullanıcı kontrolüyle yeniden denemeye açıldı. Otomatik gönderim yapılmadı." };
        }
        finally { await store.Unlock(t.Filter.Mode, t.Id, CancellationToken.None); }
    }
}
