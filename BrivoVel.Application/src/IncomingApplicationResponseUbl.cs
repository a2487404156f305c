/*
 * Builds a tab-indented UBL 2.1 ApplicationResponse XML string that answers a received invoice.
 * The sender's party data fills SignatoryParty and SenderParty, and the receiver's fills
 * ReceiverParty. PartiGovdesiYaz writes each party body, and Cbc writes every cbc leaf. The
 * response code and description are written twice, once per document and once inside LineResponse,
 * each time with its own new GUID as ReferenceID.
 */
#nullable disable
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace BrivoVel.Application;

/*
 * Türkçe notlar: Alınan belgeye verilen cevabın (ApplicationResponse) XML gövdesini üretir.
*/
public static class IncomingApplicationResponseUbl {

    private const string NsApp = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2";
    private const string NsCac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    private const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>Başındaki BOM atılmış ApplicationResponse-2.1 gövdesini üretir.</summary>
    public static string ApplicationResponseUblOlustur(
        string yanitNo,
        string yanitUuid,
        DateTime issueDate,
        string issueTime,
        string yanitTuru,
        string aciklama,
        string faturaUuid,
        DateTime faturaTarihi,
        string gelenEnvelopeUuid,
        UblPartiBilgisi gonderici,
        UblPartiBilgisi alici)
    {
        // This is used only to form the ExternalReference URI, so yanitNo "R1" gives
        // "#Signature_R1".
        string signatureId = "Signature_" + yanitNo;
        // New GUIDs are drawn on each call, so two calls with identical arguments give different
        // XML.
        string referenceId = Guid.NewGuid().ToString();
        string cevapReferansId = Guid.NewGuid().ToString();

        // A trimmed id of exactly 11 characters selects TCKN, and any other length, including null
        // or empty, selects VKN. For example, "12345678901" gives TCKN and a 10-digit id gives
        // VKN.
        string gonderenScheme = (gonderici.VknoTckn ?? string.Empty).Trim().Length == 11 ? "TCKN" : "VKN";

        StringBuilder sb = new StringBuilder();
        // When XmlWriter writes to a TextWriter, the declared encoding comes from the writer's
        // Encoding property. Utf8StringWriter reports UTF-8 there, where a plain StringWriter
        // would declare utf-16.
        XmlWriterSettings settings = new XmlWriterSettings {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            IndentChars = "\t",
            OmitXmlDeclaration = false
        };

        using (StringWriter sw = new Utf8StringWriter(sb))
        using (XmlWriter w = XmlWriter.Create(sw, settings)) {
            w.WriteStartDocument();
            w.WriteStartElement("ApplicationResponse", NsApp);
            // Declaring the prefixes on the root lets every nested element reuse cac, cbc and ext
            // without repeating the namespaces.
            w.WriteAttributeString("xmlns", "cac", null, NsCac);
            w.WriteAttributeString("xmlns", "cbc", null, NsCbc);
            w.WriteAttributeString("xmlns", "ext", null, NsExt);
            w.WriteAttributeString("xmlns", "xsi", null, NsXsi);
            w.WriteAttributeString("xsi", "schemaLocation", NsXsi, "UBL-ApplicationResponse-2.1.xsd");
            // The extension block is written with an empty ExtensionContent.
            w.WriteStartElement("ext", "UBLExtensions", NsExt);
            w.WriteStartElement("ext", "UBLExtension", NsExt);
            w.WriteStartElement("ext", "ExtensionContent", NsExt);
            w.WriteEndElement(); // ExtensionContent
            w.WriteEndElement(); // UBLExtension
            w.WriteEndElement(); // UBLExtensions
            // These header values are fixed, and ProfileID stays TICARIFATURA whatever the invoice
            // is.
            Cbc(w, "UBLVersionID", "2.1");
            Cbc(w, "CustomizationID", "TR1.2");
            Cbc(w, "ProfileID", "TICARIFATURA");
            Cbc(w, "ID", yanitNo);
            Cbc(w, "UUID", yanitUuid);
            Cbc(w, "IssueDate", issueDate.ToString("yyyy-MM-dd"));
            // issueTime is written verbatim, so the caller must supply it already formatted.
            Cbc(w, "IssueTime", issueTime);

            w.WriteStartElement("cac", "Signature", NsCac);
            w.WriteStartElement("cbc", "ID", NsCbc);
            // Unlike PartyIdentification, this ID always carries the fixed schemeID VKN_TCKN.
            w.WriteAttributeString("schemeID", "VKN_TCKN");
            w.WriteString((gonderici.VknoTckn ?? string.Empty).Trim());
            w.WriteEndElement();
            w.WriteStartElement("cac", "SignatoryParty", NsCac);
            // SignatoryParty gets the same body and scheme as SenderParty below.
            PartiGovdesiYaz(w, gonderici, gonderenScheme);
            w.WriteEndElement();
            w.WriteStartElement("cac", "DigitalSignatureAttachment", NsCac);
            w.WriteStartElement("cac", "ExternalReference", NsCac);
            Cbc(w, "URI", "#" + signatureId);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement(); // Signature

            // Taraflardan yalnızca SenderParty ve ReceiverParty yazılıyor.
            w.WriteStartElement("cac", "SenderParty", NsCac);
            PartiGovdesiYaz(w, gonderici, gonderenScheme);
            w.WriteEndElement();

            // The receiver's scheme is derived by the same 11-character rule.
            string aliciScheme = (alici.VknoTckn ?? string.Empty).Trim().Length == 11 ? "TCKN" : "VKN";
            w.WriteStartElement("cac", "ReceiverParty", NsCac);
            PartiGovdesiYaz(w, alici, aliciScheme);
            w.WriteEndElement();

            w.WriteStartElement("cac", "DocumentResponse", NsCac);
            w.WriteStartElement("cac", "Response", NsCac);
            Cbc(w, "ReferenceID", referenceId);
            Cbc(w, "ResponseCode", yanitTuru);
            // A null description still yields an empty Description element.
            Cbc(w, "Description", aciklama ?? string.Empty);
            w.WriteEndElement();
            w.WriteStartElement("cac", "DocumentReference", NsCac);
            // The document reference ID is the invoice UUID, and its type is fixed to FATURA.
            Cbc(w, "ID", faturaUuid);
            Cbc(w, "IssueDate", faturaTarihi.ToString("yyyy-MM-dd"));
            Cbc(w, "DocumentTypeCode", "FATURA");
            Cbc(w, "DocumentType", "FATURA");
            w.WriteEndElement();
            w.WriteStartElement("cac", "LineResponse", NsCac);
            w.WriteStartElement("cac", "LineReference", NsCac);
            Cbc(w, "LineID", "0");
            w.WriteStartElement("cac", "DocumentReference", NsCac);
            // This nested reference carries the incoming envelope UUID but reuses the invoice
            // date.
            Cbc(w, "ID", gelenEnvelopeUuid);
            Cbc(w, "IssueDate", faturaTarihi.ToString("yyyy-MM-dd"));
            w.WriteEndElement();
            w.WriteEndElement(); // LineReference
            // Satır düzeyi cevap, aynı LineResponse içine yazılıyor.
            w.WriteStartElement("cac", "Response", NsCac);
            // This uses a different GUID from the document-level ReferenceID, while the code and
            // description are the same.
            Cbc(w, "ReferenceID", cevapReferansId);
            Cbc(w, "ResponseCode", yanitTuru);
            Cbc(w, "Description", aciklama ?? string.Empty);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement(); // DocumentResponse
            w.WriteEndElement(); // ApplicationResponse
            w.WriteEndDocument();
        }

        string sonuc = sb.ToString();
        // Dropping a leading U+FEFF, if present, makes the result start directly with the XML
        // declaration.
        if (sonuc.Length > 0 && sonuc[0] == '\uFEFF')
            sonuc = sonuc.Substring(1);
        return sonuc;
    }

