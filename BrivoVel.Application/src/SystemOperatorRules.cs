/*
 * Describes the operator code and period-lock requests and checks period-lock input. Modules lists
 * the modules that can be locked. ModuleName also names some ids outside that list. LockDates
 * widens a date range to cover whole days.
 */
namespace BrivoVel.Application;

public sealed record OperatorCode(int Id, string Kodu, string Aciklama, string Version = "");
public sealed record OperatorCodeSave(string Scope, List<OperatorCode> Rows);
public sealed record OperatorCommand(string Scope, int Id, string Version);
public sealed record OperatorLockSave(string Scope, int Module, DateTime From, DateTime To);

public static class SystemOperatorRules
{
    /// <summary>
    /// Id -1 selects all modules at once.
    /// </summary>
    public static readonly (int Id, string Name)[] Modules =
    [
        (-1, "Tüm Modüller"), (1, "Malzemeler"), (2, "Cariler"), (3, "Belgeler (Fatura İrsaliye Sipariş)"),
        (4, "Kasa"), (5, "Sipariş"), (6, "Çek Senet"), (7, "Banka"), (8, "Kredi Kartı"),
        (9, "Üretim"), (10, "Duran Varlık Yönetimi")
    ];

    /// <summary>
    /// The listed ids override the names in Modules; for example, 3 gives "Faturalar". An unknown
    /// id is shown as its number, and null gives "".
    /// </summary>
    public static string ModuleName(int? id) => id switch { 3 => "Faturalar", 10 => "Duran Varlık Yönetimi (Demirbaş)", 15 => "Mobil Satış", 16 => "Web Satış", 31 => "Dental Klinik", _ => Modules.Where(m => m.Id == id).Select(m => m.Name).FirstOrDefault() ?? id?.ToString() ?? "" };
    /// <summary>
    /// Any day in March gives 1 February to the last day of February. AddDays(-1) from the first of
    /// the month handles month lengths and leap years.
    /// </summary>
    public static (DateTime From, DateTime To) PreviousMonth(DateTime now) { var first = new DateTime(now.Year, now.Month, 1); return (first.AddMonths(-1), first.AddDays(-1)); }
    public static (DateTime From, DateTime To) LockDates(int module, DateTime from, DateTime to)
    {
        if (!Modules.Any(m => m.Id == module)) throw new ArgumentException("Geçersiz modül seçimi.");
        // Rejects a To on the last possible day, because AddDays(1) below would overflow.
        if (from < DateTime.Parse("1753-01-01") || to < DateTime.Parse("1753-01-01") || to.Date == DateTime.MaxValue.Date) throw new ArgumentException("Tarih ERP kayıt aralığı dışında.");
        var first = from.Date;
        var last = to.Date.AddDays(1);
        // From becomes midnight and To becomes 23:59:59 of its day, so the whole last day is
        // included.
        return (first, last.AddSeconds(-1));
    }
}
