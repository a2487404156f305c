/*
 * Runs the payment-link workflow. Each public method first checks the caller's right for its
 * action, then opens a company connection and works through a CrmPaymentStore built with the
 * caller's customer access, calling the remote CRM only where needed. Before the remote call,
 * creation asks the store to prepare a record and a request id, and it applies the remote answer
 * afterwards. Retry rebuilds a pending request and sends it through that same path, and Sync
 * applies the remote list one row at a time.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CrmPaymentService(FormMenu menu, CrmAccess access, ErpIdentityService identities, ErpDatabaseSettings settings, IWebHostEnvironment environment, CrmPaymentClient client, CustomerVoucherService vouchers)
{
    /// <summary>
    /// A new store is built for each connection and is bound to the active company number and this
    /// request's customer access, so it must not outlive c.
    /// </summary>
    private CrmPaymentStore Store(SqlConnection c, CustomerAccess customerAccess) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, customerAccess);

    /// <summary>
    /// Reads the company's CRM address and login from the system database. The URL loses trailing
    /// slashes and must be absolute http or https, and a blank user or password is also refused;
    /// both failures give 409 before any remote call.
    /// </summary>
    private async Task<CrmPaymentCredentials> Credentials(CancellationToken ct)
    {
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var r = (await SqlRowReader.Read(c, null, "SELECT CrmUrl,CrmUserName,CrmUserPass FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        var url = Convert.ToString(r["CrmUrl"])?.TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var endpoint) || endpoint.Scheme is not ("https" or "http")) throw new CardRuleException("CRM URL tanımlı değil veya geçersiz. Şirket ayarlarını kontrol edin.", 409);
        var user = Convert.ToString(r["CrmUserName"]);
        var pass = Convert.ToString(r["CrmUserPass"]);
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass)) throw new CardRuleException("CRM kullanıcı adı veya şifre tanımlı değil.", 409);
        return new(endpoint, user, pass);
    }

    internal async Task<object> List(CancellationToken ct)
    {
        await access.Demand("26-2-4", "Oku", ct);
        // The catalog file is read on every call, and the matching entry is cloned because the
        // document is disposed when the method ends.
        using var catalog = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath, "Configuration", "crm-catalog.json"), ct));
        var rows = new List<Dictionary<string, object?>>();
        if (!access.Demo)
        {
            var customerAccess = await access.Customers(ct);
            await using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            rows = await Store(c, customerAccess).List(ct, menu.AktifKullanici.Id);
        }
        var item = catalog.RootElement.GetProperty("catalog").EnumerateArray().Single(m => m.GetProperty("kind").GetString() == "payment-links");
        // register is true only outside demo mode, when the user may edit here and also holds Ekle
        // on 4-2-1 through the identity service.
        return new { catalog = item.Clone(), rows, tenant = access.Scope, demo = access.Demo, can = new { add = await access.Allowed("26-2-4", "Ekle", ct), remove = await access.Allowed("26-2-4", "Cikar", ct), update = await access.Allowed("26-2-4", "Duzenle", ct), register = !access.Demo && await access.Allowed("26-2-4", "Duzenle", ct) && await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "4-2-1") } };
    }

    internal async Task<object> Customers(string search, CancellationToken ct)
    {
        await access.Demand("26-2-4", "Oku", ct);
        // In demo mode the database is not read and the customer list is empty.
        if (access.Demo) return new { customers = Array.Empty<object>() };
        var customerAccess = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, customerAccess).Customers(search, ct);
    }

    internal async Task<object> Card(int id, CancellationToken ct)
    {
        await access.Demand("26-2-4", "Oku", ct);
        // Demo mode has no stored records, so opening a card ends as a 403.
        if (access.Demo) throw new ErpAccessDeniedException();
        var customerAccess = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var data = await Store(c, customerAccess).Open(id, null, ct);
        return new { id, record = CardRecordValues.Text(data), version = CardRecordValues.Version(data), tenant = access.Scope };
    }

    internal async Task<object> ValidateCreate(CrmPaymentCreate input, CancellationToken ct)
    {
        await access.Write("26-2-4", "Ekle", input.Scope, ct);
        // Uses the same trimming and null-to-empty rule as Create, so validation checks what
        // Create would pass on.
        input = input with { Description = input.Description?.Trim() ?? "", Note = input.Note?.Trim() ?? "" };
        // Called only for its checks, so a missing or invalid CRM setup fails validation with 409
        // even though nothing is sent.
        await Credentials(ct);
        var customerAccess = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, customerAccess).ValidateCreate(input, menu.AktifKullanici.DisplayName, ct);
        return new { valid = true };
    }

    internal async Task<object> Create(CrmPaymentCreate input, CancellationToken ct)
    {
        await access.Write("26-2-4", "Ekle", input.Scope, ct);
        input = input with { Description = input.Description?.Trim() ?? "", Note = input.Note?.Trim() ?? "" };
        // The amount is parsed before any credentials or connection are used, so a bad amount
        // fails early.
        var amount = CrmPaymentRules.Amount(input.Amount);
        var credentials = await Credentials(ct);
        var customerAccess = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, customerAccess);
        // Prepare returns the local id, the request id for the CRM, and whether this input already
        // has a record.
        var (id, crmRequestId, existing) = await store.Prepare(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        if (existing)
        {
            var row = await store.Open(id, null, ct);
            return new { id, link = row["Link"], existing = true };
        }
        var remote = await client.Create(credentials, input.CustomerId > 0 ? input.CustomerId : null, amount, input.Description, input.Note, crmRequestId, ct);
        // Passing id and crmRequestId ties the remote answer to the prepared row. If client.Create
        // throws, Apply is not reached and the row stays as Prepare left it.
        await store.Apply(remote, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, id, crmRequestId);
        return new { id, link = remote.Link, existing = false };
    }

    internal async Task<object> Retry(CrmCommand input, CancellationToken ct)
    {
        await access.Write("26-2-4", "Ekle", input.Scope, ct);
        var customerAccess = await access.Customers(ct);
        CrmPaymentCreate request;
        // This connection closes before Create runs, because Create opens its own connection.
        await using (var c = menu.SirketBaglantisiOlustur())
        {
            await c.OpenAsync(ct);
            request = await Store(c, customerAccess).Pending(input.Id, menu.AktifKullanici.Id, input.Scope, ct);
        }
        // Going through Create repeats the permission check using the scope from the rebuilt
        // request.
        return await Create(request, ct);
    }

    internal async Task<object> Sync(CrmCommand input, CancellationToken ct)
    {
        await access.Write("26-2-4", "Duzenle", input.Scope, ct);
        var credentials = await Credentials(ct);
        var remote = await client.List(credentials, ct);
        var customerAccess = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, customerAccess);
        int added = 0, updated = 0, failed = 0;
        foreach (var row in remote)
        {
            // Rows without a key are skipped and counted nowhere, so added + updated + failed can
            // be less than the length of the remote list.
            if (string.IsNullOrWhiteSpace(row.Anahtar)) continue;
            try
            {
                // Apply returns true for an insert and false for an update. For example, three
                // inserts and one update give added 3 and updated 1.
                var inserted = await store.Apply(row, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
                if (inserted) added++;
                else updated++;
            }
            // Çok şirketli hesapta merkez bir link ERP'de erişilemeyen cari/kullanıcıya bağlı olabilir.
            catch (ErpAccessDeniedException) { failed++; }
            catch (CardRuleException) { failed++; }
        }
        // Any other exception stops the loop and leaves the method, so the counts are returned
        // only when every row was handled.
        return new
        {
            added,
            updated,
            failed,
            message = failed > 0 ? "Bazı merkez kayıtları kullanıcı/şirket kapsamı veya ERP alan doğrulaması nedeniyle eşlenmedi. Hiçbiri daha geniş yetkiyle aktarılmadı." : "Senkronizasyon tamamlandı."
        };
    }

    internal async Task<object> Delete(CrmCommand input, CancellationToken ct)
    {
        await access.Write("26-2-4", "Cikar", input.Scope, ct);
        var customerAccess = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, customerAccess).Delete(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { deleted = true };
    }

    internal async Task<object> SettlementOptions(int id, CancellationToken ct)
    {
        // Checks Duzenle first, and then Card adds its own Oku check and its demo refusal. The
        // card result is returned as invoice next to the voucher options.
        await access.Demand("26-2-4", "Duzenle", ct);
        var card = await Card(id, ct);
        var invoice = card;
        return new { invoice, options = await vouchers.CrmPaymentOptions(ct) };
    }

    internal async Task<object> Settle(CrmPaymentSettlement input, CancellationToken ct)
    {
        await access.Write("26-2-4", "Duzenle", input.Scope, ct);
        // Number is trimmed, with null made empty, before the voucher service settles the payment
        // under the caller's customer access.
        return await vouchers.CrmPaymentSettle(input with { Number = input.Number?.Trim() ?? "" }, await access.Customers(ct), ct);
    }
}
