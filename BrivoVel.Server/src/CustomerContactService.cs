/*
 * Serves contact records under two entry points: per customer (List, Open, Save, Unlink) and a
 * company-wide directory (Directory*, Switchboard). Each public method first runs an authorization
 * gate: Demand for the customer path, DemandDirectory for the directory path. It then either
 * answers from the Demo* helpers or opens a fresh company connection and delegates to a
 * CustomerContactStore built by Store. Rows the store touches are filtered through the Access
 * predicate. The Scope string is returned when a form opens and must come back unchanged on save.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CustomerContactService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, SqlCustomerReader customers)
{
    /// <summary>
    /// The fields copy the primary-constructor parameters. In Switchboard a local named settings
    /// hides the settings field after it is declared, but Demo, Scope and Store still read the
    /// field.
    /// </summary>
    private FormMenu menu = menu;
    private ErpIdentityService identities = identities;
    private ErpDatabaseSettings settings = settings;
    private IConfiguration config = config;
    private SqlCustomerReader customers = customers;
    /// <summary>
    /// Directory gate that checks "Oku" and then the requested operation under the same code. In
    /// demo mode any operation other than "Oku" is refused outright.
    /// </summary>
    private async Task DemandDirectory(string operation, CancellationToken ct)
    {
        if (Demo)
        {
            if (operation != "Oku") throw new ErpAccessDeniedException();
            return;
        }
        await menu.CariYetkileriniYukleAsync(ct);
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "26-1-1")
            || !await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "26-1-1")) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Demo mode skips the database and returns no rows with every permission false. Otherwise rows
    /// come from the store and are filtered by Access.
    /// </summary>
    internal async Task<object> Directory(CancellationToken ct)
    {
        await DemandDirectory("Oku", ct); var rows = new List<Dictionary<string, object?>>();
        if (!Demo) { using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); rows = await Store(c).Directory(Access, ct); }
        return new { rows, fields = CustomerContactRules.Fields, permissions = Demo ? new { create = false, update = false, remove = false } : await Permissions(ct), scope = Scope, demo = Demo };
    }
    /// <summary>
    /// An id of 0 needs "Ekle" permission; demo mode is refused even after the gate passes. For an
    /// existing id, the linked customer is taken from the directory row's CariId, or left at 0 when
    /// absent. Open then repeats the directory gate with that customer.
    /// </summary>
    internal async Task<object> DirectoryOpen(int id, CancellationToken ct)
    {
        await DemandDirectory(id == 0 ? "Ekle" : "Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        var customer = 0;
        if (id > 0)
        {
            using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            var row = await Store(c).DirectoryRow(id, Access, ct);
            customer = Convert.ToInt32(row.GetValueOrDefault("CariId") ?? 0);
        }
        return await Open(customer, id, ct, true);
    }
    /// <summary>
    /// Validation runs before any permission lookups. A mismatched Scope rejects a form opened
    /// under another user or company session.
    /// </summary>
    internal async Task<object> DirectorySave(ContactSave input, CancellationToken ct)
    {
        CustomerContactRules.Validate(input, true);
        await DemandDirectory(input.Id == 0 ? "Ekle" : "Duzenle", ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden açın.");
        if (input.LinkedCustomerId > 0)
        {
            await Demand(input.LinkedCustomerId, "Oku", ct);
            // Marking the contact as the default ("VarsayilanIletisim" == "true") on a linked
            // customer also needs customer write rights.
            if (input.Values.GetValueOrDefault("VarsayilanIletisim") == "true" && !await identities.CanWriteCustomerAsync(menu.AktifKullanici, true, ct)) throw new ErpAccessDeniedException();
        }
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = Store(c);
        var id = await store.Save(input, Access, ct, true, menu.BolumNo);
        return new { id };
    }
    internal async Task<object> DirectoryDelete(ContactUnlink input, CancellationToken ct)
    {
        await DemandDirectory("Cikar", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = Store(c);
        await store.DirectoryDelete(input, Access, ct); return new { deleted = true };
    }
    /// <summary>
    /// Needs both "Oku" and "Ekle" directory rights.
    /// </summary>
    internal async Task<object> Switchboard(ContactSwitchboardRequest input, CancellationToken ct)
    {
        await DemandDirectory("Oku", ct); await DemandDirectory("Ekle", ct);
        // 1753 is the earliest year SQL Server's datetime type accepts. A range ending before it
        // starts is rejected.
        if (input.Scope != Scope || input.From.Year < 1753 || input.To < input.From) throw new CardRuleException("Santral tarih aralığı veya oturum geçersiz.");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = Store(c);
        // The first row of the parameters table supplies the API key and the switchboard id. A
        // missing row throws before any HTTP call is made.
        var settings = (await store.Rows(null, "SELECT TOP(1) SanalSantralApiKey,SantralId FROM dbo.TopluMesajParametreleri", ct)).FirstOrDefault() ?? throw new CardRuleException("ERP toplu mesaj parametreleri bulunamadı.");
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        List<ContactSwitchboardCall> calls;
        // Transport, timeout and JSON failures become CardRuleException with 502 or 504. The
        // TaskCanceledException filter turns only the client's own two-minute timeout into 504, so
        // a caller cancellation still propagates. ImportCalls runs only after a complete read.
        try { calls = await ContactSwitchboardClient.Read(client, Convert.ToString(settings["SanalSantralApiKey"]) ?? "", Convert.ToString(settings["SantralId"]) ?? "", input.From, input.To, ct); }
        catch (HttpRequestException) { throw new CardRuleException("Sanal santrale erişilemedi. Yerel kayıtlar değiştirilmedi.", 502); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw new CardRuleException("Sanal santral yanıtı zamanında alınamadı. Yerel kayıtlar değiştirilmedi.", 504); }
        catch (System.Text.Json.JsonException) { throw new CardRuleException("Sanal santral yanıtı okunamadı. Yerel kayıtlar değiştirilmedi.", 502); }
        return await store.ImportCalls(calls, input.AddContacts, Access, ct);
    }
    /// <summary>
    /// Demo mode applies when the ERP database is not configured or when the Platform:ForceDemo
    /// flag is set.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Ties a form to a session; for example, user 7 in company 3 gives "7:3:contacts".
    /// </summary>
    private string Scope => Demo ? "demo:contacts" : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:contacts";
    /// <summary>
    /// Customer gate, which rejects ids of 0 or less with a prompt to save the customer first. In
    /// demo mode only the demo card lookup runs.
    /// </summary>
    private async Task Demand(int customerId, string operation, CancellationToken ct)
    {
        if (customerId <= 0) throw new CardRuleException("Kişi işlemleri için önce cari hesabı kaydedin.");
        if (Demo) { DemoCustomerCards.Read(customerId); return; }
        await menu.CariYetkileriniYukleAsync(ct);
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "26-1-1")
            || !await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "26-1-1")) throw new ErpAccessDeniedException();
        // After the permission checks, the customer is read through the customer reader with an id
        // filter and a page size of 1. A result other than exactly one item is treated as access
        // denied, so the reader's own visibility rules also apply here.
        var filter = System.Text.Json.JsonSerializer.Serialize(new[] { new { field = "id", op = "eq", value = customerId.ToString() } });
        var page = await customers.ReadAsync(new(null, 1, 1, "all", "all", null, null, "code", false, null, null, null, filter, null, null), ct);
        if (page.Items.Count != 1) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Demo mode grants all three flags; otherwise each is a separate sequential permission lookup.
    /// </summary>
    private async Task<object> Permissions(CancellationToken ct)
        => Demo ? new { create = true, update = true, remove = true }
            : new { create = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "26-1-1"),
                    update = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "26-1-1"),
                    remove = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "26-1-1") };
    /// <summary>
    /// Each call builds a new store bound to the given connection, the company, the user, the scope
    /// and the configured command timeout.
    /// </summary>
    private CustomerContactStore Store(SqlConnection c) => new(c, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, Scope, settings.CommandTimeoutSeconds);
    /// <summary>
    /// Admins see every row. For anyone else, an empty YetkiKodu or BolumKodu passes that test, a
    /// non-empty one must appear in the user's lists, and the row's Turu must not be a closed
    /// customer type. Example: YetkiKodu "", BolumKodu "B2" for a user without "B2" gives false.
    /// </summary>
    private bool Access(Dictionary<string, object?> row)
    {
        string s(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        return menu.AktifKullanici.Admin || ((s("YetkiKodu") == "" || menu.KullaniciYetkiKodlari.Contains(s("YetkiKodu"))) && (s("BolumKodu") == "" || menu.KullaniciYetkiliSirketBolumleri.Contains(s("BolumKodu"))) && !menu.KapaliCariTurleri.Contains(Convert.ToInt16(row.GetValueOrDefault("Turu") ?? 0)));
    }
    /// <summary>
    /// The demo branch returns the demo contacts with demo-mode permissions, which are all true.
    /// </summary>
    internal async Task<object> List(int customerId, CancellationToken ct)
    {
        await Demand(customerId, "Oku", ct);
        if (Demo) return new { rows = DemoCustomerContacts.List(customerId), fields = CustomerContactRules.Fields, permissions = await Permissions(ct), scope = Scope, demo = true };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = Store(c);
        var rows = await store.List(customerId, ct);
        return new { rows, fields = CustomerContactRules.Fields, permissions = await Permissions(ct), scope = Scope, demo = false };
    }
    /// <summary>
    /// Negative ids give 400 and an id of 0 opens a new contact. The directory path gates on "Oku"
    /// or "Ekle"; the customer path gates on "Ekle" or "Duzenle".
    /// </summary>
    internal async Task<object> Open(int customerId, int id, CancellationToken ct, bool directory = false)
    {
        if (id < 0) throw new CardRuleException("Kişi kimliği geçersiz.", 400);
        if (directory) await DemandDirectory(id == 0 ? "Ekle" : "Oku", ct); else await Demand(customerId, id == 0 ? "Ekle" : "Duzenle", ct);
        if (Demo) return DemoCustomerContacts.Open(customerId, id, Scope);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        // A new contact starts from an empty row and the rule defaults; an existing one is read
        // along with its photo.
        var row = id == 0 ? new() : await store.Open(id, customerId, null, ct);
        var text = id == 0 ? CustomerContactRules.Defaults() : CustomerContactStore.Text(row);
        byte[]? photo = id == 0 ? null : await store.Photo(id, ct);
        var jobs = await store.Rows(null, "SELECT DISTINCT SahisMeslek FROM dbo.Rehber WHERE SirketKodu=@company AND ISNULL(SahisMeslek,'')<>'' ORDER BY SahisMeslek", ct, ("@company", menu.SirketNo));
        // A directory form with no customer takes the session's BolumNo as its section. Otherwise
        // Single() requires exactly one matching customer row in the company.
        var parent = directory && customerId == 0 ? new Dictionary<string, object?> { ["BolumKodu"] = menu.BolumNo ?? "" } : (await store.Rows(null, "SELECT BolumKodu,Kodu,Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", menu.SirketNo))).Single();
        var numbers = await ErpNumbering.Read(c, null, new(menu.SirketNo, menu.AktifKullanici.Id, Convert.ToString(parent["BolumKodu"]) ?? "", 17, 210), ct);
        // For new contacts the first "standard" numbering entry pre-fills Kodu with its preview;
        // if there is none, numberMode becomes "manual".
        var preferred = id == 0 ? numbers.FirstOrDefault(n => n.Mode == "standard") : null;
        if (id == 0 && preferred != null) text["Kodu"] = preferred.Preview;
        var lookups = new Dictionary<string, object?>();
        // Table and column names come from this fixed array; only the company code is
        // parameterized.
        foreach (var (field, table) in new[] { ("GrupKodu", "CariGruplari"), ("AltGrupKodu", "CariAltGruplari") })
            lookups[field] = (await store.Rows(null, $"SELECT [{field}] FROM dbo.[{table}] WHERE SirketKodu=@company ORDER BY [{field}]", ct, ("@company", menu.SirketNo))).Select(r => r[field]).ToArray();
        // The contact version and the parent version are sent back so later saves and unlinks can
        // compare against them; there is no parent version when no customer is linked.
        var version = CustomerContactStore.Version(row);
        var parentVersion = customerId == 0 ? "" : await store.ParentVersion(customerId, ct);
        // A photo is sent only when its MIME type is recognized, as a base64 data URL.
        string? image = photo != null && CustomerContactRules.Mime(photo) is string mime
            ? $"data:{mime};base64,{Convert.ToBase64String(photo)}" : null;
        return new { id, customerId, linkedCustomerId = customerId, parentCode = parent.GetValueOrDefault("Kodu"),
            parentName = parent.GetValueOrDefault("Adi"), row = lookups, version, parentVersion, scope = Scope,
            values = text, fields = CustomerContactRules.Fields, photo = image,
            jobs = jobs.Select(r => r["SahisMeslek"]), numbers, numberId = preferred?.Id ?? 0,
            numberMode = preferred == null ? "manual" : "standard" };
    }
    /// <summary>
    /// When the linked customer differs from the owning customer, "Duzenle" rights on the linked
    /// one are also required. The default-contact write check is skipped in demo mode.
    /// </summary>
    internal async Task<object> Save(ContactSave input, CancellationToken ct)
    {
        CustomerContactRules.Validate(input);
        await Demand(input.CustomerId, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        if (input.LinkedCustomerId > 0 && input.LinkedCustomerId != input.CustomerId) await Demand(input.LinkedCustomerId, "Duzenle", ct);
        if (!Demo && input.LinkedCustomerId > 0 && input.Values.GetValueOrDefault("VarsayilanIletisim") == "true" && !await identities.CanWriteCustomerAsync(menu.AktifKullanici, true, ct)) throw new ErpAccessDeniedException();
        if (Demo) return new { id = DemoCustomerContacts.Save(input, Scope) };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = Store(c);
        var id = await store.Save(input, Access, ct); return new { id };
    }
    /// <summary>
    /// Returns the current version and scope so the client can confirm that the unlink targets an
    /// unchanged row.
    /// </summary>
    internal async Task<object> UnlinkPreview(int customerId, int id, CancellationToken ct)
    {
        await Demand(customerId, "Cikar", ct);
        if (Demo) return DemoCustomerContacts.Preview(customerId, id, Scope);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var row = await Store(c).Open(id, customerId, null, ct);
        return new { id, version = CustomerContactStore.Version(row), scope = Scope };
    }
    internal async Task<object> Unlink(ContactUnlink input, CancellationToken ct)
    {
        await Demand(input.CustomerId, "Cikar", ct);
        if (Demo) { DemoCustomerContacts.Unlink(input, Scope); return new { id = input.Id }; }
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c).Unlink(input, Access, ct);
        return new { id = input.Id };
    }
    /// <summary>
    /// In demo mode the version is a fingerprint of the demo customer card.
    /// </summary>
    internal async Task<object> ParentVersion(int customerId, CancellationToken ct)
    {
        await Demand(customerId, "Oku", ct);
        if (Demo) return new { version = CustomerCardRules.Fingerprint(DemoCustomerCards.Read(customerId)) };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { version = await Store(c).ParentVersion(customerId, ct) };
    }
}
