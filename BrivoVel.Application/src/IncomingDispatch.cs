/*
 * Turns a UBL DespatchAdvice XML payload into immutable dispatch records, or throws
 * ArgumentException on the first rule it breaks. Loading and the cbc/cac namespaces come from
 * IncomingInvoiceUbl. Local helpers read trimmed element text and the supplier and customer
 * identity. The document must match the expected number and optional UUID, carry a yyyy-MM-dd
 * issue date, and hold 1 to 5000 lines with unique IDs, positive quantities and at most one price
 * each.
 */
using System.Globalization;
using System.Xml.Linq;

namespace BrivoVel.Application;

public sealed record IncomingDispatchLine(string Id, string Code, string Name, string Description, string Unit, decimal Quantity, decimal? Price, string PriceCurrency);
public sealed record IncomingDispatchDocument(string? Number, string? Uuid, DateTime Date, string Profile, string Type, string? SupplierTaxId, string SupplierName, string? ReceiverTaxId, string ReceiverName, IncomingDispatchLine[] Lines);

public static class IncomingDispatchUbl
{
    public static readonly XNamespace Namespace = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2";
    public static IncomingDispatchDocument Parse(byte[] xml, string? expectedNumber, string? expectedUuid = null)
    {
        // Descendants finds the root even inside a wrapper element, and Take(2) is enough to tell
        // none, one or several apart without collecting every match.
        var root = IncomingInvoiceUbl.Load(xml).Descendants(Namespace + "DespatchAdvice").Take(2).ToArray();
        if (root.Length != 1) throw new ArgumentException("UBL içinde tek irsaliye belgesi bekleniyor.");
        XNamespace cbc = IncomingInvoiceUbl.Cbc, cac = IncomingInvoiceUbl.Cac;
        string Text(XElement? node, string name) => node?.Element(cbc + name)?.Value.Trim() ?? "";
        string? taxId(string name)
        {
            var party = root[0].Element(cac + name)?.Element(cac + "Party"); if (party == null) return null;
            // Takes the first PartyIdentification whose ID has schemeID VKN or TCKN, and returns
            // null when the party or such an ID is absent.
            return party.Elements(cac + "PartyIdentification").Select(p => p.Element(cbc + "ID")).FirstOrDefault(p => p?.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value.Trim();
        }
        // Prefers PartyName/Name and falls back to PartyLegalEntity/RegistrationName, giving an
        // empty string when neither has text.
        string Party(string name) { var p = root[0].Element(cac + name)?.Element(cac + "Party"); var a = Text(p?.Element(cac + "PartyName"), "Name"); return a.Length > 0 ? a : Text(p?.Element(cac + "PartyLegalEntity"), "RegistrationName"); }
        string number = Text(root[0], "ID"), uuid = Text(root[0], "UUID");
        // Comparisons are exact and ordinal on trimmed text. A blank expectedNumber or a missing
        // UUID is rejected, and the UUID is checked only when expectedUuid is given.
        if (string.IsNullOrWhiteSpace(expectedNumber) || number != expectedNumber || string.IsNullOrEmpty(uuid) || (expectedUuid != null && uuid != expectedUuid)) throw new ArgumentException("UBL numarası veya ETTN seçilen irsaliye ile uyuşmuyor.");
        if (!DateTime.TryParseExact(Text(root[0], "IssueDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("UBL irsaliye tarihi geçersiz.");
        // Only a sign and a decimal point are allowed, so "12.50" gives 12.50, while "1,000" and
        // "1e3" fail, and "-3" fails the q < 0 check.
        decimal Amount(string text, string field) { if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var q) || q < 0) throw new ArgumentException("UBL " + field + " değeri geçersiz."); return q; }
        var lines = new List<IncomingDispatchLine>(); var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var l in root[0].Elements(cac + "DespatchLine"))
        {
            // The check runs before each add, so 5000 lines pass and the 5001st throws.
            if (lines.Count >= 5000) throw new ArgumentException("İrsaliye kalem sayısı sınırı aşıldı.");
            var id = Text(l, "ID"); if (id.Length == 0 || !ids.Add(id)) throw new ArgumentException("UBL kalem numarası boş veya tekrarlı.");
            // A missing DeliveredQuantity becomes "" and fails parsing, and zero is refused here,
            // so every quantity ends up strictly positive.
            var quantity = l.Element(cbc + "DeliveredQuantity"); var q = Amount(quantity?.Value ?? "", "miktar"); if (q == 0) throw new ArgumentException("UBL kalem miktarı sıfır olamaz."); var item = l.Element(cac + "Item");
            var prices = l.Elements(cac + "Shipment").Elements(cac + "GoodsItem").Elements(cac + "InvoiceLine").Elements(cac + "Price").Elements(cbc + "PriceAmount").ToArray();
            if (prices.Length > 1) throw new ArgumentException("Kalem için birden fazla fiyat var; tek fiyat otomatik seçilemez.");
            var price = prices.SingleOrDefault();
            // The unit code comes from DeliveredQuantity, then from the line ID's unitCode
            // attribute, and is empty otherwise. A line without a price gets a null Price and an
            // empty currency.
            lines.Add(new IncomingDispatchLine(id, Text(item?.Element(cac + "SellersItemIdentification"), "ID"), Text(item, "Name"), Text(item, "Description"), quantity?.Attribute("unitCode")?.Value ?? l.Element(cbc + "ID")?.Attribute("unitCode")?.Value ?? "", q, price == null ? null : Amount(price.Value, "fiyat"), price?.Attribute("currencyID")?.Value ?? ""));
        }
        if (lines.Count == 0) throw new ArgumentException("UBL irsaliyesinde kalem bulunamadı.");
        return new IncomingDispatchDocument(number, uuid, date, Text(root[0], "ProfileID"), Text(root[0], "DespatchAdviceTypeCode"), taxId("DespatchSupplierParty"), Party("DespatchSupplierParty"), taxId("DeliveryCustomerParty"), Party("DeliveryCustomerParty"), [.. lines]);
    }
}

/// <summary>
/// When omitted, Archive defaults to false and Target to "stock".
/// </summary>
public sealed record IncomingInvoiceReference(int Id, string Version, bool Archive = false, string Target = "stock");
