/*
 * Validates invoice listing filters and reshapes report tables for display. Validate checks the
 * program code through Program first, then types, dates, code bounds, visibility and list sizes,
 * throwing ArgumentException at the first failure. LegacyTable flattens detail rows into a
 * twelve-column all-string grid with headings, customer blocks and per-type totals. Summary builds
 * per-customer, per-type rows through CustomerGuideReportProjection, and Detail adds a type-name
 * column to every row.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class InvoiceListingRules
{
    /// <summary>
    /// Only two of the four codes Program accepts count as reports, and only these may carry a type
    /// filter in Validate.
    /// </summary>
    public static bool IsReport(string program)
        => program is "2-3-17" or "3-3-10";

    /// <summary>
    /// Anything outside the four listed codes throws, null included, so Validate rejects an unknown
    /// menu before checking other fields.
    /// </summary>
    public static void Program(string program)
    {
        if (program is not ("2-3-5" or "3-3-4" or "2-3-17" or "3-3-10"))
        {
            throw new ArgumentException("Fatura raporu menüsü geçersiz.");
        }
    }

    public static void Validate(InvoiceListingFilter f)
    {
        Program(f.Program);
        // A given Types list must hold at most nine distinct values, each from 1 to 9; for example
        // [1, 1] fails the distinct check and [0] the range check, while null passes.
        if (f.Types is { Length: > 9 } ||
            f.Types?.Any(t => t is < 1 or > 9) == true ||
            (f.Types is not null && f.Types.Distinct().Count() != f.Types.Length))
        {
            throw new ArgumentException("Fatura türü seçimi geçersiz.");
        }
        // An empty Types array still passes for non-report programs; only a non-empty one is
        // refused.
        if (!IsReport(f.Program) && f.Types is { Length: > 0 })
        {
            throw new ArgumentException("Fatura dökümünde tür filtresi kullanılmaz.");
        }
        // Years before 1753 are refused, a To equal to DateOnly's maximum is refused, and From may
        // equal To but not follow it.
        if (f.From.Year < 1753 || f.To.Year < 1753 || f.To >= new DateOnly(9999, 12, 31) || f.From > f.To)
        {
            throw new ArgumentException("Geçerli bir tarih aralığı seçin.");
        }
        // Code bounds may be empty but not null, and each is limited to 100 characters.
        if (f.CodeFrom is null || f.CodeTo is null || f.CodeFrom.Length > 100 || f.CodeTo.Length > 100)
        {
            throw new ArgumentException("Cari kodu en fazla 100 karakter olabilir.");
        }
        if (f.Visibility is not ("all" or "normal" or "hidden"))
        {
            throw new ArgumentException("Belge görünümü geçersiz.");
        }
        // Text lists are limited to 500 entries, each non-blank and at most 100 characters; a null
        // list is skipped.
        foreach (var values in new[] { f.Groups, f.Departments })
        {
            if (values is not null && (values.Length > 500 || values.Any(v => string.IsNullOrWhiteSpace(v) || v.Length > 100)))
            {
                throw new ArgumentException("Filtre seçimi geçersiz.");
            }
        }
        // Numeric lists are limited to 500 entries and reject negatives; zero passes.
        foreach (var values in new[] { f.Usages, f.Sectors, f.Salespeople })
        {
            if (values is not null && (values.Length > 500 || values.Any(v => v < 0)))
            {
                throw new ArgumentException("Filtre seçimi geçersiz.");
            }
        }
    }

    public static ReportDataTable LegacyTable(ReportDataTable detail)
    {
        var names = new[] { "Tarih", "No", "Turu", "Açıklama", "BrutTutar", "IskTutar", "NetTutar", "KdvTutar", "GenelTutar", "Vade", "Renk", "YaziTipi" };
        var rows = new List<Dictionary<string, object?>>();
        var culture = CultureInfo.GetCultureInfo("tr-TR");

        // Fills the first values.Length columns by position and leaves the rest empty, so Add([])
        // yields a blank row; the red bold defaults mark heading rows.
        void Add(string[] values, string color = "Red", string style = "Bold")
        {
            var row = names.ToDictionary(n => n, _ => (object?)"");
            for (var i = 0; i < values.Length; i++)
            {
                row[names[i]] = values[i];
            }
            row["Renk"] = color;
            row["YaziTipi"] = style;
            rows.Add(row);
        }

        string Text(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), culture) ?? "";
        // Missing or null amounts count as zero and are formatted with two decimals in Turkish
        // style, so 1234.5 becomes 1.234,50.
        string Money(Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0).ToString("N2", culture);

        Add(["", "", "", "Fatura Döküm Raporu"]);
        // The CariId indexer needs that key on every detail row; GroupBy keeps first-appearance
        // order, so customers and types print in source order.
        foreach (var customer in detail.Rows.GroupBy(r => r["CariId"]))
        {
            Add([]);
            Add([]);
            Add(["", "", "Cari Kodu :", Text(customer.First(), "CariKodu")]);
            Add(["", "", "Cari Adı :", Text(customer.First(), "CariAdi")]);
            Add(["Tarih", "No", "Turu", "Açıklama", "Brüt", "Isk Tutar", "Net", "Kdv", "Genel", "Vade"]);
            Add(["___________", "___________", "___________", "__________________", "________", "________", "________", "_________", "_________", "_____"]);
            foreach (var type in customer.GroupBy(r => r["Turu"]))
            {
                foreach (var row in type)
                {
                    Add([Text(row, "Tarih"), Text(row, "No"), Text(row, "TurAdi"), Text(row, "Aciklama"), Money(row, "Brut"), Money(row, "Isk"), Money(row, "Net"), Money(row, "Kdv"), Money(row, "GenelToplam"), Text(row, "Vade")], "Black", "Normal");
                }
                // Per-type totals sum the same five amount fields as the detail rows, again
                // counting missing values as zero.
                var totals = new[] { "Brut", "Isk", "Net", "Kdv", "GenelToplam" }.Select(field => type.Sum(r => Convert.ToDecimal(r.GetValueOrDefault(field) ?? 0)).ToString("N2", culture));
                // The type name plus Toplamı lands under Açıklama, the five sums under the amount
                // columns and the document count under Vade, for example 3 Adet Belge.
                Add(new[] { "", "", "", Text(type.First(), "TurAdi") + " Toplamı" }.Concat(totals).Concat([type.Count().ToString("N0", culture) + " Adet Belge"]).ToArray());
                Add([]);
            }
        }

        return new ReportDataTable("FaturaDokumu", names.Select(n => new ReportDataColumn(n, "string")).ToArray(), rows);
    }

    public static ReportDataTable Summary(ReportDataTable source)
    {
        var rows = new List<Dictionary<string, object?>>();
        foreach (var customer in source.Rows.GroupBy(r => r["CariId"]))
        {
            // Each customer's rows go through InvoiceListing separately, and only result rows
            // without a BelgeId key are kept as summary rows.
            var detail = CustomerGuideReportProjection.InvoiceListing(source with { Rows = [.. customer] }, true).Rows.Where(r => !r.ContainsKey("BelgeId"));
            foreach (var row in detail)
            {
                row["CariId"] = customer.Key;
                row["CariKodu"] = customer.First()["CariKodu"];
                row["CariAdi"] = customer.First()["CariAdi"];
                row["TurAdi"] = InvoicePrintRules.TypeName(Convert.ToInt32(row["Turu"]));
                // Counts the customer's source rows sharing this row's Turu; three rows of type 2
                // give 3.
                row["BelgeAdedi"] = customer.Count(r => Convert.ToInt32(r["Turu"]) == Convert.ToInt32(row["Turu"]));
                rows.Add(row);
            }
        }
        // Keeps only the listed source columns, in source order, and appends BelgeAdedi as int;
        // TurAdi is kept only if the source declares it.
        var columns = source.Columns
            .Where(c => new[] { "CariId", "CariKodu", "CariAdi", "Turu", "TurAdi", "Brut", "Isk", "Net", "Kdv", "GenelToplam" }.Contains(c.Name))
            .Append(new ReportDataColumn("BelgeAdedi", "int"))
            .ToArray();
        return new ReportDataTable("Ozet", columns, rows);
    }

    /// <summary>
    /// Each row is copied into a new dictionary before TurAdi is set, so source rows stay
    /// unchanged; every row needs a Turu convertible to int.
    /// </summary>
    public static ReportDataTable Detail(ReportDataTable table)
        => table with
        {
            Columns = [.. table.Columns, new ReportDataColumn("TurAdi", "string")],
            Rows = [.. table.Rows.Select(r => new Dictionary<string, object?>(r) { ["TurAdi"] = InvoicePrintRules.TypeName(Convert.ToInt32(r["Turu"])) })]
        };
}
