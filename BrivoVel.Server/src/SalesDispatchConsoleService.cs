/*
 * Serves the read-only sales dispatch console. Outside demo mode, both options and report first
 * pass an access check. That check loads menu state, fetches customer access for the active user
 * and company, and reads the user's amount-field restriction flag. The report then reads row sets
 * from the store and adds derived ratio, volume and sector-label columns.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SalesDispatchConsoleService
{
    FormMenu menu; ErpIdentityService identities; ErpDatabaseSettings settings;
    Microsoft.Extensions.Configuration.IConfiguration configuration;
    SalesDispatchConsoleStore store;

    public SalesDispatchConsoleService(FormMenu menu, ErpIdentityService identities,
        ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration,
        SalesDispatchConsoleStore store)
    { this.menu=menu; this.identities=identities; this.settings=settings; this.configuration=configuration;
      this.store=store; }

    /// <summary>
    /// Demo mode applies when database settings are unconfigured or Platform:ForceDemo is true; an
    /// absent flag reads as false.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "24-5-1");
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user",
            settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
        // Denies when the user row is not found exactly once, or when a non-admin user has the
        // flag set to true; a null or false flag passes.
        if (rows.Count != 1 || (!menu.AktifKullanici.Admin &&
            rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true))
            throw new ErpAccessDeniedException();
        return access;
    }

    internal async Task<object> Options(CancellationToken ct)
    {
        // Outside demo mode, a denied user gets 403 here before any options are returned.
        if (!Demo) await Access(ct);
        return new
        {
            Demo,
            Note = Demo ? "Örnek ortam · Gerçek ERP raporu üretilmez."
                : "Satış Sevkiyat Konsolu · Salt okunur · Tutarlar TL",
            IncludesExternalViewer = false,
            ExternalViewerNote = "ERP Yapay Zeka Task Viewer ve açılış özeti bağlantısı web sürümüne henüz aktarılmadı."
        };
    }

    internal async Task<object> Report(SalesDispatchConsoleFilter filter, CancellationToken ct)
    {
        SalesDispatchConsoleRules.Validate(filter);
        // The filter is validated first, so an invalid filter yields 400 even in demo mode, and
        // demo mode then stops before any database access.
        if (Demo) throw new CardRuleException(
            "Örnek ortamda gerçek sevkiyat konsolu raporu üretilemez.", 409);
        var access = await Access(ct);
        var data = await store.Read(filter, access, ct);
        // Hacim is the absolute sales value, so sales of -500 give 500, while Oran is the rules'
        // margin of sales over cost.
        foreach (var row in data["SatisKar"])
        {
            decimal sales=D(row,"Satis"), cost=D(row,"Maliyet");
            row["Hacim"]=Math.Abs(sales); row["Oran"]=SalesDispatchConsoleRules.Margin(sales,cost);
        }
        foreach (var row in data["SiparisKarsilama"])
            row["Oran"]=SalesDispatchConsoleRules.Ratio(D(row,"KarsilananTutar"),D(row,"SiparisTutar"));
        foreach (var row in data["TeklifKabul"])
            row["Oran"]=SalesDispatchConsoleRules.Ratio(D(row,"Kabul"),D(row,"Toplam"));
        // Each sector code is looked up among the option values, and any code not found there is
        // labelled Tanımsız.
        var sectors = BrivoVel.Application.CustomerSectorOptions.All
            .ToDictionary(x => x.Value, x => x.Label);
        foreach (var row in data["Sektor"])
            row["Sektor"]=sectors.GetValueOrDefault(Convert.ToString(row["SektorKodu"])??"","Tanımsız");
        return new { Report=data, filter, GeneratedAt=DateTimeOffset.UtcNow };
    }
    /// <summary>
    /// A missing key or null value counts as 0; otherwise the value is converted to decimal.
    /// </summary>
    internal static decimal D(Dictionary<string,object?> row,string key)
    {
        return Convert.ToDecimal(row.GetValueOrDefault(key)??0);
    }
}