    /// <summary>
    /// A null party becomes an empty one, which gives an empty ID and Name and the default country
    /// TR / TÜRKİYE.
    /// </summary>
    private static void PartiGovdesiYaz(XmlWriter w, UblPartiBilgisi parti, string schemeId) {
        if (parti == null)
            parti = new UblPartiBilgisi();

        if (!string.IsNullOrWhiteSpace(parti.Website))
            Cbc(w, "WebsiteURI", parti.Website.Trim());

        // PartyIdentification and PartyName are always written, even when their values are empty,
        // while WebsiteURI above appears only when it is non-blank.
        w.WriteStartElement("cac", "PartyIdentification", NsCac);
        w.WriteStartElement("cbc", "ID", NsCbc);
        w.WriteAttributeString("schemeID", schemeId);
        w.WriteString((parti.VknoTckn ?? string.Empty).Trim());
        w.WriteEndElement();
        w.WriteEndElement();

        w.WriteStartElement("cac", "PartyName", NsCac);
        Cbc(w, "Name", (parti.Unvan ?? string.Empty).Trim());
        w.WriteEndElement();

        w.WriteStartElement("cac", "PostalAddress", NsCac);
        // Each address part is written only when it is non-blank, in this fixed order, and Country
        // always follows.
        if (!string.IsNullOrWhiteSpace(parti.Sokak))
            Cbc(w, "StreetName", parti.Sokak.Trim());
        if (!string.IsNullOrWhiteSpace(parti.BinaNo))
            Cbc(w, "BuildingNumber", parti.BinaNo.Trim());
        if (!string.IsNullOrWhiteSpace(parti.Ilce))
            Cbc(w, "CitySubdivisionName", parti.Ilce.Trim());
        if (!string.IsNullOrWhiteSpace(parti.Il))
            Cbc(w, "CityName", parti.Il.Trim());
        if (!string.IsNullOrWhiteSpace(parti.PostaKodu))
            Cbc(w, "PostalZone", parti.PostaKodu.Trim());
        w.WriteStartElement("cac", "Country", NsCac);
        Cbc(w, "IdentificationCode", string.IsNullOrWhiteSpace(parti.UlkeKodu) ? "TR" : parti.UlkeKodu.Trim());
        Cbc(w, "Name", string.IsNullOrWhiteSpace(parti.UlkeAdi) ? "TÜRKİYE" : parti.UlkeAdi.Trim());
        w.WriteEndElement();
        w.WriteEndElement();

        // PartyTaxScheme appears only when a tax office is given.
        if (!string.IsNullOrWhiteSpace(parti.VergiDairesi)) {
            w.WriteStartElement("cac", "PartyTaxScheme", NsCac);
            w.WriteStartElement("cac", "TaxScheme", NsCac);
            Cbc(w, "Name", parti.VergiDairesi.Trim());
            w.WriteEndElement();
            w.WriteEndElement();
        }

        if (schemeId == "TCKN") {
            // TCKN'li tarafta ad/soyad varsa Person grubu da yazılıyor
            if (!string.IsNullOrWhiteSpace(parti.Ad) || !string.IsNullOrWhiteSpace(parti.Soyad)) {
                w.WriteStartElement("cac", "Person", NsCac);
                // Ad and Soyad are not trimmed, and when only one is set the other is written as
                // an empty element.
                Cbc(w, "FirstName", parti.Ad ?? string.Empty);
                Cbc(w, "FamilyName", parti.Soyad ?? string.Empty);
                w.WriteEndElement();
            }
        }
    }

