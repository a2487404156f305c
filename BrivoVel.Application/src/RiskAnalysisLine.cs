/*
 * Holds one customer's risk-analysis row and the static rules that compute and merge it. Classify
 * turns a row's risk figures into a Turkish risk note, and Stars maps that note to the 0–4 score
 * that Durumu reports. Maturity derives the overdue amount and weighted average due dates from a
 * set of movements. MonthlyTurnover scales year-to-date turnover to a 30-day figure. Merge lays a
 * new row over a previous one, keeping the previous Id and user note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// Lets JSON numbers given as strings, such as "1500", still bind to the numeric properties.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record RiskAnalysisLine
{
  public int Id { get; init; }
  public int CariId { get; init; }
  public string CariKodu { get; init; } = "";
  public string CariAdi { get; init; } = "";
  public string ProjeKodu { get; init; } = "";
  public string CariGrupKodu { get; init; } = "";
  public string CariGrupAdi { get; init; } = "";
  public int[] MemberIds { get; init; } = Array.Empty<int>();
  public decimal RiskLimiti { get; init; }
  public decimal AcikBakiyeRiski { get; init; }
  public decimal CekRiski { get; init; }
  public decimal SenetRiski { get; init; }
  public decimal CekRiskiCiro { get; init; }
  public decimal SenetRiskiCiro { get; init; }
  public decimal IrsaliyeRiski { get; init; }
  public decimal SiparisRiski { get; init; }
  public decimal SiparisRiskiSerbest { get; init; }
  public decimal Teminati { get; init; }
  public decimal RiskAsimi { get; init; }
  public decimal AylikOrtCirosu { get; init; }
  public decimal GecikmisTutar { get; init; }
  public decimal GecikmisVadeGun { get; init; }
  public decimal ToplamBakiyeOrtalamasiGun { get; init; }
  public DateTime? GecikmisVadesi { get; init; }
  public DateTime? ToplamBakiyeOrtalamasiVade { get; init; }
  public DateTime? CariAcilisZamani { get; init; }
  public string SistemNotu { get; init; } = "";
  public string YoneticiNotu { get; init; } = "";
  public string KullaniciNotu { get; init; } = "";
  /// <summary>
  /// Computed on every read from SistemNotu, so it follows whatever note Classify or a caller
  /// stored.
  /// </summary>
  public int Durumu => RiskAnalysisRules.Stars(SistemNotu);
}

public static class RiskAnalysisRules
{
  public static DateTime SourceAddDays(DateTime date, double days)
  {
    // Converts days to milliseconds and rounds half away from zero; 10,000 ticks make one
    // millisecond. For example, 1.5 days gives 129,600,000 ms, which is 36 hours. The checked cast
    // throws on overflow instead of wrapping.
    var scaled = days * 8.64e7;
    return date.AddTicks(checked((long)(scaled + (days >= 0 ? .5 : -.5)) * 10_000));
  }

  /// <summary>
  /// Positive when summed risks, less collateral, pass the limit. The endorsed cheque and note
  /// figures are not included.
  /// </summary>
  public static decimal Excess(RiskAnalysisLine r) =>
    r.AcikBakiyeRiski + r.CekRiski + r.SenetRiski + r.IrsaliyeRiski + r.SiparisRiski + r.SiparisRiskiSerbest - r.Teminati - r.RiskLimiti;
  public static decimal HistoryTotal(RiskAnalysisLine r) => Excess(r) + r.RiskLimiti;

  public static decimal HistoryRatio(RiskAnalysisLine r) =>
    r.AylikOrtCirosu > 0 ? HistoryTotal(r) / r.AylikOrtCirosu * 100m : 0;
  /// <summary>
  /// Blank notes, or notes containing "Analiz" in any case, do not replace a non-blank existing
  /// note. A blank existing note yields the incoming text untrimmed.
  /// </summary>
  public static string PreserveNote(string? existing, string incoming) =>
    string.IsNullOrWhiteSpace(incoming) || incoming.Contains("Analiz", StringComparison.OrdinalIgnoreCase)
      ? string.IsNullOrWhiteSpace(existing) ? incoming ?? "" : existing.Trim()
      : incoming.Trim();

  public static int Stars(string s)
  {
    // "Çok Yüksek Riskli" contains "Yüksek Riskli", so the longer phrase must be tested first.
    // Blank or unmatched notes score 3, and "Az Riskli" scores 4.
    if (string.IsNullOrWhiteSpace(s)) return 3;
    if (s.Contains("Çok Yüksek Riskli", StringComparison.Ordinal)) return 0;
    if (s.Contains("Yüksek Riskli", StringComparison.Ordinal)) return 1;
    if (s.Contains("Orta Riskli", StringComparison.Ordinal)) return 2;
    return s.Contains("Az Riskli", StringComparison.Ordinal) ? 4 : 3;
  }

  public static string Classify(RiskAnalysisLine r)
  {
    var ex = Excess(r);
    decimal pastDue = r.GecikmisTutar, days = r.GecikmisVadeGun;
    // Unlike Excess, this total leaves out SiparisRiski.
    var exposure = r.AcikBakiyeRiski + r.CekRiski + r.SenetRiski + r.IrsaliyeRiski + r.SiparisRiskiSerbest - r.Teminati;
    // Days are rounded away from zero and formatted with Turkish digit grouping, so 12.5 days
    // becomes "13".
    var suffix = " " + Math.Round(days, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.GetCultureInfo("tr-TR")) + " Gün Geçmiş Borcu!";
    // Rules run from most to least severe and the first match wins. For example, ex 200, past due
    // 250,000, 12 days and exposure 1,200,000 meet the top rule.
    if (ex > 100 && pastDue > 200000 && days > 10 && exposure > 1000000) return "Çok Yüksek Riskli Hem Limit Aşımı Var Hemde" + suffix;
    if (ex > 10000 && exposure > 500000) return "Çok Yüksek Riskli Hem Limit Aşımı Var!";
    if (ex > 100 && pastDue > 20000 && days > 10 && exposure > 300000) return "Yüksek Riskli Hem Limit Aşımı Var Hemde" + suffix;
    if (ex > 10000 && exposure > 100000) return "Yüksek Riskli Limit Aşımı Var Hemde Toplam Risk Yüksek!";
    if (ex > 1 && pastDue > 1000 && days > 0 && exposure > 1000) return "Orta Riskli Hem Limit Aşımı Var Hemde" + suffix;
    if (ex > 1 && exposure > 10000) return "Orta Riskli Limit Aşımı Var!";
    if (ex > 1 && pastDue > 1000 && exposure > 1000) return "Az Riskli Hem Limit Aşımı Var Hemde" + suffix;
    return ex > 1 && exposure > 1000 ? "Az Riskli Limit Aşımı Var!" : "";
  }

  public static RiskMaturity Maturity(IEnumerable<RiskMovement> source, DateTime now)
  {
    // Nullable dates sort with nulls first, so the loop below meets them last.
    var balance = source.OrderBy(r => r.Due).ToArray();
    var total = balance.Sum(r => (r.Debit ?? 0) - (r.Credit ?? 0));
    var remaining = Math.Abs(total);
    decimal indebted = 0, pastDue = 0, dueSum = 0, pastDueSum = 0;
    // Walks from the latest due date backwards and assigns the net balance to the newest debits,
    // or to credits when the net is negative. For example, with net 300, a debit of 200 due in 5
    // days and a debit of 500 due 20 days ago, 200 and 100 are taken. That gives a past-due amount
    // of 100, a past-due date 20 days back, and an average date 3.33 days back.
    for (var i = balance.Length - 1; i >= 0; i--)
    {
      var r = balance[i];
      if ((total > 0 ? r.Debit ?? 0 : total < 0 ? r.Credit ?? 0 : 0) <= 0) continue;
      var part = total > 0 ? r.Debit ?? 0 : r.Credit ?? 0;
      if (part <= 0) continue;
      part = Math.Min(part, remaining);
      remaining -= part;
      // A missing due date counts as today, which is 0 days and therefore past due.
      var days = ((r.Due ?? now.Date) - now).Days;
      indebted += part;
      dueSum += part * days;
      if (days < 1) { pastDue += part; pastDueSum += part * days; }
    }
    return new(total,
      pastDue,
      pastDue == 0 ? DateTime.MaxValue : SourceAddDays(now, (double)(pastDueSum / pastDue)),
      indebted == 0 ? DateTime.MaxValue : SourceAddDays(now, (double)(dueSum / indebted)));
  }
  public static decimal MonthlyTurnover(decimal turnover, DateTime now)
  {
    // This is a day count despite its name. For example, 1,000,000 over 100 days gives 300,000.
    var months = (decimal)(now - new DateTime(now.Year, 1, 1)).TotalDays;
    return months == 0 ? 0 : turnover / months * 30m;
  }
  public static RiskAnalysisLine Merge(RiskAnalysisLine? existing, RiskAnalysisLine incoming) =>
    incoming with { Id = existing?.Id ?? incoming.Id, KullaniciNotu = PreserveNote(existing?.KullaniciNotu, incoming.KullaniciNotu) };
}
