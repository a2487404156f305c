using System.Xml;
using System.Xml.Linq;
using ObroTia.Uyumsoft;

namespace EInvoiceProviders;

public sealed partial class ProviderStore
{
    /// <summary>
    /// Uyumsoft: the operation's wrapper element holds its parameters; the answer is the wrapper "…Response" holding "…Result".
    /// Over http the bridge sends no credentials, so the account (the alias whose inbox and outbox are read) is the endpoint's
    /// ?user= query value.
    /// </summary>
    XElement UyumsoftAnswer(XElement body, HttpRequest http)
    {
        var op = body.Name.LocalName;
        var user = http.Query["user"].ToString();
        XName result = XName.Get(op + "Result", Tempuri);
        XElement Reply<T>(T value) => new(XName.Get(op + "Response", Tempuri), Soap.Write(value, result));
        XElement Part(string name) => body.Element(XName.Get(name, Tempuri)) ?? throw new ProviderFault("Parametre eksik: " + name);
        string Text(string name) => Part(name).Value;
        string[] Ids() => [.. Part("invoiceIds").Elements().Select(e => e.Value)];
        InvoiceStatusWithLog Log(Document d) => new() { InvoiceId = d.Uuid, Status = d.Response == "" ? "Alıcıya iletildi" : d.Response, StatusCode = "1300", Message = d.Explanation, EnvelopeStatusCode = "1300" };
        // A document not held, or a PDF view (only XML is kept), answers IsSucceded false.
        InvoiceDataResponse Data(Document? d, bool pdf) => d == null || pdf ? new() { IsSucceded = false } : new() { IsSucceded = true, Value = new InvoiceData { Data = d.Content } };
        switch (op)
        {
            case "IsEInvoiceUser":
            {
                string tax = Text("vknTckn"), alias = Text("alias");
                return Reply(new FlagResponse { IsSucceded = true, Value = users.Any(u => u.TaxId == tax && (alias == "" || u.Alias == alias)) });
            }
            case "GetUserAliasses":
            {
                var tax = Text("vknTckn");
                UserAlias[] Of(string unit) => [.. users.Where(u => u.TaxId == tax && u.Unit == unit).Select(u => new UserAlias { Alias = u.Alias })];
                return Reply(new UserAliassesResponse { IsSucceded = true, Value = new UserAliasses { ReceiverboxAliases = Of("PK"), SenderboxAliases = Of("GB"), DespatchReceiverboxAliases = [], DespatchSenderboxAliases = [] } });
            }
            case "GetInboxInvoiceList":
            {
                var query = Soap.Read<InboxInvoiceListQueryModel>(Part("query"));
                var size = query.PageSize > 0 ? query.PageSize : 100;
                var found = Inbox(user).Where(d => d.Received >= query.CreateStartDate && d.Received <= query.CreateEndDate).ToArray();
                var items = found.Skip(query.PageIndex * size).Take(size).Select(d => new InboxInvoiceListItem
                {
                    DocumentId = d.Uuid, InvoiceId = d.Number, ExecutionDate = d.Received, TargetTcknVkn = d.SenderTaxId, TargetTitle = d.Sender, TypeCode = d.Ubl("InvoiceTypeCode"),
                    DocumentCurrencyCode = d.Ubl("DocumentCurrencyCode"), PayableAmount = Amount(d.Ubl("PayableAmount")), TaxExclusiveAmount = Amount(d.Ubl("TaxExclusiveAmount")),
                    TaxTotal = Amount(d.Ubl("TaxAmount")), ExchangeRate = 1, Message = d.Response, CreateDateUtc = d.Received.ToUniversalTime(),
                }).ToArray();
                return Reply(new InboxInvoiceListResponse { IsSucceded = true, Value = new InboxInvoiceList { Items = items, TotalPages = (found.Length + size - 1) / size } });
            }
            case "GetInboxInvoiceData": case "GetInboxInvoicePdf":
                return Reply(Data(Inbox(user).FirstOrDefault(d => d.Uuid == Text("invoiceId")), op.EndsWith("Pdf")));
            case "GetOutboxInvoiceData": case "GetOutboxInvoicePdf":
                return Reply(Data(Outbox(user).FirstOrDefault(d => d.Uuid == Text("invoiceId")), op.EndsWith("Pdf")));
            case "GetInboxInvoiceStatusWithLogs":
            {
                var ids = Ids();
                return Reply(new InvoiceStatusWithLogResponse { IsSucceded = true, Value = [.. Inbox(user).Where(d => ids.Contains(d.Uuid)).Select(Log)] });
            }
            case "GetOutboxInvoiceStatusWithLogs":
            {
                var ids = Ids();
                return Reply(new InvoiceStatusWithLogResponse { IsSucceded = true, Value = [.. Outbox(user).Where(d => ids.Contains(d.Uuid)).Select(Log)] });
            }
            case "QueryDocumentResponseStatus":
            {
                var ids = Ids();
                return Reply(new DocumentResponseStatusResponse { IsSucceded = true, Value = [.. Inbox(user).Where(d => ids.Contains(d.Uuid) && d.Response != "")
                    .Select(d => new DocumentResponseStatusInfo { InvoiceId = d.Uuid, Status = d.Response, StatusCode = "1300", Message = d.Explanation })] });
            }
            case "SendDocumentResponse":
            {
                var responses = Part("responses").Elements().Select(Soap.Read<DocumentResponseInfo>).ToArray();
                var held = responses.Select(r => Inbox(user).FirstOrDefault(d => d.Uuid == r.InvoiceId)).ToArray();
                if (held.Any(d => d == null)) return Reply(new FlagResponse { IsSucceded = false });
                for (var i = 0; i < held.Length; i++) { held[i]!.Response = responses[i].ResponseStatus == DocumentResponseStatus.Approved ? "KABUL" : "RED"; held[i]!.Explanation = responses[i].Reason ?? ""; }
                return Reply(new FlagResponse { IsSucceded = true, Value = true });
            }
            case "SendInvoice":
            {
                var sent = new List<InvoiceIdentity>();
                foreach (var info in Part("invoices").Elements().Select(Soap.Read<InvoiceInfo>))
                {
                    // The UBL Invoice travels whole in InvoiceType; it is written back as the document kept.
                    var invoice = new XElement(XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"),
                        (info.Invoice?.AnyAttr ?? []).Select(a => new XAttribute(XName.Get(a.LocalName, a.NamespaceURI), a.Value)), (info.Invoice?.Any ?? []).Select(e => XElement.Parse(e.OuterXml)));
                    var xml = invoice.ToString(SaveOptions.DisableFormatting);
                    var document = new Document { Content = System.Text.Encoding.UTF8.GetBytes(xml), Sender = user, Receiver = info.TargetCustomer?.Alias ?? "", Archive = info.EArchiveInvoiceInfo != null,
                        SenderTaxId = PartyTaxId(xml, "AccountingSupplierParty"), ReceiverTaxId = PartyTaxId(xml, "AccountingCustomerParty") };
                    document.Uuid = document.Ubl("UUID"); document.Number = document.Ubl("ID"); document.Date = document.Ubl("IssueDate");
                    Keep(document);
                    sent.Add(new InvoiceIdentity { Id = document.Uuid });
                }
                return Reply(new InvoiceIdentitiesResponse { IsSucceded = true, Value = [.. sent] });
            }
        }
        throw new ProviderFault("Uyumsoft servisinde bilinmeyen işlem: " + op);
    }

    static decimal Amount(string value) => decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount : 0;
}
