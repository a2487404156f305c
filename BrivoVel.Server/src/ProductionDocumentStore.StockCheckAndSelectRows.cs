/*
 * Validates stock for a production document's planned lines and serves paged pick lists of
 * materials, recipes and open work orders. CheckStock locks each material/warehouse parameter row
 * inside the caller's transaction and adds up demand per pair before applying the invoice stock
 * rules. RawSelectRows builds one filtered query, runs it once as a count and once as a 100-row
 * page, and drops rows the caller may not see.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace BrivoVel.Server;
internal sealed partial class ProductionDocumentStore
{ async Task CheckStock(SqlTransaction t, List<PlannedLine> lines, CancellationToken ct, bool confirmed, Snapshot? before)
    {
        var issues = new List<InvoiceStockIssue>();
        // Lines whose material allows negative levels are skipped, and the rest are grouped by
        // material and warehouse so each pair is checked once against its combined demand.
        foreach (var g in lines.Where(r => r.Material.GetValueOrDefault("SeriNegatifSeviyeIzinli") is not true).GroupBy(r => (I(r.Material, "MalzemeId"), I(r.Warehouse, "ID"))))
        {
            var first = g.First();
            // UPDLOCK and HOLDLOCK keep the parameter row locked until the transaction ends, so a
            // concurrent save cannot pass the same check. A missing row falls back to an empty
            // dictionary.
            var found = await Rows(t, "SELECT * FROM dbo.MalzemeAmbarParametreleri WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@m AND AmbarId=@w", ct, ("@m", g.Key.Item1), ("@w", g.Key.Item2));
            if (found.Count > 1) throw new CardRuleException("Malzeme/ambar stok parametresi yinelenmiş.", 409, null);
            var p = found.SingleOrDefault() ?? new Dictionary<string, object?>();
            // When editing, the saved document's own movements of types 25, 26 and 27 are taken
            // back out of current stock, each signed by its in/out code, so they are not counted
            // twice.
            var stock = await Stock.ProductionStock(t, g.Key.Item1, S(first.Warehouse, "AmbarKodu"), S(first.Values, "BolumKodu"), ct) - (before == null ? 0 : before.Movements.Where(r => I(r, "Turu") is 25 or 26 or 27).Sum(r => N(r, "AnaMiktari") * I(r, "GirisCikisKodu")));
            // Waste is demand too. For example, Miktar 10 plus FireMiktar 2 at unit factor 12
            // gives 144 base units.
            var quantity = g.Sum(r => (N(r.Values, "Miktar") + N(r.Values, "FireMiktar")) * r.Unit!.Factor);
            var reserved = await Stock.ProductionSalesReservations(t, g.Key.Item1, S(first.Warehouse, "AmbarKodu"), ct);
            issues.AddRange(InvoiceStockRules.Check(stock, Math.Max(0m, quantity), reserved, I(p, "NegatifSeviyeDurumu"), I(p, "GuvenliStokDurum"), N(p, "GuvenliStok")));
        }
        // Blocking issues always stop the save, while warnings stop it only until the caller
        // confirms.
        if (issues.Any(i => i.Blocking) || (issues.Count > 0 && !confirmed))
            throw new CardRuleException("Stok kontrolü: " + (issues.Any(i => i.Blocking) ? "Kayıt durduruldu." : "Onay gerekiyor.") + "\n" + string.Join("\n", issues.Select(i => i.Message)), 409, null);
    }
    internal async Task<object?> RawSelectRows(string kind, string search, int product, int page, CancellationToken ct)
    {
        if (page < 0 || search.Length > 200) throw new ArgumentException("Seçim filtresi geçersiz.");
        // checked makes an overflowing page number throw instead of wrapping to a negative offset.
        int skip = checked(page * 100);
        await using var t = (SqlTransaction)(await ((DbConnection)connection).BeginTransactionAsync(IsolationLevel.RepeatableRead, ct));
        string q = "SELECT m.* FROM dbo.Malzemeler m WHERE m.SirketKodu=@c AND m.Aktif=1 AND "
            + (kind == "products" ? "(m.Turu IN(2,3) OR (@commercial=1 AND m.Turu=0))" : "m.Turu IN(0,1,2,9)");
        if (kind == "recipes") q = "SELECT m.* FROM dbo.UretimReceteleri m WHERE m.SirketKodu=@c AND ISNULL(m.ReceteTuru,0)<>2 AND (m.MalzemeId=@product OR EXISTS(SELECT 1 FROM dbo.UretimRecetesiTemelOrtakUretilecekMalzeme o WHERE o.TemelReceteId=m.ReceteId AND o.UretilecekUrunId=@product))";
        if (kind == "orders") q = "SELECT m.* FROM dbo.UretimIsEmirleri m WHERE m.SirketKodu=@c AND ISNULL(m.Kapatildi,0)=0";
        // An unknown kind throws here. Recipes and orders have already replaced the material query
        // above.
        string key = kind is "products" or "materials" ? "MalzemeId" : kind == "recipes" ? "ReceteId" : kind == "orders" ? "IsEmriId" : throw new ArgumentException("Seçim türü geçersiz.");
        bool material = kind is "products" or "materials";
        q += " AND (@search=N'' OR " + (material ? "m.Kodu LIKE @pattern OR m.Adi LIKE @pattern" : "m.No LIKE @pattern OR m.Aciklama LIKE @pattern") + ")";
        q += " AND (" + await new SqlFinancialReportScope(connection, t, context.Access, timeout, null).Where(material ? "Malzemeler" : kind == "recipes" ? "UretimReceteleri" : "UretimIsEmirleri", "m", ct, false) + ")";
        // Recipes and orders are also limited to visible materials. The row's own MalzemeId is
        // used, falling back to @product when it is NULL or 0.
        if (!material) q += " AND EXISTS(SELECT 1 FROM dbo.Malzemeler p WHERE p.MalzemeId=COALESCE(NULLIF(m.MalzemeId,0),@product) AND (" + await new SqlFinancialReportScope(connection,t,context.Access, timeout, null).Where("Malzemeler","p",ct,false) + "))";
        // The count is taken before classification columns and ORDER BY/OFFSET are added, so it
        // counts the same filtered rows without paging.
        string count = q.Replace("SELECT m.* FROM", "SELECT COUNT_BIG(*) n FROM", StringComparison.Ordinal);
        if (material) q = q.Replace("SELECT m.* FROM", "SELECT m.*," + MaterialLookupPresentation.Classification("m") + " FROM", StringComparison.Ordinal);
        q += " ORDER BY m.[" + (material ? "Kodu" : "No") + "],m.[" + key + "] OFFSET @skip ROWS FETCH NEXT 100 ROWS ONLY";
        // LIKE wildcards in the search text are bracket-escaped, so "50%_a" becomes "%50[%][_]a%".
        // Both queries share this one parameter set.
        var p = new (string, object?)[] { ("@c", context.Company), ("@company", context.Company), ("@search", search), ("@pattern", "%" + search.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%"), ("@product", product), ("@commercial", context.Policy.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is true), ("@codes", JsonSerializer.Serialize(context.Access.Codes)), ("@departments", JsonSerializer.Serialize(context.Access.Departments)), ("@types", JsonSerializer.Serialize(context.Access.HiddenTypes)), ("@skip", skip) };
        var total = await Rows(t, count, ct, p); var rows=await Rows(t, q, ct, p); int n = I(total.Single(), "n"); var items = new List<object>();
        foreach (var r in rows)
        {
            Dictionary<string, object?>? item=null;
            // Rows whose material cannot be loaded because access is denied are skipped rather
            // than failing the whole page.
            try{item=material?r:await Material(I(r,"MalzemeId")>0?I(r,"MalzemeId"):product,t,ct,false);}catch(ErpAccessDeniedException){continue;}
            if(!Department(S(r,"BolumKodu"))) continue;
            items.Add(material ? new { id = I(item!, key), code = S(item!, "Kodu"), name = S(item!, "Adi"), unit = S(item!, "Brm1"), category=item!.GetValueOrDefault("category"), subcategory=item!.GetValueOrDefault("subcategory"), brand=item!.GetValueOrDefault("brand"), units=InvoiceUnits.Read(item!) } : new { id = I(r, key), no = S(r, "No"), description = S(r, "Aciklama"), date = r.GetValueOrDefault("Tarih"), code = S(item!, "Kodu"), name = S(item!, "Adi") });
        }
        // For example, page 2 skips 200 rows, and with 250 matches hasMore is true because 300 <
        // 250 is false... rather, 200+100=300 is not below 250, so hasMore is false.
        await t.CommitAsync(ct); return new { items, total=n, hasMore=skip+100<n };
    }
}
