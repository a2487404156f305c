namespace ObroTia.QueryDocumentWS {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://queryinvoiceservice.entegrator.com/", ConfigurationName="QueryDocumentWS.QueryDocumentWS")]
    public interface QueryDocumentWS {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryInboxDocumentResponse QueryInboxDocument(QueryInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentResponse")]
        System.Threading.Tasks.Task<QueryInboxDocumentResponse> QueryInboxDocumentAsync(QueryInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedInboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedInboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryArchivedInboxDocumentResponse QueryArchivedInboxDocument(QueryArchivedInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedInboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedInboxDocumentResponse")]
        System.Threading.Tasks.Task<QueryArchivedInboxDocumentResponse> QueryArchivedInboxDocumentAsync(QueryArchivedInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithGUIDListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithGUIDListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryInboxDocumentsWithGUIDListResponse QueryInboxDocumentsWithGUIDList(QueryInboxDocumentsWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithGUIDListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithGUIDListResponse")]
        System.Threading.Tasks.Task<QueryInboxDocumentsWithGUIDListResponse> QueryInboxDocumentsWithGUIDListAsync(QueryInboxDocumentsWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryInboxDocumentsWithReceivedDateResponse QueryInboxDocumentsWithReceivedDate(QueryInboxDocumentsWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateResponse")]
        System.Threading.Tasks.Task<QueryInboxDocumentsWithReceivedDateResponse> QueryInboxDocumentsWithReceivedDateAsync(QueryInboxDocumentsWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateWithSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateWithSearchParamsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryInboxDocumentsWithReceivedDateWithSearchParamsResponse QueryInboxDocumentsWithReceivedDateWithSearchParams(QueryInboxDocumentsWithReceivedDateWithSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateWithSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithReceivedDateWithSearchParamsResponse")]
        System.Threading.Tasks.Task<QueryInboxDocumentsWithReceivedDateWithSearchParamsResponse> QueryInboxDocumentsWithReceivedDateWithSearchParamsAsync(QueryInboxDocumentsWithReceivedDateWithSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryInboxDocumentsWithDocumentDateResponse QueryInboxDocumentsWithDocumentDate(QueryInboxDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateResponse")]
        System.Threading.Tasks.Task<QueryInboxDocumentsWithDocumentDateResponse> QueryInboxDocumentsWithDocumentDateAsync(QueryInboxDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateAndSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateAndSearchParamsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryInboxDocumentsWithDocumentDateAndSearchParamsResponse QueryInboxDocumentsWithDocumentDateAndSearchParams(QueryInboxDocumentsWithDocumentDateAndSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateAndSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxDocumentsWithDocumentDateAndSearchParamsResponse")]
        System.Threading.Tasks.Task<QueryInboxDocumentsWithDocumentDateAndSearchParamsResponse> QueryInboxDocumentsWithDocumentDateAndSearchParamsAsync(QueryInboxDocumentsWithDocumentDateAndSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxArchivedDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxArchivedDocumentsWithDocumentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryInboxArchivedDocumentsWithDocumentDateResponse QueryInboxArchivedDocumentsWithDocumentDate(QueryInboxArchivedDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxArchivedDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryInboxArchivedDocumentsWithDocumentDateResponse")]
        System.Threading.Tasks.Task<QueryInboxArchivedDocumentsWithDocumentDateResponse> QueryInboxArchivedDocumentsWithDocumentDateAsync(QueryInboxArchivedDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxDocumentResponse QueryOutboxDocument(QueryOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentResponse")]
        System.Threading.Tasks.Task<QueryOutboxDocumentResponse> QueryOutboxDocumentAsync(QueryOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedOutboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedOutboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryArchivedOutboxDocumentResponse QueryArchivedOutboxDocument(QueryArchivedOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedOutboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryArchivedOutboxDocumentResponse")]
        System.Threading.Tasks.Task<QueryArchivedOutboxDocumentResponse> QueryArchivedOutboxDocumentAsync(QueryArchivedOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentWithLocalIdRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentWithLocalIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxDocumentWithLocalIdResponse QueryOutboxDocumentWithLocalId(QueryOutboxDocumentWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentWithLocalIdRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentWithLocalIdResponse")]
        System.Threading.Tasks.Task<QueryOutboxDocumentWithLocalIdResponse> QueryOutboxDocumentWithLocalIdAsync(QueryOutboxDocumentWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxDocumentsWithReceivedDateResponse QueryOutboxDocumentsWithReceivedDate(QueryOutboxDocumentsWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateResponse")]
        System.Threading.Tasks.Task<QueryOutboxDocumentsWithReceivedDateResponse> QueryOutboxDocumentsWithReceivedDateAsync(QueryOutboxDocumentsWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateWithSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateWithSearchParamsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxDocumentsWithReceivedDateWithSearchParamsResponse QueryOutboxDocumentsWithReceivedDateWithSearchParams(QueryOutboxDocumentsWithReceivedDateWithSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateWithSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithReceivedDateWithSearchParamsResponse")]
        System.Threading.Tasks.Task<QueryOutboxDocumentsWithReceivedDateWithSearchParamsResponse> QueryOutboxDocumentsWithReceivedDateWithSearchParamsAsync(QueryOutboxDocumentsWithReceivedDateWithSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxDocumentsWithDocumentDateResponse QueryOutboxDocumentsWithDocumentDate(QueryOutboxDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateResponse")]
        System.Threading.Tasks.Task<QueryOutboxDocumentsWithDocumentDateResponse> QueryOutboxDocumentsWithDocumentDateAsync(QueryOutboxDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateAndSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateAndSearchParamsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxDocumentsWithDocumentDateAndSearchParamsResponse QueryOutboxDocumentsWithDocumentDateAndSearchParams(QueryOutboxDocumentsWithDocumentDateAndSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateAndSearchParamsRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithDocumentDateAndSearchParamsResponse")]
        System.Threading.Tasks.Task<QueryOutboxDocumentsWithDocumentDateAndSearchParamsResponse> QueryOutboxDocumentsWithDocumentDateAndSearchParamsAsync(QueryOutboxDocumentsWithDocumentDateAndSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxArchivedDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxArchivedDocumentsWithDocumentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxArchivedDocumentsWithDocumentDateResponse QueryOutboxArchivedDocumentsWithDocumentDate(QueryOutboxArchivedDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxArchivedDocumentsWithDocumentDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxArchivedDocumentsWithDocumentDateResponse")]
        System.Threading.Tasks.Task<QueryOutboxArchivedDocumentsWithDocumentDateResponse> QueryOutboxArchivedDocumentsWithDocumentDateAsync(QueryOutboxArchivedDocumentsWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithWithGUIDListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithWithGUIDListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryOutboxDocumentsWithWithGUIDListResponse QueryOutboxDocumentsWithWithGUIDList(QueryOutboxDocumentsWithWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithWithGUIDListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryOutboxDocumentsWithWithGUIDListResponse")]
        System.Threading.Tasks.Task<QueryOutboxDocumentsWithWithGUIDListResponse> QueryOutboxDocumentsWithWithGUIDListAsync(QueryOutboxDocumentsWithWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfOutboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfOutboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryAppResponseOfOutboxDocumentResponse QueryAppResponseOfOutboxDocument(QueryAppResponseOfOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfOutboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfOutboxDocumentResponse")]
        System.Threading.Tasks.Task<QueryAppResponseOfOutboxDocumentResponse> QueryAppResponseOfOutboxDocumentAsync(QueryAppResponseOfOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfInboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfInboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryAppResponseOfInboxDocumentResponse QueryAppResponseOfInboxDocument(QueryAppResponseOfInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfInboxDocumentRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryAppResponseOfInboxDocumentResponse")]
        System.Threading.Tasks.Task<QueryAppResponseOfInboxDocumentResponse> QueryAppResponseOfInboxDocumentAsync(QueryAppResponseOfInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetLastInvoiceIdAndDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetLastInvoiceIdAndDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        GetLastInvoiceIdAndDateResponse GetLastInvoiceIdAndDate(GetLastInvoiceIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetLastInvoiceIdAndDateRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetLastInvoiceIdAndDateResponse")]
        System.Threading.Tasks.Task<GetLastInvoiceIdAndDateResponse> GetLastInvoiceIdAndDateAsync(GetLastInvoiceIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryUsersResponse QueryUsers(QueryUsersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersResponse")]
        System.Threading.Tasks.Task<QueryUsersResponse> QueryUsersAsync(QueryUsersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersByTitleRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersByTitleResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryUsersByTitleResponse QueryUsersByTitle(QueryUsersByTitleRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersByTitleRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryUsersByTitleResponse")]
        System.Threading.Tasks.Task<QueryUsersByTitleResponse> QueryUsersByTitleAsync(QueryUsersByTitleRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListInfoRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListInfoResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        GetUserPKListInfoResponse GetUserPKListInfo(GetUserPKListInfoRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListInfoRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListInfoResponse")]
        System.Threading.Tasks.Task<GetUserPKListInfoResponse> GetUserPKListInfoAsync(GetUserPKListInfoRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        GetUserPKListResponse GetUserPKList(GetUserPKListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserPKListResponse")]
        System.Threading.Tasks.Task<GetUserPKListResponse> GetUserPKListAsync(GetUserPKListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserGBListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserGBListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        GetUserGBListResponse GetUserGBList(GetUserGBListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserGBListRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/GetUserGBListResponse")]
        System.Threading.Tasks.Task<GetUserGBListResponse> GetUserGBListAsync(GetUserGBListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryEnvelopeRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryEnvelopeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        QueryEnvelopeResponse QueryEnvelope(QueryEnvelopeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryEnvelopeRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/QueryEnvelopeResponse")]
        System.Threading.Tasks.Task<QueryEnvelopeResponse> QueryEnvelopeAsync(QueryEnvelopeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/SetTakenFromEntegratorRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/SetTakenFromEntegratorResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SetTakenFromEntegratorResponse SetTakenFromEntegrator(SetTakenFromEntegratorRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/SetTakenFromEntegratorRequest", ReplyAction="http://queryinvoiceservice.entegrator.com/QueryDocumentWS/SetTakenFromEntegratorResponse")]
        System.Threading.Tasks.Task<SetTakenFromEntegratorResponse> SetTakenFromEntegratorAsync(SetTakenFromEntegratorRequest request);
    }
}

namespace ObroTia.Uyumsoft {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum CustomerType {
        
        Enterprise,
        
        Person,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum CustomerOwnerType {
        
        Government,
        
        Private,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum CustomerSourceType {
        
        Default,
        
        eBelge,
        
        Hepsiburada,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9032.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum AliasType {
        
        InvoiceReceiverbox,
        
        InvoiceSenderbox,
        
        DespatchReceiverbox,
        
        DespatchSenderbox,
    }
}
