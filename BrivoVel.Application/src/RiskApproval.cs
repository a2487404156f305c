/*
 * Builds the still-open debit items of an account as report rows, then derives summaries from
 * those rows. Open takes the net balance and allocates it across debit movements from newest to
 * oldest until it is used up. It also stamps each row with an amount-weighted average due date.
 * Monthly and Overdue read only the "Vade" and "Tutar" columns that Open writes, so they expect
 * its output. MovementName maps type codes to display names and falls back to "Diğer".
 */
namespace BrivoVel.Application;

public sealed record RiskApprovalMovement(int Id, DateTime? Date, DateTime? Due, decimal Debit, decimal Credit, decimal Open, IReadOnlyDictionary<string, object?> Fields);

public static class RiskApprovalRules
{
    public static ReportDataTable Open(IEnumerable<RiskApprovalMovement> source, DateTime today)
    {
        // Balance is total debit minus credit. If any debit row has an Open amount above half a
        // cent, then only such rows are allocated, using their Open value instead of Debit.
        var movements = source.ToArray(); var balance = movements.Sum(r => r.Debit - r.Credit); var scale = balance; var useOpen = movements.Any(r => r.Debit > 0 && r.Open > .005m); var rows = new List<(RiskApprovalMovement,decimal)>();
        // Newest debits absorb the balance first, and the last row taken is capped. For example, a
        // balance of 150 against debits of 100 (newest) and 80 gives rows of 100 and 50. A zero or
        // negative balance yields no rows.
        if (balance > 0) foreach (var movement in movements.Where(r => r.Debit > 0 && (!useOpen || r.Open > .005m)).OrderByDescending(r => r.Date).ThenByDescending(r => r.Due).ThenByDescending(r => r.Id)) { if (scale <= .005m) break; var line = useOpen ? movement.Open : movement.Debit; if (line <= .005m) continue; line = Math.Min(scale, line); rows.Add((movement, line)); scale -= line; }
        // Each row's day offset from today (Due, else Date, else today) is weighted by its
        // allocated amount. The mean offset and today go to RiskAnalysisRules.SourceAddDays. With
        // no rows, today is used.
        var total = rows.Sum(r => r.Item2); var weighted = rows.Sum(r => (double)(r.Item1.Due ?? r.Item1.Date ?? today).Date.Subtract(today.Date).TotalDays * (double)r.Item2); var average = total > 0 ? RiskAnalysisRules.SourceAddDays(today.Date, weighted / (double)total) : today.Date;
        return new ReportDataTable("TabloKapanmayanlar", [new ReportDataColumn("Tarih","dateTime"),new ReportDataColumn("Vade","dateTime"),new ReportDataColumn("FisNo"),new ReportDataColumn("HAREKET TÜRÜ"),new ReportDataColumn("Plasiyer"),new ReportDataColumn("CariOzelKodu"),new ReportDataColumn("Aciklama"),new ReportDataColumn("Tutar","decimal"),new ReportDataColumn("OrtVade","dateTime"),new ReportDataColumn("Bakiye","decimal")], rows.Select(r => new Dictionary<string,object?>(r.Item1.Fields){["Tarih"]=r.Item1.Date??today.Date,["Vade"]=r.Item1.Due??r.Item1.Date??today.Date,["Tutar"]=r.Item2,["OrtVade"]=average,["Bakiye"]=balance}).ToArray());
    }
    /// <summary>
    /// The group key starts with the year and a zero-padded month, so ordering the keys also orders
    /// the months.
    /// </summary>
    public static ReportDataTable Monthly(ReportDataTable open) => new("TabloKapanmayanlarAylik",[new ReportDataColumn("Ay"),new ReportDataColumn("Tutar","decimal")],open.Rows.GroupBy(r => ((DateTime)r["Vade"]!).ToString("yyyy MM-MMMM", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))).OrderBy(g => g.Key).Select(g => new Dictionary<string,object?>{["Ay"]=g.Key,["Tutar"]=Math.Round(g.Sum(r => Convert.ToDecimal(r["Tutar"])),2)}).ToArray());
    /// <summary>
    /// A row counts only when its due date is strictly before today's date, so an item due today is
    /// not overdue.
    /// </summary>
    public static decimal Overdue(ReportDataTable open,DateTime today) => Math.Round(open.Rows.Where(r => ((DateTime)r["Vade"]!).Date < today.Date).Sum(r => Convert.ToDecimal(r["Tutar"])),2);
    public static string MovementName(int type) => type switch { 10=>"Nakit Cari Hesap Ödemesi", 11=>"Kredi Kartı İle Ödeme", 16=>"Cari Borç Fişi", 85=>"Kur Farkı Fişi", 90=>"Devirden Giriş Fişi", 91=>"Virman Fişi", 26=>"Alım İade faturası", 27=>"Perakende Satış Fişi", 28=>"Toptan Satış Faturası", 29=>"Verilen Hizmet Faturası", 73=>"Gönderilen Havale", 74=>"Gönderilen Eft", 62=>"Çek Çıkış Bordrosu (Borç Çeki)", 64=>"Çek İade Bordrosu Borç Çeki İşlem", 66=>"Senet Çıkış Bordrosu (Borç Senedi)", 68=>"Senet İade Bordrosu Borç Senedi İşlem", _=>"Diğer" };
}
