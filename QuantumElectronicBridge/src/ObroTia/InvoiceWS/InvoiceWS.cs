// Service contract of the smart invoice service, with the operations ElectronicBridge calls.
namespace ObroTia.InvoiceWS {
    /// <summary>
    /// An endpoint configuration entry must use this ConfigurationName to match the interface.
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://invoiceservice.entegrator.com/", ConfigurationName="InvoiceWS.InvoiceWS")]
    public interface InvoiceWS {
        /// <summary>
        /// Action and ReplyAction are matched exactly against the SOAP action header, so these
        /// strings must stay as the service expects them.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://invoiceservice.entegrator.com/InvoiceWS/sendAppResponseRequest", ReplyAction="http://invoiceservice.entegrator.com/InvoiceWS/sendAppResponseResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        sendAppResponseResponse sendAppResponse(sendAppResponseRequest request);
        [System.ServiceModel.OperationContractAttribute(Action="http://invoiceservice.entegrator.com/InvoiceWS/controlInvoiceXMLRequest", ReplyAction="http://invoiceservice.entegrator.com/InvoiceWS/controlInvoiceXMLResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        controlInvoiceXMLResponse controlInvoiceXML(controlInvoiceXMLRequest request);
        [System.ServiceModel.OperationContractAttribute(Action="http://invoiceservice.entegrator.com/InvoiceWS/sendInvoiceRequest", ReplyAction="http://invoiceservice.entegrator.com/InvoiceWS/sendInvoiceResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        sendInvoiceResponse sendInvoice(sendInvoiceRequest request);
    }
}
