/*
 * Serves the purchase-invoice dispute console and the dispute panel opened from sales or purchase
 * invoices. Each entry point checks rights through Access, opens a company database connection and
 * hands the work to PurchaseDisputeStore. Company dispute settings and the user list come from the
 * system database through Configuration. Commands must carry a scope string built from user,
 * company and program, so a screen opened under another login or company is refused. Batch writes
 * repeat the access and settings checks inside the store's callback and abort if either changed.
 * Access refuses demo mode, so only List answers there, with an empty result.
 */
using BrivoVel.Application;
using System.Data.Common;
using System.Text.Json;

namespace BrivoVel.Server;

sealed class PurchaseDisputeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, SqlInvoiceReader invoices)
{
    private FormMenu menu = menu;
    private ErpIdentityService number = identities;
    private ErpDatabaseSettings config = settings;
    private Microsoft.Extensions.Configuration.IConfiguration configuration = configuration;
    private SqlInvoiceReader invoices = invoices;
    private const string Program = "3-4-2";
    /// <summary>
    /// Evaluated on every use and not cached: true when the database settings are not configured or
    /// Platform:ForceDemo is set.
    /// </summary>
    private bool Demo => !this.config.Configured || this.configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins user id, company id, company number and program code, for example "7:3:12:3-4-2".
    /// Commands echo it back so that a changed login or company is detected.
    /// </summary>
    private string Scope => $"{this.menu.AktifKullanici.Id}:{this.menu.AktifSirket.Id}:{this.menu.SirketNo}:{Program}";
    private string ScopeFor(string program) => $"{this.menu.AktifKullanici.Id}:{this.menu.AktifSirket.Id}:{this.menu.SirketNo}:{program}";

    /// <summary>
    /// Loads the menu state and requires a current user who may use the company. Non-admins also
    /// need exactly one user row whose price and amount fields flag is not true. The returned
    /// context carries the rights for the program passed in.
    /// </summary>
    private async Task<BankContext> Access(CancellationToken ct, string program = Program)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda mali kayıt yapılmaz.");
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Rights are fetched for the given program, so invoice entry points are checked against
        // the invoice program and not 3-4-2.
        var access = await number.CustomersAsync(user, menu.SirketNo, ct, program);
        if (!await number.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        if (!user.Admin)
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var owner = await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", config.CommandTimeoutSeconds, ct, ("@id", user.Id));
            // No row, several rows or a true flag deny access. A null flag passes.
            if (owner.Count != 1 || owner[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        }
        return new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access);
    }

    /// <summary>
    /// The active flag counts only when it is exactly boolean true. Tolerance type and waiting days
    /// are cast to int, which truncates any fraction.
    /// </summary>
    internal static PurchaseDisputeOptions Options(Dictionary<string, object> company) => new(
        company.GetValueOrDefault("AlisFaturaUyusmazlikAktif") is true,
        (int)PurchaseDisputeStore.N(company, "AlisFaturaToleransTipi"),
        PurchaseDisputeStore.N(company, "AlisFaturaToleransTutar"),
        PurchaseDisputeStore.N(company, "AlisFaturaToleransYuzde"),
        (int)PurchaseDisputeStore.N(company, "AlisFaturaBlokBeklemeGun"));

    /// <summary>
    /// Reads the settings and all users over one system connection. A missing company row denies
    /// access.
    /// </summary>
    private async Task<(PurchaseDisputeOptions Config, List<Dictionary<string, object>> Users, bool SalesReturnInPurchase)> Configuration(CancellationToken ct)
    {
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null, "SELECT AlisFaturaUyusmazlikAktif,AlisFaturaToleransTipi,AlisFaturaToleransTutar,AlisFaturaToleransYuzde,AlisFaturaBlokBeklemeGun,SatisIadeIslemleriAlimIcındeGorunsun FROM dbo.Sirketler WHERE ID=@id", config.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        var company = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var options = Options(company);
        // Users are ordered by name, then id, and each row exposes the keys id and name.
        return (options, await SqlRowReader.Read(system, null, "SELECT ID id,AdiSoyadi name FROM dbo.Kullanicilar ORDER BY AdiSoyadi,ID", config.CommandTimeoutSeconds, ct), company.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is true);
    }

