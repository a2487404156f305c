/*
 * Holds MrpStore's shared state and the MRP console reads. Snapshot copies the tables MrpSnapshot
 * needs into memory under a repeatable-read transaction, filtered by company and by the caller's
 * material, customer, hidden-document and department scope. Console passes that copy to
 * MrpCalculator or, for one material, to Purchases and V1Info. SafeRows turns each result into
 * JSON dictionaries and strips price-related keys when price permission is missing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server.MrpDomain;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
namespace BrivoVel.Server;
internal sealed partial class MrpStore(SqlConnection connection, MrpContext context, int timeout)
{
    private SqlConnection connection = connection;
    private MrpContext context = context;
    private int timeout = timeout;
    /// <summary>
    /// Loads each non-public instance property of MrpSnapshot from the table of the same name. With
    /// materialId set, only materials, customers and the documents touching that material are
    /// loaded.
    /// </summary>
    private async Task<MrpSnapshot> Snapshot(CancellationToken ct, int materialId = 0)
    {
        // RepeatableRead keeps rows already read from changing until the copy is finished.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var snapshot = new MrpSnapshot();
        var materials = await Scoped("Malzemeler", "m", "", ct, transaction);
        var customers = await Scoped("Cariler", "c", "", ct, transaction);
        var materialIds = materials.Select(r => I(r, "MalzemeId")).ToHashSet();
        var customerIds = customers.Select(r => I(r, "CariId")).ToHashSet();
        foreach (var property in typeof(MrpSnapshot).GetProperties(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            var key = property.Name;
            if (materialId > 0 && key is not ("Malzemeler" or "Cariler" or "BelgeDetaylari" or "Belgeler")) continue;
            List<Dictionary<string, object>> rows;
            if (key == "Malzemeler")
            {
                rows = materials;
            }
            else if (key == "Cariler")
            {
                rows = customers;
            }
            else
            {
                // Detail tables without their own company column are scoped through their parent
                // row's company.
                var scope = key switch
                {
                    "UretimReceteDetaylari" => "EXISTS(SELECT 1 FROM dbo.UretimReceteleri p WHERE p.ReceteId=x.ReceteId AND p.SirketKodu=@company)",
                    "UrunAgaciDetaylari" => "EXISTS(SELECT 1 FROM dbo.UrunAgaclari p WHERE p.Id=x.AgacId AND p.SirketKodu=@company)",
                    "UretimIsEmriDetaylari" => "EXISTS(SELECT 1 FROM dbo.UretimIsEmirleri p WHERE p.IsEmriId=x.IsEmriId AND p.SirketKodu=@company)",
                    "UrunAgacIsemirDetaylari" => "EXISTS(SELECT 1 FROM dbo.UrunAgacIsemirleri p WHERE p.Id=x.UrunAgaciIsEmriId AND p.SirketKodu=@company)",
                    "MalzemeAmbarParametreleri" => "EXISTS(SELECT 1 FROM dbo.Malzemeler p WHERE p.MalzemeId=x.MalzemeId AND p.SirketKodu=@company)",
                    "UrunAgaciOperasyonlari" => "EXISTS(SELECT 1 FROM dbo.UrunAgaclari p WHERE p.Id=x.UrunAgaciId AND p.SirketKodu=@company)",
                    _ => "x.SirketKodu=@company"
                };
                // For a single material, BelgeDetaylari is narrowed to that material and Belgeler
                // to headers with at least one line for it.
                var extra = materialId > 0 ? key == "BelgeDetaylari" ? " AND x.MalzemeId=@selected" : key == "Belgeler" ? " AND EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d WHERE d.BelgeId=x.BelgeId AND d.MalzemeId=@selected AND d.SirketKodu=@company)" : "" : "";
                // A row is kept only if its material columns are in scope, its customer columns
                // are 0 or in scope, hidden documents are allowed for it, and its department is
                // visible.
                rows = (await Rows(transaction, $"SELECT x.* FROM dbo.[{key}] x WHERE {scope}{extra}", ct, ("@company", context.Company), ("@selected", materialId)))
                    .Where(r => (!r.ContainsKey("MalzemeId") || materialIds.Contains(I(r, "MalzemeId"))) &&
                        (!r.ContainsKey("AnaMalzemeId") || materialIds.Contains(I(r, "AnaMalzemeId"))) &&
                        (!r.ContainsKey("CariId") || I(r, "CariId") == 0 || customerIds.Contains(I(r, "CariId"))) &&
                        (!r.ContainsKey("CariHesapId") || I(r, "CariHesapId") == 0 || customerIds.Contains(I(r, "CariHesapId"))) &&
                        (context.CanHidden || r.GetValueOrDefault("GizliBelge") is not true) &&
                        (context.Access.Unrestricted || !r.ContainsKey("BolumKodu") || S(r, "BolumKodu") == "" || context.Access.Departments.Contains(S(r, "BolumKodu")))).ToList();
            }
            // A JSON round trip converts the dictionaries into the property's typed list.
            property.SetValue(snapshot, JsonSerializer.Deserialize(JsonSerializer.Serialize(rows), property.PropertyType));
        }
        await transaction.CommitAsync(ct);
        return snapshot;
    }
    private async Task<object> Console(string mode, MrpQuery q, CancellationToken ct)
    {
        var warehouses = await Warehouses(ct);
        var selected = warehouses.Where(w => (q.Warehouses ?? []).Contains(I(w, "id"))).ToArray();
        // Every requested id must be a company warehouse; duplicates are counted once, and an
        // empty selection fails.
        if (selected.Length == 0 || selected.Length != (q.Warehouses ?? []).Distinct().Count()) throw new ArgumentException("Geçerli bir ambar seçin.");
        if (mode == "v1" && selected.Length != 1) throw new ArgumentException("V1 konsolunda tek ambar seçin.");
        // For one material, the result is its incoming documents plus the V1 counters for the
        // first selected warehouse.
        if (q.MaterialId > 0)
        {
            await Ref("Malzemeler", "MalzemeId", q.MaterialId, null, ct);
            var erp = await Snapshot(ct, q.MaterialId);
            return new
            {
                rows = SafeRows(Purchases(erp, q.MaterialId, selected.Select(w => S(w, "code")).ToArray(), mode == "v1")),
                info = V1Info(erp, q.MaterialId, S(selected[0], "code")),
                scope = context.Scope
            };
        }
        var erp0 = await Snapshot(ct);
        var today = DateTime.Now;
        var f = (q.From ?? new DateTime(today.Year, 1, 1)).Date;
        // The end is moved to the last second of the To day, so that day is included; both bounds
        // default to the current year.
        var t = (q.To ?? new DateTime(today.Year, 12, 31)).Date.AddDays(1).AddSeconds(-1);
        var c = new MrpCalculator(context.Company, today);
        // MrpHesapla runs in both modes; v1 then returns its own V1 rows and no movements.
        var rows = c.MrpHesapla(erp0, selected.Select(w => new MrpCalculator.MrpAmbarSecim { Id = I(w, "id"), AmbarKodu = S(w, "code"), Adi = S(w, "name") }).ToList(), q.Category, f, t, q.SalesDays, q.OrderDays, out var movements);
        if (mode == "v1")
        {
            return new
            {
                rows = SafeRows(c.V1(erp0, S(selected[0], "code"), q.Category, f, t, q.Status)),
                kaynak = Array.Empty<object>(),
                purchases = SafeRows(Purchases(erp0, q.MaterialId, selected.Select(w => S(w, "code")).ToArray(), false)),
                scope = context.Scope
            };
        }
        return new
        {
            rows = SafeRows(rows),
            kaynak = SafeRows(movements),
            purchases = SafeRows(Purchases(erp0, q.MaterialId, selected.Select(w => S(w, "code")).ToArray(), false)),
            scope = context.Scope
        };
    }
    /// <summary>
    /// Serializes with ErpDecimalJson.Report and reads the result back as JSON elements, so keys
    /// can be removed generically.
    /// </summary>
    private IEnumerable<Dictionary<string, JsonElement>> SafeRows(object rows)
    {
        var safe = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(JsonSerializer.Serialize(rows, ErpDecimalJson.Report)) ?? [];
        // Without price permission, keys containing Fiyat or Butce are removed, along with
        // StokDegeri and AbcSinif.
        if (!context.CanPrices) foreach (var row in safe) foreach (var key in row.Keys.Where(k => k.Contains("Fiyat") || k.Contains("Butce") || k == "StokDegeri" || k == "AbcSinif").ToArray()) row.Remove(key);
        return safe;
    }
    /// <summary>
    /// Lists a material's latest incoming lines (GirisCikisKodu 1) in the given warehouses, newest
    /// first by date and then ID.
    /// </summary>
    internal static object[] Purchases(MrpSnapshot erp, int id, string[] warehouses, bool v1 = false)
    {
        var entries = erp.BelgeDetaylari.Join(erp.Belgeler, h => h.BelgeId, b => (int?)b.BelgeId, (h, b) => new { h, b }).Where(a => a.h.MalzemeId == id && a.h.GirisCikisKodu == 1 && warehouses.Contains(a.h.AmbarKodu)).OrderByDescending(a => a.h.Tarih).ThenByDescending(a => a.h.ID).Select(a => new { a.h, a.b });
        // v1 takes up to 50 lines of Turu 1 or 11. Otherwise up to 20 lines of Turu 1, 11, 26 or
        // 90 are taken, falling back to the latest 20 of any type.
        var rows = v1 ? entries.Where(x => x.h.Turu is 1 or 11).Take(50).ToArray() : entries.Where(x => x.h.Turu is 1 or 11 or 26 or 90).Take(20).ToArray();
        if (rows.Length == 0 && !v1) rows = entries.Take(20).ToArray();
        // Quantity falls back to the base quantity when zero, and net price is Net divided by that
        // quantity. Discount percent is (Brut - Net) / Brut * 100, so Brut 200 and Net 150 give
        // 25. Line discounts are joined with "+", and header discounts follow after "G:".
        return [.. rows.Select(x => { var q = v1 ? x.h.AnaMiktari ?? 0 : x.h.Miktar ?? x.h.AnaMiktari ?? 0; if (q == 0) q = x.h.AnaMiktari ?? 0; var supplier = erp.Cariler.FirstOrDefault(c => c.CariId == (x.b.CariId ?? x.h.CariHesapId)); var disc = string.Join("+", new decimal?[] { x.h.Isk1, x.h.Isk2, x.h.Isk3, x.h.Isk4, x.h.Isk5, x.h.Isk6, x.h.Isk7, x.h.Isk8 }.Where(n => n.HasValue && n.Value != 0).Select(n => n!.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")))); var general = string.Join("+", new decimal?[] { x.h.GenelIsk1, x.h.GenelIsk2, x.h.GenelIsk3 }.Where(n => n.HasValue && n.Value != 0).Select(n => n!.Value.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")))); if (general != "") disc += (disc != "" ? " / " : "") + "G:" + general; return new { belge = x.b.No ?? x.b.BelgeNo ?? "", tarih = x.h.Tarih ?? x.b.Tarih, tur = x.h.Turu switch { 1 => "Son alış", 11 => "Alış irsaliye", 26 => "Üretim giriş", 90 => "Devir / fiş", _ => "Son giriş" }, cari = supplier?.Adi ?? supplier?.Kodu ?? "", miktar = q, birim = x.h.Brm ?? "", fiyat = x.h.BrmFiyati ?? 0, netFiyat = q == 0 ? 0 : (x.h.Net ?? 0) / q, iskontolu = disc, iskontoYuzde = (x.h.Brut ?? 0) <= 0 ? 0 : ((x.h.Brut ?? 0) - (x.h.Net ?? 0)) / (x.h.Brut ?? 1) * 100 }; })];
    }
    /// <summary>
    /// Counters for one material in one warehouse: running stock up to now, and, over the last 30
    /// days through the end of today, outgoing Turu 8 or 18, Turu 25 picks, all incoming, and all
    /// outgoing as adjustment.
    /// </summary>
    private static object V1Info(MrpSnapshot s, int id, string warehouse)
    {
        var now = DateTime.Now;
        var movements = s.BelgeDetaylari.Where(h => h.MalzemeId == id && h.AmbarKodu == warehouse);
        var recent = movements.Where(h => h.Tarih >= now.Date.AddDays(-30) && h.Tarih <= now.Date.AddDays(1).AddSeconds(-1));
        return new
        {
            stock = movements.Where(h => h.Tarih <= now).Sum(h => (h.AnaMiktari ?? 0) * (h.GirisCikisKodu ?? 0)),
            outDocs = recent.Where(h => h.GirisCikisKodu < 0 && h.Turu is 8 or 18).Sum(h => h.AnaMiktari ?? 0),
            pick = recent.Where(h => h.GirisCikisKodu < 0 && h.Turu == 25).Sum(h => h.AnaMiktari ?? 0),
            inDocs = recent.Where(h => h.GirisCikisKodu > 0).Sum(h => h.AnaMiktari ?? 0),
            adjustment = recent.Where(h => h.GirisCikisKodu < 0).Sum(h => h.AnaMiktari ?? 0)
        };
    }
}
