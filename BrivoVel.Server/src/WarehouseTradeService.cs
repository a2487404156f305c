/*
 * Carries out the warehouse trade operations: each method checks permission through
 * ForeignTradeAccess, then opens a company connection from FormMenu and hands the work to a
 * WarehouseTradeStore bound to the current company and command timeout. A bulk flag switches the
 * permission code and, for listing, adds a date filter and a different column catalog. In demo
 * mode listing and lookup return no rows and preview is refused.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed class WarehouseTradeService
{
    private readonly FormMenu menu; private readonly ForeignTradeAccess access; private readonly ErpDatabaseSettings settings; private readonly IWebHostEnvironment environment;
    public WarehouseTradeService(FormMenu menu, ForeignTradeAccess access, ErpDatabaseSettings settings, IWebHostEnvironment environment) { this.menu = menu; this.access = access; this.settings = settings; this.environment = environment; }
    /// <summary>
    /// Bulk cost work and single records use different permission codes, and Save always uses the
    /// single-record code.
    /// </summary>
    private static string Code(bool bulk) => bulk ? "22-2-10" : "22-2-7";
    private WarehouseTradeStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds);

    internal async Task<object> List(bool bulk, DateTime? from, DateTime? to, CancellationToken ct)
    {
        var @lock = Code(bulk); await access.Demand(@lock, "Oku", ct);
        var rows = new List<Dictionary<string, object?>>();
        // Demo mode skips the database, so rows stays empty while columns, scope and permissions
        // are still returned.
        if (!access.Demo) { using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); rows = await Store(c).List(ct);
            // Bulk lists keep records in the half-open range [start, end). With no dates given,
            // start is January 1 of this year and end is tomorrow at midnight, so today counts. A
            // record stays if a Turu 20 material slip or a Turu 4 document dated in range links
            // its Id, or if its own Tarih is in range.
            if(bulk){var start=(from??new DateTime(DateTime.Today.Year,1,1)).Date;var end=(to??DateTime.Today).Date.AddDays(1);if(start>=end)throw new ArgumentException("Tarih aralığı geçersiz.");var ids=(await SqlRowReader.Read(c,null,"SELECT AntrepoTransferTakipId Id FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND Turu=20 AND Tarih>=@from AND Tarih<@to AND AntrepoTransferTakipId IS NOT NULL UNION SELECT AntrepoTransferTakipId FROM dbo.Belgeler WHERE SirketKodu=@company AND Turu=4 AND Tarih>=@from AND Tarih<@to AND AntrepoTransferTakipId IS NOT NULL",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@from",start),("@to",end))).Select(r=>Convert.ToInt32(r["Id"])).ToHashSet();rows=rows.Where(r=>ids.Contains(Convert.ToInt32(r["id"]))||(r["Tarih"] is DateTime q&&q>=start&&q<end)).ToList();}}
        foreach (var row in rows)
        { row["Id"] = row["id"];
          // The first label applies when YansitmaVar is 0, the second when total and applied costs
          // match exactly, and the third otherwise; for example, 150 against 120 gives the third.
          row["YansitmaDurumu"] = Convert.ToInt32(row["YansitmaVar"]) == 0 ? "Yansıtma yapılmamış" : Convert.ToDecimal(row["ToplamMasraf"]) == Convert.ToDecimal(row["YansitilanMasraf"]) ? "Sorun yok" : "Yansıtma sorunlu"; }
        var h = await ForeignTradeCatalog.Mode(environment, bulk ? "warehouse-costs" : "warehouse", ct);

        return new { rows, columns = h, scope = access.Demo ? "demo" : access.Scope, demo = access.Demo,
            permissions = new { create = await access.Allowed(@lock, "Ekle", ct),
                edit = await access.Allowed(@lock, "Duzenle", ct),
                remove = await access.Allowed(@lock, "Cikar", ct) } }; }
    internal async Task<object> Preview(int id, bool bulk, CancellationToken ct)
    {
        await access.Demand(Code(bulk), "Oku", ct);
        // Read permission is checked first; in demo mode the preview is then refused and the
        // endpoint answers 403.
        if (access.Demo) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c).Preview(id, ct);
    }

    internal async Task<object> Save(WarehouseTradeWrite input, CancellationToken ct)
    {
        // Id 0 means a new record and needs the add right, while any other Id needs the edit
        // right; the store returns the saved Id.
        await access.Write(Code(false), input.Scope, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var id = await Store(c).Save(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct); return new { id };
    }

    internal async Task<object> Command(int id, string command, WarehouseTradeCommand input, CancellationToken ct)
    {
        // Input is checked before any permission or database work, so a bad command always gives
        // 400; undo runs Apply in reverse.
        if (command is not ("delete" or "apply" or "undo")) throw new ArgumentException("Antrepo komutu geçersiz.");
        if (input.Bulk && command != "apply") throw new ArgumentException("Toplu işlem yalnız masraf yansıtmayı destekler.");
        await access.Write(Code(input.Bulk), input.Scope, command == "delete" ? "Cikar" : "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = Store(c);
        if (command == "delete") await store.Delete(id, input.Version, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        else await store.Apply(id, input.Version, command == "undo", menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct, input.Bulk ? 10 : 7);
        return new { ok = true };
    }

    internal async Task<object> Lookup(string kind, string search, CancellationToken ct)
    {
        await access.Demand("22-2-7", "Oku", ct);
        if (kind is not ("exports" or "imports")) throw new ArgumentException("Fiş türü geçersiz.");
        await access.Demand(kind == "exports" ? "22-2-1" : "22-2-2", "Oku", ct);
        if (access.Demo) return new { rows = Array.Empty<object>(), limited = false };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var table = kind == "exports" ? "DisTicaretIhracatFisleri" : "DisTicaretIthalatFisleri";
        // The table name is one of two fixed names chosen by kind. An empty search matches every
        // row for the company; otherwise No or CariHesapAdi must contain the search text.
        var rows = await SqlRowReader.Read(c, null, $"SELECT Id id,No,CariHesapAdi FROM dbo.[{table}] WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,CariHesapAdi)>0) ORDER BY No,Id", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@search", search?.Trim() ?? ""));
        // limited only flags an unfiltered result above 100 rows; all rows are still returned.
        var limited = string.IsNullOrWhiteSpace(search) && rows.Count > 100;
        return new { rows, limited };
    }
}

internal sealed record WarehouseTradeCommand(string Scope, string Version, bool Bulk = false);
