/*
 * Builds 24 synthetic invoice rows for the given kind and runs them through filtering, searching,
 * column filters, sorting, paging and totals, returning an InvoicePage like a real listing.
 * Details and Editor find a single row by calling Read with one id equality filter. They then add
 * two generated lines and fixed lookup data shaped for the detail view or the editor. Matches
 * evaluates one parsed grid filter against a row value. No state is kept between calls; every
 * value except the dates comes only from the row number n.
 */
using System.Globalization;
using System.Text.Json;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;


internal static class DemoInvoices
{
    internal static InvoicePage Read(string kind, InvoiceRequest request, IReadOnlyList<ScreenColumn> columns)
    {
        // Type codes are assigned round-robin at the Turu line. For example, with three codes, n=1
        // gets types[0] and n=4 gets types[0] again.
        var types = SqlInvoiceReader.Types(kind, false, false);
        var rows = Enumerable.Range(1, 24).Select(n =>
        {
            // Every screen column starts as a null key so columns not filled below still exist in
            // the row; the fixed fields are then added or overwritten.
            var row = columns.ToDictionary(c => c.Field, _ => (object?)null);
            // Sales ids are 100000+n and other kinds 200000+n; Details and Editor recover n with
            // id % 100000, e.g. 200007 gives 7.
            row["id"] = (kind == "sales" ? 100000 : 200000) + n;
            row["BelgeId"] = row["id"];
            row["customerId"] = n;
            // Unary minus binds first, so this is (-n) % 20, which is zero or negative in C#. For
            // example, n=3 is three days ago, n=20 is today and n=21 is one day ago, so dates span
            // today back to 19 days ago.
            row["Tarih"] = DateTime.Today.AddDays(-n % 20);
            row["No"] = (kind == "sales" ? "SF-" : "AF-") + n.ToString("D6");
            row["BelgeNo"] = "ÖRNEK-" + n.ToString("D6");
            row["CariKodu"] = "DEMO" + n.ToString("D3");
            row["CariAdi"] = "Örnek " + (kind == "sales" ? "müşteri" : "tedarikçi") + " - " + n;
            row["Turu"] = types[(n - 1) % types.Length];
            row["TurAdi"] = kind == "sales" ? "Toptan Satış Faturası" : "Alım Faturası";
            // Only row 7 carries the cancelled status, giving one distinct row to test status
            // display.
            row["DurumKodu"] = n == 7 ? 1 : 0;
            row["Durumu"] = n == 7 ? "Evet" : "Hayır";
            row["DurumuYazi"] = n == 7 ? "İptal Edildi" : "Geçerli";
            // Amounts scale with n and are internally consistent: Net = Brut - Isk (1000 - 100 =
            // 900), Kdv is 20% of Net (180) and GenelToplam = Net + Kdv (1080).
            row["Brut"] = 1000m * n;
            row["Isk"] = 100m * n;
            row["Net"] = 900m * n;
            row["Kdv"] = 180m * n;
            row["GenelToplam"] = 1080m * n;
            row["DovizTuruYazi"] = "TRY";
            row["DovizTuru"] = 1;
            row["DovizKuru"] = 1m;
            row["DovizGenelToplam"] = 1080m * n;
            row["Aciklama"] = "Örnek fatura · Canlı veri değildir";
            row["Bolum"] = "Merkez";
            // The flags follow divisibility by 2, 3 and 4, so each status filter below keeps a
            // predictable subset. For example, "archive" keeps n = 3, 6, 9, and so on.
            row["KontrolEdildi"] = n % 2 == 0 ? "Evet" : "Hayır";
            row["Arsivlendi"] = n % 3 == 0 ? "Evet" : "Hayır";
            row["EbelgeTamamlandi"] = n % 4 == 0 ? "Evet" : "Hayır";
            row["GizliBelge"] = "Hayır";
            row["Muhasebelesti"] = n % 2 == 0 ? "Evet" : "Hayır";
            row["KalemSayisi"] = 2;
            return row;
        }).AsEnumerable();
        // Month counts are taken before any filter, so they always cover all 24 rows whatever the
        // request asks.
        var lifecycle = rows.GroupBy(r => new { year = ((DateTime)r["Tarih"]!).Year, month = ((DateTime)r["Tarih"]!).Month })
            .Select(g => new Dictionary<string, object> { ["year"] = g.Key.year, ["month"] = g.Key.month, ["count"] = g.Count() }).ToArray();
        // From is inclusive from midnight. To compares against midnight of the following day, so
        // every row dated on the To day is kept.
        if (request.From is not null) rows = rows.Where(r => (DateTime)r["Tarih"]! >= request.From.Value.ToDateTime(TimeOnly.MinValue));
        if (request.To is not null) rows = rows.Where(r => (DateTime)r["Tarih"]! < request.To.Value.AddDays(1).ToDateTime(TimeOnly.MinValue));
        // A Type of zero or below means no type filter.
        if (request.Type > 0) rows = rows.Where(r => Convert.ToInt32(r["Turu"]) == request.Type);
        // Any status other than the four listed keeps every row.
        rows = rows.Where(r => request.Status switch
        {
            "pending" => !Equals(r["Arsivlendi"], "Evet"),
            "archive" => Equals(r["Arsivlendi"], "Evet"),
            "control" => !Equals(r["KontrolEdildi"], "Evet"),
            "delivery" => !Equals(r["EbelgeTamamlandi"], "Evet"),
            _ => true,
        });
        // No demo row is hidden because GizliBelge is always "Hayır", so asking for hidden
        // documents yields nothing.
        if (request.Visibility == "hidden") rows = [];
        if (!string.IsNullOrWhiteSpace(request.Search))
            rows = rows.Where(r => new[] { "No", "BelgeNo", "CariKodu", "CariAdi", "Aciklama" }
                .Any(f => Convert.ToString(r.GetValueOrDefault(f))!.Contains(request.Search, StringComparison.CurrentCultureIgnoreCase)));
        // Columns formatted as "number" compare numerically and all others as text. "id" is forced
        // numeric so the id equality filter used by Details and Editor compares numbers.
        var fields = columns.ToDictionary(c => c.Field, c => c.Format == "number" ? "number" : "text");
        fields["id"] = "number";
        foreach (var filter in GridFilters.Parse(request.Filters, fields))
            rows = rows.Where(r => Matches(r.GetValueOrDefault(filter.Field), filter, fields[filter.Field]));
        // The filtered rows are materialized once so the count, sort, page and sums all see the
        // same list.
        var materialized = rows.ToList();
        // Ties on the requested sort field are broken by id in the same direction, which keeps
        // paging stable. An unknown Sort key reads as null for every row, so the order falls back
        // to id.
        var ordered = request.Descending
            ? materialized.OrderByDescending(r => r.GetValueOrDefault(request.Sort)).ThenByDescending(r => r["id"])
            : materialized.OrderBy(r => r.GetValueOrDefault(request.Sort)).ThenBy(r => r["id"]);
        // Page is 1-based: page 2 with size 10 skips 10 rows. The totals, count and single TRY
        // currency summary cover all filtered rows, not only the page. Only export is allowed.
        return new(ordered.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).ToArray(), materialized.Count, true,
            new { Brut = Sum("Brut"), Isk = Sum("Isk"), Net = Sum("Net"), Kdv = Sum("Kdv"), GenelToplam = Sum("GenelToplam") },
            [new Dictionary<string, object> { ["currency"] = "TRY", ["count"] = materialized.Count, ["amount"] = Sum("DovizGenelToplam"), ["localAmount"] = Sum("GenelToplam") }],
            [], new { export = true, bulkUpdate = false, types, edit = false, remove = false }, lifecycle);

