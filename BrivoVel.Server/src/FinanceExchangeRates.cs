/*
 * Finds a currency's exchange rate for a date from row dictionaries, and wraps a user's finance
 * permission settings. Resolve returns 1 when the currency's KurDovizTuru is 1. Otherwise it uses
 * rate rows from two days before the date onward. A weekend day falls back to Friday, and any
 * other day falls back to the newest row. FinanceAccess turns company and user settings into
 * permission checks.
 */
using BrivoVel.Application;

namespace BrivoVel.Server
{
    internal static class FinanceExchangeRates
    {
        internal static decimal Resolve(int id, DateTime date, bool buying, List<Dictionary<string, object?>> currencies, List<Dictionary<string, object?>> rates)
        {
            var currency = currencies.Where(r => Int(r, "DovizTuru") == id).ToArray();
            if (currency.Length != 1) throw new CardRuleException("Döviz türü eksik veya tekrarlı.");
            if (Int(currency[0], "KurDovizTuru") == 1) return 1;
            var day = date.Date;
            // Rows dated after the day stay in the window, sorted newest first. For a Wednesday
            // the 10th with rows on the 8th and 9th, the 9th is used.
            var window = rates.Where(r => Int(r, "DovizTuru") == id && (DateTime)r["Tarih"]! >= day.AddDays(-2)).OrderByDescending(r => (DateTime)r["Tarih"]!).ToArray();
            var exact = window.Where(r => (DateTime)r["Tarih"]! == day).ToArray();
            // On a weekend with no row for that day, only Friday counts, and no Friday row yields
            // 0.
            if (exact.Length == 0 && (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday))
            {
                var friday = day.AddDays(day.DayOfWeek == DayOfWeek.Saturday ? -1 : -2);
                exact = window.Where(r => (DateTime)r["Tarih"]! == friday).ToArray();
            }
            else if (exact.Length == 0 && window.Length != 0)
            {
                var latest = (DateTime)window[0]["Tarih"]!;
                if (latest > day) throw new CardRuleException("ERP kur araması ileri tarihli kura ulaşıyor. Hesaplama gününün kurunu tanımlayın.");
                exact = window.Where(r => (DateTime)r["Tarih"]! == latest).ToArray();
            }
            if (exact.Length > 1) throw new CardRuleException("Aynı gün/döviz için birden fazla kur var.");
            // No matching row returns 0 instead of throwing. A null rate also becomes 0.
            return exact.Length == 0 ? 0 : Convert.ToDecimal(exact[0][buying ? "AlisKuru" : "SatisKuru"] ?? 0);
        }
        /// <summary>
        /// Missing or null keys read as 0.
        /// </summary>
        static int Int(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    }

    internal sealed record FinanceAccess(PaymentPlanningContext Context, CompanyChoice Company, Dictionary<string, object?> CompanySettings, Dictionary<string, object?> UserSettings, bool Admin)
    {
        /// <summary>
        /// Only a boolean true grants access.
        /// </summary>
        internal bool CanHidden => Admin || UserSettings.GetValueOrDefault("GizliBelgeKullanimi") is true;
        internal bool Flag(string key) => CompanySettings.GetValueOrDefault(key) is true;
    }
}
