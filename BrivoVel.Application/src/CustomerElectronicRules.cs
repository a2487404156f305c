/*
 * Decides which e-invoice and e-dispatch card fields may be edited, based on whether each module
 * is enabled. It rejects changes to disabled fields with a 409 error. It also picks the
 * registered-user table for a label lookup and adds display text for changed scenario fields.
 */
namespace BrivoVel.Application;

public static class CustomerElectronicRules
{
  public static readonly string[] InvoiceFields = ["Efatura", "EfaturaPkEtiketi", "EfaturaGbEtiketi", "EfaturaSenaryo"];
  public static readonly string[] DispatchFields = ["EIrsaliye", "EIrsaliyePkEtiketi", "EIrsaliyeGbEtiketi", "EIrsaliyeSenaryo"];

  public static bool Enabled(string field, bool invoice, bool dispatch)
  {
    // Fields in neither list are always editable; invoice fields follow the invoice flag and
    // dispatch fields follow the dispatch flag.
    return !(InvoiceFields.Contains(field) || DispatchFields.Contains(field)) ||
           (InvoiceFields.Contains(field) ? invoice : dispatch);
  }

  public static void Demand(IEnumerable<string> changed, bool invoice, bool dispatch)
  {
    // A single disabled field among the changes rejects the whole set.
    if (changed.Any(f => !Enabled(f, invoice, dispatch)))
    {
      throw new CardRuleException("E-Belge modülü etkinliği doğrulanamadı. İlgili ayarlar değiştirilemez.", 409);
    }
  }

  public static string? Tax(string? vkn, string? tck) => CustomerTaxpayerRules.QueryId(vkn, tck);

  public static string Table(string kind, string type)
  {
    // type must be PK or GB, but only kind decides which table name is returned.
    if (kind is not ("invoice" or "dispatch") || type is not ("PK" or "GB"))
    {
      throw new CardRuleException("Etiket türü geçersiz.", 400);
    }
    return kind == "invoice" ? "GibdeKayitliKullanicilar" : "GibdeKayitliKullanicilarEirsaliye";
  }

  public static void MapScenarios(Dictionary<string, string?> changes, IReadOnlyDictionary<string, string?> values)
  {
    foreach (var field in new[] { "EfaturaSenaryo", "EIrsaliyeSenaryo" })
    {
      // Only scenario fields present in changes get a companion "Text" entry, whose label is
      // looked up from values.
      if (changes.ContainsKey(field))
      {
        changes[field + "Text"] = CustomerCardRules.OptionLabel(field, values.GetValueOrDefault(field));
      }
    }
  }
}
