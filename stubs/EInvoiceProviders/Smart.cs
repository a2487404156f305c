using System.Text;
using System.Xml.Linq;
using Q = ObroTia.QueryDocumentWS;
using D = ObroTia.DespatchQueryWS;
using A = ObroTia.EArchiveInvoiceWS;
using I = ObroTia.InvoiceWS;

namespace EInvoiceProviders;

public sealed partial class ProviderStore
{
    /// <summary>
    /// smart: every call carries the account in the HTTP headers Username and Password. Query answers come from the account's
    /// inbox (received) or outbox (sent); sendInvoice keeps what is sent; codes are "000" when the call is taken.
    /// </summary>
    XElement SmartAnswer(XElement body, HttpRequest http)
    {
        var user = http.Headers["Username"].ToString();
        // Only the presence of Username and Password is checked here; smart's service
        // authenticates them.
        if (user == "" || http.Headers["Password"].ToString() == "") throw new ProviderFault("Kullanıcı adı veya şifre eksik.");
        var ns = body.Name.NamespaceName;
        XName reply = XName.Get(body.Name.LocalName + "Response", ns);
        switch ((ns, body.Name.LocalName))
        {
            case (Query, "QueryInboxDocument"):
            {
                var request = Soap.Read<Q.QueryInboxDocumentRequest>(body);
                return Soap.Write(new Q.QueryInboxDocumentResponse { @return = Documents<Q.DocumentQueryResponse, Q.ResponseDocument>(Inbox(user).Where(d => d.Uuid == request.parameter), request.withXML) }, reply);
            }
            case (Query, "QueryInboxDocumentsWithDocumentDate"):
            {
                var request = Soap.Read<Q.QueryInboxDocumentsWithDocumentDateRequest>(body);
                var found = Inbox(user).Where(d => string.CompareOrdinal(DocumentDay(d), request.startDate) >= 0 && string.CompareOrdinal(DocumentDay(d), request.endDate) <= 0);
                return Soap.Write(new Q.QueryInboxDocumentsWithDocumentDateResponse { @return = Documents<Q.DocumentQueryResponse, Q.ResponseDocument>(found, request.withXML) }, reply);
            }
            case (Query, "QueryOutboxDocument"):
            {
                var request = Soap.Read<Q.QueryOutboxDocumentRequest>(body);
                return Soap.Write(new Q.QueryOutboxDocumentResponse { @return = Documents<Q.DocumentQueryResponse, Q.ResponseDocument>(Outbox(user).Where(d => !d.Archive && d.Uuid == request.parameter), request.withXML) }, reply);
            }
            case (Query, "QueryUsers"):
            {
                var request = Soap.Read<Q.QueryUsersRequest>(body);
                return Soap.Write(new Q.QueryUsersResponse { @return = new Q.UserQueryResponse { queryState = 0, users = [.. users.Where(u => u.TaxId == request.vkn_tckn).Select(u => new Q.ResponseUser { etiket = u.Alias, vkn_tckn = u.TaxId, tip = u.Unit })] } }, reply);
            }
            case (Despatch, "QueryUsers"):
            {
                var request = Soap.Read<D.QueryUsersRequest>(body);
                return Soap.Write(new D.QueryUsersResponse { @return = new D.UserQueryResponse { queryState = 0, users = [.. users.Where(u => u.TaxId == request.vkn_tckn).Select(u => new D.ResponseUser { etiket = u.Alias, vkn_tckn = u.TaxId, tip = u.Unit })] } }, reply);
            }
            case (Invoice, "sendAppResponse"):
            {
                var request = Soap.Read<I.sendAppResponseRequest>(body);
                var document = Inbox(user).FirstOrDefault(d => d.Uuid == request.documentUUID);
                if (document == null) return Soap.Write(new I.sendAppResponseResponse { @return = new I.EntResponse { code = "404", explanation = "Belge gelen kutusunda yok." } }, reply);
                document.Response = request.response ?? ""; document.Explanation = request.explanation ?? "";
                return Soap.Write(new I.sendAppResponseResponse { @return = new I.EntResponse { code = "000", explanation = "Yanıt gönderildi." } }, reply);
            }
            case (Invoice, "controlInvoiceXML"):
                return Soap.Write(new I.controlInvoiceXMLResponse { @return = Control<I.EntResponse>(Soap.Read<I.controlInvoiceXMLRequest>(body).invoiceXML) }, reply);
            case (Invoice, "sendInvoice"):
                return Soap.Write(new I.sendInvoiceResponse { @return = [.. (Soap.Read<I.sendInvoiceRequest>(body).inputDocumentList ?? []).Select(d => Send<I.EntResponse>(user, d.xmlContent, d.documentUUID, d.documentId, d.documentDate, d.sourceUrn, d.destinationUrn, false))] }, reply);
            case (EArchive, "controlInvoiceXML"):
                return Soap.Write(new A.controlInvoiceXMLResponse { @return = Control<A.EntResponse>(Soap.Read<A.controlInvoiceXMLRequest>(body).invoiceXML) }, reply);
            case (EArchive, "sendInvoice"):
                return Soap.Write(new A.sendInvoiceResponse { @return = [.. (Soap.Read<A.sendInvoiceRequest>(body).inputDocumentList ?? []).Select(d => Send<A.EntResponse>(user, d.xmlContent, d.documentUUID, d.documentId, d.documentDate, d.sourceUrn, d.destinationUrn, true))] }, reply);
            case (EArchive, "QueryInvoice"):
            {
                var request = Soap.Read<A.QueryInvoiceRequest>(body);
                return Soap.Write(new A.QueryInvoiceResponse { @return = Documents<A.DocumentQueryResponse, A.ResponseDocument>(Outbox(user).Where(d => d.Archive && d.Uuid == request.parameter), request.withXML) }, reply);
            }
            case (EArchive, "cancelInvoice"):
            {
                var request = Soap.Read<A.cancelInvoiceRequest>(body);
                var document = Outbox(user).FirstOrDefault(d => d.Archive && d.Uuid == request.invoiceUuid);
                if (document == null) return Soap.Write(new A.cancelInvoiceResponse { @return = new A.EntResponse { code = "404", explanation = "e-Arşiv faturası bulunamadı." } }, reply);
                document.Cancelled = true; document.Explanation = request.cancelReason ?? "";
                return Soap.Write(new A.cancelInvoiceResponse { @return = new A.EntResponse { code = "000", explanation = "Fatura iptal edildi." } }, reply);
            }
            case (EArchive, "isEFaturaUser"):
            {
                var found = users.Where(u => u.TaxId == Soap.Read<A.isEFaturaUserRequest>(body).vkn).ToArray();
                return Soap.Write(new A.isEFaturaUserResponse { @return = new A.UserQueryResponse { userCount = found.Length, users = [.. found.Select(u => new A.ResponseUser { etiket = u.Alias, vkn_tckn = u.TaxId, tip = u.Unit })] } }, reply);
            }
        }
        throw new ProviderFault("smart servisinde bilinmeyen işlem: " + body.Name.LocalName);
    }

