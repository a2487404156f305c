/*
 * Builds a customer's account inspection from its movements: the net balance is spread as open
 * amounts over the newest movements on the side that carries it, and those amounts weight the
 * average dates and the maturity. Calculate runs the local Calc twice, once ordered by due date
 * and once by document date, and merges both results.
 */
namespace BrivoVel.Application;

public static class CustomerInspectionRules
{
    public static CustomerInspectionAccount Calculate(IEnumerable<CustomerInspectionMovement> source, DateTime today)
    {
        var input = source.ToArray();
        today = today.Date;
        // Calc(false) sorts rows and measures their days by Due, while Calc(true) uses Date for
        // both.
        var (lines, average, _, _) = Calc(false); var (duesLines, averageByDue, averageDue, maturityDue) = Calc(true);
        var balance = 0m;
        // The first array is re-sorted by Date, with Balance recomputed as a running total; the
        // next two arrays keep the open debit lines from each pass.
        return new(lines.OrderBy(r => r.Date).Select(r => r with { Balance = balance += r.Debit - r.Credit }).ToArray(), lines.Where(r => r.OpenAmount > 0 && r.Debit > 0).ToArray(), duesLines.Where(r => r.OpenAmount > 0 && r.Debit > 0).ToArray(), input.Sum(r => r.Debit - r.Credit), average, averageByDue, averageDue, maturityDue);
        (CustomerInspectionLine[] Lines, CustomerInspectionAverage Average, CustomerInspectionAverage AverageDue, decimal? Maturity) Calc(bool byDate)
        {
            var rows = (byDate ? input.OrderBy(r => r.Date) : input.OrderBy(r => r.Due)).ToArray(); var statement = rows.Sum(r => r.Debit - r.Credit); var credit = Math.Abs(statement); var open = new decimal[rows.Length];
            // Walks back from the last row so the newest rows on the balance's side take it first:
            // debits of 100 and 50 with a 120 credit give a statement of 30, and all 30 is open on
            // the 50. A zero statement leaves nothing open.
            for (var i = rows.Length - 1; i >= 0; i--) if (statement > 0 ? rows[i].Debit > 0 : statement < 0 && rows[i].Credit > 0)
                {
                    var dueAmount = rows[i].Debit + rows[i].Credit;
                    if (dueAmount > 0)
                    {
                        open[i] = Math.Min(credit, dueAmount);
                        credit -= open[i];
                    }
                }

            var running = 0m;
            var totalDebit = 0m;
            var total = 0m;
            var totalDays = 0m;
            var totalDueDays = 0m;
            var totalMaturityDays = 0m;
            var lines = new List<CustomerInspectionLine>();
            for (var i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                running += r.Debit - r.Credit;
                var referenceDays = ((byDate ? r.Date : r.Due) - today).Days;
                if (r.Debit > 0)
                {
                    totalDebit += open[i];
                }

                total += open[i];
                // These are open-weighted day sums: 100 open at +10 days and 50 open at −20 days
                // sum to 0, so the average falls on today.
                totalDays += open[i] * referenceDays;
                totalDueDays += open[i] * (r.Due - today).Days;
                totalMaturityDays += open[i] * (r.Due - r.Date).Days;
                // Days stay null on closed rows, and the flag marks a reference date of today or
                // earlier.
                lines.Add(new(r.Id, r.Date, r.Number, r.Description, r.Due, r.Debit, r.Credit, running, open[i], totalDebit, open[i] > 0 ? referenceDays : null, referenceDays < 1));
            }

            var linesArray = lines.ToArray();
            var average = Average(totalDays);
            var averageDue = Average(totalDueDays);
            // Maturity is the open-weighted mean of the days from Date to Due; when nothing is
            // open, the averages and the maturity are all null.
            return new(linesArray, average, averageDue, total == 0 ? null : totalMaturityDays / total);

            CustomerInspectionAverage Average(decimal value) => total == 0 ? new(null, null) : new(today.AddDays((double)(value / total)), value / total);
        }
    }

    /// <summary>
    /// Any type code not listed here maps to an empty string.
    /// </summary>
    public static string MovementName(int type) => type switch { 28 => "Satış Faturası", 23 => "İade Faturası", 24 => "Alınan Hizmet", 21 => "Mal Alım Faturası", 26 => "Alım İade", 90 => "Devir", 1 => "Nakit Tahsilat", 2 => "Kredi Kartı Tahs.", 6 => "Cari Alacak", 10 => "Nakit Cari Ödeme", 11 => "Kredi Kartı İle Ödeme", 61 => "Çek Girişi", 65 => "Senet Girişi", 62 => "Çek Çıkışı", 66 => "Senet Çıkışı", _ => "" };

    public static string InstrumentStatus(int status) => status switch { 0 => "Pörtföyde", 1 => "Ciro Edildi", 2 => "Teminata Verildi", 3 => "Tahsile Verildi", 4 => "Karşılığı Yok", 5 => "Tahsil Edilemiyor", 6 => "Tahsile Verildi (Protestolu)", 7 => "Protesto Edildi", _ => "" };
}
