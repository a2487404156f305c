using System.Xml.Linq;
using ObroTia.InvoiceWsEdm;

namespace EInvoiceProviders;

public sealed partial class ProviderStore
{
    /// <summary>
    /// EDM: Login opens a session for USER_NAME (any non-empty name and password); every other call names the session in
    /// REQUEST_HEADER. SendInvoice keeps the invoices for the receiver's inbox; GetInvoice reads the session's inbox (IN) or
    /// outbox (OUT) by day of receipt, UUID and number; GetInvoiceStatus and CheckUser answer from what is held.
    /// </summary>
    XElement EdmAnswer(XElement body)
    {
        XName reply = XName.Get(body.Name.LocalName[..^"Request".Length] + "Response", Tempuri);
        if (body.Name.LocalName == "LoginRequest")
        {
            var login = Soap.Read<LoginRequest>(body);
            // Any non-empty name and password opens a session here, while EDM's service checks
            // them against a real account.
            if (string.IsNullOrWhiteSpace(login.USER_NAME) || string.IsNullOrWhiteSpace(login.PASSWORD)) throw new ProviderFault("Kullanıcı adı veya şifre hatalı.");
            var session = Guid.NewGuid().ToString("N");
            sessions[session] = login.USER_NAME;
            return Soap.Write(new LoginResponse { SESSION_ID = session }, reply);
        }
        string User(REQUEST_HEADERType header) => sessions.TryGetValue(header?.SESSION_ID ?? "", out var user) ? user : throw new ProviderFault("Oturum geçersiz; önce Login çağrılmalı.");
        switch (body.Name.LocalName)
        {
            case "CheckUserRequest":
            {
                var request = Soap.Read<CheckUserRequest>(body); User(request.REQUEST_HEADER);
                var found = users.Where(u => u.TaxId == request.USER?.IDENTIFIER).Select(u => new GIBUSER { IDENTIFIER = u.TaxId, ALIAS = u.Alias, UNIT = u.Unit, TYPE = "OZEL" }).ToArray();
                return Soap.Write(new EDM_CheckUserResponse { USER = found }, reply);
            }
            case "GetInvoiceStatusRequest":
            {
                var request = Soap.Read<GetInvoiceStatusRequest>(body); var user = User(request.REQUEST_HEADER);
                var document = documents.FirstOrDefault(d => d.Uuid == request.INVOICE?.UUID && (d.Sender == user || d.Receiver == user)) ?? throw new ProviderFault("Fatura bulunamadı: " + request.INVOICE?.UUID);
                // Status and GİB code are always success (1300) here, while EDM's service reports
                // the invoice's actual processing state.
                return Soap.Write(new GetInvoiceStatusResponse { INVOICE_STATUS = new GetInvoiceStatusResponseINVOICE_STATUS { STATUS = "SUCCEED", STATUS_DESCRIPTION = "Alıcıya iletildi",
                    GIB_STATUS_CODE = "1300", GIB_STATUS_DESCRIPTION = "BAŞARIYLA TAMAMLANDI", RESPONSE_CODE = document.Response, RESPONSE_DESCRIPTION = document.Explanation } }, reply);
            }
            case "SendInvoiceRequest":
            {
                var request = Soap.Read<SendInvoiceRequest>(body); var user = User(request.REQUEST_HEADER);
                foreach (var invoice in request.INVOICE ?? [])
                    Keep(new Document { Uuid = invoice.UUID ?? "", Number = invoice.ID ?? "", Sender = request.SENDER?.alias ?? user, SenderTaxId = request.SENDER?.vkn ?? "",
                        Receiver = request.RECEIVER?.alias ?? "", ReceiverTaxId = request.RECEIVER?.vkn ?? "", Content = invoice.CONTENT?.Value ?? [] });
                return Soap.Write(new SendInvoiceResponse { REQUEST_RETURN = new REQUEST_RETURNType { RETURN_CODE = 0 } }, reply);
            }
            case "SendInvoiceResponseWithServerSignRequest":
            {
                var request = Soap.Read<SendInvoiceResponseWithServerSignRequest>(body); var user = User(request.REQUEST_HEADER);
                var invoices = request.INVOICE ?? [];
                for (var i = 0; i < invoices.Length; i++)
                {
                    var document = Inbox(user).FirstOrDefault(d => d.Uuid == invoices[i].UUID) ?? throw new ProviderFault("Fatura gelen kutusunda yok: " + invoices[i].UUID);
                    document.Response = request.STATUS ?? ""; document.Explanation = request.DESCRIPTION?.ElementAtOrDefault(i) ?? "";
                }
                return Soap.Write(new SendInvoiceResponseWithServerSignResponse { REQUEST_RETURN = new REQUEST_RETURNType { RETURN_CODE = 0 } }, reply);
            }
            case "GetInvoiceRequest":
            {
                var request = Soap.Read<GetInvoiceRequest>(body); var user = User(request.REQUEST_HEADER);
                if (request.INVOICE_CONTENT_TYPE != INVOICE_CONTENT_TYPE.XML && request.HEADER_ONLY != "Y") throw new ProviderFault("Bu servis yalnız XML içerik verir.");
                var key = request.INVOICE_SEARCH_KEY ?? new GetInvoiceRequestINVOICE_SEARCH_KEY();
                var found = (key.DIRECTION == "OUT" ? Outbox(user) : Inbox(user))
                    .Where(d => string.IsNullOrEmpty(key.UUID) || d.Uuid == key.UUID).Where(d => string.IsNullOrEmpty(key.ID) || d.Number == key.ID)
                    .Where(d => !key.CR_START_DATESpecified || d.Received >= key.CR_START_DATE).Where(d => !key.CR_END_DATESpecified || d.Received <= key.CR_END_DATE)
                    .Take(key.LIMITSpecified ? key.LIMIT : int.MaxValue)
                    .Select(d => new INVOICE { UUID = d.Uuid, ID = d.Number, CONTENT = request.HEADER_ONLY == "Y" ? null : new base64Binary { Value = d.Content },
                        HEADER = new INVOICEHEADER { SENDER = d.SenderTaxId, FROM = d.Sender, RECEIVER = d.ReceiverTaxId, TO = d.Receiver, SUPPLIER = d.SenderTaxId, CUSTOMER = d.ReceiverTaxId,
                            PROFILEID = d.Ubl("ProfileID"), INVOICE_TYPE = d.Ubl("InvoiceTypeCode"), ISSUE_DATE = d.Ubl("IssueDate"), CURRENCY = d.Ubl("DocumentCurrencyCode"),
                            PAYABLE_AMOUNT = d.Ubl("PayableAmount"), EARCHIVE = "N", CDATE = d.Received.ToString("s"), ENVELOPE_IDENTIFIER = d.Envelope } }).ToArray();
                return Soap.Write(new EDM_GetInvoiceResponse { INVOICE = found }, reply);
            }
        }
        throw new ProviderFault("EDM servisinde bilinmeyen işlem: " + body.Name.LocalName);
    }
}
