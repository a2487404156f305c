using System.Security.Cryptography;
using System.Xml.Linq;
using ObroTia.GibCanliEfaturaServisi;

namespace EInvoiceProviders;

public sealed partial class ProviderStore
{
    /// <summary>
    /// GİB: sendDocument keeps the envelope under its file name and answers the lowercase hex MD5 of what arrived (the
    /// sender compares it with its own); getApplicationResponse answers an ApplicationResponse for an envelope it holds.
    /// </summary>
    XElement GibAnswer(XElement body)
    {
        switch (body.Name.LocalName)
        {
            case "documentRequest":
            {
                var document = Soap.Read<documentType>(body);
                var data = document.binaryData?.Value ?? [];
                if (string.IsNullOrWhiteSpace(document.fileName) || data.Length == 0) throw new ProviderFault("Zarf adı veya içeriği boş.");
                var hash = Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
                envelopes[Path.GetFileNameWithoutExtension(document.fileName)] = (data, hash);
                return Soap.Write(new documentReturnType { hash = hash }, XName.Get("documentResponse", Gib));
            }
            case "getAppRespRequest":
            {
                var request = Soap.Read<getAppRespRequestType>(body);
                if (!envelopes.ContainsKey(request.instanceIdentifier ?? "")) throw new ProviderFault("Zarf bulunamadı: " + request.instanceIdentifier);
                XNamespace ar = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2",
                    cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
                // The answer is always code 1300 here, whatever the envelope held, while GİB's
                // service answers from its own processing of the envelope.
                var response = new XElement(ar + "ApplicationResponse", new XAttribute(XNamespace.Xmlns + "cac", cac), new XAttribute(XNamespace.Xmlns + "cbc", cbc),
                    new XElement(cac + "DocumentResponse", new XElement(cac + "Response",
                        new XElement(cbc + "ReferenceID", request.instanceIdentifier), new XElement(cbc + "ResponseCode", "1300"), new XElement(cbc + "Description", "BAŞARIYLA TAMAMLANDI"))));
                return Soap.Write(new getAppRespResponseType { applicationResponse = response.ToString(SaveOptions.DisableFormatting) }, XName.Get("getAppRespResponse", Gib));
            }
        }
        throw new ProviderFault("GİB servisinde bilinmeyen işlem: " + body.Name.LocalName);
    }
}
