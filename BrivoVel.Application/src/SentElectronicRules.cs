/*
 * Gives two helpers for sent electronic documents. ArchivedCurrency pulls the document currency
 * out of the archived UBL stored in a row, but only when the archive's invoice ID and UUID match
 * the row. Status maps one integrator's response JSON into a dictionary of status columns, with a
 * separate branch for each provider. Inside Status, the local functions Raw and Store both use the
 * same response and values, so a key is only written when the response holds a non-empty value for
 * it.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Application
{
    public static class SentElectronicRules
    {
        /// <summary>
        /// Returns null when there is no archive, when the archive doesn't match the row, or when
        /// one of the listed exceptions is thrown. Single throws InvalidOperationException unless
        /// there is exactly one unpacked item and exactly one Invoice element, and that exception
        /// is caught here.
        /// </summary>
        public static string? ArchivedCurrency(Dictionary<string, object?> row)
        {
            if (row.GetValueOrDefault("ArchivedUbl") is not byte[] archive || archive.Length <= 0) return null;
            try
            {
                var invoice = IncomingInvoiceUbl.Load(IncomingInvoiceUbl.Unpack(archive).Single())
                    .Descendants(XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2")).Single();
                // A missing ID or UUID element gives null, which never equals Convert.ToString of
                // the row value (a string, possibly empty). So an absent element also returns
                // null.
                if (invoice.Element(IncomingInvoiceUbl.Cbc + "ID")?.Value != Convert.ToString(row.GetValueOrDefault("FaturaNo")) ||
                    invoice.Element(IncomingInvoiceUbl.Cbc + "UUID")?.Value != Convert.ToString(row.GetValueOrDefault("UUID"))) return null;
                // The currency code is trimmed. If the invoice has no DocumentCurrencyCode
                // element, the result is null.
                return invoice.Element(IncomingInvoiceUbl.Cbc + "DocumentCurrencyCode")?.Value.Trim();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or XmlException or System.IO.InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// An unsupported provider throws ArgumentException. For the other providers, only columns
        /// that are found are set, so callers update only those.
        /// </summary>
        public static Dictionary<string, object?> Status(string provider, JsonElement response)
        {
            var values = new Dictionary<string, object?>();
            if (provider == "smart")
            {
                // Each column takes the first non-empty key listed for it.
                Store("DurumKodu", "state_code"); Store("DurumYazi", "state_explanation"); Store("EnvelopeUUID", "envelope_uuid");
                Store("ProfileID", "document_profile"); Store("YanitAciklamasi", "response_code");
                Store("YanitUuid", "response_document_uuid");
                foreach (var field in new (string Name, string Key)[] {
                    ("TaxExclusiveAmount", "taxExlusiveAmount"), ("TaxInclusiveAmount", "taxInclusiveAmount"), ("PayableAmount", "invoice_total") })
                {
                    // An empty or missing amount is skipped. A non-empty amount that doesn't parse
                    // throws before anything is returned. Exponents and thousands separators
                    // aren't accepted.
                    var raw = Raw(field.Key);
                    if (raw.Length == 0) continue;
                    if (!decimal.TryParse(raw, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var number))
                        throw new ArgumentException("Entegratör tutarı geçersiz; kayıt güncellenmedi.");
                    values[field.Name] = number;
                }
                // The flag is written only when the property exists. Empty, null, "0" or JSON
                // false (which Raw renders as "False") gives false; any other value, such as "1",
                // gives true.
                if (response.TryGetProperty("response_validation_state", out _))
                    values["YanitGeldi"] = Raw("response_validation_state") is not ("" or "0" or "False");
                var cancelled = Raw("cancelled");
                // Only "1", "true", "True" or "TRUE" set Iptal, and false is never written.
                if (cancelled is "1" or "true" or "True" or "TRUE") values["Iptal"] = true;
            }
            else if (provider == "edm")
            {
                // EDM falls back to STATUS and STATUS_DESCRIPTION when the GIB keys are empty.
                Store("DurumKodu", "GIB_STATUS_CODE", "STATUS"); Store("DurumYazi", "GIB_STATUS_DESCRIPTION", "STATUS_DESCRIPTION");
                Store("YanitAciklamasi", "RESPONSE_DESCRIPTION");
            }
            else if (provider == "uyumsoft")
            {
                Store("DurumKodu", "StatusCode"); Store("DurumYazi", "Status"); Store("YanitAciklamasi", "Message");
                // A reply from Uyumsoft is always marked as answered, whatever its content.
                values["YanitGeldi"] = true;
            }
            else if (provider == "postbox")
            {
                Store("DurumKodu", "RESPONSE_CODE", "RESPCODE"); Store("DurumYazi", "RESPONSE_DESCRIPTION"); Store("YanitAciklamasi", "RESPONSE_DESCRIPTION", "RESPONSE_CODE", "RESPCODE");
                // The reply counts as answered only if at least one Store call found a value.
                if (values.Count > 0) values["YanitGeldi"] = true;
            }
            else if (provider == "gib")
            {
                // A missing applicationResponse becomes "", and loading "" throws XmlException,
                // which propagates to the caller.
                var applicationResponse = Raw("applicationResponse");
                using var textReader = new StringReader(applicationResponse);
                // DTDs are prohibited, external resolution is off, and input is capped at
                // 2,000,000 characters. Breaking any of these throws XmlException.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2_000_000 };
                using var reader = XmlReader.Create(textReader, readerSettings);
                var document = XDocument.Load(reader);
                // Matching uses local names, so any namespace prefix works, and the root itself
                // may be the ApplicationResponse.
                var root = document.Root!.DescendantsAndSelf()
                    .FirstOrDefault(e => e.Name.LocalName == "ApplicationResponse") ?? throw new ArgumentException("Uygulama yanıtı bulunamadı.");
                var lineResponse = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "LineResponse");
                // The Response under the first LineResponse wins, then the one under
                // DocumentResponse, then any Response at all.
                var responseElement = lineResponse?.Elements().FirstOrDefault(e => e.Name.LocalName == "Response")
                    ?? root.Descendants().FirstOrDefault(e => e.Name.LocalName == "DocumentResponse")?.Elements().FirstOrDefault(e => e.Name.LocalName == "Response")
                    ?? root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Response");
                var statusCode = responseElement?.Elements().FirstOrDefault(e => e.Name.LocalName == "ResponseCode")?.Value;
                var statusText = responseElement?.Elements().FirstOrDefault(e => e.Name.LocalName == "Description")?.Value;
                // A blank code or description leaves its column unset.
                if (!string.IsNullOrWhiteSpace(statusCode)) values["DurumKodu"] = statusCode.Trim();
                if (!string.IsNullOrWhiteSpace(statusText)) { values["DurumYazi"] = statusText.Trim(); values["YanitAciklamasi"] = statusText.Trim(); }
                values["YanitGeldi"] = true;
                // The full response XML is kept as UTF-8 bytes.
                values["YanitUbl"] = Encoding.UTF8.GetBytes(applicationResponse);
                // Only a direct child UUID counts. If it is absent, "" is stored.
                values["YanitUuid"] = root.Elements().FirstOrDefault(e => e.Name.LocalName == "UUID")?.Value ?? "";
            }
            else throw new ArgumentException("Sağlayıcı desteklenmiyor.");
            return values;

            // An absent or null property gives "". Strings give their unquoted text, numbers their
            // raw text, and booleans "True" or "False".
            string Raw(string key)
            {
                return response.TryGetProperty(key, out var value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                    ? value.ToString()!
                    : "";
            }

            // If every listed key is empty, the field is left untouched, so an earlier value is
            // never cleared.
            void Store(string field, params string[] keys)
            {
                foreach (var key in keys)
                {
                    var raw = Raw(key);
                    if (raw.Length <= 0) continue;
                    values[field] = raw;
                    return;
                }
            }
        }
    }
}