    /// <summary>
    /// Null becomes an empty string, so the element is written even without a value.
    /// </summary>
    private static void Cbc(XmlWriter w, string ad, string deger) {
        w.WriteElementString("cbc", ad, NsCbc, deger ?? string.Empty);
    }

    /// <summary>
    /// This reports UTF-8 so that the XML declaration matches the intended encoding, although the
    /// text itself is stored in the StringBuilder.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter {
        public Utf8StringWriter(StringBuilder sb) : base(sb) { }

        public override Encoding Encoding => Encoding.UTF8;
    }

    /// <summary>
    /// Party data read by PartiGovdesiYaz, where most strings are trimmed and blank optional ones
    /// are skipped or replaced by defaults.
    /// </summary>
    public sealed class UblPartiBilgisi {
        public string VknoTckn {
            get;
            set;
        }

        public string Unvan {
            get;
            set;
        }

        public string Website {
            get;
            set;
        }

        public string EndpointId {
            get;
            set;
        }

        public string Sokak {
            get;
            set;
        }

        public string BinaNo {
            get;
            set;
        }

        public string Ilce {
            get;
            set;
        }

        public string Il {
            get;
            set;
        }

        public string PostaKodu {
            get;
            set;
        }

        public string UlkeKodu {
            get;
            set;
        }

        public string UlkeAdi {
            get;
            set;
        }

        public string VergiDairesi {
            get;
            set;
        }

        public string Ad {
            get;
            set;
        }

        public string Soyad {
            get;
            set;
        }

        public UblPartiBilgisi() { }
    }

}