    static string DocumentDay(Document d) => d.Date != "" ? d.Date : Day(d.Received);

    /// <summary>The documents found, as smart's query answer; withXML "XML" adds the content, "NONE" leaves it out.</summary>
    static TAnswer Documents<TAnswer, TDocument>(IEnumerable<Document> found, string withXML) where TAnswer : new() where TDocument : new()
    {
        if (withXML is not ("NONE" or "XML")) throw new ProviderFault("Bu servis yalnız XML içerik verir: " + withXML);
        var list = found.Select(d =>
        {
            var row = new TDocument();
            // state_code is always 1300 here, while smart's service reports each document's actual
            // GİB state.
            var fields = new Dictionary<string, object>
            {
                ["document_uuid"] = d.Uuid, ["document_id"] = d.Number, ["envelope_uuid"] = d.Envelope, ["document_issue_date"] = DocumentDay(d),
                ["document_type_code"] = d.Ubl("InvoiceTypeCode"), ["document_profile"] = d.Ubl("ProfileID"), ["currency_code"] = d.Ubl("DocumentCurrencyCode"),
                ["invoice_total"] = d.Ubl("PayableAmount"), ["taxExlusiveAmount"] = d.Ubl("TaxExclusiveAmount"), ["taxInclusiveAmount"] = d.Ubl("TaxInclusiveAmount"),
                ["source_id"] = d.SenderTaxId, ["source_urn"] = d.Sender, ["destination_title"] = d.Receiver, ["system_creation_time"] = d.Received.ToString("s"),
                ["state_code"] = "1300", ["state_explanation"] = "Başarıyla tamamlandı", ["response_code"] = d.Response, ["response_validation_state"] = d.Response == "" ? "0" : "1",
                ["response_status_description"] = d.Explanation, ["cancelled"] = d.Cancelled ? "1" : "0",
            };
            if (withXML == "XML") fields["document_content"] = d.Content;
            foreach (var field in fields) typeof(TDocument).GetProperty(field.Key)?.SetValue(row, field.Value);
            return row;
        }).ToArray();
        var answer = new TAnswer();
        typeof(TAnswer).GetProperty("documentsCount")!.SetValue(answer, list.Length);
        typeof(TAnswer).GetProperty("documents")!.SetValue(answer, list);
        return answer;
    }

    /// <summary>An invoice passes when it is well-formed XML whose root is a UBL Invoice.</summary>
    static TAnswer Control<TAnswer>(string xml) where TAnswer : new()
    {
        string code = "000", explanation = "Belge geçerli.";
        try { if (XDocument.Parse((xml ?? "").TrimStart('\uFEFF')).Root!.Name.LocalName != "Invoice") (code, explanation) = ("100", "Belge bir UBL faturası değil."); }
        catch (System.Xml.XmlException error) { (code, explanation) = ("100", "Belge XML olarak okunamadı: " + error.Message); }
        var answer = new TAnswer();
        typeof(TAnswer).GetProperty("code")!.SetValue(answer, code);
        typeof(TAnswer).GetProperty("explanation")!.SetValue(answer, explanation);
        return answer;
    }

    TAnswer Send<TAnswer>(string user, string xml, string uuid, string number, string date, string sender, string receiver, bool archive) where TAnswer : new()
    {
        var answer = Control<TAnswer>(xml);
        if ((string)typeof(TAnswer).GetProperty("code")!.GetValue(answer)! != "000") return answer;
        try
        {
            Keep(new Document { Uuid = uuid ?? "", Number = number ?? "", Date = date ?? "", Sender = string.IsNullOrEmpty(sender) ? user : sender, Receiver = receiver ?? "", Archive = archive,
                SenderTaxId = PartyTaxId(xml, "AccountingSupplierParty"), ReceiverTaxId = PartyTaxId(xml, "AccountingCustomerParty"), Content = Encoding.UTF8.GetBytes(xml) });
        }
        catch (ProviderFault fault) { typeof(TAnswer).GetProperty("code")!.SetValue(answer, "101"); typeof(TAnswer).GetProperty("explanation")!.SetValue(answer, fault.Message); return answer; }
        typeof(TAnswer).GetProperty("explanation")!.SetValue(answer, "Belge alındı.");
        return answer;
    }
}
