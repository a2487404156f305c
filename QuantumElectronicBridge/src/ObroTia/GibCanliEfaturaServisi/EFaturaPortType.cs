#pragma warning disable 1591

namespace ObroTia.GibCanliEfaturaServisi {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://gib.gov.tr/vedop3/eFatura", ConfigurationName="GibCanliEfaturaServisi.EFaturaPortType")]
    public interface EFaturaPortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="getApplicationResponse", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ObroTia.GibCanliEfaturaServisi.EFaturaFaultType), Action="getApplicationResponse", Name="EFaturaFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ObroTia.GibCanliEfaturaServisi.getApplicationResponseResponse getApplicationResponse(ObroTia.GibCanliEfaturaServisi.getApplicationResponse request);
        
        [System.ServiceModel.OperationContractAttribute(Action="getApplicationResponse", ReplyAction="*")]
        System.Threading.Tasks.Task<ObroTia.GibCanliEfaturaServisi.getApplicationResponseResponse> getApplicationResponseAsync(ObroTia.GibCanliEfaturaServisi.getApplicationResponse request);
        
        [System.ServiceModel.OperationContractAttribute(Action="sendDocument", ReplyAction="*")]
        [System.ServiceModel.FaultContractAttribute(typeof(ObroTia.GibCanliEfaturaServisi.EFaturaFaultType), Action="sendDocument", Name="EFaturaFault")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ObroTia.GibCanliEfaturaServisi.sendDocumentResponse sendDocument(ObroTia.GibCanliEfaturaServisi.sendDocument request);
        
        [System.ServiceModel.OperationContractAttribute(Action="sendDocument", ReplyAction="*")]
        System.Threading.Tasks.Task<ObroTia.GibCanliEfaturaServisi.sendDocumentResponse> sendDocumentAsync(ObroTia.GibCanliEfaturaServisi.sendDocument request);
    }
}

#pragma warning restore 1591