    internal async Task<object> List(DateTime? from, DateTime? to, int status, CancellationToken ct)
    {
        var today = DateTime.Today;
        if (Demo)
        {
            // Demo answer: empty lists, disabled options, and a range from the first day of the
            // current month to today.
            return new { Disputes = Array.Empty<object>(), Users = Array.Empty<object>(), Configured = new PurchaseDisputeOptions(false, 0, 0m, 0m, 0), Scope = "demo", CanUpdate = true, From = new DateTime(today.Year, today.Month, 1).ToString("yyyy-MM-dd"), To = today.ToString("yyyy-MM-dd") };
        }
        var ctx = await Access(ct);
        var config = await Configuration(ct);
        using var contract = menu.SirketBaglantisiOlustur();
        await contract.OpenAsync(ct);
        var store = new PurchaseDisputeStore(contract, ctx, this.config.CommandTimeoutSeconds);
        // Missing bounds default to the current month so far. A call on the 18th with no dates
        // covers the 1st through the 18th.
        var disputes = await store.List(from ?? new DateTime(today.Year, today.Month, 1), to ?? today, status, ct);
        var names = config.Users.ToDictionary(r => Convert.ToInt32(r["id"]), r => r["name"]);
        foreach (var row in disputes)
        {
            var responsible = row.GetValueOrDefault("SorumluKullaniciId");
            // A responsible id that is not in the user list yields null from GetValueOrDefault.
            row["Sorumlu"] = responsible is null ? "" : names.GetValueOrDefault(Convert.ToInt32(responsible))!;
            // Type 3 rows are shown as sales unless the company lists sales returns among
            // purchases. Every other type is purchases. The value matches the kinds accepted by
            // InvoiceProgram.
            row["Kind"] = PurchaseDisputeStore.N(row, "Turu") == 3 && !config.SalesReturnInPurchase ? "sales" : "purchases";
        }
        return new { Disputes = disputes, Users = config.Users, Configured = config.Config, Scope, CanUpdate = false, From = (from ?? new DateTime(today.Year, today.Month, 1)).ToString("yyyy-MM-dd"), To = (to ?? today).ToString("yyyy-MM-dd") };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        var ctx = await Access(ct);
        using var contract = menu.SirketBaglantisiOlustur();
        await contract.OpenAsync(ct);
        return await new PurchaseDisputeStore(contract, ctx, config.CommandTimeoutSeconds).Open(id, ct);
    }

    internal async Task<object> Command(PurchaseDisputeCommand input, CancellationToken ct) =>
        await this.Commands([input], Program, ct);

    /// <summary>
    /// Any kind other than these two throws before any access check runs.
    /// </summary>
    private static string InvoiceProgram(string kind) => kind switch
    {
        "sales" => "2-2-1",
        "purchases" => "3-2-1",
        _ => throw new ArgumentException("Fatura modu geçersiz.")
    };

