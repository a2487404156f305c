#pragma warning disable 1591

namespace ObroTia.EArchiveInvoiceWS {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://earchiveinvoiceservice.entegrator.com/", ConfigurationName="EArchiveInvoiceWS.EArchiveInvoiceWS")]
    public interface EArchiveInvoiceWS {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendZReportRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendZReportResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.sendZReportResponse sendZReport(ObroTia.EArchiveInvoiceWS.sendZReportRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendZReportRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendZReportResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.sendZReportResponse> sendZReportAsync(ObroTia.EArchiveInvoiceWS.sendZReportRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/updateInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/updateInvoiceResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.updateInvoiceResponse updateInvoice(ObroTia.EArchiveInvoiceWS.updateInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/updateInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/updateInvoiceResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.updateInvoiceResponse> updateInvoiceAsync(ObroTia.EArchiveInvoiceWS.updateInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/cancelInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/cancelInvoiceResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.cancelInvoiceResponse cancelInvoice(ObroTia.EArchiveInvoiceWS.cancelInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/cancelInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/cancelInvoiceResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.cancelInvoiceResponse> cancelInvoiceAsync(ObroTia.EArchiveInvoiceWS.cancelInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.sendInvoiceResponse sendInvoice(ObroTia.EArchiveInvoiceWS.sendInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.sendInvoiceResponse> sendInvoiceAsync(ObroTia.EArchiveInvoiceWS.sendInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateWithSearchParamsRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateWithSearchParamsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateWithSearchParamsResponse QueryInvoicesWithReceivedDateWithSearchParams(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateWithSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateWithSearchParamsRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateWithSearchParamsResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateWithSearchParamsResponse> QueryInvoicesWithReceivedDateWithSearchParamsAsync(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateWithSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateAndSearchParamsRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateAndSearchParamsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateAndSearchParamsResponse QueryInvoicesWithDocumentDateAndSearchParams(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateAndSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateAndSearchParamsRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateAndSearchParamsResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateAndSearchParamsResponse> QueryInvoicesWithDocumentDateAndSearchParamsAsync(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateAndSearchParamsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoice" +
            "sWithDocumentDateRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoice" +
            "sWithDocumentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryArchivedInvoicesWithDocumentDateResponse QueryArchivedInvoicesWithDocumentDate(ObroTia.EArchiveInvoiceWS.QueryArchivedInvoicesWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoice" +
            "sWithDocumentDateRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoice" +
            "sWithDocumentDateResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryArchivedInvoicesWithDocumentDateResponse> QueryArchivedInvoicesWithDocumentDateAsync(ObroTia.EArchiveInvoiceWS.QueryArchivedInvoicesWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdResponse sendInvoiceWithoutId(ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdResponse> sendInvoiceWithoutIdAsync(ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdAndU" +
            "uidRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdAndU" +
            "uidResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdAndUuidResponse sendInvoiceWithoutIdAndUuid(ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdAndUuidRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdAndU" +
            "uidRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendInvoiceWithoutIdAndU" +
            "uidResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdAndUuidResponse> sendInvoiceWithoutIdAndUuidAsync(ObroTia.EArchiveInvoiceWS.sendInvoiceWithoutIdAndUuidRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendAndApproveInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendAndApproveInvoiceResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.sendAndApproveInvoiceResponse sendAndApproveInvoice(ObroTia.EArchiveInvoiceWS.sendAndApproveInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendAndApproveInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/sendAndApproveInvoiceResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.sendAndApproveInvoiceResponse> sendAndApproveInvoiceAsync(ObroTia.EArchiveInvoiceWS.sendAndApproveInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateResponse QueryInvoicesWithReceivedDate(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithReceiv" +
            "edDateResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateResponse> QueryInvoicesWithReceivedDateAsync(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithReceivedDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateResponse QueryInvoicesWithDocumentDate(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithDocu" +
            "mentDateResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateResponse> QueryInvoicesWithDocumentDateAsync(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithDocumentDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetLastInvoiceIdAndDat" +
            "eRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetLastInvoiceIdAndDat" +
            "eResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.GetLastInvoiceIdAndDateResponse GetLastInvoiceIdAndDate(ObroTia.EArchiveInvoiceWS.GetLastInvoiceIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetLastInvoiceIdAndDat" +
            "eRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetLastInvoiceIdAndDat" +
            "eResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.GetLastInvoiceIdAndDateResponse> GetLastInvoiceIdAndDateAsync(ObroTia.EArchiveInvoiceWS.GetLastInvoiceIdAndDateRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoiceRe" +
            "quest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoiceRe" +
            "sponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryArchivedInvoiceResponse QueryArchivedInvoice(ObroTia.EArchiveInvoiceWS.QueryArchivedInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoiceRe" +
            "quest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryArchivedInvoiceRe" +
            "sponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryArchivedInvoiceResponse> QueryArchivedInvoiceAsync(ObroTia.EArchiveInvoiceWS.QueryArchivedInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithReferen" +
            "ceCodeRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithReferen" +
            "ceCodeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoiceWithReferenceCodeResponse QueryInvoiceWithReferenceCode(ObroTia.EArchiveInvoiceWS.QueryInvoiceWithReferenceCodeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithReferen" +
            "ceCodeRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithReferen" +
            "ceCodeResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoiceWithReferenceCodeResponse> QueryInvoiceWithReferenceCodeAsync(ObroTia.EArchiveInvoiceWS.QueryInvoiceWithReferenceCodeRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/controlInvoiceXMLRequ" +
            "est", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/controlInvoiceXMLRespon" +
            "se")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.controlInvoiceXMLResponse controlInvoiceXML(ObroTia.EArchiveInvoiceWS.controlInvoiceXMLRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/controlInvoiceXMLRequ" +
            "est", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/controlInvoiceXMLRespon" +
            "se")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.controlInvoiceXMLResponse> controlInvoiceXMLAsync(ObroTia.EArchiveInvoiceWS.controlInvoiceXMLRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCreditActionsforCus" +
            "tomerRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCreditActionsforCus" +
            "tomerResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.getCreditActionsforCustomerResponse getCreditActionsforCustomer(ObroTia.EArchiveInvoiceWS.getCreditActionsforCustomerRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCreditActionsforCus" +
            "tomerRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCreditActionsforCus" +
            "tomerResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.getCreditActionsforCustomerResponse> getCreditActionsforCustomerAsync(ObroTia.EArchiveInvoiceWS.getCreditActionsforCustomerRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithLocal" +
            "IdRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithLocal" +
            "IdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoiceWithLocalIdResponse QueryInvoiceWithLocalId(ObroTia.EArchiveInvoiceWS.QueryInvoiceWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithLocal" +
            "IdRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceWithLocal" +
            "IdResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoiceWithLocalIdResponse> QueryInvoiceWithLocalIdAsync(ObroTia.EArchiveInvoiceWS.QueryInvoiceWithLocalIdRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithGUIDLi" +
            "stRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithGUIDLi" +
            "stResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoicesWithGUIDListResponse QueryInvoicesWithGUIDList(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithGUIDLi" +
            "stRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoicesWithGUIDLi" +
            "stResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoicesWithGUIDListResponse> QueryInvoicesWithGUIDListAsync(ObroTia.EArchiveInvoiceWS.QueryInvoicesWithGUIDListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetEAInvoiceStatusWithLo" +
            "gsRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetEAInvoiceStatusWithLo" +
            "gsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.GetEAInvoiceStatusWithLogsResponse GetEAInvoiceStatusWithLogs(ObroTia.EArchiveInvoiceWS.GetEAInvoiceStatusWithLogsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetEAInvoiceStatusWithLo" +
            "gsRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/GetEAInvoiceStatusWithLo" +
            "gsResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.GetEAInvoiceStatusWithLogsResponse> GetEAInvoiceStatusWithLogsAsync(ObroTia.EArchiveInvoiceWS.GetEAInvoiceStatusWithLogsRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditCount" +
            "Request", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditCount" +
            "Response")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.getCustomerCreditCountResponse getCustomerCreditCount(ObroTia.EArchiveInvoiceWS.getCustomerCreditCountRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditCount" +
            "Request", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditCount" +
            "Response")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.getCustomerCreditCountResponse> getCustomerCreditCountAsync(ObroTia.EArchiveInvoiceWS.getCustomerCreditCountRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditSpace" +
            "Request", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditSpace" +
            "Response")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.getCustomerCreditSpaceResponse getCustomerCreditSpace(ObroTia.EArchiveInvoiceWS.getCustomerCreditSpaceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditSpace" +
            "Request", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getCustomerCreditSpace" +
            "Response")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.getCustomerCreditSpaceResponse> getCustomerCreditSpaceAsync(ObroTia.EArchiveInvoiceWS.getCustomerCreditSpaceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getNewUUIDRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getNewUUIDResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.getNewUUIDResponse getNewUUID(ObroTia.EArchiveInvoiceWS.getNewUUIDRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getNewUUIDRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getNewUUIDResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.getNewUUIDResponse> getNewUUIDAsync(ObroTia.EArchiveInvoiceWS.getNewUUIDRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setEmailSentRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setEmailSentResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.setEmailSentResponse setEmailSent(ObroTia.EArchiveInvoiceWS.setEmailSentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setEmailSentRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setEmailSentResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.setEmailSentResponse> setEmailSentAsync(ObroTia.EArchiveInvoiceWS.setEmailSentRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/isEFaturaUserRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/isEFaturaUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.isEFaturaUserResponse isEFaturaUser(ObroTia.EArchiveInvoiceWS.isEFaturaUserRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/isEFaturaUserRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/isEFaturaUserResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.isEFaturaUserResponse> isEFaturaUserAsync(ObroTia.EArchiveInvoiceWS.isEFaturaUserRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setDocumentFlagRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setDocumentFlagResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.setDocumentFlagResponse setDocumentFlag(ObroTia.EArchiveInvoiceWS.setDocumentFlagRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setDocumentFlagRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/setDocumentFlagResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.setDocumentFlagResponse> setDocumentFlagAsync(ObroTia.EArchiveInvoiceWS.setDocumentFlagRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.QueryInvoiceResponse QueryInvoice(ObroTia.EArchiveInvoiceWS.QueryInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/QueryInvoiceResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.QueryInvoiceResponse> QueryInvoiceAsync(ObroTia.EArchiveInvoiceWS.QueryInvoiceRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getPrefixListRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getPrefixListResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        ObroTia.EArchiveInvoiceWS.getPrefixListResponse getPrefixList(ObroTia.EArchiveInvoiceWS.getPrefixListRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getPrefixListRequest", ReplyAction="http://earchiveinvoiceservice.entegrator.com/EArchiveInvoiceWS/getPrefixListResponse")]
        System.Threading.Tasks.Task<ObroTia.EArchiveInvoiceWS.getPrefixListResponse> getPrefixListAsync(ObroTia.EArchiveInvoiceWS.getPrefixListRequest request);
    }
}

#pragma warning restore 1591
