using System.Globalization;
using System.Xml.Linq;

namespace EInvoiceProviders;

/// <summary>A document the stand-in holds: an invoice sent from one alias to another, or a GİB envelope.</summary>
public sealed class Document
{
    public string Uuid = "", Number = "", Date = "", Sender = "", SenderTaxId = "", Receiver = "", ReceiverTaxId = "";
    public byte[] Content = [];
    public bool Archive, Cancelled;
    public DateTime Received = DateTime.Now;
    public string Envelope = Guid.NewGuid().ToString();
    /// <summary>The receiver's answer (KABUL / RED) and its explanation, empty until it answers.</summary>
    public string Response = "", Explanation = "";

    /// <summary>The first UBL element of that local name in the content, or "".</summary>
    public string Ubl(string name)
    {
        try { return XDocument.Parse(System.Text.Encoding.UTF8.GetString(Content).TrimStart('\uFEFF')).Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? ""; }
        catch (System.Xml.XmlException) { return ""; }
    }
}

/// <summary>
/// What the stand-in holds, in memory, for all four providers: the invoices sent (an invoice sent to an alias lands in
/// that alias's inbox), the e-invoice users seen in them (the receiving alias as a "PK" label, the sending one as "GB"),
/// the EDM sessions and the GİB envelopes. An account's inbox is the alias it signs in with: smart's Username header,
/// EDM's USER_NAME; Uyumsoft sends no credentials over http, so its endpoint names the account (?user=alias).
/// </summary>
public sealed partial class ProviderStore
{
    const string Gib = "http://gib.gov.tr/vedop3/eFatura", Query = "http://queryinvoiceservice.entegrator.com/", Despatch = "http://querydespatchservice.entegrator.com/",
        EArchive = "http://earchiveinvoiceservice.entegrator.com/", Invoice = "http://invoiceservice.entegrator.com/", Tempuri = "http://tempuri.org/";
    readonly object gate = new();
    readonly List<Document> documents = [];
    readonly List<(string TaxId, string Alias, string Unit)> users = [];
    readonly Dictionary<string, string> sessions = [];
    readonly Dictionary<string, (byte[] Data, string Hash)> envelopes = [];

    public XElement Answer(XElement body, HttpRequest http)
    {
        lock (gate)
        {
            var ns = body.Name.NamespaceName;
            if (ns == Gib) return GibAnswer(body);
            if (ns == Query || ns == Despatch || ns == EArchive || ns == Invoice) return SmartAnswer(body, http);
            if (ns == Tempuri) return body.Name.LocalName.EndsWith("Request") ? EdmAnswer(body) : UyumsoftAnswer(body, http);
            throw new ProviderFault("Bilinmeyen servis: " + body.Name);
        }
    }

    /// <summary>Keeps a sent invoice; a UUID already held is refused.</summary>
    void Keep(Document document)
    {
        if (string.IsNullOrWhiteSpace(document.Uuid) || documents.Any(d => d.Uuid == document.Uuid)) throw new ProviderFault("Bu ETTN ile gönderilmiş bir belge var veya ETTN boş: " + document.Uuid);
        documents.Add(document);
        foreach (var user in new[] { (document.ReceiverTaxId, document.Receiver, "PK"), (document.SenderTaxId, document.Sender, "GB") })
            if (user.Item1 != "" && user.Item2 != "" && !users.Contains(user)) users.Add(user);
    }

    IEnumerable<Document> Inbox(string alias) => documents.Where(d => d.Receiver == alias);
    IEnumerable<Document> Outbox(string alias) => documents.Where(d => d.Sender == alias);

    static string Day(DateTime value) => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A tax id of the UBL party (AccountingSupplierParty / AccountingCustomerParty), read from its VKN or TCKN identification.</summary>
    static string PartyTaxId(string xml, string party)
    {
        try
        {
            return XDocument.Parse(xml.TrimStart('\uFEFF')).Descendants().FirstOrDefault(e => e.Name.LocalName == party)?.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "ID" && (string?)e.Attribute("schemeID") is "VKN" or "TCKN")?.Value ?? "";
        }
        catch (System.Xml.XmlException) { return ""; }
    }
}
