namespace ObroTia.DespatchQueryWS {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://querydespatchservice.entegrator.com/", ConfigurationName="DespatchQueryWS.QueryDespatchWS")]
    public interface QueryDespatchWS {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDList" +
            "Request", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDList" +
            "Response")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryInboxDocumentWithGUIDListResponse QueryInboxDocumentWithGUIDList(ObroTia.DespatchQueryWS.QueryInboxDocumentWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDList" +
            "Request", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithGUIDList" +
            "Response")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryInboxDocumentWithGUIDListResponse> QueryInboxDocumentWithGUIDListAsync(ObroTia.DespatchQueryWS.QueryInboxDocumentWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentRequest" +
            "", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryInboxDocumentResponse QueryInboxDocument(ObroTia.DespatchQueryWS.QueryInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentRequest" +
            "", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryInboxDocumentResponse> QueryInboxDocumentAsync(ObroTia.DespatchQueryWS.QueryInboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithRec" +
            "eivedDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithRec" +
            "eivedDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryInboxDocumentWithReceivedDateResponse QueryInboxDocumentWithReceivedDate(ObroTia.DespatchQueryWS.QueryInboxDocumentWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithRec" +
            "eivedDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithRec" +
            "eivedDateResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryInboxDocumentWithReceivedDateResponse> QueryInboxDocumentWithReceivedDateAsync(ObroTia.DespatchQueryWS.QueryInboxDocumentWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDoc" +
            "umentDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDoc" +
            "umentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryInboxDocumentWithDocumentDateResponse QueryInboxDocumentWithDocumentDate(ObroTia.DespatchQueryWS.QueryInboxDocumentWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDoc" +
            "umentDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryInboxDocumentWithDoc" +
            "umentDateResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryInboxDocumentWithDocumentDateResponse> QueryInboxDocumentWithDocumentDateAsync(ObroTia.DespatchQueryWS.QueryInboxDocumentWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentRequest" +
            "", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryOutboxDocumentResponse QueryOutboxDocument(ObroTia.DespatchQueryWS.QueryOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentRequest" +
            "", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryOutboxDocumentResponse> QueryOutboxDocumentAsync(ObroTia.DespatchQueryWS.QueryOutboxDocumentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLoc" +
            "alIdRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLoc" +
            "alIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryOutboxDocumentWithLocalIdResponse QueryOutboxDocumentWithLocalId(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLoc" +
            "alIdRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithLoc" +
            "alIdResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryOutboxDocumentWithLocalIdResponse> QueryOutboxDocumentWithLocalIdAsync(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithRec" +
            "eivedDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithRec" +
            "eivedDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryOutboxDocumentWithReceivedDateResponse QueryOutboxDocumentWithReceivedDate(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithRec" +
            "eivedDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithRec" +
            "eivedDateResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryOutboxDocumentWithReceivedDateResponse> QueryOutboxDocumentWithReceivedDateAsync(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDoc" +
            "umentDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDoc" +
            "umentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryOutboxDocumentWithDocumentDateResponse QueryOutboxDocumentWithDocumentDate(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDoc" +
            "umentDateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithDoc" +
            "umentDateResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryOutboxDocumentWithDocumentDateResponse> QueryOutboxDocumentWithDocumentDateAsync(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWit" +
            "hGUIDListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWit" +
            "hGUIDListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryOutboxDocumentWithWithGUIDListResponse QueryOutboxDocumentWithWithGUIDList(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWit" +
            "hGUIDListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryOutboxDocumentWithWit" +
            "hGUIDListResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryOutboxDocumentWithWithGUIDListResponse> QueryOutboxDocumentWithWithGUIDListAsync(ObroTia.DespatchQueryWS.QueryOutboxDocumentWithWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateReq" +
            "uest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateRes" +
            "ponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.GetLastDepatchIdAndDateResponse GetLastDepatchIdAndDate(ObroTia.DespatchQueryWS.GetLastDepatchIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateReq" +
            "uest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastDepatchIdAndDateRes" +
            "ponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.GetLastDepatchIdAndDateResponse> GetLastDepatchIdAndDateAsync(ObroTia.DespatchQueryWS.GetLastDepatchIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAnd" +
            "DateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAnd" +
            "DateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.GetLastReceiptAdviceIdAndDateResponse GetLastReceiptAdviceIdAndDate(ObroTia.DespatchQueryWS.GetLastReceiptAdviceIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAnd" +
            "DateRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetLastReceiptAdviceIdAnd" +
            "DateResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.GetLastReceiptAdviceIdAndDateResponse> GetLastReceiptAdviceIdAndDateAsync(ObroTia.DespatchQueryWS.GetLastReceiptAdviceIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryUsersResponse QueryUsers(ObroTia.DespatchQueryWS.QueryUsersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryUsersResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryUsersResponse> QueryUsersAsync(ObroTia.DespatchQueryWS.QueryUsersRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.GetUserPKListResponse GetUserPKList(ObroTia.DespatchQueryWS.GetUserPKListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserPKListResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.GetUserPKListResponse> GetUserPKListAsync(ObroTia.DespatchQueryWS.GetUserPKListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.GetUserGBListResponse GetUserGBList(ObroTia.DespatchQueryWS.GetUserGBListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetUserGBListResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.GetUserGBListResponse> GetUserGBListAsync(ObroTia.DespatchQueryWS.GetUserGBListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.GetNewUserPKListResponse GetNewUserPKList(ObroTia.DespatchQueryWS.GetNewUserPKListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserPKListResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.GetNewUserPKListResponse> GetNewUserPKListAsync(ObroTia.DespatchQueryWS.GetNewUserPKListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.GetNewUserGBListResponse GetNewUserGBList(ObroTia.DespatchQueryWS.GetNewUserGBListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/GetNewUserGBListResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.GetNewUserGBListResponse> GetNewUserGBListAsync(ObroTia.DespatchQueryWS.GetNewUserGBListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.QueryEnvelopeResponse QueryEnvelope(ObroTia.DespatchQueryWS.QueryEnvelopeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeRequest", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/QueryEnvelopeResponse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.QueryEnvelopeResponse> QueryEnvelopeAsync(ObroTia.DespatchQueryWS.QueryEnvelopeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorRequ" +
            "est", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorResp" +
            "onse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.DespatchQueryWS.SetTakenFromEntegratorResponse SetTakenFromEntegrator(ObroTia.DespatchQueryWS.SetTakenFromEntegratorRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorRequ" +
            "est", ReplyAction="http://querydespatchservice.entegrator.com/QueryDespatchWS/SetTakenFromEntegratorResp" +
            "onse")]
        System.Threading.Tasks.Task<ObroTia.DespatchQueryWS.SetTakenFromEntegratorResponse> SetTakenFromEntegratorAsync(ObroTia.DespatchQueryWS.SetTakenFromEntegratorRequest request);
    }
}
