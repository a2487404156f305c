/*
 * Validates a visit-map query into a whole-day time range and gives the Monday-to-Sunday week for
 * a date. It reads coordinates as decimals and picks a fallback source when the primary latitude
 * is empty. It filters out positions that are not usable and labels each visit by whether it has
 * an order, a collection, both or neither.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record CustomerVisitMapQuery(DateTime From, DateTime To, int CustomerId = 0, int SalespersonId = 0, int AnalysisSalespersonId = 0);

public static class CustomerVisitMapRules {
  public static (DateTime From, DateTime To) Range(CustomerVisitMapQuery query) {
    if (query.From.Year < 1753 || query.From.Date > query.To.Date || query.To.Date >= DateTime.MaxValue.Date || query.CustomerId < 0 || query.SalespersonId < 0 || query.AnalysisSalespersonId < 0)
      throw new ArgumentException("Tarih aralığı veya cari / Satış Tems(Plasiyer) seçimi geçersiz.");
    // The end is pushed to 23:59:59.099 on the To day, so every record on that day falls inside
    // the range.
    return (query.From.Date, query.To.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99));
  }
  public static (DateTime From, DateTime To) Week(DateTime today) {
    // This makes weeks start on Monday. For Sunday, (0+6)%7 gives 6, going back six days. For
    // Wednesday, (3+6)%7 gives 2.
    var from = today.Date.AddDays(-(((int)today.DayOfWeek + 6) % 7));
    return (from, from.AddDays(6));
  }
  static decimal Number(object? value) {
    if (value is null) return 0;
    if (value is decimal decimalValue) return decimalValue;
    // A comma is read as the decimal point, so "12,5" becomes 12.5. Text such as "1,234.5" then
    // fails to parse and gives 0.
    var text = (Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "").Replace(',', '.');
    return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
      CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
  }
  public static (decimal Latitude, decimal Longitude) Position(object? latitude, object? longitude,
    object? branchLatitude, object? branchLongitude, object? legacyLatitude, object? legacyLongitude) {
    var value = Number(latitude); var lng = Number(longitude);
    // A zero primary latitude replaces the longitude too, even a non-zero one. Each coordinate
    // uses the branch value if it is non-zero, otherwise the legacy value.
    if (value == 0) {
      var legacyLat = Number(branchLatitude); var legacyLng = Number(branchLongitude);
      value = legacyLat != 0 ? legacyLat : Number(legacyLatitude);
      lng = legacyLng != 0 ? legacyLng : Number(legacyLongitude);
    }
    return (value, lng);
  }
  /// <summary>
  /// The point (0,0) counts as not located.
  /// </summary>
  public static bool Located(decimal latitude, decimal longitude) =>
    (latitude != 0 || longitude != 0) && latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;
  public static string Status(decimal order, decimal collection) => order > 0 && collection > 0 ? "both" : order > 0 ? "order" : collection > 0 ? "collection" : "visit";
}
