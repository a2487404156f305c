// Client proxy of the smart despatch query service (QueryDespatchWS) with the operation and members ElectronicBridge calls; stubs/EInvoiceProviders serializes the same types.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.DespatchQueryWS {
    [MessageContract(WrapperName="QueryUsers",WrapperNamespace="http://querydespatchservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryUsers",Namespace="http://querydespatchservice.entegrator.com/")]
    public partial class QueryUsersRequest {
        /// <summary>
        /// Order fixes the element sequence in the request body. Namespace="" and Unqualified write
        /// the children without the wrapper's namespace.
        /// </summary>
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string startDate;
        [MessageBodyMember(Namespace="",Order=1)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string finishDate;
        [MessageBodyMember(Namespace="",Order=2)][XmlElement(Form=XmlSchemaForm.Unqualified)] public string vkn_tckn;
    }
    [MessageContract(WrapperName="QueryUsersResponse",WrapperNamespace="http://querydespatchservice.entegrator.com/",IsWrapped=true)][XmlRoot("QueryUsersResponse",Namespace="http://querydespatchservice.entegrator.com/")]
    public partial class QueryUsersResponse {
        [MessageBodyMember(Namespace="",Order=0)][XmlElement(Form=XmlSchemaForm.Unqualified)] public UserQueryResponse @return;
    }
    [XmlType(Namespace="http://querydespatchservice.entegrator.com/")]
    public partial class UserQueryResponse {
        /// <summary>
        /// Property names are the element names on the wire, so renaming one stops it from
        /// matching. A non-numeric queryState fails deserialization.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public int queryState { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public ResponseUser[] users { get; set; }
    }
    [XmlType(Namespace="http://querydespatchservice.entegrator.com/")]
    public partial class ResponseUser {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string etiket { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string vkn_tckn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string tip { get; set; }
    }
    public partial class QueryDespatchWSClient : ClientBase<QueryDespatchWS> {
        public QueryDespatchWSClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        public UserQueryResponse QueryUsers(string startDate, string finishDate, string vkn_tckn) { return Channel.QueryUsers(new QueryUsersRequest{startDate=startDate,finishDate=finishDate,vkn_tckn=vkn_tckn}).@return; }
    }
    // Message contracts of the operations ElectronicBridge does not call.
    public partial class GetLastDepatchIdAndDateRequest { }
    public partial class GetLastDepatchIdAndDateResponse { }
    public partial class GetLastReceiptAdviceIdAndDateRequest { }
    public partial class GetLastReceiptAdviceIdAndDateResponse { }
    public partial class GetNewUserGBListRequest { }
    public partial class GetNewUserGBListResponse { }
    public partial class GetNewUserPKListRequest { }
    public partial class GetNewUserPKListResponse { }
    public partial class GetUserGBListRequest { }
    public partial class GetUserGBListResponse { }
    public partial class GetUserPKListRequest { }
    public partial class GetUserPKListResponse { }
    public partial class QueryEnvelopeRequest { }
    public partial class QueryEnvelopeResponse { }
    public partial class QueryInboxDocumentRequest { }
    public partial class QueryInboxDocumentResponse { }
    public partial class QueryInboxDocumentWithDocumentDateRequest { }
    public partial class QueryInboxDocumentWithDocumentDateResponse { }
    public partial class QueryInboxDocumentWithGUIDListRequest { }
    public partial class QueryInboxDocumentWithGUIDListResponse { }
    public partial class QueryInboxDocumentWithReceivedDateRequest { }
    public partial class QueryInboxDocumentWithReceivedDateResponse { }
    public partial class QueryOutboxDocumentRequest { }
    public partial class QueryOutboxDocumentResponse { }
    public partial class QueryOutboxDocumentWithDocumentDateRequest { }
    public partial class QueryOutboxDocumentWithDocumentDateResponse { }
    public partial class QueryOutboxDocumentWithLocalIdRequest { }
    public partial class QueryOutboxDocumentWithLocalIdResponse { }
    public partial class QueryOutboxDocumentWithReceivedDateRequest { }
    public partial class QueryOutboxDocumentWithReceivedDateResponse { }
    public partial class QueryOutboxDocumentWithWithGUIDListRequest { }
    public partial class QueryOutboxDocumentWithWithGUIDListResponse { }
    public partial class SetTakenFromEntegratorRequest { }
    public partial class SetTakenFromEntegratorResponse { }
}
