// Client proxy of the smart e-archive service (EArchiveInvoiceWS) with the operations and members ElectronicBridge calls; stubs/EInvoiceProviders serializes the same types.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.EArchiveInvoiceWS {
    [MessageContract(WrapperName="cancelInvoice",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("cancelInvoice",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class cancelInvoiceRequest {
        /// <summary>
        /// The three values are sent in this order. cancelDate goes as plain text, so its format is
        /// up to the caller.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string invoiceUuid;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string cancelReason;
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string cancelDate;
    }
    [MessageContract(WrapperName="cancelInvoiceResponse",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("cancelInvoiceResponse",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class cancelInvoiceResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public EntResponse @return;
    }
    [MessageContract(WrapperName="QueryInvoice",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryInvoice",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class QueryInvoiceRequest {
        /// <summary>
        /// withXML is a string on the wire as well, so the caller supplies its literal value.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string paramType;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string parameter;
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string withXML;
    }
    [MessageContract(WrapperName="QueryInvoiceResponse",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryInvoiceResponse",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class QueryInvoiceResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public DocumentQueryResponse @return;
    }
    [MessageContract(WrapperName="isEFaturaUser",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("isEFaturaUser",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class isEFaturaUserRequest {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string vkn;
    }
    [MessageContract(WrapperName="isEFaturaUserResponse",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("isEFaturaUserResponse",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class isEFaturaUserResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public UserQueryResponse @return;
    }
    [MessageContract(WrapperName="controlInvoiceXML",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("controlInvoiceXML",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class controlInvoiceXMLRequest {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string invoiceXML;
    }
    [MessageContract(WrapperName="controlInvoiceXMLResponse",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("controlInvoiceXMLResponse",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class controlInvoiceXMLResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public EntResponse @return;
    }
    [MessageContract(WrapperName="sendInvoice",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("sendInvoice",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class sendInvoiceRequest {
        /// <summary>
        /// All documents travel as one list in a single call.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public InputDocument[] inputDocumentList;
    }
    [MessageContract(WrapperName="sendInvoiceResponse",WrapperNamespace="http://earchiveinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("sendInvoiceResponse",Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class sendInvoiceResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public EntResponse[] @return;
    }
    [XmlType(Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class EntResponse {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string code { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string explanation { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string cause { get; set; }
    }
    [XmlType(Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class InputDocument {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string xmlContent { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string documentUUID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string documentId { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string documentDate { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string localId { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public string destinationUrn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=6)] public string sourceUrn { get; set; }
    }
    [XmlType(Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class DocumentQueryResponse {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public int queryState { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public int documentsCount { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public ResponseDocument[] documents { get; set; }
    }
    [XmlType(Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class ResponseDocument {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string document_uuid { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string document_id { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string envelope_uuid { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string document_issue_date { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string document_type_code { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public string document_profile { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=6)] public string currency_code { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=7)] public string invoice_total { get; set; }
        /// <summary>
        /// Element names, including taxExlusiveAmount, must stay exactly as the service sends them.
        /// A mismatched name leaves the property null instead of failing.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=8)] public string taxExlusiveAmount { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=9)] public string taxInclusiveAmount { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=10)] public string source_id { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=11)] public string source_title { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=12)] public string source_urn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=13)] public string destination_title { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=14)] public string system_creation_time { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=15)] public string state_code { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=16)] public string state_explanation { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=17)] public string response_code { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=18)] public string response_validation_state { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=19)] public string response_status_description { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=20)] public string response_document_uuid { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=21)] public string cancelled { get; set; }
        /// <summary>
        /// byte[] maps to base64 text in the XML and is decoded into raw bytes on deserialization.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=22)] public byte[] document_content { get; set; }
    }
    [XmlType(Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class UserQueryResponse {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public int userCount { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public ResponseUser[] users { get; set; }
    }
    [XmlType(Namespace="http://earchiveinvoiceservice.entegrator.com/")]
    public partial class ResponseUser {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string etiket { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string vkn_tckn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string tip { get; set; }
    }
    public partial class EArchiveInvoiceWSClient : ClientBase<EArchiveInvoiceWS> {
        /// <summary>
        /// The binding and address come from the caller, not from a config file.
        /// </summary>
        public EArchiveInvoiceWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        public EntResponse cancelInvoice(string invoiceUuid, string cancelReason, string cancelDate) { return Channel.cancelInvoice(new cancelInvoiceRequest{invoiceUuid=invoiceUuid,cancelReason=cancelReason,cancelDate=cancelDate}).@return; }
        public DocumentQueryResponse QueryInvoice(string paramType, string parameter, string withXML) { return Channel.QueryInvoice(new QueryInvoiceRequest{paramType=paramType,parameter=parameter,withXML=withXML}).@return; }
        public UserQueryResponse isEFaturaUser(string vkn) { return Channel.isEFaturaUser(new isEFaturaUserRequest{vkn=vkn}).@return; }
        public EntResponse controlInvoiceXML(string invoiceXML) { return Channel.controlInvoiceXML(new controlInvoiceXMLRequest{invoiceXML=invoiceXML}).@return; }
        public EntResponse[] sendInvoice(InputDocument[] inputDocumentList) { return Channel.sendInvoice(new sendInvoiceRequest{inputDocumentList=inputDocumentList}).@return; }
    }
    // Message contracts of the operations ElectronicBridge does not call.
    public partial class GetEAInvoiceStatusWithLogsRequest { }
    public partial class GetEAInvoiceStatusWithLogsResponse { }
    public partial class GetLastInvoiceIdAndDateRequest { }
    public partial class GetLastInvoiceIdAndDateResponse { }
    public partial class QueryArchivedInvoiceRequest { }
    public partial class QueryArchivedInvoiceResponse { }
    public partial class QueryArchivedInvoicesWithDocumentDateRequest { }
    public partial class QueryArchivedInvoicesWithDocumentDateResponse { }
    public partial class QueryInvoiceWithLocalIdRequest { }
    public partial class QueryInvoiceWithLocalIdResponse { }
    public partial class QueryInvoiceWithReferenceCodeRequest { }
    public partial class QueryInvoiceWithReferenceCodeResponse { }
    public partial class QueryInvoicesWithDocumentDateAndSearchParamsRequest { }
    public partial class QueryInvoicesWithDocumentDateAndSearchParamsResponse { }
    public partial class QueryInvoicesWithDocumentDateRequest { }
    public partial class QueryInvoicesWithDocumentDateResponse { }
    public partial class QueryInvoicesWithGUIDListRequest { }
    public partial class QueryInvoicesWithGUIDListResponse { }
    public partial class QueryInvoicesWithReceivedDateRequest { }
    public partial class QueryInvoicesWithReceivedDateResponse { }
    public partial class QueryInvoicesWithReceivedDateWithSearchParamsRequest { }
    public partial class QueryInvoicesWithReceivedDateWithSearchParamsResponse { }
    public partial class getCreditActionsforCustomerRequest { }
    public partial class getCreditActionsforCustomerResponse { }
    public partial class getCustomerCreditCountRequest { }
    public partial class getCustomerCreditCountResponse { }
    public partial class getCustomerCreditSpaceRequest { }
    public partial class getCustomerCreditSpaceResponse { }
    public partial class getNewUUIDRequest { }
    public partial class getNewUUIDResponse { }
    public partial class getPrefixListRequest { }
    public partial class getPrefixListResponse { }
    public partial class sendAndApproveInvoiceRequest { }
    public partial class sendAndApproveInvoiceResponse { }
    public partial class sendInvoiceWithoutIdAndUuidRequest { }
    public partial class sendInvoiceWithoutIdAndUuidResponse { }
    public partial class sendInvoiceWithoutIdRequest { }
    public partial class sendInvoiceWithoutIdResponse { }
    public partial class sendZReportRequest { }
    public partial class sendZReportResponse { }
    public partial class setDocumentFlagRequest { }
    public partial class setDocumentFlagResponse { }
    public partial class setEmailSentRequest { }
    public partial class setEmailSentResponse { }
    public partial class updateInvoiceRequest { }
    public partial class updateInvoiceResponse { }
}
