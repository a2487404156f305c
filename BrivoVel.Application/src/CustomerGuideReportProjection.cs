/*
 * Builds three report tables from dictionary rows: a detailed customer statement, a movement
 * listing and an invoice listing grouped by type. Detailed and MovementListing split rows at the
 * filter's start date and sum debit minus credit before it into a carry-forward. They then add
 * each in-range row to a running balance, in date then ID order. Detailed starts every row from
 * the customer card fields that M copies. InvoiceListing returns a copy of an existing table with
 * a TurAdi column and a subtotal row after each type group.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class CustomerGuideReportProjection
{
    /// <summary>
    /// Column schema parsed from space-separated name:type pairs; Detailed writes its row
    /// dictionaries under these names, and a pair without a colon would throw on a[1].
    /// </summary>
    public static readonly ReportDataColumn[] DetailedColumns = "Tarih:dateTime Fisno:string Tur:string Aciklama:string Borc:decimal Alacak:decimal Bakiye:decimal Vade:string VadeGun:string AcikTutar:decimal DovizTuruYazi:string DovizTutar:decimal BelgeNo:string BelgeOzelKodu:string BelgeAmbari:string SubeAdi:string SubeAdresi:string DovizBorc:decimal DovizAlacak:decimal DovizBakiye:decimal MalzemeKodu:string MalzemeAdi:string Miktar:decimal Brm:string BrmFiyat:decimal Net:decimal Kdv:decimal Genel:decimal CariKodu:string CariAdi:string CariAdres:string CariIl:string CariIlce:string CariVergino:string CariVergiDairesi:string BaslangicTarihi:string BitisTarihi:string Devir:decimal GenelBakiyeSonuc:decimal GenelBakiye:decimal GenelDovizBakiye:decimal CariDovizTuru:string GizliBelgeTuru:string SatirAciklama:string ProjeKodu:string ProjeAdi:string".Split(' ').Select(s => { var a = s.Split(':'); return new ReportDataColumn(a[0], a[1]); }).ToArray();
    private static decimal N(IReadOnlyDictionary<string, object> r, string k) => CustomerGuideReportRules.Number(r, k);
    private static string S(IReadOnlyDictionary<string, object> r, string k) => CustomerGuideReportRules.Text(r, k);
    /// <summary>
    /// The indexer throws KeyNotFoundException when the key is absent, so every source row must
    /// carry a Tarih value.
    /// </summary>
    private static DateTime Date(IReadOnlyDictionary<string, object> r, string k) => Convert.ToDateTime(r[k]);

    public static ReportDataTable Detailed(CustomerGuideReportFilter f, IReadOnlyDictionary<string, object> card, IEnumerable<Dictionary<string, object>> source, IEnumerable<Dictionary<string, object>> details)
    {
        // Sorting by date and then ID keeps running balances stable for rows that share a date.
        var rows = source.OrderBy(r => Date(r, "Tarih")).ThenBy(r => N(r, "ID")).ToArray();
        var start = f.From.ToDateTime(TimeOnly.MinValue);
        // Rows dated after until are left out of range but stay in rows, so they still count in
        // GenelBakiyeSonuc below.
        var until = ReportPrintRules.End(f.To);
        var before = rows.Where(r => Date(r, "Tarih") < start).ToArray();
        var range = rows.Where(r => Date(r, "Tarih") >= start && Date(r, "Tarih") <= until).ToArray();
        var carry = before.Sum(r => N(r, "Borc") - N(r, "Alacak"));
        var balance = carry;
        var dovizCarry = before.Sum(r => N(r, "DovizBorc") - N(r, "DovizAlacak"));
        var limited = new List<Dictionary<string, object>>();
        var byBelg = details.GroupBy(r => N(r, "BelgeId")).ToDictionary(g => g.Key, g => g.ToArray());
        // A carry-forward row is added when the balance before start is nonzero, or when the
        // period has no rows, so an empty period still yields one row. For example, earlier debits
        // of 500 and credits of 200 give carry 300, which becomes Borc 300, Alacak 0 and Bakiye
        // 300.
        if (carry != 0 || range.Length == 0)
        {
            var m = M(card);
            m["Tarih"] = range.Length != 0 ? Date(range[0], "Tarih").AddDays(-1) : start;
            m["Tur"] = "Devir"; m["Aciklama"] = "Devir.";
            m["Borc"] = carry > 0 ? carry : 0; m["Alacak"] = carry < 0 ? -carry : 0; m["Bakiye"] = carry;
            m["DovizBorc"] = dovizCarry > 0 ? dovizCarry : 0; m["DovizAlacak"] = dovizCarry < 0 ? -dovizCarry : 0; m["DovizBakiye"] = dovizCarry;
            limited.Add(m);
        }
        foreach (var r in range)
        {
            // Both totals continue from their carries, so dovizCarry also serves as the running
            // foreign-currency balance.
            balance += N(r, "Borc") - N(r, "Alacak"); dovizCarry += N(r, "DovizBorc") - N(r, "DovizAlacak");
            var d = M(card);
            // The source key No is stored as Fisno, and keys missing from the source row become
            // null.
            foreach (var c in new[] { "Tarih", "No", "Tur", "Aciklama", "Borc", "Alacak", "AcikTutar", "DovizTuruYazi", "DovizTutar", "BelgeNo", "BelgeOzelKodu", "SubeAdi", "SubeAdresi", "DovizBorc", "DovizAlacak", "ProjeKodu", "ProjeAdi" }) d[c == "No" ? "Fisno" : c] = r.GetValueOrDefault(c);
            d["Vade"] = r.GetValueOrDefault("Vade") is DateTime v ? v.ToString("dd.MM.yyyy") : null;
            // Days from movement date to due date, formatted with Turkish separators, so a 30-day
            // term gives "30,00"; a Vade that is not a DateTime gives "0,00".
            d["VadeGun"] = r.GetValueOrDefault("Vade") is DateTime vd ? (vd - Date(r, "Tarih")).TotalDays.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) : "0,00";
            d["Bakiye"] = balance; d["DovizBakiye"] = dovizCarry; d["BelgeAmbari"] = S(r, "AmbarId"); d["SatirAciklama"] = r.GetValueOrDefault("Aciklama");
            d["GizliBelgeTuru"] = r.GetValueOrDefault("GizliBelge") is true ? "Gizli Belge" : "Normal Belgeler";
            // Only module-3 movements expand into document lines, and such a movement is added
            // only through its first matching line.
            if (N(r, "HareketModul") != 3) { limited.Add(d); continue; }
            int n = 0;
            foreach (var s in byBelg.GetValueOrDefault(N(r, "HareketBelgeId")) ?? [])
            {
                // An empty project code on the movement accepts every line; otherwise only lines
                // with the same project code are kept.
                if (S(r, "ProjeKodu") == "" || S(s, "ProjeKodu") == S(r, "ProjeKodu"))
                {
                    // The first matching line is merged into the movement row, so the balance and
                    // card fields appear once. Later lines get fresh dictionaries that hold only
                    // line fields.
                    var satir = n++ == 0 ? d : new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (var c in new[] { "MalzemeKodu", "MalzemeAdi", "Miktar", "Brm", "BrmFiyat", "Net", "Kdv", "Genel", "SatirAciklama", "ProjeKodu", "ProjeAdi" }) satir[c] = s.GetValueOrDefault(c);
                    limited.Add(satir);
                }
            }
        }
        foreach (var r in limited)
        {
            // Runs after all rows are built, so detail-only rows also get the period dates and the
            // final totals.
            r["BaslangicTarihi"] = f.From.ToString("dd.MM.yyyy"); r["BitisTarihi"] = f.To.ToString("dd.MM.yyyy"); r["Devir"] = carry;
            r["GenelBakiyeSonuc"] = rows.Sum(r => N(r, "Borc") - N(r, "Alacak")); r["GenelBakiye"] = balance; r["GenelDovizBakiye"] = dovizCarry;
        }
        return new("CariDetayliExtre", DetailedColumns, limited);
    }

    public static ReportDataTable MovementListing(CustomerGuideReportFilter f, IEnumerable<Dictionary<string, object>> source, bool active)
    {
        var cols = new[] { new ReportDataColumn("Tarih", "dateTime"), new ReportDataColumn("No", "string"), new ReportDataColumn("Aciklama", "string"), new ReportDataColumn("Borc", "decimal"), new ReportDataColumn("Alacak", "decimal"), new ReportDataColumn("Bakiye", "decimal"), new ReportDataColumn("Vade", "dateTime") };
        // When inactive, the column layout is kept and no rows are returned.
        if (!active) return new("CariHareketDokumu", cols, []);
        var start = f.From.ToDateTime(TimeOnly.MinValue); var end = ReportPrintRules.End(f.To);
        // Rows after the end of the period are dropped before the carry and the movement rows are
        // computed.
        var rows = source.Where(r => Date(r, "Tarih") <= end).ToArray();
        decimal carry = rows.Where(r => Date(r, "Tarih") < start).Sum(r => N(r, "Borc") - N(r, "Alacak"));
        var filtered = rows.Where(r => Date(r, "Tarih") >= start).OrderBy(r => Date(r, "Tarih")).ThenBy(r => N(r, "ID")).ToArray();
        decimal current = carry; var limited = new List<Dictionary<string, object>>();
        // An empty period without IncludeUnmoved returns no rows at all, not even a carry or a
        // totals row.
        if (filtered.Length == 0 && !f.IncludeUnmoved) return new("CariHareketDokumu", cols, limited);
        if (carry != 0 || filtered.Length == 0)
        {
            // The carry row's Vade is start when there are no movements; otherwise it is the first
            // movement's Vade, or the day before its date.
            limited.Add(new() { ["Tarih"] = filtered.Length != 0 ? Date(filtered[0], "Tarih").AddDays(-1) : start, ["No"] = "Devir", ["Aciklama"] = "Devir", ["Borc"] = Math.Max(0m, carry), ["Alacak"] = Math.Max(0m, -carry), ["Bakiye"] = carry, ["Vade"] = filtered.Length == 0 ? start : filtered[0].GetValueOrDefault("Vade") ?? Date(filtered[0], "Tarih").AddDays(-1) });
        }
        foreach (var r in filtered) { current += N(r, "Borc") - N(r, "Alacak"); limited.Add(new() { ["Tarih"] = r["Tarih"], ["No"] = r["No"], ["Aciklama"] = $"{S(r, "Tur")} {S(r, "Aciklama")}", ["Borc"] = N(r, "Borc"), ["Alacak"] = N(r, "Alacak"), ["Bakiye"] = current, ["Vade"] = r.GetValueOrDefault("Vade") ?? r["Tarih"] }); }
        // The totals include the carry row. For example, a carry of 300 and one credit of 100 give
        // Borc 300, Alacak 100 and Bakiye 200.
        limited.Add(new() { ["Aciklama"] = "Toplamlar", ["Borc"] = limited.Sum(r => N(r, "Borc")), ["Alacak"] = limited.Sum(r => N(r, "Alacak")), ["Bakiye"] = current });
        return new("CariHareketDokumu", cols, limited);
    }

    public static ReportDataTable InvoiceListing(ReportDataTable table, bool active)
    {
        var rows = new List<Dictionary<string, object>>();
        // Groups keep the order in which each Turu first appears; when inactive, the table keeps
        // its rows' columns but has no rows.
        if (active) foreach (var g in table.Rows.GroupBy(r => N(r, "Turu")))
        {
            rows.AddRange(g.Select(r => new Dictionary<string, object>(r) { ["TurAdi"] = InvoicePrintRules.TypeName((int)N(r, "Turu")) }));
            // Subtotal label built from the type name and the number of documents in the group.
            var t = new Dictionary<string, object> { ["Turu"] = g.Key, ["Aciklama"] = $"{InvoicePrintRules.TypeName((int)g.Key)} Toplamı · {g.Count()} Adet Belge" };
            foreach (var c in new[] { "Brut", "Isk", "Net", "Kdv", "GenelToplam" }) t[c] = g.Sum(r => N(r, c));
            rows.Add(t);
        }
        // The with expression returns a copy whose column list has TurAdi appended, leaving the
        // input table unchanged.
        return table with { Columns = table.Columns.Append(new("TurAdi", "string")).ToArray(), Rows = rows };
    }

    /// <summary>
    /// Each call returns a new dictionary, so rows never share card fields; card keys that are
    /// missing become null under their Cari-prefixed names.
    /// </summary>
    private static Dictionary<string, object> M(IReadOnlyDictionary<string, object> card) => new(StringComparer.Ordinal) { ["CariKodu"] = card.GetValueOrDefault("Kodu"), ["CariAdi"] = card.GetValueOrDefault("Adi"), ["CariAdres"] = card.GetValueOrDefault("Adres"), ["CariIl"] = card.GetValueOrDefault("Il"), ["CariIlce"] = card.GetValueOrDefault("Ilce"), ["CariVergino"] = card.GetValueOrDefault("VergiNo"), ["CariVergiDairesi"] = card.GetValueOrDefault("VergiDaire"), ["CariDovizTuru"] = card.GetValueOrDefault("DovizTuruYazi") };
}
