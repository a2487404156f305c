// Client proxy, message contracts and data types of the EDM e-invoice service (EFaturaEDMPort) with the operations and members
// ElectronicBridge calls. The stand-in in stubs/EInvoiceProviders serializes the same types.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ObroTia.InvoiceWsEdm {
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class REQUEST_HEADERType {
        /// <summary>
        /// REQUEST_HEADER leads every request type below, and the Order values fix its children
        /// from SESSION_ID to ACTION_DATE.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string SESSION_ID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string CLIENT_TXN_ID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string APPLICATION_NAME { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string CHANNEL_NAME { get; set; }
        /// <summary>
        /// COMPRESSED is a string, not a bool, so its text goes out exactly as set.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string COMPRESSED { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public string HOSTNAME { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=6)] public string REASON { get; set; }
        /// <summary>
        /// ACTION_DATE is a DateTime and cannot be null. XmlSerializer writes it only when
        /// ACTION_DATESpecified is true, so a date set without that flag is silently left out.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=7)] public DateTime ACTION_DATE { get; set; }
        /// <summary>
        /// XmlIgnore keeps the flag off the wire. On reading, XmlSerializer sets it to true when
        /// the element is present.
        /// </summary>
        [XmlIgnore] public bool ACTION_DATESpecified { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class REQUEST_RETURNType {
        /// <summary>
        /// RETURN_CODE is an int with no Specified flag, so a response without the element reads as
        /// 0 and cannot be told apart from a sent 0.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public int RETURN_CODE { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("LoginRequest",Namespace="http://tempuri.org/")]
    public partial class LoginRequest {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_HEADERType REQUEST_HEADER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string USER_NAME { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string PASSWORD { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("LoginResponse",Namespace="http://tempuri.org/")]
    public partial class LoginResponse {
        /// <summary>
        /// This has the same name as REQUEST_HEADERType.SESSION_ID, and the response holds nothing
        /// else.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string SESSION_ID { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class GIBUSER {
        /// <summary>
        /// GIBUSER serves as the single USER of CheckUserRequest and as each USER of the
        /// CheckUserResponse array.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string IDENTIFIER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string ALIAS { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string TITLE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string TYPE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string UNIT { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("CheckUserRequest",Namespace="http://tempuri.org/")]
    public partial class CheckUserRequest {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_HEADERType REQUEST_HEADER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public GIBUSER USER { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class base64Binary {
        /// <summary>
        /// This base64Binary is in the tempuri.org namespace and is a separate type from the one of
        /// the same name under GibCanliEfaturaServisi, so the two cannot be exchanged. Value is
        /// written as base64 text.
        /// </summary>
        [XmlText] public byte[] Value { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class INVOICEHEADER {
        /// <summary>
        /// Every header field is a string, so amounts and dates go out exactly as the caller
        /// formatted them. The serializer applies no culture or format.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string SENDER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string RECEIVER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string FROM { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string TO { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string SUPPLIER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public string CUSTOMER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=6)] public string PROFILEID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=7)] public string INVOICE_TYPE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=8)] public string ISSUE_DATE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=9)] public string CURRENCY { get; set; }
        /// <summary>
        /// Since PAYABLE_AMOUNT is a string, 1234.5 formatted under a culture that uses a comma is
        /// sent as "1234,5"; the serializer does not change it.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=10)] public string PAYABLE_AMOUNT { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=11)] public string EARCHIVE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=12)] public string CDATE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=13)] public string ENVELOPE_IDENTIFIER { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class INVOICE {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string UUID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string ID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public INVOICEHEADER HEADER { get; set; }
        /// <summary>
        /// CONTENT carries the document bytes as base64 text, using the tempuri.org base64Binary.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public base64Binary CONTENT { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("GetInvoiceStatusRequest",Namespace="http://tempuri.org/")]
    public partial class GetInvoiceStatusRequest {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_HEADERType REQUEST_HEADER { get; set; }
        /// <summary>
        /// This request holds a single INVOICE, unlike the arrays of SendInvoiceRequest and the
        /// server-sign request.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public INVOICE INVOICE { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class GetInvoiceStatusResponseINVOICE_STATUS {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string STATUS { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string STATUS_DESCRIPTION { get; set; }
        /// <summary>
        /// Every status field is a string, so STATUS and GIB_STATUS_CODE are passed through without
        /// parsing.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string GIB_STATUS_CODE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string GIB_STATUS_DESCRIPTION { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public string RESPONSE_CODE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public string RESPONSE_DESCRIPTION { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("GetInvoiceStatusResponse",Namespace="http://tempuri.org/")]
    public partial class GetInvoiceStatusResponse {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public GetInvoiceStatusResponseINVOICE_STATUS INVOICE_STATUS { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class SendInvoiceRequestSENDER {
        /// <summary>
        /// vkn and alias are lower case, while the rest of this contract is upper case. XML names
        /// are case-sensitive, so they must stay as written.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string vkn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string alias { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class SendInvoiceRequestRECEIVER {
        /// <summary>
        /// RECEIVER has the same shape as SENDER but is a distinct type with its own schema type
        /// name.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string vkn { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string alias { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("SendInvoiceRequest",Namespace="http://tempuri.org/")]
    public partial class SendInvoiceRequest {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_HEADERType REQUEST_HEADER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public SendInvoiceRequestSENDER SENDER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public SendInvoiceRequestRECEIVER RECEIVER { get; set; }
        /// <summary>
        /// With XmlElement on an array, each INVOICE is written as a repeated element directly
        /// under SendInvoiceRequest, with no list wrapper. A null or empty array sends none.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public INVOICE[] INVOICE { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("SendInvoiceResponse",Namespace="http://tempuri.org/")]
    public partial class SendInvoiceResponse {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_RETURNType REQUEST_RETURN { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("SendInvoiceResponseWithServerSignRequest",Namespace="http://tempuri.org/")]
    public partial class SendInvoiceResponseWithServerSignRequest {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_HEADERType REQUEST_HEADER { get; set; }
        /// <summary>
        /// STATUS is one value for the whole request, while INVOICE, DESCRIPTION and
        /// CREATERETURNINVOICE are arrays.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string STATUS { get; set; }
        /// <summary>
        /// The three arrays are written as separate runs of repeated elements: all INVOICE first,
        /// then DESCRIPTION, then CREATERETURNINVOICE. Nothing here checks that their lengths
        /// agree.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public INVOICE[] INVOICE { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public string[] DESCRIPTION { get; set; }
        /// <summary>
        /// Each bool is written as the XML text true or false.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public bool[] CREATERETURNINVOICE { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("SendInvoiceResponseWithServerSignResponse",Namespace="http://tempuri.org/")]
    public partial class SendInvoiceResponseWithServerSignResponse {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_RETURNType REQUEST_RETURN { get; set; }
    }
    /// <summary>
    /// Members serialize by name as XML and PDF, so renaming one changes the wire value. A response
    /// with any other text fails deserialization.
    /// </summary>
    [XmlType(Namespace="http://tempuri.org/")]
    public enum INVOICE_CONTENT_TYPE { XML, PDF }
    [XmlType(Namespace="http://tempuri.org/")]
    public partial class GetInvoiceRequestINVOICE_SEARCH_KEY {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public string DIRECTION { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public string UUID { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string ID { get; set; }
        /// <summary>
        /// The search dates follow the Specified pattern: CR_START_DATE and CR_END_DATE are written
        /// only when their flags are true.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public DateTime CR_START_DATE { get; set; }
        [XmlIgnore] public bool CR_START_DATESpecified { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=4)] public DateTime CR_END_DATE { get; set; }
        [XmlIgnore] public bool CR_END_DATESpecified { get; set; }
        /// <summary>
        /// LIMIT is written only when LIMITSpecified is true. With the flag set, 0 is sent as 0
        /// rather than left out.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=5)] public int LIMIT { get; set; }
        [XmlIgnore] public bool LIMITSpecified { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("GetInvoiceRequest",Namespace="http://tempuri.org/")]
    public partial class GetInvoiceRequest {
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=0)] public REQUEST_HEADERType REQUEST_HEADER { get; set; }
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=1)] public GetInvoiceRequestINVOICE_SEARCH_KEY INVOICE_SEARCH_KEY { get; set; }
        /// <summary>
        /// HEADER_ONLY is a string, not a bool, and is sent as the caller's text.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=2)] public string HEADER_ONLY { get; set; }
        /// <summary>
        /// The enum has no Specified flag, so it is always written. Left unset, it goes out as XML,
        /// the member with value 0.
        /// </summary>
        [XmlElement(Form=XmlSchemaForm.Unqualified,Order=3)] public INVOICE_CONTENT_TYPE INVOICE_CONTENT_TYPE { get; set; }
    }
    [XmlType(Namespace="http://tempuri.org/")][XmlRoot("REQUEST_ERROR",Namespace="http://tempuri.org/")]
    public partial class REQUEST_ERRORType {
    }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_LoginRequestMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public LoginRequest LoginRequest; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_LoginResponseMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public LoginResponse LoginResponse; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_CheckUserRequestMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public CheckUserRequest CheckUserRequest; }
    [MessageContract(WrapperName="CheckUserResponse",WrapperNamespace="http://tempuri.org/",IsWrapped=true)][XmlRoot("CheckUserResponse",Namespace="http://tempuri.org/")]
    public partial class EDM_CheckUserResponse { [MessageBodyMember(Namespace="",Order=0)][XmlElement("USER",Form=XmlSchemaForm.Unqualified)] public GIBUSER[] USER; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_GetInvoiceStatusRequestMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public GetInvoiceStatusRequest GetInvoiceStatusRequest; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_GetInvoiceStatusResponseMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public GetInvoiceStatusResponse GetInvoiceStatusResponse; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_SendInvoiceRequestMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public SendInvoiceRequest SendInvoiceRequest; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_SendInvoiceResponseMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public SendInvoiceResponse SendInvoiceResponse; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_SendInvoiceResponseWithServerSignRequestMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public SendInvoiceResponseWithServerSignRequest SendInvoiceResponseWithServerSignRequest; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_SendInvoiceResponseWithServerSignResponseMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public SendInvoiceResponseWithServerSignResponse SendInvoiceResponseWithServerSignResponse; }
    [MessageContract(IsWrapped=false)]
    public partial class EDM_GetInvoiceRequestMessage { [MessageBodyMember(Namespace="http://tempuri.org/",Order=0)] public GetInvoiceRequest GetInvoiceRequest; }
    [MessageContract(WrapperName="GetInvoiceResponse",WrapperNamespace="http://tempuri.org/",IsWrapped=true)][XmlRoot("GetInvoiceResponse",Namespace="http://tempuri.org/")]
    public partial class EDM_GetInvoiceResponse { [MessageBodyMember(Namespace="",Order=0)][XmlElement("INVOICE",Form=XmlSchemaForm.Unqualified)] public INVOICE[] INVOICE; }
    public partial class EFaturaEDMPortClient : ClientBase<EFaturaEDMPort> {
        public EFaturaEDMPortClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        /// <summary>
        /// The request message is unwrapped, so LoginRequest itself is the SOAP body. Only
        /// LoginResponse is handed back.
        /// </summary>
        public LoginResponse Login(LoginRequest LoginRequest) { return Channel.Login(new EDM_LoginRequestMessage{LoginRequest=LoginRequest}).LoginResponse; }
        /// <summary>
        /// The reply is wrapped in CheckUserResponse, and its unqualified repeated USER elements
        /// come back as the array.
        /// </summary>
        public GIBUSER[] CheckUser(CheckUserRequest CheckUserRequest) { return Channel.CheckUser(new EDM_CheckUserRequestMessage{CheckUserRequest=CheckUserRequest}).USER; }
        public GetInvoiceStatusResponse GetInvoiceStatus(GetInvoiceStatusRequest GetInvoiceStatusRequest) { return Channel.GetInvoiceStatus(new EDM_GetInvoiceStatusRequestMessage{GetInvoiceStatusRequest=GetInvoiceStatusRequest}).GetInvoiceStatusResponse; }
        public SendInvoiceResponse SendInvoice(SendInvoiceRequest SendInvoiceRequest) { return Channel.SendInvoice(new EDM_SendInvoiceRequestMessage{SendInvoiceRequest=SendInvoiceRequest}).SendInvoiceResponse; }
        /// <summary>
        /// This unwraps the same way as SendInvoice, and only REQUEST_RETURN inside the reply
        /// carries the outcome.
        /// </summary>
        public SendInvoiceResponseWithServerSignResponse SendInvoiceResponseWithServerSign(SendInvoiceResponseWithServerSignRequest SendInvoiceResponseWithServerSignRequest) { return Channel.SendInvoiceResponseWithServerSign(new EDM_SendInvoiceResponseWithServerSignRequestMessage{SendInvoiceResponseWithServerSignRequest=SendInvoiceResponseWithServerSignRequest}).SendInvoiceResponseWithServerSignResponse; }
        /// <summary>
        /// The reply wrapper GetInvoiceResponse holds repeated unqualified INVOICE elements, which
        /// are returned as the array.
        /// </summary>
        public INVOICE[] GetInvoice(GetInvoiceRequest GetInvoiceRequest) { return Channel.GetInvoice(new EDM_GetInvoiceRequestMessage{GetInvoiceRequest=GetInvoiceRequest}).INVOICE; }
    }
    // Messages and types of the operations ElectronicBridge does not call, named by the service contract.
    public partial class ArchiveInvoiceResponse { }
    public partial class BinaryObjectType { }
    public partial class CancelInvoiceResponse { }
    public partial class CheckCounterResponse { }
    public partial class CodeType { }
    public partial class DateType { }
    public partial class DeCancelInvoiceResponse { }
    public partial class EDM_ArchiveInvoiceRequestMessage { }
    public partial class EDM_ArchiveInvoiceResponseMessage { }
    public partial class EDM_CancelInvoiceRequestMessage { }
    public partial class EDM_CancelInvoiceResponseMessage { }
    public partial class EDM_CheckCounterRequestMessage { }
    public partial class EDM_CheckCounterResponse { }
    public partial class EDM_DeCancelInvoiceRequestMessage { }
    public partial class EDM_DeCancelInvoiceResponseMessage { }
    public partial class EDM_EmailInvoiceRequestMessage { }
    public partial class EDM_EmailInvoiceResponseMessage { }
    public partial class EDM_GetEnvelopeRequestMessage { }
    public partial class EDM_GetEnvelopeResponse { }
    public partial class EDM_GetEnvelopeStatusRequestMessage { }
    public partial class EDM_GetEnvelopeStatusResponse { }
    public partial class EDM_GetErpRequestMessage { }
    public partial class EDM_GetErpResponseMessage { }
    public partial class EDM_GetInvoiceResponseDateRequestMessage { }
    public partial class EDM_GetInvoiceResponseDateResponseMessage { }
    public partial class EDM_GetInvoiceSerialRequestMessage { }
    public partial class EDM_GetInvoiceSerialResponseMessage { }
    public partial class EDM_GetSessionInfoRequestMessage { }
    public partial class EDM_GetSessionInfoResponseMessage { }
    public partial class EDM_GetStokRequestMessage { }
    public partial class EDM_GetStokResponseMessage { }
    public partial class EDM_GetTurmobRequestMessage { }
    public partial class EDM_GetTurmobResponseMessage { }
    public partial class EDM_GetUserListBinaryRequestMessage { }
    public partial class EDM_GetUserListBinaryResponseMessage { }
    public partial class EDM_GetUserListRequestMessage { }
    public partial class EDM_GetUserListResponseMessage { }
    public partial class EDM_LoadInvoiceModelRequestMessage { }
    public partial class EDM_LoadInvoiceModelResponseMessage { }
    public partial class EDM_LoadInvoiceRequestMessage { }
    public partial class EDM_LoadInvoiceResponseMessage { }
    public partial class EDM_LogoutRequestMessage { }
    public partial class EDM_LogoutResponseMessage { }
    public partial class EDM_MarkEnvelopeRequestMessage { }
    public partial class EDM_MarkEnvelopeResponseMessage { }
    public partial class EDM_MarkInvoiceRequestMessage { }
    public partial class EDM_MarkInvoiceResponseMessage { }
    public partial class EDM_ObjectionInvoiceRequestMessage { }
    public partial class EDM_ObjectionInvoiceResponseMessage { }
    public partial class EDM_PrepareInvoiceResponseRequestMessage { }
    public partial class EDM_PrepareInvoiceResponseResponse { }
    public partial class EDM_SendInvoiceResponseRequestMessage { }
    public partial class EDM_SendInvoiceResponseResponseMessage { }
    public partial class EDM_SetArchiveInvoiceRequestMessage { }
    public partial class EDM_SetArchiveInvoiceResponseMessage { }
    public partial class EDM_SetInvoiceStatusRequestMessage { }
    public partial class EDM_SetInvoiceStatusResponseMessage { }
    public partial class ENVELOPE { }
    public partial class EmailInvoiceResponse { }
    public partial class GetErpResponse { }
    public partial class GetInvoiceResponseDateResponse { }
    public partial class GetInvoiceSerialResponse { }
    public partial class GetSessionInfoResponse { }
    public partial class GetStokResponse { }
    public partial class GetTurmobResponse { }
    public partial class GetUserListBinaryResponse { }
    public partial class GetUserListResponse { }
    public partial class IdentifierType { }
    public partial class IndicatorType { }
    public partial class LoadInvoiceModelResponse { }
    public partial class LoadInvoiceResponse { }
    public partial class LogoutResponse { }
    public partial class MarkEnvelopeResponse { }
    public partial class MarkInvoiceResponse { }
    public partial class NumericType { }
    public partial class ObjectionInvoiceResponse { }
    public partial class PostEventRequest { }
    public partial class PostEventResponse { }
    public partial class REQUEST { }
    public partial class SendInvoiceResponseResponse { }
    public partial class SetInvoiceStatusResponse { }
    public partial class TextType { }
    public partial class TimeType { }
    public partial class VF_eventRequestMessage { }
    public partial class VF_eventResponseMessage { }
    public partial class VF_oRDERRequestMessage { }
    public partial class VF_oRDERResponseMessage { }
    public partial class VF_updateRequestMessage { }
    public partial class VF_updateResponseMessage { }
    public partial class getAppRespRequestType { }
    public partial class getAppRespResponseType { }
    public partial class getApplicationResponseRequest { }
    public partial class getApplicationResponseResponse { }
    public partial class orderService { }
    public partial class orderServiceResponse { }
    public partial class updateService { }
    public partial class updateServiceResponse { }
    public partial class vfExtendedHeader { }
    public partial class vfHeader { }
}
