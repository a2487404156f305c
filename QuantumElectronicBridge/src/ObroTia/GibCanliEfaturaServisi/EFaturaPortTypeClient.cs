// Client proxy, message contracts and data types of the GİB e-Fatura service (EFaturaPortType) with the
// operations and members ElectronicBridge calls. The stand-in in stubs/EInvoiceProviders serializes the same types.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace ObroTia.GibCanliEfaturaServisi {
    [XmlType(Namespace="http://gib.gov.tr/vedop3/eFatura")][XmlRoot("getAppRespRequest",Namespace="http://gib.gov.tr/vedop3/eFatura")]
    public partial class getAppRespRequestType { [XmlElement(Form=System.Xml.Schema.XmlSchemaForm.Unqualified,Order=0)] public string instanceIdentifier { get; set; } }
    [XmlType(Namespace="http://gib.gov.tr/vedop3/eFatura")][XmlRoot("getAppRespResponse",Namespace="http://gib.gov.tr/vedop3/eFatura")]
    public partial class getAppRespResponseType { [XmlElement(Form=System.Xml.Schema.XmlSchemaForm.Unqualified,Order=0)] public string applicationResponse { get; set; } }
    [XmlType(Namespace="http://gib.gov.tr/vedop3/eFatura")]
    public partial class base64Binary { [XmlText] public byte[] Value { get; set; } }
    [XmlType(Namespace="http://gib.gov.tr/vedop3/eFatura")][XmlRoot("documentRequest",Namespace="http://gib.gov.tr/vedop3/eFatura")]
    public partial class documentType {
        /// <summary>
        /// Once one element member has an Order, XmlSerializer rejects the type unless every
        /// element member has one. The values fix the sequence fileName, binaryData, hash.
        /// </summary>
        [XmlElement(Form=System.Xml.Schema.XmlSchemaForm.Unqualified,Order=0)] public string fileName { get; set; }
        /// <summary>
        /// binaryData is an element whose text is Value written as base64. For example, 3 bytes
        /// become 4 characters and 10 bytes become 16.
        /// </summary>
        [XmlElement(Form=System.Xml.Schema.XmlSchemaForm.Unqualified,Order=1)] public base64Binary binaryData { get; set; }
        [XmlElement(Form=System.Xml.Schema.XmlSchemaForm.Unqualified,Order=2)] public string hash { get; set; }
    }
    [XmlType(Namespace="http://gib.gov.tr/vedop3/eFatura")][XmlRoot("documentResponse",Namespace="http://gib.gov.tr/vedop3/eFatura")]
    public partial class documentReturnType { [XmlElement(Form=System.Xml.Schema.XmlSchemaForm.Unqualified,Order=0)] public string hash { get; set; } }
    [XmlType(Namespace="http://gib.gov.tr/vedop3/eFatura")][XmlRoot("EFaturaFault",Namespace="http://gib.gov.tr/vedop3/eFatura")]
    public partial class EFaturaFaultType { }
    [MessageContract(IsWrapped=false)]
    public partial class getApplicationResponse { [MessageBodyMember(Namespace="http://gib.gov.tr/vedop3/eFatura",Order=0)] public getAppRespRequestType getAppRespRequest; }
    [MessageContract(IsWrapped=false)]
    public partial class getApplicationResponseResponse { [MessageBodyMember(Namespace="http://gib.gov.tr/vedop3/eFatura",Order=0)] public getAppRespResponseType getAppRespResponse; }
    [MessageContract(IsWrapped=false)]
    public partial class sendDocument { [MessageBodyMember(Namespace="http://gib.gov.tr/vedop3/eFatura",Order=0)] public documentType documentRequest; }
    [MessageContract(IsWrapped=false)]
    public partial class sendDocumentResponse { [MessageBodyMember(Namespace="http://gib.gov.tr/vedop3/eFatura",Order=0)] public documentReturnType documentResponse; }

    public partial class EFaturaPortTypeClient : ClientBase<EFaturaPortType> {
        /// <summary>
        /// This is the only constructor, and the caller supplies both binding and address, so this
        /// class reads no endpoint configuration.
        /// </summary>
        public EFaturaPortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        /// <summary>
        /// The message contract is unwrapped, so the request element itself is the SOAP body. Only
        /// the inner response member is handed back to the caller.
        /// </summary>
        public getAppRespResponseType getApplicationResponse(getAppRespRequestType getAppRespRequest) { return Channel.getApplicationResponse(new getApplicationResponse{getAppRespRequest=getAppRespRequest}).getAppRespResponse; }
        /// <summary>
        /// This unwraps the same way as getApplicationResponse; only documentResponse reaches the
        /// caller.
        /// </summary>
        public documentReturnType sendDocument(documentType documentRequest) { return Channel.sendDocument(new sendDocument{documentRequest=documentRequest}).documentResponse; }
    }
}