        // Missing or null values count as zero in the sums.
        decimal Sum(string field) => materialized.Sum(r => Convert.ToDecimal(r.GetValueOrDefault(field) ?? 0));
    }

    private static bool Matches(object? value, GridFilter f, string type)
    {
        // A non-null result from the special matcher decides the filter on its own.
        if (GridFilters.MatchSpecial(value, f) is { } special) return special;
        // Dates are rendered as yyyy-MM-dd so that text ordering follows date order.
        var text = (value is DateTime date ? date.ToString("yyyy-MM-dd") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
        if (f.Operator == "empty") return text.Length == 0;
        if (f.Operator == "notEmpty") return text.Length > 0;
        // In a numeric comparison, a null value counts as smaller than any filter value. For
        // example, "lt" matches null and "gt" does not.
        var compare = type == "number"
            ? (value is null ? -1 : Convert.ToDecimal(value).CompareTo(decimal.Parse(f.Value, CultureInfo.InvariantCulture)))
            : string.Compare(text, f.Value, StringComparison.CurrentCultureIgnoreCase);
        // An unrecognised operator matches nothing.
        return f.Operator switch
        {
            "eq" => compare == 0,
            "neq" => compare != 0,
            "gt" => compare > 0,
            "gte" => compare >= 0,
            "lt" => compare < 0,
            "lte" => compare <= 0,
            "contains" => text.Contains(f.Value, StringComparison.CurrentCultureIgnoreCase),
            "startsWith" => text.StartsWith(f.Value, StringComparison.CurrentCultureIgnoreCase),
            "endsWith" => text.EndsWith(f.Value, StringComparison.CurrentCultureIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// Finds the row through Read with a one-element id eq JSON filter and status "all". A missing
    /// id raises ErpAccessDeniedException rather than a not-found error.
    /// </summary>
    internal static object Details(string kind, int id)
    {
        var row = Read(kind, new(1, 50, "Tarih", false, null, JsonSerializer.Serialize(new[] { new { Field = "id", Operator = "eq", Value = id.ToString() } }), null, null, "all", 0, "all"), InvoiceScreen.Get(kind).Columns).Items.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var n = id % 100000;
        // Two lines with quantity n add up to the header. For example, 2 × 500n = 1000n Brut, 2 ×
        // 450n = 900n Net, 2 × 90n = 180n Kdv and 2 × 540n = 1080n total.
        var lines = Enumerable.Range(1, 2).Select(i => (Dictionary<string, object?>)new() { ["id"] = i, ["MalzemeKodu"] = "DEMO-M" + i, ["MalzemeAdi"] = "Örnek malzeme " + i, ["Miktar"] = n, ["Brm"] = "ADET", ["BrmFiyati"] = 500m, ["Brut"] = 500m * n, ["Net"] = 450m * n, ["Kdv"] = 90m * n, ["GenelTutar"] = 540m * n, ["Isk1"] = 10m }).ToArray();
        return new { Document = row, Lines = lines, Columns = InvoiceScreen.Detail(kind).Columns, Fields = Array.Empty<string>(), Durum = new { Export = true }, TypeVisibility = true };
    }

    internal static object Editor(string kind, int id)
    {
        var row = Read(kind, new(1, 50, "Tarih", false, null, JsonSerializer.Serialize(new[] { new { Field = "id", Operator = "eq", Value = id.ToString() } }), null, null, "all", 0, "all"), InvoiceScreen.Get(kind).Columns).Items.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Copies the row so the editor fields below don't alter the list row.
        var data = new Dictionary<string, object?>(row);
        data["BolumKodu"] = "01";
        data["AmbarId"] = 1;
        data["CariId"] = id % 100000;
        data["Vade"] = data["Tarih"];
        // The editor takes the numeric status code instead of the display text.
        data["Durumu"] = row["DurumKodu"];
        // The stored "Evet"/"Hayır" strings become booleans for the editor's checkboxes.
        foreach (var boolean in new[] { "GizliBelge", "Muhasebelesti", "Arsivlendi", "KontrolEdildi", "EbelgeTamamlandi" })
            data[boolean] = Equals(row.GetValueOrDefault(boolean), "Evet");
        var n = id % 100000;
        var lines = Enumerable.Range(1, 2).Select(i => (Dictionary<string, object?>)new()
        {
            ["ID"] = i, ["MalzemeId"] = i, ["Miktar"] = n, ["Brm"] = "ADET", ["BrmSira"] = 1, ["BrmCarpani"] = 1,
            ["AnaMiktari"] = n, ["BrmFiyati"] = 500m, ["Brut"] = 500m * n, ["Net"] = 450m * n, ["Kdv"] = 90m * n,
            ["KdvOran"] = 20m, ["GenelTutar"] = 540m * n, ["Isk1"] = 10m,
        }).ToArray();
        return new { Id = id, Kind = "demo", ProfileFirmId = "", Draft = true, Document = data, Lines = lines, CurrentItems = Enumerable.Range(1, 2).Select(i => new { MalzemeId = i, MalzemeKodu = "DEMO-M" + i, MalzemeAdi = "Örnek malzeme " + i, Uom = Array.Empty<object>() }), CurrentAccount = new { SubeId = n, Kodu = row["CariKodu"], Adi = row["CariAdi"] }, Branches = new[] { new { Id = "01", Adi = "Merkez" } }, Warehouses = new[] { new { Id = 1, Adi = "Merkez" } }, Atanabilir = Array.Empty<object>(), Attachments = new { Items = Array.Empty<object>(), LineImages = Array.Empty<object>() }, Bakiye = new { Values = new Dictionary<string, object?>(), Rows = Array.Empty<object>() }, IgnoredParameters = Array.Empty<string>() };
    }
}
