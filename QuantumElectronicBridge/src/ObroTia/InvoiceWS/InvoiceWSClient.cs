// Client proxy of the smart invoice service (InvoiceWS) with the operations and members ElectronicBridge calls; stubs/EInvoiceProviders serializes the same types.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.InvoiceWS {
    [MessageContract(WrapperName="sendAppResponse",WrapperNamespace="http://invoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("sendAppResponse",Namespace="http://invoiceservice.entegrator.com/")]
    public partial class sendAppResponseRequest {
        /// <summary>
        /// Namespace="" with Unqualified keeps the child elements outside any namespace, while the
        /// sendAppResponse wrapper is in the service namespace. Order fixes documentUUID, response,
        /// explanation.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string documentUUID;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string response;
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string explanation;
    }
    [MessageContract(WrapperName="sendAppResponseResponse",WrapperNamespace="http://invoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("sendAppResponseResponse",Namespace="http://invoiceservice.entegrator.com/")]
    public partial class sendAppResponseResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public EntResponse @return;
    }
    [MessageContract(WrapperName="controlInvoiceXML",WrapperNamespace="http://invoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("controlInvoiceXML",Namespace="http://invoiceservice.entegrator.com/")]
    public partial class controlInvoiceXMLRequest {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string invoiceXML;
    }
    [MessageContract(WrapperName="controlInvoiceXMLResponse",WrapperNamespace="http://invoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("controlInvoiceXMLResponse",Namespace="http://invoiceservice.entegrator.com/")]
    public partial class controlInvoiceXMLResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public EntResponse @return;
    }
    [MessageContract(WrapperName="sendInvoice",WrapperNamespace="http://invoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("sendInvoice",Namespace="http://invoiceservice.entegrator.com/")]
    public partial class sendInvoiceRequest {
        /// <summary>
        /// Each array entry is written as its own inputDocumentList element, with no enclosing list
        /// element. A null or empty array writes none.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public InputDocument[] inputDocumentList;
    }
    [MessageContract(WrapperName="sendInvoiceResponse",WrapperNamespace="http://invoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("sendInvoiceResponse",Namespace="http://invoiceservice.entegrator.com/")]
    public partial class sendInvoiceResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public EntResponse[] @return;
    }
    [XmlType(Namespace="http://invoiceservice.entegrator.com/")]
    public partial class EntResponse {
        /// <summary>
        /// code, explanation and cause stay strings, and nothing here parses or checks them.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string code { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string explanation { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string cause { get; set; }
    }
    [XmlType(Namespace="http://invoiceservice.entegrator.com/")]
    public partial class InputDocument {
        /// <summary>
        /// Order fixes the element sequence from xmlContent to sourceUrn. documentDate is a plain
        /// string, so its format is whatever the caller puts in.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string xmlContent { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string documentUUID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string documentId { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string documentDate { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string localId { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public string destinationUrn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=6)] public string sourceUrn { get; set; }
    }
    public partial class InvoiceWSClient : ClientBase<InvoiceWS> {
        public InvoiceWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        /// <summary>
        /// This flattens the three request fields into parameters and returns only the return
        /// member of the reply wrapper.
        /// </summary>
        public EntResponse sendAppResponse(string documentUUID, string response, string explanation) { return Channel.sendAppResponse(new sendAppResponseRequest{documentUUID=documentUUID,response=response,explanation=explanation}).@return; }
        public EntResponse controlInvoiceXML(string invoiceXML) { return Channel.controlInvoiceXML(new controlInvoiceXMLRequest{invoiceXML=invoiceXML}).@return; }
        /// <summary>
        /// The result holds one EntResponse per return element of the reply and is passed through
        /// without checks.
        /// </summary>
        public EntResponse[] sendInvoice(InputDocument[] inputDocumentList) { return Channel.sendInvoice(new sendInvoiceRequest{inputDocumentList=inputDocumentList}).@return; }
    }

}