    /// <summary>
    /// Confirms that the invoice is visible to the user by running the invoice list query filtered
    /// on this id, page 1, size 1. Any total other than exactly one denies access.
    /// </summary>
    private async Task InvoiceScope(string kind, int id, CancellationToken ct)
    {
        var filter = new[] { new GridFilter("id", "eq", id.ToString()) };
        var page = await invoices.Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null, JsonSerializer.Serialize(filter), null, null, "all", 0, "all"), ct);
        if (page.Total != 1) throw new ErpAccessDeniedException();
    }

    internal async Task<object> InvoiceOpen(string kind, int id, CancellationToken ct)
    {
        var program = InvoiceProgram(kind);
        var ctx = await Access(ct, program);
        // The visibility check runs after Access, so demo mode and missing rights fail first.
        await InvoiceScope(kind, id, ct);
        using var contract = menu.SirketBaglantisiOlustur();
        await contract.OpenAsync(ct);
        var config = await Configuration(ct);
        return new
        {
            Scope = ScopeFor(program),
            Configured = config.Config,
            data = await new PurchaseDisputeStore(contract, ctx, this.config.CommandTimeoutSeconds).Open(id, ct)
        };
    }

    internal async Task<object> InvoiceCommands(string kind, PurchaseDisputeCommand[] inputs, CancellationToken ct)
    {
        // Called only to validate the kind, so a bad kind throws before any invoice is read.
        InvoiceProgram(kind);
        // Every invoice is checked before Commands runs. The first invisible one rejects the whole
        // batch before anything is written.
        foreach (var input in inputs) await InvoiceScope(kind, input.Id, ct);
        return await this.Commands(inputs, InvoiceProgram(kind), ct);
    }

    internal async Task<object> PrepareInvoices(string kind, int[] ids, CancellationToken ct)
    {
        var program = InvoiceProgram(kind);
        var account = await Access(ct, program);
        using var contract = menu.SirketBaglantisiOlustur();
        await contract.OpenAsync(ct);
        var commands = new List<object>(); var skipped = 0;
        // Distinct makes a repeated id produce one command. For ids [5,5,8] where 8 has Durumu 1,
        // the result is one command and Skipped 1.
        foreach (var id in ids.Distinct())
        {
            await InvoiceScope(kind, id, ct);
            var row = await SqlRowReader.Read(contract, null, "SELECT Turu,Durumu FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company", config.CommandTimeoutSeconds, ct, ("@id", id), ("@company", account.Company));
            if (row.Count != 1) throw new ErpAccessDeniedException();
            // Only types 1 to 4 with Durumu 0 are prepared. Others are counted as skipped and do
            // not fail the call.
            if (PurchaseDisputeStore.N(row[0], "Turu") is < 1 or > 4 || PurchaseDisputeStore.N(row[0], "Durumu") != 0m) { skipped++; continue; }
            // The opened record is serialized to read its version property. The prepared command
            // carries that version so a later Batch can detect a change made in between.
            var screen = JsonSerializer.SerializeToElement(await new PurchaseDisputeStore(contract, account, config.CommandTimeoutSeconds).Open(id, ct));
            // Each entry has the shape of a check command under the invoice program's scope, ready
            // to be sent back through InvoiceCommands.
            commands.Add(new { Scope = ScopeFor(program), Version = screen.GetProperty("version").GetString(), Action = "check", Id = id });
        }
        return new { Commands = commands, Skipped = skipped };
    }

    private async Task<object> Commands(PurchaseDisputeCommand[] inputs, string program, CancellationToken ct)
    {
        var ctx = await Access(ct, program);
        // Every input must carry the scope for this program.
        if (inputs.Any(input => input.Scope != ScopeFor(program)) ) throw new CardRuleException("Kullanıcı veya şirket değişti. Ekranı yeniden açın.");
        // Only these five actions are accepted. One bad action rejects the whole batch.
        if (inputs.Any(input => input.Action is not ("check" or "release" or "responsible" or "manual" or "description"))) throw new ArgumentException("Konsol işlemi geçersiz.");
        var config = await Configuration(ct);
        // A responsible action that gives an id must name a listed user. One with no id is not
        // checked here.
        foreach (var input in inputs.Where(input => input.Action == "responsible" && input.ResponsibleId.HasValue))
            if (!config.Users.Any(row => Convert.ToInt32(row["id"]) == input.ResponsibleId)) throw new ArgumentException("Sorumlu kullanıcı bulunamadı.");
        using var contract = menu.SirketBaglantisiOlustur();
        await contract.OpenAsync(ct);
        // The store runs this callback with its transaction. Access and settings are checked again
        // there, so a change after the first checks aborts the batch.
        return await new PurchaseDisputeStore(contract, ctx, this.config.CommandTimeoutSeconds).Batch(inputs, config.Config, ct, async tx =>
        {
            var latest = await Access(ct, program);
            // Rights are compared through CompanyCreditCardStore.Version. Any difference from the
            // context taken at the start denies access.
            if (CompanyCreditCardStore.Version(latest) != CompanyCreditCardStore.Version(ctx) || inputs.Any(input => input.Scope != ScopeFor(program))) throw new ErpAccessDeniedException();
            var latestConfig = await Configuration(ct);
            // Settings are compared with !=. A changed tolerance or an enabled or disabled check
            // stops the batch and asks for a refresh.
            if (latestConfig.Config != config.Config) throw new CardRuleException("Şirket kontrol ayarları değişti. Ekranı yenileyin.");
        });
    }
}
