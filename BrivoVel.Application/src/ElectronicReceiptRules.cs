/*
 * Checks a generated UBL credit note against the ERP record it came from and throws
 * CardRuleException at the first mismatch. Checks run in order: document identity, both parties'
 * tax IDs, presence of lines, then the monetary totals. A successful return is the only sign that
 * everything matched.
 */
using System.Xml.Linq;

namespace BrivoVel.Application;

public static class ElectronicReceiptRules
{
    public static void Validate(
        XDocument xml, string number, string uuid, string type,
        string companyTax, string customerTax, int currency,
        decimal rate, decimal net, decimal total, decimal foreignTotal)
    {
        var cbc = (XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        var cac = (XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        var root = xml.Root;
        // A missing root makes root?.Name null, so the first test throws, and root is non-null
        // below. A missing ID, UUID, ProfileID or type element gives null, which never equals the
        // expected string.
        if (root?.Name != XName.Get("CreditNote", "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2") ||
            root.Element(cbc + "ID")?.Value != number || root.Element(cbc + "UUID")?.Value != uuid ||
            root.Element(cbc + "ProfileID")?.Value != "EARSIVBELGE" || root.Element(cbc + "CreditNoteTypeCode")?.Value != type)
            throw new CardRuleException("Üretilen UBL kimliği veya türü ERP belgesiyle uyuşmuyor.");
        // Searches the whole party subtree and takes the first PartyIdentification ID whose
        // schemeID is VKN or TCKN. It returns null when none is found, which then fails the
        // comparison with the trimmed ERP value.
        static string? TaxAt(XElement? party, XNamespace cac, XNamespace cbc) =>
            party?.Descendants(cac + "PartyIdentification").Elements(cbc + "ID")
                .FirstOrDefault(e => e.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value;
        if (TaxAt(root.Element(cac + "AccountingSupplierParty"), cac, cbc) != companyTax.Trim() ||
            TaxAt(root.Element(cac + "AccountingCustomerParty"), cac, cbc) != customerTax.Trim())
            throw new CardRuleException("UBL şirket/cari vergi kimliği ERP kaydıyla uyuşmuyor.");
        if (!root.Elements(cac + "CreditNoteLine").Any())
            throw new CardRuleException("UBL içinde makbuz/adisyon kalemi bulunmuyor.");
        // Currency codes above 1 are treated as foreign, and the net amount is divided by rate
        // below, so the rate must be positive.
        if (currency > 1 && rate <= 0) throw new CardRuleException("ERP döviz kuru sıfır veya negatif. Mali tutar üretilemez.");
        var monetary = root.Element(cac + "LegalMonetaryTotal");
        // A missing or unparsable element gives false. Otherwise the value is compared with the
        // expected amount rounded to two places; for example 1000 / 32.5 = 30.769… must appear as
        // 30.77, and "30.770" also matches.
        bool Same(string field, decimal expected) =>
            decimal.TryParse(monetary?.Element(cbc + field)?.Value, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var value) && value == Math.Round(expected, 2);
        if (!Same("TaxExclusiveAmount", currency > 1 ? net / rate : net) ||
            !Same("PayableAmount", currency > 1 ? foreignTotal : total))
            throw new CardRuleException("UBL mali toplamları ERP kaynak hesaplarıyla uyuşmuyor. Belge gönderilmedi.");
    }
}
