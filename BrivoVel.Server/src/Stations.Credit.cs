/*
 * Carries the fields of a station credit sale and the result of a credit calculation, whose
 * amounts are held as text.
 */
namespace BrivoVel.Server;

/// <summary>
/// Numeric fields here may also arrive as quoted JSON numbers, such as "2.5".
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)] internal sealed record StationCreditSave(
  int Id,
  string Version,
  string Scope,
  string CustomerCode,
  int PersonnelId,
  int MaterialId,
  decimal Quantity,
  decimal Price,
  string Description,
  string Plate
);

internal sealed record StationCreditCalculation(int Id, string Change, string Quantity, string Price, string Total);
