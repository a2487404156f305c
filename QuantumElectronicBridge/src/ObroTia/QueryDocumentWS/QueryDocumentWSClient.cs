// Client proxy of the smart document query service (QueryDocumentWS) with the operations and members ElectronicBridge calls; stubs/EInvoiceProviders serializes the same types.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.QueryDocumentWS {
    [MessageContract(WrapperName="QueryInboxDocument",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryInboxDocument",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryInboxDocumentRequest {
        /// <summary>
        /// The wrapper element carries the service namespace, but Namespace "" with the unqualified
        /// form puts each child element in no namespace. The field names are the element names and
        /// Order fixes their sequence, so renaming or reordering a member changes the message the
        /// service receives. The XmlRoot repeats the wrapper so XmlSerializer writes the same root
        /// element.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string paramType;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string parameter;
        /// <summary>
        /// withXML is sent as whatever text the caller passes; nothing here limits it to a boolean
        /// form.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string withXML;
    }
    [MessageContract(WrapperName="QueryInboxDocumentResponse",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryInboxDocumentResponse",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryInboxDocumentResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public DocumentQueryResponse @return;
    }
    [MessageContract(WrapperName="QueryInboxDocumentsWithDocumentDate",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryInboxDocumentsWithDocumentDate",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryInboxDocumentsWithDocumentDateRequest {
        /// <summary>
        /// Dates travel as plain strings. No format is checked or converted here, so the caller
        /// supplies the text the service expects.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string startDate;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string endDate;
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string documentType;
        [MessageBodyMember(Namespace="",Order=3)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string queried;
        [MessageBodyMember(Namespace="",Order=4)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string withXML;
        [MessageBodyMember(Namespace="",Order=5)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string takenFromEntegrator;
        /// <summary>
        /// All seven members are strings with consecutive Order values. The client method fills
        /// them in order from parameters of the same type, so a swapped argument still compiles and
        /// is sent under the wrong element.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=6)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string minRecordId;
    }
    [MessageContract(WrapperName="QueryInboxDocumentsWithDocumentDateResponse",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryInboxDocumentsWithDocumentDateResponse",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryInboxDocumentsWithDocumentDateResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public DocumentQueryResponse @return;
    }
    [MessageContract(WrapperName="QueryOutboxDocument",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryOutboxDocument",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryOutboxDocumentRequest {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string paramType;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string parameter;
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string withXML;
    }
    [MessageContract(WrapperName="QueryOutboxDocumentResponse",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryOutboxDocumentResponse",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryOutboxDocumentResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public DocumentQueryResponse @return;
    }
    [MessageContract(WrapperName="QueryUsers",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryUsers",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryUsersRequest {
        /// <summary>
        /// This operation names its upper bound finishDate, where the inbox query uses endDate.
        /// Each is its own wire name and must stay as written.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string startDate;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string finishDate;
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string vkn_tckn;
    }
    [MessageContract(WrapperName="QueryUsersResponse",WrapperNamespace="http://queryinvoiceservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryUsersResponse",Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class QueryUsersResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public UserQueryResponse @return;
    }
    [XmlType(Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class DocumentQueryResponse {
        /// <summary>
        /// Every member of this type carries an Order. XmlSerializer rejects a type where some
        /// members have Order and others do not, so a member added here needs one too. queryState
        /// is passed through as the service's number and is not checked in this class.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public int queryState { get; set; }
        /// <summary>
        /// documentsCount is read separately from documents, and nothing here makes the two agree.
        /// documents stays null when the response holds no documents element.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public int documentsCount { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public ResponseDocument[] documents { get; set; }
    }
    [XmlType(Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class ResponseDocument {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string document_uuid { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string document_id { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string envelope_uuid { get; set; }
        /// <summary>
        /// Issue and creation times are strings as well, in whatever format the service sends.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string document_issue_date { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string document_type_code { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public string document_profile { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=6)] public string currency_code { get; set; }
        /// <summary>
        /// Amounts arrive as strings, not decimals, so parsing them, and choosing the culture for
        /// it, falls to the caller. A malformed amount does not fail deserialization of the
        /// response.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=7)] public string invoice_total { get; set; }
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
        /// A byte[] is carried as base64 text. It stays null when the element is absent.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=22)] public byte[] document_content { get; set; }
    }
    [XmlType(Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class UserQueryResponse {
        /// <summary>
        /// There is no count member here, so the length of users is the only count. users is null
        /// when no user element is returned.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public int queryState { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public ResponseUser[] users { get; set; }
    }
    [XmlType(Namespace="http://queryinvoiceservice.entegrator.com/")]
    public partial class ResponseUser {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string etiket { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string vkn_tckn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string tip { get; set; }
    }
    public partial class QueryDocumentWSClient : ClientBase<QueryDocumentWS> {
        /// <summary>
        /// Binding and address come from the caller; this constructor reads no endpoint from
        /// configuration.
        /// </summary>
        public QueryDocumentWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        public DocumentQueryResponse QueryInboxDocument(string paramType, string parameter, string withXML) { return Channel.QueryInboxDocument(new QueryInboxDocumentRequest{paramType=paramType,parameter=parameter,withXML=withXML}).@return; }
        /// <summary>
        /// Arguments map one to one and in order onto the request members, so the order rule of the
        /// request type applies here.
        /// </summary>
        public DocumentQueryResponse QueryInboxDocumentsWithDocumentDate(string startDate, string endDate, string documentType, string queried, string withXML, string takenFromEntegrator, string minRecordId) { return Channel.QueryInboxDocumentsWithDocumentDate(new QueryInboxDocumentsWithDocumentDateRequest{startDate=startDate,endDate=endDate,documentType=documentType,queried=queried,withXML=withXML,takenFromEntegrator=takenFromEntegrator,minRecordId=minRecordId}).@return; }
        public DocumentQueryResponse QueryOutboxDocument(string paramType, string parameter, string withXML) { return Channel.QueryOutboxDocument(new QueryOutboxDocumentRequest{paramType=paramType,parameter=parameter,withXML=withXML}).@return; }
        public UserQueryResponse QueryUsers(string startDate, string finishDate, string vkn_tckn) { return Channel.QueryUsers(new QueryUsersRequest{startDate=startDate,finishDate=finishDate,vkn_tckn=vkn_tckn}).@return; }
    }
    // Message contracts of the operations ElectronicBridge does not call.
    public partial class GetLastInvoiceIdAndDateRequest { }
    public partial class GetLastInvoiceIdAndDateResponse { }
    public partial class GetUserGBListRequest { }
    public partial class GetUserGBListResponse { }
    public partial class GetUserPKListInfoRequest { }
    public partial class GetUserPKListInfoResponse { }
    public partial class GetUserPKListRequest { }
    public partial class GetUserPKListResponse { }
    public partial class QueryAppResponseOfInboxDocumentRequest { }
    public partial class QueryAppResponseOfInboxDocumentResponse { }
    public partial class QueryAppResponseOfOutboxDocumentRequest { }
    public partial class QueryAppResponseOfOutboxDocumentResponse { }
    public partial class QueryArchivedInboxDocumentRequest { }
    public partial class QueryArchivedInboxDocumentResponse { }
    public partial class QueryArchivedOutboxDocumentRequest { }
    public partial class QueryArchivedOutboxDocumentResponse { }
    public partial class QueryEnvelopeRequest { }
    public partial class QueryEnvelopeResponse { }
    public partial class QueryInboxArchivedDocumentsWithDocumentDateRequest { }
    public partial class QueryInboxArchivedDocumentsWithDocumentDateResponse { }
    public partial class QueryInboxDocumentsWithDocumentDateAndSearchParamsRequest { }
    public partial class QueryInboxDocumentsWithDocumentDateAndSearchParamsResponse { }
    public partial class QueryInboxDocumentsWithGUIDListRequest { }
    public partial class QueryInboxDocumentsWithGUIDListResponse { }
    public partial class QueryInboxDocumentsWithReceivedDateRequest { }
    public partial class QueryInboxDocumentsWithReceivedDateResponse { }
    public partial class QueryInboxDocumentsWithReceivedDateWithSearchParamsRequest { }
    public partial class QueryInboxDocumentsWithReceivedDateWithSearchParamsResponse { }
    public partial class QueryOutboxArchivedDocumentsWithDocumentDateRequest { }
    public partial class QueryOutboxArchivedDocumentsWithDocumentDateResponse { }
    public partial class QueryOutboxDocumentWithLocalIdRequest { }
    public partial class QueryOutboxDocumentWithLocalIdResponse { }
    public partial class QueryOutboxDocumentsWithDocumentDateAndSearchParamsRequest { }
    public partial class QueryOutboxDocumentsWithDocumentDateAndSearchParamsResponse { }
    public partial class QueryOutboxDocumentsWithDocumentDateRequest { }
    public partial class QueryOutboxDocumentsWithDocumentDateResponse { }
    public partial class QueryOutboxDocumentsWithReceivedDateRequest { }
    public partial class QueryOutboxDocumentsWithReceivedDateResponse { }
    public partial class QueryOutboxDocumentsWithReceivedDateWithSearchParamsRequest { }
    public partial class QueryOutboxDocumentsWithReceivedDateWithSearchParamsResponse { }
    public partial class QueryOutboxDocumentsWithWithGUIDListRequest { }
    public partial class QueryOutboxDocumentsWithWithGUIDListResponse { }
    public partial class QueryUsersByTitleRequest { }
    public partial class QueryUsersByTitleResponse { }
    public partial class SetTakenFromEntegratorRequest { }
    public partial class SetTakenFromEntegratorResponse { }
}
