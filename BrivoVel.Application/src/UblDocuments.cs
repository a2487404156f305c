/*
 * Wraps an invoice XML string in a StandardBusinessDocument envelope. The builder removes a
 * leading XML declaration from the invoice and parses the rest only to read the parties' endpoint,
 * name and tax identity. It writes those into the caller's parameter object, assigns an instance
 * identifier if none is set, and then writes the header and a Package element with the invoice
 * text inserted unchanged. The lookup helpers ignore namespaces, compare local names
 * case-insensitively and take the first match at each step of a path.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BrivoVel.Application;
/// <summary>
/// Holds the envelope settings. The builder changes this object, filling in party details and the
/// instance identifier, so the caller sees those values afterwards.
/// </summary>
public class UblZarfParametreleri
{
    public string Standard { get; set; } = "UBL-TR";
    public string TypeVersion { get; set; } = "1.2";
    public string DocumentType { get; set; } = "SENDERENVELOPE";
    public string ElementType { get; set; } = "INVOICE";
    public string? InstanceIdentifier { get; set; }
    /// <summary>
    /// Defaults to local time when the object is created, and is written without an offset.
    /// </summary>
    public DateTime CreationDateAndTime { get; set; } = DateTime.Now;
    public string? SenderIdentifier { get; set; }
    public string? SenderUnvan { get; set; }
    public string? SenderVknTckn { get; set; }
    public string? ReceiverIdentifier { get; set; }
    public string? ReceiverUnvan { get; set; }
    public string? ReceiverVknTckn { get; set; }
    public string LanguageCode { get; set; } = "TR";
}
public static class UblZarfOlusturucu
{
    private const string NsSh="http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader";
    private const string NsEf="http://www.efatura.gov.tr/package-namespace";
    private const string NsXsi="http://www.w3.org/2001/XMLSchema-instance";
    private const string SchemaLocation="http://www.unece.org/cefact/namespaces/StandardBusinessDocumentHeader PackageProxy_1_2.xsd";
    public static string StandardBusinessDocumentOlustur(string imzaliInvoiceXml,UblZarfParametreleri parametreler)
    {
        if(string.IsNullOrWhiteSpace(imzaliInvoiceXml))throw new ArgumentException("imzaliInvoiceXml boş olamaz.",nameof(imzaliInvoiceXml));
        if(parametreler is null)throw new ArgumentNullException(nameof(parametreler));
        // The invoice is later inserted as raw text inside ElementList, and a second XML
        // declaration in the middle of a document would make the output invalid.
        var normalized=XmlBildiriminiTemizle(imzaliInvoiceXml);
        // The parsed tree is only read from; the output uses the normalized string, so the invoice
        // text is carried over exactly as given apart from the trimming and the removed
        // declaration.
        var invoiceRoot=XDocument.Parse(normalized,LoadOptions.PreserveWhitespace).Root ?? throw new Exception("Invoice XML kök düğümü bulunamadı.");
        // Endpoints found in the invoice override any given identifiers, while names and tax IDs
        // are filled in only when blank.
        ZarfBilgileriEksikleriDoldur(parametreler,invoiceRoot);
        // The generated identifier is stored on the caller's object, so reusing the same
        // parameters keeps that identifier on later calls.
        if(string.IsNullOrWhiteSpace(parametreler.InstanceIdentifier))parametreler.InstanceIdentifier=Guid.NewGuid().ToString();
        if(string.IsNullOrWhiteSpace(parametreler.SenderIdentifier)||string.IsNullOrWhiteSpace(parametreler.ReceiverIdentifier))throw new Exception("Zarf için gönderici/alıcı etiket bilgisi bulunamadı.");
        var sb=new StringBuilder(normalized.Length+4096);
        // Utf8StringWriter makes the declaration say utf-8, because a plain StringWriter reports
        // UTF-16.
        using(var sw=new Utf8StringWriter(sb))
        using(var xw=XmlWriter.Create(sw,new XmlWriterSettings{OmitXmlDeclaration=false,Encoding=Encoding.UTF8,Indent=false}))
        {
            xw.WriteStartDocument();
            xw.WriteStartElement("sh","StandardBusinessDocument",NsSh);
            // The prefixes are declared on the root so that every nested sh, ef and xsi element
            // reuses them instead of declaring its own.
            xw.WriteAttributeString("xmlns","sh",null,NsSh);
            xw.WriteAttributeString("xmlns","ef",null,NsEf);
            xw.WriteAttributeString("xmlns","xsi",null,NsXsi);
            xw.WriteAttributeString("xsi","schemaLocation",NsXsi,SchemaLocation);
            xw.WriteStartElement("sh","StandardBusinessDocumentHeader",NsSh);
            xw.WriteElementString("sh","HeaderVersion",NsSh,"1.0");
            PartiNodeYaz(xw,"Sender",parametreler.SenderIdentifier,parametreler.SenderUnvan,parametreler.SenderVknTckn);
            PartiNodeYaz(xw,"Receiver",parametreler.ReceiverIdentifier,parametreler.ReceiverUnvan,parametreler.ReceiverVknTckn);
            xw.WriteStartElement("sh","DocumentIdentification",NsSh);
            xw.WriteElementString("sh","Standard",NsSh,BosOlursa(parametreler.Standard,"UBL-TR"));
            xw.WriteElementString("sh","TypeVersion",NsSh,BosOlursa(parametreler.TypeVersion,"1.2"));
            xw.WriteElementString("sh","InstanceIdentifier",NsSh,parametreler.InstanceIdentifier);
            xw.WriteElementString("sh","Type",NsSh,BosOlursa(parametreler.DocumentType,"SENDERENVELOPE"));
            // Seconds precision, with no fraction and no time zone.
            xw.WriteElementString("sh","CreationDateAndTime",NsSh,parametreler.CreationDateAndTime.ToString("yyyy-MM-ddTHH:mm:ss"));
            xw.WriteEndElement();
            xw.WriteEndElement();
            xw.WriteStartElement("ef","Package",NsEf);
            // Elements and its children have no prefix or namespace of their own.
            xw.WriteStartElement("Elements");
            xw.WriteElementString("ElementType",BosOlursa(parametreler.ElementType,"INVOICE"));
            xw.WriteElementString("ElementCount","1");
            xw.WriteStartElement("ElementList");
            // WriteRaw neither escapes nor checks the text, so the invoice markup appears exactly
            // as normalized.
            xw.WriteRaw(normalized);
            xw.WriteEndElement();
            xw.WriteEndElement();
            // Closes Package, and the next line closes the StandardBusinessDocument root.
            xw.WriteEndElement();
            xw.WriteEndElement();
            xw.WriteEndDocument();
        }
        return sb.ToString();
    }
    /// <summary>
    /// For each party, an EndpointID from the invoice wins over the given identifier. If there is
    /// none, a blank given identifier becomes null, and the builder then throws.
    /// </summary>
    private static void ZarfBilgileriEksikleriDoldur(UblZarfParametreleri parametreler,XElement invoiceRoot)
    {
        var senderEndpoint=InvoiceDegeriBul(invoiceRoot,"AccountingSupplierParty","Party","EndpointID");
        if(!string.IsNullOrWhiteSpace(senderEndpoint))parametreler.SenderIdentifier=senderEndpoint.Trim();
        else if(string.IsNullOrWhiteSpace(parametreler.SenderIdentifier))parametreler.SenderIdentifier=null;
        if(string.IsNullOrWhiteSpace(parametreler.SenderUnvan))parametreler.SenderUnvan=InvoicePartyUnvanBul(invoiceRoot,"AccountingSupplierParty");
        if(string.IsNullOrWhiteSpace(parametreler.SenderVknTckn))parametreler.SenderVknTckn=InvoicePartyKimlikBul(invoiceRoot,"AccountingSupplierParty");
        var receiverEndpoint=InvoiceDegeriBul(invoiceRoot,"AccountingCustomerParty","Party","EndpointID");
        if(!string.IsNullOrWhiteSpace(receiverEndpoint))parametreler.ReceiverIdentifier=receiverEndpoint.Trim();
        else if(string.IsNullOrWhiteSpace(parametreler.ReceiverIdentifier))parametreler.ReceiverIdentifier=null;
        if(string.IsNullOrWhiteSpace(parametreler.ReceiverUnvan))parametreler.ReceiverUnvan=InvoicePartyUnvanBul(invoiceRoot,"AccountingCustomerParty");
        if(string.IsNullOrWhiteSpace(parametreler.ReceiverVknTckn))parametreler.ReceiverVknTckn=InvoicePartyKimlikBul(invoiceRoot,"AccountingCustomerParty");
    }
    /// <summary>
    /// Identifier is always written, as an empty string if missing. Each ContactInformation block
    /// is written only when its value is non-blank.
    /// </summary>
    private static void PartiNodeYaz(XmlWriter writer,string nodeName,string? identifier,string? unvan,string? vknTckn)
    {
        writer.WriteStartElement("sh",nodeName,NsSh);
        writer.WriteElementString("sh","Identifier",NsSh,BosOlursa(identifier,string.Empty));
        if(!string.IsNullOrWhiteSpace(unvan))
        {
            writer.WriteStartElement("sh","ContactInformation",NsSh);
            writer.WriteElementString("sh","Contact",NsSh,unvan);
            writer.WriteElementString("sh","ContactTypeIdentifier",NsSh,"UNVAN");
            writer.WriteEndElement();
        }
        if(!string.IsNullOrWhiteSpace(vknTckn))
        {
            writer.WriteStartElement("sh","ContactInformation",NsSh);
            writer.WriteElementString("sh","Contact",NsSh,vknTckn);
            writer.WriteElementString("sh","ContactTypeIdentifier",NsSh,"VKN_TCKN");
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }
    /// <summary>
    /// Tries PartyName/Name first, then falls back to PartyLegalEntity/RegistrationName.
    /// </summary>
    private static string? InvoicePartyUnvanBul(XElement invoiceRoot,string partyBlockName)
    {
        var name=InvoiceDegeriBul(invoiceRoot,partyBlockName,"Party","PartyName","Name");
        if(!string.IsNullOrWhiteSpace(name))return name;
        return InvoiceDegeriBul(invoiceRoot,partyBlockName,"Party","PartyLegalEntity","RegistrationName");
    }
    /// <summary>
    /// Looks through every PartyIdentification/ID for a schemeID equal to VKN or TCKN after
    /// trimming and upper-casing, and returns the first match. Failing that, it returns the first
    /// PartyIdentification's first ID whatever its scheme.
    /// </summary>
    private static string? InvoicePartyKimlikBul(XElement invoiceRoot,string partyBlockName)
    {
        var party=CocukBul(CocukBul(invoiceRoot,partyBlockName),"Party");
        if(party is null)return null;
        foreach(var partyIdentification in party.Elements())
        {
            if(!partyIdentification.Name.LocalName.Equals("PartyIdentification",StringComparison.OrdinalIgnoreCase))continue;
            foreach(var idNode in partyIdentification.Elements())
            {
                if(!idNode.Name.LocalName.Equals("ID",StringComparison.OrdinalIgnoreCase))continue;
                var scheme=idNode.Attribute("schemeID")?.Value??string.Empty;
                var normalized=scheme.Trim().ToUpperInvariant();
                if(normalized=="VKN"||normalized=="TCKN")return (idNode.Value??string.Empty).Trim();
            }
        }
        return InvoiceDegeriBul(invoiceRoot,partyBlockName,"Party","PartyIdentification","ID");
    }
    /// <summary>
    /// Follows the path one child at a time from root. It returns the trimmed text of the element
    /// reached (all of its descendant text joined), or null if a step is missing or the text is
    /// blank.
    /// </summary>
    private static string? InvoiceDegeriBul(XElement root,params string[] path)
    {
        XElement? current=root;
        for(var i=0;i<path.Length;i++)
        {
            current=CocukBul(current,path[i]);
            if(current is null)return null;
        }
        var value=current.Value??string.Empty;
        value=value.Trim();
        return value.Length==0?null:value;
    }
    /// <summary>
    /// Returns only the first direct child whose local name matches, ignoring the namespace and
    /// letter case.
    /// </summary>
    private static XElement? CocukBul(XElement? parent,string localName)
    {
        if(parent is null || string.IsNullOrWhiteSpace(localName))return null;
        foreach(var child in parent.Elements())
        {
            if(child.Name.LocalName.Equals(localName,StringComparison.OrdinalIgnoreCase))return child;
        }
        return null;
    }
    /// <summary>
    /// A non-blank value is returned trimmed.
    /// </summary>
    private static string BosOlursa(string? value,string fallback)
    {
        return string.IsNullOrWhiteSpace(value)?fallback:value.Trim();
    }
    /// <summary>
    /// Removes only a declaration at the very start. For example, "  &lt;?xml
    /// version=\"1.0\"?&gt;\n&lt;Invoice/&gt;" becomes "&lt;Invoice/&gt;". If there is no closing
    /// "?&gt;", the trimmed text is returned unchanged.
    /// </summary>
    private static string XmlBildiriminiTemizle(string xml)
    {
        if(string.IsNullOrWhiteSpace(xml))return string.Empty;
        var trimmed=xml.Trim();
        if(!trimmed.StartsWith("<?xml",StringComparison.OrdinalIgnoreCase))return trimmed;
        var endIndex=trimmed.IndexOf("?>",StringComparison.Ordinal);
        if(endIndex<0)return trimmed;
        return trimmed[(endIndex+2)..].TrimStart();
    }
    /// <summary>
    /// Exists only to report UTF-8 as its Encoding, which XmlWriter uses in the declaration it
    /// writes.
    /// </summary>
    private sealed class Utf8StringWriter:StringWriter
    {
        public Utf8StringWriter(StringBuilder sb):base(sb){}
        public override Encoding Encoding=>Encoding.UTF8;
    }
}
