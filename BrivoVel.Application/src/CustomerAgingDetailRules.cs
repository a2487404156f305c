/*
 * Builds aging detail rows from a customer's open movements, in due or document date order. In
 * automatic mode it first uses up an amount from the earliest open amounts and drops movements
 * that end up fully covered. It scales each foreign open amount to match, and keeps a running
 * total of what is still open.
 */
namespace BrivoVel.Application;
public sealed record AgingDetailLine(int Id, DateTime Date, DateTime Due, string Type, string Number, string Description, string Currency, decimal Amount, decimal OpenAmount, decimal ForeignAmount, decimal OpenForeignAmount, int TermDays, int DifferenceDays, decimal RunningOpen, decimal Valor);
public static class CustomerAgingDetailRules
{
    /// <summary>
    /// Maps movement type codes to display labels, and any code not listed gets "Diğer".
    /// </summary>
    public static string TypeName(int type) => type switch { 10 => "Nakit Cari Hesap Ödemesi", 11 => "Kredi Kartı İle Ödeme", 16 => "Cari Borç Fişi", 85 => "Kur Farkı Fişi", 90 => "Devirden Giriş Fişi", 91 => "Virman Fişi", 26 => "Alım İade faturası", 27 => "Perakande Satış Fişi", 28 => "Toptan Satış Faturası", 29 => "Verilen Hizmet Faturası", 73 => "Gönderilen Havale", 74 => "Gönderilen Eft", 62 => "Çek Çıkış Bordrosu (Borç Çeki)", 64 => "Çek İade Bordrosu Borç Çeki İşlem", 66 => "Senet Çıkış Bordrosu (Borç Senedi)", 68 => "Senet İade Bordrosu Borç Senedi İşlem", _ => "Diğer" };
    /// <summary>
    /// Any sort other than "date" or "due" throws, and rows with the same key are ordered by Id. In
    /// automatic mode the amount used up is openDebit minus the balance (a negative balance counts
    /// as zero), with a floor of zero. For example, openDebit 500 and balance 300 give 200: a first
    /// row open 150 is dropped, and a next row open 100 keeps 50. A missing Date becomes MinValue
    /// and a missing Due takes the date. Either one missing gives a term of 0 days, and a missing
    /// Due gives a difference of 0.
    /// </summary>
    public static AgingDetailLine[] Calculate(IReadOnlyList<AgingDetailMovement> movements, decimal balance, decimal openDebit, DateTime today, bool automatic, string sort)
    { if (sort != "date" && sort != "due") throw new ArgumentException("Yaşlandırma detay sıralaması geçersiz."); decimal away = automatic ? Math.Max(0, openDebit - Math.Max(0, balance)) : 0; decimal running = 0; var rows = new List<AgingDetailLine>(); foreach (var r in movements.OrderBy(r => sort == "date" ? r.Date : r.Due).ThenBy(r => r.Id)) { decimal open = r.OpenAmount; decimal waiting = Math.Min(open, away); open -= waiting; away -= waiting; if (open <= 0) continue; var foreign = r.OpenAmount > .0000001m ? r.OpenForeignAmount * (open / r.OpenAmount) : r.OpenForeignAmount; var d = r.Date ?? DateTime.MinValue; var due = r.Due ?? d; running += open; rows.Add(new AgingDetailLine(r.Id, d, due, r.TypeName, r.Number, r.Description, r.Currency, r.Amount, open, r.ForeignAmount, foreign, r.Date != null && r.Due != null ? (due.Date - d.Date).Days : 0, r.Due != null ? (due.Date - today.Date).Days : 0, running, r.Valor)); } return [.. rows]; }
}
