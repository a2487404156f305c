using System.Globalization;

namespace BrivoVel.Application;

public static class CustomerDetailedPaymentRules
{
  /// <summary>
  /// Builds the report's column schema: six amount columns are decimal, the two due-date columns
  /// are dateTime, and all others are string.
  /// </summary>
  public static readonly ReportDataColumn[] Columns = (
      "CariKodu CariAdi ToplamTutar KalanTutar Vade TckNo VergiNo VergiDaire Il Ilce Tel1 Fax Tarih VadeGun CariBakiyesi CariBakiyeOrtalamaVade No Aciklama IslemTuru VadeFarki DovizToplamTutar DovizKalanTutar DovizKuru DovizTuru"
        .Split(' ')
        .Append("Rapor Filtre"))
      .Select(name => new ReportDataColumn(
        name,
        name is "ToplamTutar" or "KalanTutar" or "CariBakiyesi" or "DovizToplamTutar" or "DovizKalanTutar" or "DovizKuru"
          ? "decimal"
          : name is "Vade" or "CariBakiyeOrtalamaVade" ? "dateTime" : "string"))
    .ToArray();

  public static List<Dictionary<string, object?>> Calculate(
    IReadOnlyDictionary<string, object?> card,
    IReadOnlyList<CollectionMovement> movements,
    DateTime today,
    DateOnly from,
    DateOnly to)
  {
    // The summary is computed as of today; its rows are paired with the credit movements below by
    // position.
    var summary = CustomerCollectionRules.Calculate(card, movements, today, DateOnly.FromDateTime(today), "", true);
    // Only credit movements are kept, sorted newest first with Id breaking ties, so index i must
    // line up with summary row i.
    var ordered = movements
      .Where(m => m.Credit > 0)
      .OrderByDescending(m => m.Date)
      .ThenByDescending(m => m.Id)
      .ToArray();
    var rows = new List<Dictionary<string, object?>>();
    for (var i = 0; i < summary.Count; i++)
    {
      var m = ordered[i];
      var s = summary[i];
      // Movements without a due date are skipped, as are those due before the start of from or
      // after the report end for to.
      if (m.Due is not { } d || d < from.ToDateTime(TimeOnly.MinValue) || d > ReportPrintRules.End(to)) continue;
      // Every column starts out null, so columns filled neither by the mapping nor below stay
      // present in the row with no value.
      var row = Columns.ToDictionary(c => c.Name, _ => (object?)null);
      foreach (var (target, source) in new[] {
        ("CariKodu","CariKodu"),("CariAdi","CariAdi"),("ToplamTutar","Tutar"),("KalanTutar","AcikTutar"),
        ("Vade","Vade"),("TckNo","TckNo"),("VergiNo","VergiNo"),("VergiDaire","VergiDaire"),
        ("Il","Il"),("Ilce","Ilce"),("Tel1","Tel"),("Fax","Fax"),("CariBakiyesi","CariHesapBakiyesi"),
        ("CariBakiyeOrtalamaVade","GenelOrtalamVade"),("No","BelgeNo"),("Aciklama","Aciklama"),
        ("IslemTuru","Turu"),("DovizTuru","DovizTuru")
      })
      {
        row[target] = s[source];
      }
      row["Tarih"] = m.Date.ToString(CultureInfo.GetCultureInfo("tr-TR"));
      // VadeGun is the number of days from the document date to its due date; for example, 1 March
      // to 31 March gives "30".
      row["VadeGun"] = (m.Due!.Value - m.Date).TotalDays.ToString(CultureInfo.GetCultureInfo("tr-TR"));
      // VadeFarki counts days from today to the due date, so an overdue item gets a negative
      // value.
      row["VadeFarki"] = (m.Due.Value - today.Date).TotalDays.ToString(CultureInfo.GetCultureInfo("tr-TR"));
      row["Rapor Filtre"] = " Tarih : " + today.ToString("dd.MM.yyyy");
      row["DovizToplamTutar"] = m.Currency is null ? m.Credit : m.ForeignAmount;
      row["DovizKalanTutar"] = s["DovizAcikTutar"];
      // Movements in local currency get rate 1. A foreign movement with a missing or zero rate
      // shows no rate, not 0.
      row["DovizKuru"] = m.Currency is null ? 1m : m.Rate is null or 0m ? null : m.Rate;
      rows.Add(row);
    }
    return rows;
  }
}
