namespace BrivoVel.Application;

public static class ImportCostRules
{
    /// <summary>
    /// A missing start is the first day of today's year and a missing end is today. The end is returned as the next
    /// day's midnight, so the range is half-open.
    /// </summary>
    public static (DateTime From, DateTime To) Range(DateTime? from, DateTime? to, DateTime today)
    {
        var start = (from ?? new DateTime(today.Year, 1, 1)).Date;
        var end = (to ?? today).Date;
        if (start.Year < 1753 || end.Year >= 9999 || start > end) throw new ArgumentException("Geçerli başlangıç ve bitiş tarihi seçin.");
        return (start, end.AddDays(1));
    }

    /// <summary>
    /// The reason nothing is distributed, or null when there is cost and at least one purchase line to take it.
    /// </summary>
    public static string? Skip(int costs, decimal amount, int targets) =>
        costs == 0 ? "İthalat fişine bağlı masraf faturası bulunamadı."
        : amount == 0m ? "Masraf toplamı sıfır; yansıtılacak tutar yok."
        : targets == 0 ? "İthalat fişine bağlı mal alım faturası satırı bulunamadı."
        : null;
}
