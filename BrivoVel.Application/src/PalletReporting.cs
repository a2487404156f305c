/*
 * Defines the three pallet report modes and looks them up by key, maps voucher type codes to
 * display names, validates report filters, and totals movement rows.
 */
using System.Collections;
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record PalletReportFilter(bool Enabled = false, DateTime? From = null, DateTime? To = null, string Search = "");

public static class PalletReports
{
    public static readonly PalletReportMode[] Modes =
    {
        new("movements", "8-2-2", "FormPaletHareketleri", "Palet Hareketleri"),
        new("customer-stock", "8-3-1", "FormRaporDinamikPalet", "Dinamik Palet Raporu"),
        new("status", "8-3-2", "FormPaletDurumu", "Palet Durumu")
    };
    /// <summary>
    /// SingleOrDefault also throws if two modes share a key; an unknown key becomes a
    /// CardRuleException with status 400.
    /// </summary>
    public static PalletReportMode Mode(string key) => Modes.SingleOrDefault(m => m.Key == key) ?? throw new CardRuleException("Palet rapor türü geçersiz.", 400, null);
    /// <summary>
    /// Any type code other than 1, 3, 6 or 8 yields an empty string.
    /// </summary>
    public static string TypeName(int type) => type switch { 1 => "Palet Alım Fişi", 3 => "Palet Satıştan İade Fişi", 6 => "Palet Alım İade Fişi", 8 => "Palet Satış Fişi", _ => "" };
    public static void Validate(PalletReportFilter f)
    {
        // Dates are checked only when filtering is enabled, and the comparison uses calendar
        // dates, so times on the same day pass.
        if(f.Enabled && (f.From == null || f.To == null || f.From.Value.Date > f.To.Value.Date || f.From.Value.Year < 1753 || f.To.Value.Year >= 9999)) throw new CardRuleException("Rapor tarih aralığı geçersiz.", 400, null);
        // Applies even when the filter is disabled; an empty search is accepted, null is not.
        if(f.Search == null || f.Search.Length > 1000) throw new CardRuleException("Rapor arama metni geçersiz.", 400, null);
    }
    public static (decimal Quantity, decimal Balance, decimal Amount, decimal BalanceAmount) Totals(IEnumerable<(int Type, int Count, decimal Quantity)> movements, decimal purchasePrice)
    {
        double quantity = 0;
        double sales = 0;
        double returns = 0;
        // Quantity weights each value by count for every type, but balance ignores count: (8,2,5)
        // and (3,1,2) give quantity 12, balance 3.
        foreach(var (type, count, value) in movements){ quantity += (double)(value * count); if(type == 8) sales += (double)value; else if(type == 3) returns += (double)value; }
        decimal amount = (decimal)quantity; decimal balance = (decimal)(sales - returns);
        return (amount, balance, amount * purchasePrice, balance * purchasePrice);
    }
}
