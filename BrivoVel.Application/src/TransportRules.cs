/*
 * Holds an immutable transport record for invoices and two checks: one lists labels of missing
 * driver fields, and the other throws on invalid transport values.
 */
namespace BrivoVel.Application;
public sealed record InvoiceTransport(int CarrierId = 0, int DriverId = 0, string Plate = "", bool ForeignPlate = false, DateTime? DispatchDate = null);

public static class InvoiceTransportRules
{
 /// <summary>
 /// After trimming, the identity must be exactly 11 ASCII digits, and a null identity counts as
 /// empty.
 /// </summary>
 public static IReadOnlyList<string> ElectronicDriverIssues(string name,string surname,string identity){var issues=new List<string>();if(string.IsNullOrWhiteSpace(name))issues.Add("Adı");if(string.IsNullOrWhiteSpace(surname))issues.Add("Soyadı");var digits=(identity?.Trim()??"");if(digits.Length!=11||digits.Any(c=>c<'0'||c>'9'))issues.Add("TCK No (11 rakam)");return issues;}
 public static void Validate(InvoiceTransport? value)
 {
  // A missing transport passes unchecked.
  if(value is null)return;
  if(value.CarrierId<0||value.DriverId<0||value.Plate is null||value.Plate.Length>20||(value.DispatchDate is {Year:<1900}))throw new ArgumentException("Taşıyıcı, plaka veya sevk tarihi geçersiz.");
 }
}
