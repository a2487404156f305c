/*
 * Builds the row listing for a fixed-asset report menu. The program code is checked first, then
 * the method either returns an empty demo payload or checks read permission and opens a company
 * connection. The program code picks which store query runs. The resulting rows are then given
 * type names, year filtering or asset columns, and a version stamp. The result is returned with
 * its column set and the caller's create, edit and approve flags.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Fixed asset reports (12-1/12-2/12-3).</summary>
internal sealed partial class FixedAssetService
{
    [Operation]
    public async Task<object> List(string program, DateTime? to, int asset = 0, bool includeReturned = false, CancellationToken ct = default)
    {
        if (!Forms.TryGetValue(program, out var form)) throw new ArgumentException("Demirbaş menüsü geçersiz.");
        // Demo mode returns before the read-permission check and before any database connection,
        // with every permission flag false.
        var d = Definitions; if (Demo) return new { Demo = true, Scope = "demo", Data = Array.Empty<object>(), Columns = d.Columns[form], Permissions = new { Create = false, Edit = false, Approve = false } };
        await Demand(program, "Oku", ct);
        using var db = menu.SirketBaglantisiOlustur();
        await ((DbConnection)(object)db).OpenAsync(ct);
        var store = Store(db);
        // Only the two depreciation-by-year reports get a default date, so the year filter below
        // always runs for them.
        if ((program is "12-3-2" or "12-3-3")) to ??= DateTime.Today;
        List<Dictionary<string, object?>> rows = program switch
        {
            "12-1-2" or "12-3-1" => await store.Assets(null, ct),
            "12-1-3" => await store.Read("SELECT * FROM dbo.DemirbasFaydaliOmur ORDER BY Kod,Id", null, ct),
            "12-3-2" or "12-3-3" or "12-2-5" => await store.Depreciations(asset, null, ct),
            "12-2-7" => await store.Revaluations(asset, null, ct),
            "12-2-3" => await store.Custodies(asset, includeReturned, ct),
            "12-2-2" or "12-2-1" => await Documents(store, program, ct),
            _ => new List<Dictionary<string, object?>>()
        };
        if (program is "12-1-2" or "12-3-1") foreach (var r in rows)
            {
                var t = FixedAssetStore.N(r, "Turu");
                r["TurAdi"] = d.Fields.Single(f => f.Key == "Turu").Options.ElementAtOrDefault(t) ?? "";
            }
        if (program is "12-3-2" or "12-3-3" && to.HasValue)
        {
            // Keeps the depreciation rows whose Sene matches the year of the date, for example
            // 2024 for any date in 2024.
            rows = rows.Where(r => FixedAssetStore.N(r, "Sene") == to.Value.Year).ToList();
        }
        else if (program == "12-2-3")
        {
            // Indexes every asset by Id; ToDictionary throws if two assets share an Id.
            var byId = (await store.Assets(null, ct)).ToDictionary(r => FixedAssetStore.N(r, "Id"));
            foreach (var r in rows)
                if (byId.TryGetValue(FixedAssetStore.N(r, "DemirbasId"), out var a)) foreach (var (k, v) in a) { if (k != "Id" && !r.ContainsKey(k)) r[k] = v; }
            foreach (var r in rows) r["ZimmetliMiktar"] = r.GetValueOrDefault("Miktar");
        }
        foreach (var r in rows)
        {
            // The condition is read as AssetType present, or Turu present on 12-2-3/12-3-1. A null
            // AssetType or an option index out of range gives an empty name.
            if (r.ContainsKey("AssetType") || r.ContainsKey("Turu") && program is "12-2-3" or "12-3-1") r["TurAdi"] = r.ContainsKey("AssetType") && r["AssetType"] == null ? "" : d.Fields.Single(f => f.Key == "Turu").Options.ElementAtOrDefault(FixedAssetStore.N(r, r.ContainsKey("AssetType") ? "AssetType" : "Turu")) ?? "";
            r["version"] = CardRecordValues.Version(r);
        }

        object? totals = null;
        // Totals come from the last depreciation row: cost is unit price times quantity, so 1000 ×
        // 3 gives 3000.
        if (program == "12-2-5" && asset > 0) { var l = rows.LastOrDefault(); totals = new { Cost = l == null ? 0m : FixedAssetStore.D(l, "DemirbasAlim") * FixedAssetStore.D(l, "DemirbasMiktar"), Accumulated = l == null ? 0m : FixedAssetStore.D(l, "BirikmisAmortisman"), Conservation = l == null ? 0m : FixedAssetStore.D(l, "KalanTutar") }; }
        // Report 12-3-1 uses the asset card columns, editing 12-1-3 needs the create right, and
        // approving 12-2-7 is limited to admins.
        return new { Demo = false, Scope, Data = rows, Totals = totals, Columns = d.Columns[program == "12-3-1" ? "FormDemirbaslar" : form], Permissions = new { Create = await Permission(program, "Ekle", ct), Edit = await Permission(program, program == "12-1-3" ? "Ekle" : "Duzenle", ct), Approve = program == "12-2-7" ? menu.AktifKullanici.Admin : await Permission(program, "Cikar", ct) } };
    }
}
