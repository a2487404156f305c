/*
 * Builds a cash console view for a chosen horizon. Range turns today and the horizon into a span
 * from the first of the month to a late end timestamp. Calculate spreads the snapshot entries of
 * each Channels item into per-day arrays, which feed both the cards and a running daily balance.
 * Forecast totals and the bank and cash balances only add detail rows. Rows are grouped, sorted
 * with Turkish collation and given subtotals, and a grand total comes last. Invoice,
 * ForecastBalance and Historical are standalone amount helpers that Calculate does not call.
 */
namespace BrivoVel.Application;

/// <summary>
/// Nakit Konsolu VB6 otoriteli aralık ve hesap kuralları.
/// </summary>
public static class CashConsoleRules
{
  /// <summary>Zaman aralığı seçenekleri VB6 karar yapısıyla aynıdır.</summary>
  public static void Validate(int horizon)
  {
    // Only 0, 1, 3, 6 and 12 pass; any other value, negatives included, throws before any date
    // arithmetic.
    if (horizon is not (0 or 1 or 3 or 6 or 12)) throw new ArgumentException("Nakit akış zaman aralığı geçersiz.");
  }

  /// <summary>VB6 ay aralığı, eklenen ay başlangıcı ve ikinci 99 ms son milisaniyesini korur.</summary>
  public static (DateTime From, DateTime Until) Range(DateTime today, int horizon)
  {
    Validate(horizon);
    var from = new DateTime(today.Year, today.Month, 1);
    // In a 30-day month this gives the 30th at 23:59:59.098.
    var until = from.AddMonths(1).AddDays(-1).AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(98);
    if (horizon == 0) return (from, until);
    // AddMonths keeps the day where it can, so a 30th moved into a 31-day month stays on the 30th
    // rather than reaching month end.
    var nextRun = until.AddMonths(horizon);
    // For nonzero horizons the end becomes 23:59:59.097.
    var secondNextRun = nextRun.AddMilliseconds(-1);
    return (from, secondNextRun);
  }

  /// <summary>VB6 fatura miktarı: açık tutar yoksa işlem tutarı alınır, sonuç bakiye ile sınırlanır ve sıfırın altına inmez.</summary>
  public static decimal Invoice(decimal? open, decimal amount, decimal balance) => Math.Max(0, Math.Min(open ?? amount, balance));

  /// <summary>VB6 kredi kartı miktarı: bakiye tutarı aşarsa tutar, aksi halde sıfır.</summary>
  public static decimal ForecastBalance(decimal amount, decimal balance) => balance > amount ? amount : 0;

  /// <summary>VB6 geçmiş aylık ortalama kuralı.</summary>
  public static decimal Historical(decimal amount, DateTime first, DateTime last, DateTime from, DateTime until)
    => last <= first ? 0 : amount / Convert.ToDecimal((last - first).TotalDays) * Convert.ToDecimal((until - from).TotalDays);

