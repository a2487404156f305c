/*
 * Builds a material stock report for the active company, reading everything on one connection
 * inside one serializable transaction. Cards that match the filter and access scope are read
 * first; their ids then drive batch reads of barcodes, pictures, translations and, outside list
 * mode, movement lines. Each card becomes a row: list mode (SourceMode 100) gives catalogue rows
 * with a sale price, other modes compute cost and FIFO net value, and category mode (SourceMode 3)
 * then sums rows per category. Card, movement and blob-size limits throw a 409 CardRuleException
 * instead of returning a partial report.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class MaterialClassicMenuStore(FormMenu menu, ErpDatabaseSettings settings) {
    internal async Task<List<Dictionary<string, object?>>> Report(BrivoVel.Application.MaterialStockMode mode, BrivoVel.Application.MaterialStockMenuFilter f, CustomerAccess access, bool actual, bool hide, CancellationToken ct) {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Card, barcode, movement and pricing reads all run under this transaction, which stays
        // open until the commit at the end, so they see rows held stable for the whole report.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var list = mode.SourceMode == 100;
        var category = mode.SourceMode == 3;
        var now = DateTime.Now;
        await using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // The company's code and price-list types come from a separate system connection outside
        // the transaction, and Single throws unless exactly one company row matches.
        var company = (await SqlRowReader.Read(system, null,
            "SELECT SirketKodu,SatisFiyatListesiTipi,AlisFiyatListesiTipi FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        using var q = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        // scope starts as the access predicate for alias m, and Like and Pattern extend it with
        // AND clauses.
        var scope = MaterialService.Scope(q, access, "m");
        // FiyatA1 to FiyatA5 and the extra columns are appended, and Distinct keeps a column from
        // being selected twice if CardFields already has it.
        var fields = BrivoVel.Application.MaterialReportRules.CardFields.Concat(["Brm1BrutKg", "Brm1Hacim", "SirketKodu"])
            .Concat(Enumerable.Range(1, 5).Select(i => "FiyatA" + i)).Distinct().ToArray();
        void Like(string name, string value, string predicate) {
            // An empty filter value adds neither a parameter nor a clause, so it leaves the query
            // unrestricted.
            if (value == "") return;
            q.Parameters.AddWithValue(name, value);
            scope += " AND " + predicate;
        }
        void Pattern(string field, string name, string value) {
            if (value == "") return;
            // A value is treated as a pattern when it has at least two characters and its
            // second-to-last one is % or *. For example, "AB%1" gives raw "AB1" and the parameter
            // "AB1%" with LIKE, while "AB" is compared with = as is.
            var pattern = value.Length > 1 && value[^2] is '%' or '*';
            var raw = pattern ? value.Replace("*", "").Replace("%", "") : value;
            // In pattern mode [ and _ are bracketed so they match literally and only the appended
            // % acts as a wildcard.
            Like(name, pattern ? raw.Replace("[", "[[]").Replace("_", "[_]") + "%" : raw, "m.[" + field + "] " + (pattern ? "LIKE " : "=") + name);
        }
        Like("@codeFrom", f.CodeFrom, "m.Kodu>=@codeFrom");
        Like("@codeTo", f.CodeTo, "m.Kodu<=@codeTo");
        Pattern("Kategorikodu", "@category", f.CategoryPattern);
        // In list mode, a one-character Special1 filters the category code instead of Ozelkod1.
        Pattern(list && f.Special1.Length == 1 ? "Kategorikodu" : "Ozelkod1", "@special", f.Special1);
        // TOP(10001) fetches one row past the limit so that overflow can be detected. Outside list
        // mode, Turu 4 and 6 are excluded. A Status of "all" adds no filter, "active" gives
        // Aktif=1, and any other value gives Aktif=0.
        q.CommandText = "SELECT TOP(10001) " + string.Join(',', fields.Select(s => "m.[" + s + "]")) +
            ",(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) KategoriAdi FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + scope +
            (list ? "" : " AND m.Turu NOT IN(4,6)") + (f.Status == "all" ? "" : " AND m.Aktif=" + (f.Status == "active" ? "1" : "0")) +
            " ORDER BY m.Kategorikodu,m.Kodu,m.MalzemeId";
        var cards = await MaterialService.Read(q, ct);
        if (cards.Count > 10000) throw new BrivoVel.Application.CardRuleException("Rapor 10.000 malzemeyi aşıyor. Kod aralığını daraltın; kısmi rapor üretilmedi.", 409, null);
        // The card filter parameters are dropped here and @company is added back for the follow-up
        // queries.
        q.Parameters.Clear(); q.Parameters.AddWithValue("@company", menu.SirketNo);
        var ids = SqlSelection.Json(q, "@ids", cards.Select(r => Convert.ToInt32(r["MalzemeId"])));
        // Only units 1 to 3 are read, ordered by ID, so the first barcode per material and unit is
        // the one barcodeMap keeps.
        q.CommandText = "SELECT b.MalzemeId,b.BirimSira,b.Barkod FROM dbo.MalzemeBarkodlari b WHERE b.SirketKodu=@company AND b.MalzemeId IN(" + ids + ") AND b.BirimSira BETWEEN 1 AND 3 ORDER BY b.ID";
        var barcodes = await MaterialService.Read(q, ct);
        // Pictures also match rows whose company is null or empty. Category mode skips both
        // pictures and translations.
        q.CommandText = "SELECT r.MalzemeId,r.img1,r.img2 FROM dbo.MalzemeResimleri r WHERE (r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'') AND r.MalzemeId IN(" + ids + ") ORDER BY r.ID";
        var pictures = category ? [] : await MaterialService.Read(q, ct);
        q.CommandText = "SELECT l.SourceId,l.UlkeKodu,l.CevirTxtDat FROM dbo.Languages l WHERE l.SirketKodu=@company AND l.Module=1 AND l.Turu=1 AND l.SourceId IN(" + ids + ") ORDER BY l.ID";
        var translations = category ? [] : await MaterialService.Read(q, ct);
        var bytes = pictures.Sum(r => new[] { "img1", "img2" }.Sum(k => (r.GetValueOrDefault(k) as byte[])?.Length ?? 0L))
            + translations.Sum(r => (r.GetValueOrDefault("CevirTxtDat") as byte[])?.Length ?? 0L);
        // The limit is 20 * 1024 * 1024 = 20,971,520 bytes, summed over both images and all
        // translation blobs.
        if (bytes > 20 * 1024 * 1024) throw new BrivoVel.Application.CardRuleException("Rapor görsel/çeviri boyutu 20 MB sınırını aşıyor. Kod aralığını daraltın.", 409, null);
        var barcodeMap = barcodes.GroupBy(r => Int(r, "MalzemeId")).ToDictionary(g => g.Key,
            g => g.GroupBy(r => Int(r, "BirimSira")).ToDictionary(b => b.Key, b => Convert.ToString(b.First()["Barkod"])!));
        var pictureMap = pictures.GroupBy(r => Int(r, "MalzemeId")).ToDictionary(g => g.Key, g => g.First());
        // Translations are keyed by country code, and the first blob per code is decoded as UTF-8.
        // A non-byte value becomes "".
        var languageMap = translations.GroupBy(r => Int(r, "SourceId")).ToDictionary(g => g.Key,
            g => g.GroupBy(r => Convert.ToString(r["UlkeKodu"]) ?? "").ToDictionary(b => b.Key, b => b.First()["CevirTxtDat"] is byte[] text ? Encoding.UTF8.GetString(text) : ""));
        var movements = new List<Dictionary<string, object?>>();
        if (!list) {
            // In category mode, if today is later than f.To, movements are read up to the end of
            // today; otherwise they are read up to End(f.To).
            q.Parameters.AddWithValue("@until", BrivoVel.Application.ReportPrintRules.End(category && DateOnly.FromDateTime(now) > f.To ? DateOnly.FromDateTime(now) : f.To));
            var warehouses = SqlSelection.Json(q, "@warehouses", f.Warehouses);
            // A null department list falls back to the access-based movement scope; otherwise only
            // the given departments are read.
            var departments = f.Departments == null ? MaterialService.MovementScope(q, access) : "h.BolumKodu IN(" + SqlSelection.Json(q, "@departments", f.Departments) + ")";
            // One row past the limit is fetched again, and the ordering by date then ID carries
            // through into each material's movement array.
            q.CommandText = $"SELECT TOP(250001) h.* FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@company AND h.MalzemeId IN({ids}) AND h.Tarih<=@until AND h.AmbarKodu IN({warehouses}) AND {departments} ORDER BY h.Tarih,h.ID";
            movements = await MaterialService.Read(q, ct);
            if (movements.Count > 250000) throw new BrivoVel.Application.CardRuleException("Stok raporu hareket sınırını aşıyor; kısmi sonuç üretilmedi.", 409, null);
        }
        // A missing numeric column becomes null through Dec. GizliBelge becomes null when it is
        // absent or not a bool.
        var byMaterial = movements.GroupBy(r => Int(r, "MalzemeId")).ToDictionary(g => g.Key, g => g.Select(r =>
            new BrivoVel.Application.StockStatusMovement(new(Convert.ToInt64(r["ID"]), Convert.ToDateTime(r["Tarih"]), Int(r, "GirisCikisKodu"), Int(r, "Turu"), Dec(r, "AnaMiktari"), Dec(r, "Net"), Dec(r, "YansiyanAntrepoMasraflariNet"), Dec(r, "YansiyanAntrepoMasraflariFiyat"), Dec(r, "YansiyanGiderlerNet"), Dec(r, "YansiyanGiderlerNetFiyat"), Dec(r, "YansiyanDisTicaretMasraflari"), Dec(r, "YansiyanDisTicaretMasraflariFiyat"), Dec(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"), Dec(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), Convert.ToString(r["AmbarKodu"]) ?? ""), r.GetValueOrDefault("GizliBelge") as bool?, false, null, 0)).ToArray());
        var rows = new List<Dictionary<string, object?>>();
        // Pricing shares this connection and receives the open transaction on every ClassicStock
        // call.
        var pricing = new ErpPricingService(c, menu.SirketNo, settings.CommandTimeoutSeconds, null);
        foreach (var card in cards) {
            var id = Int(card, "MalzemeId");
            var barcode = barcodeMap.GetValueOrDefault(id) ?? [];
            var language = languageMap.GetValueOrDefault(id) ?? [];
            var picture = pictureMap.GetValueOrDefault(id);
            var sale = hide ? 0 : await pricing.ClassicStock(card, company, true, false, now, tx, ct);
            Dictionary<string, object?> row;
            if (list) {
                row = BrivoVel.Application.MaterialReportRules.Row(card, sale, barcode, picture?.GetValueOrDefault("img1") as byte[], picture?.GetValueOrDefault("img2") as byte[], language);
                row["id"] = id;
            } else {
                var moves = byMaterial.GetValueOrDefault(id) ?? [];
                // Outside category mode, unless IncludeUnmoved is set, a material is skipped when
                // none of its movements up to End(f.To) is visible for the chosen visibility and
                // actual flag.
                if (!category && !f.IncludeUnmoved && !moves.Any(r => r.Cost.Date <= BrivoVel.Application.ReportPrintRules.End(f.To) && BrivoVel.Application.StockStatusRules.Visible(r.Hidden, f.Visibility, actual))) continue;
                card["Brm1Barkodu"] = barcode.GetValueOrDefault(1); card["Brm2Barkodu"] = barcode.GetValueOrDefault(2);
                card["Resim1"] = picture?.GetValueOrDefault("img1"); card["Resim2"] = picture?.GetValueOrDefault("img2");
                for (var i = 0; i < BrivoVel.Application.MaterialReportRules.LanguageFields.Length; i++)
                    card[BrivoVel.Application.MaterialReportRules.LanguageFields[i]] = language.GetValueOrDefault(BrivoVel.Application.MaterialReportRules.LanguageCodes[i]);
                var cost = hide ? 0m : await pricing.ClassicStock(card, company, false, !category, now, tx, ct);
                // The FIFO valuation runs up to now in category mode and to End(f.To) otherwise,
                // and it is skipped as 0 when hide is set.
                var net = hide ? 0m : BrivoVel.Application.MaterialClassicRules.Fifo(moves.Select(r => r.Cost), category ? now : BrivoVel.Application.ReportPrintRules.End(f.To), category);
                row = BrivoVel.Application.MaterialClassicRules.Stock(card, moves,
                    f with { Visibility = category ? "all" : f.Visibility }, actual, sale, cost, net);
                row["KategoriAdi"] = card.GetValueOrDefault("KategoriAdi");
            }
            if (hide) foreach (var field in BrivoVel.Application.MaterialClassicRules.Monetary) row.Remove(field);
            rows.Add(row);
        }
        if (category) {
            // Each category group gets a sequential id starting at 1. NetOrtTotal is set to 0
            // rather than summed, and monetary fields are left out when hide is set.
            rows = rows.GroupBy(r => Convert.ToString(r["Kategori"]) ?? "").Select((g, index) => {
                var r = new Dictionary<string, object?> { ["id"] = index + 1, ["Kategori"] = g.Key, ["KategoriAdi"] = g.First().GetValueOrDefault("KategoriAdi") };
                foreach (var field in BrivoVel.Application.MaterialClassicFields.DataTableStokDurumuRaporKategori.Skip(2))
                    if (!hide || !BrivoVel.Application.MaterialClassicRules.Monetary.Contains(field))
                        r[field] = field == "NetOrtTotal" ? 0m : g.Sum(i => Convert.ToDecimal(i.GetValueOrDefault(field) ?? 0m));
                return r;
            }).ToList();
        }
        // The commit happens only after every read and limit check has succeeded. An earlier
        // exception disposes the transaction without committing it.
        await tx.CommitAsync(ct); return rows;
        // A missing or null value reads as 0 in Int, while Dec keeps null so that an absent amount
        // stays distinguishable from zero.
        static int Int(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
        static decimal? Dec(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is null ? null : Convert.ToDecimal(r[k]);
    }
}
