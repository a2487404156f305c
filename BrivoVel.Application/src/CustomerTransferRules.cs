
/*
 * Checks a customer-code pair for transfer and lists the table and column pairs that hold a
 * customer reference. Validate throws ArgumentException on bad input. Relations is a fixed
 * read-only list of twelve entries.
 */
namespace BrivoVel.Application;

public static class CustomerTransferRules {
  public static void Validate(string source, string target) {
    if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target)) throw new ArgumentException("Eski ve yeni cari kodunu seçin.");
    // Codes are compared trimmed and case-insensitively, so "abc" and " ABC " count as the same
    // customer.
    if (string.Equals(source.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Eski ve yeni cari farklı olmalıdır.");
    // Length is checked on the untrimmed text, so padding counts toward the 100-character limit.
    if (source.Length > 100 || target.Length > 100) throw new ArgumentException("Cari kodu çok uzun.");
  }
  /// <summary>
  /// Cekler appears twice because that table has two separate customer columns, VerenCariId and
  /// VerilenCariId.
  /// </summary>
  public static IReadOnlyList<MovementTransferRelation> Relations { get; } = Array.AsReadOnly(new MovementTransferRelation[] {
    new("BelgeDetaylari","CariHesapId", true, null),new("Belgeler","CariId",false,null),new("Siparisler","CariId",false,null),new("Teklifler","CariId",false,null),new("CekSenetBordrolari","CariId",false,null),
    new("Cekler","VerenCariId",false,null),new("Cekler","VerilenCariId",false,null),new("CekSenetHareketleri","CariId",false,null),new("BankaHareketleri","CariId",false,null),new("CariHareketleri","CariId",true,null),
    new("MalzemeFisleri","CariId",false,null),new("KasaFisleri","CariId",false,null)});
}