  /// <summary>Satır, periyot ve Nakit Varlıklar kart akışını VB6 için deterministik hesaplar.</summary>
  public static CashConsoleResult Calculate(int horizon, CashFlowSnapshot snapshot)
  {
    var (from, until) = Range(snapshot.Today, horizon);
    // The span is just under a whole number of days, so the ceiling gives one slot per calendar
    // day, e.g. 30 for horizon 0 in a 30-day month.
    var period = (int)Math.Ceiling((until - from).TotalDays);
    // The fractional span, slightly under 30 in that example, is the divisor for the monthly
    // averages below.
    var days = Convert.ToDecimal((until - from).TotalDays);
    var cards = new List<CashConsoleCard>();
    var rows = new List<CashConsoleRow>();
    foreach (var channel in Channels)
    {
      var values = new decimal[period];
      foreach (var e in snapshot.Entries.Where(e => e.Channel == channel.Key))
      {
        // The slot index counts whole days from the start; entries before the start or past the
        // last slot are dropped.
        var i = (e.Date.Date - from).Days;
        // An entry is summed only if its time is at most 23:59:59.099 on its own day, or
        // 23:59:59.999 for payment-plan, so 23:59:59.500 counts only for payment-plan.
        if (i >= 0 && i < period && e.Date <= e.Date.Date.AddDays(1).AddSeconds(-1).AddMilliseconds(channel.Key == "payment-plan" ? 999 : 99)) values[i] += e.Amount;
      }
      var total = values.Sum();
      cards.Add(new(channel.Key, channel.Name, channel.Outgoing, total, values));
      // Total lands in Incoming or Outgoing by direction; Average scales it to 30 days and negates
      // outgoing, so 600 over about 30 days gives roughly 600 or -600.
      rows.Add(new(channel.Key, channel.Name, channel.Group, "detail", channel.Outgoing ? 0 : total, channel.Outgoing ? total : 0, total / days * 30 * (channel.Outgoing ? -1 : 1)));
    }
    foreach (var channel in Forecasts)
    {
      // A null forecast list yields zero; forecasts never reach the cards or the daily balance.
      var total = snapshot.Forecasts?.Where(x => x.Channel == channel.Key).Sum(x => x.Amount) ?? 0;
      rows.Add(new(channel.Key, channel.Name, channel.Group, "detail", channel.Outgoing ? 0 : total, channel.Outgoing ? total : 0, total / days * 30 * (channel.Outgoing ? -1 : 1)));
    }
    // Bank and cash count as incoming and as their own average.
    rows.Add(new("bank", "Banka Hesapları", "Aktif Nakit Varlıklar", "detail", snapshot.Bank, 0, snapshot.Bank));
    rows.Add(new("cash", "Kasa Nakitleri", "Aktif Nakit Varlıklar", "detail", snapshot.Cash, 0, snapshot.Cash));
    var ordered = new List<CashConsoleRow>();
    // Groups sort by name with a case-sensitive Turkish comparer; rows inside a group keep
    // insertion order.
    foreach (var group in rows.GroupBy(r => r.Group).OrderBy(g => g.Key, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), false)))
    {
      ordered.AddRange(group);
      ordered.Add(new("total-" + group.Key, group.Key + " Toplamı", group.Key, "subtotal", group.Sum(r => r.Incoming), group.Sum(r => r.Outgoing), group.Sum(r => r.Average)));
    }
    // Totals come from rows, not ordered, so subtotals are not counted twice.
    var incoming = rows.Sum(r => r.Incoming); var outgoing = rows.Sum(r => r.Outgoing); var averages = rows.Sum(r => r.Average);
    ordered.Add(new("grand-total", "Genel Toplam", "Genel Toplam", "total", incoming, outgoing, averages));
    // The running balance starts at cash plus bank, and each day adds income card values minus
    // outgoing ones.
    var balance = snapshot.Cash + snapshot.Bank;
    var days2 = new List<CashConsoleDay>();
    for (var i = 0; i < period; i++)
    {
      var opening = balance;
      var incomeValue = cards.Where(c => !c.Outgoing).Sum(c => c.Values[i]);
      var outgoingValue = cards.Where(c => c.Outgoing).Sum(c => c.Values[i]);
      balance += incomeValue - outgoingValue;
      days2.Add(new(from.AddDays(i), incomeValue, outgoingValue, opening, balance));
    }
    // The last argument is the closing balance after the final day.
    return new(snapshot.Today, from, until, "TRY", ordered, days2, cards, snapshot.Cash + snapshot.Bank, incoming, outgoing, incoming - outgoing, averages, balance);
  }

  /// <summary>Nakit akış kanalları; kart ve satır sırası bu diziyle aynıdır.</summary>
  public static readonly CashConsoleChannel[] Channels =
  [
    new("check-in", "Müşteri Çek Toplamı", "Finansal - Çek Senet", false), new("check-out", "Borç Çek Toplamı", "Finansal - Çek Senet", true),
    new("note-in", "Müşteri Senet Toplamı", "Finansal - Çek Senet", false), new("note-out", "Borç Senet Toplamı", "Finansal - Çek Senet", true),
    new("loan", "Kredi Toplamı", "Finansal - Kredi", true), new("letter-credit", "Akreditif Toplamı", "Finansal - Kredi", true),
    new("card", "Kredi Kartı Toplamı", "Finansal - Kredi", true), new("pos", "Visa Toplamı", "Finansal - Pos Visa", false),
    new("other-out", "Planlı Ödeme Toplamı", "Planlama", true), new("other-in", "Planlı Tahsilat Toplamı", "Planlama", false),
    new("invoice-out", "Planlı Fatura Ödeme Toplamı", "Planlama", true), new("payment-plan", "Ödeme Planlama Kayıtları", "Planlama", true),
    new("invoice-in", "Planlı Fatura Tahsilat Toplamı", "Planlama", false), new("dbs-out", "Dbs Odeme Toplamı", "Dbs", true), new("dbs-in", "Dbs Tahsilat Toplamı", "Dbs", false),
  ];

  private static readonly CashConsoleChannel[] Forecasts =
  [
    new("forecast-in", "Tahminlenen Tahsilat", "Tahminler", false), new("forecast-out", "Tahminlenen Ödeme", "Tahminler", true),
    new("forecast-cost", "Tahminlenen Gider", "Tahminler", true), new("forecast-sales", "Tahminlenen Satış", "Tahminler", false),
    new("forecast-purchase", "Tahminlenen Alım", "Tahminler", true),
  ];
}
