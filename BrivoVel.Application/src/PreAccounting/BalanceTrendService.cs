/*
 * Builds a twelve-month net balance trend. Dates validates the request and yields month-end dates,
 * and Point reads asset and liability totals from one balance result and compares them with the
 * prior point. SourceWarnings lists caveats where figures rest on current records. Each point
 * holds TutarTRY figures plus recorded ones from TutarHareketTRY, and change values chain only
 * when each call receives the preceding month's point.
 */
using BrivoVel.Application.PreAccounting;
using System.Data;

namespace BrivoVel.Application.PreAccounting;

public sealed record BalanceTrendPoint(
    DateOnly Date,
    decimal Active,
    decimal Passive,
    decimal Net,
    decimal RecordedActive,
    decimal RecordedPassive,
    decimal RecordedNet,
    decimal? Change,
    decimal? ChangePercent,
    decimal? RecordedChange,
    decimal? RecordedChangePercent,
    string[] Warnings)
{
    /// <summary>
    /// Partial when any warning, passed in or found by Point, is attached.
    /// </summary>
    public bool Partial => Warnings.Length > 0;
    public bool ChangePartial { get; init; }
}

public static class BalanceTrendRules
{
    public const string Program = "4-3-35";

    public static DateOnly[] Dates(BalanceTrendRequest r)
    {
        // Allows months from December 1753 to December 9998 and Hidden 0 to 2; anything else
        // throws.
        if (r.Year is < 1753 or > 9998 || r.Month is < 1 or > 12 || r.Year == 1753 && r.Month < 12 || r.Hidden is < 0 or > 2) throw new ArgumentException("Geçerli bir bitiş ayı ve belge kapsamı seçin. İlk dönem en erken Aralık 1753 olabilir.");
        var end = new DateOnly(r.Year, r.Month, 1);
        // Counts back eleven months from the end month and moves each to its last day; for March
        // 2024 the series runs from 30 April 2023 to 31 March 2024.
        return Enumerable.Range(0, 12)
            .Select(i => end.AddMonths(i - 11))
            .Select(d => new DateOnly(d.Year, d.Month, DateTime.DaysInMonth(d.Year, d.Month)))
            .ToArray();
    }

    public static BalanceTrendPoint Point(DateOnly date, OnMuhasebeBilancoSonuc result, BalanceTrendPoint? previous,
        IEnumerable<string>? warnings = null)
    {
        // Total needs exactly one row whose trimmed KalemAdi matches the label, otherwise Single
        // throws.
        const int factor = 100; decimal Total(DataTable table, string label, string field) =>
            Convert.ToDecimal(table.Rows.Cast<DataRow>().Single(r => Convert.ToString(r["KalemAdi"])!.Trim() == label)[field]);
        var active = Total(result.AlacaklarOzet, "AKTİF TOPLAMI", "TutarTRY");
        var passive = Total(result.BorclarOzet, "PASİF TOPLAMI (Ön Muhasebe)", "TutarTRY");
        var recordedActive = Total(result.AlacaklarOzet, "AKTİF TOPLAMI", "TutarHareketTRY");
        var recordedPassive = Total(result.BorclarOzet, "PASİF TOPLAMI (Ön Muhasebe)", "TutarHareketTRY");
        var net = active - passive; var recordedNet = recordedActive - recordedPassive;
        // Changes stay null when there is no previous point.
        decimal? change = previous is null ? null : net - previous.Net;
        decimal? recordedChange = previous is null ? null : recordedNet - previous.RecordedNet;
        var all = (warnings ?? Array.Empty<string>()).ToList();
        // Counts currency rows with DovizTuru above 1, a nonzero amount and a rate of zero or
        // less.
        var missingRates = result.DovizDetay.Rows.Cast<DataRow>().Count(r => Convert.ToInt32(r["DovizTuru"]) > 1 && Convert.ToDecimal(r["DovizTutar"]) != 0 && Convert.ToDecimal(r["Kur"]) <= 0);
        if (missingRates > 0) all.Add(missingRates + " döviz satırının dönem sonu kuru bulunamadı; güncel TL değeri kısmi olabilir.");
        // Percent divides by the absolute previous net: previous -200, net -150 gives change 50
        // and 25 percent; a zero previous net gives null.
        return new BalanceTrendPoint(date, active, passive, net, recordedActive, recordedPassive, recordedNet, change,
            previous is not null && previous.Net != 0 ? change / Math.Abs(previous.Net) * factor : null, recordedChange,
            previous is not null && previous.RecordedNet != 0 ? recordedChange / Math.Abs(previous.RecordedNet) * factor : null, all.Distinct().ToArray()) { ChangePartial = previous is not null && (all.Count > 0 || previous.Partial) };
    }

    public static string[] SourceWarnings(BalanceSnapshot snapshot, BalanceTrendRequest request, DateOnly date)
    {
        var warnings = new List<string>();
        if (request.FixedAssets && snapshot.Demirbaslar.Any(d => d.Aktif == true || d.NetDegeri > 0 || d.ReelOlmayanFinansmanMaliyeti > 0))
            warnings.Add("Demirbaşlar mevcut kart değeridir; geçmiş aya ait değer tarihçesi bu hesapta bulunmaz.");
        if (snapshot.KrediKartHarcamaDetay.Any() || snapshot.AkreditifOdemePlani.Any())
            warnings.Add("Kart/akreditif ödeme durumları mevcut kayıtlardan okunur; geçmiş ayın ödeme tarihçesi bu hesapta yeniden kurulmaz.");
        if (request.Stock)
        {
            // Cutoff is the month's last tick, except in December, where it stays at midnight of 1
            // January.
            var end = date.AddDays(1).ToDateTime(TimeOnly.MinValue); if (date.Month != 12) end = end.AddTicks(-1);
            // Hidden 0 keeps every movement, 1 only GizliBelge true, and 2 all but GizliBelge
            // false; this filter runs in memory after AsEnumerable.
            var movements = snapshot.BelgeDetaylari.Where(d => d.Tarih <= end).AsEnumerable().Where(d => request.Hidden == 0 || request.Hidden == 1 && d.GizliBelge == true || request.Hidden == 2 && d.GizliBelge != false);
            int missing = 0;
            // Only the snapshot company's cards are valued, and each callback invocation adds one
            // to missing.
            FinancialStockValuation.LastPurchase(snapshot.Malzemeler.Where(m => m.SirketKodu == snapshot.Company)
                    .Select(m => new StockValuationCard(m.MalzemeId, m.Turu, m.FiyatM1, m.FiyatDovizliMaliyet1, m.FiyatDovizliMaliyet1DovizTuru)),
                movements.Select(d => new StockValuationMovement(d.MalzemeId, d.AmbarKodu, d.Tarih, d.Turu, d.GirisCikisKodu, d.AnaMiktari, d.Net)),
                (_, _, _) => missing++);
            if (missing > 0) warnings.Add(missing + " malzeme/ambar bakiyesinde değerleme fiyatı sıfır; stok değeri kısmi olabilir.");
        }
        return warnings.ToArray();
    }
}
