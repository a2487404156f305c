/*
 * Runs exchange-difference lookups, option loading, calculations and saves for bank, cash and
 * cheque modes. Each entry method calls Access before it touches company data. Access checks the
 * mode, the environment and the user, then returns a BankContext and whether saving is allowed.
 * The work then opens a company connection and hands it, with that context, to a
 * FinanceExchangeDifferenceStore. Cheque lookup and save make further permission calls, and
 * SaveCheque first reads the company's profit and loss account codes from the system database.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class FinanceExchangeDifferenceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Any mode other than the three known ones throws ArgumentException, which the endpoint
    /// wrapper returns as 400.
    /// </summary>
    static string Program(string mode) => mode switch { "bank" => "4-2-19", "cash" => "4-2-30", "cheque" => "4-2-27", _ => throw new ArgumentException("Kur farkı modu geçersiz.") };
    async Task<(BankContext Context, bool CanSave)> Access(string mode, bool write, CancellationToken ct)
    {
        var program = Program(mode);
        // Demo or unconfigured setups stop here with 409, before the menu or any identity call is
        // used.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda gerçek kur farkı işlemi yapılamaz.", 409, null);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        // Saving needs Ekle on the mode's program. Bank and cash also need Ekle on a second
        // program: 4-2-3 for bank, 4-2-2 for cash. Cheque needs only the first.
        var save = await identities.CustomerPermission(user, "Ekle", ct, program) && (mode == "cheque" || await identities.CustomerPermission(user, "Ekle", ct, mode == "bank" ? "4-2-3" : mode == "cash" ? "4-2-2" : "4-2-1"));
        // Read-only callers still get the CanSave flag, which Options returns as editableRate.
        if (write && !save) throw new ErpAccessDeniedException();
        await using var sys = menu.SistemBaglantisiOlustur();
        await sys.OpenAsync(ct);
        var rows = await SqlRowReader.Read(sys, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        // No matching user row is treated as access denied.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Admins skip this check. Any other user is denied when
        // DigerYetkiFiyatTutarsalAlanlarKapali is true, or when GizliBelgeKullanimi is anything
        // but true, including a null value.
        if (!user.Admin && ((row["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) || (row["GizliBelgeKullanimi"] is not true))) throw new ErpAccessDeniedException();
        return (new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), save);
    }
    internal async Task<object> Lookup(string mode, string search, CancellationToken ct)
    {
        if (mode is not ("bank" or "cash" or "cheque")) throw new ArgumentException("Kart türü geçersiz.");
        var a = await Access(mode, false, ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        if (mode == "cheque")
        {
            await identities.CustomersAsync(menu.AktifKullanici, a.Context.Company, ct, "13-2-5");
            var cheques = await SqlCardCodeLookup.Read(connection, a.Context.Company, a.Context.Access, true, search, settings.CommandTimeoutSeconds, ct);
            // Cheque ids are positions in the result list, not database keys.
            return new { cheques = cheques.Select((r, i) => new { id = i, code = r["code"], name = r["name"] }) };
        }
        // Table and column names come only from these fixed choices, so the interpolated SQL below
        // never holds user text.
        var table = mode == "bank" ? "BankaHesaplari" : "KasaKartlari"; var code = mode == "bank" ? "HesapKodu" : "KasaKodu"; var name = mode == "bank" ? "HesapAdi" : "Adi";
        // An empty search matches every row. Otherwise "[" is escaped first, so the brackets added
        // for "%" and "_" aren't escaped again. For example, a_b becomes the pattern %a[_]b%.
        var rows = await SqlRowReader.Read(connection, null, $"SELECT ID id,{code} code,{name} name,YetkiKodu,BolumKodu FROM dbo.{table} WHERE SirketKodu=@company AND (@search=N'' OR {code} LIKE @pattern OR {name} LIKE @pattern) ORDER BY {code}", settings.CommandTimeoutSeconds, ct, ("@company", a.Context.Company), ("@search", search), ("@pattern", "%" + search.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"));
        // Unless access is unrestricted, a row passes only if its YetkiKodu is empty or listed in
        // Codes, and its BolumKodu is listed in Departments.
        var filtered = rows.Where(r => a.Context.Access.Unrestricted || ((string.IsNullOrEmpty(Convert.ToString(r["YetkiKodu"])) || a.Context.Access.Codes.Contains(Convert.ToString(r["YetkiKodu"]))) && a.Context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])))).ToArray();
        return new { items = filtered.Select(r => new { id = r["id"], code = r["code"], name = r["name"] }) };
    }
    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        var a = await Access(mode, false, ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Departments are read inside a transaction that is committed once the read is done.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
        var departments = await new FinanceExchangeDifferenceStore(c, a.Context, settings.CommandTimeoutSeconds, mode).Departments(tx, ct);
        await tx.CommitAsync(ct);
        return new { departments, editableRate = a.CanSave };
    }
    internal async Task<object> Calculate(string mode, CustomerExchangeFilter filter, CancellationToken ct)
    {
        // Cheque mode needs the cheque filter, so it must use the collection-calculate and
        // collection-save routes.
        if (mode == "cheque") throw new ArgumentException("Çek/senet koşulları gerekli.");
        var a = await Access(mode, false, ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new FinanceExchangeDifferenceStore(c, a.Context, settings.CommandTimeoutSeconds, mode).Calculate(filter, ct);
    }
    internal async Task<object> Save(string mode, CustomerExchangeSave input, CancellationToken ct)
    {
        if (mode == "cheque") throw new ArgumentException("Çek/senet koşulları gerekli.");
        var a = await Access(mode, true, ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new FinanceExchangeDifferenceStore(c, a.Context, settings.CommandTimeoutSeconds, mode).Save(input, ct);
    }
    internal async Task<object> CalculateCheque(ChequeExchangeFilter filter, CancellationToken ct)
    {
        var a = await Access("cheque", false, ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new FinanceExchangeDifferenceStore(c, a.Context, settings.CommandTimeoutSeconds, "cheque").CalculateCheque(filter, ct);
    }
    internal async Task<object> SaveCheque(ChequeExchangeSave input, CancellationToken ct)
    {
        var a = await Access("cheque", true, ct);
        // The program checked here depends on the Dekont flag: 13-2-5 when it is set, 4-2-1
        // otherwise.
        await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, input.Filter.Dekont ? "13-2-5" : "4-2-1");
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, input.Filter.Dekont ? "13-2-5" : "4-2-1")) throw new ErpAccessDeniedException();
        await using var sys = menu.SistemBaglantisiOlustur();
        await sys.OpenAsync(ct);
        // Single requires exactly one Sirketler row for the company id.
        var company = (await SqlRowReader.Read(sys, null, "SELECT KurFarkiKariMuhasebeHesabi, KurFarkiZarariMuhasebeHesabi FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", a.Context.CompanyId))).Single();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Null account codes are passed to the store as empty strings.
        return await new FinanceExchangeDifferenceStore(c, a.Context, settings.CommandTimeoutSeconds, "cheque").SaveCheque(input, Convert.ToString(company["KurFarkiKariMuhasebeHesabi"]) ?? "", Convert.ToString(company["KurFarkiZarariMuhasebeHesabi"]) ?? "", ct);
    }
}
